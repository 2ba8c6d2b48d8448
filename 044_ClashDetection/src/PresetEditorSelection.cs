/*
 * Tracks which preset rows are selected in a list of presenters it shares with its owner, covering
 * plain clicks, Ctrl-click toggling and Shift range selection from a pivot row. The selected flag
 * lives on each presenter, and selectedPresets is a cached list rebuilt from them only after a
 * change marks it dirty. Bulk operations change presenters without raising events and fire
 * OnSelectionChanged once at the end.
 */
using System.Collections.Generic;

public class PresetEditorSelection
{
    List<PresetEditorPresetPresenter> list = new List<PresetEditorPresetPresenter>();
    PresetEditorPresetPresenter pivot;
    PresetEditorController controller;
    private List<PropertiesPresetData> _cachedList = new List<PropertiesPresetData>();
    private bool selectedListIsDirty = true;
    /// <summary>
    /// The same list instance is cleared and refilled on each rebuild, so a caller who keeps it
    /// will see its contents change.
    /// </summary>
    public List<PropertiesPresetData> selectedPresets
    {
        get
        {
            if (selectedListIsDirty)
            {
                selectedListIsDirty = false;
                _cachedList.Clear();
                foreach (PresetEditorPresetPresenter item in list)
                {
                    if (item.IsSelected)
                        _cachedList.Add(item.preset);
                }
            }

            return _cachedList;
        }
    }
    public int Count => selectedPresets.Count;
    public event System.Action OnSelectionChanged;

    public PresetEditorSelection(List<PresetEditorPresetPresenter> list, PresetEditorController controller)
    {
        // The list is stored by reference, so presenters added to or removed from it by the owner
        // are seen here.
        this.list = list;
        this.controller = controller;
    }

    public void SelectAllVisible()
    {
        foreach (var item in list)
        {
            // Rows hidden by the filter keep whatever state they had.
            if (item.isFiltered) continue;
            
                ToggleIsSelected(item, true, false);
        }
        CallOnSelectionChanged();
    }

    public void RefreshSelection()
    {
        selectedListIsDirty = true;
        CallOnSelectionChanged();
    }

    private void CallOnSelectionChanged() => OnSelectionChanged?.Invoke();

    public void Select(PresetEditorPresetPresenter element, bool ctrl = false)
    {
        // Passing ctrl as true forces toggle mode even when no Control key is held.
        bool shift = InputHelper.IsAnyShiftPressed;
        if (!ctrl)
            ctrl = InputHelper.IsAnyControlPressed;

        if (shift)
        {
            if (!ctrl)
            {
                // if ctrl is not pressed - reset selection. If do we want allow ctrl+shift add selection to previous, then  we have to skip this
                ClearSelection(false);
            }
            // Shift returns before the pivot is updated, so repeated Shift-clicks all extend from
            // the same anchor.
            ShiftSelect(element);
            return;
        }
        else if (ctrl)
        {
            // This two-argument overload flips the row's current state and raises the change
            // event.
            ToggleIsSelected(element, true);
        }
        else
        {
            ClearSelection(false);
            // A plain click clears the others silently and then raises a single change event for
            // the new selection.
            ToggleIsSelected(element, true, true);
        }
        pivot = element;
    }

    public void ToggleIsSelected(PresetEditorPresetPresenter presenter, bool callOnChangeEvent)
    {
        ToggleIsSelected(presenter, !presenter.IsSelected, callOnChangeEvent);
    }

    public void ToggleIsSelected(PresetEditorPresetPresenter presenter, bool select, bool callOnChangeEvent)
    {
        presenter.Select(select);
        selectedListIsDirty = true;

        if (callOnChangeEvent)
        {
            CallOnSelectionChanged();
        }
    }

    public bool IsSelected(PropertiesPresetData preset) => selectedPresets.Contains(preset);

    private void ShiftSelect(PresetEditorPresetPresenter element)
    {

        int pivotIndex = list.IndexOf(pivot);
        // With no pivot yet, IndexOf gives -1 and the range starts at the first row. For example,
        // a pivot at 5 and a Shift-click on 2 select rows 2 through 5 and raise one event.
        if (pivotIndex < 0) pivotIndex = 0;

        int elementIndex = list.IndexOf(element);

        int start = UnityEngine.Mathf.Min(pivotIndex, elementIndex);
        int end = UnityEngine.Mathf.Max(pivotIndex, elementIndex);
        for (int i = start; i <= end; i++)
        {
            ToggleIsSelected(list[i], true, false);
        }
        CallOnSelectionChanged();
    }

    public void ClearSelection(bool callChangeSelection = true)
    {
        foreach (var item in list)
        {
            item.Select(false);
        }
        selectedPresets.Clear();
        selectedListIsDirty = true;
        if (callChangeSelection)
        {
            CallOnSelectionChanged();
        }
    }
}
