/*
 * Runs a modal window that signs the user in to one of several document services in the browser
 * and reports the result through one pending callback. Each public LoginTo method first stores the
 * caller's callback. If the service already counts as signed in and no re-login is forced, it
 * answers true at once; otherwise it shows the window and opens the service's login URL. A request
 * ends when any service raises OnLoggedIn (subscribed in Start) or when the user cancels by button
 * or Escape. Property setters only mark the window dirty, and Update repaints it at most once per
 * frame while it is visible.
 */
using amazon.lib;
using amazon.lib.CDE;
using input2;
using System;
using System.Collections.Generic;
using UnityEngine;
using ui.common;
using static aux.NetworkHelper;
using aux;

[RequireComponent(typeof(TransparencyAnimation))]
[RequireComponent(typeof(Area))]
public sealed class IntegrationLoginWindow : MonoBehaviour, IToggleConsumer, IIntegrationLoginUI
{
    [Header("Common")]
    [SerializeField] Element titleElement;
    [SerializeField] Element messageElement;
    [SerializeField] Animatable indicator;
    [SerializeField] Area cancelElement;

    [Header("Errors")]
    [SerializeField] Color errorMessageColor = Color.yellow;
    [SerializeField] FontStyle errorMessageFontStyle = default;
    [SerializeField] Color infoMessageColor = Color.gray;
    [SerializeField] FontStyle infoMessageFontStyle = FontStyle.Italic;

    /// <summary>
    /// Set by every setter through FireRepaintRequest and cleared in Update only while the window
    /// is visible, so changes made while it is hidden wait until it is shown again.
    /// </summary>
    bool doesNeedRepaint = false;
    Color messageColor;
    FontStyle messageFontStyle;
    /// <summary>
    /// The single pending request: each LoginTo call overwrites it, so an earlier caller that has
    /// not been answered yet is never called back.
    /// </summary>
    Action<bool> _finishCallback;
    string titleSilence;
    string messageSilence;

    enum VisualStateEnum
    {
        None = -1,
        LoggedInProccess,
        ShowMessage,
    }

    VisualStateEnum _visualState = VisualStateEnum.None;
    EventedProperty<bool> isVisibleProp = new EventedProperty<bool>();

    /// <summary>
    /// Reads false until Awake has fetched the animation. The setter returns early when the value
    /// is unchanged, which keeps the Trace handlers from being attached twice. Showing the window
    /// subscribes to Trace and requests a repaint; hiding it resets the visual state to None and
    /// unsubscribes, so Trace messages reach the window only while it is shown.
    /// </summary>
    public bool IsVisible
    {
        get => transparencyAnimation?.Visible ?? false;
        private set
        {
            if (IsVisible == value) return;

            transparencyAnimation.Visible = value;
            isVisibleProp.Value = value;
            if (IsVisible)
            {
                SubscribeTrace();
                FireRepaintRequest();
            }
            else
            {
                VisualState = VisualStateEnum.None;
                UnSubscribeTrace();
            }
        }
    }
    public bool IsActive => IsVisible;

    public void FireRepaintRequest()
    {
        doesNeedRepaint = true;
    }

    /// <summary>
    /// The spinner is enabled only in the LoggedInProccess state; message colour and style are
    /// whatever the last ErrorMessage or InfoMessage setter chose.
    /// </summary>
    void Repaint()
    {
        indicator.Holder.enabled = VisualState == VisualStateEnum.LoggedInProccess;
        messageElement.LabelColor = messageColor;
        messageElement.Style.fontStyle = messageFontStyle;
        messageElement.Title = Message;
        titleElement.Title = Title;
    }

    public static IntegrationLoginWindow Instance => Singleton<IntegrationLoginWindow>.Instance;
    Animatable transparencyAnimation;

    VisualStateEnum VisualState
    {
        get => _visualState;
        set
        {
            if (_visualState == value) return;

            _visualState = value;
            FireRepaintRequest();
        }
    }

