/*
 * Bottom-panel window for a follower in a shared-camera session. It shows the master's name and
 * avatar, a session timer, a swap-request button with a progress animation and an end-session
 * button. It is visible only on the observer screen. While visible it also manages the properties
 * panel and the camera-area offsets. Several events end the session through EndSession, including
 * loss of web connection or room, project unload, leaving follower state and application resume.
 * EndSession acts only while the window is visible.
 */
using amazon.lib.Notifier;
using application.logic;
using aux;
using iGUI;
using static SceneBuilder;
using services;
using System;
using System.Threading.Tasks;
using ui.common;
using ui.screens;
using ui.text;
using UnityEngine;
using Properties;

namespace collaboration
{
    [RequireComponent(typeof(iGUIElement))]
    public class iGUICollaborationUserPanelWindow : PanelChild
    {
        public static iGUICollaborationUserPanelWindow Instance => Singleton<iGUICollaborationUserPanelWindow>.Instance;
        /// <summary>
        /// Height reserved at the bottom of the camera area while this panel is shown.
        /// </summary>
        private const int panelHeight = 48;
        private int lastMagor = -1;
        private int lastMinor = -1;

        public UnityEngine.Texture2D defaultAvatarImage;

        public TextureAnimation progressAnimation;
        iGUIElement progressAnimationHolder;

        public iGUIImage avatar;

        public TextControl firstName;
        public TextControl lastName;

        public ToggleButton sendRequestToSwapButton;
        public Element timerLabel;
        public Element endSessionButton;


        public Action<bool> onVisibilityChanged = _ => { };

        /// <summary>
        /// Fixed layout for the properties panel in this mode; its width becomes the camera area's
        /// right offset when the panel is active.
        /// </summary>
        IPropertiesFacadeConnection _propsPropertiesFacadeConnection = new PropertiesPropertiesFacadeConnection();
        /// <summary>
        /// Offsets of the camera area, handed to CameraArea while the window is visible.
        /// </summary>
        readonly EventedProperty<RectOffsetStruct> _cameraConnection = new EventedProperty<RectOffsetStruct>();

        IGetEventedProperty<RectOffsetStruct> cameraConnection => _cameraConnection;

        /// <summary>
        /// Prevents a second swap request until the button is reset by a cancel answer or a
        /// visibility change.
        /// </summary>
        bool haveAlreadySentSwapRequest = false;

        Properties.PropertiesFacade propsFacade;

        /// <summary>
        /// Pending avatar lookup; while it is set, RefreshAdminInfo starts no new lookup.
        /// </summary>
        Task getUserInfoTask;

        /// <summary>
        /// On hide, the swap button is reset and the admin info refreshed. On show, the progress
        /// animation is stopped. The facade is fetched before unsubscribing because subscribe and
        /// unsubscribe both act on it. Unsubscribing first keeps handlers from being attached twice
        /// across repeated shows.
        /// </summary>
        void OnVisibilityChanged(bool state)
        {
            if (!state)
            {
                ReturnButtonsToOriginalState();
                RefreshAdminInfo();

            }
            else
            {
                DeactivateProgressIndicator();
            }

            haveAlreadySentSwapRequest = false;

            propsFacade = Properties.PropertiesController.GetFacade(PropertiesFacadeLocationEnum.SceneScreenMode);

            UnsubscribeFromEvents();
            if (state)
            {
                SubscribeForEventes();
                RefreshCameraArea();
            }
            else
            {
                SetIsPropertiesVisible(false);
            }


            CameraArea.ToggleHandler(cameraConnection, state);
        }

        protected override void Awake()
        {
            base.Awake();

            amazon.lib.Web.OnConnectionChanged += OnWebConnectionChanged;

            // Ending the session here runs before the project unloads, while the network user
            // still has a master to break from.
            LoadedProject.OnProjectWillUnloaded += delegate (ralveto.Project prj, bool isquit)
            {
                EndSession();
            };

            NetworkBaseClient.Instance.OnRoomReadyLost += delegate
            {
                OnWebConnectionChanged(false);
            };

            Holder.enableCallback += _ => OnVisibilityChanged(true);
            Holder.disableCallback += _ => OnVisibilityChanged(false);

            NetworkControl.Instance.Client.CameraShare_AnswerSwap_Cancel += delegate (NetworkUser user)
            {
                ReturnButtonsToOriginalState();
            };

            NetworkControl.Instance.Client.CameraShare_MasterChanged += delegate (NetworkUser oldMaster, NetworkUser newMaster)
            {
                RefreshAdminInfo();
            };

            NetworkControl.Instance.Client.CameraShare_LocalUser_State += LocalUserStateChanged;

            if (sendRequestToSwapButton != null)
                sendRequestToSwapButton.clickCallback += SendRequestToSwap;

            if (endSessionButton != null)
                endSessionButton.clickCallback += EndSession;
            
            // A message box leaves visibility as it is, so a dialog over the observer screen does
            // not hide the panel.
            FeaturesController.Instance.CurrentStateChanged += (from, to) =>
            {
                // Ignore `MessageBox` window opening
                if (to == ScreensEnum.MEASSAGE_BOX)
                    return;

                Visible = (to == ScreensEnum.OBSERVER_SCREEN);
            };

            if (progressAnimation != null)
                progressAnimationHolder = progressAnimation.GetComponent<iGUIElement>();

            // The progress animation starts hidden until a swap request is sent.
            if (progressAnimationHolder)
                progressAnimationHolder.setEnabled(false);
        }

