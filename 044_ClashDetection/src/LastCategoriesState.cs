/*
 * Remembers, per id, whether a category was last opened or closed, and returns null for ids that
 * were never saved.
 */
using System.Collections.Generic;

public class LastCategoriesState
{
    /// <summary>
    /// Moves the id between the two sets, so an id is never in both. For example, saving "a" as
    /// open and then as closed makes GetCategoryState("a") return false.
    /// </summary>
    public void SaveCategoryState(string id, bool open)
    {
        if (open)
        {
            OpenedCategories.Add(id);
            ClosedCategories.Remove(id);
        }
        else
        {
            OpenedCategories.Remove(id);
            ClosedCategories.Add(id);
        }
    }

    public bool? GetCategoryState(string id)
    {
        if (OpenedCategories.Contains(id)) return true;
        if (ClosedCategories.Contains(id)) return false;
        return null;
    }

    private HashSet<string> OpenedCategories = new HashSet<string>();
    private HashSet<string> ClosedCategories = new HashSet<string>();
}
