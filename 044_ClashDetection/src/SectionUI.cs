/*
 * Presents the section tool UI. A single component implements every box, plane, viewport and
 * minimized view interface that the section logic uses. Each interface's Show maps to a
 * VisualStates value, and SetVisualState then turns every widget on or off for that state. Several
 * interfaces hand out the same underlying buttons. Done and cancel serve all the edit states, and
 * the viewport overlay's cancel and done serve all three viewport states, so listeners attached
 * through one interface also fire in the other states. InitHotkeys must run before input is
 * consumed. Until then Consume does nothing.
 */
using System.Collections.Generic;
using input2;
using section;
using UnityEngine;
using UnityEngine.UI;
using ui5;
using application.logic;

public class SectionUI : Screen5, ISectionBoxUIRegular, IBoxUISimple, IBoxUIEditIssue, IBoxUIEdit, IPlaneUIRegular, IPlaneUISimple, ISectionPlaneUIEditIssue, IPlaneUIViewportInit, IPlaneUIViewportPosition, ISectionBoxUIEditViewportBounds, ISectionMinimizedUI, IToggleConsumer {

    [SerializeField] private GameObject simpleModesContainer;
    [SerializeField] private ButtonToggle5 togglePlaneCube;
    [SerializeField] private AddMarkerButton5 addMarker;
    [SerializeField] private SectionBoxUI sectionBoxUI;
    [SerializeField] private SectionPlaneUI sectionPlaneUI;
    [SerializeField] private Button doneButton;
    [SerializeField] private Button cancelButton;
    [SerializeField] private Button close;
    [SerializeField] private SectionCutViewportUI sectionCutViewportUI;

    #region private data

    /// <summary>
    /// Hotkey triggers built by InitHotkeys. The field stays null until that call.
    /// </summary>
    private List<TriggerData> triggers;

    #endregion

    #region Common

    /// <summary>
    /// The minimized state maps to Hidden, which falls into the else branch of SetVisualState.
    /// </summary>
    void ISectionMinimizedUI.SetHiddenState() {
        SetVisualState(VisualStates.Hidden);
    }

    protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
    }

    /// <summary>
    /// Sets every widget from scratch, so the result depends only on the state passed in and not on
    /// the previous one.
    /// </summary>
    private void SetVisualState(VisualStates state) {
        // The three viewport states show the cut overlay in the matching mode and hide the
        // simple-mode controls. All other states hide the overlay and show the simple-mode
        // controls.
        if (state == VisualStates.ViewportInit) {
            sectionCutViewportUI.SetState(SectionCutViewportUI.Mode.VIEWPORT_INIT);
            simpleModesContainer.SetActive(false);
        }
        else if (state == VisualStates.ViewportPosition) {
            sectionCutViewportUI.SetState(SectionCutViewportUI.Mode.VIEWPORT_POSITION);
            simpleModesContainer.SetActive(false);
        }
        else if (state == VisualStates.ViewportBounds) {
            sectionCutViewportUI.SetState(SectionCutViewportUI.Mode.VIEWPORT_BOUNDS);
            simpleModesContainer.SetActive(false);
        }
        else {
            sectionCutViewportUI.SetState(SectionCutViewportUI.Mode.HIDDEN);
            simpleModesContainer.SetActive(true);
        }

        // ViewportBounds is absent from this list, so the bounds stage shows the box content
        // rather than the plane content. Example: ViewportPosition gives isPlaneMode true, so the
        // plane content is shown and the box content is hidden.
        bool isPlaneMode = (state == VisualStates.PlaneRegular || state == VisualStates.PlaneEditIssue || state == VisualStates.ViewportInit || state == VisualStates.ViewportPosition);
        sectionPlaneUI.content.SetActive(isPlaneMode);
        sectionBoxUI.content.SetActive(!isPlaneMode);

        bool isBoxEditMode = state == VisualStates.BoxEdit;
        // The plane/cube toggle is hidden in BoxEdit and BoxEditIssueClash. Elsewhere its state
        // follows plane versus box mode.
        togglePlaneCube.gameObject.SetActive(state != VisualStates.BoxEditIssueClash && !isBoxEditMode);
        togglePlaneCube.SetState(isPlaneMode);
        
        // Editing states swap marker and close for done and cancel. Example: PlaneEditIssue sets
        // bypass true, which hides addMarker and close and shows done and cancel.
        var bypass = state == VisualStates.PlaneEditIssue || state == VisualStates.BoxEditIssue || state == VisualStates.BoxEditIssueClash;
        addMarker.ToggleVisible(!bypass && !isBoxEditMode);
        close.gameObject.SetActive(!bypass && !isBoxEditMode);
        doneButton.gameObject.SetActive(bypass | isBoxEditMode);
        cancelButton.gameObject.SetActive(bypass | isBoxEditMode);
    }
    
    /// <summary>
    /// Escape is bound to three buttons: cancel, close and the viewport cancel. Which of them is
    /// visible depends on the current visual state. The marker hotkey comes from
    /// Input2.createIssueConfig.
    /// </summary>
    public void InitHotkeys() {
        var triggers = new List<TriggerData>();
        triggers.Add(UIHelperShared.TryGenerateWithTooltip(addMarker.GetAreaForHotKey(), new[] {
            Input2.createIssueConfig
        }));
        triggers.Add(UIHelperShared.Generate(cancelButton, new[] {
            new HotKeyConfig(KeyCode.Escape)
        }));
        triggers.Add(UIHelperShared.Generate(close, new[] {
            new HotKeyConfig(KeyCode.Escape)
        }));
        triggers.Add(UIHelperShared.Generate(sectionCutViewportUI.cancel, new[] {
            new HotKeyConfig(KeyCode.Escape)
        }));
        this.triggers = triggers;
    }

    #endregion

    #region ISectionBoxUIRegular

    /// <summary>
    /// The box mode events are forwarded straight to sectionBoxUI, so subscribers attach to that
    /// component's events.
    /// </summary>
    event System.Action<SectionBoxModel.Mode> IBoxUISimple.OnModeClicked {
        add { this.sectionBoxUI.OnModeClicked += value; }
        remove { this.sectionBoxUI.OnModeClicked -= value; }
    }

    event System.Action IBoxUISimple.OnMoveBackfaceClicked {
        add { this.sectionBoxUI.OnMoveBackfaceClicked += value; }
        remove { this.sectionBoxUI.OnMoveBackfaceClicked -= value; }
    }

    ButtonToggle5 IBoxUISimple.togglePlaneCube => togglePlaneCube;

    Button IBoxUISimple.newButton => sectionBoxUI.newButton;

    Button IBoxUISimple.clearButton => sectionBoxUI.clearButton;

    void IBoxUISimple.Refresh(SectionBoxModel.Mode mode, SectionBoxModel.MoveMode moveMode) {
        sectionBoxUI.Refresh(mode, moveMode);
    }

    Button ISectionBoxUIRegular.close => close;

    AddMarkerButton5 ISectionBoxUIRegular.addMarker => addMarker;

    void ISectionBoxUIRegular.Show() {
        SetVisualState(VisualStates.BoxRegular);
    }

    #endregion

    #region IBoxUIEditIssue

    Button IBoxUIEditIssue.doneIssueEdit => doneButton;

    Button IBoxUIEditIssue.cancelIssueEdit => cancelButton;

    /// <summary>
    /// Clash issues get their own state, and that state also hides the plane/cube toggle.
    /// </summary>
    void IBoxUIEditIssue.Show(bool isClash) {
        SetVisualState(isClash ? VisualStates.BoxEditIssueClash : VisualStates.BoxEditIssue);
    }

    #endregion

    #region IBoxUIEdit

    Button IBoxUIEdit.doneIssueEdit => doneButton;
    Button IBoxUIEdit.cancelIssueEdit => cancelButton;

    void IBoxUIEdit.Show() {
        SetVisualState(VisualStates.BoxEdit);
    }

    #endregion
    #region IPlaneUISimple

    /// <summary>
    /// Visual states that SetVisualState translates into widget visibility. The order of the
    /// members is not used by any logic here.
    /// </summary>
    private enum VisualStates {
        Hidden,
        BoxRegular,
        BoxEdit,
        BoxEditIssue,
        BoxEditIssueClash,
        ViewportBounds,
        PlaneRegular,
        PlaneEditIssue,
        ViewportInit,
        ViewportPosition,
    }

    ButtonToggle5 IPlaneUISimple.togglePlaneCube => togglePlaneCube;
    Button IPlaneUISimple.clearButton => sectionPlaneUI.clearButton;
    Button IPlaneUISimple.newButton => sectionPlaneUI.newButton;
    ButtonToggle5 IPlaneUISimple.linkSheet => sectionPlaneUI.linkSheet;

    #endregion

    #region IPlaneUIRegular

    Button IPlaneUIRegular.close => close;
    AddMarkerButton5 IPlaneUIRegular.addMarker => addMarker;

    void IPlaneUIRegular.Show() {
        SetVisualState(VisualStates.PlaneRegular);
    }

    #endregion

    #region ISectionPlaneUIEditIssue

    Button ISectionPlaneUIEditIssue.doneIssueEdit => doneButton;
    Button ISectionPlaneUIEditIssue.cancelIssueEdit => cancelButton;

    void ISectionPlaneUIEditIssue.Show() {
        SetVisualState(VisualStates.PlaneEditIssue);
    }

    #endregion
    #region IPlaneUIViewportInit

    /// <summary>
    /// The reset button appears only in this interface, because SectionCutViewportUI shows reset
    /// only in VIEWPORT_INIT.
    /// </summary>
    Button IPlaneUIViewportInit.cancel => sectionCutViewportUI.cancel;
    Button IPlaneUIViewportInit.done => sectionCutViewportUI.done;
    Button IPlaneUIViewportInit.reset => sectionCutViewportUI.reset;

    void IPlaneUIViewportInit.Show() {
        SetVisualState(VisualStates.ViewportInit);
    }

    #endregion

    #region IPlaneUIViewportPosition

    Button IPlaneUIViewportPosition.cancel => sectionCutViewportUI.cancel;
    Button IPlaneUIViewportPosition.done => sectionCutViewportUI.done;

    void IPlaneUIViewportPosition.Show() {
        SetVisualState(VisualStates.ViewportPosition);
    }

    #endregion
    #region ISectionBoxUIEditViewportBounds

    Button ISectionBoxUIEditViewportBounds.cancel => sectionCutViewportUI.cancel;
    Button ISectionBoxUIEditViewportBounds.done => sectionCutViewportUI.done;
    Text ISectionBoxUIEditViewportBounds.boundsUpperText => sectionCutViewportUI.boundsUpperText;
    Text ISectionBoxUIEditViewportBounds.boundsLowerText => sectionCutViewportUI.boundsLowerText;

    void ISectionBoxUIEditViewportBounds.Show() {
        SetVisualState(VisualStates.ViewportBounds);
    }

    #endregion
    #region Input

    /// <summary>
    /// The consumer always reports itself active, so input filtering depends only on the triggers.
    /// </summary>
    bool IToggleConsumer.IsActive => true;

    void IConsumer.Consume(IReusableData inputData) {
        // Input that arrives before InitHotkeys is ignored.
        if (triggers != null)
            input2.Strategy.Consume(inputData, triggers);
    }

    void IConsumer.Fill(Input2Log log) {
        UIHelperShared.Fill(log, triggers, false);
    }

    #endregion
}
