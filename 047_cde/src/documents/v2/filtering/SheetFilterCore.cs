/*
 * Singleton that combines every sheet filter. These are six fixed filters, a text/content search
 * filter, and one native filter per description key found on the project's sheets. A sheet passes
 * MatchFilter only if it passes the search filter when that is active, and every active filter.
 * Filter changes set a flag that Tick turns into one OnFilterValueChanged event. Loading a project
 * seeds the filter items from the current sheets and collectors and subscribes to their updates.
 * Unloading clears the filters and unsubscribes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;
using aux;
using ralveto;
using static ralveto.Project;
using static ralveto.Utils;


namespace documents.v2.filtering
{
    public class SheetFilterCore
    {
        /// <summary>
        /// Public toggle for content search; each change is pushed into the search filter.
        /// </summary>
        public readonly EventedProperty<bool> SearchByContentEnabled = new EventedProperty<bool>();
        /// <summary>
        /// Raised after the search filter reports new results, once the active state has been
        /// recomputed.
        /// </summary>
        public event Action OnFilterByContentChanged;
        /// <summary>
        /// Deferred, and raised only from Tick.
        /// </summary>
        public event Action OnFilterValueChanged;
        /// <summary>
        /// Raised when sheet descriptions produce at least one new native filter.
        /// </summary>
        public event Action OnFiltersListChanged;

        private readonly List<SheetFilterBase> allFilters = new List<SheetFilterBase>();

        private FilterByContent searchFilter;
        private readonly EventedProperty<bool> searchByContentEnabled = new EventedProperty<bool>();

        /// <summary>
        /// One native filter per description key, and each key maps to exactly one filter.
        /// </summary>
        private readonly Dictionary<string, SheetFilterNative> nativeFiltersMap = new Dictionary<string, SheetFilterNative>();
        /// <summary>
        /// Fixed filters sit before this index in allFilters and native filters from it onward;
        /// Clear relies on this split.
        /// </summary>
        private int nativeFiltersStartIndex;

        public static SheetFilterCore Instance => LSingleton<SheetFilterCore>.Instance;

        public bool IsActive => anyFilterActive || searchFilterActive;

        /// <summary>
        /// Cached, and recomputed only when some filter raises OnChanged or the search filter
        /// reports a change.
        /// </summary>
        private bool anyFilterActive { get; set; }
        private bool searchFilterActive => searchFilter.IsActive;

        public string SearchString
        {
            get => searchFilter.StringRequest;
            set => searchFilter.StringRequest = value;
        }

        public IReadOnlyList<SheetFilterBase> AllFilters => allFilters;

        public SheetFilterBySourceFile filterBySourceFile { get; private set; }

        public SheetFilterByTag filterByTag { get; private set; }

        public SheetFilterByUpdateDate filterByUpdateDate { get; private set; }

        public SheetFilterByHasLocalChanges filterByHasLocalChanges { get; private set; }

        public SheetFilterByHasOverlay filterByHasOverlay { get; private set; }
        public SheetFilterByHasIssue filterByHasIssue { get; private set; }

        /// <summary>
        /// Set by change handlers and consumed by Tick.
        /// </summary>
        private bool filtersChanged;

        public SheetFilterCore()
        {
            BuildStaticFilters();
            // Must run after BuildStaticFilters, because Init reads the search filter.
            Init();
        }

        /// <summary>
        /// Merges changes: for example, three filter changes before one Tick raise a single event.
        /// </summary>
        public void Tick()
        {
            if (!filtersChanged)
                return;

            filtersChanged = false;
            OnFilterValueChanged?.Invoke();
        }

        private void BuildStaticFilters()
        {
            filterBySourceFile = new SheetFilterBySourceFile();
            filterByTag = new SheetFilterByTag();
            filterByUpdateDate = new SheetFilterByUpdateDate();
            filterByHasLocalChanges = new SheetFilterByHasLocalChanges();
            filterByHasOverlay = new SheetFilterByHasOverlay();
            filterByHasIssue = new SheetFilterByHasIssue();

            RegisterFilter(filterBySourceFile);
            RegisterFilter(filterByTag);
            RegisterFilter(filterByUpdateDate);
            RegisterFilter(filterByHasLocalChanges);
            RegisterFilter(filterByHasOverlay);
            RegisterFilter(filterByHasIssue);

            // Recorded after the six fixed registrations, so native filters start at index 6.
            nativeFiltersStartIndex = allFilters.Count;

            searchFilter = new FilterByContent();
            searchFilter.OnFilterEventChanged += FilterByContentChanged;
        }

        private void Init()
        {
            // On every project switch, the old state is torn down first; loading follows only when
            // the new project is not null.
            LoadedProject.OnProjectWasChanged += (from, to) =>
            {
                using (new LogStopwatch("Sheet filters - Handler project unloaded", disabled: true))
                {
                    OnProjectUnloaded();
                }

                if (to != null)
                {
                    using (new LogStopwatch("Sheet filters - Handler project loaded", disabled: true))
                    {
                        OnProjectLoaded();
                    }
                }
            };

            // The value is assigned before subscribing, so the initial copy does not call back
            // into the search filter.
            SearchByContentEnabled.Value = searchFilter.FilterByContentEnabled;
            SearchByContentEnabled.OnChanged += (v) =>
            {
                searchFilter.SetFilterByContentEnabled(v);
            };
        }

        /// <summary>
        /// A null sheet fails even with no filters active. With nothing active every sheet passes;
        /// otherwise the first failing check rejects the sheet.
        /// </summary>
        public bool MatchFilter(Sheet sheet, string sheetDescription)
        {
            if (sheet == null)
                return false;

            if (!IsActive)
            {
                return true;
            }

            if (searchFilter.IsActive)
            {
                if (!searchFilter.PassFilter(sheet, sheetDescription))
                {
                    return false;
                }
            }

            if (anyFilterActive)
            {
                foreach (var filter in allFilters)
                {
                    if (!filter.IsActive)
                        continue;

                    if (!filter.PassFilter(sheet))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// A folder fails whenever any sheet filter is active. Otherwise only its name is checked
        /// against the search, without a description.
        /// </summary>
        public bool MatchFolderFilter(string name)
        {
            if (anyFilterActive)
                return false;

            return searchFilter.PassFilterByName(name, null);
        }

        /// <summary>
        /// Does nothing if no filter is active. Otherwise it clears the search, which starts the
        /// search filter's own update, and resets every filter. Listeners hear about it on the next
        /// Tick.
        /// </summary>
        public void ResetFilters()
        {
            if (!IsActive)
                return;

            SearchString = string.Empty;

            foreach (var filter in allFilters)
            {
                filter.Reset();
            }

            filtersChanged = true;
        }

        public void ResetFilter(SheetFilterBase filter)
        {
            if (!filter.IsActive)
                return;

            filter.Reset();
            filtersChanged = true;
        }

        /// <summary>
        /// Updates the active state first, so listeners of the content event see current values.
        /// </summary>
        private void FilterByContentChanged()
        {
            FilterValueChangedHandler();
            OnFilterByContentChanged?.Invoke();
        }

        private void FilterValueChangedHandler()
        {
            anyFilterActive = allFilters.Exists((SheetFilterBase f) => f.IsActive);
            filtersChanged = true;
        }

        /// <summary>
        /// The pooled sheet list is returned when the using block ends. Native filters are built
        /// from the current sheets before sheet events are subscribed. Each collector's current
        /// values are loaded into its filter before subscribing to its additions.
        /// </summary>
        private void OnProjectLoaded()
        {
            using (SheetsHelper.GetSheetsPooled(out var sheets))
            {
                RefreshNativeFilters(sheets);

                var sheetsEventDispatcher = LSingleton<SheetsEventDispatcher>.Instance;
                sheetsEventDispatcher.OnAddedSheets += SheetsAddedHandler;
                // Both added and changed sheets only add keys and values; native filters lose
                // items only through Clear.
                sheetsEventDispatcher.OnChangedSheets += SheetsChangedHandler; ;

                var dateCollector = LSingleton<LastSheetRevisionUpdateDatesCollector>.Instance;
                LastSheetRevisionUpdateDatesCollectorAddedHandler(dateCollector.Dates);
                dateCollector.OnAdded += LastSheetRevisionUpdateDatesCollectorAddedHandler;
                dateCollector.OnFullRefreshed += LastSheetRevisionUpdateDatesCollectorFullRefreshHandler;

                var tagsCollector = LSingleton<SheetsTagsCollector>.Instance;
                TagsCollectorAddedHandler(tagsCollector.Tags);
                tagsCollector.OnAdded += TagsCollectorAddedHandler;
                tagsCollector.OnFullRefreshed += TagsCollectorFullRefreshHandler;

                var sourceReferencesCollector = LSingleton<SheetSourceFileCollector>.Instance;
                SourceFileCollectorAddedHandler(sourceReferencesCollector.SourceFiles);
                // The source-file collector is only hooked for additions here, with no
                // full-refresh handler.
                sourceReferencesCollector.OnAdded += SourceFileCollectorAddedHandler;
            }
        }

        private void OnProjectUnloaded()
        {
            // Filters are cleared first, then every handler subscribed on load is removed.
            Clear();

            var dateCollector = LSingleton<LastSheetRevisionUpdateDatesCollector>.Instance;
            dateCollector.OnAdded -= LastSheetRevisionUpdateDatesCollectorAddedHandler;
            dateCollector.OnFullRefreshed -= LastSheetRevisionUpdateDatesCollectorFullRefreshHandler;

            var tagsCollector = LSingleton<SheetsTagsCollector>.Instance;
            tagsCollector.OnAdded -= TagsCollectorAddedHandler;
            tagsCollector.OnFullRefreshed -= TagsCollectorFullRefreshHandler;

            var sourceReferenceCollector = LSingleton<SheetSourceFileCollector>.Instance;
            sourceReferenceCollector.OnAdded -= SourceFileCollectorAddedHandler;

            var sheetsEventDispatcher = LSingleton<SheetsEventDispatcher>.Instance;
            sheetsEventDispatcher.OnAddedSheets -= SheetsAddedHandler;
            sheetsEventDispatcher.OnChangedSheets -= SheetsChangedHandler; ;
        }

        private void SheetsAddedHandler(PooledReadonlySheetCollection addedSheets)
        {
            RefreshNativeFilters(addedSheets.list);
        }

        private void SheetsChangedHandler(PooledReadonlySheetCollection changedSheets)
        {
            RefreshNativeFilters(changedSheets.list);
        }

        /// <summary>
        /// OnFiltersListChanged fires at most once per batch, and only if some sheet created a new
        /// filter.
        /// </summary>
        private void RefreshNativeFilters(IReadOnlyCollection<Sheet> refreshBySheets)
        {
            bool refreshed = false;
            foreach (var item in refreshBySheets)
            {
                refreshed |= RefreshFiltersBySheet(item);
            }
            if (refreshed)
            {
                OnFiltersListChanged?.Invoke();
            }
        }

        /// <summary>
        /// Returns true only when a new key created a new filter; adding values to existing filters
        /// does not count. Example: descriptions {Name:"A1", Level:"2"} with no Level filter yet
        /// skip Name, build a Level filter, add "2" and return true.
        /// </summary>
        private bool RefreshFiltersBySheet(Sheet sheet)
        {
            bool refreshed = false;

            // Sheets without description data add nothing.
            if (sheet.sheet?.desc?.descriptions == null)
                return refreshed;

            foreach (var pair in sheet.GetDescriptions())
            {
                if (IgnoreDescriptionKey(pair.Key))
                    continue;

                // Keys with null values get no filter and no item.
                if (pair.Value == null)
                    continue;

                if (!nativeFiltersMap.TryGetValue(pair.Key, out var filter))
                {
                    refreshed = true;
                    filter = BuildNativeFilter(pair.Key);
                    nativeFiltersMap[pair.Key] = filter;
                }

                filter.AddItem(pair.Value);
            }

            return refreshed;
        }

        private SheetFilterNative BuildNativeFilter(string key)
        {
            var res = new SheetFilterNative(nameKey: key);
            RegisterFilter(res);
            return res;
        }

        /// <summary>
        /// Matches "name" in any letter case, such as "Name" or "NAME".
        /// </summary>
        private static bool IgnoreDescriptionKey(string key)
        {
            return key.ToLower() == "name";
        }

        private void LastSheetRevisionUpdateDatesCollectorAddedHandler(IReadOnlyCollection<DateTime> addedDateTimes)
        {
            filterByUpdateDate.AddItems(addedDateTimes);
        }

        /// <summary>
        /// Clear re-adds the Pending item, and the collector's full current date list is then
        /// loaded.
        /// </summary>
        private void LastSheetRevisionUpdateDatesCollectorFullRefreshHandler()
        {
            filterByUpdateDate.Clear();
            LastSheetRevisionUpdateDatesCollectorAddedHandler(LSingleton<LastSheetRevisionUpdateDatesCollector>.Instance.Dates);
        }

        private void TagsCollectorAddedHandler(IReadOnlyCollection<string> addedTags)
        {
            filterByTag.AddItems(addedTags);
        }

        private void TagsCollectorFullRefreshHandler()
        {
            filterByTag.Clear();
            filterByTag.AddItems(LSingleton<SheetsTagsCollector>.Instance.Tags);
        }

        private void SourceFileCollectorAddedHandler(IReadOnlyCollection<string> addedSourceFiles)
        {
            filterBySourceFile.AddItems(addedSourceFiles);
        }

        /// <summary>
        /// Fixed filters are cleared in place. Native filters are removed from the end back to the
        /// start index, so earlier indexes stay valid while items are removed. The search text and
        /// the content-search toggle are reset as well.
        /// </summary>
        private void Clear()
        {
            for (int i = 0; i < nativeFiltersStartIndex; i++)
            {
                allFilters[i].Clear();
            }
            for (int i = allFilters.Count - 1; i >= nativeFiltersStartIndex; i--)
            {
                RemoveFilter(allFilters[i]);
            }

            nativeFiltersMap.Clear();
            SearchString = string.Empty;
            SearchByContentEnabled.Value = false;
        }

        /// <summary>
        /// The subscription keeps anyFilterActive and the change flag current whenever this filter
        /// changes.
        /// </summary>
        private void RegisterFilter(SheetFilterBase filter)
        {
            allFilters.Add(filter);
            filter.OnChanged += FilterValueChangedHandler;
        }

        /// <summary>
        /// Unsubscribing stops removed native filters from raising further changes.
        /// </summary>
        private void RemoveFilter(SheetFilterBase filter)
        {
            allFilters.Remove(filter);
            filter.OnChanged -= FilterValueChangedHandler;
        }
    }
}