    string Title
    {
        get => titleSilence;
        set
        {
            titleSilence = value;
            FireRepaintRequest();
        }
    }

    string Message
    {
        get => messageSilence;
        set
        {
            messageSilence = value;
            FireRepaintRequest();
        }
    }

    /// <summary>
    /// Unlike InfoMessage, this switches to ShowMessage, which disables the spinner on the next
    /// repaint.
    /// </summary>
    string ErrorMessage
    {
        set
        {
            messageColor = errorMessageColor;
            messageFontStyle = errorMessageFontStyle;
            Message = value;
            VisualState = VisualStateEnum.ShowMessage;
        }
    }

    string InfoMessage
    {
        set
        {
            messageColor = infoMessageColor;
            messageFontStyle = infoMessageFontStyle;
            Message = value;
        }
    }

    /// <summary>
    /// The callback is stored before the fast path so that FireResult(true) has something to call.
    /// </summary>
    public void LoginToProcore(Action<bool> finishCallback, bool forceReLogin = false)
    {
        SetCallback(finishCallback);

        if (!forceReLogin && Procore.IsLoggedIn)
        {
            FireResult(true);
            return;
        }

        LoginToIntegration(ProcoreHelper.GetCde().nn.ProviderReadable(), Procore.LoggedInUrl());
    }

    public void LoginToBox(Action<bool> finishCallback, bool forceReLogin = false)
    {
        SetCallback(finishCallback);

        if (!forceReLogin && Box.IsLoggedIn)
        {
            FireResult(true);
            return;
        }

        LoginToIntegration(BoxHelper.GetCde().nn.ProviderReadable(), Box.LoggedInUrl());
    }

    /// <summary>
    /// The login URL is fetched asynchronously, so the window is shown in its loading state before
    /// the request goes out.
    /// </summary>
    public void LoginToForge(Action<bool> finishCallback, bool forceReLogin = false)
    {
        SetCallback(finishCallback);

        if (!forceReLogin && Forge.IsLoggedIn)
        {
            FireResult(true);
            return;
        }

        string name = ForgeHelper.GetCde().nn.ProviderReadable();
        IsVisible = true;
        VisualState = VisualStateEnum.LoggedInProccess;
        InfoMessage = UserText.Loading;
        Title = string.Format(UserText.LoginToX, name);

        // Captures the current request so the answer can tell whether it has since been completed,
        // cancelled (callback nulled) or replaced by a newer login.
        Action<bool> currentAction = _finishCallback;
        Forge.RequestLoggedInUrl((res, url) => HandleForgeUrlAnswer(name, res, url, currentAction));
    }

    void HandleForgeUrlAnswer(string name, ResultInfo res, string url, Action<bool> lastAction)
    {
        // A stale answer is dropped, e.g. after the user pressed Escape while the URL was still
        // loading.
        if (lastAction != _finishCallback || _finishCallback == null)
            return;

        if (!String.IsNullOrEmpty(url))
        {
            LoginToIntegration(name, url);
        }
        else
        {
            FireResult(false);
        }
    }

    public void LoginToSharepointWithCurrentProjectUrl(Action<bool> finishCallback, bool forceReLogin = false)
    {
        LoginToSharepointWithCustomUrl(SharepointHelper.SharepointHostName, finishCallback, forceReLogin);
    }

    /// <summary>
    /// An empty host fails at once. A forced re-login skips the check and goes straight to the
    /// browser; otherwise the service is asked whether this host is already signed in, with the
    /// window showing a loading state meanwhile.
    /// </summary>
    public void LoginToSharepointWithCustomUrl(string hostName, Action<bool> finishCallback, bool forceReLogin = false)
    {
        SetCallback(finishCallback);

        if (String.IsNullOrEmpty(hostName))
        {
            FireResult(false);
            return;
        }
        if (forceReLogin)
        {
            HandleSharepointLoginChecked(hostName, false);
            return;
        }

        string name = SharepointHelper.GetCde().nn.ProviderReadable();
        IsVisible = true;
        VisualState = VisualStateEnum.LoggedInProccess;
        InfoMessage = UserText.Loading;
        Title = string.Format(UserText.LoginToX, name);

        SharePoint.Instance.RequestCheckLoggedInCompany(hostName, (bool isLoggedIn) => HandleSharepointLoginChecked(hostName, isLoggedIn));
    }

