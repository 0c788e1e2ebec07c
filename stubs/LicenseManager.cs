// Stand-in for the licence check. It reads no licence and always refuses, so Program.Main shows
// the licence message and ends; nothing here lets the main window open.
internal sealed class LicenseManager
{
	private static LicenseManager instance;

	private LicenseManager()
	{
	}

	public static void Initialize(string settingsPath)
	{
		instance = new LicenseManager();
	}

	public static LicenseManager GetInstance()
	{
		return instance;
	}

	public bool IsLicenseValid()
	{
		return false;
	}
}
