/*
 * A Unity popup asks the user to choose a replacement custom status for an issue and returns the
 * chosen status id. ShowAsync runs inside an application foreground operation and switches to the
 * UI context. It builds a status presenter through Show, then waits on a TaskCompletionSource that
 * HideWithResult completes through DecisionHandler. OK passes the presenter's selection; Cancel
 * and a change of features state pass an empty string; cancelling the operation yields null. While
 * visible, the popup blocks input and sends key presses to the presenter and to its Return and
 * Escape hotkeys.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using aux;
using input2;
using info;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using vim;
using AppOp = vim.AppOp;
using vim.AppOp;
using static vim.Marker;

namespace issue.status
{
    [RequireComponent(typeof(Canvas))]
    public sealed class SelectReplacementCustomStatusPopup : UIBehaviour, IToggleConsumer, IConsumer, IGestureHandlerProvider
    {
        #region UI Components

        [Header("Common")]
        [SerializeField] private Canvas canvas;
        [SerializeField] private GUIGesturesHandler5 gestureBlocker;
        [Space]
        [SerializeField] private Button okButton;
        [SerializeField] private Button cancelButton;

        [Header("Information")]
        [SerializeField] private Text confirmationLabel;

        [SerializeField] private Transform statusRoot;
        [SerializeField] private ListInfoPickerDropdown listInfoPickerDropdown;
        [SerializeField] private CustomStatusMappngItemView customStatusMappingItemViewPrefab;

        #endregion

        private CustomStatusMappingItemPresenter customStatusMappingItemPresenter;

        #region Logic
        /// <summary>
        /// Mirrors canvas.enabled so that whatever Start registers it with via
        /// iGUIHelper.RegisterUI5Msg sees visibility changes.
        /// </summary>
        readonly EventedProperty<bool> IsVisibleProp = new EventedProperty<bool>();

        public IGestureHandler2 uiBlockers => gestureBlocker;

        /// <summary>
        /// Visibility is the canvas enabled flag itself, and the setter keeps IsVisibleProp in step
        /// with it.
        /// </summary>
        public bool IsVisible
        {
            get => canvas.enabled;
            private set
            {
                canvas.enabled = value;
                IsVisibleProp.Value = value;
            }
        }

        bool IGestureHandlerProvider.IsActive => IsVisible;

        private void RepaintButtons()
        {
            // OK is clickable only while the presenter holds a non-empty selected id, so an empty
            // string never comes back from OK.
            this.okButton.interactable = !string.IsNullOrEmpty(customStatusMappingItemPresenter.SelectedStatusId.Value);
        }

        private event Action<string> DecisionHandler;

        protected override void Start()
        {
            base.Start();

            okButton.onClick.AddListener(() =>
            {
                HideWithResult(customStatusMappingItemPresenter.SelectedStatusId.Value);
            });

            cancelButton.onClick.AddListener(() =>
            {
                HideWithResult(string.Empty);
            });

            // Any change of features state closes an open popup with an empty result; when the
            // popup is hidden, HideWithResult does nothing.
            application.logic.FeaturesController.Instance.CurrentStateChanged += (_, _) =>
            {
                HideWithResult(string.Empty);
            };

            InitializeHotkeys();

            // Seeds the evented property with the canvas's starting state before it is registered.
            IsVisibleProp.Value = IsVisible;
            iGUIHelper.RegisterUI5Msg(IsVisibleProp);
        }

        private void Show(CustomType? issueType, CustomStatus? currentStatus, IReadOnlyCollection<string> statuses, Action<string> finishAction)
        {
            // Each Show builds a fresh presenter, which HideWithResult later releases; Create and
            // SetPosition(0, 0) place its view under statusRoot.
            customStatusMappingItemPresenter = new CustomStatusMappingItemPresenter(issueType, currentStatus, string.Empty, statuses, customStatusMappingItemViewPrefab, listInfoPickerDropdown);
            customStatusMappingItemPresenter.SelectedStatusId.OnChanged += (_) =>
            {
                RepaintButtons();
            };
            customStatusMappingItemPresenter.Create(statusRoot);
            customStatusMappingItemPresenter.SetPosition(0, 0);

            string description = "IssueTracker.SelectNewStatusPopup.DescriptionFormat".LocalizeString();
            string issueTypeStr = issueType?.GetNameLocalizedIfNeeded() ?? "IssueTracker.ImportIssuesPopup.BcfNoType".LocalizeString();
            string currentStatusStr = currentStatus?.GetNameLocalizedIfNeeded() ?? string.Empty;
            // Index 0 of the localized format gets the type name, or a fallback name when there is
            // no type, and index 1 gets the current status name, or empty.
            confirmationLabel.text = string.Format(description, issueTypeStr, currentStatusStr);

            // The handler is assigned rather than added, so only the latest caller of Show
            // receives the decision.
            this.DecisionHandler = finishAction;
            RepaintButtons();
            IsVisible = true;
        }

        private void HideWithResult(string result)
        {
            // This guard makes hiding run once per showing: the second call, such as the finally
            // after OK, neither releases the presenter again nor fires the handler.
            if (IsVisible)
            {
                customStatusMappingItemPresenter?.Release();
                IsVisible = false;
                // The handler runs after the canvas is hidden, so the awaiting caller resumes with
                // the popup already closed.
                this.DecisionHandler?.Invoke(result);
            }
        }

        public async Task<string> ShowAsync(CustomType? issueType, CustomStatus? currentStatus, IReadOnlyCollection<string> statuses)
        {
            (bool completed, string result) = await AppOp.Exec.AppForeground("Select Replacement Status Popup", async ctx =>
            {
                await AsyncUtil.SynchronizationContextUI;

                try
                {
                    var decisionWaiter = new TaskCompletionSource<string>();
                    // Cancelling the operation cancels the waiter, which makes the await throw;
                    // the catch below turns that into null.
                    var registration = ctx.CancellationToken.Register(() => decisionWaiter.TrySetCanceled());

                    try
                    {
                        Show(issueType, currentStatus, statuses, selectedStatus =>
                        {
                            // TrySetResult is used because the waiter may already be cancelled,
                            // and in that case the empty result sent during the finally block is
                            // dropped.
                            decisionWaiter.TrySetResult(selectedStatus);
                        });
                        var status = await decisionWaiter.Task;
                        return status;
                    }
                    finally
                    {
                        // The popup is hidden and the registration is disposed whether the await
                        // ends with a result or a cancellation.
                        HideWithResult(string.Empty);
                        await registration.DisposeAsync();
                    }
                }
                catch
                {
                    return null;
                }
            }, (_) =>
            {
                return default;
            });
            // The result is used only when the foreground operation reports completion; otherwise
            // the caller gets null.
            return completed ? result : null;
        }

        #endregion

        #region Instance
        public static SelectReplacementCustomStatusPopup Instance => Singleton<SelectReplacementCustomStatusPopup>.Instance;
        #endregion Instance

        #region Hotkeys

        private void InitializeHotkeys()
        {
            hotkeys = GetTriggers();
            // The popup registers itself as an input blocker; its IsActive properties restrict it
            // to the times it is visible.
            Input2.Instance.RegisterBlocker(this);
        }
        private IEnumerable<TriggerData> hotkeys;

        private IEnumerable<TriggerData> GetTriggers()
        {
            var triggers = new List<TriggerData>();
            // Return acts as the OK button and Escape as the Cancel button.
            triggers.Add(UIHelperShared.Generate(okButton, new HotKeyConfig(KeyCode.Return)));
            triggers.Add(UIHelperShared.Generate(cancelButton, new HotKeyConfig(KeyCode.Escape)));

            return triggers;
        }

        void IConsumer.Consume(IReusableData inputData)
        {
            customStatusMappingItemPresenter.Consume(inputData);
            Strategy.Consume(inputData, hotkeys);
            // After the presenter and the hotkeys have had their turn, all remaining input is
            // consumed so that nothing reaches handlers behind the popup.
            inputData.ConsumeAllData();
        }

        void IConsumer.Fill(Input2Log log)
        {
            // The popup logs its own name first, then the presenter's entries, then the hotkeys.
            log.Add(this.FullName());

            customStatusMappingItemPresenter.Fill(log);
            UIHelperShared.Fill(log, hotkeys, true);
        }

        bool IToggleConsumer.IsActive => IsVisible;

        #endregion
    }
}
