/*
 * Keeps selection state for a tree of search-set row presenters whose top-level rows come from a
 * list shared with the caller. The selection itself lives in each presenter's IsSelected. This
 * class walks the tree to query, set and clear it, and raises OnSelectionChanged after changes.
 * Select handles plain, Ctrl and Shift clicks around a pivot row, and HandleVerticalArrow moves a
 * single selection and asks for scrolling. GetEnumerationOfAll visits every row, while
 * GetRecursiveEnumerationAllReqular visits only visible rows, skipping filtered rows and children
 * of closed rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using vim;

namespace SSet
{
    /// <summary>
    /// Class for manage selected rows in Set List (change pivot, detect shift pressed, detect ctrl pressed)
    /// </summary>
    public class SelectionData
    {
        /// <summary>
        /// Passed to OnSelectionChanged listeners; ClearSelection always reports Default.
        /// </summary>
        public enum ChangesSource
        {
            Default = 0,
            User = 1
        }
        
        /// <summary>
        /// Checked only by Select; the other methods here change selection regardless of it.
        /// </summary>
        public bool CanSelect;
        public bool AnySelected => GetEnumerationOfAll().Any(s => s.IsSelected);
        /// <summary>
        /// Stops at the second selected row it finds, so it does not always walk the whole tree.
        /// </summary>
        public bool OnlyOneSelected
        {
            get
            {
                var en = GetEnumerationOfAll();
                bool hasOne = false;
                foreach (var s in en)
                {
                    if (s.IsSelected)
                    {
                        if (hasOne)
                        {
                            return false;
                        }
                        hasOne = true;
                    }
                }
                return hasOne;
            }
        }

        public bool MoreThanOneSelected
        {
            get
            {
                var en = GetEnumerationOfAll();
                bool hasOne = false;
                foreach (var s in en)
                {
                    if (s.IsSelected)
                    {
                        if (hasOne)
                        {
                            return true;
                        }
                        hasOne = true;
                    }
                }
                return false;
            }
        }

        public int SelectedCount {
            get
            {
                var count = 0;
                foreach (var s in GetEnumerationOfAll())
                {
                    if (s.IsSelected)
                    {
                        count++;
                    }

                }
                return count;
            }
        }
        
        /// <summary>
        /// Anchor for Shift ranges and arrow navigation. It is set by non-Shift Select and by
        /// HandleVerticalArrow, and clearing the selection does not reset it.
        /// </summary>
        private SearchSetRowPresenter pivot;
        /// <summary>
        /// Top-level rows, kept by reference, so later changes the owner makes to the list are seen
        /// here.
        /// </summary>
        private List<SearchSetRowPresenter> presentersList;
        public event Action<ChangesSource> OnSelectionChanged;
        public event Action<SearchSetRowPresenter> OnScrollToRowRequested;

        public SelectionData(List<SearchSetRowPresenter> list)
        {
            presentersList = list;
            
        }

        /// <summary>
        /// Collects selected rows in depth-first order across all rows, including closed and
        /// filtered ones.
        /// </summary>
        public List<SearchSetRowPresenter> GetAllSelectedPresenters()
        {
            List<SearchSetRowPresenter> list = new List<SearchSetRowPresenter>();
            var en = GetEnumerationOfAll();
            if (en.Any())
            {
                foreach (var SearchSet in en)
                {
                    if (SearchSet.IsSelected)
                    {
                        list.Add(SearchSet);
                    }
                }
            }

            return list;
        }

        public SearchSetRowPresenter GetSelectedPresenter()
        {
            if (AnySelected)
            {
                return GetEnumerationOfAll().FirstOrDefault(s => s.IsSelected);
            }

            return null;
        }

        public void RefreshSelection(ChangesSource source)
        {
            CallOnSelectionChanged(source);
        }

        /// <summary>
        /// A plain click clears other rows, selects this one and makes it the pivot. Ctrl, passed
        /// in or held, toggles the row and makes it the pivot. Shift selects the visible range
        /// between the pivot and the row, and the pivot stays where it was.
        /// </summary>
        public void Select(SearchSetRowPresenter presenter, ChangesSource source, bool ctrl = false)
        {

            if (CanSelect == false)
            {
                return;
            }

            if (ctrl == false)
            {
                // A false argument is overridden by the keyboard state.
                ctrl = InputHelper.IsAnyControlPressed;
            }

            if (InputHelper.IsAnyShiftPressed)
            {
                if (ctrl == false)
                {
                    // Without Ctrl, the range replaces the selection; with Ctrl, the range is
                    // added to or removed from it.
                    ClearSelection(false);
                }
                
                var list = GetRecursiveEnumerationAllReqular();
                var pivotIndex = GetIndexOf(pivot, list);
                if (pivotIndex == -1) 
                {
                    // A pivot that is missing or not visible falls back to the first visible row.
                    pivotIndex = 0;
                }

                // Example: pivot at visible index 5 and click at index 2, so rows 2 through 5 are
                // set.
                var secondIndex = GetIndexOf(presenter, list);

                var fromIndex = UnityEngine.Mathf.Min(pivotIndex, secondIndex);
                var toIndex = UnityEngine.Mathf.Max(pivotIndex, secondIndex);
                int index = 0;
                // With Ctrl, the whole range takes the opposite of the clicked row's current
                // state, so Ctrl+Shift on a selected row deselects the range.
                var needSelect = ctrl ? !presenter.IsSelected : true;
                foreach (var row in list)
                {
                    if (index > toIndex)
                    {
                        break;
                    }
                    if (index >= fromIndex)
                    {
                        // Rows are set without events; one event is raised after the loop.
                        ToggleIsSelected(row, needSelect, source, false);
                    }
                    index++;
                }

                CallOnSelectionChanged(source);
                return;
            }
            
            if (ctrl)
            {
                ToggleIsSelected(presenter, source);
            }
            else
            {
                ClearSelection(false);
                ToggleIsSelected(presenter, true, source);
            }
            
            // Shift clicks return before this, so only plain and Ctrl clicks move the pivot.
            pivot = presenter;
        }

        /// <summary>
        /// Linear search over all rows, including hidden ones. Guid.Empty stands for no parent and
        /// returns null without searching.
        /// </summary>
        public SearchSetRowPresenter FindRowByGUID(Guid guid)
        {
            if (guid == Guid.Empty)
            {
                return null;
            }

            foreach (var row in GetEnumerationOfAll())
            {
                if (row.markerSearchSet.GUID == guid)
                {
                    return row;
                }
                
            }

            return null;
        }

        /// <summary>
        /// Selects every row, including hidden and filtered ones, unlike SelectAllCtrlA, which
        /// selects only visible rows.
        /// </summary>
        public void SelectAll(ChangesSource source, bool callSelectionChange = true)
        {
            foreach (var sSet in GetEnumerationOfAll())
            {
                sSet.SetIsSelected(true);
            }

            if (callSelectionChange)
            {
                CallOnSelectionChanged(source);
            }
        }
        
        /// <summary>
        /// Adds visible rows to the selection without clearing hidden rows that are already
        /// selected.
        /// </summary>
        public void SelectAllCtrlA()
        {
            foreach (var row in GetRecursiveEnumerationAllReqular())
            {
                row.SetIsSelected(true);
            }
            CallOnSelectionChanged(ChangesSource.User);
        }

        public void ClearSelection(bool callSelectionChange = true)
        {
            foreach (var sSet in GetEnumerationOfAll())
            {
                sSet.SetIsSelected(false);
            }
            if (callSelectionChange)
            {
                CallOnSelectionChanged(ChangesSource.Default);
            }
        }

        private void CallOnSelectionChanged(ChangesSource source)
        {
            OnSelectionChanged?.Invoke(source);
        }

        private void ToggleIsSelected(SearchSetRowPresenter presenter, ChangesSource source, bool callSelectionChange = true)
        {
            ToggleIsSelected(presenter, !presenter.IsSelected, source, callSelectionChange);
        }
        
        private void ToggleIsSelected(SearchSetRowPresenter presenter, bool value, ChangesSource source, bool callSelectionChange = true)
        {
            presenter.SetIsSelected(value);
            if (callSelectionChange)
            {
                CallOnSelectionChanged(source);
            }
        }

        /// <summary>
        /// Generate list with rows that need to delete
        /// </summary>
        /// <param name="rows">List for rows that need to delete</param>
        public void GetRowsForRemove(List<SearchSetRowPresenter> rows)
        {
            foreach (var row in presentersList)
            {
                foreach (var r in GetEnumerationOfSelfAndChildForRemove(row))
                {
                    rows.Add(r);
                }
            }
        }
        /// <summary>
        /// needRemove is passed down the tree, so a selected folder yields itself and all its
        /// descendants. A selected row under a selected ancestor is yielded only once. Example:
        /// folder A selected with children B and C yields A, B, C.
        /// </summary>
        private IEnumerable<SearchSetRowPresenter> GetEnumerationOfSelfAndChildForRemove(SearchSetRowPresenter row, bool needRemove = false)
        {
            if (row.IsSelected)
            {
                needRemove = true;
            }

            if (needRemove)
            {
                yield return row;
            }

            foreach (var child in row.children)
            {
                var en = GetEnumerationOfSelfAndChildForRemove(child, needRemove);
                foreach (var e in en)
                {
                    yield return e;
                }
            }
        }

        /// <summary>
        /// Returns the sets of selected non-folder rows plus every non-folder row under a selected
        /// folder, in depth-first order; folders themselves are never returned.
        /// </summary>
        public List<MarkerSearchSet> GetSelectedSearchSetsOrSetsFromSelectedFolders()
        {
            
            var selectedRowsToIterate = new List<SearchSetRowPresenter>();
            var selectedRows = new List<MarkerSearchSet>();
            foreach (var row in presentersList)
            {
                BuildSelectedSearchSetsList(row, selectedRowsToIterate, false);
            }

            foreach (var row in selectedRowsToIterate)
            {
                selectedRows.Add(row.markerSearchSet);
            }
            return selectedRows;
        }

        /// <summary>
        /// selected carries an ancestor's selection down the tree; folders only pass it on.
        /// </summary>
        private void BuildSelectedSearchSetsList(SearchSetRowPresenter row, List<SearchSetRowPresenter> list, bool selected)
        {
            var needIncludeRow = selected || row.IsSelected;
            if (row.IsFolder)
            {
                foreach (var child in row.children)
                {
                    BuildSelectedSearchSetsList(child, list, needIncludeRow);
                }
            }
            else
            {
                if (needIncludeRow)
                {
                    list.Add(row);
                }
            }

        }
        
        
        /// <summary>
        /// Lazily yields every row depth-first, parent before children, whether it is open or
        /// filtered; each call walks the tree again.
        /// </summary>
        public IEnumerable<SearchSetRowPresenter> GetEnumerationOfAll()
        {
            foreach (var row in presentersList)
            {
                var en = GetEnumerationOfSelfAndChilds(row);
                foreach (var e in en)
                {
                    yield return e;
                }
            }
            
        }

        private IEnumerable<SearchSetRowPresenter> GetEnumerationOfSelfAndChilds(SearchSetRowPresenter row)
        {
            yield return row;

            foreach (var child in row.children)
            {
                var en = GetEnumerationOfSelfAndChilds(child);
                foreach (var e in en)
                {
                    yield return e;
                }
            }
        }

        /// <summary>
        /// With no visible pivot, the first visible row is selected. Otherwise the selection moves
        /// one row from the pivot. The scroll request is raised before the selection event.
        /// </summary>
        public void HandleVerticalArrow(bool down)
        {
            int index = 0;

            // ReSharper disable once PossibleMultipleEnumeration
            var en = GetRecursiveEnumerationAllReqular();

            // Nothing happens when no row is visible.
            if (!IsEmpty(en))
            {

                if (pivot != null)
                {
                    if (en.Contains(pivot))
                    {
                        index = GetIndexOf(pivot, en);
                        index += down ? 1 : -1;
                        // Example: with 4 visible rows and the pivot at index 3, pressing down
                        // gives 4, which is clamped back to 3.
                        index = UnityEngine.Mathf.Clamp(index, 0, en.Count() - 1);
                    }
                }

                ClearSelection(false);
                pivot = en.ElementAt(index);
                
                OnScrollToRowRequested?.Invoke(pivot);
                ToggleIsSelected(pivot, true, ChangesSource.User);
            }
        }

        private bool IsEmpty<T>(IEnumerable<T> en)
        {
            foreach (var r in en)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A filtered top-level row is skipped along with its whole subtree.
        /// </summary>
        public IEnumerable<SearchSetRowPresenter> GetRecursiveEnumerationAllReqular()
        {
            foreach (var row in presentersList)
            {
                if (row.isFiltered)
                {
                    continue;
                }
                
                var en = GetRecursiveEnumeration(row);
                foreach (var e in en)
                {
                    yield return e;
                }
            }
        }
        private IEnumerable<SearchSetRowPresenter> GetRecursiveEnumeration(SearchSetRowPresenter row)
        {
            yield return row;
            // A closed row is yielded, but its children are not.
            if (row.IsOpen == false)
            {
                yield break;
            }

            foreach (var child in row.children)
            {
                if (child.isFiltered)
                {
                    continue;
                }

                var en = GetRecursiveEnumeration(child);
                foreach (var e in en)
                {
                    yield return e;
                }
            }
        }

        /// <summary>
        /// Returns -1 when the row does not occur in the sequence.
        /// </summary>
        private int GetIndexOf(SearchSetRowPresenter row, IEnumerable<SearchSetRowPresenter> list)
        {
            int index = 0;
            foreach (var r in list)
            {
                if (r == row)
                {
                    return index;
                }
                index++;
            }

            return -1;
        }
    }
}
