/*
 * Overlays one button per overlay viewport of a sheet and raises OnClick with the sheet and
 * viewport whose button is hit. Refresh always clears the old buttons first, then spawns new ones
 * at each viewport's UV position, and Clear recycles them. Click and double-click both run the
 * same hit test while Visible; the other gestures are inert and return false.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using vim;
using static ralveto.Project;
using Vector2 = UnityEngine.Vector2;
using ralveto;

public sealed class SheetViewportTo3DButtons : MonoBehaviour, IGestureHandler2
{
    [SerializeField] GameObject container;
    [SerializeField] OverlayButton2D prefab;

    /// <summary>
    /// Kept in step with the container's active state by the Visible setter.
    /// </summary>
    private bool isVisible = false;

    /// <summary>
    /// Each entry ties a spawned button to its sheet and viewport for click dispatch and recycling.
    /// </summary>
    private readonly List<Data> port3dButtons = new List<Data>(8);

    public event Action<Sheet, SViewPort> OnClick;

    public bool Visible
    {
        get => isVisible;
        set
        {
            isVisible = value;
            container.SetActive(value);
        }
    }

    public bool Click(Vector2 mouse)
    {
        return Visible && ClickAction(mouse);
    }

    /// <summary>
    /// A double-click fires OnClick just like a single click.
    /// </summary>
    public bool DoubleClick(Vector2 mouse)
    {
        return Visible && ClickAction(mouse);
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
        return Wheel(center, value);
    }

    public bool Wheel(Vector2 center, float value)
    {
        return false;
    }

    public bool BlockMouseDown(Vector2 mouse)
    {
        return false;
    }

    public bool Press(Vector2 mouse)
    {
        return false;
    }

    public bool Hover(Vector2 mouse)
    {
        return false;
    }

    public bool DragStart(Vector2 fromMouse, Vector2 delta)
    {
        return false;
    }

    public void Drag(Vector2 mouse, Vector2 delta)
    {
    }

    public void FinishDrag()
    {
    }

    bool IGestureHandler2.RightClick(Vector2 mouse)
    {
        return false;
    }

    bool IGestureHandler2.PressPrimary(Vector2 mouse)
    {
        return Press(mouse);
    }

    void IGestureHandler2.PressUpPrimary()
    {
    }

    bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta)
    {
        return DragStart(mouseFrom, delta);
    }

    void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta)
    {
        Drag(mouseFrom, delta);
    }

    /// <summary>
    /// Panning finishes as an uncanceled drag; both paths end in the empty FinishDrag.
    /// </summary>
    void IGestureHandler2.FinishPan()
    {
        FinishDrag(false);
    }

    bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
    {
        return DragStart(mouseFrom, delta);
    }

    void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta)
    {
        Drag(mouseFrom, delta);
    }

    void IGestureHandler2.FinishDragSecondary(bool canceled)
    {
        FinishDrag(canceled);
    }

    public void FinishDrag(bool canceled)
    {
        FinishDrag();
    }

    public void Refresh(Sheet sheetDoc, ISheetView sheetView)
    {
        // Clears first, so any early return below leaves no buttons shown.
        Clear();

        if (sheetView == null)
        {
            return;
        }

        // A missing sheet or outline yields no buttons.
        SSheet sheetMap = sheetDoc?.sheet;
        if (sheetMap?.outline == null)
        {
            return;
        }

        foreach (SViewPort port in sheetDoc.GetOverlayViewports())
        {
            // Rect.position is the minimum corner; SetPosition uses it as normalized anchors in
            // the container.
            Rect uv = SheetsHelper.GetPortRectUV(sheetMap, port);
            OverlayButton2D button = prefab.Spawn(container.transform);
            button.SetPosition(uv.position);
            port3dButtons.Add(new Data(sheetDoc, port, button));
        }
    }

    public void Clear()
    {
        foreach (Data data in port3dButtons)
        {
            data.button.Recycle();
        }

        // Entries are dropped only after every button has been recycled.
        port3dButtons.Clear();
    }

    private bool ClickAction(Vector2 mousePos)
    {
        // Converted to screen space because OverlayButton2D tests screen points; the first button
        // in list order that contains the point wins.
        mousePos = UnityHelpersShared.AdoptUIToScreen(mousePos);
        foreach (Data portData in port3dButtons)
        {
            if (portData.button.IsClicked(mousePos))
            {
                OnClick?.Invoke(portData.sheetDoc, portData.port);
                return true;
            }
        }

        return false;
    }

    private readonly struct Data
    {
        public readonly Sheet sheetDoc;
        public readonly SViewPort port;
        public readonly OverlayButton2D button;

        public Data(Sheet sheetDoc, SViewPort port, OverlayButton2D button)
        {
            this.sheetDoc = sheetDoc;
            this.port = port;
            this.button = button;
        }
    }
}
