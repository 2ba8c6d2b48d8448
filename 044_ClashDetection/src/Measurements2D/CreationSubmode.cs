/*
 * Base for the submodes that build one measurement shape from pointer input. The public gesture
 * methods forward to abstract Internal* hooks that subclasses implement, and the base adds border
 * scrolling and a touch offset on top. Pan, wheel, zoom and secondary drag are answered with false
 * or nothing. The shape in progress is held in creatingMP and shared with subclasses:
 * SetCreatingShape swaps it, TryEndCreating hands it to the context as the selected measurement,
 * and Close or the inspector buttons remove it.
 */
using aux;
using input2;
using markup;
using System;
using UnityEngine;

#nullable disable
namespace Measurements2D
{

public abstract class CreationSubmode : ICreationSubmode, IGestureHandler2, IGestureHandlerBase
{
  protected SheetMeasurement.MeasurementContext MeasurementContext;
  public MPMeasurement creatingMP;
  protected const int snapTreshold = 144;

  /// <summary>
  /// Raised through CallReturnToRegularModeEvent when the shape in progress is deleted or
  /// cancelled.
  /// </summary>
  public event Action ReturnToRegularMode;

  protected abstract bool InternalClick(Vector2 mouse);

  protected abstract void InternalCancelDrag();

  protected abstract bool InternalDragStart(Vector2 mouse, Vector2 delta);

  protected abstract void InternalDrag(Vector2 mouse, Vector2 delta);

  protected abstract void InternalFinishDrag(Vector2 mouse);

  protected abstract bool InternalHover(Vector2 mouse);

  public CreationSubmode(SheetMeasurement.MeasurementContext measurementContext)
  {
    this.MeasurementContext = measurementContext;
  }

  public virtual void Activate()
  {
  }

  /// <summary>
  /// Creation is finished only when the last two vertices differ; otherwise the shape stays in
  /// progress. The field is cleared before the mode switch, so a later Close finds null in
  /// RemoveCreatingMP and keeps the finished shape.
  /// </summary>
  protected void TryEndCreating()
  {
    if (this.creatingMP.IsLastTwoVerticesEquals())
      return;
    this.creatingMP.EndCreating();
    MPMeasurement creatingMp = this.creatingMP;
    this.creatingMP = (MPMeasurement) null;
    this.MeasurementContext.SelectMPAndEnterToDefaultMode(creatingMp);
    this.SendStatistic();
  }

  protected virtual void SendStatistic()
  {
  }

  /// <summary>
  /// Drops the final vertex by copying all but the last, e.g. [A, B, C] becomes [A, B]. creatingMP
  /// must exist and hold at least one vertex, since zero vertices give a negative array size.
  /// </summary>
  protected void RemoveLastPoint()
  {
    Vector2[] vectors = new Vector2[this.creatingMP.vertices.Length - 1];
    Array.Copy((Array) this.creatingMP.vertices, (Array) vectors, vectors.Length);
    this.creatingMP.SetPosition(vectors);
  }

  protected void CallReturnToRegularModeEvent()
  {
    // The delegate is copied to a local so the null check and the call use the same value.
    Action returnToRegularMode = this.ReturnToRegularMode;
    if (returnToRegularMode == null)
      return;
    returnToRegularMode();
  }

  public void Close()
  {
    this.UnsubscribeFromInspector();
    this.RemoveCreatingMP();
  }

  /// <summary>
  /// The delete and close buttons both go to the same handler, so closing the inspector also
  /// discards the unfinished shape and returns to regular mode.
  /// </summary>
  protected void SubscribeToInspector()
  {
    this.MeasurementContext.Inspector.OpenWithShape(this.creatingMP, true);
    this.MeasurementContext.Inspector.OnDeleteClicked += new Action(this.OnDeleteButton_ClickHandler);
    this.MeasurementContext.Inspector.OnCloseClicked += new Action(this.OnDeleteButton_ClickHandler);
  }

  protected void UnsubscribeFromInspector()
  {
    this.MeasurementContext.Inspector.SetIsVisible(false);
    this.MeasurementContext.Inspector.OnDeleteClicked -= new Action(this.OnDeleteButton_ClickHandler);
    this.MeasurementContext.Inspector.OnCloseClicked -= new Action(this.OnDeleteButton_ClickHandler);
  }

  private void OnDeleteButton_ClickHandler()
  {
    this.MeasurementContext.RemoveMarkup(this.creatingMP);
    this.CallReturnToRegularModeEvent();
  }

