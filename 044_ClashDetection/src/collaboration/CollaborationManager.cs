/*
 * Coordinates the local user's role in a shared-camera session by reacting to events from the
 * network client. Join requests are confirmed through a dialog, and joining waits until the
 * project scene is loaded. If a progress screen is active, the dialog waits until its animation
 * finishes. Each change of the local state picks the bottom-panel child and the screen. The
 * scene's visual operations are saved on entering a session and restored after leaving as a
 * follower. The nested visibility helper shows the leader's admin panel only when no popup or
 * sheet screen is in the way.
 */
using ui.screens;
using System;
using System.Collections.Generic;
using amazon.lib.Notifier;
using UnityEngine;
using aux;
using services;
using application.logic;
using ui;
using notifications;
using static SceneBuilder;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace collaboration
{
    public class CollaborationManager : MonoBehaviour
    {
        /// <summary>
        /// True only while the local user's camera-share state is Leader.
        /// </summary>
        public static bool LocalUserIsAdmin => NetworkControl.Instance.Client.LocalUser.CameraShare_State == NetworkUser.CameraShareState.Leader;

        private AdminPanelVisibility adminPanelVisibility;

        /// <summary>
        /// Last state seen by ProcessLocalUserChangingState; used to detect transitions into and
        /// out of None.
        /// </summary>
        private NetworkUser.CameraShareState currentState;

        /// <summary>
        /// Visual operations saved when a session starts, so a follower's scene can be restored
        /// when the session ends; null when nothing is saved.
        /// </summary>
        private List<VisualOperation> vopsBuffer;

        /// <summary>
        /// Two handlers are attached to CameraShare_LocalUser_State; the lambda passes false to the
        /// toolbar method only while the local user is a follower.
        /// </summary>
        private void Start()
        {
            NetworkControl.Instance.Client.CameraShare_RequestJoin += ProcessRequestToJoin;
            NetworkControl.Instance.Client.CameraShare_LocalUser_State += ProcessLocalUserChangingState;
            NetworkControl.Instance.Client.NetworkUser_Joined += UpdateAccessibility;
            NetworkControl.Instance.Client.NetworkUser_Leaved += UpdateAccessibility;

            NetworkControl.Instance.Client.CameraShare_RequestSwap += SwapRequest;

            NetworkControl.Instance.Client.CameraShare_LocalUser_State += (state) => UpdateMainToolbarAccessibility(state != NetworkUser.CameraShareState.Folowers);

            ProgressScreenController.Instance.AnimationFinished += ProgressAnimationFinished;

            adminPanelVisibility = new AdminPanelVisibility();
        }

        /// <summary>
        /// The request-control indicator on the admin panel is lit only for a swap request from a
        /// user tied to the local session. Examples: the user is the local user's master, follows
        /// the local user, or shares the local user's master. A notification is added for every
        /// non-null user, whether or not the indicator is lit.
        /// </summary>
        void SwapRequest(NetworkUser user)
        {
            if (user is null)
                return;

            var lUser = NetworkControl.Instance.Client.LocalUser;
            bool isCloseToControl = lUser.CameraShare_Master == user
                                    || (user.CameraShare_Master is not null
                                        && (user.CameraShare_Master == lUser
                                            || user.CameraShare_Master == lUser.CameraShare_Master));

            if (user.CameraShare_SwapRequest && isCloseToControl)
            {
                Singleton<iGUICollaborationAdminPanelWindow>.Instance.SetRequestControlStatus(true);
            }

            var requestControlNotification = NotificationBuilder.Instance.BuildRequestControlNotification(user);
            NotificationViewer.Instance.AddNotification(requestControlNotification);
        }

        NetworkUser lastJoinRequestMaster = null;
        /// <summary>
        /// Only one join request is kept pending: a newer request cancels the previous one on the
        /// server before replacing it.
        /// </summary>
        void ProcessRequestToJoin(NetworkUser master)
        {

            if (master is null)
                return;

            if (lastJoinRequestMaster != null)
            {
                NetworkControl.Instance.Client.OpCameraShare_Answer_Join_Cancel(lastJoinRequestMaster);
            }

            lastJoinRequestMaster = master;

            DebugConsole.Log("Recieve request to join from: {0} {1}",
                             master.FirstName,
                             master.LastName);


            // While a progress state is running, the dialog is deferred; ProgressAnimationFinished
            // later shows it for whichever master is stored then.
            if (aux.TypeHelper.IsProgressState(FeaturesController.Instance.CurrentState))
            {
                askConfirmation = true;
                return;
            }

            AskConfirmationToJoin(master);
        }

        /// <summary>
        /// Set when a join confirmation was deferred because of a progress state, and cleared once
        /// it is shown.
        /// </summary>
        bool askConfirmation = false;
        void ProgressAnimationFinished(bool hasErrors)
        {
            if (!askConfirmation)
                return;

            // This uses the stored master, not an argument, so a request that arrived during the
            // progress state is the one confirmed.
            AskConfirmationToJoin(lastJoinRequestMaster);
            askConfirmation = false;
        }

        /// <summary>
        /// Runs from a callback after the user answers. A yes answer joins only when a project
        /// scene exists, and only after the loader reports Loaded. Both a no answer and a missing
        /// scene send a cancel to the master. The pending master is cleared in every branch.
        /// </summary>
        void AskConfirmationToJoin(NetworkUser master)
        {
            if (VRManagerShared.Active)
            {
                VRGUI.Instance.ShowGuiIfItsHidden();
            }

            aux.SingletonShared<IMessageBoxPopup>.Instance.ShowConfirmation(
                string.Format(aux.UserText.CollaborationRequestTojoin, master.FirstName, master.LastName),
                delegate(bool ok)
                {
                    if (ok)
                    {
                        if (LoadedProject.Instance != null && LoadedProject.Instance.IsExistScene())
                        {
                            Scene3DHelper.LoadTheSceneIfNotLoaded(externalAction: (state) =>
                            {
                                if (state == SceneLoader.StateEnum.Loaded)
                                {
                                    NetworkControl.Instance.Client.OpCameraShare_JoinToMaster(master);
                                }
                            });
                        }
                        else
                        {
                            NetworkControl.Instance.Client.OpCameraShare_Answer_Join_Cancel(master);
                        }
                    }
                    else
                    {
                        NetworkControl.Instance.Client.OpCameraShare_Answer_Join_Cancel(master);
                    }
                    lastJoinRequestMaster = null;
                }
            );
        }

        /// <summary>
        /// The admin-panel helper is updated first, and it handles the Leader case. A follower with
        /// a master gets the user panel and the observer screen. A follower without a master, or
        /// any other state, gets an empty bottom panel.
        /// </summary>
        void ProcessLocalUserChangingState(NetworkUser.CameraShareState state)
        {
            adminPanelVisibility.SetState(state);

            switch (state)
            {
                case NetworkUser.CameraShareState.Leader:
                    break;
                case NetworkUser.CameraShareState.Folowers:

                    if (NetworkControl.Instance.Client.LocalUser.CameraShare_Master is null)
                    {
                        Singleton<BottomPanel>.Instance.Child = null;
                    }
                    else
                    {
                        Singleton<BottomPanel>.Instance.Child = Singleton<iGUICollaborationUserPanelWindow>.Instance;
                        FeaturesController.Instance.CurrentState = ScreensEnum.OBSERVER_SCREEN;
                    }

                    break;
                default:
                    Singleton<BottomPanel>.Instance.Child = null;
                    break;
            }

            // Visual operations are snapshotted only on the step out of None. On return to None,
            // they are restored only if the previous state was Folowers and a buffer and tree
            // model exist. Any other previous state drops the buffer. Example: None → Folowers →
            // None saves and then restores, while None → Leader → None saves and then discards.
            if (currentState != state)
            {
                if (state != NetworkUser.CameraShareState.None && currentState == NetworkUser.CameraShareState.None)
                {
                    vopsBuffer = SceneBuilder.Instance?.TreeModel?.GetVisualOperations();
                }
                else if (state == NetworkUser.CameraShareState.None)
                {
                    switch (currentState)
                    {
                        case NetworkUser.CameraShareState.Folowers:
                            if (vopsBuffer is not null)
                            {
                                if(SceneBuilder.Instance?.TreeModel is not null)
                                {
                                    SceneOperationsQueue.Instance.EnqueueThreadingOperation("Restoring VOPs after CameraShare", RestoreVisualOperations);
                                }
                            }
                            break;

                        default:
                            vopsBuffer = null;
                            break;
                    }
                }

                currentState = state;
            }
        }

        /// <summary>
        /// Runs on the scene operations queue; the linked tree-model token is disposed when the
        /// method ends, and the buffer is cleared only after the operations have been applied.
        /// </summary>
        async Task RestoreVisualOperations(CancellationToken cancellationToken)
        {
            using TreeModelCancelTokenLinked linkedTreeModelToken = HelperV5.CreateAndLinkTreeModelCancelToken(cancellationToken);
            await HelperV5.SetVisualOperationsAsync(
                false,
                vopsBuffer,
                linkedTreeModelToken,
                0
            );
            vopsBuffer = null;
        }

        /// <summary>
        /// Only joins and leaves of the local user matter; both collaboration panels are then
        /// hidden.
        /// </summary>
        void UpdateAccessibility(NetworkUser user)
        {
            if (!user.IsLocal)
                return;

            Singleton<iGUICollaborationAdminPanelWindow>.Instance.Visible = false;
            Singleton<iGUICollaborationUserPanelWindow>.Instance.Visible = false;
        }

        void UpdateMainToolbarAccessibility(bool accessible)
        {
        }

        /// <summary>
        /// Method safly reset user to initial state
        /// </summary>
        /// <returns></returns>
        bool ResetUI()
        {
            // Returns false without touching the bottom panel when the controller refuses the
            // switch to the observer screen.
            if (!FeaturesController.Instance.ChangeCurrentState(ScreensEnum.OBSERVER_SCREEN))
                return false;

            Singleton<BottomPanel>.Instance.Child = Singleton<iGUICollaborationUserPanelWindow>.Instance;

            return true;
        }

        /// <summary>
        /// Return true if camera sharing is disabled on every player of the user
        /// </summary>
        /// <returns></returns>
        public bool IsDisableCameraShareUser(NetworkUser user)
        {
            // The result is true only when the user has at least one player and every player has
            // IsDisableCameraShare set. An empty player collection or any player without the flag
            // gives false.
            bool cameraSharingEnabled = false;
            bool cameraSharingDisabled = false;

            foreach (var item in user.evvirelPlayers.Values)
            {
                if (item.IsDisableCameraShare)
                {
                    cameraSharingEnabled = true;
                }
                else
                {
                    cameraSharingDisabled = true;
                }
            }

            if (cameraSharingEnabled && !cameraSharingDisabled)
                return true;

            return false;
        }

        /// <summary>
        /// Combines three inputs: the camera-share state, whether a popup is visible and whether
        /// the current screen is a sheet screen. Each change of any input re-evaluates the admin
        /// panel.
        /// </summary>
        class AdminPanelVisibility
        {
            bool hasVisiblePopup;
            bool doesCurrentScreenBelongTo2D;
            NetworkUser.CameraShareState state;
            public AdminPanelVisibility()
            {
                TypeHelperShared.SetHandlerAndCall(iGUIHelper.hasVisiblePopup, HasVisiblePopupChangedValueHandler);
                FeaturesController.Instance.CurrentStateChanged += FeaturesControllerStateChangeHandler;
                doesCurrentScreenBelongTo2D = Is2DScreen(FeaturesController.Instance.CurrentState);

                Refresh();
            }

            public void SetState(NetworkUser.CameraShareState state)
            {
                this.state = state;
                Refresh();
            }

            void HasVisiblePopupChangedValueHandler(bool value)
            {
                hasVisiblePopup = value;
                Refresh();
            }

            void FeaturesControllerStateChangeHandler(ScreensEnum from, ScreensEnum to)
            {
                doesCurrentScreenBelongTo2D = Is2DScreen(to);
                Refresh();
            }

            /// <summary>
            /// Acts only in the Leader state, so panel choices made for other states in
            /// ProcessLocalUserChangingState are not overwritten here.
            /// </summary>
            void Refresh()
            {
                if (state == NetworkUser.CameraShareState.Leader)
                {
                    if (!hasVisiblePopup && !doesCurrentScreenBelongTo2D)
                    {
                        Singleton<BottomPanel>.Instance.Child = Singleton<iGUICollaborationAdminPanelWindow>.Instance;
                    }
                    else
                    {
                        Singleton<BottomPanel>.Instance.Child = null;
                    }
                }
            }

            bool Is2DScreen(ScreensEnum screen)
            {
                return screen is ScreensEnum.SHEET_FULLVIEW_SCREEN or ScreensEnum.SHEETS_GALLERY_SCREEN;
            }
        }
    }
}
