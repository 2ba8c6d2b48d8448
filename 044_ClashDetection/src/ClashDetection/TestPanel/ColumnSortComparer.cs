/*
 * Sorts clash tests by a chosen column, and remembers the chosen column, its direction and whether
 * sorting is by name in PlayerPrefs. SortByDefaultValues lazily loads the saved settings, copies
 * the saved column into CurrentType, and sorts with this comparer. Compare in turn delegates to
 * the per-column Compare found in ClashTestsColumnsHelper.ColumnsData. The static helpers give
 * shared ordering rules for column comparers: empty values sort after filled ones, and multi-value
 * fields sort before single ones. A single instance is exposed through LSingleton.
 */
using aux;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ClashDetection.TestPanel
{
	public class ColumnSortComparer : IComparer<ClashTestDataWrapper>
	{
		public static ColumnSortComparer Instance => LSingleton<ColumnSortComparer>.Instance;

		public eHeaderType CurrentType;

		private const string columnSaveKey = "ClashTestSorter_Column";
		private const string sortingTypeSaveKey = "ClashTestSorter_Sorting";
		private const string sortedByNameSaveKey = "ClashTestSorter_SortedByName";

		private const eHeaderType defaultType = eHeaderType.CreatedAt;
		private const bool defaultIsAscSortingValue = true;
		private const bool defaultSortedByNameValue = false;

		private bool sortedByNameColumn;
		private eHeaderType columnType;
		private bool isAscSorting;
		private bool loaded;

		/// <summary>
		/// Looks up the comparer for each of the first 24 enum values and discards the results, so
		/// any type missing from ColumnsData is logged as an error when the instance is created.
		/// </summary>
		public ColumnSortComparer()
		{
			for (int i = 0; i < 24; i++)
				GetComparerByType((eHeaderType)i);
		}

		/// <summary>
		/// The list is sorted into a copy and then cleared and refilled. Callers holding the same
		/// list reference therefore see the new order. Name sorting ignores the column and uses
		/// natural string order, so "Test 2" comes before "Test 10".
		/// </summary>
		public void SortByDefaultValues(List<ClashTestDataWrapper> tests)
		{
			Load();
			CurrentType = columnType;

			List<ClashTestDataWrapper> result = null;

			if (sortedByNameColumn)
			{
				result = isAscSorting
					? tests.OrderBy(p => p.Name, NaturalOrderComparer.Instance).ToList()
					: tests.OrderByDescending(p => p.Name, NaturalOrderComparer.Instance).ToList();
			}
			else
			{
				result = isAscSorting
					? tests.OrderBy(t => t, this).ToList()
					: tests.OrderByDescending(t => t, this).ToList();
			}
			tests.Clear();
			tests.AddRange(result);
		}

		public int Compare(ClashTestDataWrapper a, ClashTestDataWrapper b)
		{
			var comparer = GetComparerByType(CurrentType);
			// Nulls always compare as greater than non-null values. An ascending sort therefore
			// puts them last, and OrderByDescending puts them first.
			var isALeft = a == null;
			var isBLeft = b == null;
			if (isALeft && isBLeft)
				return 0;
			if (isALeft)
				return 1;
			if (isBLeft)
				return -1;
			
			int result = 0;
			// If the column has no comparer, every pair compares equal, and the stable LINQ sort
			// keeps the original order.
			if (comparer != null)
				result = comparer(a, b);

			return result;
		}

		private System.Func<ClashTestDataWrapper, ClashTestDataWrapper, int> GetComparerByType(eHeaderType type)
		{
			if (ClashTestsColumnsHelper.ColumnsData.TryGetValue(type, out ClashTestsColumnsHelper.ClashTestColumnBase reader))
			{
				return reader.Compare;
			}
			else
			{
				Debug.LogError("Can't get comparer for header " + type);
				return null;
			}
		}

		public static int IntComparer(int a, int b)
		{
			return a.CompareTo(b);
		}

		/// <summary>
		/// A null or empty string sorts after any non-empty one. Two empty values compare as equal.
		/// </summary>
		public static int StringNaturalComparer(string left, string right)
		{
			bool useLeft = !string.IsNullOrEmpty(left);
			bool useRight = !string.IsNullOrEmpty(right);
			if (!useLeft && !useRight)
				return 0;
			if (useLeft && !useRight)
				return -1;
			if (!useLeft)
				return 1;
			return NaturalOrderComparer.Instance.Compare(left, right);
		}

		/// <summary>
		/// A stamp with a value sorts before one without. Two valued stamps are ordered by their
		/// abbreviation strings, not by the references. When both are absent, the field marked as
		/// multiple sorts first.
		/// </summary>
		public static int CompareMultipleStamp(MultipleValuesField<IssueAutomation.IssueAutomationHelperShared.StampRef> a,
			MultipleValuesField<IssueAutomation.IssueAutomationHelperShared.StampRef> b,
			string aAbr, string bAbr)
		{
			bool useLeft = a.Value != null;
			bool useRight = b.Value != null;
			if (useLeft && !useRight)
				return -1;
			if (!useLeft && useRight)
				return 1;
			if (useLeft)
				return NaturalOrderComparer.Instance.Compare(aAbr, bAbr);
			return CompareByIsMultiple(a, b);
		}
		public static int CompareByIsMultiple<T>(MultipleValuesField<T> a, MultipleValuesField<T> b)
		{
			if (a.IsMultiple && !b.IsMultiple)
				return -1;
			if (!a.IsMultiple && b.IsMultiple)
				return 1;
			return 0;
		}

		/// <summary>
		/// Updates the in-memory values as well as PlayerPrefs, so a later SortByDefaultValues uses
		/// them without reloading.
		/// </summary>
		public void SaveDefaultSorting(eHeaderType type, bool isAscSorting, bool sortByName)
		{
			columnType = type;
			this.isAscSorting = isAscSorting;
			this.sortedByNameColumn = sortByName;

			PlayerPrefs.SetInt(columnSaveKey, (int)columnType);
			PlayerPrefs.SetInt(sortingTypeSaveKey, isAscSorting ? 1 : 0);
			PlayerPrefs.SetInt(sortedByNameSaveKey, sortByName ? 1 : 0);
		}

		private void Load()
		{
			// PlayerPrefs is read only on the first call. After that, the fields change only
			// through SaveDefaultSorting.
			if (loaded == false)
			{
				loaded = true;
				columnType = LoadHeaderType();
				isAscSorting = LoadIsAscSortingValue();
				sortedByNameColumn = LoadIsSortedByName();
			}
		}

		private eHeaderType LoadHeaderType()
		{
			return (eHeaderType)PlayerPrefs.GetInt(columnSaveKey, (int)defaultType);
		}

		private bool LoadIsAscSortingValue()
		{
			return PlayerPrefs.GetInt(sortingTypeSaveKey, defaultIsAscSortingValue ? 1 : 0) == 1;
		}

		private bool LoadIsSortedByName()
		{
			return PlayerPrefs.GetInt(sortedByNameSaveKey, defaultSortedByNameValue ? 1 : 0) == 1;
		}
	}
}
