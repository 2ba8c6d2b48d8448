/*
 * Walks the user through linking the loaded project to a Forge project: login, then hub list,
 * project list, connect, and success. Each stage is a subview block that switches between hidden,
 * loading, idle and error. Each network load ends in a callback that picks the next stage.
 * currentRequestHandler tracks one pending load, and that load is cancelled before a new one
 * starts and on Exit. The connect and retry buttons both run whatever _currentSubmitAction holds,
 * so the last stage reached decides whether a click reloads hubs or attaches the project.
 */
using System.Collections.Generic;
using static amazon.lib.Forge;
using application.logic;
using aux;
using input2;
using Localization;
using loader;
using integration.forge.subviews;
using services;
using UnityEngine;
using UnityEngine.UI;
using ui5;
using amazon.lib;
using ralveto;
using Project = amazon.lib.Forge.Project;

namespace integration.forge
{
    public class ForgeIntegrationScreen : Screen5, IToggleConsumer
    {
        [Header("Core")]
        [SerializeField] private Canvas canvas;

        [Header("Header Bar")]
        [SerializeField] private ZText contentTitleLabel;
        [SerializeField] private Button cancelBtn;

        [Header("Components")]
        [SerializeField] private ForgeIntegrationScreenSubviews.HubBlock hub;
        [SerializeField] private ForgeIntegrationScreenSubviews.ProjectsBlock project;
        [SerializeField] private ForgeIntegrationScreenSubviews.ConnectBlock connect;
        [SerializeField] private ForgeIntegrationScreenSubviews.SuccessBlock success;

        public event System.Action OnClosedByInternalUserActions;

        private System.Action _currentSubmitAction;
        private ICancelable currentRequestHandler;
        private List<TriggerData> triggers;

        protected override void Awake()
        {
            base.Awake();
            forceHideOnStart = false;
        }

        protected override void Start()
        {
            base.Start();

            hub.comboBox.SetDefaultButtonText(UserText.SelectForgeHub, true);
            project.comboBox.SetDefaultButtonText(UserText.SelectForgeProject, true);

            LoadedProject.OnProjectWasChanged += HandleProjectChanged;
            LoadedProject.OnProjectPropertiesWereChanged += HandleProjectChanged;
            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshTitleLabel;

            RefreshTitleLabel();

            LSingleton<Input2>.Instance.RegisterMainLogic(this);

            // Escape is bound to the cancel button, so the key closes the screen through the same
            // CloseByInternalUserActions listener that ActivateMode adds.
            triggers = new List<TriggerData>()
            {
                UIHelperShared.Generate(cancelBtn, new HotKeyConfig(KeyCode.Escape))
            };
        }

        // public
        public void Show()
        {
            Enter();
        }

        public void Enter()
        {
            // IsMinimized is cleared before CurrentState is set. A handler that compares the two,
            // such as ForgeIntegrationScreenLogic.ProcessStateChanging, then already sees the view
            // as visible and does not call Enter a second time.
            IsMinimized = false;

            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.FORGE_INTEGRATION_SCREEN;
            ActivateMode();
        }

        public void Exit()
        {
            IsMinimized = true;
            DeactivateMode();
        }

        // internals
        private void ActivateMode()
        {
            // Each listener added here is removed in DeactivateMode with the same method
            // reference. Enter and Exit must therefore come in pairs, or a click runs its handler
            // more than once.
            connect.connectBtn.onClick.AddListener(HandleActionBtnClick);
            connect.retryBtn.onClick.AddListener(HandleActionBtnClick);
            success.continueBtn.onClick.AddListener(CloseByInternalUserActions);

            cancelBtn.onClick.AddListener(CloseByInternalUserActions);

            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;
            RefreshLocale();

            // Every block stays hidden until login finishes. A refused login closes the screen,
            // and a successful one starts the hub load.
            HideAll();
            IntegrationLoginWindow.Instance.LoginToForge(HandleLoginAttemptDone, false);
        }

        private void DeactivateMode()
        {
            connect.connectBtn.onClick.RemoveListener(HandleActionBtnClick);
            connect.retryBtn.onClick.RemoveListener(HandleActionBtnClick);
            success.continueBtn.onClick.RemoveListener(CloseByInternalUserActions);

            cancelBtn.onClick.RemoveListener(CloseByInternalUserActions);

            LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshLocale;

            // Cancels a hub or project load that is still pending and drops the reference, so the
            // next Enter starts with no request tracked.
            if (currentRequestHandler != null)
            {
                currentRequestHandler.Cancel();
                currentRequestHandler = null;
            }
        }

