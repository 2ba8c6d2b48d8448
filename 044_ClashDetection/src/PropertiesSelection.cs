/*
 * Tracks which property rows are selected across all categories, applying the click, Ctrl and
 * Shift rules and the bulk operations. The selection itself lives in each
 * PropertiesPropertyPresenter's IsSelected flag; this class walks the categories to change and
 * query it. CallSelectionChanged raises OnSelectionChanged, which also marks the cached Count
 * stale, and then recomputes IsAnySelected. Bulk operations set the flags silently and call it
 * once at the end. The pivot left by the last plain or Ctrl click anchors Shift range selection.
 */
using System.Collections.Generic;
using static ralveto.Project.Props5;

public class PropertiesSelection
{
    public event System.Action OnSelectionChanged;

    /// <summary>
    /// Anchor for Shift ranges. It is set only by clicks without Shift.
    /// </summary>
    PropertiesPropertyPresenter selectionPivot;

    /// <summary>
    /// Recounted across all categories only after a selection change has marked the cache stale.
    /// </summary>
    public int Count
    {
        get
        {
            if (selectedCountIsDirty)
            {
                selectedCountIsDirty = false;

                cachedCount = 0;
                foreach (var item in categories)
                {
                    item.ForEachProp((p) =>
                    {
                        if (p.IsSelected) cachedCount++;
                    });
                }
            }
            return cachedCount;
        }
    }

    private List<PropertiesPropertyPresenter> bufferProperties = new List<PropertiesPropertyPresenter>();
    public Properties.SelectionState allSelectionState;

    List<PropertiesCategoryPresenter> categories = new List<PropertiesCategoryPresenter>();
    public EventedProperty<bool> IsAnySelected = new EventedProperty<bool>();

    bool selectedCountIsDirty = false;
    int cachedCount;
    HashSet<AttribValue> selectedAttribValue;

    public PropertiesSelection(List<PropertiesCategoryPresenter> categories)
    {
        this.categories = categories;
        this.selectedAttribValue = new HashSet<AttribValue>();

        // Subscribing to its own event ties the Count cache to every change notification.
        OnSelectionChanged += () =>
        {
            selectedCountIsDirty = true;
        };
    }

    public bool AreAllSelectedPropsFavorite()
    {
        // An empty selection counts as "not all favorite".
        if(Count == 0)
        {
            return false;
        }

        List<PropertiesPropertyPresenter> selectedProperties = GetSelectedProperties();

        bool allSelectedIsFavorite = true;

        foreach (var p in selectedProperties)
        {
            if(p.isFavorite == false)
            {
                allSelectedIsFavorite = false;
                break;
            }
        }

        return allSelectedIsFavorite;
    }

    public void SetIsSelectToAll(bool select)
    {
        foreach (var item in categories)
        {
            item.ForEachProp((p) =>
            {
                // Only rows whose state differs are touched, and the single change event fires
                // after the loop.
                if (p.IsSelected != select)
                {
                    ToggleIsSelected(p, select, false);
                }
            });
        }

        CallSelectionChanged();
    }

    /// <summary>
    /// Sets false on every row regardless of its state and resets allSelectionState. The caller
    /// decides whether one change event follows.
    /// </summary>
    public void ClearSelected(bool callSelectionChanged)
    {
        allSelectionState = Properties.SelectionState.NONE;

        foreach (var item in categories)
        {
            item.ForEachProp((prop) =>
            {
                ToggleIsSelected(prop, false, false);
            });
        }

        if (callSelectionChanged)
        {
            CallSelectionChanged();
        }
    }

    public void SelectCategory(PropertiesCategoryPresenter cat)
    {
        // A category with nothing selected gets all its rows selected; a partly or fully selected
        // category is cleared.
        bool needSelect = cat.selectionState == Properties.SelectionState.NONE;

        cat.ForEachProp((prop) =>
        {
            if (prop.IsSelected == needSelect) return;
            ToggleIsSelected(prop, needSelect, false);
        });

        CallSelectionChanged();
    }

