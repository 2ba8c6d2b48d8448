/*
 * Default row order for clash results: new clashes come before old ones, and each set is sorted by
 * ascending Number.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ClashDetection.ResultsPanel 
{
	public class DefaultClashSortComparer : IComparer<ClashBase> 
	{
		public int Compare(ClashBase clash1, ClashBase clash2)
		{                                                              
			var result = NewComparer(clash1, clash2);
			if (result == 0)                                           
			{                                                          
				result = NumberComparer(clash1, clash2);
			}
			return result;
        }
        
		private int NewComparer(ClashBase clash1, ClashBase clash2)
		{
			// clash2 goes first, so true sorts ahead of false.
			return clash2.IsNew.CompareTo(clash1.IsNew);
		}

		private int NumberComparer(ClashBase clash1, ClashBase clash2)
		{
			return clash1.Number.CompareTo(clash2.Number);
		}
	}
}
