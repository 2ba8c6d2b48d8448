/*
 * Runs the profile panel for the static `Box` API in the same way as the other integration panels.
 * Labels come from Box.UserLogin, and the login and logout events call Fetch. Login opens the
 * shared IntegrationLoginWindow, and logout is confirmed by the user before the request is sent.
 */
using amazon.lib;
using aux;
using login;
using System;
using UnityEngine;

public sealed class BoxProfilePanelController : SingleLoginIntegrationPanelController
{
    public override void Repaint()
    {
        this.emailElement.Title = this.IsLoggedInModel ? Box.UserLogin : string.Empty;
        this.titleElement.Title = UserText.BoxTitle;
        this.descriptionElement.Title = UserText.BoxDescription;

        base.Repaint();
    }

    protected override bool IsLoggedInModel => Box.IsLoggedIn;

    protected override void Subscribe()
    {
        Box.OnLoggedIn += this.Fetch;
        Box.OnLoggedOut += this.Fetch;
    }

    protected override void Unsubscribe()
    {
        Box.OnLoggedIn -= this.Fetch;
        Box.OnLoggedOut -= this.Fetch;
    }

    protected override void LoginHandler()
    {
        // Fetch runs on completion whatever the result is, so a cancelled or failed login still
        // resyncs the panel.
        IntegrationLoginWindow.Instance.LoginToBox((result) => this.Fetch());
    }

    protected override void LogoutHandler()
    {
        // With no session the panel only resyncs; no confirmation dialog appears.
        if (this.IsLoggedInModel == false)
        {
            this.Fetch();
            return;
        }

        // A failure is only logged, and the in-progress flag is reset either way so the panel's
        // controls leave the pending state.
        Action<ResultInfo> answer = (ResultInfo info) =>
        {
            if (info.IsSucceeded == false)
            {
                Trace.Error(info.res.ToMessage());
            }

            this.SetLogoutInProgress(false);
        };

        Action<bool> handler = (approved) =>
        {
            // A declined confirmation changes nothing.
            if (approved == false)
            {
                return;
            }

            this.SetLogoutInProgress(true);
            Box.RequestLoggedOut(answer);
        };

        var message = UserText.GetLocalizedString("Are you sure you want to log out from Box?");
        SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(message, handler);
    }
}
