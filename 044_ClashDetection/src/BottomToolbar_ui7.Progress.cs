/*
 * Drives the toolbar's status area: a message-log button and an issue-upload progress indicator.
 * LogButton follows the shared MessagesQueue; it shows one content object per severity, uses an
 * active icon while the queue view is open, and opens that view when clicked. Progress listens to
 * IssuesUploadMonitor. It shows a percentage circle while an upload is running, or an offline
 * marker with a tooltip about changes waiting to upload. Init sets up both.
 */
using System;
using aux;
using messagesqueue;
using ui6;
using UnityEngine;
using UnityEngine.UI;

public partial class BottomToolbar_ui7
{
    [Serializable]
    private class ContainerProgress
    {
        public RectTransform Container;
        [SerializeField] private Progress progressView;
        [SerializeField] private LogButton logButton;

        public void Init()
        {
            logButton.Init();
            progressView.Init();
        }

        [Serializable]
        private class LogButton
        {
            [SerializeField] private UnityEngine.UI.Button clickArea;
            [SerializeField] private Image icon;
            [SerializeField] private Sprite spriteNormal;
            [SerializeField] private Sprite spriteActive;
            [SerializeField] private GameObject contentInfo;
            [SerializeField] private GameObject contentSuccess;
            [SerializeField] private GameObject contentWarning;
            [SerializeField] private GameObject contentError;
            /// <summary>
            /// controller is the shared queue. severity is the value shown by the content objects;
            /// it is set both by the queue's highest-unread change and by each new unread message.
            /// </summary>
            MessagesQueue controller;
            Severity severity;

            /// <summary>
            /// True while the message queue view is visible; it selects the active icon sprite.
            /// </summary>
            private bool messageQueueOpened;


            private readonly MessagesQueueViewLogic presenter  = new MessagesQueueViewLogic();


            /// <summary>
            /// The initial RefreshView draws the button from the current field values before any
            /// event arrives.
            /// </summary>
            public void Init()
            {
                controller = LSingleton<MessagesQueue>.Instance;

                controller.HighestUnreadSeverity.OnChanged += SetSeverity;
                controller.OnMessageAdded += OnMessageAddedHandler;


                presenter.IsViewVisibleProp.OnChanged += (visible) =>
                {
                    messageQueueOpened = visible;
                    RefreshView();
                };

                RefreshView();

                clickArea.onClick.AddListener(() => { presenter.ShowView(); });
            }

            private void SetSeverity(Severity severity)
            {
                this.severity = severity;
                RefreshView();
            }

            /// <summary>
            /// Exactly one content object is active when severity is Info, Success, Warning or
            /// Error. Any other value hides all four.
            /// </summary>
            private void RefreshView()
            {
                icon.sprite = GetSprite();
                contentInfo.SetActive(this.severity == Severity.Info);
                contentSuccess.SetActive(this.severity == Severity.Success);
                contentWarning.SetActive(this.severity == Severity.Warning);
                contentError.SetActive(this.severity == Severity.Error);
            }

            private Sprite GetSprite()
            {
                if (messageQueueOpened)
                {
                    return spriteActive;
                }

                return spriteNormal;
            }

            /// <summary>
            /// A new unread message replaces the shown severity with its own, whatever the current
            /// value. Null or already-read messages are ignored.
            /// </summary>
            private void OnMessageAddedHandler(IMessage msg)
            {
                // Ignore messages which were already fetched.
                if (msg == null || msg.IsRead)
                {
                    return;
                }

                severity = msg.Severity;
                RefreshView();
            }
        }

        [Serializable]
        private class Progress
        {
            /// <summary>
            /// The same key serves as the lookup for the localised tooltip shown while uploading.
            /// </summary>
            private const string uploadingIssuesTextKey = "Uploading issues"; // NOTE: Don't remove this line, it's usefull for search
            private const string defaultProcessNameKey = uploadingIssuesTextKey;

            public RectTransform Container;
            public Image ProgressCircle;
            public Text PercentCaption;
            public StaticTooltip Tooltip;
            public GameObject Offline;

            public void Init()
            {
                Singleton<IssuesUploadMonitor>.Instance.OnIssuesUploadChanged += HandleIssuesUploadChanged;
                // Starts from an online, finished state, which hides the progress container and
                // the offline marker until the monitor reports.
                HandleIssuesUploadChanged(true, 1);
            }

            /// <summary>
            /// progress is a fraction from 0 to 1, and the indicator hides at 1 or more. For 0.456
            /// the circle fills to 0.456 and the caption reads "45%" because the percentage is
            /// floored. The tooltip is always the localised upload label.
            /// </summary>
            public void Refresh(float progress)
            {
                var showUI = progress < 1f;
                Container.gameObject.SetActive(showUI);
                ProgressCircle.fillAmount = progress;
                int percentCaption = Mathf.FloorToInt(progress * 100);

                PercentCaption.text = string.Format("{0}%", percentCaption);

                Tooltip.enabled = showUI;
                var processName = uploadingIssuesTextKey.LocalizeString();
                SetTooltip(processName);
            }

            public void SetTooltip(string processName)
            {
                Tooltip.Text = processName;
            }

            public void Hide()
            {
                Container.gameObject.SetActive(false);
            }

            /// <summary>
            /// When offline, Refresh(1) hides the progress circle. The tooltip is then re-enabled
            /// and replaced by the offline text.
            /// </summary>
            private void HandleIssuesUploadChanged(bool online, float progress)
            {
                Offline.SetActive(!online);

                if (online)
                {
                    Refresh(progress);
                }
                else
                {
                    Refresh(1);
                    Tooltip.enabled = true;
                    RefreshAsOffline();
                }
            }

            /// <summary>
            /// With 3 pending changes, the tooltip is NIssueChangesOffline formatted with 3. With
            /// none, it is the plain offline text.
            /// </summary>
            private void RefreshAsOffline()
            {
                var picksCount = Singleton<IssuesUploadMonitor>.Instance.OfflineIssueChangesCount;

                string text = null;
                if (picksCount > 0)
                {
                    text = string.Format(UserText.NIssueChangesOffline, picksCount);
                }
                else
                {
                    text = UserText.Offline;
                }

                SetTooltip(text);
            }
        }

    }
}
