/*
 * Tracks which picker rows are selected across the tree held in the shared top-level list, through
 * one of two interchangeable mode objects. Single-select mode clears everything and selects only
 * the clicked leaf; multi-select mode supports Ctrl toggling, Shift ranges from a pivot and
 * cascades a folder's selection to its children. Every public call forwards to the current mode,
 * which calls back through Context into this class for clearing, enumeration and raising
 * OnSelectionChanged. Switching modes replaces the mode object, so the multi-select pivot does not
 * survive a switch.
 */
using SSet;
using System;
using System.Collections.Generic;
using UnityEngine;

public class SearchSetPickerSelection
{
    private List<SearchSetPickerData> elements;

    /// <summary>
    /// True when any row in the whole tree, visible or not, is selected; recomputed by
    /// RefreshSelection.
    /// </summary>
    public bool AnySelectedPresenters;

    /// <summary>
    /// Back-reference handed to each mode so it can reach this selection's private members.
    /// </summary>
    private struct Context
    {
        public SearchSetPickerSelection THIS;
        public Context(SearchSetPickerSelection selection)
        {
            THIS = selection;
        }
    }

    private IMode currentMode;
    
    public event Action OnSelectionChanged;
    
    public SearchSetPickerSelection(List<SearchSetPickerData> list)
    {
        elements = list;
        EnterToSingleselectMode();
    }

    private interface IMode
    {
        void ToggleIsPresenterSelected(SearchSetPickerData presenter, bool refreshSelection, bool value);
        void ClickOnPresenter(SearchSetPickerData presenter);
        void RefreshSelection();
        void ClearSelectionHandler();
        void SelectPresentersBetweenPivotAndTarget(SearchSetPickerData target);
        void SetPivot(SearchSetPickerData presenter);
    }

    private class MultiSelectMode : IMode
    {
        private Context context;
        private SearchSetPickerSelection selection => context.THIS;
        public MultiSelectMode(Context _context)
        {
            context = _context;
        }
        
        private SearchSetPickerData pivot;

        public void SetPivot(SearchSetPickerData presenter)
        {
            pivot = presenter;
        }

        /// <summary>
        /// Shift selects a range from the pivot, passing whether Ctrl is held; otherwise a plain
        /// click clears everything first while Ctrl keeps the rest. The clicked row becomes the
        /// pivot and its selection is flipped.
        /// </summary>
        public void ClickOnPresenter(SearchSetPickerData presenter)
        {
            var keys = InputHelper.IsAnyShiftPressed;
            var keyc = InputHelper.IsAnyControlPressed;

            if (keys)
            {
                SelectPresentersBetweenPivotAndTarget(presenter, keyc);
                return;
            }

            if (!keyc)
            {
                selection.ClearSelection(false);
            }

            pivot = presenter;
            selection.ToggleIsPresenterSelected(presenter, true);
        }

        /// <summary>
        /// A folder with no children is never selected. The value is copied to the whole subtree,
        /// and only the outer call refreshes, so the event fires once.
        /// </summary>
        public void ToggleIsPresenterSelected(SearchSetPickerData presenter, bool refreshSelection, bool value)
        {
            if (value && presenter.IsFolder && presenter.children.Count == 0)
                value = false;
            

            presenter.SetIsSelected(value);

            if (presenter.children.Count > 0)
            {
                foreach (var child in presenter.children)
                {
                    ToggleIsPresenterSelected(child, false, value);
                }
            }

            if (refreshSelection)
                context.THIS.RefreshSelection();
        }

        /// <summary>
        /// After detecting whether anything is selected, folder states are rebuilt from their
        /// children before the change event is raised.
        /// </summary>
        public void RefreshSelection()
        {
            bool anyselect = false;

            foreach (var child in selection.GetEnumerationOfAll())
            {
                if (child.IsSelected)
                {
                    anyselect = true;
                    break;
                }
            }

            foreach (var child in selection.elements)
            {
                selection.RefreshIsSelectedState(child);
            }

            selection.AnySelectedPresenters = anyselect;
            selection.OnSelectionChanged?.Invoke();
        }

