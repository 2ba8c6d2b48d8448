/*
 * Idle state of a creation mode: no shape is being built, and the pointer either picks an existing
 * measurement or starts a new one. It holds the dummy shape, opens the inspector for it on
 * Activate, and removes it from the markup on Close. Clicks and drag starts on empty space are
 * snapped to lines in sheet space and reported through the two events, which MeasureCreationMode
 * uses to switch to a real creation submode.
 */
using input2;
using markup;
using System;
using UnityEngine;

#nullable disable
namespace Measurements2D
{

public class RegularSubmode : ICreationSubmode, IGestureHandler2, IGestureHandlerBase
{
  private MPMeasurement creatingMP;
  private SheetMeasurement.MeasurementContext _measurementContext;

  public event Action<Vector2> OnClickUnderEmptySpace;

  public event Action<Vector2, Vector2> OnDragStartUnderEmptySpace;

  public RegularSubmode(MPMeasurement dummyMP, SheetMeasurement.MeasurementContext measurementContext)
  {
    this.creatingMP = dummyMP;
    this._measurementContext = measurementContext;
    // Subscribed in the constructor and removed in Close, so each instance has to be closed to
    // detach it.
    measurementContext.Inspector.OnCloseClicked += new Action(this.OnInspector_CloseClickHandler);
  }

  public void Activate() => this._measurementContext.Inspector.OpenWithShape(this.creatingMP, false);

  public void Close()
  {
    this._measurementContext.Inspector.OnCloseClicked -= new Action(this.OnInspector_CloseClickHandler);
    this._measurementContext.RemoveMarkup(this.creatingMP);
  }

  private void OnInspector_CloseClickHandler() => this._measurementContext.EnterToDefaultMode();

  public void Consume(IReusableData inputData)
  {
  }

  public bool BlockMouseDown(Vector2 mouse) => false;

  /// <summary>
  /// A hit measurement is selected and default mode is entered; a hit markup of another type does
  /// nothing. Only empty space raises OnClickUnderEmptySpace. Returns true when any markup is hit.
  /// </summary>
  public bool Click(Vector2 mouse)
  {
    IEditableMarkup markup = this._measurementContext.ShapeDrawer.IsMouseOverMarkup(mouse);
    if (markup is MPMeasurement mp)
      this._measurementContext.SelectMPAndEnterToDefaultMode(mp);
    if (markup == null)
    {
      mouse = this._measurementContext.SnapToLines(this._measurementContext.UIMousePosToLocal(mouse), Vector2.zero, false);
      Action<Vector2> underEmptySpace = this.OnClickUnderEmptySpace;
      if (underEmptySpace != null)
        underEmptySpace(mouse);
    }
    return markup != null;
  }

  public bool DoubleClick(Vector2 mouse) => true;

  public bool PressPrimary(Vector2 mouse) => true;

  public void PressUpPrimary()
  {
  }

  public bool RightClick(Vector2 mouse) => false;

  /// <summary>
  /// The cursor is looked up with no markup. If it stays DEFAULT, the snap preview is shown and the
  /// create cursor is used; otherwise the snap is hidden.
  /// </summary>
  public bool Hover(Vector2 mouse)
  {
    IEditableMarkup markup = (IEditableMarkup) null;
    CursorManager.CURSOR cursor = this._measurementContext.HoverComponent.GetCursor(markup, mouse);
    if (cursor == CursorManager.CURSOR.DEFAULT)
    {
      this._measurementContext.SnapToLines(this._measurementContext.UIMousePosToLocal(mouse), Vector2.zero, false);
      cursor = CursorManager.CURSOR.MEASURE_CREATE;
    }
    else
      this._measurementContext.HideSnap();
    CursorManager.SetCursor(cursor);
    return cursor != CursorManager.CURSOR.DEFAULT;
  }

  /// <summary>
  /// Every drag start counts as empty space and returns true; the start point is snapped before the
  /// event is raised.
  /// </summary>
  public bool DragStart(Vector2 mouseFrom, Vector2 delta)
  {
    mouseFrom = this._measurementContext.SnapToLines(this._measurementContext.UIMousePosToLocal(mouseFrom), Vector2.zero, false);
    Action<Vector2, Vector2> startUnderEmptySpace = this.OnDragStartUnderEmptySpace;
    if (startUnderEmptySpace != null)
      startUnderEmptySpace(mouseFrom, delta);
    return true;
  }

  public void Drag(Vector2 mouseFrom, Vector2 delta)
  {
  }

  /// <summary>
  /// Only forwards the end of the drag to the shared drag component.
  /// </summary>
  public void FinishDrag(bool canceled)
  {
    this._measurementContext.DragComponent.FinishDrag(canceled);
  }

  public bool Wheel(Vector2 center, float value) => false;

  public bool ZoomGesture(Vector2 center, float value) => false;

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
}
