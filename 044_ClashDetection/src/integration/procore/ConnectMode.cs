/*
 * Runs the flow that connects the loaded project to the remote service. It starts with a login
 * attempt, then loads organizations, then loads the projects of the chosen organization, then lets
 * the user pick modules and sends one attach request. The five UI blocks passed in are shared with
 * the other screen modes, so Activate resets their visibility. Deactivate removes every listener
 * that Activate or the load steps added. Only one load is tracked at a time, in
 * currentRequestHandler, so a newer load or Deactivate can cancel it. OnHideNeeded is raised when
 * the first login fails or when Continue is pressed after success.
 */
using System;
using System.Collections.Generic;
using Localization;

using amazon.lib;
using static amazon.lib.Procore;

using aux;

using integration.procore.subviews;

using loader;

using services;

using UnityEngine.UI;
using ralveto;
using Project = amazon.lib.Procore.Project;

namespace integration.procore
{
    public class ConnectMode : IProcoreIntegrationScreenMode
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
        /// Holds the organization or project load in flight, or null. It is set when a load starts
        /// and cleared in that load's completion handler, so LoadOrganizations, LoadProjects and
        /// Deactivate can cancel it. The attach request is never stored here.
        /// </summary>
        private ICancelable currentRequestHandler;

        #endregion

        #region Constructors

