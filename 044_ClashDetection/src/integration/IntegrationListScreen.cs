/*
 * A screen that lists the Procore, Box, Forge, Sharepoint and Asite subviews, ordered with active
 * integrations first and then by label. Each Enter refreshes and resorts them. Several public
 * methods open the screen if it is minimized, perform a subview's disconnect or detach as if its
 * button were clicked, and scroll the affected row into view with a coroutine. A companion logic
 * class listens to FeaturesController state changes and calls Enter or Exit so that the screen is
 * visible exactly when the integration list state is current.
 */
using amazon.lib;
using application.logic;
using aux;
using input2;
using integration.procore;
using Localization;
using System.Collections;
using System.Collections.Generic;
using UI;
using UnityEngine;
using UnityEngine.UI;
using vim;
using Area5 = ui.common.Area;
using ToggleButton = ui.common.ToggleButton;
using Vector2 = UnityEngine.Vector2;

namespace integration
{
    public sealed class IntegrationListScreen : ui5.Screen5, IToggleConsumer
    {
        /// <summary>
        /// Filled once in Start. ResortSubviews reorders this list in place and copies that order
        /// to the sibling order of the containers.
        /// </summary>
        private List<IIntegrationListScreenSubview> subviews = new List<IIntegrationListScreenSubview>();

        [Header("Core")]
        [SerializeField] private Canvas canvas;

        [Header("Header Bar")]
        [SerializeField] private ZText contentTitleLabel;
        [SerializeField] private Button closeBtn;

        [SerializeField] private ScrollRect scroll;

        [SerializeField] private ProcoreListSubview procore;
        [SerializeField] private integration.box.BoxListSubview box;
        [SerializeField] private integration.forge.ForgeListSubview forge;
        [SerializeField] private integration.sharepoint.SharepointListSubview sharepoint;
        [SerializeField] private integration.asite.AsiteListSubview asite;

        private List<TriggerData> triggers;

        protected override void Awake()
        {
            base.Awake();
            forceHideOnStart = false;
        }

        protected override void Start()
        {
            base.Start();

            // init
            {
                // This insertion order is only the starting order, because ResortSubviews runs
                // right after.
                subviews.Add(procore);
                subviews.Add(box);
                subviews.Add(forge);
                subviews.Add(sharepoint);
                subviews.Add(asite);

                foreach (IIntegrationListScreenSubview subview in subviews)
                {
                    // Init runs once for each subview before any Refresh call.
                    subview.Init();
                }

                closeBtn.onClick.AddListener(HandleCloseBtnClick);
                LocalizationImpl.Instance.OnLanguageWasChanged += HandleLanguageChanged;
                RefreshTitleLabel();
            }

            //  shortcuts
            LSingleton<Input2>.Instance.RegisterMainLogic(this);
            {
                // Escape is bound to the close button. Consume checks input against this list.
                List<TriggerData> triggers = new List<TriggerData>()
                {
                    UIHelperShared.Generate(closeBtn, new HotKeyConfig(KeyCode.Escape))
                };
                this.triggers = triggers;
                RefreshSubviews();
                ResortSubviews();
            }
        }

        public void Show()
        {
            Enter();
        }

        /// <summary>
        /// Opens the screen if needed, runs the Box subview's detach for the given shortcut, then
        /// scrolls to the row it returns.
        /// </summary>
        public void DetachBoxCDEShortcut(ProjectExternalLinks.Shortcut shortcut)
        {
            if (IsMinimized)
            {
                Enter();
            }

            RectTransform element = this.box.ImitateOnDetachClick(shortcut);
            TryFocusOnElement(element);
        }

        /// <summary>
        /// Same pattern for Forge: enter if minimized, simulate the disconnect click, focus the
        /// returned row.
        /// </summary>
        public void DisableForgeCDEIntegration()
        {
            if (IsMinimized)
            {
                Enter();
            }

            RectTransform element = this.forge.ImitateOnDisconnectClick();
            TryFocusOnElement(element);
        }

        public void DisableSharepointCDEIntegration()
        {
            if (IsMinimized)
            {
                this.Enter();
            }

            RectTransform element = this.sharepoint.ImitateOnDisconnectClick();
            TryFocusOnElement(element);
        }

        public void DisableAsiteCDEIntegration()
        {
            if (IsMinimized)
            {
                Enter();
            }

            RectTransform element = this.asite.ImitateOnDisconnectClick();
            TryFocusOnElement(element);
        }

        /// <summary>
        /// The statistic is recorded only on a transition from minimized, so repeated Enter calls
        /// on an open screen count once. Refreshing before resorting ensures the sort reads current
        /// active states.
        /// </summary>
        public void Enter()
        {
            if (IsMinimized) Statistics.AddStat(StatActionType.INTEGRATIONS);
            IsMinimized = false;

            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.INTEGRATION_LIST_SCREEN;

            RefreshSubviews();
            ResortSubviews();
        }

        /// <summary>
        /// Any pending focus scroll is stopped so it cannot move the content after the screen is
        /// hidden.
        /// </summary>
        public void Exit()
        {
            IsMinimized = true;

            if (focusCoroutine != null)
            {
                this.StopCoroutine(focusCoroutine);
                focusCoroutine = null;
            }
        }

        private void RefreshSubviews()
        {
            foreach (IIntegrationListScreenSubview subview in subviews)
            {
                subview.Refresh();
            }
        }

