/*
 * Bottom-panel window for the session leader. It shows a running session timer, the follower count
 * and a request-control indicator. It also offers buttons to end the session and to open the
 * camera-share side panel. Visibility changes from the panel holder go through
 * onVisibilityChanged, and hiding the panel clears the request-control indicator. Ending the
 * session breaks the master link on the server and records its duration as a statistic.
 */
using amazon.lib.Notifier;
using application.logic;
using aux;
using iGUI;
using services;
using System;
using System.Collections.Generic;
using ui.common;
using ui.screens;
using UnityEngine;

namespace collaboration
{
    public class iGUICollaborationAdminPanelWindow : PanelChild
    {
        public static iGUICollaborationAdminPanelWindow Instance => Singleton<iGUICollaborationAdminPanelWindow>.Instance;
        public const int PanelHeight = 48;

        [SerializeField]
        private Element timerLabel;

        [SerializeField]
        private Element endSessionButton;

        [SerializeField]
        private Element openCameraShareRightPanel;

        [SerializeField]
        private Element followersLabel;

        [SerializeField]
        private Element cameraShareRequestControlNotif;

        public event Action<bool> onVisibilityChanged;

        protected override void Awake()
        {
            base.Awake();

            endSessionButton.clickCallback += EndSession;
            openCameraShareRightPanel.clickCallback += OpenCameraShareRightPanel;
            LoadedProject.OnProjectWillUnloaded += delegate
            {
                EndSession();
            };
            onVisibilityChanged += OnVisibilityChanged;
            // The holder's enable and disable callbacks drive onVisibilityChanged, so any
            // visibility change reaches OnVisibilityChanged.
            Holder.enableCallback += _ => onVisibilityChanged(true);
            Holder.disableCallback += _ => onVisibilityChanged(false);

            SetRequestControlStatus(false);

            // This handler and the one below apply the same rule from different sources: the
            // camera-share button is blocked unless the Scene screen is current and the issue
            // tracker is hidden.
            FeaturesController.Instance.CurrentStateChanged += delegate (ScreensEnum from, ScreensEnum to)
            {
                openCameraShareRightPanel.Blocked = 
                    to != ScreensEnum.SCENE_SCREEN ||   // is not visible if the current screen is not Scene3D
                    IssueTrackerScreen.Instance.Visible;
            };

            IssueTrackerScreen.Instance.OnVisibilityChanged += isVisible =>
            {
                openCameraShareRightPanel.Blocked = (
                    FeaturesController.Instance.CurrentState != ScreensEnum.SCENE_SCREEN ||   // is not visible if the current screen is not Scene3D
                    isVisible                                                                 // is not visible if IssueTracker is opened
                );
            };
        }

        private void OnVisibilityChanged(bool visible)
        {
            if (!visible)
                SetRequestControlStatus(false);
        }

        /// <summary>
        /// Last displayed timer parts; -1 forces the first frame to write the label.
        /// </summary>
        int lastMagor = -1;
        int lastMinor = -1;
        void Update()
        {
            if (timerLabel == null || !Visible)
                return;

            if (NetworkControl.Instance == null || NetworkControl.Instance.Client == null || NetworkControl.Instance.Client.LocalUser == null)
                return;

            // Duration() makes the elapsed time positive whichever side of now the startup time
            // falls on.
            TimeSpan t = (NetworkControl.Instance.Client.LocalUser.CameraShare_SessionStartup - DateTime.UtcNow).Duration();
            // With at least one hour, hours:minutes is shown, otherwise minutes:seconds. Example:
            // 1h05m30s shows "01:05" and 4m07s shows "04:07".
            int magor = t.Hours > 0 ? t.Hours : t.Minutes;
            int minor = t.Hours > 0 ? t.Minutes : t.Seconds;
            if (lastMagor != magor || lastMinor != minor) // because t has milisecond parameter
            {
                lastMagor = magor;
                lastMinor = minor;
                timerLabel.Title = $"{magor:00}:{minor:00}";
            }
        }

        /// <summary>
        /// Does nothing while hidden. The window is closed before the network call, and the stat
        /// records elapsed seconds.
        /// </summary>
        private void EndSession()
        {
            if (Visible)
            {
                FireClosed();

                if (NetworkControl.Instance == null)
                    return;

                NetworkControl.Instance.Client.OpCameraShare_BreakMaster();

                TimeSpan t = (NetworkControl.Instance.Client.LocalUser.CameraShare_SessionStartup - DateTime.UtcNow).Duration();

                Dictionary<string, string> d = new Dictionary<string, string>();
                d.Add("session_duration", t.TotalSeconds.ToString());

                Statistics.AddStat(vim.StatActionType.CameraShareComplete, d);
            }
        }

        private void OpenCameraShareRightPanel() 
        {
            if (FeaturesController.Instance.CurrentState != ScreensEnum.SCENE_SCREEN)
                return;

            LSingleton<SceneScreenLogic>.Instance.OpenCameraShare();
        }

        /// <summary>
        /// Show number of users on session
        /// </summary>
        /// <param name="followers">the number of users</param>
        public void UpdateFollowersCount(int followers)
        {
            // More than 99 followers is shown as "*"; for example 120 gives "*", while 5 is
            // formatted through UserText.Followers.
            string str = followers > 99 ? "*" : string.Format(UserText.Followers, followers);

            if (followersLabel != null)
                followersLabel.Title = str;
        }

        public void SetRequestControlStatus(bool state)
        {
            if (cameraShareRequestControlNotif != null)
                cameraShareRequestControlNotif.setEnabled(state);
        }

        /// <summary>
        /// Both panel commands are no-ops for this window.
        /// </summary>
        public override void Minimize( ){ }
        public override void Open( ){ }
    }
}