    /// <summary>
    /// Already signed in hides the window and answers true; otherwise the browser login for the
    /// same host starts.
    /// </summary>
    void HandleSharepointLoginChecked(string hostName, bool isLoggedIn)
    {
        if (isLoggedIn)
        {
            IsVisible = false;
            FireResult(true);
        }
        else
        {
            string name = SharepointHelper.GetCde().nn.ProviderReadable();
            LoginToIntegration(name, SharePoint.Instance.LoggedInUrl(hostName));
        }
    }

    public void LoginToAsiteWithCurrentProjectRegion(Action<bool> callback, bool forceReLogin = false)
    {
        string regionKey = AsiteHelper.AsiteProjectRegionKey;
        LoginToAsiteWithCustomRegion(regionKey, callback, forceReLogin);
    }

    public void LoginToAsiteWithCustomRegion(string regionKey, Action<bool> callback, bool forceReLogin = false)
    {
        SetCallback(callback);

        // Counts as signed in only when the last login host equals the requested region key, so
        // switching regions always goes through the browser.
        if (!forceReLogin && Asite.Instance.IsLoggedIn && regionKey == Asite.Instance.GetLastLoginHostName())
        {
            FireResult(true);
            return;
        }

        LoginToIntegration(AsiteHelper.GetCde().nn.ProviderReadable(), Asite.Instance.LoggedInUrl(regionKey));
    }

    void SetCallback(Action<bool> finishCallback)
    {
        _finishCallback = finishCallback;
    }

    /// <summary>
    /// Shows the window in the in-progress state with instructions; the actual sign-in finishes
    /// later through a service's OnLoggedIn event.
    /// </summary>
    void LoginToIntegration(string displayName, string url)
    {
        IsVisible = true;
        VisualState = VisualStateEnum.LoggedInProccess;
        InfoMessage = UserText.GetLocalizedString("A browser window must have opened just now. Please follow the instructions there.");
        Title = string.Format(UserText.LoginToX, displayName);

        if (!UnityHelpersShared.OpenURL(url))
        {
            Trace.Error(string.Format(UserText.GetLocalizedString("Unable to open url:\n{0}"), url) );
        }
    }

    /// <summary>
    /// Shared by all five services, so a login to any of them completes the current request. Events
    /// that arrive while the window is hidden are ignored, so logins started elsewhere fire no
    /// callback.
    /// </summary>
    void OnLoggedInHandler()
    {
        if (!IsVisible) return;

        IsVisible = false;
        FireResult(true);
    }

    List<TriggerData> triggers;
    /// <summary>
    /// The Escape key is bound to the cancel element, and the animation that IsVisible reads is
    /// fetched here.
    /// </summary>
    void Awake()
    {
        triggers = new List<TriggerData>
        {
            UIHelper.Generate(cancelElement, new HotKeyConfig[] { new HotKeyConfig(KeyCode.Escape, Array.Empty<KeyCode>()) })
        };
        transparencyAnimation = this.GetComponent<Animatable>();
    }

    void Start()
    {
        cancelElement.clickCallback += CancelHandler;
        this.GetComponent<Area>().clickCallback += () => { };
        Procore.OnLoggedIn += OnLoggedInHandler;
        Box.OnLoggedIn += OnLoggedInHandler;
        Forge.OnLoggedIn += OnLoggedInHandler;

        SharePoint.Instance.OnLoggedIn += OnLoggedInHandler;
        Asite.Instance.OnLoggedIn += OnLoggedInHandler;

        iGUIHelper.RegisterIGUIMsg(isVisibleProp, false, this);

    }

