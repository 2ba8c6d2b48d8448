/*
 * Holds the login screen state as evented properties: email, password, region id, region list,
 * busy flags and the displayed error. It raises OnChanged when most of these change. The
 * constructor restores the last email and region, routes plugin and connectivity errors into
 * ErrorDescriptor, and starts loading regions. RequestRegionsListAsync and RequestLoginAsync
 * return early while IsAnyProcessActive is set; otherwise they clear the error, set their busy
 * flag around the awaited call and turn a failure into a message via LoginHelper.ProcessResult.
 * Dispose clears both events and detaches the plugin error handler.
 */
using System;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using vim;
using @async;

public sealed class LoginScreenModel : IDisposable
{
    // Computed Property:
    public ServerNode CurrentRegion =>
        FindRegion(CurrentRegionId.Value);

    /// <summary>
    /// Exposes the shared runtime connectivity flag; the constructor listens to it to set or clear
    /// the connection error.
    /// </summary>
    public IGetEventedProperty<bool> IsInternetConnected =>
// ReSharper disable once Unity.InefficientPropertyAccess
        RuntimePropertiesShared.Instance.IsInternetConnected;

    // Fields:
    public readonly IEventedProperty<bool> IsRegionsLoadingActive = new EventedProperty<bool>(false);
    public readonly IEventedProperty<bool> IsSigningActive = new EventedProperty<bool>(false);
    /// <summary>
    /// Built from IsRegionsLoadingActive and IsSigningActive; both request methods check it first
    /// and do nothing while it is set.
    /// </summary>
    public readonly IGetEventedProperty<bool> IsAnyProcessActive;
    public readonly IEventedProperty<string> Email = new EventedProperty<string>();
    public readonly IEventedProperty<string> Password = new EventedProperty<string>();

    /// Region's NodeId
    public readonly IEventedProperty<string> CurrentRegionId = new EventedProperty<string>();
    /// <summary>
    /// Null while a region request is running and after a failed one, in which case FindRegion and
    /// CurrentRegion return null.
    /// </summary>
    public readonly IEventedProperty<ServerNodes> Regions = new EventedProperty<ServerNodes>();
    public readonly IEventedProperty<bool> HasUserConfirmRegion = new EventedProperty<bool>(false);
    /// <summary>
    /// Holds the message, the icon and whether the advanced error view is used; an empty message
    /// with the warning icon is the cleared state that ResetError sets.
    /// </summary>
    public readonly IEventedProperty<(string Error, IconTypeEnum Icon, bool AdvancedErrorView)> ErrorDescriptor = new EventedProperty<(string Error, IconTypeEnum Icon, bool AdvancedErrorView)>((string.Empty, IconTypeEnum.Warning, false));

    // Methods:
    public LoginScreenModel()
    {
        IsAnyProcessActive = new AnyTrueProps(IsRegionsLoadingActive, IsSigningActive);

        Subscribe();

        IsRegionsLoadingActive.OnChanged += _ => FireOnChanged();
        IsSigningActive.OnChanged += _ => FireOnChanged();

        CurrentRegionId.OnChanged += _ => FireOnChanged();
        Email.OnChanged += _ => FireOnChanged();
        Password.OnChanged += _ => FireOnChanged();
        ErrorDescriptor.OnChanged += _ => FireOnChanged();

        // Restores the email and region id that LoginHelper.LoginAsync saved on the last attempt;
        // this runs after the change listeners are attached, so it goes through FireOnChanged.
        Email.Value = LastLoginSaver.Instance.LastEmail.Value;
        CurrentRegionId.Value = LastLoginSaver.Instance.LastRegionId.Value;

        // Regaining connectivity maps _0_OK to an empty message, which clears the error; losing it
        // shows the server-down text, plus the proxy hint when a proxy is on.
        IsInternetConnected.OnChanged += value =>
        {
            string resultErrorString = LoginHelper.ProcessResult(value
                ? Result._0_OK
                : Result._7_ServerUnreachable);

            ErrorDescriptor.Value = (resultErrorString, IconTypeEnum.Error, false);
            OnChanged?.Invoke();
        };

        // Started without awaiting; exceptions are routed through HandleExceptions instead of
        // propagating to the constructor.
        RequestRegionsListAsync().HandleExceptions();
    }

    private void Subscribe()
    {
        PlatformHelperShared.OnPluginErrorHappened += PluginErrorHandler;
    }

    private void Unsubscribe()
    {
        PlatformHelperShared.OnPluginErrorHappened -= PluginErrorHandler;
    }

    public void ResetError() 
    {
        ErrorDescriptor.Value = (string.Empty, IconTypeEnum.Warning, false);
    }
    
    /// <summary>
    /// Clearing both events drops every subscriber; only the plugin error handler is detached from
    /// outside sources here.
    /// </summary>
    public void Dispose()
    {
        OnChanged = null;
        OnShow2FAScreen = null;
        Unsubscribe();
    }

