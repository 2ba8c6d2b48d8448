/*
 * Settings tab that shows a project optimisation model (cloud compression, texture options and
 * last-hope optimisation) through radio groups and toggles. Each click is written straight into
 * the model, and the Apply button runs the changes. The Model property manages the subscription to
 * the model's change event, which triggers a refresh and clears the message text. The model is
 * attached when the tab appears, or on a project change while it is visible. It is unsubscribed
 * and reverted as the tab disappears, so changes not applied do not outlive it. Warnings and
 * errors received by the tab replace the Apply button with their text until it is cleared.
 */
using @async;
using project.settings;
using DorviLin;
using ui.common;
using ui5;
using UnityEngine;
using UnityEngine.UI;

public class ProjectOptimizationTab : TabScreen
{
    [SerializeField]
    private CanvasGroup cloudCompresionGroupBlocker = default;

    [SerializeField]
    private RadioGroup5 cloudCompresionGroupElement = default;

    [SerializeField]
    private CanvasGroup textureGroupBlocker = default;

    [SerializeField]
    private ButtonToggle5 shouldOptimizeTexturesForDesctopElement = default;

    [SerializeField]
    private ButtonToggle5 shouldOptimizeTexturesForIPadElement = default;

    [SerializeField]
    private ButtonToggle5 shouldPurgeAllTexturesElement = default;

    [SerializeField]
    private RadioGroup5 lastHopeOptimizationGroup = default;

    [SerializeField]
    private Text messageText = default;

    [SerializeField]
    private Button applyChangesBtton = default;

    private IProjectOptimizationModel _model = null;

    protected override void Awake()
    {
        base.Awake();

        // A new project re-initialises the tab, which only takes effect while it is visible; no
        // project drops the model. A refresh is requested in both cases.
        LoadedProject.OnProjectWasChanged += (_, to) =>
        {
            if (to != null)
            {
                Initialize();
            }
            else
            {
                Model = null;
            }
            FireReqestToRefresh();
        };

        cloudCompresionGroupElement.OnItemWasClicked += id => Model.CloudCompresionType = (CloudCompresionTypeEnum)id;
        // The toggles flip the model's current value rather than reading the control's own state.
        shouldOptimizeTexturesForDesctopElement.clickCallback += () => Model.ShouldTexturesAreOptimizedForDesctop = !Model.ShouldTexturesAreOptimizedForDesctop;
        shouldOptimizeTexturesForIPadElement.clickCallback += () => Model.ShouldTexturesAreOptimizedForIPad = !Model.ShouldTexturesAreOptimizedForIPad;
        shouldPurgeAllTexturesElement.clickCallback += () => Model.ShouldTexturesArePurged = !Model.ShouldTexturesArePurged;
        lastHopeOptimizationGroup.OnItemWasClicked += id => Model.LastHopeOptimization = (LastHopeOptimizationEnum)id;
        applyChangesBtton.onClick.AddListener(HandlerOnApplyChangesClick);
    }

    private void HandlerOnApplyChangesClick()
    {
        if (Model == null)
        {
            return;
        }

        // While the host database is locked, only a warning is shown and nothing is applied.
        if (ViewerMaster.Instance.IsLockHostDB)
        {
            aux.Trace.Warning(aux.UserText.ErrorProjectIsLocked);
            return;
        }

        vibAsyncProcess vibApplyProcess = Model.ApplyChanges();

        if (vibApplyProcess != null)
        {
            ApplyChangesProcess(vibApplyProcess);
            return;
        }

        // A null process from ApplyChanges is treated as having nothing to apply and is reported
        // as an error.
        aux.Trace.Error("Nothing changed".LocalizeString());
    }

    protected override void Refresh()
    {
        if (!IsVisible)
        {
            return;
        }

        Screen.IsInteractable = Model != null;

        cloudCompresionGroupBlocker.interactable = Model != null && Model.IsCloudCompresionGroupActive;
        // With no model, -1L cast to ulong wraps to ulong.MaxValue, which is used as the
        // selection.
        cloudCompresionGroupElement.SelectedItem = (ulong)(Model != null ? (int)Model.CloudCompresionType : -1L);

        textureGroupBlocker.interactable = Model != null && Model.IsTexturesGroupActive;
        shouldOptimizeTexturesForDesctopElement.SetState(Model != null && Model.ShouldTexturesAreOptimizedForDesctop);
        shouldOptimizeTexturesForIPadElement.SetState(Model != null && Model.ShouldTexturesAreOptimizedForIPad);
        shouldPurgeAllTexturesElement.SetState(Model != null && Model.ShouldTexturesArePurged);

        lastHopeOptimizationGroup.SelectedItem = (ulong)(Model != null ? (int)Model.LastHopeOptimization : -1L);
        applyChangesBtton.interactable = Model != null && Model.IsChanged;

        // Any message text hides the Apply button and shows the text instead; it is cleared on
        // model changes and in ViewWillAppear.
        var hasMessage = !string.IsNullOrEmpty(messageText.text);

        messageText.gameObject.SetActive(hasMessage);
        applyChangesBtton.gameObject.SetActive(!hasMessage);
    }

    public override void ViewWillAppear()
    {
        base.ViewWillAppear();

        messageText.text = string.Empty;

        Initialize();

        // Overrides the true set by the Model setter during Initialize; the next Refresh sets it
        // again from whether a model exists.
        Screen.IsInteractable = false;
    }

    public override void ViewDidAppear()
    {
        base.ViewDidAppear();

        FireReqestToRefresh();
    }

    /// <summary>
    /// Unsubscribing here stops events from reaching a hidden tab; any changes not applied are
    /// reverted as the tab disappears.
    /// </summary>
    public override void ViewWillDisappear()
    {
        base.ViewWillDisappear();

        if (Model != null)
        {
            UnSubscribe(Model);
            Model.Revert();
            Model = null;
        }
    }

    public override void ViewDidDisappear()
    {
        base.ViewDidDisappear();

        // Normally the model is already null after ViewWillDisappear; this revert only affects a
        // model that is still attached.
        Model?.Revert();
    }

    protected override void ReceiveWarning(string message, string title)
    {
        messageText.text = message;
        FireReqestToRefresh();
    }

    protected override void ReceiveError(string message, string title)
    {
        messageText.text = message;
        FireReqestToRefresh();
    }

    private void ClearTrace()
    {
        messageText.text = string.Empty;
    }

    private IProjectOptimizationModel Model
    {
        get => _model;
        set
        {
            // Assigning the same instance does nothing, so its handlers are not subscribed twice.
            if (_model == value)
            {
                return;
            }

            if (_model != null)
            {
                UnSubscribe(_model);
            }

            _model = value;

            if (_model != null)
            {
                Subscribe(_model);
            }

            Screen.IsInteractable = _model != null;
        }
    }

    private void Subscribe(IProjectOptimizationModel model)
    {
        model.OnModelWasChanged += FireReqestToRefresh;
        // Any model change clears the shown message, so a stale warning disappears once the user
        // edits again.
        model.OnModelWasChanged += ClearTrace;
    }

    private void UnSubscribe(IProjectOptimizationModel model)
    {
        model.OnModelWasChanged -= FireReqestToRefresh;
        model.OnModelWasChanged -= ClearTrace;
    }

    private void Initialize()
    {
        // While hidden this does nothing, so a project changed in the background is picked up by
        // ViewWillAppear.
        if (!IsVisible)
        {
            return;
        }

        if (Model == null)
        {
            Model = ProjectOptimizationModel.Instance;
        }
        else
        {
            Subscribe(Model);
        }
    }

    public override bool IsWhitelistState => true;
}
