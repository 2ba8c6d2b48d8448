/*
 * Presents one property row of a preset by keeping its attribute and its edit permission and
 * binding them to a PresetEditorElementProperty view when one exists. Besides relaying remove and
 * picker-change events, it answers the drag-and-drop questions asked of each row. It tells whether
 * a drag may start on its handle and whether a dragged point is over its drop area, lighting the
 * top or bottom border by which half is hit. It also tells whether a drop lands on it. Queries
 * made without a view return false, null or a fallback size instead of touching View.
 */
using System;
using aux;
using Properties;
using UnityEngine;
using ui6;
using ralveto.db;

public class PresetEditorPropertyPresenter : Presenter<PresetEditorElementProperty>, IProp
{
    public AttribBase attrib { get; private set; }
    bool canBeEdited;

    public event Action OnRemoveBtnClicked;
    public event Action OnUserChangeCatOrProp;

    public PresetEditorPropertyPresenter(AttribBase att, PresetEditorElementProperty prefab, bool canBeEdited) : base(prefab)
    {
        attrib = att;
        this.canBeEdited = canBeEdited;
    }

    public void SetAttrib(AttribBase att) => attrib = att;
    /// <summary>
    /// Every property row has the same fixed height of 84 units, whatever its content.
    /// </summary>
    public float height => 84f;

    protected override void RefreshView()
    {
        View.SetProp(attrib);
        View.SetIsInteractble(canBeEdited);
    }

    protected override void SubscribeForView()
    {
        SubscribeToEvents();
        // Edit mode is applied once when a view attaches. RefreshView separately sets the picker
        // buttons' interactability from the same flag.
        View.ToggleCanBeEdited(canBeEdited);
    }

    protected override void UnsubscribeFromView()
    {
        UnsubscribeFromEvents();
    }

    private void SubscribeToEvents()
    { 
        View.OnRemoveClicked += RemoveBtn_ClickHandler;
        View.OnUserChangeCatOrProp += OnUserChangeCatOrProp_Handler;
    }

    private void UnsubscribeFromEvents()
    {
        View.OnRemoveClicked -= RemoveBtn_ClickHandler;
        View.OnUserChangeCatOrProp -= OnUserChangeCatOrProp_Handler;
    }

    private void RemoveBtn_ClickHandler()
    {
        OnRemoveBtnClicked?.Invoke();
    }

    public void HideDropBorders()
    {
        if (IsViewExist)
        {
            View.botBorder.SetActive(false);
            View.topBorder.SetActive(false);
        }
    }

    private void OnUserChangeCatOrProp_Handler()
    {
        OnUserChangeCatOrProp?.Invoke();
    }

    /// <summary>
    /// Unlike HideDropBorders, this and SetActiveBotArea touch View without checking IsViewExist,
    /// so a view must be attached.
    /// </summary>
    public void SetActiveTopArea(bool value)
    {
        View.topBorder.SetActive(value);
    }
    
    public void SetActiveBotArea(bool value)
    {
        View.botBorder.SetActive(value);
    }

    public CategoryData GetCategory() => IsViewExist ? View.GetCategory() : null;

    public PropertyData GetProperty() => IsViewExist ? View.GetProperty() : null;

    public Vector2 GetSize()
    {
        if (IsViewExist)
        {
            return new Vector2(View.rectTransform.rect.width, View.rectTransform.rect.height);
        }

        // Without a view, a fixed size of 100 by 50 is returned.
        return new Vector2(100f, 50f);
    }

    public bool ConsumeDragStart(Vector2 mouse, Vector2 delta)
    {
        // Read-only rows never start a drag.
        if (!canBeEdited) return false;
        return IsConsume(mouse, ConsumeTarget.DragArea);
    }
    
    public bool ConsumeDrag(Vector2 mouse, Vector2 delta)
    {
        // The drop test checks mouse + delta, while ConsumeDragStart and ConsumeHover check the
        // raw mouse position.
        bool consume = IsConsume(mouse + delta, ConsumeTarget.DropArea);
        if (!consume)
        {
            // Without a view, consume is already false, so the method falls through to the final
            // return without touching the borders.
            if (IsViewExist)
            {
                View.topBorder.SetActive(false);
                View.botBorder.SetActive(false);
                return consume;
            }
        }
        else
        {
            bool isTop = false;
            // The dividing line is GetPositionY, the middle of the drop area. For example, with
            // center y = 300 and height 84 the line is 300, so the upper half shows the top border
            // and the lower half the bottom border.
            if (UnityHelpersShared.AdoptUIToScreen(mouse).y > GetPositionY())
            {
                isTop = true;
            }
            View.topBorder.SetActive(isTop);
            View.botBorder.SetActive(!isTop);
        }
        return consume;
    }
    
    public bool ConsumeDrop(Vector2 mouse)
    {
        if (!IsViewExist) return false;
        // A hit clears both borders. A miss leaves them as the last ConsumeDrag set them; EndDrag
        // or HideDropBorders clears them later.
        if (UnityHelpersShared.RectangleContainsUIPoint(View.dropArea, mouse))
        {
            View.topBorder.SetActive(false);
            View.botBorder.SetActive(false);
            return true;
        }

        return false;
    }

    private enum ConsumeTarget
    {
        DragArea,
        DropArea
    }

    private bool IsConsume(Vector2 mouse, ConsumeTarget target)
    {
        if (!IsViewExist) return false;
        // The drag handle and the drop area are separate rects, so a row can accept a drop on a
        // spot where no drag can start.
        return UnityHelpersShared.RectangleContainsUIPoint(
            target == ConsumeTarget.DragArea ? View.draggedArea : View.dropArea, mouse);
    }

    /// <summary>
    /// Gives the drop area's middle in world space, or 0 without a view.
    /// </summary>
    public float GetPositionY()
    {
        if (IsViewExist)
        {
            return View.dropArea.position.y;
        }
        return 0f;
    }

    public bool ConsumeHover(Vector2 mouse)
    {
        // Uses the same handle test as ConsumeDragStart, so read-only rows never report hover.
        return canBeEdited && IsConsume(mouse, ConsumeTarget.DragArea);
    }

    public void EndDrag()
    {
        if (IsViewExist)
        {
            View.botBorder.SetActive(false);
            View.topBorder.SetActive(false);
        }
    }

    public void GetActiveDropdownGesturesHandlers(System.Collections.Generic.List<RectTransform> list)
    {
        if(IsViewExist)
            View.GetActiveDropdownGesturesHandlers(list);
    }

    public void ConsumeInput(input2.IReusableData inputData)
    {
        if (IsViewExist)
        {
            View.ConsumeInput(inputData);
        }
    }
}