        /// <summary>
        /// A selection change can only open the properties panel, and only when the last interacted
        /// object is selected; closing happens through the facade's close event or on hide.
        /// </summary>
        void ChangeSelectionStateHandler(ChangedVisualState state)
        {
            if (state.Selection)
            {
                var hasSelection = false;
                var lastInteracted = SceneBuilder.Instance.TreeModel.LastInteracted;
                if (lastInteracted != null)
                {
                    hasSelection = SceneBuilder.Instance.TreeModel.GetIsSelected(lastInteracted.Value);
                }

                if (hasSelection)
                    SetIsPropertiesVisible(hasSelection);
            }
        }

        void GoingToSleepMode(object sender, System.EventArgs e)
        {
            EndSession();
        }

        /// <summary>
        /// Unity passes false when the application resumes, so the session is ended on resume.
        /// </summary>
        void OnApplicationPause(bool state)
        {
            if (!state)
                EndSession();
        }

        void OnWebConnectionChanged(bool state)
        {
            if (!state)
                EndSession();
        }

        void ActivateProgressIndicator()
        {
            if (!progressAnimation)
                return;

            progressAnimationHolder.enabled = true;
            progressAnimation.Play();
        }

        void DeactivateProgressIndicator()
        {
            if (!progressAnimation)
                return;

            progressAnimation.Stop();
            progressAnimationHolder.enabled = false;
        }

        /// <summary>
        /// The session ends once the local user, while this panel is visible, is in any state other
        /// than follower.
        /// </summary>
        void LocalUserStateChanged(NetworkUser.CameraShareState state)
        {
            if (Visible &&
                state != NetworkUser.CameraShareState.Folowers)
            {
                EndSession();
            }
        }

        void Update()
        {
            if (timerLabel == null || !Visible )
                return;

            // Same timer format as the admin panel: hours:minutes when at least one hour has
            // passed, otherwise minutes:seconds. The label is rewritten only when those two
            // numbers change.
            TimeSpan t = (NetworkControl.Instance.Client.LocalUser.CameraShare_SessionStartup - DateTime.UtcNow).Duration();
            int magor = t.Hours > 0 ? t.Hours : t.Minutes;
            int minor = t.Hours > 0 ? t.Minutes : t.Seconds;
            if (lastMagor != magor || lastMinor != minor) // because t has milisecond parameter
            {
                lastMagor = magor;
                lastMinor = minor;
                timerLabel.label.text = $"{magor:00}:{minor:00}";
            }
        }

        /// <summary>
        /// Does nothing while hidden. The observer screen is reverted only if it is still current,
        /// so a screen the user has already left is not changed.
        /// </summary>
        private void EndSession()
        {
            if (Visible)
            {
                DeactivateProgressIndicator();

                FireClosed();
                NetworkControl.Instance.Client.OpCameraShare_BreakFromMaster(NetworkControl.Instance.Client.LocalUser.CameraShare_Master);

                if (FeaturesController.Instance.CurrentState == ScreensEnum.OBSERVER_SCREEN)
                {
                    FeaturesController.Instance.RevertState(true);
                }

            }
        }
        /// <summary>
        /// The button is toggled and the progress animation started before the request goes to the
        /// current master.
        /// </summary>
        void SendRequestToSwap()
        {
            if (haveAlreadySentSwapRequest == true)
            {
                return;
            }
            haveAlreadySentSwapRequest = true;

            ActivateProgressIndicator();
            sendRequestToSwapButton.Toggle();
            NetworkControl.Instance.Client.OpCameraShare_Request_Swap(NetworkControl.Instance.Client.LocalUser.CameraShare_Master);
        }

        void ReturnButtonsToOriginalState()
        {
            if (sendRequestToSwapButton == null)
                return;

            // Returns the toggle to its first state and allows a new swap request.
            sendRequestToSwapButton.CurrentState = 0;
            haveAlreadySentSwapRequest = false;
            DeactivateProgressIndicator();
        }

