// Stand-in for the program's hidden-string table. The real table is not part of this source and is
// not decoded here: every lookup returns the string's number as text, which every caller accepts.
internal static class StringResources
{
	public static string Lookup(int id)
	{
		return id.ToString();
	}
}
