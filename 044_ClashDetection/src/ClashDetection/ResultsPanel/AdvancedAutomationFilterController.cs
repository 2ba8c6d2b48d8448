/*
 * Drives the filter that narrows clash results by a clash test's advanced issue automation rules.
 * It links an AdvancedAutomationCoreFilter, which holds the selection, the mode and the rule
 * cache, to its presenter. Presenter events change the core first; the presenter is then re-synced
 * from the core, and OnSelectionChanged tells the owner to rerun filtering. Test changes come in
 * through CurrentTestsChanged and CurrentTestIssueAutomationFieldChanged, which share a cached
 * presence flag and reset to an empty default state. The rule list is built only when the user
 * asks for it, and the core cache is then recalculated to match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using aux;

using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection.ResultsPanel
{
    /// <summary>
    /// Controller of the filter implementing the applying of clash test's advanced issue automation a "visual-tab-filter"
    /// </summary>
    public class AdvancedAutomationFilterController 
        : IFilterController
    {
        protected AdvancedAutomationCoreFilter coreFilter;
        protected AdvancedAutomationFilterPresenter presenter;

        public event Action OnSelectionChanged;

        public bool IsActive => isActive;

        public string Title => presenter.Title;

        public input2.IInteractableConsumer HotkeysConsumer => presenter;

        public AdvancedAutomationFilterController(
                                        AdvancedAutomationCoreFilter filter,
                                        AdvancedAutomationFilterPresenter presenter)
        {
            this.coreFilter = filter;
            this.presenter = presenter;

            this.presenter.OnTestAutomationRulesClicked += ButtonTestAutomationRuleClickedHandler;
            this.presenter.OnItemsSelectionStateChanged += ItemsIsSelectedStateChangedHandler;
            this.presenter.OnDeactivateRequested += Deactivate;
            this.presenter.OnListFilterModeChanged += FilterModeChangedHandler;
        }

        /// <summary>
        /// We cant clean everything up if user changed just the clash test's always, that's why we check it here.
        /// We cant't have changes on the run since everything has beening cached for a fast filtering
        /// in runtime
        /// </summary>
        public void CurrentTestsChanged(TestPanel.ClashTestDataWrapper currentTest)
        {
            // A reset happens only when the test GUID differs from the last one seen; repeated
            // calls for the same test keep the current selection and rule list.
            if (!prevClashTestGUID.Equals(currentTest.GUID))
            {
                prevClashTestGUID = currentTest.GUID;
                // This is false when Revision or Customization is null, or when the helper finds
                // no advanced automation in the data.
                hasClashTestAdvancedAutomationData 
                    = currentTest.Data.Revision?.Customization?.IssueAutomation.AdvancedAutomationData is { } automationData
                        && ClashHelperShared.HasAdvancedIssueAutomation(automationData);

                SetDefaultState(currentTest.Data);
            }
        }

        /// <summary>
        /// Unlike CurrentTestsChanged, this resets only when the presence of advanced automation
        /// flips. For example, if the test had rules and still has some after the edit, nothing is
        /// cleared.
        /// </summary>
        public void CurrentTestIssueAutomationFieldChanged(TestPanel.ClashTestDataWrapper currentTest)
        {
            bool hasAA = currentTest.Data.Revision?.Customization?.IssueAutomation.AdvancedAutomationData
                            is { } advancedAutomation
                            && ClashHelperShared.HasAdvancedIssueAutomation(advancedAutomation);

            if (hasAA != hasClashTestAdvancedAutomationData)
            {
                hasClashTestAdvancedAutomationData = hasAA;
                SetDefaultState(currentTest.Data);
            }
        }

        public void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
        {
            isActive = true;
            presenter.Activate(headerHolder, dropdownHolder);

            // The widgets are made to show whatever selection the core filter currently holds.
            RefreshPresenterSelectionByCoreSelection();
        }

        public void Deactivate()
        {
            isActive = false;
            presenter.Deactivate();
            // The core is cleared before OnSelectionChanged, so the rerun that listeners start no
            // longer applies this filter.
            coreFilter.Reset();
            OnSelectionChanged?.Invoke();
        }

        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            presenter.GetActiveGesturesBlockers(list);
        }

        public void RefreshLocale()
        {
            presenter.RefreshLocale();
        }

        /// <summary>
        /// Unlike Deactivate, this raises no OnSelectionChanged; FiltersController.ResetAll runs
        /// filtering once after resetting all active filters.
        /// </summary>
        public void Reset()
        {
            coreFilter.Reset();
            RefreshPresenterSelectionByCoreSelection();
            presenter.SetMode(coreFilter.FilterMode);
        }

        private void ButtonTestAutomationRuleClickedHandler()
        {
            TryRefreshAvailableRules();
        }

        private void TryRefreshAvailableRules()
        {
            // Any previous selection is dropped before the rebuild; the returned flag decides
            // whether listeners are notified on the exit paths below.
            bool coreFilterWasSelected = coreFilter.Reset();

            var currentTest = ClashTestsManager.Instance.GetCurrentTest();
            // Without a current test, the error is logged and only the reset above is reported.
            if (currentTest == null)
            {
                Debug.LogError("Advanced automation filter. Can't get current clash test to build rules list");
                if (coreFilterWasSelected) FireSelectionChangedEvent();
                return;
            }

            string  problems = AdvancedAutomationHelper.GetAdvancedAutomationSearchsetsWarning(
                                    currentTest.Revision.Customization.IssueAutomation, isShortWarning: true);
            // A non-empty search-set warning stops the rebuild. The user is pointed to the
            // automation settings, and the presenter's items are left as they were.
            if (!string.IsNullOrEmpty(problems))
            {
                SingletonShared<IMessageBoxPopup>.Instance.ShowWarning(
                    $"{UserText.ClashDetection_AdvancedAutomationFilter_ProblemInSearchSets} {UserText.CD_ReferToAutomation}");
                return;
            }

            presenter.SetDefaultState(false);

            var automationData = currentTest.Revision.Customization.IssueAutomation.AdvancedAutomationData;
            // The flag is refreshed from the current test before it decides both the presenter's
            // no-data state and whether GetRulesList builds anything.
            hasClashTestAdvancedAutomationData = ClashHelperShared.HasAdvancedIssueAutomation(automationData);

            presenter.SetNoAdavancedAutomationValue(!hasClashTestAdvancedAutomationData);

            var newRulesList = GetRulesList(automationData);
            presenter.RefreshItems(newRulesList);
            // The core cache is rebuilt after the items, so later filtering matches the rule list
            // just shown.
            coreFilter.RecalculateCache(currentTest.Revision.Customization.IssueAutomation);

            if (coreFilterWasSelected)
                FireSelectionChangedEvent();
        }

        /// <summary>
        /// Shared reset path for test changes: it clears the core selection, empties the
        /// presenter's items and marks it default until the rules are requested again. It always
        /// raises OnSelectionChanged.
        /// </summary>
        private void SetDefaultState(IClashesTest currentTest)
        {
            coreFilter.Reset();

            presenter.SetNoAdavancedAutomationValue(!hasClashTestAdvancedAutomationData);
            presenter.SetMode(coreFilter.FilterMode);
            presenter.RefreshItems(new List<IAdvancedAutomationRuleWrapper>(0));
            presenter.SetDefaultState(true);

            FireSelectionChangedEvent();
        }

        /// <summary>
        /// Each wrapper gets the list's Count at construction as its index: an optional location
        /// wrapper first, then one per API rule, then the default rule. With location filters and
        /// two rules, the location wrapper gets 0 and the default rule gets 3. Without advanced
        /// automation the list is empty and has no default rule.
        /// </summary>
        private List<IAdvancedAutomationRuleWrapper> GetRulesList(SAdvancedAutomationData automationData)
        {
            if (!hasClashTestAdvancedAutomationData)
                return new List<IAdvancedAutomationRuleWrapper>(0);

            List<IAdvancedAutomationRuleWrapper> listOfRules = new();

            if (ClashHelperShared.HasLocationFilters(automationData))
                listOfRules.Add(new AdvancedAutomationLocationWrapper(
                                listOfRules.Count, 
                                automationData.LocationFilters));

            listOfRules.AddRange(automationData.AdvancedAutomationRules.Select(apiRule
                                 =>
                                        new AdvancedAutomationRuleWrapper(
                                            listOfRules.Count,
                                            apiRule)));

            listOfRules.Add(AdvancedAutomationRuleWrapper.GetDefaultRule(listOfRules.Count));
            return listOfRules;
        }

        /// <summary>
        /// The core applies the change, and the presenter is then refreshed from the core's whole
        /// selection, so the core stays the source of truth. Every selection change is logged,
        /// whatever state results.
        /// </summary>
        private void ItemsIsSelectedStateChangedHandler(
                        IEnumerable<IAdvancedAutomationRuleWrapper> items,
                        bool state)
        {
            coreFilter.RefreshSelection(items, state);
            RefreshPresenterSelectionByCoreSelection();

            OnSelectionChanged?.Invoke();
            LogUsageStat();
        }

        private void RefreshPresenterSelectionByCoreSelection()
        {
            presenter.RefreshSelection(coreFilter.GetSelection(), false);
        }

        private void FireSelectionChangedEvent()
        {
            OnSelectionChanged?.Invoke();
        }

        /// <summary>
        /// A mode change is logged only when it leaves the core filter out of its default state.
        /// </summary>
        private void FilterModeChangedHandler(ListFilterMode mode)
        {
            coreFilter.SetMode(mode);
            presenter.SetMode(mode);

            FireSelectionChangedEvent();

            if (!coreFilter.IsDefaultState)
            {
                LogUsageStat();
            }
        }

        private void LogUsageStat()
        {
            FilterStatUtil.LogClashResultUsageStat(FilterClashResultStatType.AdvancedAutomation, ClashResultFilterScope.Groups);
        }
        
        /// <summary>
        /// GUID of the last test handled by CurrentTestsChanged.
        /// </summary>
        private Guid prevClashTestGUID = new Guid();
        /// <summary>
        /// Cached result of HasAdvancedIssueAutomation for the current test; read by GetRulesList
        /// and updated by both change handlers.
        /// </summary>
        private bool hasClashTestAdvancedAutomationData = false;
        private bool isActive = false;
    }
}
