using System.Collections.Generic;

/// <summary>
/// A sorted set of items; a filter returns this group's match result for every item the set contains.
/// </summary>
internal sealed class SortedItemGroup<T0> : FilterGroupBase<T0>
{
	private bool discardNonListed;

	private SortedSet<T0> tuples;

	internal SortedItemGroup(bool discardNonListed)
	{
		this.discardNonListed = discardNonListed;
		this.tuples = new SortedSet<T0>();
	}

	public override bool MatchResult
	{
		get { return discardNonListed; }
	}

	public override SortedSet<T0> Items
	{
		get { return tuples; }
	}

	internal void AddItem(T0 item)
	{
		this.tuples.Add(item);
	}

	internal void AddItems(ICollection<T0> items)
	{
		foreach (T0 item in items)
		{
			AddItem(item);
		}
	}
}
