/*
 * Presenter that connects the filter panel view to FiltersCore and to the shared list of clash
 * tests. It creates one search controller and one labels controller, wires their selection events,
 * hotkeys and gesture blockers, and refreshes their text when the language changes. Any change
 * only sets isNeedRunFilters. The filters actually run in ProcessTick, which raises OnEndFiltering
 * afterwards, so several changes in one tick lead to a single filtering pass. Label data is
 * refreshed when tests load, are added, change labels, or when the project changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using aux;
using input2;
using input2.tools;
using ralveto;
using Localization;

namespace ClashDetection.TestPanel
{
	/// <summary>
	/// Filters panel view-function MVP-Presenter
	/// </summary>
	public class FiltersController : IToggleConsumer
	{

		public event Action OnEndFiltering;

		public bool HasAnyFilterActive => core.HasAnyFilterActive;

		private FiltersCore core;
		private FiltersPanel view;

		/// <summary>
		/// Gives the panel the rectangles of open filter dropdowns, gathered on demand from active
		/// filters through GetActiveGesturesBlockers.
		/// </summary>
		private DynamicGesturesHandler5 dynamicGestureBlockers = new DynamicGesturesHandler5();
		private List<IFilterController> allFilters = new List<IFilterController>();
		
		private ConsumersQueueOrederedByInteractions hotkeysQueue = new ConsumersQueueOrederedByInteractions("Tests: Filters Controller");

		private LabelsFilterController labelsFilter;

		private List<ClashTestDataWrapper> clashTests;
		
		/// <summary>
		/// Dirty flag set by every change and cleared by ProcessTick after one filtering pass.
		/// </summary>
		private bool isNeedRunFilters;

		public FiltersController(FiltersCore core, FiltersPanel view, List<ClashTestDataWrapper> clashTests)
		{
			this.core = core;
			this.view = view;
			this.clashTests = clashTests;
			
			view.SetResetAvailable(false);
			view.OnResetRequested += ResetAll;

			LSingleton<LocalizationImpl>.Instance.OnLanguageWasChanged += RefreshLocale;

			LoadedProject.OnProjectWasChanged += HandleLoadedProjectChanged;

			InitFilters();

			// The callback reads allFilters at query time, so InitFilters must fill that list
			// before the blockers are used.
			dynamicGestureBlockers.Init(GetActiveGesturesBlockers);
			dynamicGestureBlockers.SetActive(true);
		}

		public IGestureHandler GetGesturesBlockers()
		{
			return dynamicGestureBlockers;
		}

		private void GetActiveGesturesBlockers(List<RectTransform> list)
		{
			foreach(var filter in allFilters)
			{
				if (filter.IsActive) {
					filter.GetActiveGesturesBlockers(list);
				}
			}
		}

		private void InitFilters() {
			var searchFilter = new SearchFilterController(core.SearchFilter, this.view.filterView);
			allFilters.Add(searchFilter);

			labelsFilter = CreateLabelsFilter();
			allFilters.Add(labelsFilter);

			foreach(var filter in allFilters) {
				filter.OnSelectionChanged += Filter_OnSelectionChanged;
				if (filter.HotkeysConsumer != null) {
					hotkeysQueue.Register(filter.HotkeysConsumer);
				}
				filter.Activate(view.basicFiltersArea, view.overlaysArea);
			}

			view.moreFiltersDropdown.gameObject.SetActive(false);
		}

		/// <summary>
		/// Must be called regularly, for example once per frame, or flagged filtering never runs.
		/// </summary>
		public void ProcessTick() {
			if (isNeedRunFilters)
			{
				RunFilters();
				isNeedRunFilters = false;
			}
		}

		public void ProcessClashTestsLoaded()
		{
			labelsFilter.RefreshLabelsData();
			isNeedRunFilters = true;
		}

		public void ProcessClashTestAdded(ClashTestDataWrapper clashTest)
		{
			labelsFilter.RefreshLabelsData();
			isNeedRunFilters = true;
		}

		public void ProcessClashTestChanged(ClashTestDataWrapper clashTest, ClashTestsManager.eClashTestChangedField field)
		{
			// The labels list is rebuilt only when the Labels flag is part of the changed fields.
			// Filtering is rerun for any change.
			if (field.HasFlag(ClashTestsManager.eClashTestChangedField.Labels))
			{
				labelsFilter.RefreshLabelsData();
			}
			isNeedRunFilters = true;
		}
		
		private void HandleLoadedProjectChanged(ralveto.Project from, ralveto.Project to) {
			// Labels are refreshed before the reset so the labels dropdown shows the new project's
			// labels.
			labelsFilter.RefreshLabelsData();
			ResetAll();
		}

		private LabelsFilterController CreateLabelsFilter()
		{
			var presenter = new LabelsFilterPresenter(this.view.prefabs.listFilterItems.simpleItem, this.view.prefabs);
			return new LabelsFilterController(core.LabelsFilter, presenter);
		}

		private void RefreshLocale() {
			foreach(var filter in allFilters) {
				filter.RefreshLocale();
			}
		}

		/// <summary>
		/// Only active filters are reset. The reset button state is then taken from the core, and a
		/// rerun is flagged instead of running immediately.
		/// </summary>
		private void ResetAll() {
			foreach(var filter in allFilters) {
				if (filter.IsActive) {
					filter.Reset();
				}
			}

			view.SetResetAvailable(core.HasAnyFilterActive);
			isNeedRunFilters = true;
		}

		private void Filter_OnSelectionChanged()
		{
			isNeedRunFilters = true;
			view.SetResetAvailable(core.HasAnyFilterActive);
		}

		private void RunFilters()
		{
			core.ProcessFilter(clashTests);
			OnEndFiltering?.Invoke();
		}

		/// <summary>
		/// Always reports active, so hotkey input always reaches the queue of filter consumers.
		/// </summary>
		bool IToggleConsumer.IsActive => true;

		public void Consume(IReusableData inputData) {
			hotkeysQueue.Consume(inputData);
		}

		public void Fill(Input2Log log) {
			hotkeysQueue.Fill(log);
		}
	}
}
