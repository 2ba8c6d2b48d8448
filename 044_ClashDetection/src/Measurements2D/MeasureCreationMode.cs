/*
 * Base for each measurement-creation mode. It owns one active creation submode and forwards every
 * primary gesture and input batch to it, while pan and secondary drags are ignored. It starts in a
 * RegularSubmode built around a dummy shape from GetDummyMP. When that submode reports a click or
 * drag start on empty space, the derived class picks the real creation submode, which replaces the
 * regular one, and the dummy shape is dropped. Escape sends the context back to default mode.
 */
using aux;
using input2;
using System;
using System.Collections.Generic;
using UnityEngine;

#nullable disable
namespace Measurements2D
{

public abstract class MeasureCreationMode : IMode, IGestureHandler2, IGestureHandlerBase
{
  private MPMeasurement dummyShape;
  protected SheetMeasurement.MeasurementContext MeasurementContext;
  private ICreationSubmode currentSubmode;
  private List<TriggerData> triggers;

  public event Action OnEndCreating;

  protected abstract eMeasurementsMode currentMode { get; }

  /// <summary>
  /// False on tablets; otherwise true while any Shift key is held.
  /// </summary>
  private bool isShiftSnapping
  {
    get
    {
      return ((IHasValue<bool>) RuntimePropertiesShared.IsTablet).Value ? false : InputHelper.IsAnyShiftPressed;
    }
  }

  /// <summary>
  /// EnterToRegularMode runs inside this base constructor, so GetDummyMP is called before any
  /// derived constructor body. Overrides must not rely on fields that body sets.
  /// </summary>
  public MeasureCreationMode(SheetMeasurement.MeasurementContext measurementContext)
  {
    this.MeasurementContext = measurementContext;
    this.EnterToRegularMode();
    this.InitHotkeys();
  }

  /// <summary>
  /// Converts a raw screen position to UI space and then to sheet-local coordinates.
  /// </summary>
  private Vector2 InputMousePosToLocal(Vector2 mouse)
  {
    return this.UIMousePosToLocal(UnityHelpersShared.AdoptScreenToUI(mouse));
  }

  private Vector2 UIMousePosToLocal(Vector2 mouse)
  {
    return this.MeasurementContext.UIMousePosToLocal(mouse);
  }

  void IMode.Activate()
  {
    this.MeasurementContext.SetToolbarMode(this.currentMode);
    this.MeasurementContext.SelectMarkup((MPMeasurement) null);
  }

  /// <summary>
  /// currentSubmode is set by the constructor, so a submode exists to close.
  /// </summary>
  void IMode.Close()
  {
    this.MeasurementContext.HideInspector();
    this.MeasurementContext.HideSnap();
    this.currentSubmode.Close();
  }

  protected abstract ICreationSubmode GetCurrentCreationSubmodeByClick(Vector2 creationPoint);

  protected abstract ICreationSubmode GetCurrentCreationSubmodeByDragStart(
    Vector2 creationPoint,
    Vector2 delta);

  protected abstract MPMeasurement GetDummyMP();

  /// <summary>
  /// The field is cleared after removal, so a second call returns early.
  /// </summary>
  private void RemoveDummyShape()
  {
    if (this.dummyShape == null)
      return;
    this.MeasurementContext.RemoveMarkup(this.dummyShape);
    this.dummyShape = (MPMeasurement) null;
  }

  public void RefreshInspector(MeasurementInspector inspector)
  {
    this.InternalRefreshInspector(inspector);
  }

  protected virtual void InternalRefreshInspector(MeasurementInspector inspector)
  {
  }

  protected void OnEndCreatingHandler()
  {
    Action onEndCreating = this.OnEndCreating;
    if (onEndCreating == null)
      return;
    onEndCreating();
  }

  /// <summary>
  /// The point arrives already snapped in sheet space from RegularSubmode. A null result from the
  /// derived class leaves the regular submode and the dummy shape in place.
  /// </summary>
  public void EnterToCreationSubmodeByClick(Vector2 creationPoint)
  {
    ICreationSubmode byClick = this.GetCurrentCreationSubmodeByClick(creationPoint);
    if (byClick == null)
      return;
    this.SetCurrentSubmode(byClick);
    this.RemoveDummyShape();
  }

