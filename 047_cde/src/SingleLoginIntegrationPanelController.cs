// Written from its callers (the Box, Procore, Asite and Forge profile panels): the profile panel of
// an integration with one login. Fetch works out the visual state from the model and the logout in
// progress; Repaint shows the login or the logout action and the e-mail for that state.
using ui.common;
using UnityEngine;

public abstract class SingleLoginIntegrationPanelController : BaseIntegrationProfilePanelController
{
    public enum VisualStateEnum
    {
        LoggedOut,
        LoggedIn,
        LoggedOutInProgress,
    }

    [Header("Action group")]
    [SerializeField] protected Element loginElement;
    [SerializeField] protected Element logoutElement;

    [Header("User info")]
    [SerializeField] protected Element emailElement;

    [Header("Info group")]
    [SerializeField] protected Element titleElement;
    [SerializeField] protected Element descriptionElement;

    private bool logoutInProgress;

    public VisualStateEnum VisualState { get; private set; } = VisualStateEnum.LoggedOut;

    public override bool IsLoggedInVisualState => VisualState != VisualStateEnum.LoggedOut;

    protected abstract bool IsLoggedInModel { get; }

    protected abstract void LoginHandler();

    protected abstract void LogoutHandler();

    protected override void Init()
    {
        if (loginElement != null)
            loginElement.clickCallback += LoginHandler;
        if (logoutElement != null)
            logoutElement.clickCallback += LogoutHandler;
        Fetch();
    }

    /// <summary>
    /// A logout in progress wins over the model; OnChanged fires only when the state changes.
    /// </summary>
    public override void Fetch()
    {
        var state = logoutInProgress ? VisualStateEnum.LoggedOutInProgress
            : IsLoggedInModel ? VisualStateEnum.LoggedIn : VisualStateEnum.LoggedOut;
        if (state == VisualState)
            return;
        VisualState = state;
        FireOnChanged();
    }

    public override void Repaint()
    {
        if (loginElement != null)
            loginElement.enabled = VisualState == VisualStateEnum.LoggedOut;
        if (logoutElement != null)
            logoutElement.enabled = VisualState == VisualStateEnum.LoggedIn;
        if (emailElement != null)
            emailElement.enabled = VisualState != VisualStateEnum.LoggedOut;
    }

    protected void SetLogoutInProgress(bool inProgress)
    {
        logoutInProgress = inProgress;
        Fetch();
    }
}