        public ConnectMode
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
            return UserText.ConnectProjectToProcore;
        }

        public void Activate()
        {
            // Connect and Retry run the same handler, so a retry simply resends the attach request
            // with the current selections and checkboxes.
            connect.connectBtn.onClick.AddListener( HandleActionBtnClick );
            connect.retryBtn  .onClick.AddListener( HandleActionBtnClick );
            success.continueBtn.onClick.AddListener( DispatchHideNeeded );

            modes.coordinationIssueCheck.clickCallback += HandleCoordinationIssueCheckClick;
            modes.documentsCheck.clickCallback         += HandleDocumentsCheckClick;

            // Both modules start checked, so Connect becomes usable as soon as a project is
            // chosen.
            modes.coordinationIssueCheck.SetState( true );
            modes.documentsCheck.SetState( true );

            // EditMode shares these combo boxes and locks them, so they are unlocked again here.
            organization.comboBox.Interactable = true;
            project.comboBox.Interactable      = true;

            // Only the organization block is left visible. Each later block is revealed as the
            // step before it completes.
            project.SetHidden();
            modes.SetHidden();
            connect.SetHidden();
            success.SetHidden();

            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;

            RefreshLocale();

            // The login result decides the next step: organizations load on success, and the
            // screen is asked to close otherwise.
            IntegrationLoginWindow.Instance.LoginToProcore( HandleLoginAttemptDone, false );
        }

        public void Deactivate()
        {
            connect.connectBtn.onClick.RemoveListener( HandleActionBtnClick );
            connect.retryBtn .onClick.RemoveListener( HandleActionBtnClick );
            success.continueBtn.onClick.RemoveListener( DispatchHideNeeded );

            modes.coordinationIssueCheck.clickCallback -= HandleCoordinationIssueCheckClick;
            modes.documentsCheck.clickCallback         -= HandleDocumentsCheckClick;

            organization.comboBox.OnUserSelectedItem -= HandleOrganizationSelected;
            project.comboBox.OnUserSelectedItem      -= HandleProjectSelected;

            LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshLocale;
            // Clearing the event drops the screen's subscription, so a late callback reaching this
            // deactivated instance cannot close the screen.
            OnHideNeeded                                   =  null;

            if ( currentRequestHandler != null )
            {
                currentRequestHandler.Cancel();
                currentRequestHandler = null;
            }
        }

        /// <summary>
        /// Lets the screen trigger Connect from code. It reads the combo selections and checkboxes
        /// exactly as a click would.
        /// </summary>
        public void ImitateActionBtnClick()
        {
            HandleActionBtnClick();
        }

        #region Internal

        private void RefreshLocale()
        {
            connect.connectBtnText.text = UserText.ConnectToProcore;
        }

        /// <summary>
        /// Expects both combo boxes to have a selected item. The request goes out only when at
        /// least one module is checked.
        /// </summary>
        private void HandleActionBtnClick()
        {
            modes.SetPassive();
            connect.SetLoading();

            Company organization = this.organization.comboBox.SelectedItem.organization;
            Project project      = this.project.comboBox.SelectedItem.project;
            // The coordination-issue checkbox sets the RFI flag of the request, and the documents
            // checkbox sets the CDE flag.
            bool    isRFIEnabled = modes.coordinationIssueCheck.IsOn;
            bool    isCDEEnabled = modes.documentsCheck.IsOn;

            if ( isRFIEnabled || isCDEEnabled )
            {
                ProcoreHelper.RequestAttachProject( organization,
                                                    project,
                                                    isRFIEnabled,
                                                    isCDEEnabled,
                                                    HandleAttachRequestDone );
            }
        }

        private void HandleLoginAttemptDone( bool isLoggedIn )
        {
            if ( isLoggedIn )
                LoadOrganizations();
            else
                DispatchHideNeeded();
        }

        #endregion

        #region Organizations

        private void LoadOrganizations()
        {
            if ( currentRequestHandler != null )
            {
                currentRequestHandler.Cancel();
                currentRequestHandler = null;
            }

            // The handler is unsubscribed before reloading, so it is added exactly once when
            // results arrive. Without this, each reload after a re-login would add another
            // subscription, and one selection would start several project loads.
            organization.comboBox.OnUserSelectedItem -= HandleOrganizationSelected;

            // The wrapper gives the loader a Cancel entry point, and the wrapper is what
            // currentRequestHandler stores.
            CancelableLoaderWrapper<LoadResult<List<Company>>> oh
                = new CancelableLoaderWrapper<LoadResult<List<Company>>>(new ProcoreOrganizationsLoader());

            currentRequestHandler = oh;

            organization.SetLoading();
            oh.Load( HandleOrganizationsLoadDone );
        }

        /// <summary>
        /// Has three outcomes: a failed request, an empty or null list, or a filled combo box. The
        /// handle is cleared first, because the load is finished whatever the outcome.
        /// </summary>
        private void HandleOrganizationsLoadDone( LoadResult<List<Company>> loadResult )
        {
            currentRequestHandler = null;

            if ( loadResult.Result.IsOk == false )
            {
                organization.errorLabel.text = UserText.FailedProcoreOrganizationLoading;
                organization.SetError();

                // Only an authorization failure starts a new login. If that login succeeds,
                // organizations load again; if it is declined, the error state stays on screen.
                if ( loadResult.Result.res == Result.AuthorizationFailed )
                {
                    IntegrationLoginWindow.Instance.LoginToProcore( isLoggedIn =>
                    {
                        if ( isLoggedIn )
                            LoadOrganizations();
                    }, true );
                }
            }
            else if ( loadResult.Data == null || loadResult.Data.Count == 0 )
            {
                // The warning for an empty list includes the signed-in account's email, formatted
                // into the localized text.
                organization.errorLabel.text =
                    string.Format( UserText.NoProcoreOrganizationsWarning, AccountController.UserEmail );

                organization.SetError();
            }
            else
            {
                List<OrganizationWrapper> list
                    = loadResult.Data.ConvertAll( x => new OrganizationWrapper( x ) );

                organization.comboBox.Refresh( list );
                organization.SetIdle();

                // With exactly one organization, projects load at once. The handler is subscribed
                // in that case too, so reselecting it after a deselect loads the projects again.
                organization.comboBox.OnUserSelectedItem += HandleOrganizationSelected;
                if ( list.Count == 1 )
                    HandleOrganizationSelected();
            }
        }

        private void HandleOrganizationSelected()
        {
            LoadProjects();
        }

        #endregion

        #region Projects

        /// <summary>
        /// Hides the modes and connect blocks, which belonged to the previous project list. It then
        /// loads the projects of the organization currently selected in the combo box.
        /// </summary>
        private void LoadProjects()
        {
            if ( currentRequestHandler != null )
            {
                currentRequestHandler.Cancel();
                currentRequestHandler = null;
            }

            modes.SetHidden();
            connect.SetHidden();

            // Unsubscribed here for the same reason as the organization handler: the completion
            // handler may add it again.
            project.comboBox.OnUserSelectedItem -= HandleProjectSelected;

            Company selectedOrganization = organization.comboBox.SelectedItem.organization;

            CancelableLoaderWrapper<LoadResult<List<Project>>> loader
                = new CancelableLoaderWrapper<LoadResult<List<Project>>>( new ProcoreProjectsLoader(
                                                                              selectedOrganization ) );

            currentRequestHandler = loader;

            project.SetLoading();
            loader.Load( HandleProjectsLoadDone );
        }

        /// <summary>
        /// On failure or an empty result, the organization is deselected, so the user has to pick
        /// it again. The handle is cleared only at the end of each branch.
        /// </summary>
        private void HandleProjectsLoadDone( LoadResult<List<Project>> loadResult )
        {
            if ( loadResult.Result.IsOk == false )
            {
                project.errorLabel.text = UserText.FailedProcoreProjectLoading;
                project.SetError();
                organization.comboBox.DeselectItem();

                currentRequestHandler = null;
                return;
            }

            List<Project> data = loadResult.Data;
            List<ProjectWrapper> items;

            if ( data.Count == 0 )
            {
                project.errorLabel.text = UserText.NoProcoreProjectWarning;
                project.SetError();
                // The empty list is still passed to Refresh below, so the combo box drops projects
                // left over from an earlier organization.
                items = new List<ProjectWrapper>();

                organization.comboBox.DeselectItem();
            }
            else
            {
                items = data.ConvertAll( x => new ProjectWrapper( x ) );

                // A single project counts as chosen at once, and the selection handler is not
                // subscribed. With two or more projects, the modes block and Connect appear only
                // after the user picks one.
                if ( items.Count == 1 )
                    HandleProjectSelected();
                else
                    project.comboBox.OnUserSelectedItem += HandleProjectSelected;
            }

            project.comboBox.Refresh( items );
            project.SetIdle();

            currentRequestHandler = null;
        }

        /// <summary>
        /// Reveals the module checkboxes and Connect regardless of the checkbox states. With the
        /// defaults from Activate, both modules are on.
        /// </summary>
        private void HandleProjectSelected()
        {
            modes.SetIdle();
            connect.SetIdle();
        }

        #endregion

        #region MODES

        /// <summary>
        /// On failure, the checkboxes are unlocked again, undoing SetPassive, and the connect block
        /// shows its error text. On success, every input block is hidden and only the success block
        /// with Continue remains.
        /// </summary>
        private void HandleAttachRequestDone( ResultInfo info )
        {
            if ( info.IsOk == false )
            {
                modes.SetIdle();
                connect.SetError();
                connect.errorLabel.text = GetAttachErrorText( info );
            }
            else
            {
                project.SetHidden();
                organization.SetHidden();
                modes.SetHidden();
                connect.SetHidden();
                success.SetIdle();
            }
        }

        #endregion

        #region Modes Items

        /// <summary>
        /// An insufficient-access result gets a fixed admin-rights message. Any other result is
        /// turned into a reason by SkipContextBase.GetReason, using the readable provider name from
        /// the CDE object.
        /// </summary>
        private string GetAttachErrorText( ResultInfo info )
        {
            string format = UserText.FailedToConnectProcoreProjectFormat;

            if ( info.res == Result.InsufficientAccessLevel )
                return string.Format( format, UserText.YouMustHaveAdminRightsOnTargetProcoreProject );

            return string.Format( format, SkipContextBase.GetReason( info, ProcoreHelper.GetCde().nn.ProviderReadable() ) );
        }

        /// <summary>
        /// The click callback flips the checkbox state itself, then re-evaluates whether Connect
        /// should show.
        /// </summary>
        private void HandleCoordinationIssueCheckClick()
        {
            modes.coordinationIssueCheck.SetState( !modes.coordinationIssueCheck.IsOn );
            RefreshConnectVisibility();
        }

        private void HandleDocumentsCheckClick()
        {
            modes.documentsCheck.SetState( !modes.documentsCheck.IsOn );
            RefreshConnectVisibility();
        }

        #endregion

        #region Connect

        /// <summary>
        /// Connect shows while at least one module is checked. For example, RFI on and CDE off
        /// keeps it visible, while both off hides it.
        /// </summary>
        private void RefreshConnectVisibility()
        {
            if ( modes.coordinationIssueCheck.IsOn || modes.documentsCheck.IsOn )
                connect.SetIdle();
            else
                connect.SetHidden();
        }

        private void DispatchHideNeeded()
        {
            OnHideNeeded?.Invoke();
        }

        #endregion
    }
}