    /// <summary>
    /// Removes the service subscriptions added in Start so the destroyed window no longer receives
    /// login events.
    /// </summary>
    void OnDestroy()
    {
        Procore.OnLoggedIn -= OnLoggedInHandler;
        Box.OnLoggedIn -= OnLoggedInHandler;
        Forge.OnLoggedIn -= OnLoggedInHandler;

        SharePoint.Instance.OnLoggedIn -= OnLoggedInHandler;
        Asite.Instance.OnLoggedIn -= OnLoggedInHandler;
    }

    void Update()
    {
        if (!IsVisible) return;

        if (doesNeedRepaint)
        {
            Repaint();
            doesNeedRepaint = false;
        }
    }

    /// <summary>
    /// Hides first, then answers false.
    /// </summary>
    void CancelHandler()
    {
        IsVisible = false;
        FireResult(false);
    }

    /// <summary>
    /// The callback is cleared before it is invoked, so each request is answered at most once, and
    /// a callback that starts a new login keeps its newly stored callback.
    /// </summary>
    void FireResult(bool loggedIn)
    {
        if (_finishCallback != null)
        {
            var lastAction = _finishCallback;
            _finishCallback = null;
            lastAction(loggedIn);
        }
    }

    /// <summary>
    /// The title argument is not used; errors and warnings both replace the message and switch to
    /// ShowMessage.
    /// </summary>
    void ReceiveError(string message, string title)
    {
        ErrorMessage = message;
    }

    void ReceiveInformation(string message, string title)
    {
        InfoMessage = message;
    }

    void SubscribeTrace()
    {
        Trace.ErrorReceiver += ReceiveError;
        Trace.WarningReceiver += ReceiveError;
        Trace.InformationReceiver += ReceiveInformation;
    }

    void UnSubscribeTrace()
    {
        Trace.ErrorReceiver -= ReceiveError;
        Trace.WarningReceiver -= ReceiveError;
        Trace.InformationReceiver -= ReceiveInformation;
    }

    /// <summary>
    /// After the triggers are handled, all remaining input is consumed so nothing behind the modal
    /// window reacts to it.
    /// </summary>
    public void Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, triggers);
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log)
    {
        log.Add("Integration Login Window");
        UIHelperShared.Fill(log, triggers, true);
    }
}

/// <summary>
/// Forwards every call to the scene singleton, resolved again on each access.
/// </summary>
public class IntegrationLoginWindowLogic : IIntegrationLoginUI
{
    private IntegrationLoginWindow view => Singleton<IntegrationLoginWindow>.Instance;

    public void LoginToBox(Action<bool> finishCallback, bool forceReLogin = false)
    {
        view.LoginToBox(finishCallback, forceReLogin);
    }

    public void LoginToForge(Action<bool> finishCallback, bool forceReLogin = false)
    {
        view.LoginToForge(finishCallback, forceReLogin);
    }

    public void LoginToProcore(Action<bool> finishCallback, bool forceReLogin = false)
    {
        view.LoginToProcore(finishCallback, forceReLogin);
    }

    public void LoginToSharepointWithCurrentProjectUrl(Action<bool> finishCallback, bool forceReLogin = false)
    {
        view.LoginToSharepointWithCurrentProjectUrl(finishCallback, forceReLogin);
    }

    public void LoginToSharepointWithCustomUrl(string hostName, Action<bool> finishCallback, bool forceReLogin = false)
    {
        view.LoginToSharepointWithCustomUrl(hostName, finishCallback, forceReLogin);
    }

    public void LoginToAsiteWithCurrentProjectRegion(Action<bool> callback, bool forceReLogin = false)
    {
        view.LoginToAsiteWithCurrentProjectRegion(callback, forceReLogin);
    }

    public void LoginToAsiteWithCustomRegion(string regionKey, Action<bool> callback, bool forceReLogin = false)
    {
        view.LoginToAsiteWithCustomRegion(regionKey, callback, forceReLogin);
    }
}
