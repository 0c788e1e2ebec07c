/// <summary>
/// Decides which connections a filter accepts and whether it has groups.
/// </summary>
public interface IFrameFilter
{
	bool MatchesEndpoint(Connection flowKey);

	bool HasGroups();
}
