/*
 * Queues struct values and later calls CallRefresh on each in insertion order, emptying the queue,
 * which is created on first Add.
 */
using System.Collections.Generic;

public class DelayedRefresher<T> where T: struct, ICanRefresh
{
	private Queue<T> elements;
	
	public void Add(T elt)
	{
		if (elements == null)
		{
			elements = new Queue<T>(8);
		}
		elements.Enqueue(elt);
	}
	
	public void Refresh()
	{
		if (elements == null)
		{
			return;
		}
		while (elements.Count > 0)
		{
			var elt = elements.Dequeue();
			elt.CallRefresh();
		}
	}
}