        /// <summary>
        /// Active subviews come first, because comparing b to a puts true before false. Ties are
        /// broken by ascending sorting label. Example: active Forge, inactive Box and inactive
        /// Asite give Forge, Asite, Box. Setting the sibling index i makes the layout follow that
        /// order.
        /// </summary>
        private void ResortSubviews()
        {
            subviews.Sort(
                (IIntegrationListScreenSubview a, IIntegrationListScreenSubview b) =>
                {
                    int activeComparison = b.IsIntegrationActive.CompareTo(a.IsIntegrationActive);
                    
                    if (activeComparison == 0)
                    {
                        return a.IntegrationSortingLabel.CompareTo(b.IntegrationSortingLabel);
                    }

                    return activeComparison;
                });

            for (int i = 0; i < subviews.Count; i++)
            {
                subviews[i].container.SetSiblingIndex(i);
            }
        }

        /// <summary>
        /// Left empty. Visibility here is driven by IntegrationListScreenLogic, which calls Enter
        /// and Exit.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
        }

        private void HandleLanguageChanged()
        {
            RefreshTitleLabel();
            RefreshSubviews();
        }

        private void RefreshTitleLabel()
        {
            contentTitleLabel.text = UserText.Integrations;
        }

        private Coroutine focusCoroutine;

        /// <summary>
        /// A null row means there is nothing to scroll to. Stopping any running focus coroutine
        /// ensures only the latest request moves the content.
        /// </summary>
        private void TryFocusOnElement(RectTransform element)
        {
            if (element == null)
                return;

            if (focusCoroutine != null)
            {
                StopCoroutine(focusCoroutine);
                focusCoroutine = null;
            }

            focusCoroutine = StartCoroutine(GetFocusRoutine(element));
        }

        private IEnumerator GetFocusRoutine(RectTransform element)
        {
            // Waiting until the end of the frame lets the refresh and layout from this frame
            // settle before positions are read.
            yield return new WaitForEndOfFrame();

            // Offsets are measured downward from the top of the content. The visible band runs
            // from viewTop to viewTop plus the viewport height.
            float viewTop = UIHelperShared.TopOffset(scroll);
            float viewBottom = viewTop + scroll.viewport.rect.height;

            // The element's pivot is converted into content space, and y is negated so it grows
            // downward like viewTop.
            float elementTopOffset = -scroll.content.InverseTransformPoint(element.position).y;
            float elementBottomOffset = elementTopOffset + element.rect.height;

            // Example: viewTop 100 and viewport 400 give a band of 100 to 500. A row at 620 with
            // height 60 has its bottom at 680, so y becomes 680 − 400 = 280 and its bottom meets
            // the viewport bottom. A row above 100 is aligned to the top instead.
            if (elementTopOffset < viewTop)
            {
                scroll.content.anchoredPosition = new Vector2(scroll.content.anchoredPosition.x, elementTopOffset);
            }
            else if (elementBottomOffset > viewBottom)
            {
                scroll.content.anchoredPosition = new Vector2(scroll.content.anchoredPosition.x, elementBottomOffset - scroll.viewport.rect.height);
            }

            // The finished coroutine is cleared so later Exit or focus calls do not try to stop
            // it.
            focusCoroutine = null;
        }

        private void HandleCloseBtnClick()
        {
            // Closing reverts the FeaturesController state. The resulting state change makes the
            // logic class call Exit.
            Singleton<FeaturesController>.Instance.RevertState(true);
        }

        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
            log.Add("IntegrationScreen");
            UIHelperShared.Fill(log, triggers, true);
        }

        /// <summary>
        /// Counts as an active toggle consumer only while the screen is visible.
        /// </summary>
        bool IToggleConsumer.IsActive => IsVisible;
    }

    /// <summary>
    /// Subscribes to FeaturesController in its constructor and maps each state change to Enter or
    /// Exit on the singleton screen.
    /// </summary>
    public class IntegrationListScreenLogic
    {
        IntegrationListScreen view => Singleton<IntegrationListScreen>.Instance;
        bool isViewExist => Singleton<IntegrationListScreen>.IsInstantiated();

        public IntegrationListScreenLogic()
        {
            Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
            Singleton<FeaturesController>.Instance.UpdateHistoryValidators += CheckNeedUpdateHistory;
        }

        void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
            // Message and modal boxes are skipped, so the screen stays as it is beneath them.
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                return;

            bool viewExistAndVisible = isViewExist && !view.IsMinimized;
            bool viewShouldBeVisible = to == ScreensEnum.INTEGRATION_LIST_SCREEN;

            // Action is taken only when the desired and actual visibility differ. This avoids
            // repeating Enter on an open screen or Exit on a hidden one.
            if (viewShouldBeVisible != viewExistAndVisible)
            {
                if (viewShouldBeVisible)
                {
                    view.Enter();
                }
                else
                {
                    view.Exit();
                }
            }
        }

        /// <summary>
        /// Returns false only when both from and to are the integration list screen. Every other
        /// transition returns true.
        /// </summary>
        private bool CheckNeedUpdateHistory(ScreensEnum from, ScreensEnum to)
        {
            if (from != ScreensEnum.INTEGRATION_LIST_SCREEN)
                return true;

            if (to == ScreensEnum.INTEGRATION_LIST_SCREEN)
                return false;

            return true;
        }
    }
}