    public bool SelectProperty(PropertiesPropertyPresenter data, bool ctrl)
    {
        bool shift = InputHelper.IsAnyShiftPressed;

        if (!ctrl)
        {
            ctrl = InputHelper.IsAnyControlPressed;
        }

        // Computed before any change and returned, so callers get the inverse of the clicked row's
        // previous state.
        bool newSelectState = !data.IsSelected;

        // Shift selects the range between the pivot and the clicked row, in the flattened order of
        // all categories. For example, with the pivot at 2 and a click at 5, rows 2 to 5 are set
        // and only row 5 fires the change event. Without Ctrl the old selection is cleared and the
        // whole range is selected. With Ctrl the range takes newSelectState.
        if (shift)
        {
            bufferProperties.Clear();
            BuildPropertiesList(bufferProperties);

            var (min, max) = GetMinMaxSelectionIndexes(data, bufferProperties);

            if (!ctrl)
            {
                ClearSelected(false);
            }

            for (int i = min; i <= max; i++)
            {
                if (i == max)
                {
                    ToggleIsSelected(bufferProperties[i], ctrl ? newSelectState : true, true);
                }
                else
                {
                    ToggleIsSelected(bufferProperties[i], ctrl ? newSelectState : true, false);
                }
            }

            bufferProperties.Clear();
        }
        else
        {
            if (ctrl)
            {
                ToggleIsSelected(data, true);
            }
            else
            {
                ClearSelected(false);
                ToggleIsSelected(data, true, true);
            }

            // Shift clicks leave the pivot alone, so successive Shift clicks extend from the same
            // anchor.
            selectionPivot = data;
        }

        return newSelectState;
    }

    private void BuildPropertiesList(List<PropertiesPropertyPresenter> list)
    {
        foreach (var item in categories)
        {
            item.ForEachProp((p) =>
            {
                list.Add(p);
            });
        }
    }


    void ToggleIsSelected(PropertiesPropertyPresenter data, bool callSelectionChanged)
    {
        this.ToggleIsSelected(data, !data.IsSelected, callSelectionChanged);
    }

    void ToggleIsSelected(PropertiesPropertyPresenter data, bool value, bool callSelectionChanged)
    {
        data.SetIsSelected(value);

        if (callSelectionChanged)
        {
            CallSelectionChanged();
        }
    }

    void CallSelectionChanged()
    {
        OnSelectionChanged?.Invoke();
        IsAnySelected.Value = RefreshIsAnySelected();
    }

    (int, int) GetMinMaxSelectionIndexes(PropertiesPropertyPresenter data, List<PropertiesPropertyPresenter> list)
    {
        // With no pivot, or a pivot no longer in the list, the range is anchored at the first row.
        int selectionPivotIndex = selectionPivot == null ? 0 : list.IndexOf(selectionPivot);
        if (selectionPivotIndex < 0)
        {
            selectionPivotIndex = 0;
        }

        int dataIndex = list.IndexOf(data);

        int min = UnityEngine.Mathf.Min(selectionPivotIndex, dataIndex);
        int max = UnityEngine.Mathf.Max(selectionPivotIndex, dataIndex);
        return (min, max);
    }

    public IEnumerable<PropertiesCategoryPresenter> GetEnumerationOfCategoriesWithOnOrMoreSelectedProps()
    {
        foreach (var item in categories)
        {
            if (item.selectionState != Properties.SelectionState.NONE)
            {
                yield return item;
            }
        }
    }

    public List<AttribValue> GetSelectedAttribs()
    {
        // The set collapses rows that share one AttribValue. The returned list's order follows the
        // HashSet, not the panel.
        selectedAttribValue.Clear();

        foreach (var item in categories)
        {
            item.ForEachProp((p) =>
            {
                if (p.IsSelected)
                {
                    selectedAttribValue.Add(p.attribValue);
                }
            });
        }

        List<AttribValue> result = new List<AttribValue>(selectedAttribValue); 
        selectedAttribValue.Clear();
        return result;
    }

    public List<PropertiesPropertyPresenter> GetSelectedProperties()
    {
        List<PropertiesPropertyPresenter> properties = new List<PropertiesPropertyPresenter>();
        foreach (var item in categories)
        {
            item.ForEachProp((p) =>
            {
                if (p.IsSelected)
                {
                    properties.Add(p);
                }
            });
        }
        return properties;
    }

    public List<PropertiesPropertyPresenter> GetSelectedUserProperties()
    {
        List<PropertiesPropertyPresenter> properties = new List<PropertiesPropertyPresenter>();
        foreach (var item in categories)
        {
            if (item.CreatedByUser)
            {
                // Reads props directly, and only from categories created by the user.
                foreach (var prop in item.props)
                {
                    if (prop.IsSelected)
                    {
                        properties.Add(prop);
                    }
                }
            }
        }
        return properties;
    }

    bool RefreshIsAnySelected()
    {
        // Stops at the first category that holds a selected row. Within one category all rows are
        // still visited, because returning from the lambda cannot end the ForEachProp loop.
        foreach (var item in categories)
        {
            bool selected = false;

            item.ForEachProp((p) =>
            {
                if (p.IsSelected)
                {
                    selected = true;
                }
            });

            if (selected)
            {
                return true;
            }
        }

        return false;
    }
}
