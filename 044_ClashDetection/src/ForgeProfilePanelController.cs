/*
 * Runs the profile panel for the `Forge` integration using the shared single-login pattern.
 * Repaint fills the account, title and description labels, and the login and logout events call
 * Fetch. Login opens the shared login window, and logout is sent only after the user confirms it.
 */
using amazon.lib;
using aux;
using iGUI;
using login;
using System;
using UnityEngine;

 /// <summary>
 /// Unity adds an iGUIElement when this component is attached in the editor and blocks removing it
 /// while this component remains.
 /// </summary>
 [RequireComponent(typeof(iGUIElement))]
public sealed class ForgeProfilePanelController : SingleLoginIntegrationPanelController
{
    public override void Repaint()
    {
        base.Repaint();
        this.emailElement.Title = this.IsLoggedInModel ? Forge.UserLogin : string.Empty;
        this.titleElement.Title = UserText.ForgeTitle;
        this.descriptionElement.Title = UserText.ForgeDescription;
    }

    protected override bool IsLoggedInModel => Forge.IsLoggedIn;

    protected override void Subscribe()
    {
        Forge.OnLoggedIn += this.Fetch;
        Forge.OnLoggedOut += this.Fetch;
    }

    protected override void Unsubscribe()
    {
        Forge.OnLoggedIn -= this.Fetch;
        Forge.OnLoggedOut -= this.Fetch;
    }

    protected override void LoginHandler()
    {
        // The result is ignored; Fetch alone brings the panel in line with whatever state the
        // login left.
        IntegrationLoginWindow.Instance.LoginToForge((result) => this.Fetch());
    }

    protected override void LogoutHandler()
    {
        // With no session the panel only resyncs; no confirmation dialog appears.
        if (this.IsLoggedInModel == false)
        {
            this.Fetch();
            return;
        }

        // A failure is only logged, and the in-progress flag is cleared on success and on failure
        // alike.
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
            // A declined confirmation leaves the session and the panel untouched.
            if (approved == false)
            {
                return;
            }

            this.SetLogoutInProgress(true);
            Forge.RequestLoggedOut(answer);
        };

        var message = UserText.GetLocalizedString("Are you sure you want to log out from Autodesk BIM 360?");
        SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(message, handler);
    }
}
