/*
 * Orders gallery nodes so that folders come before other nodes. Folders sort by name, and other
 * nodes sort by the sorting conditions in list order: the first non-zero result wins, and the name
 * breaks any remaining tie.
 */
using System.Collections.Generic;
using aux;

public class Gallery2DCustomSorting : IComparer<IDocumentNode>
{
	readonly NaturalOrderComparer naturalOrderComparer = new();
	private List<Gallery2DSortingCondition> conditions;

	/// <summary>
	/// A null list is allowed and means non-folders sort by name alone.
	/// </summary>
	public Gallery2DCustomSorting(List<Gallery2DSortingCondition> conditions = null)
	{
		this.conditions = conditions;
	}

	public int Compare(IDocumentNode x, IDocumentNode y)
	{
		// Both folders comparison
		if (x.isFolder == y.isFolder)
		{
			if (x.isFolder)
				return naturalOrderComparer.Compare(x.name, y.name);

			// Check the sorting conditions
			if (conditions != null)
			{
				foreach (var condition in conditions)
				{
					var result = CompareProperty(x, y, condition);

					if (result != 0)
						return result;
				}
			}

			// Fallback to alphabetical comparison
			return naturalOrderComparer.Compare(x.name, y.name);
		}

		// Folders got above
		if (!x.isFolder)
			return 1;
		// Reached only when x is a folder and y is not, so x sorts first.
		return -1;
	}

	int CompareProperty(IDocumentNode x, IDocumentNode y, Gallery2DSortingCondition sortingCondition)
	{
		var parameter = sortingCondition.parameter;
		var x_paramValue = GetParameterValue(x, parameter);
		var y_paramValue = GetParameterValue(y, parameter);

		if (x_paramValue != null && y_paramValue != null)
		{
			int ret = naturalOrderComparer.Compare(x_paramValue, y_paramValue);
			// With accending false the result is negated, e.g. 1 becomes -1, which reverses the
			// order for this condition.
			return sortingCondition.accending ? ret : -ret;
		}

		if (x_paramValue == null && y_paramValue == null)
			return 0;

		// Only y has the value, so x goes after y; nodes missing the parameter end up last whether
		// the order is ascending or descending.
		if (y_paramValue != null)
			return 1;

		return -1;
	}

	/// <summary>
	/// Yields null when the node has no description or the key is absent.
	/// </summary>
	static string GetParameterValue(IDocumentNode item, string key) =>
		item.description?.TryGetValue(key, out string value) == true ? value : null;
}

public struct Gallery2DSortingCondition
{
	public readonly string parameter;
	public readonly bool accending;

	public Gallery2DSortingCondition(string parameter, bool acsending)
	{
		this.parameter = parameter;
		this.accending = acsending;
	}
}
