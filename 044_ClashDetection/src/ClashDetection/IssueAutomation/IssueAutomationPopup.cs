/*
 * Popup window for editing a clash test's issue automation, hosting a simple tab and an advanced
 * tab that share one IssueAutomationEditContext built from the serialized editor pickers. Open
 * stores the test, sets wizard mode when a callback is given, picks the tab from
 * IsSimpleAutomation and then activates the window. Option toggles write straight to the test
 * through IssueAutomationHelper and redraw only if the write succeeds. OK and wizard Next first
 * ask the current tab to commit its edits through a callback, and the window closes only when that
 * succeeds. Input goes to the edit context before it reaches the base window.
 */
using amazon.lib;
using aux;
using static ClashDetection.ClashTestCreationWizard;
using ClashDetection.GroupingPopupComponents;
using ClashDetection.IssueAutomation.Advanced;
using ClashDetection.TestPanel;
using info;
using input2;
using Localization;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.IssueAutomation
{
    public class IssueAutomationPopup : WizardWindow
    {
        #region Fields

        [Header("Main")]
        [SerializeField] private RectOffset contentPadding;
        [SerializeField] private PopupBaseView basePopupView;
        [SerializeField] private Button switchToOtherTypeButton;
        [SerializeField] private Text switchToOtherTypeBtnCaption;

        [Header("Options")]
        [SerializeField] private ToggleButton6 clashesToSyncRadioAskEachTimeToggle;
        [SerializeField] private ToggleButton6 clashesToSyncRadioAllClashesToggle;
        [SerializeField] private ToggleButton6 addClashNumberToIssueNameToggle;

        [Header("Tabs")]
        [SerializeField] private Simple.SimpleAutomationPopupTab simpleTab;
        [SerializeField] private Advanced.AdvancedAutomationPopupTab advancedTab;

        [Header("Edit")]
        [SerializeField] private EditorViews editorViews;

        /// <summary>
        /// Shared by both tabs and by the input routing in Consume and FillCustomConsumers; it is
        /// created in Awake from editorViews.
        /// </summary>
        private IssueAutomationEditContext editContext;
        /// <summary>
        /// The tab currently shown; it is null until the first Open, which is why SetIsActive
        /// checks it.
        /// </summary>
        private IIssueAutomationPopupTab currentTab;
        /// <summary>
        /// Non-null only in wizard mode; it is cleared after each invocation so the wizard receives
        /// one result per opening.
        /// </summary>
        private Action<ClashTestCreationWizard.WizardResult> wizardCallback;
        private ClashTestDataWrapper clashTest;

        private EventedProperty<bool> isWizardProp = new EventedProperty<bool>(false);
        private EventedProperty<bool> isAdvancedTabProp = new EventedProperty<bool>(false);
        private EventedProperty<bool> isViewOnlyProp = new EventedProperty<bool>(false);

        [Serializable]
        public class EditorViews
        {
            [SerializeField] public PriorityPickerDropdown priorityPicker;
            [SerializeField] public SimpleDeadlinePickerDropdown deadlinePicker;
            [SerializeField] public ListInfoPickerDropdown stampPicker;
            [SerializeField] public ListInfoPickerDropdown customTypePicker;
            [SerializeField] public ListInfoPickerDropdown watchersPicker;
            [SerializeField] public GUIMarkerEditTags6 tagsPicker;
            [SerializeField] public SimpleSearchSetPickerDropdown searchSetsPicker;
            [SerializeField] public ConditionTypePickerDropdown conditionTypePicker;
            [SerializeField] public ActionTypePickerDropdown actionTypePicker;
            [SerializeField] public DropdownItemSimple dropdownItemSimple;
            [SerializeField] public UserInfoWithDetailDropdownItem userDropdownItem;
            [SerializeField] public UserInfoWithDetailDropdownItem watcherDropdownItem;
            [SerializeField] public DropdownItemSimple dropdownItemMulti;
            [SerializeField] public StampDropdownItem dropdownItemStamp;
            [SerializeField] public CustomTypeDropdownItem dropdownItemCustomType;
            [SerializeField] public DynamicDropdown.LocalDynamicDropdown dynamicDropdown;

            /// <summary>
            /// Only the condition type picker is refreshed when the language changes.
            /// </summary>
            public void RefreshLocaleWhereAppropriate()
            {
                conditionTypePicker.RefreshLocale();
            }
        }

        #endregion

        #region Lifecycle

        protected override PopupBaseView baseView => basePopupView;

        /// <summary>
        /// Both tabs are initialised with the shared edit context before base.Awake runs.
        /// </summary>
        protected override void Awake()
        {
            editContext = new IssueAutomationEditContext(editorViews);

            simpleTab.Init(editContext);
            advancedTab.Init(editContext);

            base.Awake();

            LSingleton<LocalizationImpl>.Instance.OnLanguageWasChanged += RefreshLocale;

            switchToOtherTypeButton.onClick.AddListener(SwitchToOtherTypeBtn_OnClick);

            clashesToSyncRadioAllClashesToggle.OnClick.AddListener(SyncAllClashesToggle_OnClick);
            clashesToSyncRadioAskEachTimeToggle.OnClick.AddListener(SyncAskEachTimeToggle_OnClick);
            addClashNumberToIssueNameToggle.OnClick.AddListener(AddClashNumberToggle_OnClick);

            // Each handler is attached to its property and run at once against the initial false
            // values, so controls start in the editable, non-wizard state.
            isViewOnlyProp.SetHandlerAndCall(RefreshControlsViewOnlyMode);
            isWizardProp.SetHandlerAndCall(RefreshWizardState);

            // Cancel is shown only when the advanced tab is active and the window is neither a
            // wizard nor view-only. For example, a view-only advanced popup hides it.
            new AllTrueProps(
                isAdvancedTabProp,
                new PropertyNot(isWizardProp),
                new PropertyNot(isViewOnlyProp)
            ).SetHandlerAndCall(RefreshCancelBtnAvailable);

            TitleComponent.Init("");
        }

        /// <summary>
        /// Combines the base gestures with the advanced tab's handler so both receive input.
        /// </summary>
        protected override IGestureHandler GetGestureHandler()
        {
            return new AdvancedMultiGestureHandler(new IGestureHandler[]
            {
                base.GetGestureHandler(),
                advancedTab.GestureHandler
            });
        }

        #endregion

        #region Interface

        public void ShowAsPopup(ClashTestDataWrapper clashTest, bool isViewOnly)
        {
            Open(clashTest, isViewOnly, wizardCallback: null);
        }

        public void ShowAsWizard(ClashTestDataWrapper clashTest, bool isViewOnly, Action<ClashTestCreationWizard.WizardResult> wizardCallback)
        {
            Open(clashTest, isViewOnly, wizardCallback);
        }

        /// <summary>
        /// Order matters here: the tab is chosen and refreshed before SetIsActive(true). During
        /// RefreshCurrentTab its Visible follows the previous IsActive, for instance false if the
        /// popup was hidden. SetIsActive then turns it on.
        /// </summary>
        private void Open(ClashTestDataWrapper clashTest, bool isViewOnly, Action<ClashTestCreationWizard.WizardResult> wizardCallback)
        {
            this.clashTest = clashTest;
            this.wizardCallback = wizardCallback;
            isWizardProp.Value = wizardCallback != null;
            isViewOnlyProp.Value = isViewOnly;
            // A test without automation settings is not simple, so it opens on the advanced tab.
            isAdvancedTabProp.Value = !clashTest.IsSimpleAutomation();

            RefreshCurrentTab(isAdvancedTabProp.Value, isViewOnlyProp.Value);

			SetIsActive(true);

            TitleComponent.Refresh(wizardCallback != null, clashTest.Name);
        }

        public void Hide()
        {
            SetIsActive(false);
        }

        /// <summary>
        /// Keeps the current tab's visibility in step with the window's active state.
        /// </summary>
        protected override void SetIsActive(bool value)
        {
            base.SetIsActive(value);

            if (currentTab != null)
            {
                currentTab.Visible = value;
            }
        }

		#endregion

		#region Wizard - hide ok btn

		protected override void RefreshWizardState(bool isWizard)
        {
            base.RefreshWizardState(isWizard);

            // In wizard mode the OK button is hidden, and advancing goes through
            // CloseWithWizardResult instead.
            basePopupView.ButtonOk.gameObject.SetActive(!isWizard);
        }

        #endregion

        #region Main Logic

        /// <summary>
        /// Hides the other tab, loads the chosen one from clashTest, then refreshes the title, the
        /// options and the window width for it.
        /// </summary>
        private void RefreshCurrentTab(bool isAdvanced, bool isViewOnly)
        {
            IIssueAutomationPopupTab newTab;
            IIssueAutomationPopupTab prevTab;

            if (isAdvanced)
            {
                newTab = advancedTab;
                prevTab = simpleTab;
            }
            else
            {
                newTab = simpleTab;
                prevTab = advancedTab;
            }

            prevTab.Visible = false;

            currentTab = newTab;
            currentTab.Visible = IsActive;
            currentTab.RefreshFields(clashTest, isViewOnly);

            RefreshTypeBasedCaptions(isAdvanced);
            RefreshOptionsState();
            RefreshWidth();
        }

        private void RefreshTypeBasedCaptions(bool isAdvanced)
        {
            // The title comes from a localization key, while the switch button shows the text for
            // the opposite mode.
            TitleComponent.SetTitleKey(isAdvanced ? "CD.Automation.Advanced.Title" : "CD.Automation.Simple.Title");
            switchToOtherTypeBtnCaption.text = isAdvanced ? UserText.IssueAutomation_SwitchToSimple : UserText.IssueAutomation_SwitchToAdvanced;
        }

        private void RefreshCancelBtnAvailable(bool isAvailable)
        {
            basePopupView.ButtonCancel.gameObject.SetActive(isAvailable);
        }

        private void RefreshControlsViewOnlyMode(bool isViewOnly)
        {
            bool isEnabled = !isViewOnly;

            addClashNumberToIssueNameToggle.SetInteractable(isEnabled);
            clashesToSyncRadioAskEachTimeToggle.SetInteractable(isEnabled);
            clashesToSyncRadioAllClashesToggle.SetInteractable(isEnabled);
            switchToOtherTypeButton.interactable = isEnabled;
        }

        /// <summary>
        /// When the settings chain is null, the defaults are to add clash numbers to issue names
        /// and to ask each time rather than sync all. The two radios always receive opposite
        /// states.
        /// </summary>
        private void RefreshOptionsState()
        {
            bool isAddClashNumberToIssueName = clashTest?.Data?.Revision?.Customization?.IssueAutomation.IsAddClashNumberToIssueName ?? true;
            addClashNumberToIssueNameToggle.SetState(isAddClashNumberToIssueName);

            bool isSyncAllClashes = clashTest?.Data?.Revision?.Customization?.IssueAutomation.IsSyncAllClashes ?? false;
            clashesToSyncRadioAskEachTimeToggle.SetState(!isSyncAllClashes);
            clashesToSyncRadioAllClashesToggle.SetState(isSyncAllClashes);
        }

        private void RefreshWidth()
        {
            RectTransform popupWindowTransform = basePopupView?.PopupRectTransform;

            if (popupWindowTransform != null)
            {
                // RectOffset.horizontal is left plus right padding, so padding of 20 and 20 with a
                // tab preferred width of 600 gives a window width of 640.
                float width = contentPadding.horizontal + currentTab.PreferredWidth;
                popupWindowTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            }
        }

        /// <summary>
        /// Subscribed in Awake to language changes; both tabs are refreshed even when one of them
        /// is hidden.
        /// </summary>
        private void RefreshLocale()
        {
            RefreshTypeBasedCaptions(isAdvancedTabProp.Value);

            simpleTab.RefreshLocale();
            advancedTab.RefreshLocale();

            editorViews.RefreshLocaleWhereAppropriate();
        }

        #endregion

        #region Options Actions

        private void AddClashNumberToggle_OnClick()
        {
            // Stores the opposite of the toggle's current state, then redraws from the stored data
            // only if the write succeeded.
            bool value = !addClashNumberToIssueNameToggle.IsOn.Value;

            ResultInfo result = clashTest.SetAutomationIsAddClashNumberToIssueName(value);

            if (result.IsOk)
            {
                RefreshOptionsState();
            }
            else
            {
                Debug.LogErrorFormat("Failed to change is add clash number to issue name for {0} - result {1}", clashTest?.Name, result);
            }
        }

        private void SyncAllClashesToggle_OnClick()
        {
            // The radio pair writes fixed values, so clicking the radio that is already selected
            // stores the same value again.
            ResultInfo result = clashTest.SetAutomationIsSyncAllClashes(true);

            if (result.IsOk)
            {
                RefreshOptionsState();
            }
            else
            {
                Debug.LogErrorFormat("Failed to set sync all clashes for {0} - result {1}", clashTest?.Name, result);
            }
        }

        private void SyncAskEachTimeToggle_OnClick()
        {
            ResultInfo result = clashTest.SetAutomationIsSyncAllClashes(false);

            if (result.IsOk)
            {
                RefreshOptionsState();
            }
            else
            {
                Debug.LogErrorFormat("Failed to set sync all clashes for {0} - result {1}", clashTest?.Name, result);
            }
        }

        private void SwitchToOtherTypeBtn_OnClick()
        {
            // The tab reports through the callback whether the switch may go ahead; the popup
            // changes mode only there.
            currentTab.TryPrepareSwitchToOtherType(OnPrepareSwitchToOtherTypeCompleted);
        }

        private void OnPrepareSwitchToOtherTypeCompleted(bool isSuccess)
        {
            if (isSuccess == false)
            {
                return;
            }

            // On success the mode is inverted and the new tab is rebuilt in the same view-only
            // state.
            isAdvancedTabProp.Value = !isAdvancedTabProp.Value;
            RefreshCurrentTab(isAdvancedTabProp.Value, isViewOnlyProp.Value);
        }

        #endregion

        #region Window Actions

        protected override void OnCloseWithCancelHandler()
        {
            Hide();
        }

        /// <summary>
        /// Next is not final: it goes through the tab's commit and finishes in FinishCloseWithOK.
        /// Any other result hides the window at once and is forwarded to the wizard.
        /// </summary>
        protected override void CloseWithWizardResult(WizardResult wizResult)
        {
            if (wizResult == WizardResult.Next)
            {
                currentTab.TryCommitEditedState(OnTryCommitEditedStateComplete);
                return;
            }

            Hide();

            wizardCallback?.Invoke(wizResult);
            wizardCallback = null;
        }

        /// <summary>
        /// View-only windows close without committing, since nothing could have been edited.
        /// </summary>
        protected override void OnCloseWithOkHandler()
        {
            if (isViewOnlyProp.Value == true)
            {
                FinishCloseWithOK();
                return;
            }

            currentTab.TryCommitEditedState(OnTryCommitEditedStateComplete);
        }

        /// <summary>
        /// If the commit fails, the window stays open with the edits in place.
        /// </summary>
        private void OnTryCommitEditedStateComplete(bool isSuccess)
        {
            if (isSuccess == false)
            {
                return;
            }

            FinishCloseWithOK();
        }

        /// <summary>
        /// Hides the window, then reports Next to the wizard if there is one; for a plain popup the
        /// callback is null and only the hide happens.
        /// </summary>
        private void FinishCloseWithOK()
        {
            Hide();

            wizardCallback?.Invoke(WizardResult.Next);
            wizardCallback = null;
        }

        #endregion

        #region Hotkeys

        protected override IEnumerable<TriggerData> GetTriggers()
        {
            var triggers = new List<TriggerData>(base.GetTriggers());

            // Escape maps to OK only when the OK button is visible and interactable and the simple
            // tab is shown. So this trigger does nothing in wizard mode or on the advanced tab.
            TriggerData escapeKeyCloseSimpleTrigger = new TriggerData(
                "Ok by Escape on simple tab",
                OnCloseWithOkHandler,
                additionalConditions: () => basePopupView.ButtonOk.IsVisible() && basePopupView.ButtonOk.IsInteractable() && !isAdvancedTabProp.Value,
                new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter));

            triggers.Add(escapeKeyCloseSimpleTrigger);

            return triggers;
        }

        #endregion

        /// <summary>
        /// The edit context sees input before the base window does.
        /// </summary>
        public override void Consume(IReusableData inputData)
        {
            editContext.Consume(inputData);

            base.Consume(inputData);
        }

        protected override void FillCustomConsumers(Input2Log log)
        {
            editContext.Fill(log);
        }
    }
}
