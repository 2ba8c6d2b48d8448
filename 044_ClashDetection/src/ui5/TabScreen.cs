/*
 * Supplies base behaviour for the tabs of the project-editing screen and the animators that slide
 * tabs and the tab selector. TabScreen finds its EditProjectScreen parent in Awake, then in Start
 * hooks project-property changes and registers for input. Refreshes are deferred through a flag
 * that LateUpdate consumes only while the enclosing canvas is visible. Between ViewWillAppear and
 * ViewWillDisappear the tab receives Trace confirmations, errors, warnings and decisions and
 * forwards them to the message box popup. ApplyChangesProcess runs an async process under the
 * progress screen with interaction locked. TabScreenAnimation slides two tabs horizontally inside
 * its Element in screen-width units and restores the outgoing tab's parent when done.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using aux;
using UnityEngine.UI;
using vim;
using input2;
using ui.screens;
using ralveto;
using amazon.lib;
using settings;
using UnityEngine.Assertions;
using Vector2 = UnityEngine.Vector2;
using @async;

namespace ui5
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class TabScreen : MonoBehaviour, ITabScreen, IToggleConsumer, IConsumer
    {
        public abstract bool IsWhitelistState { get; }
        public RectTransform Holder { get; protected set; }

        /// <summary>
        /// Set by FireReqestToRefresh; several requests before a LateUpdate collapse into one
        /// Refresh.
        /// </summary>
        private bool needToRefresh;
        /// <summary>
        /// Captured once in Start from GetTriggers and used by Consume and Fill.
        /// </summary>
        private IEnumerable<TriggerData> hotkeys;

        protected virtual void Awake()
        {
            Holder = transform as RectTransform;
            // Resolved once; members that use Screen depend on this tab sitting under an
            // EditProjectScreen.
            Screen = GetComponentInParent<EditProjectScreen>();
        }

        protected virtual void Start()
        {
            LoadedProject.OnProjectPropertiesWereChanged += project => FireReqestToRefresh();
            InitializeHotkeys();
        }

        protected virtual void ApplyChangesProcess(IAsyncProcess context)
        {
            var project = LoadedProject.Instance;
            // With no project loaded the title in the message is empty.
            var projectTitle = project != null ? project.Title : string.Empty;
            string str = String.Format(UserText.GetLocalizedString("Applying changes to project \"{0}\""), projectTitle);
            ApplyChangesProcess(context, str);
        }

        protected virtual void ApplyChangesProcess(IAsyncProcess context, string message)
        {
            if (context == null)
                return;
            // Aborting the progress run reverts the features controller state; completion does
            // nothing further.
            System.Action<IEnumerableProcess> onAbortAction = (_) => Singleton<application.logic.FeaturesController>.Instance.RevertState(true);
            Action<UserDecisionEnum> onDoneAction = result => { };
            ProgressScreen.OperationName = message;
            ProgressScreen.Information = string.Empty;
            ProgressScreen.Run(ProcessingProcess(context), onDoneAction, onAbortAction, false);
        }
        /// <summary>
        /// The do-while yields the process progress at least once, even for an already completed
        /// process, and refreshes the details text each step. The ActionDisposer clears the
        /// background flag and restores interactivity when the using block exits, including when
        /// the iterator is disposed early. A non-OK result is only logged.
        /// </summary>
        protected virtual IEnumerable<float> ProcessingProcess(IAsyncProcess context)
        {
            if (context == null)
                yield break;
            System.Action empty = () =>
            {
                Screen.IsBackgroundTaskInProgress = false;
                IsInteractable = true;
            };
            ProgressScreen.Information = context.Details ?? string.Empty;
            using (new ActionDisposer(empty))
            {
                Screen.IsBackgroundTaskInProgress = true;
                IsInteractable = false;
                do
                {
                    ProgressScreen.Information = context.Details;
                    yield return context.Progress;
                }
                while (!context.IsCompleted);
                if (context.Result.res != Result.OK)
                    Trace.Error(string.IsNullOrEmpty(context.Result.info) ? $"Error: {context.Result.res}" : $"Error: {context.Result.info}, code: {context.Result.res}");
            }
        }

        protected EditProjectScreen Screen { get; private set; }
        /// <summary>
        /// Forwards to the parent screen, so it locks the whole edit screen;
        /// IToggleConsumer.IsActive reports it too, turning hotkeys off while a process runs.
        /// </summary>
        protected virtual bool IsInteractable
        {
            get => Screen.IsInteractable;
            set => Screen.IsInteractable = value;
        }

        public bool IsVisible
        {
            get
            {
                var canvas = GetComponentInParent<Canvas>();
                return canvas != null && UIHelper.IsVisible(canvas);
            }
        }
        public virtual void ViewWillAppear()
        {
            // Each subscription must be undone by ViewWillDisappear; appearing twice without
            // disappearing would add the handlers twice.
            Trace.ConfirmationReceiver += ReceiveConfirmation;
            Trace.ErrorReceiver += ReceiveError;
            Trace.WarningReceiver += ReceiveWarning;
            Trace.DecisionReceiver += ReceiveDecision;
        }

        public virtual void ViewDidAppear() { }
        public virtual void ViewWillDisappear()
        {
            Trace.ConfirmationReceiver -= ReceiveConfirmation;
            Trace.ErrorReceiver -= ReceiveError;
            Trace.WarningReceiver -= ReceiveWarning;
            Trace.DecisionReceiver -= ReceiveDecision;
        }
        public virtual void ViewDidDisappear() { }
        public virtual void ResetModel() { }

        protected virtual void Refresh() { }

        [ContextMenu("Refresh")]
        public void FireReqestToRefresh()
        {
            needToRefresh = true;
        }

        /// <summary>
        /// Requests stay pending while hidden and run on the first LateUpdate where the canvas is
        /// visible.
        /// </summary>
        protected virtual void LateUpdate()
        {
            if (!IsVisible)
                return;
            if (!needToRefresh)
                return;
            needToRefresh = false;
            Refresh();
        }

        protected virtual void ReceiveConfirmation(string message, string okTitle, string cancelTitle, Action<bool> action)
        {
            SingletonShared<global::IMessageBoxPopup>.Instance.ShowConfirmation(message, okTitle, cancelTitle, action);
        }

        /// <summary>
        /// Only the message reaches the popup; the title is not passed on.
        /// </summary>
        protected virtual void ReceiveWarning(string message, string title)
        {
            SingletonShared<global::IMessageBoxPopup>.Instance.ShowWarning(message);
        }

        protected virtual void ReceiveError(string message, string title)
        {
            SingletonShared<global::IMessageBoxPopup>.Instance.ShowError(message);
        }

        protected virtual void ReceiveDecision(UserDecisionEnum decision)
        {
            MessageBoxPopup.Instance.ApplyDecision(decision);
        }


        void InitializeHotkeys()
        {
            LSingleton<Input2>.Instance.RegisterMainLogic(this);
            hotkeys = GetTriggers();
        }

        protected virtual IEnumerable<TriggerData> GetTriggers() => Screen.GetTriggers();

        bool IToggleConsumer.IsActive => IsInteractable;

        /// <summary>
        /// After dispatching to the hotkeys, all remaining input data is marked consumed.
        /// </summary>
        void IConsumer.Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, hotkeys);
            inputData.ConsumeAllData();
        }

        void IConsumer.Fill(Input2Log log)
        {
            log.Add(this.FullName());
            UIHelperShared.Fill(log, hotkeys);
        }
    }

    public sealed class TabScreenAnimation : PanelAnimation
    {
        public enum AnimationEnum { LeftToRight, RightToLeft };
        /// <summary>
        /// Parents remembered so the outgoing tab can be returned to its own parent after sliding
        /// inside Element.
        /// </summary>
        Transform toHideOriginalParent, toShowOriginalParent;
        AnimationEnum animationType;
        ITabScreen toShowElement;
        ITabScreen toHideElement;

        protected override void Awake()
        {
            base.Awake();
            // Holds the name of updateElements as a string, so the two names must stay identical.
            onUpdateName = "updateElements";
        }

        public void ElementWillAppear()
        {
            toShowElement.ViewWillAppear();
        }
        public void ElementDidAppear()
        {
            toShowElement.ViewDidAppear();
        }
        public void ElementWillDisappear()
        {
            toShowElement.ViewWillDisappear();
        }
        public void ElementDidDisappear()
        {
            toShowElement.ViewDidDisappear();
        }

        void WillAppear()
        {
            toShowElement.ViewWillAppear();
            toHideElement?.ViewWillDisappear();
        }

        void DidAppear()
        {
            toShowElement.ViewDidAppear();
            toHideElement?.ViewDidDisappear();
        }

        /// <summary>
        /// Hooks start and finish so both the incoming and outgoing tabs receive their lifecycle
        /// calls.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            AnimationStarted += WillAppear;
            AnimationFinished += DidAppear;
        }

        /// <summary>
        /// Aborts a running animation first. If the element is already shown nothing else changes;
        /// otherwise the shown tab and its parent become the ones to hide, e.g. with A shown,
        /// Set(B) hides A and shows B.
        /// </summary>
        void Set(ITabScreen element)
        {
            if (AnimationState == AnimationStateEnum.InProgress)
                AbortAnimation();
            if (toShowElement == element)
                return;
            toHideOriginalParent = toShowOriginalParent;
            toHideElement = toShowElement;
            toShowElement = element;
            toShowOriginalParent = toShowElement.Holder.parent;
        }

        /// <summary>
        /// Zero time makes the move instant; setting Idle arms the animation again.
        /// </summary>
        public void Animate(ITabScreen element, AnimationEnum animationType, bool instantly)
        {
            Set(element);
            this.animationType = animationType;
            animationTime = instantly ? 0 : defaultAnimationTime;
            AnimationState = AnimationStateEnum.Idle;
        }

        /// <summary>
        /// In screen widths: LeftToRight brings the incoming tab in from x = -1, otherwise from x =
        /// 1.
        /// </summary>
        protected override Vector2 FromPosition
        {
            get
            {
                switch (animationType)
                {
                    case AnimationEnum.LeftToRight: return Vector2.left;
                    default: return Vector2.right;
                }
            }
        }

        protected override Vector2 TargetPosition => Vector2.zero;

        /// <summary>
        /// Moves both tabs into Element, the incoming one a full screen width to its start side and
        /// the outgoing one at 0.
        /// </summary>
        protected override void SetFrom()
        {
            toShowElement.Holder.SetParent(Element, false);
            var tmp = toShowElement.Holder.anchoredPosition;
            tmp.x = FromPosition.x * Screen.width;
            toShowElement.Holder.anchoredPosition = tmp;
            if (toHideElement != null)
            {
                toHideElement.Holder.SetParent(Element, false);
                var tmp1 = toHideElement.Holder.anchoredPosition;
                tmp1.x = TargetPosition.x;
                toHideElement.Holder.anchoredPosition = tmp1;
            }
        }

        /// <summary>
        /// Puts the incoming tab at 0 and the outgoing one a screen width to the far side, then
        /// returns the outgoing tab to its original parent.
        /// </summary>
        protected override void SetTarget()
        {
            var tmp = toShowElement.Holder.anchoredPosition;
            tmp.x = TargetPosition.x;
            toShowElement.Holder.anchoredPosition = tmp;
            if (toHideElement != null)
            {
                var tmp1 = toHideElement.Holder.anchoredPosition;
                tmp1.x = -FromPosition.x * Screen.width;
                toHideElement.Holder.anchoredPosition = tmp1;
                toHideElement.Holder.SetParent(toHideOriginalParent, false);
            }
        }

        /// <summary>
        /// position.x is in screen widths and the outgoing tab stays exactly one FromPosition
        /// offset behind. LeftToRight with width 1000 and x = -0.25 puts the incoming tab at -250
        /// and the outgoing at 750; at x = 0 the outgoing reaches 1000, matching SetTarget.
        /// </summary>
        public void updateElements(Vector2 position)
        {
            var tmp = toShowElement.Holder.anchoredPosition;
            tmp.x = position.x * UnityEngine.Screen.width;
            toShowElement.Holder.anchoredPosition = tmp;
            if (toHideElement != null)
            {
                var tmp1 = toHideElement.Holder.anchoredPosition;
                tmp1.x = (position.x - FromPosition.x) * UnityEngine.Screen.width;
                toHideElement.Holder.anchoredPosition = tmp1;
            }
        }
    }

    public sealed class TabSelectorAnimation : PanelAnimation
    {
        protected override void Awake()
        {
            base.Awake();
        }

        /// <summary>
        /// Animates from the element's current anchored position to the given one.
        /// </summary>
        public void AnimateTo(Vector2 position, bool instantly)
        {
            animationTime = instantly ? 0 : defaultAnimationTime;
            FromPosition = Element.anchoredPosition;
            TargetPosition = position;
            AnimationState = AnimationStateEnum.Idle;
        }
    }
}
