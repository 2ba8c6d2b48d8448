/*
 * Shows a stamp preset conflict window and returns the user's choice as an awaited task.
 * ResolveConflict creates a fresh TaskCompletionSource, links the cancellation token to the cancel
 * path and fills the window from the conflict data. It then waits until Apply, Cancel or the token
 * completes the task through CloseWithResult. Skip and Rename act as a mutually exclusive pair
 * whose state Apply reads. The apply-to-all toggle's state is returned with every outcome. Input
 * reaching this consumer is swallowed whole, with no hotkeys.
 */
using iGUI;
using ui.common;
using UnityEngine;
using System.Threading;
using System.Threading.Tasks;
using input2;
using Localization;
using ui;
using ui6.ConflictResolve;


public sealed class OldGUIResolveWindow : StampsConflictResolveWindow, IToggleConsumer, IConsumer
{
    [SerializeField] iGUIElement container;

    [Header("Toggle")]
    [SerializeField] ToggleButton _forAllToogle;
    [SerializeField] iGUIContainer _forAllContainer;
    [SerializeField] ToggleButton _skipButton;
    [SerializeField] ToggleButton _renameButton;

    [Header("Text Components")]
    [SerializeField] Area _forAllToogleTextArea;
    [SerializeField] Area _titleTextArea;
    [SerializeField] Area _skipTextArea;
    [SerializeField] Area _renameTextArea;
    [SerializeField] Area _conflictTextArea;
    [SerializeField] Area _conflictSecondTextArea;

    [SerializeField] private Area _windowArea;
    [SerializeField] iGUIContainer _panelArea;

    [SerializeField] iGUIContainer _secondTextContainer;
    [SerializeField] private Area _selectTitleTextArea;

    [Header("Size Variants")]
    [SerializeField] private int _oneLineSize = 350;
    [SerializeField] private int _twoLineSize = 380;

    [Header("Control Buttons")]
    [SerializeField] private Element _applyButton;
    [SerializeField] private Element _cancelButton;
    private EventedProperty<bool> visibleProp = new EventedProperty<bool>();
    /// <summary>
    /// Recreated on each ResolveConflict call and completed only by CloseWithResult.
    /// </summary>
    TaskCompletionSource<ResolveWindowResult> taskCompletionSource;

    /// <summary>
    /// Countdown for the one-time refreshRect done in Update.
    /// </summary>
    int refreshRectInFrames = 3;

    private void Awake()
    {
        var localization = LocalizationImpl.Instance;


        // The prompt text is localized once here, while the other texts come from the conflict
        // data on each show.
        _selectTitleTextArea.label.text = localization.Localize("How do you wish to proceed?");
        _applyButton.clickCallback += ApplyButtonHandler;
        _cancelButton.clickCallback += CloseWithCanceledResult;
        _forAllToogle.clickCallback += ForAllToggleHandler;
        _skipButton.clickCallback += SkipSelectHandler;
        _renameButton.clickCallback += RenameSelectCallback;
        iGUIHelper.RegisterIGUIMsg(visibleProp, false, this);
    }

    bool IToggleConsumer.IsActive => WindowEnable;


    /// <summary>
    /// No triggers are processed: all input is consumed while this consumer receives it.
    /// </summary>
    void IConsumer.Consume(IReusableData inputData) => inputData.ConsumeAllData();

    void IConsumer.Fill(Input2Log log)
    {
    }

    public override async Task<ResolveWindowResult> ResolveConflict(StampsPresetConflictData conflictData, CancellationToken cancellationToken)
    {

        taskCompletionSource = new TaskCompletionSource<ResolveWindowResult>();
        // Cancelling the token closes the window through the same path as the Cancel button,
        // giving a Canceled result.
        var registration = cancellationToken.Register(CloseWithCanceledResult);
        ResolveWindowResult result;
        try
        {
            ShowWindow(conflictData);
            //Wait union task for canceling by external cancellation token
            result = await taskCompletionSource.Task;
        }
        finally
        {
            // The registration is disposed whether the await finishes normally or throws, so the
            // callback does not outlive this call.
            await registration.DisposeAsync();
        }

        return result;
    }


    private void ShowWindow(StampsPresetConflictData conflictData)
    {

        // A null or empty second text hides its container and selects the shorter panel height.
        bool haveSecondLine = !string.IsNullOrEmpty(conflictData.SecondConflictText);

        //Set window height
        float targetSize = haveSecondLine ? _twoLineSize : _oneLineSize;

        // With the serialized defaults this is 350 for one line and 380 for two.
        _panelArea.setHeight(targetSize);
        _secondTextContainer.setEnabled(haveSecondLine);


        //Setup localized text

        _titleTextArea.label.text = conflictData.ConflictTitle ?? string.Empty;
        _skipTextArea.label.text = conflictData.SkipText ?? string.Empty;
        _renameTextArea.label.text = conflictData.ImportText ?? string.Empty;
        _conflictTextArea.label.text = conflictData.ConflictText ?? string.Empty;
        // Null texts are shown as empty strings.
        _conflictSecondTextArea.label.text = conflictData.SecondConflictText ?? string.Empty;
        _forAllToogleTextArea.label.text = conflictData.ApplyToAllText ?? string.Empty;

        _forAllContainer.setEnabled(conflictData.ShowApplyToAllToggle);
        SetToggleState(_forAllToogle, conflictData.ApplyToAllSelected);

        // Each show resets the choice to Skip, whatever was picked last time.
        SkipSelectHandler();

        WindowEnable = true;
    }
    private void ApplyButtonHandler()
    {
        // Only the skip toggle is read, so any state other than Skip being on means Rename.
        var resolveResult = _skipButton.IsOn ? ui6.ConflictResolve.ConflictResolveResult.Skip : ui6.ConflictResolve.ConflictResolveResult.Rename;
        CloseWithResult(resolveResult);
    }

    private void CloseWithCanceledResult() => CloseWithResult(ui6.ConflictResolve.ConflictResolveResult.Canceled);


    private void CloseWithResult(ui6.ConflictResolve.ConflictResolveResult conflictResolveResult)
    {
        WindowEnable = false;
        // The apply-to-all flag is read from the toggle even for a cancel.
        var result = new ResolveWindowResult(conflictResolveResult, _forAllToogle.IsOn);
        taskCompletionSource.SetResult(result);
    }

    static void SetToggleState(ToggleButton button, bool state)
    {
        // Toggle state 1 means on and 0 means off.
        button.CurrentState = state ? 1 : 0;
    }
    void ForAllToggleHandler()
    {
        _forAllToogle.Toggle();
    }
    void SkipSelectHandler()
    {
        SetToggleState(_skipButton, true);
        SetToggleState(_renameButton, false);
    }

    void RenameSelectCallback()
    {
        SetToggleState(_skipButton, false);
        SetToggleState(_renameButton, true);
    }

    /// <summary>
    /// Shows or hides the window area and updates the visibility property that
    /// IToggleConsumer.IsActive reports.
    /// </summary>
    bool WindowEnable
    {
        get { return visibleProp.Value; }
        set
        {
            _windowArea.setEnabled(value);
            visibleProp.Value = value;
        }
    }

    private void Update()
    {
        // Starting from 3, the count reaches 0 on the third Update, so refreshRect runs exactly
        // once and later frames do nothing.
        if (refreshRectInFrames > 0)
        {
            refreshRectInFrames--;
            if (refreshRectInFrames == 0)
            {
                container.refreshRect();
            }
        }
    }
}
