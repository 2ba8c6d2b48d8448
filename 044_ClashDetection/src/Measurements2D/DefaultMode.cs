/*
 * Handles input while no measurement is being created: selecting measurements, dragging handles of
 * the selected one, and keeping the inspector in step. With any Control key held, click, drag
 * start and hover switch to creation behaviour: the pointer is converted to sheet space, snapped
 * to lines, and handed to the context to re-enter the last creation mode. Otherwise clicks
 * hit-test markups, and drags go to the context's DragComponent, with the dragged handle snapped
 * afterwards. Selection lives in the measurement context; Close cancels any drag, detaches the
 * inspector handlers and clears the selection.
 */
using UnityEngine;
using aux;
using input2;
using markup;
using System;
using System.Collections.Generic;
using markup.create;

namespace Measurements2D
{

public class DefaultMode : IMode, IGestureHandler2, IGestureHandlerBase
{
  /// <summary>
  /// Built with a hover handler that always returns false.
  /// </summary>
  private HoverBuffer hoverBuffer;
  private SheetMeasurement.MeasurementContext _measurementContext;
  private List<TriggerData> triggers;

  /// <summary>
  /// The given measurement may be null; it is selected at once, so the inspector either opens for
  /// it or stays hidden.
  /// </summary>
  public DefaultMode(
    SheetMeasurement.MeasurementContext measurementContext,
    MPMeasurement selectedMP)
  {
    this._measurementContext = measurementContext;
    this.hoverBuffer = new HoverBuffer(new Func<Vector2, bool>(this.HoverBuffer_HoverHandler));
    this.SubscrubeToInspector();
    this.SelectMarkup(selectedMP);
    this.InitHotkeys();
  }

  private void SubscrubeToInspector()
  {
    this._measurementContext.Inspector.OnCloseClicked += new Action(this.Inspector_CloseButtonClickHandler);
    this._measurementContext.Inspector.OnDeleteClicked += new Action(this.Inspector_DeleteButtonClickHandler);
  }

  private void UnsubscribeFromInspector()
  {
    this._measurementContext.Inspector.OnCloseClicked -= new Action(this.Inspector_CloseButtonClickHandler);
    this._measurementContext.Inspector.OnDeleteClicked -= new Action(this.Inspector_DeleteButtonClickHandler);
    this._measurementContext.Inspector.SetIsVisible(false);
  }

  private void Inspector_CloseButtonClickHandler() => this.SelectMarkup((MPMeasurement) null);

  /// <summary>
  /// Any active drag is cancelled first, then the selection is cleared before removal, so no drag
  /// is left running on a measurement that is then removed.
  /// </summary>
  private void Inspector_DeleteButtonClickHandler()
  {
    if (this._measurementContext.SelectedMarkup == null)
      return;
    this._measurementContext.DragComponent.FinishDrag(true);
    MPMeasurement selectedMarkup = this._measurementContext.SelectedMarkup;
    this.SelectMarkup((MPMeasurement) null);
    this._measurementContext.RemoveMarkup(selectedMarkup);
  }

  private void InitHotkeys()
  {
    this.triggers = new List<TriggerData>()
    {
      new TriggerData("Escape", new Action(this.EscapeButtonHandler), new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter, Array.Empty<KeyCode>()))
    };
  }

  /// <summary>
  /// Escape only clears the selection while the inspector is showing; otherwise the key does
  /// nothing here.
  /// </summary>
  private void EscapeButtonHandler()
  {
    if (!this._measurementContext.Inspector.IsActive)
      return;
    this.SelectMarkup((MPMeasurement) null);
  }

  public void Consume(IReusableData inputData)
  {
    Strategy.Consume(inputData, (IEnumerable<TriggerData>) this.triggers);
  }

  public bool BlockMouseDown(Vector2 mouse) => false;

