/*
 * Lets the user change which modules are enabled for a project that is already connected. Activate
 * fills both combo boxes with one fixed entry each and locks them. It also stores the current
 * module flags in wasIssuesEnabled and wasCDEEnabled and keeps Apply hidden until the checkboxes
 * differ from them. Apply asks for confirmation only when a module is being turned off, then sends
 * one change request. That request's result is kept in lastTryResult, so Retry can sign in again
 * after an authorization failure. The screen is asked to close on success, or whenever the
 * integration-active property changes.
 */
using System;
using System.Collections.Generic;
using Localization;

using amazon.lib;
using static amazon.lib.Procore;

using aux;

using integration.procore.subviews;

using services;

using ui5;

using UnityEngine.UI;

namespace integration.procore
{
    public class EditMode : IProcoreIntegrationScreenMode
    {
        #region Events

        public event Action OnHideNeeded;

        #endregion

        #region Fields

        private readonly OrganizationsBlock   organization;
        private readonly ProjectsBlock        project;
        private readonly ModesBlock           modes;
        private readonly ConnectBlock         connect;
        private readonly SuccessBlock         success;

        /// <summary>
        /// Module states captured at activation. Apply visibility and the disable warnings both
        /// compare the checkboxes against these values.
        /// </summary>
        private bool wasIssuesEnabled;
        private bool wasCDEEnabled;

        /// <summary>
        /// Result of the last change request, read only by Retry to decide whether to log in first.
        /// Before any request completes, it holds the enum's default value.
        /// </summary>
        private Result lastTryResult;

        #endregion

        #region Constructors

        public EditMode
        (
            OrganizationsBlock organization,
            ProjectsBlock project,
            ModesBlock modes,
            ConnectBlock connect,
            SuccessBlock success
        )
        {
            this.organization = organization;
            this.project      = project;
            this.modes        = modes;
            this.connect      = connect;
            this.success      = success;
        }

        #endregion

        public string GetTitleFormat()
        {
            return UserText.EditProjectProcoreModules;
        }

        public void Activate()
        {
            connect.connectBtn.onClick.AddListener( HandleActionBtnClick );
            // Unlike the connect mode, Retry has its own handler, which skips the confirmation
            // step.
            connect.retryBtn  .onClick.AddListener( HandleRetryBtnClick );
            success.continueBtn.onClick.AddListener( DispatchHideNeeded );

            modes.coordinationIssueCheck.clickCallback += HandleCoordinationIssueCheckClick;
            modes.documentsCheck.clickCallback         += HandleDocumentsCheckClick;

            // Any change of this flag closes the screen, because the screen chooses between this
            // mode and ConnectMode based on that flag.
            RuntimeProperties.Instance.IsProcoreIntegrationActive.OnChanged += HandleIntegrationActiveChanged;
            LocalizationImpl.Instance.OnLanguageWasChanged                  += RefreshLocale;

            RefreshLocale();

            // Each combo box shows the title of the connected organization or project as its
            // single, locked entry.
            organization.comboBox.Refresh( new List<OrganizationWrapper>
            {
                new OrganizationWrapper( ProcoreHelper.ProcoreOrganizationTitle )
            } );

            project.comboBox.Refresh( new List<ProjectWrapper>
            {
                new ProjectWrapper( ProcoreHelper.ProcoreProjectTitle )
            } );

            organization.comboBox.Interactable = false;
            project.comboBox.Interactable      = false;

            wasIssuesEnabled = ProcoreHelper.IsRFIIntegrationActive;
            wasCDEEnabled    = ProcoreHelper.IsCDEIntegrationActive;

            modes.coordinationIssueCheck.SetState( wasIssuesEnabled );
            modes.documentsCheck.SetState( wasCDEEnabled );

            organization.SetIdle();
            project.SetIdle();
            modes.SetIdle();
            // Apply starts hidden because the checkboxes still match the stored flags.
            connect.SetHidden();
            success.SetHidden();
        }

        public void Deactivate()
        {
            connect.connectBtn.onClick.RemoveListener( HandleActionBtnClick );
            connect.retryBtn  .onClick.RemoveListener( HandleRetryBtnClick );
            success.continueBtn.onClick.RemoveListener( DispatchHideNeeded );

            modes.coordinationIssueCheck.clickCallback -= HandleCoordinationIssueCheckClick;
            modes.documentsCheck.clickCallback         -= HandleDocumentsCheckClick;

            RuntimeProperties.Instance.IsProcoreIntegrationActive.OnChanged -= HandleIntegrationActiveChanged;
            LocalizationImpl.Instance.OnLanguageWasChanged                  -= RefreshLocale;

            OnHideNeeded = null;
        }

