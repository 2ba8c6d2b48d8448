/*
 * Builds every clash-result filter controller on top of FiltersCore and the FiltersPanel. It
 * reruns filtering of the shared clash list whenever a filter's selection, the clash data, the
 * clash test or the project changes. Basic filters are activated at once in the panel, and the
 * rest go to MoreFiltersController; all of them feed the same selection handler, the hotkey queue
 * and the gesture-blocker callback. Each run is enqueued on SceneOperationsQueue and executed by
 * FiltersCore.ProcessFilter with one AsyncFiltersCache, which is cleared when the data changes or
 * everything is reset. Scene, project and locale events are passed on to the filters that depend
 * on them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using aux;

namespace ClashDetection.ResultsPanel
{
    public class FiltersController : input2.IToggleConsumer, input2.IConsumer
    {
        //
        // This is not just adapter of FiltersCore to FiltersPanel. It is more of adapter of "ResultsPanel / FilterController*"
        // package ("Core", "CoreFilter", "Filter*"...) to ResultsPanel.
        //
        public event Action OnEndFiltering;

        /// <summary>
        /// Pass-throughs to the core; HasAnyFilterActive also decides whether the reset button is
        /// enabled.
        /// </summary>
        public bool HasAnyFilterActive => core.HasAnyFilterActive;
        public bool HasAnySubclashFilterActive => core.HasAnySubclashFilterActive;

        // "Search" widget blocks gestures area,
        // so we need to redirect blocks of all active widgets (depends on "MoreFiltersDropdown" area) to main ResultsPanel.
        private DynamicGesturesHandler5 dynamicGestureBlockers = new DynamicGesturesHandler5();

        /// <summary>
        /// True while a filter run executes. It is passed, together with
        /// ClashHelper.IsChangingSelectionProp, to the selection filter as an AnyTrueProps.
        /// </summary>
        private EventedProperty<bool> areFiltersRunningProp = new EventedProperty<bool>();

        /// <summary>
        /// Basic filters followed by the more-filters set, in creation order; locale refresh,
        /// gesture collection and reset-all walk this list.
        /// </summary>
        private List<IFilterController> allFilters = new List<IFilterController>();

        private FiltersCore core;
        private FiltersPanel view;
        /// <summary>
        /// The list given to the constructor; every run filters this same instance, and ignored-by
        /// and zone data are rebuilt from it.
        /// </summary>
        private List<ClashBase> clashDatas;

        /// <summary>
        /// Filters kept by type because other methods call their specific members.
        /// </summary>
        private IgnoredByFilterController      ignoredByFilter;
        private LevelFilterController          levelFilter;
        private GridFilterController           gridFilter;
        private AreaFilterController           areaFilter;
        private RoomFilterController           roomFilter;
        private SpaceFilterController          spaceFilter;
        private ZoneFilterController           zoneFilter;
        private SelectionFilterController      selectionFilter;
        private MoreFiltersController          moreFiltersController;
        private AdvancedAutomationFilterController advancedAutomationFilter;

        /// <summary>
        /// Used by every run; it is cleared on new clash data and on reset-all, so the next run
        /// starts without cached state.
        /// </summary>
        private AsyncFiltersCache cache = new AsyncFiltersCache();

        /// <summary>
        /// Receives the hotkey consumer of every filter that has one; Consume and Fill delegate to
        /// it.
        /// </summary>
        private input2.tools.ConsumersQueueOrederedByInteractions hotkeysQueue = new input2.tools.ConsumersQueueOrederedByInteractions("Results: Filters Controller");

        /// <summary>
        /// Subscribes to reset, language, project, scene and link events before InitFilters. The
        /// gesture-blocker callback is set up afterwards because it reads moreFiltersController,
        /// which InitFilters creates.
        /// </summary>
        public FiltersController(FiltersCore core, FiltersPanel view, List<ClashBase> clashDatas)
        {
            this.core = core;
            this.view = view;
            this.clashDatas = clashDatas;

            view.SetResetAvailable(false);
            view.OnResetRequested += ResetAll;

            aux.LSingleton<Localization.LocalizationImpl>.Instance.OnLanguageWasChanged += RefreshLocale;

            LoadedProject.OnProjectWasChanged += HandleLoadedProjectChanged;

            SceneLoader.Instance.SceneLoaded += HandleSceneLoaded;
            SceneLoader.Instance.SceneClosed += HandleSceneClosed;
            Scene3DHelperShared.OnLoadedLinksChanged += Scene3DHelper_OnLoadedLinksChanged;

            InitFilters();

            dynamicGestureBlockers.Init(GetActiveGesturesBlockers);
            dynamicGestureBlockers.SetActive(true);
        }


        /// <summary>
        /// Returns the handler that collects active blockers through GetActiveGesturesBlockers when
        /// queried.
        /// </summary>
        public IGestureHandler GetGesturesBlockers()
        {
            return dynamicGestureBlockers;
        }

        /// <summary>
        /// The dropdown's blockers are added first, then those of active filters only; inactive
        /// filters add nothing.
        /// </summary>
        private void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            moreFiltersController.GetActiveGesturesBlockers(list);

            foreach (IFilterController filter in allFilters)
            {
                if (filter.IsActive)
                {
                    filter.GetActiveGesturesBlockers(list);
                }
            }
        }

        /// <summary>
        /// Only the basic filters are activated here, into basicFiltersArea; the others are handed
        /// to MoreFiltersController. Every filter is subscribed to Filter_OnSelectionChanged, so a
        /// change in any of them queues a new run.
        /// </summary>
        private void InitFilters()
        {
            List<IFilterController> basicFilters = new List<IFilterController>()
            {
                CreateSearchFilter(),
                CreateClashingStateFilter(),
                CreateIsNewFilter(),
                CreateStatusFilter(),
            };

            selectionFilter = CreateSelectionFilter();
            basicFilters.Add(selectionFilter);

            basicFilters.Add(CreateSearchSetFilter());

            // Kept in fields because clash-test changes refresh their data directly.
            gridFilter = CreateGridFilter();                 basicFilters.Add(gridFilter);
            levelFilter = CreateLevelFilter();               basicFilters.Add(levelFilter);

            List<IFilterController> moreFilters = new List<IFilterController>()
            {
                CreateGroupingFilter(),
                CreateLinkedToIssueFilter(),
                CreatePriorityFilter(),
                CreateAssigneeFilter(),
                CreateTagsFilter(),
            };
            ignoredByFilter = CreateIgnoredByFilter();       moreFilters.Add(ignoredByFilter);
            moreFilters.Add(CreateStampsFilter());
            moreFilters.Add(CreateDeadlineFilter());

            roomFilter  = CreateRoomFilter();               moreFilters.Add(roomFilter);
            areaFilter  = CreateAreaFilter();               moreFilters.Add(areaFilter);
            spaceFilter = CreateSpaceFilter();              moreFilters.Add(spaceFilter);
            zoneFilter  = CreateZoneFilter();               moreFilters.Add(zoneFilter);

            advancedAutomationFilter = CreateAARuleFilter();moreFilters.Add(advancedAutomationFilter);

            moreFiltersController = new MoreFiltersController(
                                            moreFilters,
                                            view.moreFiltersDropdown,
                                            view.prefabs.listFilterItems.simpleItem,
                                            view.prefabs.listFilterCommon.delimiter,
                                            view.extraFiltersArea, view.overlaysArea);

            allFilters.AddRange(basicFilters);
            allFilters.AddRange(moreFilters);

            foreach (IFilterController filter in allFilters)
            {
                filter.OnSelectionChanged += Filter_OnSelectionChanged;

                if (filter.HotkeysConsumer != null)
                    hotkeysQueue.Register(filter.HotkeysConsumer);
            }

            foreach (IFilterController filter in basicFilters)
            {
                filter.Activate(view.basicFiltersArea, view.overlaysArea);
            }

            // Moving the dropdown to the last sibling makes Unity draw it above the widgets added
            // before it.
            view.moreFiltersDropdown.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Forwarded only to the selection filter.
        /// </summary>
        public void ProcessWindowActivated()
        {
            selectionFilter.ProcessWindowActivated();
        }

        public void ProcessSceneVisualStateChange(SceneBuilder.ChangedVisualState visualStateChanged, bool isWindowActive)
        {
            selectionFilter.ProcessSceneVisualStateChange(visualStateChanged, isWindowActive);
        }

        /// <summary>
        /// Levels and grids are refreshed only when the test does not use custom models for them.
        /// For example, a custom level model with default grid models refreshes only the grids and
        /// then reruns filtering.
        /// </summary>
        public void ProcessVisualTabModelChanged(TestPanel.ClashTestDataWrapper currentTest)
        {
            bool refreshLevels = !TestPanel.ClashTestHelper.IsCustomLevelModel(currentTest);
            bool refreshGrids  = !TestPanel.ClashTestHelper.IsCustomGridModels(currentTest);

            RefreshClashTestDependantFields(currentTest, refreshLevels, refreshGrids);
        }

        /// <summary>
        /// A new test refreshes both levels and grids. The advanced automation filter then decides
        /// from the test GUID whether to reset.
        /// </summary>
        public void ProcessClashTestChanged(TestPanel.ClashTestDataWrapper currentTest)
        {
            RefreshClashTestDependantFields(currentTest, true, true);
            advancedAutomationFilter.CurrentTestsChanged(currentTest);
        }

        /// <summary>
        /// changedFields is a bit set. For example, LevelModel | IssueAutomation refreshes levels,
        /// skips grids, reruns filtering and notifies the advanced automation filter.
        /// </summary>
        public void ProcessClashTestFieldsChanged(TestPanel.ClashTestDataWrapper currentTest, ClashTestsManager.eClashTestChangedField changedFields)
        {
            bool refreshLevels = (changedFields & ClashTestsManager.eClashTestChangedField.LevelModel) != 0;
            bool refreshGrids  = (changedFields & ClashTestsManager.eClashTestChangedField.GridModels) != 0;
            bool advancedIssueAutomationFieldChanged = (changedFields & ClashTestsManager.eClashTestChangedField.IssueAutomation) != 0;

            RefreshClashTestDependantFields(currentTest, refreshLevels, refreshGrids);

            if (advancedIssueAutomationFieldChanged)
                advancedAutomationFilter.CurrentTestIssueAutomationFieldChanged(currentTest);
        }

        /// <summary>
        /// Data-dependent filters are refreshed from the current clash list, and the cache is
        /// cleared before the rerun so nothing cached from the old data carries over.
        /// </summary>
        public void ProcessClashDatasChanged()
        {
            selectionFilter.ProcessClashDatasChanged();
            ignoredByFilter.RefreshDataFromClashes(clashDatas);
            zoneFilter.RefreshDataFromClashes(clashDatas);
            cache.Reset();
            RunFiltersWithCurrentCache();
        }

        /// <summary>
        /// No run is queued when neither levels nor grids were refreshed.
        /// </summary>
        private void RefreshClashTestDependantFields(TestPanel.ClashTestDataWrapper currentTest, bool refreshLevels, bool refreshGrids)
        {
            // refresh levels and grids only if they are taken from Clash Tests models
            if (refreshGrids)   gridFilter.RefreshDataByCurrentTest(currentTest);
            if (refreshLevels) levelFilter.RefreshDataByCurrentTest(currentTest);

            // then filter data
            if (refreshLevels || refreshGrids)
                RunFiltersWithCurrentCache();
        }

        /// <summary>
        /// Each filter is relabelled for the new language, then the dropdown.
        /// </summary>
        private void RefreshLocale()
        {
            foreach (IFilterController filter in allFilters) filter.RefreshLocale();
            moreFiltersController.RefreshLocale();
        }

        /// <summary>
        /// Always resets every active filter; the grid, level and ignored-by data are also cleared
        /// only when no project is loaded.
        /// </summary>
        private void HandleLoadedProjectChanged(ralveto.Project from, ralveto.Project to)
        {
            ResetAll();

            if (to == null)
            {
                gridFilter.ResetData();
                levelFilter.ResetData();
                ignoredByFilter.ResetData();
            }
        }

        /// <summary>
        /// Room, area and space filters reload their scene-based items when links change; the area
        /// filter does so only while active.
        /// </summary>
        private void Scene3DHelper_OnLoadedLinksChanged()
        {
            areaFilter.TryRefreshSceneBasedData();
            roomFilter.TryRefreshSceneBasedData();
            spaceFilter.TryRefreshSceneBasedData();
        }

        /// <summary>
        /// Same refresh as for link changes, run after a scene loads.
        /// </summary>
        private void HandleSceneLoaded()
        {
            areaFilter.TryRefreshSceneBasedData();
            roomFilter.TryRefreshSceneBasedData();
            spaceFilter.TryRefreshSceneBasedData();
        }

        /// <summary>
        /// Same refresh again, run after a scene closes.
        /// </summary>
        private void HandleSceneClosed()
        {
            areaFilter.TryRefreshSceneBasedData();
            roomFilter.TryRefreshSceneBasedData();
            spaceFilter.TryRefreshSceneBasedData();
        }

        /// <summary>
        /// Inactive filters are skipped. The reset button's availability is updated from the core
        /// before the single run queued at the end.
        /// </summary>
        private void ResetAll()
        {
            cache.Reset();

            foreach (IFilterController filter in allFilters)
            {
                if (!filter.IsActive)
                    continue;

                filter.Reset();
            }

            view.SetResetAvailable(core.HasAnyFilterActive);
            RunFiltersWithCurrentCache();
        }

        /// <summary>
        /// Each factory pairs a core filter from FiltersCore with a new presenter built from the
        /// panel's prefabs; the search filter reuses view.filterView instead.
        /// </summary>
        private IFilterController CreateSearchFilter()
        {
            return new SearchFilterController(core.SearchFilter, view.filterView);
        }

        private IFilterController CreateClashingStateFilter()
        {
            ClashingStateFilterPresenter presenter = new ClashingStateFilterPresenter(view.prefabs.listFilterItems.clashingStateItem, view.prefabs);
            return new ClashingStateFilterController(core.ClashingStateFilter, presenter);
        }

        private IFilterController CreateIsNewFilter()
        {
            IsNewFilterPresenter presenter = new IsNewFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            return new IsNewFilterController(core.IsNewFilter, presenter);
        }

        private IFilterController CreateStatusFilter()
        {
            StatusFilterPresenter presenter = new StatusFilterPresenter(view.prefabs.listFilterItems.statusItem, view.prefabs);
            return new StatusFilterController(core.StatusFilter, presenter);
        }

        private IFilterController CreateGroupingFilter()
        {
            GroupingFilterPresenter presenter = new GroupingFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            return new GroupingFilterController(core.GroupingFilter, presenter);
        }

        private IFilterController CreateLinkedToIssueFilter()
        {
            LinkedToIssueFilterPresenter presenter = new LinkedToIssueFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            return new LinkedToIssueFilterController(core.LinkedToIssueFilter, presenter);
        }

        private IFilterController CreatePriorityFilter()
        {
            PriorityFilterPresenter presenter = new PriorityFilterPresenter(view.prefabs.listFilterItems.priorityItem, view.prefabs);
            return new PriorityFilterController(core.PriorityFilter, presenter);
        }

        private IFilterController CreateAssigneeFilter()
        {
            AssigneeFilterPresenter presenter = new AssigneeFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            return new AssigneeFilterController(core.AssigneeFilter, presenter);
        }

        private IFilterController CreateTagsFilter()
        {
            TagsFilterPresenter presenter = new TagsFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            return new TagsFilterController(core.TagsFilter, presenter);
        }

        private IgnoredByFilterController CreateIgnoredByFilter()
        {
            IgnoredByFilterPresenter presenter = new IgnoredByFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            return new IgnoredByFilterController(core.IgnoredByFilter, presenter);
        }

        private IFilterController CreateStampsFilter()
        {
            StampFilterPresenter presenter = new StampFilterPresenter(view.prefabs.listFilterItems.stampItem, view.prefabs);
            return new StampFilterController(core.StampFilter, presenter);
        }

        /// <summary>
        /// The deadline presenter uses the header and date dropdown prefabs rather than a list
        /// item.
        /// </summary>
        private IFilterController CreateDeadlineFilter()
        {
            DeadlineFilterPresenter presenter = new DeadlineFilterPresenter(view.prefabs.header, view.prefabs.dateDropdown);
            return new DeadlineFilterController(core.DeadlineFilter, presenter);
        }


        /// <summary>
        /// The selection filter gets a combined flag that is true while selection is changing or a
        /// filter run executes.
        /// </summary>
        private SelectionFilterController CreateSelectionFilter()
        {
            SelectionFilterPresenter presenter = new SelectionFilterPresenter(view.prefabs);
            AnyTrueProps awaitProps = new AnyTrueProps(
                                        ClashHelper.IsChangingSelectionProp,
                                        areFiltersRunningProp);

            return new SelectionFilterController(core.SelectionFilter, presenter, awaitProps);
        }

        private IFilterController CreateSearchSetFilter()
        {
            SearchSetFilterPresenter presenter = new SearchSetFilterPresenter(view.prefabs);
            return new SearchSetFilterController(core.SearchSetFilter, presenter);
        }

        private GridFilterController CreateGridFilter()
        {
            GridFilterPresenter presenter = new GridFilterPresenter(view.prefabs);
            return new GridFilterController(core.GridFilter, presenter);
        }

        private LevelFilterController CreateLevelFilter()
        {
            LevelFilterPresenter presenter = new LevelFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            return new LevelFilterController(core.LevelFilter, presenter);
        }

        private RoomFilterController CreateRoomFilter()
        {
            RoomFilterPresenter presenter = new RoomFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            return new RoomFilterController(core.RoomFilter, presenter);
        }

        private AreaFilterController CreateAreaFilter()
        {
            AreaFilterPresenter presenter = new AreaFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            return new AreaFilterController(core.AreaFilter, presenter);
        }

        private SpaceFilterController CreateSpaceFilter()
        {
            SpaceFilterPresenter presenter = new SpaceFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            return new SpaceFilterController(core.SpaceFilter, presenter);
        }

        private ZoneFilterController CreateZoneFilter()
        {
            ZoneFilterPresenter presenter = new ZoneFilterPresenter(view.prefabs.listFilterItems.simpleItem, view.prefabs);
            return new ZoneFilterController(core.ZoneFilter, presenter);
        }

        /// <summary>
        /// Uses core.RuleFilter as the advanced automation core filter.
        /// </summary>
        private AdvancedAutomationFilterController CreateAARuleFilter()
        {
            AdvancedAutomationFilterPresenter presenter
                = new AdvancedAutomationFilterPresenter(view.prefabs);

            return new AdvancedAutomationFilterController(core.RuleFilter, presenter);
        }


        /// <summary>
        /// Every filter's selection change queues a run and updates whether Reset is offered.
        /// </summary>
        private void Filter_OnSelectionChanged()
        {
            RunFiltersWithCurrentCache();
            view.SetResetAvailable(core.HasAnyFilterActive);
        }

        /// <summary>
        /// Queues the cancellable overload below on SceneOperationsQueue under a descriptive label
        /// instead of running it inline.
        /// </summary>
        private void RunFiltersWithCurrentCache()
        {
            SceneOperationsQueue.Instance.EnqueueThreadingOperation(
                $"CD Results - {nameof(RunFiltersWithCurrentCache)}", RunFiltersWithCurrentCache);
        }

        /// <summary>
        /// areFiltersRunningProp stays set for the whole run, so the selection filter's combined
        /// flag is true meanwhile.
        /// </summary>
        private async System.Threading.Tasks.Task RunFiltersWithCurrentCache(System.Threading.CancellationToken cancelToken)
        {
            // If ProcessFilter throws or is cancelled, the flag is still cleared and OnEndFiltering
            // is still raised.
            areFiltersRunningProp.Value = true;
            try
            {
                await core.ProcessFilter(cancelToken, clashDatas, cache);
            }
            finally
            {
                areFiltersRunningProp.Value = false;

                OnEndFiltering?.Invoke();
            }
        }

        /// <summary>
        /// Reports active unconditionally.
        /// </summary>
        bool input2.IToggleConsumer.IsActive => true;

        /// <summary>
        /// Input reaches the filters' hotkey consumers only through the queue.
        /// </summary>
        public void Consume(input2.IReusableData inputData)
        {
            hotkeysQueue.Consume(inputData);
        }

        public void Fill(input2.Input2Log log)
        {
            hotkeysQueue.Fill(log);
        }
    }
}