        private void RefreshLocale()
        {
            connect.connectBtnText.text = UserText.ConnectToForge;
        }

        private void HandleActionBtnClick()
        {
            // Examples: after a failed hub load that is not Unauthorized, the action is LoadHubs,
            // so a click reloads hubs. After a project is chosen, the action is
            // RequestAttachProject.
            var submitAction = _currentSubmitAction;
            connect.SetLoading();

            submitAction();
        }

        private void RequestAttachProject()
        {
            // Both combo boxes must have a selection. This runs only after HandleProjectSelected
            // installed it as the submit action, which happens once a hub and a project are
            // chosen.
            var hub = this.hub.comboBox.SelectedItem.hub;
            var project = this.project.comboBox.SelectedItem.project;
            ForgeHelper.RequestAttachProject(hub, project, HandleAttachRequestDone);
        }

        private void HandleLoginAttemptDone(bool isLoggedIn)
        {
            if (isLoggedIn)
            {
                LoadHubs();
            }
            else
            {
                CloseByInternalUserActions();
            }
        }

        private void LoadHubs()
        {
            if (currentRequestHandler != null)
            {
                currentRequestHandler.Cancel();
                currentRequestHandler = null;
            }

            project.SetHidden();
            connect.SetHidden();
            success.SetHidden();

            // HandleHubsLoadDone subscribes this handler again on success. Removing it first keeps
            // repeated hub loads from stacking handlers, which would make one selection start
            // several project loads.
            hub.comboBox.OnUserSelectedItem -= HandleHubSelected;
            var loader = new CancelableLoaderWrapper<LoadResult<List<Hub>>>(new ForgeHubsLoader());
            currentRequestHandler = loader;

            hub.SetLoading();
            loader.Load(HandleHubsLoadDone);
        }

        private void HandleHubsLoadDone(LoadResult<List<Hub>> loadResult)
        {
            if (!loadResult.Result.IsOk)
            {
                hub.errorLabel.text = UserText.FailedForgeHubLoading;
                hub.SetError();

                // An Unauthorized result asks for login again and reloads hubs only if that login
                // succeeds. Meanwhile the submit action is cleared.
                if (loadResult.Result.res == amazon.lib.Result.Unauthorized)
                {
                    IntegrationLoginWindow.Instance.LoginToForge((bool isLoggedIn) => { if (isLoggedIn) LoadHubs(); }, true);
                    _currentSubmitAction = null;
                }
                else
                {
                    // Other failures put the connect block into its error state with empty text,
                    // and set LoadHubs as the submit action so the next button click retries the
                    // hub load.
                    connect.errorLabel.text = string.Empty;
                    connect.SetError();
                    _currentSubmitAction = LoadHubs;
                }
                currentRequestHandler = null;
                return;
            }

            var hubs = loadResult.Data;
            // A null or empty list shows a warning that includes the account email. The selection
            // handler is not subscribed in this case, so the flow stops here.
            if (hubs == null || hubs.Count == 0)
            {
                hub.errorLabel.text = string.Format(UserText.NoForgeHubsWarning, AccountController.UserEmail);
                hub.SetError();
                currentRequestHandler = null;
                return;
            }

            var viewData = hubs.ConvertAll((hub) => new HubWrapper(hub));

            this.hub.comboBox.Refresh(viewData);
            this.hub.SetIdle();
            currentRequestHandler = null;
            // The handler is attached after Refresh. With a single hub, Refresh has already
            // preselected it, and the user never picks it, so the project load is started
            // directly.
            this.hub.comboBox.OnUserSelectedItem += HandleHubSelected;
            if (viewData.Count == 1)
            {
                HandleHubSelected();
            }
        }

        private void HandleHubSelected()
        {
            LoadProjects();
        }

        private void LoadProjects()
        {
            if (currentRequestHandler != null)
            {
                currentRequestHandler.Cancel();
                currentRequestHandler = null;
            }

            connect.SetHidden();

            project.comboBox.OnUserSelectedItem -= HandleProjectSelected;
            var loader =
                new CancelableLoaderWrapper<LoadResult<List<Project>>>(new ForgeProjectsLoader(this.hub.comboBox.SelectedItem.hub.id));
            currentRequestHandler = loader;

            project.SetLoading();
            loader.Load(HandleProjectsLoadDone);
        }

