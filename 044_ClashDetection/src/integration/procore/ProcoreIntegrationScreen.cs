/*
 * Hosts the integration UI and switches between three modes that share its five serialized blocks.
 * Entering the screen picks the edit mode if the integration is already active and the connect
 * mode otherwise; exiting installs the hidden mode. UpdateMode deactivates the old mode before
 * activating the new one, so listeners on the shared blocks are never wired to two modes at once.
 * Both the cancel button and a mode's hide request close the screen through
 * FeaturesController.RevertState and then the OnClosedByInternalUserActions event. Escape is bound
 * to the cancel button through the input system.
 */
using System;
using System.Collections.Generic;

using aux;

using integration.procore.subviews;

using input2;

using services;

using UnityEngine;
using UnityEngine.UI;

using application.logic;

using ui5;

namespace integration.procore
{
    public class ProcoreIntegrationScreen : Screen5, IToggleConsumer
    {
        [Header( "Core" )]
        [SerializeField] private Canvas canvas;

        [Header( "Header Bar" )]
        [SerializeField] private ZText contentTitleLabel;
        [SerializeField] private Button cancelBtn;

        [Header( "Components" )]
        [SerializeField] private OrganizationsBlock organization;
        [SerializeField] private ProjectsBlock      project;
        [SerializeField] private ModesBlock         modes;
        [SerializeField] private ConnectBlock       connect;
        [SerializeField] private SuccessBlock       success;

        #region Events

        public event Action OnClosedByInternalUserActions;

        #endregion

        #region Fields

        private IProcoreIntegrationScreenMode currentMode;
        private List<TriggerData>             triggers;

        #endregion
        
        protected override void Awake()
        {
            base.Awake();

            forceHideOnStart = false;
        }

        protected override void Start()
        {
            base.Start();

            organization.comboBox.SetDefaultButtonText( UserText.SelectProcoreOrganization, true );
            project.comboBox.SetDefaultButtonText( UserText.SelectProcoreProject, true );

            // Both a project change and a property change refresh the title, because the title
            // embeds the project title.
            LoadedProject.OnProjectWasChanged          += HandleProjectChanged;
            LoadedProject.OnProjectPropertiesWereChanged += HandleProjectChanged;

            Localization.LocalizationImpl.Instance.OnLanguageWasChanged += RefreshTitleLabel;
            RefreshTitleLabel();

            cancelBtn.onClick.AddListener( HandleCancelBtnClick );

            LSingleton<Input2>.Instance.RegisterMainLogic( this );

            // Escape presses the cancel button. This trigger list is what Consume dispatches and
            // what Fill logs.
            triggers = new List<TriggerData>
            {
                cancelBtn.Generate( new HotKeyConfig( KeyCode.Escape ) )
            };
        }

        public void Show()
        {
            Enter();
        }

        /// <summary>
        /// Enters the screen if it is hidden, unchecks the documents module, shows the action
        /// button and runs the current mode's action as if it were clicked. In the edit mode with
        /// documents previously on, this brings up the CDE-disable confirmation.
        /// </summary>
        public void DisableProcoreCDEIntegration()
        {
            if ( IsVisible == false )
                Enter();

            modes.documentsCheck.SetState( false );
            connect.SetIdle();
            currentMode.ImitateActionBtnClick();
        }

        #region Internal

        /// <summary>
        /// HiddenMode is not subscribed to anything, because it has no hide request to raise.
        /// </summary>
        private IProcoreIntegrationScreenMode CreateMode( bool visible )
        {
            IProcoreIntegrationScreenMode result;

            if ( visible )
            {
                if ( RuntimeProperties.Instance.IsProcoreIntegrationActive.Value )
                {
                    EditMode mode = new EditMode( organization, project, modes, connect, success );
                    mode.OnHideNeeded += Mode_HideNeeded;

                    result = mode;
                }
                else
                {
                    ConnectMode mode = new ConnectMode( organization, project, modes, connect, success );
                    mode.OnHideNeeded += Mode_HideNeeded;

                    result = mode;
                }
            }
            else
            {
                result = new HiddenMode( organization, project, modes, connect, success );
            }

            return result;
        }

        /// <summary>
        /// The title is the mode's format with the project title inserted. The label is cleared if
        /// the mode has no format, as with the hidden mode, or if there is no loaded project title.
        /// </summary>
        private void RefreshTitleLabel()
        {
            string titleFormat = currentMode?.GetTitleFormat();
            
            if ( string.IsNullOrEmpty( titleFormat ) == false 
                 && LoadedProject.Instance != null 
                 && string.IsNullOrEmpty( LoadedProject.Instance.Title ) == false )
                contentTitleLabel.text = string.Format( titleFormat, LoadedProject.Instance.Title );
            else
                contentTitleLabel.text = string.Empty;
        }

        #endregion
        
        #region Handlers

        private void HandleProjectChanged( ralveto.Project from, ralveto.Project to )
        {
            HandleProjectChanged( to );
        }

        /// <summary>
        /// A null project leaves the current title as it is.
        /// </summary>
        private void HandleProjectChanged( ralveto.Project proj )
        {
            if ( proj != null )
                RefreshTitleLabel();
        }

        private void HandleCancelBtnClick()
        {
            CloseByInternalUserActions();
        }

        private void Mode_HideNeeded()
        {
            CloseByInternalUserActions();
        }

        /// <summary>
        /// Reverts the features controller state first, then notifies listeners that the screen was
        /// closed.
        /// </summary>
        private void CloseByInternalUserActions()
        {
            aux.Singleton<FeaturesController>.Instance.RevertState( true );
            OnClosedByInternalUserActions?.Invoke();
        }

        #endregion

        #region Treatment Methods

        public void Enter()
        {
            // IsMinimized is cleared before the state is set. So if the state change reaches
            // ProcoreIntegrationScreenLogic, the view already counts as visible there and Enter is
            // not called again.
            IsMinimized = false;
            Singleton<FeaturesController>.Instance.CurrentState =  ScreensEnum.PROCORE_INTEGRATION_SCREEN;
            UpdateMode( true );
        }

        public void Exit()
        {
            IsMinimized = true;
            UpdateMode( false );
        }

        private void UpdateMode( bool isVisible )
        {
            currentMode?.Deactivate();

            currentMode = CreateMode( isVisible );
            currentMode.Activate();

            RefreshTitleLabel();
        }

        protected override void ProcessStateChanging( ScreensEnum from, ScreensEnum to )
        {
        }

        #endregion

        #region Input Methods

        bool IToggleConsumer.IsActive => IsVisible;

        public void Consume( IReusableData inputData )
        {
            input2.Strategy.Consume( inputData, triggers );
        }

        public void Fill( Input2Log log )
        {
            log.Add( "IntegrationScreen" );
            UIHelperShared.Fill( log, triggers );
        }

        #endregion
    }
}
