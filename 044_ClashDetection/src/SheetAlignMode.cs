/*
 * Runs the sheet sub-mode for aligning the linked document during a compare. Four arrow buttons
 * nudge the alignment, either by a click or continuously while held. Drags are relayed, the zoom
 * buttons drive the sheet view, and Done and Reset raise callbacks for the owner. The constructor
 * turns on gestures, switches the presenter into align mode, hides the top toolbar, builds the
 * arrows, subscribes and shows the panel. Exit undoes these steps, so each instance should get
 * exactly one Exit to detach its listeners from the shared UI buttons.
 */
using aux;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class SheetAlignMode : SheetModeBase
{
    public override bool CanCreateIssueFromThisMode => false;
    public override bool CloseIssueTrackerWhenEnteringThisMode => true;

    /// <summary>
    /// Plain delegate fields set by the owner, invoked only from the Done and Reset button
    /// listeners.
    /// </summary>
    public Action OnDone;
    public Action OnReset;
    /// <summary>
    /// Re-raises the presenter's drag deltas, so listeners do not need access to the presenter.
    /// </summary>
    public event Action<Vector2> OnDragDuringCompareAlign;

    ISheetView sheetView;

    AlignToCompareUI ui;
    /// <summary>
    /// Holds the arrow wrappers between InitArrows and ReleaseArrows; the list is empty after Exit.
    /// </summary>
    List<ArrowConfig> arrows = new List<ArrowConfig>();

    public SheetAlignMode(SheetFullscreenLogic.SharedData shared, ISheetView sheetView) : base(shared)
    {
        // A null view returns before any setup, so no button listeners, arrows or toolbar changes
        // are made.
        if (sheetView == null)
        {
            Debug.LogError("unsupported sheetView == null");
            return;
        }
        this.sheetView = sheetView;

        ui = shared.view.alignToCompareUI;

        isGesturesActive.Value = true;
        shared.view.Presenter.ToggleAlignModeForLinkedDocumment(true);
        Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = true;
        InitArrows();
        Subscribe();
        Visible = true;
    }

    /// <summary>
    /// While this mode is active, the panel's GUI blockers are the only gesture handler offered.
    /// </summary>
    public override List<IGestureHandler2> GetGestureHandlers() => new List<IGestureHandler2> { ui.GUIBlockers };

    /// <summary>
    /// Hides the panel first and then reverses the constructor's setup, which releases the button
    /// listeners and arrows before the presenter leaves align mode.
    /// </summary>
    public override void Exit()
    {
        Visible = false;
        Unsubscribe();
        ReleaseArrows();
        Singleton<SuperTopToolbar>.Instance.forceHideOnSheetSubMode = false;
        shared.view.Presenter.ToggleAlignModeForLinkedDocumment(false);
    }

    protected override void Subscribe()
    {
        base.Subscribe();
        ui.ButtonZoomIn.onClick.AddListener(ZoomInClick);
        ui.ButtonZoomOut.onClick.AddListener(ZoomOutClick);
        ui.ButtonZoomFit.onClick.AddListener(ZoomFitClick);
        ui.ButtonDone.onClick.AddListener(Done_clickCallback);
        ui.ButtonReset.onClick.AddListener(Reset_clickCallback);
        shared.view.Presenter.OnDragDuringCompareAlign += DragDuringCompareAlign;
    }

    protected override void Unsubscribe()
    {
        base.Unsubscribe();
        ui.ButtonZoomIn.onClick.RemoveListener(ZoomInClick);
        ui.ButtonZoomOut.onClick.RemoveListener(ZoomOutClick);
        ui.ButtonZoomFit.onClick.RemoveListener(ZoomFitClick);
        ui.ButtonDone.onClick.RemoveListener(Done_clickCallback);
        ui.ButtonReset.onClick.RemoveListener(Reset_clickCallback);
        shared.view.Presenter.OnDragDuringCompareAlign -= DragDuringCompareAlign;
    }

    /// <summary>
    /// Wraps an arrow button with its direction and hotkey, and turns the button's parameterless
    /// click and press events into events that carry the direction.
    /// </summary>
    class ArrowConfig
    {
        public ContiniousButton5 arrow;
        public Vector2 dir;

        public event Action<Vector2> OnClick;
        public event Action<Vector2> OnPressing;

        public ArrowConfig(ContiniousButton5 area, Vector2 dir, KeyCode hotkey)
        {
            this.arrow = area;
            this.dir = dir;
            this.arrow.hotkey = hotkey;
        }

        /// <summary>
        /// Always detaches both handlers before re-attaching them, so repeated calls with true
        /// never register a handler twice.
        /// </summary>
        public void ToggleActive(bool active)
        {
            arrow.SetPressActive(active);
            arrow.OnClick -= Arrow_OnClick;
            arrow.OnPressing -= Arrow_OnPressing;
            if (active)
            {
                arrow.OnClick += Arrow_OnClick;
                arrow.OnPressing += Arrow_OnPressing;
            }
        }

        private void Arrow_OnClick() => OnClick?.Invoke(dir);

        private void Arrow_OnPressing() => OnPressing?.Invoke(dir);
    }

    void InitArrows()
    {
        // Up maps to negative y and down to positive y in the vector handed to the presenter.
        arrows.Add(new ArrowConfig(ui.ButtonArrowUp, new Vector2(0, -1), KeyCode.UpArrow));
        arrows.Add(new ArrowConfig(ui.ButtonArrowDown, new Vector2(0, 1), KeyCode.DownArrow));
        arrows.Add(new ArrowConfig(ui.ButtonArrowLeft, new Vector2(-1, 0), KeyCode.LeftArrow));
        arrows.Add(new ArrowConfig(ui.ButtonArrowRight, new Vector2(1, 0), KeyCode.RightArrow));
        arrows.ForEach(a =>
        {
            a.OnClick += HandleArrowClick;
            a.OnPressing += HandleArrowPressing;
            a.ToggleActive(true);
        });
    }

    /// <summary>
    /// Detaches the button callbacks, then drops the wrappers, which also drops the mode's handlers
    /// attached to them.
    /// </summary>
    void ReleaseArrows()
    {
        arrows.ForEach(a =>
        {
            a.ToggleActive(false);
        });
        arrows.Clear();
    }

    /// <summary>
    /// Visibility is the active state of the panel's container object.
    /// </summary>
    bool Visible { get => ui.Container.activeSelf; set => ui.Container.SetActive(value); }

    /// <summary>
    /// Holding a button moves 35 units per second independent of frame rate; at 60 fps each frame
    /// sends 35 × 1/60 ≈ 0.58 units, while a click sends the unscaled unit vector.
    /// </summary>
    void HandleArrowPressing(Vector2 dir) => shared.view.Presenter.AlignArrow(dir * Time.deltaTime * 35);

    void HandleArrowClick(Vector2 dir) => shared.view.Presenter.AlignArrow(dir);

    void DragDuringCompareAlign(Vector2 val) => OnDragDuringCompareAlign?.Invoke(val);

    void Reset_clickCallback() => OnReset?.Invoke();
    void Done_clickCallback() => OnDone?.Invoke();

    void ZoomInClick() => sheetView.ZoomIn();
    void ZoomOutClick() => sheetView.ZoomOut();
    void ZoomFitClick() => sheetView.Fit();
}
