/*
 * Shows one modal message at a time: an icon, a title, the message text, up to four decision
 * buttons and an optional remember-choice toggle. The callback-style Show methods build view
 * params, turn them into a MessageBoxContext, and call ShowMessage. ShowMessage switches
 * FeaturesController into the MEASSAGE_BOX state, stores the context and makes the holder visible.
 * A mouse click or a Return/Escape hotkey runs a decisionHandler, which hides the box and then
 * runs the stored button action. The async methods use the same path and wait on a
 * TaskCompletionSource, which finishes on a click, on token cancellation, or when a newer message
 * replaces the box.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using aux;
using ui.common;
using input2;
using Styles;
using application.logic;
using vim.AppOp;
using RememberChoiceParams = IMessageBoxWithRememberedChoiceAsync.RememberChoiceParams;
using async;
using InterruptionViewParams = vim.AppOp.InterruptionViewParams;
using IconTypeEnum = vim.AppOp.IconTypeEnum;

public sealed partial class MessageBoxPopup : MonoBehaviour, IToggleConsumer, IConsumer, @async.IInterruptionView,
IMessageBoxPopup, IMessageBoxAsync, IMessageBoxWithRememberedChoiceAsync
{
    [Header("Resources")]
    [SerializeField] private MessageBoxScheme colorScheme;
    [Header("common")]
    [SerializeField] private Area holder;
    [SerializeField] Element titleElement;
    [SerializeField] Element iconElement;
    [Space]
    [SerializeField] Element messageElement;
    [Header("Buttons")]
    [SerializeField] private ToggleButton rememberChoiceToggle;
    [SerializeField] private Element rememberChoiceLabel;
    [Space]
    [SerializeField] private Element decision1Button;
    [SerializeField] private Element decision2Button;
    [SerializeField] private Element decision3Button;
    [SerializeField] private Element decision4Button;
    /// <summary>
    /// Dirty flag set by FireRepaintRequest and cleared in Update, so several property changes in
    /// one frame lead to a single Repaint.
    /// </summary>
    private bool _doesNeedRepaint;
    /// <summary>
    /// Buttons of the message currently shown. The decision handlers and getButton read it when
    /// they fire, so it must be assigned before the box becomes visible.
    /// </summary>
    private MessageBoxContext viewContext;
    private RememberChoiceParams rememberChoiceParams;
    /// <summary>
    /// Increased by every ShowMessage that actually opens the box. The async path compares it
    /// before and after the call to learn whether its message was shown.
    /// </summary>
    private int shownCount;
    /// <summary>
    /// Cancellation hook of the async caller whose message is on screen. The next ShowMessage takes
    /// it, clears it and runs it, so the older awaiting task ends canceled instead of waiting for a
    /// click that can no longer come.
    /// </summary>
    private Action onReplaced;
    /// <summary>
    /// Mirrors holder.enabled so iGUIHelper can observe visibility changes.
    /// </summary>
    private readonly EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
    private readonly EventedProperty<string> Message = new EventedProperty<string>(string.Empty);
    private readonly EventedProperty<bool> RememberChoice = new EventedProperty<bool>(false);
    public Color InformationColor => colorScheme.InformationColor;
    public Color ErrorColor => colorScheme.ErrorColor;
    public Color ConfirmationColor => colorScheme.ConfirmationColor;
    public Color WarningColor => colorScheme.WarningColor;

    /// <summary>
    /// Visibility is holder.enabled itself. The setter returns early when the value is unchanged,
    /// so Repaint and the state revert run only on a real transition.
    /// </summary>
    private bool IsVisible
    {
        get => holder.enabled;
        set
        {
            if (IsVisible == value)
                return;

            // Repaints before the holder is enabled, so the first visible frame already shows the
            // new message and buttons.
            if (value)
                Repaint();
            else
            {
                // Leaves the message-box state only while it is still the current one. Hiding
                // after another screen has taken over therefore does not revert that other screen.
                if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.MEASSAGE_BOX)
                    Singleton<FeaturesController>.Instance.RevertState(true);
            }

            holder.enabled = value;
            // Set after holder.enabled so observers read the new value through IsVisible.
            VisibleProp.Value = IsVisible;
        }
    }
    private void FireRepaintRequest() => _doesNeedRepaint = true;
    /// <summary>
    /// Passes the current viewContext to RepaintElements, puts Message into the message element's
    /// title, then refreshes the holder's rect.
    /// </summary>
    private void Repaint()
    {
        RepaintElements(viewContext);
        messageElement.Title = Message;
        holder.refreshRect();
    }

    private const float panelHeight = 512f;
    private const float toolbarsHeight = 98f;

    public static MessageBoxPopup Instance => Singleton<MessageBoxPopup>.Instance;

    void Awake()
    {
        // The toggle only flips RememberChoice. Its change handler below requests the repaint, so
        // the toggle never redraws directly.
        rememberChoiceToggle.clickCallback += () =>
        {
            RememberChoice.Value = !RememberChoice.Value;
        };
        RememberChoice.OnChanged += _ => FireRepaintRequest();
        Message.OnChanged += _ => FireRepaintRequest();

        decision1Button.clickCallback += decisionHandler1;
        decision2Button.clickCallback += decisionHandler2;
        decision3Button.clickCallback += decisionHandler3;
        decision4Button.clickCallback += decisionHandler4;

        gameObject.GetComponent<Area>().clickCallback += () =>
        {
        };

        // Any state change away from MEASSAGE_BOX hides the box. The setter's own state check then
        // decides whether a revert is still needed.
        Singleton<FeaturesController>.Instance.CurrentStateChanged += (from, to) =>
        {
            if (from == ScreensEnum.MEASSAGE_BOX)
                IsVisible = false;
        };

        // Built once. Each trigger reads viewContext when it fires, so the same triggers serve
        // whichever message is shown.
        triggers = InitHotkeys();
    }

    void Start()
    {
        // Syncs VisibleProp with the holder's initial state before registering it, because the
        // setter only pushes a value on a change.
        VisibleProp.Value = IsVisible;
        iGUIHelper.RegisterIGUIMsg(VisibleProp);
        FireRepaintRequest();
    }

    void Update()
    {
        // While hidden, a pending repaint waits. The flag stays set and is used on the first
        // visible frame.
        if (!IsVisible)
            return;

        if (_doesNeedRepaint)
        {
            _doesNeedRepaint = false;
            Repaint();
        }
    }

    void OnClose()
    {
        IsVisible = false;
    }

    /// <summary>
    /// Empties the text, which requests a repaint. It does not hide the box or clear the buttons.
    /// </summary>
    public void Clear()
    {
        Message.Value = string.Empty;
    }

    public void ShowInformation(string message, params object[] args)
    {
        ShowInformation(null, message, args);
    }

    public void ShowInformation(Action<bool> _callback, string message, params object[] args)
    {
        var viewParams = new @async.InterruptionViewParams
        {
            iconType = @async.IconTypeEnum.ICON_INFORMATION,
            DecisionTitle1 = UserText.OK,
            DecisionReaction1 = () => { _callback?.Invoke(true); },
            DecisionHotkey1 = KeyCode.Return
        };
        // Formats only when args are given. For example, "{x}" passed with no args is shown
        // literally instead of making string.Format throw.
        message = args == null || args.Length == 0 ? message : string.Format(message, args);
        ShowMessage(message, viewParams);
    }

    public void ShowWarning(string message, params object[] args)
    {
        ShowWarning(null, message, args);
    }

    public void ShowWarning(Action<bool> _callback, string message, params object[] args)
    {
        var viewParams = new @async.InterruptionViewParams
        {
            iconType = @async.IconTypeEnum.ICON_WARNING,
            DecisionTitle1 = UserText.OK,
            DecisionReaction1 = () => { _callback?.Invoke(true); },
            DecisionHotkey1 = KeyCode.Return
        };
        message = args == null || args.Length == 0 ? message : string.Format(message, args);
        ShowMessage(message, viewParams);
    }

    public void ShowError(string message, params object[] args)
    {
        ShowError((Action<bool>)null, message, args);
    }

    /// <summary>
    /// Unlike the information and warning variants, this callback receives false when OK is
    /// pressed.
    /// </summary>
    public void ShowError(Action<bool> _callback, string message, params object[] args)
    {
        var viewParams = new @async.InterruptionViewParams
        {
            iconType = @async.IconTypeEnum.ICON_ERROR,
            DecisionTitle1 = UserText.OK,
            DecisionReaction1 = () => { _callback?.Invoke(false); },
            DecisionHotkey1 = KeyCode.Return
        };
        message = args == null || args.Length == 0 ? message : string.Format(message, args);
        ShowMessage(message, viewParams);
    }

    /// <summary>
    /// Return maps to the OK button and invokes the callback with true. Escape maps to the cancel
    /// button and invokes it with false.
    /// </summary>
    public void ShowConfirmation(string message, string titleOk, string titleCancel, Action<bool> _callback)
    {
        var viewParams = new @async.InterruptionViewParams
        {
            iconType = @async.IconTypeEnum.ICON_CONFIRMATION,
            DecisionTitle1 = titleOk,
            DecisionReaction1 = () => { _callback?.Invoke(true); },
            DecisionHotkey1 = KeyCode.Return,
            DecisionTitle2 = titleCancel,
            DecisionReaction2 = () => { _callback?.Invoke(false); },
            DecisionHotkey2 = KeyCode.Escape
        };
        ShowMessage(message, viewParams);
    }

    public void ShowConfirmation(string message, Action<bool> _callback)
    {
        ShowConfirmation(message, UserText.OK, UserText.Cancel, _callback);
    }

    /// <summary>
    /// Decisions 1 to 3 run the matching handler. Any other value, including a canceled decision,
    /// only closes the box and runs no button action.
    /// </summary>
    public void ApplyDecision(@async.UserDecisionEnum decision)
    {
        switch (decision)
        {
            case @async.UserDecisionEnum.USER_DECISION_1:
                decisionHandler1();
                break;
            case @async.UserDecisionEnum.USER_DECISION_2:
                decisionHandler2();
                break;
            case @async.UserDecisionEnum.USER_DECISION_3:
                decisionHandler3();
                break;
            default:
                OnClose();
                break;
        }
    }

    /// <summary>
    /// Hides before invoking the action. If the action calls ShowMessage, the new message stays
    /// visible instead of being hidden by a later IsVisible = false.
    /// </summary>
    void decisionHandler1()
    {
        Debug.Log($"showed message box: '{Message.Value}',\nuser pressed button: {viewContext.Button1?.Caption}");
        IsVisible = false;
        // A button without an action just closes the box.
        viewContext.Button1?.Action?.Invoke();
    }

    void decisionHandler2()
    {
        Debug.Log($"showed message box: '{Message.Value}',\nuser pressed button: {viewContext.Button2?.Caption}");
        IsVisible = false;
        viewContext.Button2?.Action?.Invoke();
    }

    void decisionHandler3()
    {
        Debug.Log($"showed message box: '{Message.Value}',\nuser pressed button: {viewContext.Button3?.Caption}");
        IsVisible = false;
        viewContext.Button3?.Action?.Invoke();
    }

    void decisionHandler4()
    {
        Debug.Log($"showed message box: '{Message.Value}',\nuser pressed button: {viewContext.Button4?.Caption}");
        IsVisible = false;
        viewContext.Button4?.Action?.Invoke();
    }

    /// <summary>
    /// Single-button variant that takes a plain Action instead of an Action&lt;bool&gt; callback.
    /// </summary>
    public void ShowError(string message, string buttonTitle, Action reaction)
    {
        var viewParams = new @async.InterruptionViewParams
        {
            iconType = @async.IconTypeEnum.ICON_ERROR,
            DecisionTitle1 = buttonTitle,
            DecisionReaction1 = reaction,
            DecisionHotkey1 = KeyCode.Return
        };
        ShowMessage(message, viewParams);
    }

    public void ShowWarning(string message, string buttonTitle, Action reaction)
    {
        var viewParams = new @async.InterruptionViewParams
        {
            iconType = @async.IconTypeEnum.ICON_WARNING,
            DecisionTitle1 = buttonTitle,
            DecisionReaction1 = reaction,
            DecisionHotkey1 = KeyCode.Return
        };
        ShowMessage(message, viewParams);
    }

    /// <summary>
    /// Two-button warning with an explicit window title. Return triggers the reaction and Escape
    /// triggers cancel.
    /// </summary>
    public void ShowWarning(string title, string message, string reactionButtonTitle, Action reaction, string cancelButtonTitle, Action cancel)
    {
        var viewParams = new @async.InterruptionViewParams
        {
            iconType = @async.IconTypeEnum.ICON_WARNING,
            WindowTitle = title,
            DecisionTitle1 = reactionButtonTitle,
            DecisionReaction1 = reaction,
            DecisionHotkey1 = KeyCode.Return,
            DecisionTitle2 = cancelButtonTitle,
            DecisionReaction2 = cancel,
            DecisionHotkey2 = KeyCode.Escape
        };
        ShowMessage(message, viewParams);
    }

    public void ShowInformation(string message, string buttonTitle, Action reaction)
    {
        var viewParams = new @async.InterruptionViewParams
        {
            iconType = @async.IconTypeEnum.ICON_INFORMATION,
            DecisionTitle1 = buttonTitle,
            DecisionReaction1 = reaction,
            DecisionHotkey1 = KeyCode.Return
        };
        ShowMessage(message, viewParams);
    }
    
    /// <summary>
    /// No remember-choice toggle. It forwards RememberChoiceParams.DontShow.
    /// </summary>
    public void ShowMessage(string message, @async.InterruptionViewParams viewParams)
    {
        ShowMessage(message, viewParams, RememberChoiceParams.DontShow);
    }
    public void ShowMessage(string message, @async.InterruptionViewParams viewParams, RememberChoiceParams rememberChoiceParams)
    {
        // Converts the params into the context that the handlers and hotkeys read.
        var viewContext = MessageBoxContext.FromViewParams(viewParams);
        ShowMessage(message, viewContext, rememberChoiceParams);
    }

    public void ShowMessage(string message, MessageBoxContext viewContext)
    {
        ShowMessage(message, viewContext, RememberChoiceParams.DontShow);
    }
    public void ShowMessage(string message, MessageBoxContext viewContext, RememberChoiceParams rememberChoiceParams)
    {
        // Opens only if FeaturesController accepts the switch or the box is already current.
        // Otherwise nothing changes and shownCount stays the same, which the async path reports as
        // canceled.
        if (FeaturesController.Instance.ChangeCurrentState(ScreensEnum.MEASSAGE_BOX) || FeaturesController.Instance.CurrentState == ScreensEnum.MEASSAGE_BOX)
        {
            shownCount++;
            // The previous hook is taken and cleared before the new state is stored. A message
            // shown through the callback API also cancels a pending async waiter.
            var replaced = onReplaced;
            onReplaced = null;
            Message.Value = message;
            this.viewContext = viewContext;
            this.rememberChoiceParams = rememberChoiceParams;
            // Each new message starts from its own default toggle state, not the previous user
            // choice.
            RememberChoice.Value = rememberChoiceParams.RememberChoiceDefaultState;
            IsVisible = true;
            // Runs last, so code resumed by the canceled waiter already sees the new message on
            // screen.
            replaced?.Invoke();
        }
    }

    /// <summary>
    /// Refreshes only the message element's rect, whereas Repaint refreshes the holder.
    /// </summary>
    void ForceRebuildLayout()
    {
        messageElement.refreshRect();
    }

    #region IMessageBoxAsync

    #region Old API

    /// <summary>
    /// Returns only the chosen decision, with the remember-choice flag dropped.
    /// </summary>
    public async Task<UserDecisionEnum> ShowInformation(string message, string buttonTitle)
    {
        var viewParams = new InterruptionViewParams
        {
            iconType = IconTypeEnum.ICON_INFORMATION,
            DecisionTitle1 = buttonTitle,
            DecisionHotkey1 = KeyCodeEnum.VKEY_RETURN
        };
        return await ShowMessage(message, viewParams);
    }
    public async Task<UserDecisionEnum> ShowWarning(string message, string buttonTitle)
    {
        var viewParams = new InterruptionViewParams
        {
            iconType = IconTypeEnum.ICON_WARNING,
            DecisionTitle1 = buttonTitle,
            DecisionHotkey1 = KeyCodeEnum.VKEY_RETURN
        };
        return await ShowMessage(message, viewParams);
    }
    public async Task<UserDecisionEnum> ShowError(string message, string buttonTitle)
    {
        var viewParams = new InterruptionViewParams
        {
            iconType = IconTypeEnum.ICON_ERROR,
            DecisionTitle1 = buttonTitle,
            DecisionHotkey1 = KeyCodeEnum.VKEY_RETURN
        };
        return await ShowMessage(message, viewParams);
    }
    /// <summary>
    /// Only titles are set here, so this variant assigns no hotkeys to its buttons.
    /// </summary>
    public async Task<UserDecisionEnum> ShowConfirmation(string message, string buttonTitle1, string buttonTitle2)
    {
        var viewParams = new InterruptionViewParams
        {
            iconType = IconTypeEnum.ICON_CONFIRMATION,
            DecisionTitle1 = buttonTitle1,
            DecisionTitle2 = buttonTitle2
        };
        return await ShowMessage(message, viewParams);
    }

    #endregion

    /// <summary>
    /// Always passes DontShow and returns only the decision part of the tuple.
    /// </summary>
    public async Task<UserDecisionEnum> ShowMessage(string message, InterruptionViewParams viewParams, Context? context=null) =>
        (await ShowMessageAsync(message, viewParams, RememberChoiceParams.DontShow, context)).Item1;

    #endregion

    #region IToggleConsumer
    bool IToggleConsumer.IsActive { get => IsVisible; }
    #endregion

    #region IConsumer
    /// <summary>
    /// After the hotkeys are checked, all remaining input is marked consumed, even keys that
    /// matched no trigger.
    /// </summary>
    void IConsumer.Consume(IReusableData inputData)
    {
        // Check all triggers and find first triggered in current frame
        Strategy.Consume(inputData, triggers);

        // Input consumed
        inputData.ConsumeAllData();
    }
    void IConsumer.Fill(Input2Log log)
    {
        log.Add("Common Message Box");
        // To visualize table in Input Log Window ->
        UIHelperShared.Fill(log, triggers, true);
    }
    #endregion
    private IEnumerable<TriggerData> triggers;
    /// <summary>
    /// Only Return and Escape are bound. A button whose Hotkey is another key can be clicked but
    /// not triggered from the keyboard.
    /// </summary>
    private IEnumerable<TriggerData> InitHotkeys() => new List<TriggerData>
    {
        GetTrigger(KeyCode.Return),
        GetTrigger(KeyCode.Escape),
    };
    /// <summary>
    /// Checks buttons in order 1 to 4 and returns the first whose Hotkey matches. For example, two
    /// buttons both set to Return resolve to the lower-numbered one.
    /// </summary>
    private Area getButton(UnityEngine.KeyCode hotkey)
    {
        if (viewContext.Button1?.Hotkey == hotkey) return decision1Button;
        if (viewContext.Button2?.Hotkey == hotkey) return decision2Button;
        if (viewContext.Button3?.Hotkey == hotkey) return decision3Button;
        if (viewContext.Button4?.Hotkey == hotkey) return decision4Button;
        return null;
    }
    /// <summary>
    /// For example, a single-button ShowInformation sets only Return, so pressing Escape finds no
    /// button and the trigger does not fire.
    /// </summary>
    private bool condition(KeyCode hotkey)
    {
        var button = getButton(hotkey);
        return button is not null && button.Visible && button.Active;
    }
    /// <summary>
    /// Routes the hotkey to the matched button's FireOnClick rather than calling a decision handler
    /// directly.
    /// </summary>
    private void clickCallback(KeyCode hotkey)
    {
        var button = getButton(hotkey);
        button?.FireOnClick();
    }
    /// <summary>
    /// The key name serves as the trigger name, and Fill shows it in the input log table.
    /// </summary>
    private TriggerData GetTrigger(KeyCode hotkey)
    {
        return new TriggerData
                    (
                         name: $"{hotkey}",
                         () => clickCallback(hotkey),
                         () => condition(hotkey),
                         new HotKeyConfig(hotkey)
                    );
    }

    #region Remembered choice
    /// <summary>
    /// Remembered choice message box.
    /// </summary>
    public Task<(UserDecisionEnum decision, bool rememberChoice)> ShowMessageAsync(string message,
        vim.AppOp.InterruptionViewParams viewParams, RememberChoiceParams rememberChoiceParams, Context? context)
    {
        // Without a context, the call runs through Exec.AppForeground, which supplies one. With a
        // context, that context's cancellation token is used directly.
        if (context == null)
            return ShowMessageAsync(message, viewParams, rememberChoiceParams);
        else
            return ShowMessageAsync(context.Value, message, viewParams, rememberChoiceParams);
    }
    /// <summary>
    /// The tuple's element names differ from canceledResult's. Only the element positions matter
    /// for the conversion.
    /// </summary>
    async Task<(UserDecisionEnum buttonIndex, bool rememberChoice)> ShowMessageAsync(string message,
        vim.AppOp.InterruptionViewParams viewParams, RememberChoiceParams rememberChoiceParams)
    {
        var canceledResult = (
            decisionIndex: UserDecisionEnum.USER_DECISION_CANCELED,
            rememberChoice: false
            );
        // If AppForeground reports no success, the result is ignored and canceledResult is
        // returned.
        var (success, result) = await Exec.AppForeground<(UserDecisionEnum, bool)>(nameof(MessageBoxPopup),
            ctx => ShowMessageAsync(ctx, message, viewParams, rememberChoiceParams),
            _ => canceledResult);
        return success ? result : canceledResult;
    }
    async Task<(UserDecisionEnum buttonIndex, bool rememberChoice)> ShowMessageAsync(Context context, string message,
        vim.AppOp.InterruptionViewParams viewParams, RememberChoiceParams rememberChoiceParams)
    {
        var canceledResult = (
            decisionIndex: UserDecisionEnum.USER_DECISION_CANCELED,
            rememberChoice: false
            );
        // Resumes on the UI synchronization context before ShowMessage touches the popup's
        // elements and holder.
        await AsyncUtil.SynchronizationContextUI;
        try
        {
            var decisionWaiter = new TaskCompletionSource<(UserDecisionEnum, bool)>();
            // Cancellation completes the waiter as canceled, so the await below throws and the
            // catch returns canceledResult. The registration is removed when the method exits.
            using var cancellation = context.CancellationToken.Register(() => decisionWaiter.SetCanceled());

            // A button gets a reaction and a hotkey only if its title is non-empty. An empty title
            // yields a null reaction and KeyCode.None.
            bool hasTitle1 = !string.IsNullOrEmpty(viewParams.DecisionTitle1);
            bool hasTitle2 = !string.IsNullOrEmpty(viewParams.DecisionTitle2);
            bool hasTitle3 = !string.IsNullOrEmpty(viewParams.DecisionTitle3);

            var viewParams2 = new @async.InterruptionViewParams
            {
                // The vim.AppOp values are mapped by their integer value, with ICON_NONE and
                // KeyCode.None given as the fallback.
                iconType = EnumUtil.FromInt((int)viewParams.iconType, @async.IconTypeEnum.ICON_NONE),
                WindowTitle = viewParams.WindowTitle,
                DecisionTitle1 = viewParams.DecisionTitle1,
                DecisionReaction1 = hasTitle1 ? () => decisionWaiter.SetResult((UserDecisionEnum.USER_DECISION_1, RememberChoice.Value)) : null,
                DecisionHotkey1 = hasTitle1 ? EnumUtil.FromInt<KeyCode>((int)viewParams.DecisionHotkey1, KeyCode.None) : KeyCode.None,
                DecisionTitle2 = viewParams.DecisionTitle2,
                DecisionReaction2 = hasTitle2 ? () => decisionWaiter.SetResult((UserDecisionEnum.USER_DECISION_2, RememberChoice.Value)) : null,
                DecisionHotkey2 = hasTitle2 ? EnumUtil.FromInt<KeyCode>((int)viewParams.DecisionHotkey2, KeyCode.None) : KeyCode.None,
                DecisionTitle3 = viewParams.DecisionTitle3,
                DecisionReaction3 = hasTitle3 ? () => decisionWaiter.SetResult((UserDecisionEnum.USER_DECISION_3, RememberChoice.Value)) : null,
                DecisionHotkey3 = hasTitle3 ? EnumUtil.FromInt<KeyCode>((int)viewParams.DecisionHotkey3, KeyCode.None) : KeyCode.None,
            };

            // The waiter completes only from a button reaction, from cancellation or when a newer
            // message replaces the box; the toggle state is read at click time, not when the box opens.
            var shownBefore = shownCount;
            // Ignores any reactions already in viewParams and shows only viewParams2, whose
            // reactions complete the waiter.
            ShowMessage(message, viewParams2, rememberChoiceParams);
            // The box refused to open, so the call returns immediately without registering a hook.
            if (shownCount == shownBefore)
                return canceledResult;
            // Assigned after ShowMessage, because ShowMessage runs and clears the previous hook.
            // Setting it before the call would cancel this waiter itself.
            onReplaced = () => decisionWaiter.TrySetCanceled();
            return await decisionWaiter.Task;
        }
        catch
        {
            // Any exception, including the cancellation raised by the token or by replacement,
            // becomes a canceled decision with rememberChoice false.
            return canceledResult;
        }
    }
    #endregion

    #region Customization
    /// <summary>
    /// Title color for the header type. A null or unlisted type falls to NoneColor.
    /// </summary>
    private UnityEngine.Color TitleColor(eMessageBoxHeaderType? type) =>
        type switch
        {
            eMessageBoxHeaderType.Info => colorScheme.InformationColor,
            eMessageBoxHeaderType.Error       => colorScheme.ErrorColor,
            eMessageBoxHeaderType.Warning     => colorScheme.WarningColor,
            eMessageBoxHeaderType.Confirmation    => colorScheme.ConfirmationColor,
            eMessageBoxHeaderType.Success     => colorScheme.SuccessColor,
            _                                 => colorScheme.NoneColor
        };
    /// <summary>
    /// Icon tint for the header type. A null or unlisted type falls to EmptyColor.
    /// </summary>
    private UnityEngine.Color IconColor(eMessageBoxHeaderType? type) =>
        type switch
        {
            eMessageBoxHeaderType.Info => colorScheme.ConfirmationColor,
            eMessageBoxHeaderType.Error       => colorScheme.ErrorColor,
            eMessageBoxHeaderType.Warning     => colorScheme.WarningColor,
            eMessageBoxHeaderType.Confirmation    => colorScheme.ConfirmationColor,
            eMessageBoxHeaderType.Success     => colorScheme.SuccessColor,
            _                                 => colorScheme.EmptyColor
        };
    /// <summary>
    /// Header icon for the header type. A null or unlisted type falls to EmptyIcon.
    /// </summary>
    private UnityEngine.Texture2D HeaderIcon(eMessageBoxHeaderType? type) =>
        type switch
        {
            eMessageBoxHeaderType.Info => colorScheme.InformationIcon,
            eMessageBoxHeaderType.Error       => colorScheme.ErrorIcon,
            eMessageBoxHeaderType.Warning     => colorScheme.InformationIcon,
            eMessageBoxHeaderType.Confirmation    => colorScheme.ConfirmationIcon,
            eMessageBoxHeaderType.Success     => colorScheme.SuccessIcon,
            _                                 => colorScheme.EmptyIcon
        };
    #endregion
    #region Test
    /// <summary>
    /// Editor context-menu check that shows a two-button confirmation through the shared
    /// IMessageBoxAsync instance.
    /// </summary>
    [ContextMenu("ShowTestMessage")]
    async void ShowTestMessage()
    {
        var message =
            "Cannot apply some of the values from the stamp template to 2 selected issue(s).\n\nYou don't have enough rights to change:\n- Assignee (issues: 1)\n- Tags (issues: 1)\n- Watchers (issues: 1)\n\nIssues don't have the following field(s):\n- Color (issues: 2)\n- Stamp (issues: 2)";
        await SingletonShared<IMessageBoxAsync>.Instance.ShowConfirmation(message, UserText.OK, UserText.Cancel);
    }
    /// <summary>
    /// Shows the count-down popup's test message, with exceptions passed to HandleExceptions.
    /// </summary>
    [ContextMenu("ShowCountDownTestMessage")]
    void ShowCountDownTestMessage()
    {
        MessageBoxWithCountDownPopup.ShowTestMessage().HandleExceptions();
    }
    /// <summary>
    /// Shows three buttons with long titles plus a remember-choice toggle. The null context routes
    /// the call through the AppForeground path.
    /// </summary>
    [ContextMenu("ShowTestLongMessage")]
    async void ShowTestLongMessage()
    {
        var messageBox = SingletonShared<IMessageBoxWithRememberedChoiceAsync>.Instance;
        var message =
            "Cannot apply some of the values from the stamp template to 2 selected issue(s).\n\nYou don't have enough rights to change:\n- Assignee (issues: 1)\n- Tags (issues: 1)\n- Watchers (issues: 1)\n\nIssues don't have the following field(s):\n- Color (issues: 2)\n- Stamp (issues: 2)";
        var buttonParams = new InterruptionViewParams
        {
            iconType = IconTypeEnum.ICON_INFORMATION,
            DecisionTitle1 = "text 11111",
            DecisionTitle2 = "text 22222",
            DecisionTitle3 = "Looooooong text 333333333333333"
        };
        var rememberChoiceParams = new RememberChoiceParams
        {
            RememberChoiceTitle = "Remember my choice looooooooooooong",
            RememberChoiceDefaultState = false
        };
        await messageBox.ShowMessageAsync(message, buttonParams, rememberChoiceParams, null);
    }
    #endregion
}
