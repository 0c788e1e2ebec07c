/*
 * Keeps items in an unsorted list: Enqueue appends at the end, and Dequeue scans every item for
 * the smallest, so each removal takes time in proportion to the queue's length.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Hands out the smallest item first. Disposing it disposes the items still queued.
/// </summary>
internal sealed class PriorityQueue<T> : IDisposable where T : IComparable<T>
{
	private readonly List<T> items;

	public PriorityQueue(int capacity)
	{
		items = new List<T>(capacity);
	}

	public int Count
	{
		get { return items.Count; }
	}

	public void Enqueue(T item)
	{
		items.Add(item);
	}

	public T Dequeue()
	{
		// Strict comparison hands out the earliest queued of equal items; an empty queue throws
		// when items[0] is read.
		int smallest = 0;
		for (int i = 1; i < items.Count; i++)
		{
			if (items[i].CompareTo(items[smallest]) < 0)
			{
				smallest = i;
			}
		}
		T item = items[smallest];
		items.RemoveAt(smallest);
		return item;
	}

	public void Dispose()
	{
		// Only items still queued are disposed; dequeued ones belong to the caller.
		foreach (T item in items)
		{
			var disposable = item as IDisposable;
			if (disposable != null)
			{
				disposable.Dispose();
			}
		}
		items.Clear();
	}
}