        /// <summary>
        /// With no master, the session ends and null is returned. Otherwise names are updated on
        /// every call. An avatar lookup starts only when none is pending and an avatar image
        /// exists, and null is returned whenever no lookup starts.
        /// </summary>
        private Task RefreshAdminInfo()
        {
            NetworkUser master = NetworkControl.Instance.Client.LocalUser.CameraShare_Master;
            if (master == null)
            {
                EndSession();
                return null;
            }

            if (firstName != null)
                firstName.Value = master.FirstName;

            if (lastName != null)
                lastName.Value = master.LastName;

            if (getUserInfoTask is not null)
                return null;

            if (avatar == null)
                return null;

            getUserInfoTask = RefreshAdminInfoAsync(master.UserId);
            return getUserInfoTask;
        }

        async Task RefreshAdminInfoAsync(string userId)
        {
            var (result, info) = await AccountController.Instance.GetUserInfoAsync(userId);
            Debug.Log($"AccountController.GetUserInfoAsync result: {result}");

            RefreshAvatar(info);

            // Cleared after the avatar is applied, which lets the next RefreshAdminInfo start a
            // new lookup.
            getUserInfoTask = null;
        }

        /// <summary>
        /// Missing info, an empty avatar URL or no avatar image leaves the current picture;
        /// otherwise the downloaded texture is applied with the default image as fallback.
        /// </summary>
        void RefreshAvatar(vim.UserInfo info)
        {
            if (info == null)
                return;

            if (string.IsNullOrEmpty(info.AvatarUrl))
                return;

            if (avatar == null)
                return;

            ProjectHelperShared.RequestToDownloadImage(info.AvatarUrl, true, FilterMode.Bilinear, delegate (Texture texture)
            {
                iGUIHelper.RefreshGameObjectTexture(avatar, texture, defaultAvatarImage);
            });
        }

        /// <summary>
        /// Example: with the properties panel active the offsets passed are right 400, left 0, top
        /// 0, bottom 48; with it inactive the right offset is 0.
        /// </summary>
        void RefreshCameraArea()
        {
            int rightOffset = propsFacade.IsActive
                ? _propsPropertiesFacadeConnection.width
                : 0;
            const int leftOffset = 0;
            const int topOffset = 0;

            var bottomOffset = 0;
            bottomOffset += panelHeight;

            _cameraConnection.Value = new RectOffsetStruct(rightOffset, leftOffset, topOffset, bottomOffset);
        }

        /// <summary>
        /// Releases the avatar texture and drops the static visual-state subscription, which would
        /// otherwise outlive this object.
        /// </summary>
        void OnDestroy()
        {
            iGUIHelper.UnuseTexture(avatar);
            SceneBuilder.OnChangedVisualState -= ChangeSelectionStateHandler;
        }

        public override void Minimize() { }
        public override void Open() { }

        #region PropertiesFacade
        /// <summary>
        /// The connection layout is applied only when showing; the camera area is recomputed
        /// afterwards so its right offset follows the panel.
        /// </summary>
        void SetIsPropertiesVisible(bool value)
        {
            if (value)
            {
                propsFacade.ApplyConnection(_propsPropertiesFacadeConnection);
            }

            propsFacade.SetIsVisible(value);
            RefreshCameraArea();
        }

        void SubscribeForEventes()
        {
            SceneBuilder.OnChangedVisualState += ChangeSelectionStateHandler;
            SubscribeToPropertiesFacadeEvents();
        }

        void UnsubscribeFromEvents()
        {
            SceneBuilder.OnChangedVisualState -= ChangeSelectionStateHandler;
            UnsubscribeFromPropertiesFacadeEvents();
        }

        void SubscribeToPropertiesFacadeEvents()
        {
            propsFacade.OnPropertiesModeChanged += PropertiesModeChangedHandler;
            propsFacade.OnClose += PropertiesFacadeCloseClickeHandler;
        }

        void UnsubscribeFromPropertiesFacadeEvents()
        {
            propsFacade.OnPropertiesModeChanged -= PropertiesModeChangedHandler;
            propsFacade.OnClose -= PropertiesFacadeCloseClickeHandler;
        }

        void PropertiesFacadeCloseClickeHandler()
        {
            SetIsPropertiesVisible(false);
        }

        /// <summary>
        /// Visual and manage properties modes force the nothing-selected state on; every other mode
        /// turns it off.
        /// </summary>
        void PropertiesModeChangedHandler(DrawPropertiesMode mode)
        {
            var value = false;
            switch (mode)
            {
                case DrawPropertiesMode.VisualProperties:
                case DrawPropertiesMode.ManageProperties:
                    value = true;
                    break;
            }

            propsFacade.SetIsNothingSelectedForcedState(value);
        }

        /// <summary>
        /// Fixed properties-panel layout: 400 wide, no top or bottom offset, and the
        /// last-interacted, custom-properties and find-objects controls disabled.
        /// </summary>
        public class PropertiesPropertiesFacadeConnection : IPropertiesFacadeConnection
        {
            public int width => 400;
            public int offsetTop => 0;
            public int offsetBot => 0;
            public bool hideLastInteractedButton => true;
            public bool isManagerCustomPropertiesDisabled => true;
            public bool disableFindObjectsButton => true;
        }
        #endregion
    }
}