  public void EnterToCreationSubmodeByDragStart(Vector2 mouse, Vector2 delta)
  {
    ICreationSubmode byDragStart = this.GetCurrentCreationSubmodeByDragStart(mouse, delta);
    if (byDragStart == null)
      return;
    this.SetCurrentSubmode(byDragStart);
    this.RemoveDummyShape();
  }

  /// <summary>
  /// Passing false makes the regular submode show the inspector instead of hiding it.
  /// </summary>
  protected void EnterToRegularMode()
  {
    this.dummyShape = this.GetDummyMP();
    this.SetCurrentSubmode(this.RegularSubmodeGetter(this.dummyShape), false);
  }

  private RegularSubmode RegularSubmodeGetter(MPMeasurement mp)
  {
    RegularSubmode regularSubmode = new RegularSubmode(mp, this.MeasurementContext);
    regularSubmode.OnClickUnderEmptySpace += new Action<Vector2>(this.EnterToCreationSubmodeByClick);
    regularSubmode.OnDragStartUnderEmptySpace += new Action<Vector2, Vector2>(this.EnterToCreationSubmodeByDragStart);
    return regularSubmode;
  }

  /// <summary>
  /// Closes the previous submode before activating the new one; null just closes the old one.
  /// Inspector visibility is set after Activate runs, so it takes precedence over whatever Activate
  /// did.
  /// </summary>
  protected void SetCurrentSubmode(ICreationSubmode mode, bool hideInspector = true)
  {
    if (this.currentSubmode != null)
      this.currentSubmode.Close();
    this.currentSubmode = mode;
    if (this.currentSubmode != null)
      this.currentSubmode.Activate();
    if (hideInspector)
      this.MeasurementContext.HideInspector();
    else
      this.MeasurementContext.ShowInspector();
  }

  private void InitHotkeys()
  {
    this.triggers = new List<TriggerData>()
    {
      new TriggerData("Escape", new Action(this.EscapeKeyHandler), new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter, Array.Empty<KeyCode>()))
    };
  }

  private void EscapeKeyHandler() => this.MeasurementContext.EnterToDefaultMode();

  /// <summary>
  /// Hotkeys are checked first, then the submode receives the same input.
  /// </summary>
  public void Consume(IReusableData inputData)
  {
    Strategy.Consume(inputData, (IEnumerable<TriggerData>) this.triggers);
    this.currentSubmode.Consume(inputData);
  }

  public bool Click(Vector2 mouse) => ((IGestureHandlerBase) this.currentSubmode).Click(mouse);

  public bool Hover(Vector2 mouse) => ((IGestureHandlerBase) this.currentSubmode).Hover(mouse);

  public bool DragStart(Vector2 mouse, Vector2 delta)
  {
    return ((IGestureHandlerBase) this.currentSubmode).DragStart(mouse, delta);
  }

  public void Drag(Vector2 mouse, Vector2 delta)
  {
    ((IGestureHandlerBase) this.currentSubmode).Drag(mouse, delta);
  }

  void IGestureHandler2.FinishDrag(bool canceled)
  {
    ((IGestureHandler2) this.currentSubmode).FinishDrag(canceled);
  }

  public bool BlockMouseDown(Vector2 mouse)
  {
    return ((IGestureHandlerBase) this.currentSubmode).BlockMouseDown(mouse);
  }

  public bool DoubleClick(Vector2 mouse)
  {
    return ((IGestureHandlerBase) this.currentSubmode).DoubleClick(mouse);
  }

  public bool PressPrimary(Vector2 mouse)
  {
    return this.currentSubmode.PressPrimary(mouse);
  }

  public void PressUpPrimary() => this.currentSubmode.PressUpPrimary();

  public bool RightClick(Vector2 mouse) => this.currentSubmode.RightClick(mouse);

  public bool Wheel(Vector2 center, float value)
  {
    return ((IGestureHandlerBase) this.currentSubmode).Wheel(center, value);
  }

  public bool ZoomGesture(Vector2 center, float value)
  {
    return ((IGestureHandlerBase) this.currentSubmode).ZoomGesture(center, value);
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
}
