using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Matches connections against groups of listed connections, falling back to a default result.
/// </summary>
public sealed class GroupFilter : IFrameFilter
{
	private bool state;

	private List<FilterGroupBase<Connection>> groups;

	public GroupFilter(bool state)
	{
		this.state = state;
		this.groups = new List<FilterGroupBase<Connection>>();
	}

	internal SortedItemGroup<Connection> AddGroup(SortedItemGroup<Connection> group)
	{
		this.groups.Add(group);
		return group;
	}

	public bool MatchesEndpoint(Connection connection)
	{
		if (connection == null)
		{
			return state;
		}
		foreach (FilterGroupBase<Connection> group in groups)
		{
			if (group.Items.Contains(connection))
			{
				return group.MatchResult;
			}
		}
		return state;
	}

	public bool HasGroups()
	{
		return groups.Count > 0;
	}
}
