/*
 * Shows the Procore account in the integrations profile panel. The panel shows the user's email
 * only while signed in, starts sign-in through IntegrationLoginWindow, and signs out after a
 * confirmation. It refetches whenever Procore raises its logged-in or logged-out events.
 */
using amazon.lib;
using System;
using static aux.NetworkHelper;
using static aux.Trace;
using aux;

public sealed class ProcoreProfilePanelController : SingleLoginIntegrationPanelController
{
    public override void Repaint()
    {
        emailElement.Title = IsLoggedInModel ? Procore.UserLogin : string.Empty;

        titleElement.Title = UserText.ProcoreTitle;
        descriptionElement.Title = UserText.ProcoreDescription;

        base.Repaint();
    }

    protected override bool IsLoggedInModel => Procore.IsLoggedIn;

    protected override void Subscribe()
    {
        Procore.OnLoggedIn += Fetch;
        Procore.OnLoggedOut += Fetch;
    }

    protected override void Unsubscribe()
    {
        Procore.OnLoggedIn -= Fetch;
        Procore.OnLoggedOut -= Fetch;
    }

    protected override void LoginHandler()
    {
        // The login result is ignored; the panel refetches either way.
        IntegrationLoginWindow.Instance.LoginToProcore((result) => Fetch());
    }

    /// <summary>
    /// If already signed out, the panel only refreshes. Otherwise the user confirms, the panel
    /// shows a progress state and requests the logout. A failure is traced as an error, and the
    /// progress state is cleared in both cases.
    /// </summary>
    protected override void LogoutHandler()
    {
        if (!IsLoggedInModel)
        {
            Fetch();
            return;
        }

        Action<ResultInfo> answer = info =>
        {
            if (!info.IsSucceeded)
                Error(info.res.ToMessage());

            SetLogoutInProgress(false);
        };

        Action<bool> callback = approved =>
        {
            if (!approved)
                return; // Logging out was cancelled by user
            SetLogoutInProgress(true);
            Procore.RequestLoggedOut(answer);
        };

        SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation("Integrations.Procore.SignOutConfirmation".LocalizeString(), callback);
    }
}
