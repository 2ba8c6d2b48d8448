/*
 * Advanced issue automation tab of a clash test's automation popup. Init builds controllers for
 * the default issue values, location filters, condition rules and the default action, wires their
 * events, and stacks all of them as presenters in one scrolling custom-height list. RefreshFields
 * then loads a clash test into these controllers. Edits only set hasEditedState and keep the three
 * copies of the issue values in step. Nothing is written until TryCommitEditedState or
 * TryPrepareSwitchToOtherType runs, and Init must come before Visible or RefreshFields, since both
 * use objects that Init creates.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using Evvirel.Clashes;
using UnityEngine;
using UnityEngine.UI;
using ViewerData.GUI_5.Common.DragNDrop;
using vim.AppOp;
using async;
using ClashDetection.IssueAutomation.Advanced.CreateIssueComponent;
using ClashDetection.IssueAutomation.Advanced.FilterByLocationTags;
using ClashDetection.TestPanel;
using ui6;
using input2;
using UnityEngine.Events;

namespace ClashDetection.IssueAutomation.Advanced
{
    public class AdvancedAutomationPopupTab : MonoBehaviour, IIssueAutomationPopupTab
    {
        public bool Visible
        {
            get => mainCanvas.enabled;
            set
            {
                // The gesture handler, list builder and pixel-perfect disabler are switched
                // together with the canvas. The list scrolls to the top only on a
                // hidden-to-visible change, while the location dropdown is closed on every hide.
                bool wasEnabled = Visible;
                mainCanvas.enabled = value;

                gestureHandler.IsActive = value;
                ruleListBuilder.IsActive = value;
                pixelPerfectDisabler.IsActive = value;

                if (value != wasEnabled)
                {
                    if (value)
                    {
                        ruleListBuilder.ScrollToTop();
                    }
                }

                if (!value)
                {
                    locationFilterView.HideDropdown();
                }
            }
        }

        public float PreferredWidth => preferredWidth;

        public IAdvancedGestureHandler GestureHandler => gestureHandler;

        private bool IsNotifyAboutFilter
        {
            // The preference reads as on when the key was never stored, and it is saved as 1 or 0.
            get => PlayerPrefs.GetInt(NotifyAboutFilterPrefsKey, 1) != 0;
            set => PlayerPrefs.SetInt(NotifyAboutFilterPrefsKey, value ? 1 : 0);
        }


        [SerializeField] private Canvas mainCanvas;
        [SerializeField] private float preferredWidth;


        [Header("Default issue values")]
        [SerializeField] private RectTransform defaultIssueValuesTransform;
        [SerializeField] private float defaultIssueValuesBoxHeaderHeight;
        [SerializeField] private RectOffset defaultIssueValuesPadding;
        [SerializeField] private CreateIssueActionView defaultIssueValuesView;

        [Header("Default action")]
        [SerializeField] private RectTransform defaultActionTransform;
        [SerializeField] private RectOffset defaultActionPadding;
        [SerializeField] private AdvancedAutomationActionView defaultActionView;

        [Header("Other static components")]
        [SerializeField] private RectTransform conditionalValuesHeader;
        [SerializeField] private Button addConditionBtn;

        [Header("Filter by location tags")]
        [SerializeField] private LocationFiltersListView locationFilterView;

        [Header("Rules list")]
        [SerializeField] private CustomHeightListBuilder5 ruleListBuilder;
        [SerializeField] private AdvancedAutomationRuleView rulePrefab;

        [Header("Drag N Drop")]
        [SerializeField] private DragPhantom dragPhantom;
        [SerializeField] private DropPhantom dropPhantom;

        [Header("External optimization")]
        [SerializeField] private PixelPerfectDisabler pixelPerfectDisabler;


        private const string NotifyAboutFilterPrefsKey = "CD_Automation_NotifyAboutFilter";

        private ToggleableGestureHandler gestureHandler;

        private CreateIssueComponentController defaultIssueValuesController;
        private AdvancedAutomationRuleListController ruleListController;
        private LocationFiltersListController locationFilterController;
        private AdvancedAutomationActionComponentController defaultActionController;

        private IssueAutomationEditContext editContext;

        private PseudoPresenter defaultIssueValuesBoxPresenter;
        private PseudoPresenter conditionalValuesHeaderPresenter;
        private PseudoPresenter addConditionButtonPresenter;
        private PseudoPresenter defaultActionPresenter;
        private readonly List<IDrawableCustomHeight> presentersList = new List<IDrawableCustomHeight>();

        private ClashTestDataWrapper clashTest = null;
        private bool isViewOnlyMode = false;
        private bool hasEditedState = false;


        /// <summary>
        /// Width inside each padded box, e.g. preferredWidth 480 with padding 16+16 gives 448.
        /// Layout and height estimates both read these values, so they stay consistent.
        /// </summary>
        private float defaultIssueValuesAvailableWidth => preferredWidth - defaultIssueValuesPadding.horizontal;
        private float defaultActionAvailableWidth => preferredWidth - defaultActionPadding.horizontal;

        public void Init(IssueAutomationEditContext editContext)
        {
            this.editContext = editContext;

            // The views get their widths only here, from preferredWidth; a later change to
            // preferredWidth does not resize them.
            defaultIssueValuesView.SetTotalAvailableWidth(defaultIssueValuesAvailableWidth);
            defaultActionView.SetTotalAvailableWidth(defaultActionAvailableWidth);

            defaultIssueValuesController = new CreateIssueComponentController();
            defaultIssueValuesController.SetView(defaultIssueValuesView, editContext);


            var dragNDropContext = new DragNDropGestureHandler.Context()
            {
                dragPhantom = dragPhantom,
                dropPhantom = dropPhantom,
                mainScroll = ruleListBuilder.scrollView,
            };
            locationFilterController = new LocationFiltersListController(locationFilterView, clashTest);
            ruleListController = new AdvancedAutomationRuleListController(rulePrefab, editContext, dragNDropContext, addConditionBtn, preferredWidth);
            // Wraps the rule list's gesture handler so that Visible can switch it on and off as a
            // whole.
            gestureHandler = new ToggleableGestureHandler(ruleListController.GestureHandler);

            defaultActionController = new AdvancedAutomationActionComponentController();
            defaultActionController.SetView(defaultActionView, editContext);


            defaultIssueValuesController.OnValueChanged += DefaultIssueValuesController_OnValueChanged;
            defaultIssueValuesController.OnHeightUpdateRequired += DefaultIssueValuesController_OnHeightUpdateRequired;

            defaultActionController.OnValueChanged += DefaultActionController_OnValueChanged;
            defaultActionController.OnSwitchTypeRequested += DefaultActionController_OnSwitchTypeRequested;
            defaultActionController.OnHeightUpdateRequired += DefaultActionController_OnHeightUpdateRequired;

            ruleListController.OnRuleListChanged += RuleListController_OnRuleListChanged;
            ruleListController.OnRuleValueChanged += RuleListController_OnRuleValueChanged;
            ruleListController.OnHeightChanged += RuleListController_OnHeightChanged;
            locationFilterController.OnFilterListChanged += LocationTagsController_OnLocationValueChanged;

            ruleListBuilder.scrollView.onValueChanged.AddListener(MainScrollView_OnPositionChanged);


            defaultIssueValuesBoxPresenter = new PseudoPresenter(defaultIssueValuesTransform, false);
            conditionalValuesHeaderPresenter = new PseudoPresenter(conditionalValuesHeader, false);
            addConditionButtonPresenter = new PseudoPresenter(addConditionBtn.GetComponent<RectTransform>(), true);
            defaultActionPresenter = new PseudoPresenter(defaultActionTransform, true);

            // The list is filled before it is linked. RebuildPresentersList later refills the same
            // instance without replacing it, so the linked holder keeps seeing current content.
            RebuildPresentersList();

            var elementsHolder = new ElementsHolderCustom<IDrawableCustomHeight>(presentersList);
            ruleListBuilder.LinkList(elementsHolder);
        }

        public void RefreshFields(ClashTestDataWrapper clashTest, bool isViewOnly)
        {
            this.clashTest = clashTest;
            isViewOnlyMode = isViewOnly;
            // A fresh load clears the edited flag, so the loaded data is not written back unless
            // the user edits it afterwards.
            hasEditedState = false;

            // Any missing link in this chain leaves data null. In that case empty default issue
            // values and a create-issue default action are used.
            var data = clashTest?.Data?.Revision?.Customization?.IssueAutomation;
            var advancedAutomationData = data?.AdvancedAutomationData;

            SAdvancedAutomationActionCreateIssue assigningRuleValues;
            if (data != null)
            {
                // Default issue values come from the simple automation settings, and the rules and
                // the default action both reuse them.
                assigningRuleValues = IssueAutomationHelperShared
                    .GetCreateIssueActionBySimpleAutomation(data.Value);
            }
            else
            {
                assigningRuleValues = new SAdvancedAutomationActionCreateIssue();
            }

            defaultIssueValuesController.Refresh(assigningRuleValues, isViewOnly);
            // Heights are recomputed straight after each refresh, because new content can change
            // how tall the box is.
            DefaultIssueValuesController_OnHeightUpdateRequired();


            SLocationFilters locationFilterValues = advancedAutomationData?.LocationFilters;
            locationFilterController.Refresh(locationFilterValues, clashTest, isViewOnly);

            List<SAdvancedAutomationRule> ruleValues = advancedAutomationData?.AdvancedAutomationRules;
            ruleListController.Refresh(ruleValues, isViewOnly);
            ruleListController.SetDefaultIssueValues(assigningRuleValues);


            // Default actions
            SAdvancedAutomationAction actionData;
            // Missing advanced data means create-issue. Otherwise the stored int is converted to
            // the enum, with CreateIssue passed to FromInt as its default. Any other result gives
            // the empty, no-issue action.
            if (advancedAutomationData == null)
            {
                actionData = AdvancedAutomationDefaults.GetCreateIssueActionData(assigningRuleValues);
            }
            else if (EnumUtil.FromInt<SAdvancedAutomationDefaultActionType>(advancedAutomationData.Action, SAdvancedAutomationDefaultActionType.CreateIssue) == SAdvancedAutomationDefaultActionType.CreateIssue)
            {
                actionData = AdvancedAutomationDefaults.GetCreateIssueActionData(assigningRuleValues);
            }
            else
            {
                actionData = AdvancedAutomationDefaults.GetEmptyActionData();
            }

            RefreshDefaultAction(actionData);
            DefaultActionController_OnHeightUpdateRequired();


            // Update visibility
            defaultActionView.Visible = !ruleListController.IsEmpty;
            RebuildPresentersList();   // Because of "defaultActionView" visibility
        }

        private void RebuildPresentersList()
        {
            // The order here is the display order: default values box, header, one entry per rule
            // controller, the add button, then the default action while its view is visible.
            // SetDirty makes the builder lay the list out again.
            presentersList.Clear();
            presentersList.Add(defaultIssueValuesBoxPresenter);
            presentersList.Add(conditionalValuesHeaderPresenter);
            presentersList.AddRange(ruleListController.RuleContollers);
            presentersList.Add(addConditionButtonPresenter);
            if (defaultActionView.Visible)
            {
                presentersList.Add(defaultActionPresenter);
            }

            ruleListBuilder.SetDirty();
        }

        public void RefreshLocale()
        {
            defaultIssueValuesController.RefreshLocale();
            ruleListController.RefreshLocale();
            defaultActionController.RefreshView();
        }

        public void TryCommitEditedState(Action<bool> callback)
        {
            // Returns true at once when nothing can or needs to be saved. Incomplete conditions
            // block the save with a warning and false. Callers learn the outcome only through the
            // callback.
            if (isViewOnlyMode || !hasEditedState)
            {
                callback?.Invoke(true);
                return;
            }

            var allConditionsAreComplete = CheckAllConditionsAreComplete();
            if (!allConditionsAreComplete)
            {
                Trace.Warning(UserText.IssueAutomation_CantApplyAdvanced_ConditionsIncomplete);
                callback?.Invoke(false);
                return;
            }


            TryCommitCurrentAdvancedAutomationValue(callback);
        }

        public void TryPrepareSwitchToOtherType(Action<bool> callback)
        {
            // Leaving advanced mode first shows the warning. Only after the user confirms are the
            // default issue values written as simple automation; a cancel reports false.
            if (isViewOnlyMode)
            {
                callback?.Invoke(true);
                return;
            }

            Action<bool> checkLocationFilterwarningCallback = (bool isConfirmed) =>
            {
                if (isConfirmed)
                {
                    TryCommitDefaultValuesToSimpleAutomation(callback);
                }
                else
                {
                    callback?.Invoke(false);
                }
            };


            ShowRulesLostOnSwitchToSimpleAutomationWarning(checkLocationFilterwarningCallback);
        }

        private void TryCommitCurrentAdvancedAutomationValue(Action<bool> callback)
        {
            var locationFilters = locationFilterController.CollectLocationFilterValues();
            var rulesValues = ruleListController.CollectRuleValues();
            // With no rules and no location filters, the advanced setup adds nothing, so the
            // default values are saved as simple automation instead.
            var hasAdditionalFiltering = rulesValues.Count > 0 || !LocationTagsHelper.IsEmpty(locationFilters);

            if (!hasAdditionalFiltering)
            {
                TryCommitDefaultValuesToSimpleAutomation(callback);
                return;
            }


            // The saved default action type is derived only from whether the default action
            // currently holds create-issue data.
            var action = defaultActionController.Value.CreateIssue == null
                ? SAdvancedAutomationDefaultActionType.DontCreateIssue
                : SAdvancedAutomationDefaultActionType.CreateIssue;

            var newAdvancedAutomationData = new SAdvancedAutomationData
            {
                LocationFilters = locationFilterController.CollectLocationFilterValues(),
                Action = (int)action,
                AdvancedAutomationRules = rulesValues,
            };

            var setResult = IssueAutomationHelper.SetAdvancedAutomationData(clashTest, newAdvancedAutomationData,
                defaultIssueValuesController.Value);
            // The callback runs before the hint or the error dialog, so callers carry on without
            // waiting for either.
            callback?.Invoke(setResult.IsOk);

            if (setResult.IsOk)
            {
                // The async hint is not awaited here; its Task is handed to HandleExceptions.
                TryNotifyAboutFilter().HandleExceptions();
            }
            else
            {
                SingletonShared<IMessageBoxPopup>.Instance.ShowError("Failed to set advanced automation data: {0}",
                    setResult.ToString());
            }
        }

        private async Task TryNotifyAboutFilter()
        {
            if (!IsNotifyAboutFilter)
            {
                return;
            }

            var filterName = UserText.Filters_AdvancedAutomation;
            var message = string.Format(UserText.IssueAutomation_Advanced_FiltersHintFormat, filterName);
            var choiceParams = new IMessageBoxWithRememberedChoiceAsync.RememberChoiceParams
            {
                RememberChoiceTitle = UserText.DontNotify,
                RememberChoiceDefaultState = false,
            };
            var dialogParams = new vim.AppOp.InterruptionViewParams()
            {
                iconType = vim.AppOp.IconTypeEnum.Warning,
                DecisionTitle1 = UserText.OK,
            };
            var dialogResult =
                await SingletonShared<IMessageBoxWithRememberedChoiceAsync>.Instance.ShowMessageAsync(message, dialogParams,
                    choiceParams);

            // The second tuple item is stored inverted, so true there turns the hint off for later
            // saves.
            IsNotifyAboutFilter = !dialogResult.Item2;
        }

        private void ShowRulesLostOnSwitchToSimpleAutomationWarning(Action<bool> callback)
        {
            var message = UserText.IssueAutomation_Advanced_WarningLoseAdvancedRulesWhenSwitchToSimple;
            var messageData = new @async.InterruptionViewParams()
            {
                iconType = @async.IconTypeEnum.Warning,
                DecisionTitle1 = UserText.OK,
                DecisionHotkey1 = KeyCode.Return,
                DecisionTitle2 = UserText.Cancel,
                DecisionHotkey2 = KeyCode.Escape,

                DecisionReaction1 = () =>
                {
                    callback?.Invoke(true);
                },
                DecisionReaction2 = () =>
                {
                    callback?.Invoke(false);
                },
            };
            SingletonShared<IMessageBoxPopup>.Instance.ShowMessage(message, messageData);
        }

        private void TryCommitDefaultValuesToSimpleAutomation(Action<bool> callback)
        {
            // A failure is shown to the user and passed back as false; the callback runs in both
            // cases.
            var setResult = IssueAutomationHelper.SetSimpleAutomationByAdvancedDefaults(clashTest, defaultIssueValuesController.Value);
            if (!setResult.IsOk)
            {
                SingletonShared<IMessageBoxPopup>.Instance.ShowError("Failed to set simple automation values from default advanced automation values: {0}", setResult.ToString());
            }

            callback?.Invoke(setResult.IsOk);
        }


        private void RefreshDefaultActionByDefaultIssueValues()
        {
            // A create-issue default action is always rebuilt from the current default issue
            // values, so it mirrors them.
            var actionData = AdvancedAutomationDefaults.GetCreateIssueActionData(defaultIssueValuesController.Value);
            RefreshDefaultAction(actionData);
        }

        private void RefreshDefaultAction(SAdvancedAutomationAction data)
        {
            defaultActionController.Refresh(data, isViewOnlyMode, AdvancedAutomationActionComponentController.Role.DefaultAction);
        }


        private void MainScrollView_OnPositionChanged(Vector2 position)
        {
            // While the tab is visible on desktop, any scroll cancels an open edit and briefly
            // disables pixel-perfect. With VR active, scrolling changes nothing here.
            if (!Visible)
            {
                return;
            }

            if (VRManagerShared.Active)
            {
                // disable only on desktop
                return;
            }

            editContext.CancelEditIfAny();
            pixelPerfectDisabler.DisablePixelPerfectTemporarily();
        }


        private void DefaultIssueValuesController_OnHeightUpdateRequired()
        {
            // Presenter height is the estimate plus header plus vertical padding, e.g. 200 + 32 +
            // 24 = 256.
            var height = defaultIssueValuesController.GetEstimateHeight(defaultIssueValuesAvailableWidth, defaultIssueValuesView);
            height += defaultIssueValuesBoxHeaderHeight;
            height += defaultIssueValuesPadding.vertical;
            defaultIssueValuesBoxPresenter.SetHeight(height);

            ruleListBuilder.SetDirty();
        }

        private void DefaultIssueValuesController_OnValueChanged()
        {
            // Keeps the default action and every rule in step with the edited defaults. A no-issue
            // default action is left as it is.
            hasEditedState = true;

            if (defaultActionController.Value.CreateIssue != null)
            {
                RefreshDefaultActionByDefaultIssueValues();
            }
            ruleListController.SetDefaultIssueValues(defaultIssueValuesController.Value);   // Synchronize
        }

        private void DefaultActionController_OnHeightUpdateRequired()
        {
            var height = defaultActionController.GetEstimateHeight(defaultActionAvailableWidth, defaultActionView);
            height += defaultActionPadding.vertical;
            defaultActionPresenter.SetHeight(height);

            ruleListBuilder.SetDirty();
        }

        private void DefaultActionController_OnSwitchTypeRequested(AdvancedAutomationActionType actionType)
        {
            hasEditedState = true;
            // The new data is built here rather than in the action controller, because
            // create-issue must take the current default issue values.
            switch (actionType)
            {
                case AdvancedAutomationActionType.DontCreateIssue:
                    var emptyData = AdvancedAutomationDefaults.GetEmptyActionData();
                    RefreshDefaultAction(emptyData);
                    break;

                case AdvancedAutomationActionType.CreateIssue:
                    RefreshDefaultActionByDefaultIssueValues();
                    break;

                default:
                    Debug.LogErrorFormat("Unsupported advanced automation action type: {0}", actionType);
                    break;
            }
        }

        private void DefaultActionController_OnValueChanged()
        {
            hasEditedState = true;
            // Reverse sync: edits in the default action's issue fields overwrite the default
            // values box and the rules' defaults, so both places show the same values.
            if (defaultActionController.Value.CreateIssue != null)
            {
                var issueValues = defaultActionController.Value.CreateIssue;
                defaultIssueValuesController.Refresh(issueValues, isViewOnlyMode);
                ruleListController.SetDefaultIssueValues(issueValues);
            }
        }

        private void LocationTagsController_OnLocationValueChanged()
        {
            hasEditedState = true;
        }

        private void RuleListController_OnRuleValueChanged()
        {
            hasEditedState = true;
        }

        private void RuleListController_OnRuleListChanged()
        {
            hasEditedState = true;
            // Adding the first rule or removing the last one toggles the default action. When the
            // list becomes empty, the default action is reset to create-issue with the default
            // values.
            defaultActionView.Visible = !ruleListController.IsEmpty;
            if (ruleListController.IsEmpty)
            {
                RefreshDefaultActionByDefaultIssueValues();
            }
            RebuildPresentersList();   // Because of "defaultActionView" visibility
        }

        private void RuleListController_OnHeightChanged()
        {
            ruleListBuilder.SetDirty();
        }

        private bool CheckAllConditionsAreComplete()
        {
            return ruleListController.CheckAllConditionsAreComplete();
        }
    }
}