        public void ClearSelectionHandler()
        {
            pivot = null;
        }

        public void SelectPresentersBetweenPivotAndTarget(SearchSetPickerData target)
        {
            SelectPresentersBetweenPivotAndTarget(target, true);
        }

        /// <summary>
        /// Indices are positions in the visible enumeration, where filtered rows and children of
        /// collapsed rows are skipped. A null pivot gives index1 -1, so the range starts at 0.
        /// Example: pivot at 2 and target at 5 set rows 2 to 5. With Ctrl the range takes the
        /// opposite of the target's current state and nothing is cleared; without it everything is
        /// cleared and the range is selected. A target not in the visible list does nothing.
        /// </summary>
        private void SelectPresentersBetweenPivotAndTarget(SearchSetPickerData target, bool isCtrl)
        {
            int index1 = -1; int index2 = 0;
            if (pivot != null)
                index1 = selection.GetIndexOfAllVisible(pivot);
            index2 = selection.GetIndexOfAllVisible(target);
            if (index2 > -1)
            {
                var minIndex = Mathf.Min(index1, index2);
                var maxIndex = Mathf.Max(index1, index2);

                var all = selection.GetEnumerationOfAllVisisble();

                // ClearSelection calls ClearSelectionHandler, which resets the pivot, so it is
                // saved here and restored after the loop.
                var pivottmp = pivot;
                bool value = isCtrl ? !target.IsSelected : true;

                if (!isCtrl)
                    selection.ClearSelection(false);

                int curindex = 0;
                foreach (var item in all)
                {
                    if (curindex >= minIndex && curindex <= maxIndex)
                    {
                        ToggleIsPresenterSelected(item, false, value);
                    }

                    curindex++;
                    if (curindex > maxIndex)
                        break;
                }
                pivot = pivottmp;
                selection.RefreshSelection();
            }
        }
    }

    private class SingleSelectMode : IMode
    {
        private Context context;
        private SearchSetPickerSelection selection => context.THIS;

        public SingleSelectMode(Context _context)
        {
            context = _context;
        }

        /// <summary>
        /// Single-select keeps no pivot, so pivot and range calls are ignored.
        /// </summary>
        public void SetPivot(SearchSetPickerData presenter)
        {
        }

        public void SelectPresentersBetweenPivotAndTarget(SearchSetPickerData target)
        {
        }

        /// <summary>
        /// Clears everything and selects the clicked row unless it is a folder, so a folder click
        /// leaves nothing selected.
        /// </summary>
        public void ClickOnPresenter(SearchSetPickerData presenter)
        {
            selection.ClearSelection(false);
            selection.ToggleIsPresenterSelected(presenter, true, presenter.IsFolder == false);
        }

        /// <summary>
        /// Only the given row changes; unlike multi-select, children are not touched.
        /// </summary>
        public void ToggleIsPresenterSelected(SearchSetPickerData presenter, bool refreshSelection, bool value)
        {
            presenter.SetIsSelected(value);

            if (refreshSelection)
                context.THIS.RefreshSelection();
        }

        public void RefreshSelection()
        {
            bool anyselect = false;

            foreach (var child in selection.GetEnumerationOfAll())
            {
                if (child.IsSelected)
                {
                    anyselect = true;
                    break;
                }
            }

            selection.AnySelectedPresenters = anyselect;
            selection.OnSelectionChanged?.Invoke();
        }

        public void ClearSelectionHandler()
        {
        }
    }

    public void SetPivot(SearchSetPickerData presenter)
    {
        currentMode?.SetPivot(presenter);
    }

    public void SelectPresentersBetweenPivotAndTarget(SearchSetPickerData target)
    {
        currentMode?.SelectPresentersBetweenPivotAndTarget(target);
    }

    /// <summary>
    /// A new mode object is made only when the value changes; the old one and its pivot are
    /// dropped.
    /// </summary>
    public void SetIsMultiselectMode(bool value)
    {
        if (value != multiselectMode)
        {
            multiselectMode = value;

            if (value)
                EnterToMultiselectMode();
            else
                EnterToSingleselectMode();
        }
    }

