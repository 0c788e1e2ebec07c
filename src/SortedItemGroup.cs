using System.Collections.Generic;

/// <summary>
/// A sorted set of items; a filter returns this group's match result for every item the set contains.
/// </summary>
internal sealed class SortedItemGroup<T> : FilterGroupBase<T>
{
	private bool discardNonListed;

	private SortedSet<T> items;

	internal SortedItemGroup(bool discardNonListed)
	{
		this.discardNonListed = discardNonListed;
		this.items = new SortedSet<T>();
	}

	/// <summary>
	/// Returned for every listed item; non-listed items fall through to the filter's default.
	/// </summary>
	public override bool MatchResult
	{
		get { return discardNonListed; }
	}

	public override SortedSet<T> Items
	{
		get { return items; }
	}

	internal void AddItem(T item)
	{
		// Duplicates are ignored. T must be comparable by the default comparer.
		this.items.Add(item);
	}

	internal void AddItems(ICollection<T> items)
	{
		foreach (T item in items)
		{
			AddItem(item);
		}
	}
}
