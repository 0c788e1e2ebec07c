/*
 * Decides whether a connection passes by asking each added group in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Matches connections against groups of listed connections, falling back to a default result.
/// </summary>
public sealed class GroupFilter : IFrameFilter
{
	private bool defaultResult;

	private List<FilterGroupBase<Connection>> groups;

	public GroupFilter(bool defaultResult)
	{
		this.defaultResult = defaultResult;
		this.groups = new List<FilterGroupBase<Connection>>();
	}

	internal SortedItemGroup<Connection> AddGroup(SortedItemGroup<Connection> group)
	{
		this.groups.Add(group);
		return group;
	}

	/// <summary>
	/// Null and unlisted connections get defaultResult; otherwise the first group in add order that
	/// contains the connection decides.
	/// </summary>
	public bool MatchesEndpoint(Connection connection)
	{
		if (connection == null)
		{
			return defaultResult;
		}
		foreach (FilterGroupBase<Connection> group in groups)
		{
			if (group.Items.Contains(connection))
			{
				return group.MatchResult;
			}
		}
		return defaultResult;
	}

	public bool HasGroups()
	{
		return groups.Count > 0;
	}
}
