/*
 * Runs List<T> queries over two lists as if they were one, without copying either. Both lists are
 * held by reference and can be swapped with Reset.
 */
using System;
using System.Collections.Generic;

public class TwoListExtension<T>
{
	private List<T> listA;
	private List<T> listB;
	
	public TwoListExtension(List<T> listA, List<T> listB)
	{
		Reset(listA, listB);
	}
	
	public void Reset(List<T> listA, List<T> listB)
	{
		this.listA = listA;
		this.listB = listB;
	}

	public bool TrueForAll(Predicate<T> predicate)
	{
		// An empty list counts as true here, so two empty lists give true.
		return listA.TrueForAll(predicate) && listB.TrueForAll(predicate);
	}
	
	public bool Exists(Predicate<T> predicate)
	{
		return listA.Exists(predicate) || listB.Exists(predicate);
	}

	public bool Contains(T value)
	{
		return listA.Contains(value) || listB.Contains(value);
	}
}