  /// <summary>
  /// Always returns false. Clicking a non-measurement markup or empty space clears the selection.
  /// </summary>
  public bool Click(Vector2 mouse)
  {
    if (InputHelper.IsAnyControlPressed)
    {
      mouse = this._measurementContext.SnapToLines(this._measurementContext.UIMousePosToLocal(mouse), Vector2.zero, false);
      this._measurementContext.EnterToLastCreatingModeByClick(mouse);
    }
    else
    {
      this._measurementContext.HideSnap();
      IEditableMarkup markup = this._measurementContext.ShapeDrawer.IsMouseOverMarkup(mouse);
      if (markup is MPMeasurement mp)
        this.SelectMarkup(mp);
      else
        this.SelectMarkup((MPMeasurement) null);
    }
    return false;
  }

  public bool DoubleClick(Vector2 mouse) => false;

  public void Drag(Vector2 mouseFrom, Vector2 delta)
  {
    this._measurementContext.HideSnap();
    if (this._measurementContext.SelectedMarkup == null)
      return;
    Vector2 vector2 = this._measurementContext.TryScrollOnBorder(mouseFrom);
    if (InputHelper.IsCurrentFingerTouch)
      mouseFrom.y += 40f;
    // Border scrolling is folded into the drag delta. For example, a scroll of (5, 3) becomes (-5,
    // 3), is converted to UI space and is added to delta. The touch offset has already been
    // applied to mouseFrom, after scrolling used the raw position.
    if (vector2 != Vector2.zero)
    {
      vector2.x *= -1f;
      vector2 = UnityHelpersShared.AdoptScreenToUI(vector2);
      delta += vector2;
    }
    this._measurementContext.DragComponent.Drag((IEditableMarkup) this._measurementContext.SelectedMarkup, mouseFrom, delta);
    HandleIndex? draggingHandleIndex = this._measurementContext.DragComponent.DraggingHandleIndex();
    this.TrySnapDraggedHandler(draggingHandleIndex);
  }

  /// <summary>
  /// Snaps the dragged vertex against a neighbour: handle 0 uses handle 1, and any higher handle
  /// uses the previous one (dragging handle 3 snaps relative to handle 2). Null or negative indices
  /// mean no handle is dragged and are ignored.
  /// </summary>
  private void TrySnapDraggedHandler(HandleIndex? draggingHandler)
  {
    if (!draggingHandler.HasValue || draggingHandler.Value.val <= -1)
      return;
    int num = draggingHandler.Value.val;
    Vector2 pos1 = this._measurementContext.SelectedMarkup.GetHandlePosition(new HandleIndex(num));
    Vector2 pos2 = num <= 0 ? this._measurementContext.SelectedMarkup.GetHandlePosition(new HandleIndex(num + 1)) : this._measurementContext.SelectedMarkup.GetHandlePosition(new HandleIndex(num - 1));
    bool isAngleSnapping = true;
    // On tablets, angle snapping is off unless the selected measurement allows it.
    if (((IHasValue<bool>) RuntimePropertiesShared.IsTablet).Value && !this._measurementContext.SelectedMarkup.CanAngleSnappingOnTablet)
      isAngleSnapping = false;
    Vector2 handle = this._measurementContext.EditMeasuremenHelper.SnapPoint(pos1, pos2, this._measurementContext.IsShiftSnapping, isAngleSnapping);
    // The snapped point replaces the dragged vertex, and the whole array is written back through
    // SetPosition.
    Vector2[] vector2Array = this._measurementContext.SelectedMarkup.vertices;
    vector2Array[num] = handle;
    this._measurementContext.SelectedMarkup.SetPosition(vector2Array);
  }