    bool multiselectMode = false;
    
    
    private void EnterToSingleselectMode()
    {
        currentMode = new SingleSelectMode(new Context(this));
    }

    private void EnterToMultiselectMode()
    {
        currentMode = new MultiSelectMode(new Context(this));
    }

    public void ClickOnPresenter(SearchSetPickerData presenter)
    {
        currentMode.ClickOnPresenter(presenter);
    }

    public void RefreshSelection()
    {
        currentMode.RefreshSelection();
    }
    
    /// <summary>
    /// A folder is selected only if it has children and all of them are, checked recursively;
    /// &amp;= still evaluates every child, so every nested folder is updated too. Leaves keep their
    /// own state.
    /// </summary>
    private bool RefreshIsSelectedState(SearchSetPickerData presenter)
    {
        if (presenter.IsFolder)
        {
            bool value = presenter.children.Count > 0;
            foreach (var child in presenter.children)
            {
                value &= RefreshIsSelectedState(child);
            }

            presenter.SetIsSelected(value);
            return value;
        }

        return presenter.IsSelected;
    }

    /// <summary>
    /// Flips the row's current state.
    /// </summary>
    public void ToggleIsPresenterSelected(SearchSetPickerData presenter, bool refreshSelection)
    {
        ToggleIsPresenterSelected(presenter, refreshSelection, !presenter.IsSelected);
    }
    
    public void ToggleIsPresenterSelected(SearchSetPickerData presenter, bool refreshSelection, bool value)
    {
        currentMode.ToggleIsPresenterSelected(presenter, refreshSelection, value);
    }

    /// <summary>
    /// Passing false skips RefreshSelection and the event, for callers that refresh right after.
    /// The mode handler runs last.
    /// </summary>
    public void ClearSelection(bool updSelection = true)
    {
        foreach (var child in GetEnumerationOfAll())
        {
            child.SetIsSelected(false);
        }
        if (updSelection)
            RefreshSelection();

        currentMode.ClearSelectionHandler();
    }


    /// <summary>
    /// Rows are matched by their search set GUID rather than by reference; returns -1 when none
    /// matches.
    /// </summary>
    public int GetIndexOfAll(SearchSetPickerData row)
    {
        int count = 0;
        foreach (var item in GetEnumerationOfAll())
        {
            if (item.MarkerSearchSet.GUID == row.MarkerSearchSet.GUID)
                return count;
            count++;
        }
        return -1;
    }

    public int GetIndexOfAllVisible(SearchSetPickerData row)
    {
        int count = 0;
        foreach (var item in GetEnumerationOfAllVisisble())
        {
            if (item.MarkerSearchSet.GUID == row.MarkerSearchSet.GUID)
                return count;
            count++;
        }
        return -1;
    }

    /// <summary>
    /// Lazy depth-first walk in list order, parents before children, over every row regardless of
    /// filter or expansion.
    /// </summary>
    public IEnumerable<SearchSetPickerData> GetEnumerationOfAll()
    {
        foreach (var row in elements)
        {
            var enumeration = GetEnumerationOfSelfAndChilds(row, false);
            foreach (var rowInGroup in enumeration)
                yield return rowInGroup;
        }
    }

    public IEnumerable<SearchSetPickerData> GetEnumerationOfAllVisisble()
    {
        foreach (var row in elements)
        {
            var enumeration = GetEnumerationOfSelfAndChilds(row, true);
            foreach (var rowInGroup in enumeration)
                yield return rowInGroup;
        }
    }

    private IEnumerable<SearchSetPickerData> GetEnumerationOfSelfAndChilds(SearchSetPickerData row, bool onlyVisible)
    {
        if (onlyVisible && row.isFiltered)
            yield break;

        yield return row;

        // When onlyVisible is set, filtered rows with their subtrees and children of collapsed
        // nodes are skipped. Otherwise the whole subtree is walked.
        if (row.IsExpanded || onlyVisible == false)
            foreach (var rowInGroup in row.children)
            {
                var enumeration = GetEnumerationOfSelfAndChilds(rowInGroup, onlyVisible);
                foreach (var item in enumeration)
                    yield return item;
            }
    }
}
