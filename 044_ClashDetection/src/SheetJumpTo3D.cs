/*
 * Overlay drawer that outlines the whole sheet and its existing viewports, and turns pointer input
 * into a jump to 3D. Show stores the callbacks, normalizes the sheet to a width of 1, and adds a
 * white outline for the sheet plus a red outline for each viewport in the Refresh callback. Click,
 * DoubleClick and Hover map the mouse into sheet coordinates and ask SheetsHelper whether that
 * point resolves to a scene position. Close clears the callbacks and shapes and resets the cursor.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using markup;
using UnityEngine;
using UnityEngine.UI;
using vim;
using static ralveto.Project;
using Vector2 = UnityEngine.Vector2;

public class SheetJumpTo3D : MarkupShapeDrawer5Base<SingleShapeData>, IGestureHandler2, IGestureHandlerBase
{
    [SerializeField]
    private Button buttonCancel = default;

    private Action OnCancel;
    private Action<SheetsHelper.Transfrom2SceneData> OnJump;
    private Rect sheetRect;
    /// <summary>
    /// Used by SetColor as the point scale for stroke width, so it must be set by Show before the
    /// viewport shapes are built.
    /// </summary>
    private float widthPoints = 1000;
    private ralveto.Project.Sheet sheetDoc;
    
    [NonSerialized]
    private bool _visible;

    public override void Init(MarkupsViewDecorator.TextureType textureType)
    {
        base.Init(textureType);
        buttonCancel.onClick.AddListener(Cancel);
    }

    public override bool Visible 
    { 
        get => _visible; 
        set
        {
            // The value is stored locally as well, so the getter returns exactly what was last set
            // here.
            _visible = value;
            base.Visible = _visible;
        }
    }

    public List<IGestureHandler2> GetGestureHandlers()
    {
        return new List<IGestureHandler2> { this };
    }

    public void Show(System.Action<SheetsHelper.Transfrom2SceneData> OnJump, System.Action OnCancel, ralveto.Project.Sheet sheetDoc, List<UnityEngine.Rect> existingViewPorts, Vector2 sheetSize, IVectorTexureView sheetDrawer, Rect rect, float widthPoints, Rect? customVectorDocumentViewportUIRect)
    {
        this.OnCancel = OnCancel;
        this.OnJump = OnJump;
        this.sheetDoc = sheetDoc;
        // The sheet width is scaled to 1 and the height keeps the aspect ratio. For example, a
        // 2000×1000 sheet gives a rect of size (1, 0.5).
        sheetRect = new Rect(Vector2.zero, sheetSize / sheetSize.x);
        this.widthPoints = widthPoints;
        
        Refresh(() =>
        {
            var whole_Sheet = new RectMarkupData(eRectType.RECT, sheetRect.center, sheetRect.size, 0, 0, null);
            whole_Sheet.eOpacity = OpacityTypeEnum.Opacity100; // the sheets always have white background Opacity.Filled makes them black/implicit background
            whole_Sheet.eStrokeType = LineTypeEnum.Type2;
            whole_Sheet.eStrokeColor = ColorTypeEnum.White;
            // Stroke widths are in the same normalized units. A sheet 2000 wide gets a thickness
            // of 0.002.
            whole_Sheet.strokeThickness = 4 / sheetSize.x;
            var whole_Sheet_data = whole_Sheet;
            AddMarkup(whole_Sheet_data);
            
            foreach (var vp in existingViewPorts)
            {
                var shape = CreatePortByUV(vp);
                SetColor(shape);
                AddMarkup(shape);
            }
        }, sheetDrawer, rect, customVectorDocumentViewportUIRect);
        
        Visible = true;
    }

    public void Close()
    {
        Visible = false;
        OnCancel = null;
        OnJump = null;
        Clear();
        CursorManager.SetCursor(CursorManager.CURSOR.Arrow);
    }
    
    private void Cancel()
    {
        OnCancel?.Invoke();
    }

    private void SetColor(SingleShapeData shape)
    {
        shape.eOpacity = OpacityTypeEnum.None;
        shape.eFillColor = ColorTypeEnum.CT_NONE;
        shape.eStrokeType = LineTypeEnum.Type1;
        shape.eStrokeType = LineTypeEnum.Type2;
        // One point expressed as a fraction of the sheet width. With the default of 1000 points
        // this is 0.001.
        shape.strokeThickness = 1f / widthPoints;
        shape.eStrokeColor = ColorTypeEnum.Red;
    }

    private RectMarkupData CreatePortByUV(Rect portUV)
    {
        // Only y is scaled, because x is already a fraction of the unit width. With a sheet height
        // of 0.5, a UV center of (0.5, 0.5) and a size of (0.2, 0.4) become (0.5, 0.25) and (0.2,
        // 0.2).
        var center = portUV.center;
        var size = portUV.size;
        center.y *= sheetRect.height;
        size.y *= sheetRect.height;
        return new RectMarkupData(eRectType.RECT, center, size, 0, 0, null);
    }

    private void Jump(Vector2 mouse)
    {
        var point = MousePosToSheetPosition(mouse);
        SheetsHelper.Transfrom2SceneData data;
        // OnJump fires only when the point resolves to a scene position. Otherwise the click does
        // nothing.
        if (SheetsHelper.TransformSheetPosition2Scene(sheetDoc, point, out data))
        {
            OnJump?.Invoke(data);
        }
    }

    public virtual bool BlockMouseDown(Vector2 mouse) => false;
    
    /// <summary>
    /// Zoom is sent to Wheel, which declines it, so zooming is left to other handlers.
    /// </summary>
    public virtual bool ZoomGesture(Vector2 center, float value)
    {
        return Wheel(center, value);
    }
    
    public virtual bool Wheel(Vector2 center, float value)
    {
        return false;
    }
    
    public bool Click(Vector2 mouse)
    {
        // Returns true even when no jump happened, so the click is consumed either way.
        // DoubleClick does the same.
        Jump(mouse);
        return true;
    }

    public bool DoubleClick(Vector2 mouse)
    {
        Jump(mouse);
        return true;
    }

    bool IGestureHandler2.RightClick(Vector2 mouse) => false;

    bool IGestureHandler2.PressPrimary(Vector2 mouse) => false;

    void IGestureHandler2.PressUpPrimary()
    {
    }

    /// <summary>
    /// Always returns true. The cursor becomes MiniViewArea over points that resolve to the scene
    /// and Arrow elsewhere. Close puts it back to Arrow.
    /// </summary>
    public bool Hover(Vector2 mouse)
    {
        var point = MousePosToSheetPosition(mouse);
        
        CursorManager.CURSOR cursorType = CursorManager.CURSOR.Arrow;
        SheetsHelper.Transfrom2SceneData data;
        if (SheetsHelper.TransformSheetPosition2Scene(sheetDoc, point, out data))
        {
            cursorType = CursorManager.CURSOR.MiniViewArea;
        }
        
        CursorManager.SetCursor(cursorType);
        return true;
    }

    private Vector2 MousePosToSheetPosition(Vector2 mouse)
    {
        var point = TransformPointToLocal(mouse);
        // y is scaled by the image rect's width-to-height ratio. For example, an 800×400 rect
        // doubles y.
        point.y *= currentImageRect.width / currentImageRect.height;
        return point;
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta) => false;
    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
    }

    public void FinishDrag(bool canceled)
    {
    }

    bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta) => false;
    void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta)
    {
    }
    void IGestureHandler2.FinishPan()
    {
    }

    bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta) => false;
    void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta)
    {
        
    }

    void IGestureHandler2.FinishDragSecondary(bool canceled)
    {
        
    }
}
