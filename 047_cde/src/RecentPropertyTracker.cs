/*
 * Keeps recently used properties grouped by category hash, at most five per category and thirty
 * overall. Add appends new entries and trims the oldest, Remove drops matches and empty groups,
 * and GetValues reads one category's group.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class RecentPropertyTracker
{
    private const int MaxTotal = 30;
    private const int MaxPerCategory = 5;
    private Dictionary<long, List<PropertyData>> dict = new Dictionary<long, List<PropertyData>>();

    public void Add(PropertyData property)
    {
        if (property is null)
        {
            return;
        }

        if (property.Category == null)
        {
            Debug.LogErrorFormat("Property {0} does not have category", property.Caption);
            return;
        }
        if (!dict.TryGetValue(property.Category.Hash, out var list))
        {
            list = new List<PropertyData>();
            dict.Add(property.Category.Hash, list);
        }

        // Re-adding a known property neither duplicates nor moves it, so its age is unchanged.
        var alreadyAdded = list.Any(x => x.IsSame(property));
        if (!alreadyAdded)
            list.Add(property);

        // Entries are appended, so the first is the oldest; for example, a sixth entry in one
        // category pushes out its first.
        if (list.Count > MaxPerCategory)
        {
            list.Remove(list.First());
        }

        // One removal suffices because each Add grows the total by at most one. The entry comes
        // from the first group the dictionary enumerates, not necessarily the category just added.
        if (GetTotalCount() > MaxTotal)
        {
            var first = dict.First();
            list = first.Value;
            list.Remove(list.First());

            if (list.Count == 0)
                dict.Remove(first.Key);
        }
    }

    public void Remove(PropertyData property)
    {
        if (property is null)
        {
            return;
        }

        if (property.Category == null)
        {
            Debug.LogErrorFormat("Property {0} does not have category", property.Caption);
            return;
        }

        if (dict.TryGetValue(property.Category.Hash, out var list))
        {
            list.RemoveAll(x => x.IsSame(property));
            if (list.Count == 0)
                dict.Remove(property.Category.Hash);
        }
    }

    public List<PropertyData> GetValues(CategoryData category)
    {
        if (!dict.TryGetValue(category.Hash, out var list))
        {
            list = new List<PropertyData>();
        }

        // Returns the stored list itself when present, not a snapshot.
        return list;
    }

    public void Clear()
    {
        dict.Clear();
    }

    private int GetTotalCount()
    {
        int sum = 0;
        foreach (var list in this.dict.Values)
        {
            sum += list.Count;
        }
        return sum;
    }
}