    /// <summary>
    /// The error code is ignored; only the message is shown, with a warning icon.
    /// </summary>
    private void PluginErrorHandler(long errorCode, string message)
    {
        ErrorDescriptor.Value = (message, IconTypeEnum.Warning, false);
    }

    /// <summary>
    /// Regions is nulled before the request, so CurrentRegion resolves to null while loading. On
    /// failure it stays null and the error uses the advanced view with an error icon.
    /// </summary>
    public async Task RequestRegionsListAsync()
    {
        if (IsAnyProcessActive.Value)
        {
            return;
        }

        ResetError();
        
        Regions.Value = null;
        IsRegionsLoadingActive.Value = true;

        var (info, serverNodes) = await RequestRegionsAsync();

        IsRegionsLoadingActive.Value = false;

        if (info.IsOk)
        {
            Regions.Value = serverNodes;
        }
        else
        {
            string resultErrorString = LoginHelper.ProcessResult(info.res);
            ErrorDescriptor.Value = (resultErrorString, IconTypeEnum.Error, true);
        }

        FireOnChanged();
    }

    /// <summary>
    /// Static, so it can run without a model instance. With extra delays allowed, it first waits
    /// 200 ms. The handler passed to AppOp.Exec turns an exception into a ResultInfo paired with
    /// null nodes.
    /// </summary>
    public static async Task<(ResultInfo info, ServerNodes serverNodes)> RequestRegionsAsync()
    {
        if (PlatformHelperShared.AreExtraDelaysAllowed)
        {
            await Task.Delay(200); // an immitation of a request to loggin in
        }

        var (info, serverNodes) = await vim.AppOp.Exec
            .App("Request regions",
                Web.GetServersListAsync,
                ex => (RevisionControl.ProcessAsyncExceptionInfo(ex), null as ServerNodes));
        return (info, serverNodes);
    }

    /// <summary>
    /// Finds the node with the given id in all_nodes and falls back to the auto node when none
    /// matches; with no region list it returns null.
    /// </summary>
    private ServerNode FindRegion(string id)
    {
        return Regions.Value
            ?.all_nodes
            ?.Find(node => node.id == id)
            ?? Regions.Value?.auto;
    }

    public event Action OnChanged;

    private void FireOnChanged()
    {
        OnChanged?.Invoke();
    }

    /// <summary>
    /// A busy state yields _3_InternalError. Both inputs pass through ValidateFinalCredentialInput,
    /// and an empty result gives _11_UserNotFoundError before any network call.
    /// </summary>
    public async Task<Result> RequestLoginAsync()
    {
        if (IsAnyProcessActive.Value)
        {
            return Result._3_InternalError;
        }

        string username = TypeHelperShared.ValidateFinalCredentialInput(Email.Value);
        string password = TypeHelperShared.ValidateFinalCredentialInput(Password.Value);

        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            return Result._11_UserNotFoundError;
        }

        return await LoginAsync(username, password, CurrentRegion);
    }

    /// <summary>
    /// On any result other than _0_OK the mapped message is shown. For _46_mfa_incomplete, a
    /// two-factor model is created from the node, key and method of the login. If Create returns
    /// null, an unsupported-factor message replaces the error; otherwise OnShow2FAScreen is raised
    /// with the model.
    /// </summary>
    private async Task<Result> LoginAsync(string email, string password, ServerNode region)
    {
        IsSigningActive.Value = true;
        ResetError();

        var (result, node, key, method) = await LoginHelper.LoginAsync(email, password, region);

        // This optional delay runs while IsSigningActive is still true, so the busy state lasts at
        // least 200 ms longer after the request.
        if (PlatformHelperShared.AreExtraDelaysAllowed)
        {
            await Task.Delay(200); // an immitation of a request to loggin in
        }

        IsSigningActive.Value = false;

        if (result != Result._0_OK)
        {
            string error = LoginHelper.ProcessResult(result);
            ErrorDescriptor.Value = (error, IconTypeEnum.Warning, false);

            if (result == Result._46_mfa_incomplete)
            {
                tfa.TwoFactorAuthenticationModel tfaModel =
                    tfa.TwoFactorAuthenticationModel.Create(method, key, email, password.ToCharArray(), node, true);
                if (tfaModel == null)
                {
                    string arg = UserText.GetLocalizedString("Your account's second factor of authenticaton is not supported by this Evvirel version. Please update Evvirel or disable two-factor authentication for your account on Evvirel website.");
                    ErrorDescriptor.Value = (arg, IconTypeEnum.Warning, false);
                }
                else
                {
                    OnShow2FAScreen?.Invoke(tfaModel);
                }
            }
        }

        return result;
    }

    public event Action<tfa.TwoFactorAuthenticationModel> OnShow2FAScreen;

    public void ShowForgotPasswordWebPage()
    {
        UnityHelpersShared.OpenURL("https://ws.vendor.example/user/forgot");
    }

    public void ShowContactUsWebPage()
    {
        UnityHelpersShared.OpenURL("https://vendor.example/demo-request");
    }
}