        private void HandleProjectsLoadDone(LoadResult<List<Project>> loadResult)
        {
            if (!loadResult.Result.IsOk)
            {
                project.errorLabel.text = UserText.FailedForgeProjectLoading;
                project.SetError();
                // After a failed load the hub selection is cleared, so the user has to choose a
                // hub again.
                hub.comboBox.DeselectItem();
                currentRequestHandler = null;
                return;
            }

            var projects = loadResult.Data;
            List<ProjectWrapper> viewData;

            // An empty list still passes an empty list to Refresh below, which clears earlier
            // entries. The hub is deselected as well.
            if (projects.Count == 0)
            {
                project.errorLabel.text = UserText.NoForgeProjectWarning;
                project.SetError();
                viewData = new List<ProjectWrapper>();
                hub.comboBox.DeselectItem();
            }
            else
            {
                viewData = projects.ConvertAll((project) => new ProjectWrapper(project));

                // With one project, the connect stage is enabled at once, and Refresh then
                // preselects that project at index 0. RequestAttachProject therefore finds it
                // selected. With several projects, the user's pick enables connect instead.
                if (viewData.Count == 1)
                {
                    HandleProjectSelected();
                }
                else
                {
                    this.project.comboBox.OnUserSelectedItem += HandleProjectSelected;
                }
            }

            this.project.comboBox.Refresh(viewData);
            this.project.SetIdle();
            currentRequestHandler = null;
        }

        private void HandleProjectSelected()
        {
            // Choosing a project shows the connect button and makes the next click attach the
            // selected hub and project.
            connect.SetIdle();
            _currentSubmitAction = RequestAttachProject;
        }

        private void HandleAttachRequestDone(ResultInfo info)
        {
            if (info.IsOk)
            {
                // On success every selection block is hidden and the success block appears. Its
                // continue button closes the screen.
                project.SetHidden();
                hub.SetHidden();
                connect.SetHidden();
                success.SetIdle();
            }
            else
            {
                // On failure the submit action stays RequestAttachProject, so a click re-sends the
                // request with the same selections.
                connect.errorLabel.text = UserText.FailedToConnectForgeProject;
                connect.SetError();
            }
        }

        private void RefreshTitleLabel()
        {
            string connectTitle = UserText.ConnectProjectToForge;
            // The title is formatted only when both the format text and the loaded project's title
            // are non-empty. Otherwise it is cleared. For example, a title of "Tower" fills the
            // format's placeholder with "Tower".
            if (!string.IsNullOrEmpty(connectTitle)
                && LoadedProject.Instance != null && !string.IsNullOrEmpty(LoadedProject.Instance.Title))
            {
                contentTitleLabel.text = string.Format(connectTitle, LoadedProject.Instance.Title);
            }
            else
            {
                contentTitleLabel.text = string.Empty;
            }
        }

        private void HandleProjectChanged(ralveto.Project from, ralveto.Project to)
        {
            HandleProjectChanged(to);
        }

        private void HandleProjectChanged(ralveto.Project proj)
        {
            // A change to no project (null) leaves the current title in place.
            if (proj != null)
                RefreshTitleLabel();
        }

        private void CloseByInternalUserActions()
        {
            // RevertState changes the features state. ForgeIntegrationScreenLogic answers that
            // change by calling Exit when the new state is not this screen. Subscribers to the
            // event, such as ForgeIntegrationLinkTask, are told afterwards.
            Singleton<FeaturesController>.Instance.RevertState(true);
            OnClosedByInternalUserActions?.Invoke();
        }

        private void HideAll()
        {
            hub.SetHidden();
            project.SetHidden();
            connect.SetHidden();
            success.SetHidden();
        }

        /// <summary>
        /// Left empty because showing and hiding on state changes is handled by
        /// ForgeIntegrationScreenLogic through Enter and Exit.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            // Do nothing
        }

        // Input2
        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
            log.Add("Forge Integration Screen");
            UIHelperShared.Fill(log, triggers, true);
        }

        /// <summary>
        /// The screen counts as active for input toggling only while it is visible.
        /// </summary>
        bool IToggleConsumer.IsActive => IsVisible;
    }
}
