/*
 * Tracks a drag-and-drop of search-set rows in the list. StartDrag checks sharing rights, shows a
 * ghost under the mouse and records the dragged rows. SetMouseHoverTarget opens a closed folder
 * once the mouse has rested on it for half a second. OnDrop ends the drag, resolves the target
 * folder and reparents the dragged sets, pushing all changed ones to DataBridge in one call. The
 * selection data is used to look rows up by GUID and to see what is selected, and OnStartDrag and
 * OnEndDrag fire around each drag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SSet
{
    public class DragAndDropData
    {
        private SearchSetDropdownGhost ghost;
        private SelectionData selectionData;
        
        /// <summary>
        /// Replaced by the caller's list in StartDrag, so clearing it after a drop also clears that
        /// list.
        /// </summary>
        private List<SearchSetRowPresenter> draggedItems;
        
        public bool IsDragging { get; private set; }

        public event System.Action OnStartDrag;
        public event System.Action OnEndDrag;

        /// <summary>
        /// Row under the mouse and the Time.time after which it opens; timeBeforeOpen is the hover
        /// delay in seconds.
        /// </summary>
        private SearchSetRowPresenter dropTarget;
        private float dropTargetOpenAfter;
        private float timeBeforeOpen = 0.5f;
        
        public DragAndDropData(SearchSetDropdownGhost ghost, SelectionData selectionData)
        {
            this.ghost = ghost;
            this.selectionData = selectionData;

            draggedItems = new List<SearchSetRowPresenter>();
            // The ghost is 220 units wide and one standard UI element high.
            ghost.SetSize(new Vector2(220, HelperV5.UIElementHeight));
        }

        public void StartDrag(List<SearchSetRowPresenter> searchSets)
        {
            if (CanDrag(searchSets))
            {
                EnableDraggedGhost();
                IsDragging = true;
                ghost.IsActive = true;
                draggedItems = searchSets;
                OnStartDrag?.Invoke();
            }
        }
        
        public void EnableDraggedGhost()
        {
            ghost.IsActive = true;
            ghost.UpdatePositionByMouse();
        }

        public void OnDrop(SearchSetRowPresenter row)
        {
            // The drag ends before any checks, so the ghost is hidden and OnEndDrag fires even
            // when the drop is rejected.
            EndDrag();
            
            Statistics.AddStat(vim.StatActionType.searchSetDragDrop_2909);
            row = GetFolderToDropIn(row);

            // Nothing moves when no rows are dragged or the target is a shared folder the user may
            // not edit; in that case draggedItems is kept.
            if (draggedItems.Count == 0 || !CanDropInFolder(row))
            {
                return;
            }

            SetParentOfDraggedRows(row);
            // A null target means top level, so there is no folder to open.
            row?.SetIsOpen(true, true);
            draggedItems.Clear();
        }

        private bool CanDropInFolder(SearchSetRowPresenter row)
        {
            if (row != null && row.isSharedFolder && !hasRightsToEditSharedSets)
            {
                return false;
            }
            return true;
        }

        private bool hasRightsToEditSharedSets => LoadedProject.IsProjectOperationEnabled(vim.Marker.OP.shared_search_set_editing);

        /// <summary>
        /// Example: dropping on a set inside folder F returns F's row. If the set's ParentGUID is
        /// Guid.Empty, FindRowByGUID returns null and the rows go to top level.
        /// </summary>
        private SearchSetRowPresenter GetFolderToDropIn(SearchSetRowPresenter row)
        {
            if (row == null || row.IsFolder)
            {
                // row is null or is folder
                return row;
            }

            // If dropping on non-folder element, drop on its parent
            return selectionData.FindRowByGUID(row.markerSearchSet.ParentGUID);
        }

        /// <summary>
        /// Skips the target itself and any dragged row that has the target among its descendants,
        /// which would create a cycle. Every other row gets the target's GUID as parent, or
        /// Guid.Empty when the target is null.
        /// </summary>
        private void SetParentOfDraggedRows(SearchSetRowPresenter parent)
        {
            List<vim.MarkerSearchSet> changedSSets = new List<vim.MarkerSearchSet>();
            foreach (var item in draggedItems)
            {
                if (parent == item)
                {
                    continue;
                }
                if (HasRowInChilds(item, parent))
                {
                    continue;
                }
                changedSSets.Add(item.markerSearchSet);
                item.markerSearchSet.ParentGUID = parent?.markerSearchSet?.GUID ?? Guid.Empty;
            }
            if (changedSSets.Count > 0)
            {
                DataBridge.UpdateSearchSets(changedSSets);
            }
        }

        /// <summary>
        /// Argument order matters: this is true when row lies somewhere under parent.
        /// </summary>
        private bool HasRowInChilds(SearchSetRowPresenter parent, SearchSetRowPresenter row)
            => parent != null && row != null && parent.HasChildRecursive(row.markerSearchSet.GUID);

        public void EndDrag()
        {
            IsDragging = false;
            ghost.IsActive = false;
            
            OnEndDrag?.Invoke();
        }
        
        /// <summary>
        /// Dragging is refused whenever a shared top-level folder is selected, whatever is dragged.
        /// Otherwise only a list that contains a shared folder needs the shared-editing right.
        /// </summary>
        public bool CanDrag(List<SearchSetRowPresenter> draggedElements)
        {
            if (IsAnySharedTopLevelFolderSelected())
            {
                return false;
            }
            
            bool draggedElementsHasSharedElement = false;
            
            foreach (var element in draggedElements)
            {
                if (element.isSharedFolder)
                {
                    draggedElementsHasSharedElement = true;
                    break;
                }
            }
            
            if (!draggedElementsHasSharedElement)
            {
                // if there is no shared element in dragged elements,
                // we can drag elements anywhere
                return true;
            }
            
            return hasRightsToEditSharedSets;
        }

        /// <summary>
        /// Called repeatedly while hovering: a new target restarts the timer, and staying on the
        /// same closed target past the deadline opens it and asks for a list rebuild. Example:
        /// hovering starts at Time.time 10.0, so the folder opens on the first call at 10.5 or
        /// later.
        /// </summary>
        public void SetMouseHoverTarget(SearchSetRowPresenter presenter)
        {
            if (presenter != dropTarget)
            {
                dropTarget = presenter;
                dropTargetOpenAfter = Time.time + timeBeforeOpen;
            }
            else if (dropTarget != null && Time.time >= dropTargetOpenAfter && !dropTarget.IsOpen)
            {
                dropTarget.SetIsOpen(true, true);
                RequestListBuilderSetDirty?.Invoke();
            }
        }

        public event System.Action RequestListBuilderSetDirty;
        
        private bool IsAnySharedTopLevelFolderSelected()
        {
            foreach (var selectedRow in selectionData.GetAllSelectedPresenters())
            {
                if (selectedRow.isSharedFolder && selectedRow.HierarchyLevel == 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