        public void ImitateActionBtnClick()
        {
            HandleActionBtnClick();
        }

        #region Internal

        private void RefreshLocale()
        {
            connect.connectBtnText.text = UserText.Apply;
        }

        /// <summary>
        /// A warning is built only for a module going from on to off; enabling a module needs no
        /// confirmation. For example, with both stored as on, unchecking documents gives the CDE
        /// warning, and unchecking both gives the full-disable warning. Turning on a module that
        /// was off sends the request straight away.
        /// </summary>
        private void HandleActionBtnClick()
        {
            bool disableRFIIntegration = wasIssuesEnabled && !modes.coordinationIssueCheck.IsOn;
            bool disableCDEIntegration = wasCDEEnabled    && !modes.documentsCheck.IsOn;
            string warning             = null;

            if ( disableRFIIntegration && disableCDEIntegration )
                warning = UserText.DisableProcoreIntegrationFullyWarning;
            else if ( disableRFIIntegration )
                warning = UserText.DisableProcoreRFICheckWarning;
            else if ( disableCDEIntegration )
                warning = UserText.DisableProcoreCDECheckWarning;

            if ( string.IsNullOrEmpty( warning ) )
                HandleConfirmDone( true );
            else
            {
                // The dialog's answer goes to HandleConfirmDone, which does nothing when the
                // answer is false.
                SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation( warning,
                                                                             UserText.OK,
                                                                             UserText.Cancel,
                                                                             HandleConfirmDone );
            }
        }

        private void HandleRetryBtnClick()
        {
            // After an authorization failure, Retry signs in again first. A cancelled login
            // restores the error state without sending anything.
            if ( lastTryResult == Result.AuthorizationFailed )
            {
                modes.SetPassive();
                connect.SetLoading();

                IntegrationLoginWindow.Instance.LoginToProcore( isLoggedIn =>
                {
                    if ( isLoggedIn == false )
                    {
                        modes.SetIdle();
                        connect.SetError();
                        return;
                    }

                    HandleConfirmDone( isLoggedIn );
                }, true );

                return;
            }

            HandleConfirmDone( true );
        }

        private void HandleConfirmDone( bool isConfirmed )
        {
            if ( isConfirmed == false ) //canceled.
                return;

            modes.SetPassive();
            connect.SetLoading();

            // Sends the desired state of both checkboxes, not just the one that changed.
            ProcoreHelper.RequestChangeIntegrations( modes.coordinationIssueCheck.IsOn,
                                                     modes.documentsCheck.IsOn,
                                                     HandleEditRequestDone );
        }

        /// <summary>
        /// The result is stored before branching, so a later Retry knows whether this was an
        /// authorization failure. On success, the screen is asked to close at once; unlike the
        /// connect mode, there is no success step.
        /// </summary>
        private void HandleEditRequestDone( ResultInfo info )
        {
            lastTryResult = info.res;

            if ( info.IsOk == false )
            {
                modes.SetIdle();
                connect.SetError();
                connect.errorLabel.text = UserText.FailedToEditProcoreModules;
            }
            else
            {
                project.SetHidden();
                organization.SetHidden();
                modes.SetHidden();
                connect.SetHidden();

                DispatchHideNeeded();
            }
        }

        #endregion

        #region Modes items

        private void HandleCoordinationIssueCheckClick()
        {
            modes.coordinationIssueCheck.SetState( !modes.coordinationIssueCheck.IsOn );
            RefreshApplyVisibility();
        }

        private void HandleDocumentsCheckClick()
        {
            modes.documentsCheck.SetState( !modes.documentsCheck.IsOn );
            RefreshApplyVisibility();
        }

        #endregion

        #region Connect

        /// <summary>
        /// Apply shows only while at least one checkbox differs from its stored flag. Toggling the
        /// same box twice hides it again.
        /// </summary>
        private void RefreshApplyVisibility()
        {
            if ( wasCDEEnabled != modes.documentsCheck.IsOn || wasIssuesEnabled != modes.coordinationIssueCheck.IsOn )
                connect.SetIdle();
            else
                connect.SetHidden();
        }

        #endregion

        #region Handlers

        /// <summary>
        /// The new value is ignored; any change closes the screen.
        /// </summary>
        private void HandleIntegrationActiveChanged( bool value )
        {
            DispatchHideNeeded();
        }

        private void DispatchHideNeeded()
        {
            OnHideNeeded?.Invoke();
        }

        #endregion
    }
}