  /// <summary>
  /// Returns true when creation mode is entered or the drag component accepts the drag. The
  /// inspector is hidden only for an accepted drag, and FinishDrag shows it again.
  /// </summary>
  public bool DragStart(Vector2 mouseFrom, Vector2 delta)
  {
    bool flag = false;
    if (InputHelper.IsAnyControlPressed)
    {
      Vector2 snappedPoint = this._measurementContext.UIMousePosToLocal(mouseFrom);
      Vector2 vector2 = this._measurementContext.SnapToLines(snappedPoint, Vector2.zero, false);
      this._measurementContext.EnterToLastCreatingModeByDrag(vector2, delta);
      flag = true;
    }
    else if (this._measurementContext.SelectedMarkup != null)
    {
      flag = this._measurementContext.DragComponent.DragStart((IEditableMarkup) this._measurementContext.SelectedMarkup, mouseFrom, delta);
      if (flag)
        this._measurementContext.HideInspector();
    }
    return flag;
  }

  /// <summary>
  /// Runs for both finished and cancelled drags: the selected measurement is forced to rebuild its
  /// render shape, the inspector reappears, and the document render is refreshed.
  /// </summary>
  public void FinishDrag(bool canceled)
  {
    this._measurementContext.DragComponent.FinishDrag(canceled);
    if (this._measurementContext.SelectedMarkup != null)
    {
      this._measurementContext.SelectedMarkup.ForceSetUpdateRenderShape(true);
      this._measurementContext.ShowInspector();
    }
    this._measurementContext.HideSnap();
    this._measurementContext.ForceRefreshDocRender();
  }

  /// <summary>
  /// The cursor is set only when it differs from DEFAULT, and the return value reports exactly
  /// that.
  /// </summary>
  public bool Hover(Vector2 mouse)
  {
    CursorManager.CURSOR cursor = CursorManager.CURSOR.DEFAULT;
    if (InputHelper.IsAnyControlPressed)
    {
      cursor = CursorManager.CURSOR.MEASURE_CREATE;
      this._measurementContext.SnapToLines(this._measurementContext.UIMousePosToLocal(mouse), Vector2.zero, false);
    }
    else
    {
      cursor = this._measurementContext.HoverComponent.GetCursor((IEditableMarkup) this._measurementContext.SelectedMarkup, mouse);
      this._measurementContext.HideSnap();
    }
    if (cursor != CursorManager.CURSOR.DEFAULT)
      CursorManager.SetCursor(cursor);
    return cursor != CursorManager.CURSOR.DEFAULT;
  }

  /// <summary>
  /// Makes the same cursor decision as Hover, without setting a cursor or touching the snap
  /// indicator.
  /// </summary>
  public bool PressPrimary(Vector2 mouse)
  {
    CursorManager.CURSOR cursor = CursorManager.CURSOR.DEFAULT;
    if (InputHelper.IsAnyControlPressed)
      cursor = CursorManager.CURSOR.MEASURE_CREATE;
    else
      cursor = this._measurementContext.HoverComponent.GetCursor((IEditableMarkup) this._measurementContext.SelectedMarkup, mouse);
    return cursor != CursorManager.CURSOR.DEFAULT;
  }

  public void PressUpPrimary()
  {
  }

  public bool RightClick(Vector2 mouse) => false;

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

  void IMode.Activate()
  {
    this._measurementContext.SetToolbarMode(eMeasurementsMode.DEFAULT);
  }

  /// <summary>
  /// Selection and inspector visibility change together: a shape opens the inspector and null hides
  /// it.
  /// </summary>
  private void SelectMarkup(MPMeasurement shape)
  {
    this._measurementContext.SelectMarkup(shape);
    if (shape != null)
      this._measurementContext.Inspector.OpenWithShape(shape, true);
    else
      this._measurementContext.Inspector.SetIsVisible(false);
  }

  private bool HoverBuffer_HoverHandler(Vector2 mouse) => false;

  /// <summary>
  /// A drag still in progress is finished as cancelled before the handlers are detached and the
  /// selection cleared.
  /// </summary>
  public void Close()
  {
    if (this._measurementContext.DragComponent.isDragging)
      this.FinishDrag(true);
    this.UnsubscribeFromInspector();
    this._measurementContext.SelectMarkup((MPMeasurement) null);
  }
}
}
