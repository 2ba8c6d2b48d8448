/*
 * Virtualizes the search-set tree so that only rows near the viewport have views. While active,
 * Tick runs a rebuild when the scroll position moves or something has marked the list dirty,
 * including a viewport height change seen by the observer. The rebuild walks the rows depth-first,
 * gives each unfiltered row a y offset, creates views inside a window that reaches five rows past
 * the viewport and releases the rest. It then sets the linked content height to the total. Drag
 * mode and share mode are also pushed through the whole tree.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SearchSetListBuilder
{
    private readonly SSet.LinkedScrolls linkedScrolls;
    private readonly List<SearchSetRowPresenter> elementsList;

    private float calculatedContentsWidth;
    private float lastCalcHeight;

    private bool isActive;

    public bool IsActive
    {
        get => isActive;
        set
        {
            isActive = value;
        }
    }


    private readonly float RenderDistance;
    private float lastContentPosition;
    private bool isDirty;
    private readonly HeightChangeObserver contentHeightChangeObs;
    public event Action RefreshVisual;

    private bool hasRightsToEditSharedSearchSet => LoadedProject.IsProjectOperationEnabled(vim.Marker.OP.pojWizardUpdateAll);


    public SearchSetListBuilder(List<SearchSetRowPresenter> list, SearchSetController controller, SSet.LinkedScrolls linkedScrolls)
    {
        RenderDistance = 5 * SearchSetController.ROW_HEIGHT;

        elementsList = list;
        this.linkedScrolls = linkedScrolls;

        contentHeightChangeObs = new HeightChangeObserver(this.linkedScrolls.mainScroll.viewport);
        contentHeightChangeObs.OnChanged += () => SetDirty();
    }

    public void SetDirty() => isDirty = true;

    // refresh visibility 
    private void RefreshVisibility()
    {
        // Reapplies the normalized position captured in Tick before the window is measured.
        linkedScrolls.mainScroll.verticalNormalizedPosition = lastContentPosition;

        // The window starts five row heights above the viewport top and ends five below its
        // bottom, both measured from TopOffset.
        float top = UIHelperShared.TopOffset(linkedScrolls.mainScroll) - RenderDistance;
        float bottom = UIHelperShared.TopOffset(linkedScrolls.mainScroll) + linkedScrolls.mainScroll.viewport.rect.height + RenderDistance;

        float pos = 0;
        calculatedContentsWidth = 0f;

        foreach (SearchSetRowPresenter row in elementsList)
        {            
            pos = CheckRowState(pos, row, top, bottom);
        }

        RefreshVisual?.Invoke();

        // When the total height changes while the normalized position is below 0.05, another pass
        // is queued.
        if (lastCalcHeight != pos)
        {
            lastCalcHeight = pos;
            bool isListPointedTop = lastContentPosition < 0.05f;
            if (isListPointedTop) SetDirty();
        }

        linkedScrolls.SetContentHeight(pos);
    }    

    /// <summary>
    /// Returns the y where the next row starts. A filtered row releases its whole subtree and takes
    /// no space. A row is shown when its top y lies inside min..max, so a row at 300 shows for min
    /// 100 and max 500.
    /// </summary>
    private float CheckRowState(float y, SearchSetRowPresenter row, float min, float max, bool canDrawChilds = true)
    {
        float cy = y;
        if (row.isFiltered)
        {
            row.RunActionRecursive(r => r.Release(), false);
            return y;
        }
        row.LastYPos = y;

        // set content width
        float widthVal = 248f + row.HierarchyLevel * 8f;
        if (widthVal > calculatedContentsWidth) calculatedContentsWidth = widthVal;

        // calc y
        y += SearchSetController.ROW_HEIGHT;    

        // set visibility 
        bool p = min <= cy && max >= cy;

        //check wasExist state, for sync drag state
        bool wasView = row.IsViewExist;

        // refresh values & view        
        if (p)
        {
            if (!row.IsViewExist) row.Create(linkedScrolls.mainScroll.content);

            row.SetPosition(0, cy);
        }
        else
        {
            row.Release();
        }

        // Children are laid out only under open rows. A closed row that had a view releases its
        // children's subtrees, and they add no height.
        if ((row.children.Count > 0) & canDrawChilds)
        {
            if (row.IsOpen)
            {
                foreach (SearchSetRowPresenter child in row.children)
                {
                    y = CheckRowState(y, child, min, max);
                }
            }
            else if (!row.IsOpen)
            {
                if (wasView)
                {
                    foreach (SearchSetRowPresenter child in row.children)
                    {
                        child.RunActionRecursive(r => r.Release(), false);
                    }
                }
            }
        }

        return y;
    }

    // drag & drop

    public void SetIsDraggingState(bool value)
    {
        foreach (SearchSetRowPresenter row in elementsList) 
        {

            SetIsDraggingRecursive(row, value);
        }
    }

    private void SetIsDraggingRecursive(SearchSetRowPresenter row, bool value)
    {
        foreach (SearchSetRowPresenter child in row.children)
            SetIsDraggingRecursive(child, value);

        // A shared folder can be dragged only when the project update-all operation is enabled;
        // any other row always can.
        row.SetIsDraggedMode(value, hasRightsToEditSharedSearchSet || !(row.isSharedFolder));
    }

    public void SetSharedMode(bool value) 
    {
        foreach (SearchSetRowPresenter row in elementsList)
        {
            SetSharedModeRecursive(row, value);
        }
    }

    private void SetSharedModeRecursive(SearchSetRowPresenter row, bool value)
    {
        // settings for root folder
        if (row.HierarchyLevel == 0 && row.IsFolder)
        {
            row.isFilteredByShareMode = false;
            row.SetIsSharedMode(value);
        }
        else
        {
            row.isFilteredByShareMode = value;
        }

        // filtering 
        if (row.isFiltered) row.Release();

        // recursive run
        foreach (SearchSetRowPresenter child in row.children)
            SetSharedModeRecursive(child, value);
    }

    // End drag & drop

    public void Tick()
    {
        if (!IsActive) return;

        contentHeightChangeObs.Tick();

        float pos = linkedScrolls.mainScroll.verticalNormalizedPosition;            
        
        // Changes under 0.0001 in normalized position are ignored unless the list is dirty.
        if (isDirty || Mathf.Abs(lastContentPosition - pos) >= 0.0001f)
        {
            // A position outside 0..1 is clamped before it is stored.
            if (pos < 0 || pos > 1) linkedScrolls.mainScroll.verticalNormalizedPosition = Mathf.Clamp01(pos);

            isDirty = false;
            lastContentPosition = linkedScrolls.mainScroll.verticalNormalizedPosition;
            RefreshVisibility();
        }
    }
}
