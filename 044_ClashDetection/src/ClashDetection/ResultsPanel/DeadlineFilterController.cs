/*
 * Controls the deadline filter, where the core filter holds one selected date rule and presenter
 * events change it. Choosing, invalidating or clearing a rule raises OnSelectionChanged, and so
 * does deactivating. Completing a selection only refreshes the presenter, and Reset raises
 * nothing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using aux;

using Date.Filter;

using services;

namespace ClashDetection.ResultsPanel
{
    public class DeadlineFilterController : IFilterController
    {
        private bool isActive = false;
        private DeadlineCoreFilter coreFilter;
        private DeadlineFilterPresenter presenter;

        public event Action OnSelectionChanged;

        public string Title => presenter.Title;
        /// <summary>
        /// Implemented explicitly, so IsActive can only be reached through IFilterController.
        /// </summary>
        bool IFilterController.IsActive => isActive;

        public input2.IInteractableConsumer HotkeysConsumer => presenter;

        public DeadlineFilterController(DeadlineCoreFilter coreFilter, DeadlineFilterPresenter presenter)
        {
            this.coreFilter = coreFilter;
            this.presenter = presenter;

            presenter.OnChangeSelectionRequested += Presenter_OnChangeSelectionRequested;
            presenter.OnInvalidSelectionRequested += Presenter_OnInvalidSelectionRequested;
            presenter.OnClearSelectionRequested += Presenter_OnClearSelectionRequested;
            presenter.OnDeactivateRequested += Presenter_OnDeactivateRequested;
            presenter.OnSelectionCompleted += Presenter_OnSelectionCompleted;
        }

        /// <summary>
        /// The presenter is refreshed from the core's stored rule, not the incoming one. Usage is
        /// logged only when the new rule leaves the default state.
        /// </summary>
        private void Presenter_OnChangeSelectionRequested(IDateFilterRule rule)
        {
            coreFilter.SelectedRule = rule;
            presenter.RefreshSelection(coreFilter.SelectedRule, true);

            DispatchSelectionChanged();

            if (!coreFilter.IsDefaultState)
            {
                FilterStatUtil.LogClashResultUsageStat(FilterClashResultStatType.Deadline, ClashResultFilterScope.Groups);
            }
        }

        /// <summary>
        /// Resets like the clear request but passes false to RefreshSelection.
        /// </summary>
        private void Presenter_OnInvalidSelectionRequested()
        {
            coreFilter.Reset();
            presenter.RefreshSelection(coreFilter.SelectedRule, false);
            DispatchSelectionChanged();
        }

        private void Presenter_OnClearSelectionRequested()
        {
            coreFilter.Reset();
            presenter.RefreshSelection(coreFilter.SelectedRule, true);
            DispatchSelectionChanged();
        }

        /// <summary>
        /// There is no core change and no event; the presenter only re-renders the current rule.
        /// </summary>
        private void Presenter_OnSelectionCompleted()
        {
            presenter.RefreshSelection(coreFilter.SelectedRule, true); // re-sorting filter rules in UI
        }

        private void Presenter_OnDeactivateRequested()
        {
            Deactivate();
        }

        public void RefreshLocale()
        {
            presenter.RefreshLocale();
        }


        public virtual void Activate(RectTransform headerHolder, RectTransform dropdownHolder)
        {
            isActive = true;
            presenter.Activate(headerHolder, dropdownHolder);
            presenter.RefreshSelection(coreFilter.SelectedRule, true);
        }

        /// <summary>
        /// Raises no event; FiltersController.ResetAll reruns filtering once after all resets.
        /// </summary>
        public void Reset()
        {
            coreFilter.Reset();
            presenter.RefreshSelection(coreFilter.SelectedRule, true);
        }

        /// <summary>
        /// The core is reset before the event, so the rerun no longer applies a deadline rule.
        /// </summary>
        public void Deactivate()
        {
            isActive = false;
            presenter.Deactivate();
            coreFilter.Reset();
            DispatchSelectionChanged();
        }

        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            presenter.GetActiveGesturesBlockers(list);
        }

        protected void DispatchSelectionChanged()
        {
            OnSelectionChanged?.Invoke();
        }
    }
}
