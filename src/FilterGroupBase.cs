using System.Collections.Generic;

/// <summary>
/// A group of listed items and the result a filter gives for each of them.
/// </summary>
internal abstract class FilterGroupBase<T>
{
	public abstract bool MatchResult { get; }

	public abstract SortedSet<T> Items { get; }
}