  public void Consume(IReusableData inputData) => this.InnerConsume(inputData);

  protected virtual void InnerConsume(IReusableData inputData)
  {
  }

  protected Vector2 UIPosToSheetPos(Vector2 mouse) => this.MeasurementContext.UIMousePosToLocal(mouse);

  protected Vector2 GetSnappedPoint(Vector2 targetPoint, Vector2 relativePoint, bool isShift)
  {
    return this.MeasurementContext.EditMeasuremenHelper.SnapPoint(targetPoint, relativePoint, isShift, true);
  }

  /// <summary>
  /// A different shape replaces the old one, which loses its snap drawing and is removed from the
  /// markup. Passing the current shape again only reassigns it.
  /// </summary>
  protected void SetCreatingShape(MPMeasurement shape)
  {
    if (this.creatingMP != null && (object) this.creatingMP != (object) shape)
    {
      this.creatingMP.SetIsDrawSnap(false);
      this.MeasurementContext.RemoveMarkup(this.creatingMP);
    }
    this.creatingMP = shape;
  }

  public bool Click(Vector2 mouse) => this.InternalClick(mouse);

  public bool DoubleClick(Vector2 mouse) => this.InternalDoubleClick(mouse);

  protected virtual bool InternalDoubleClick(Vector2 mouse) => false;

  public void Drag(Vector2 mouseFrom, Vector2 delta)
  {
    // Border scrolling sees the raw position. The 40-unit upward shift for finger touch comes
    // after it, and FinishDrag applies the same shift, so the release point matches the last
    // dragged point.
    this.MeasurementContext.TryScrollOnBorder(mouseFrom);
    if (InputHelper.IsCurrentFingerTouch)
      mouseFrom.y += 40f;
    this.InternalDrag(mouseFrom, delta);
  }

  public bool DragStart(Vector2 mouseFrom, Vector2 delta) => this.InternalDragStart(mouseFrom, delta);

  public void FinishDrag(bool canceled)
  {
    if (canceled)
    {
      this.InternalCancelDrag();
    }
    else
    {
      // FinishDrag receives no coordinates, so the release point is read from the current mouse
      // position and converted from screen to UI space.
      Vector2 vector2 = UnityHelpersShared.AdoptScreenToUI((Vector2) Input.mousePosition);
      if (InputHelper.IsCurrentFingerTouch)
        vector2.y += 40f;
      this.InternalFinishDrag(vector2);
    }
  }

  protected void CancelCurrentShape()
  {
    this.MeasurementContext.RemoveMarkup(this.creatingMP);
    this.MeasurementContext.HideSnap();
    this.CallReturnToRegularModeEvent();
  }

  public bool Hover(Vector2 mouse)
  {
    this.MeasurementContext.TryScrollOnBorder(mouse);
    return this.InternalHover(mouse);
  }

  public bool PressPrimary(Vector2 mouse) => true;

  public void PressUpPrimary()
  {
  }

  public virtual bool RightClick(Vector2 mouse) => false;

  public bool Wheel(Vector2 center, float value) => false;

  public bool ZoomGesture(Vector2 center, float value) => false;

  public bool BlockMouseDown(Vector2 mouse) => false;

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

  protected void RemoveCreatingMP()
  {
    if (this.creatingMP == null)
      return;
    this.MeasurementContext.RemoveMarkup(this.creatingMP);
  }

  /// <summary>
  /// Snaps against the second-to-last vertex and moves the last one, e.g. with [A, B, C] the
  /// pointer is snapped relative to B and written to C. Needs at least two vertices; angle snapping
  /// is always on here.
  /// </summary>
  protected virtual void SetPositionOfLastPointAtMousePos(Vector2 mouse)
  {
    Vector2 vector2 = this.MeasurementContext.EditMeasuremenHelper.SnapPoint(mouse, this.creatingMP.vertices[this.creatingMP.vertices.Length - 2], this.MeasurementContext.IsShiftSnapping, true);
    this.creatingMP.SetLastVerticePosition(vector2);
  }

  /// <summary>
  /// Same snap as SetPositionOfLastPointAtMousePos, but it returns the point and leaves the shape
  /// unchanged.
  /// </summary>
  protected virtual Vector2 SnapPointOnSheet(Vector2 mousePos)
  {
    return this.MeasurementContext.EditMeasuremenHelper.SnapPoint(mousePos, this.creatingMP.vertices[this.creatingMP.vertices.Length - 2], this.MeasurementContext.IsShiftSnapping, true);
  }
}
}
