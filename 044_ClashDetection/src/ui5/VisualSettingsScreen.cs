/*
 * Project-edit screen for visual settings that hosts a ProjectVisualsTab and forwards each view
 * lifecycle call and ResetView to it after the base version runs. Awake tags it with its screen
 * state, and the nested Controller reaches the view through its singleton.
 */
using application;
using application.logic;
using aux;
using UnityEngine;

namespace ui5
{
    public sealed class VisualSettingsScreen : EditProjectScreen
    {
        [SerializeField] private ProjectVisualsTab contentPanelController;

        protected override void Awake()
        {
            base.Awake();
            ScreenState = ScreensEnum.PROJECT_VISUAL_SETTINGS_SCREEN;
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
            contentPanelController.ViewDidAppear();
        }

        protected override void ResetView()
        {
            base.ResetView();
            contentPanelController.ResetModel();
        }

        /// <summary>
        /// The screen counts as whitelisted only when both the base screen and the visuals tab do.
        /// </summary>
        public override bool IsWhitelistState => base.IsWhitelistState && contentPanelController.IsWhitelistState;

        public sealed class Controller : BaseController
        {
            /// <summary>
            /// The controller looks up the view through the singleton on each access rather than
            /// holding a reference.
            /// </summary>
            protected override EditProjectScreen View => Singleton<VisualSettingsScreen>.Instance;

            protected override bool IsViewInstantiated => Singleton<VisualSettingsScreen>.IsInstantiated();
            public Controller() : base(ScreensEnum.PROJECT_VISUAL_SETTINGS_SCREEN)
            { }
        }
        
    }
}
