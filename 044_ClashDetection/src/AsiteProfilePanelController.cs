/*
 * Drives the profile panel for the `Asite` integration. Repaint fills the account, region, title
 * and description labels from `Asite.Instance`, and the login and logout events both call Fetch,
 * so the panel follows the session. Login goes through the region selection screen. Logout first
 * asks the user to confirm, then marks the panel as logging out while the request runs and clears
 * that mark when the result arrives.
 */
using amazon.lib;
using amazon.lib.CDE;
using aux;
using integration.asite;
using iGUI;
using login;
using System;
using ui.common;
using UnityEngine;

public sealed class AsiteProfilePanelController : SingleLoginIntegrationPanelController
{
    [Header("Region info")]
    [SerializeField]
    private Area regionInfoGroup;
    [SerializeField]
    private Element regionElement;

    private ISelectAsiteRegionScreen selectRegionScreen => AsiteHelper.selectRegionScreen;

    public override void Repaint()
    {
        // The region block stays visible in LoggedOutInProgress, so the region does not disappear
        // while a logout request is still pending.
        this.regionInfoGroup.enabled = this.VisualState is VisualStateEnum.LoggedIn or VisualStateEnum.LoggedOutInProgress;
        // The account and region labels are blanked whenever no session exists, so stale values
        // from an earlier session are never shown.
        this.emailElement.Title = Asite.Instance.IsLoggedIn ? Asite.Instance.UserLogin : string.Empty;
        this.regionElement.Title = Asite.Instance.IsLoggedIn ? Asite.Instance.RegionUIName : string.Empty;
        this.titleElement.Title = UserText.AsiteTitle;
        this.descriptionElement.Title = UserText.AsiteDescription;

        base.Repaint();
    }

    protected override bool IsLoggedInModel => Asite.Instance.IsLoggedIn;

    protected override void Subscribe()
    {
        Asite.Instance.OnLoggedIn += this.Fetch;
        Asite.Instance.OnLoggedOut += this.Fetch;
    }

    protected override void Unsubscribe()
    {
        Asite.Instance.OnLoggedIn -= this.Fetch;
        Asite.Instance.OnLoggedOut -= this.Fetch;
    }

    protected override void LoginHandler()
    {
        this.selectRegionScreen.TryLogIn();
    }

    protected override void LogoutHandler()
    {
        // With no session there is nothing to log out of, so the panel only resyncs its state and
        // shows no dialog.
        if (this.IsLoggedInModel == false)
        {
            this.Fetch();
            return;
        }

        // Runs when the logout request completes. A failure is only logged, and the in-progress
        // flag is cleared in both cases, so the panel never stays stuck in the logging-out state.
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
            // Declining the confirmation leaves the session and the visual state exactly as they
            // were.
            if (approved == false)
            {
                return;
            }

            // The flag is raised before the request is sent, so the pending state shows even if
            // the answer arrives much later.
            this.SetLogoutInProgress(true);
            Asite.Instance.RequestLoggedOut(answer);
        };

        var message = UserText.AsiteConfirmLogout;
        SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(message, handler);
    }
}
