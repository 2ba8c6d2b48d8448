/*
 * Project-edit screen that hosts a ProjectPropertiesTab and forwards every view lifecycle call and
 * ResetView to it after running the base version. The tab's request-in-progress flag drives the
 * screen's busy indicator and interactivity, both when the tab reports a change and on each
 * Refresh. The nested Controller finds the view through its singleton.
 */
using application;
using application.logic;
using aux;
using UnityEngine;

namespace ui5
{
    public sealed class ProjectPropertiesSettingsScreen : EditProjectScreen
    {
        [SerializeField] private ProjectPropertiesTab contentPanelController;

        protected override void Awake()
        {
            base.Awake();
            ScreenState = ScreensEnum.PROJECT_PROPERTIES_SETTINGS_SCREEN;
        }

        protected override void Start()
        {
            base.Start();
            // While a tab request runs, the screen shows background work and blocks input; both
            // revert when the flag clears.
            contentPanelController.OnIsRequestInProgressWasChanged += () =>
            {
                IsBackgroundTaskInProgress = contentPanelController.IsRequestInProgress;
                IsInteractable = !contentPanelController.IsRequestInProgress;
            };
        }

        protected override void ViewWillDisappear()
        {
            base.ViewWillDisappear();
            contentPanelController.ViewWillDisappear();
        }

        protected override void ViewDidDisappear()
        {
            base.ViewDidDisappear();
            contentPanelController.ViewDidDisappear();
        }

        protected override void ViewWillAppear()
        {
            base.ViewWillAppear();
            contentPanelController.ViewWillAppear();
        }

        protected override void ViewDidAppear()
        {
            base.ViewDidAppear();
            // Refresh runs before the tab's ViewDidAppear, so the busy state is synced and the
            // tab's refresh request is issued first.
            Refresh();
            contentPanelController.ViewDidAppear();
        }

        protected override void ResetView()
        {
            base.ResetView();
            contentPanelController.ResetModel();
        }

        protected override void Refresh()
        {
            base.Refresh();
            // The state is set here as well because the change event only covers later
            // transitions, not a request already running when the screen refreshes.
            IsBackgroundTaskInProgress = contentPanelController.IsRequestInProgress;
            IsInteractable = !contentPanelController.IsRequestInProgress;
            contentPanelController.FireReqestToRefresh();
        }

        public sealed class Controller : BaseController
        {
            protected override EditProjectScreen View => Singleton<ProjectPropertiesSettingsScreen>.Instance;

            protected override bool IsViewInstantiated => Singleton<ProjectPropertiesSettingsScreen>.IsInstantiated();

            public Controller() : base(ScreensEnum.PROJECT_PROPERTIES_SETTINGS_SCREEN)
            { }
        }

    }
}
