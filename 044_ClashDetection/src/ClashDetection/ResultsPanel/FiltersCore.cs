/*
 * Owns one instance of every results-panel filter and runs them over a list of clashes. The
 * constructor sorts the filters into simple ones, run synchronously per clash, and async ones, run
 * over the whole list. It also builds the combined list used for state checks and reset, and the
 * scoped ones found by type among them. ProcessFilter clears every filtered flag, applies the
 * simple filters, then the async filters, then hides groups left with no visible child. Filters
 * only set flags, so the clearing step has to come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ClashDetection.ResultsPanel
{
    /// <summary>
    /// A layer of stuff designed to generalize filters chaos
    /// Contains all filters
    /// Processes all filters
    /// Acts as a container for filters settings
    /// </summary>
    public class FiltersCore
    {
        public bool HasAnyFilterActive => allFilters.Any(x => !x.IsDefaultState);
        /// <summary>
        /// An active search filter counts as a subclash filter by itself; otherwise a scoped filter
        /// counts only when it has a selection and Subclashes scope.
        /// </summary>
        public bool HasAnySubclashFilterActive
        {
            get
            {
                if (SearchFilter.IsDefaultState)
                {
                    return scopedFilters.Any(x => x.Scope == ClashResultFilterScope.Subclashes && !x.IsDefaultState);
                }

                return true;
            }
        }

        public SearchCoreFilter SearchFilter = new SearchCoreFilter();
        public ClashingStateCoreFilter ClashingStateFilter = new ClashingStateCoreFilter();
        public IsNewCoreFilter IsNewFilter = new IsNewCoreFilter();
        public StatusCoreFilter StatusFilter = new StatusCoreFilter();
        public GroupingCoreFilter GroupingFilter = new GroupingCoreFilter();
        public LinkedToIssueCoreFilter LinkedToIssueFilter = new LinkedToIssueCoreFilter();
        public PriorityCoreFilter PriorityFilter = new PriorityCoreFilter();
        public AssigneeCoreFilter AssigneeFilter = new AssigneeCoreFilter();
        public TagsCoreFilter TagsFilter = new TagsCoreFilter();
        public IgnoredByCoreFilter IgnoredByFilter = new IgnoredByCoreFilter();
        public StampCoreFilter StampFilter = new StampCoreFilter();
        public DeadlineCoreFilter DeadlineFilter = new DeadlineCoreFilter();
        public SelectionCoreFilter SelectionFilter = new SelectionCoreFilter();
        public SearchSetCoreFilter SearchSetFilter = new SearchSetCoreFilter();
        public GridCoreFilter GridFilter = new GridCoreFilter();
        public LevelCoreFilter LevelFilter = new LevelCoreFilter();
        public RoomCoreFilter RoomFilter = new RoomCoreFilter();
        public AreaCoreFilter AreaFilter = new AreaCoreFilter();
        public SpaceCoreFilter SpaceFilter = new SpaceCoreFilter();
        public ZoneCoreFilter ZoneFilter = new ZoneCoreFilter();
        public AdvancedAutomationCoreFilter RuleFilter = new AdvancedAutomationCoreFilter();


        readonly List<ICoreFilter> allFilters = new List<ICoreFilter>();
        readonly List<ISimpleCoreFilter> simpleFilters = new List<ISimpleCoreFilter>();
        readonly List<IAsyncCoreFilter> asyncFilters = new List<IAsyncCoreFilter>();
        readonly List<IScopedCoreFilter> scopedFilters = new List<IScopedCoreFilter>();

        public FiltersCore()
        {
            // The order here is the order the filters run in, since the per-clash loop stops at
            // the first filter that hides the clash.
            simpleFilters.Add(SearchFilter);
            simpleFilters.Add(ClashingStateFilter);
            simpleFilters.Add(IsNewFilter);
            simpleFilters.Add(StatusFilter);
            simpleFilters.Add(GroupingFilter);
            simpleFilters.Add(LinkedToIssueFilter);
            simpleFilters.Add(PriorityFilter);
            simpleFilters.Add(AssigneeFilter);
            simpleFilters.Add(TagsFilter);
            simpleFilters.Add(IgnoredByFilter);
            simpleFilters.Add(StampFilter);
            simpleFilters.Add(DeadlineFilter);
            simpleFilters.Add(GridFilter);
            simpleFilters.Add(LevelFilter);
            simpleFilters.Add(RoomFilter);
            simpleFilters.Add(AreaFilter);
            simpleFilters.Add(SpaceFilter);
            simpleFilters.Add(ZoneFilter);
            simpleFilters.Add(RuleFilter);
                                  
            allFilters.AddRange(simpleFilters);

            asyncFilters.Add(SelectionFilter);
            asyncFilters.Add(SearchSetFilter);

            allFilters.AddRange(asyncFilters);

            // Scoped filters are picked by interface from both lists, so a new filter implementing
            // IScopedCoreFilter joins this list without further code.
            foreach (var filter in allFilters)
            {
                if (filter is IScopedCoreFilter scoped)
                {
                    scopedFilters.Add(scoped);
                }
            }
        }

        /// <summary>
        /// cache defaults to null and is passed unchanged to every async filter.
        /// </summary>
        public async Task ProcessFilter(CancellationToken cancelToken, List<ClashBase> clashDatas, AsyncFiltersCache cache = null)
        {
            ClearFilteredState(clashDatas);

            foreach (var clashData in clashDatas)
            {
                foreach (var filter in simpleFilters)
                {
                    // Filters with no selection are skipped, so FiltersCore calls a filter's
                    // ProcessFilter only while that filter is active.
                    if (filter.IsDefaultState)
                    {
                        continue;
                    }

                    filter.ProcessFilter(clashData);

                    // Once hidden, a clash can't be brought back by later filters, so the rest are
                    // skipped for it.
                    if (clashData.IsFiltered)
                    {
                        break;
                    }
                }
            }

            foreach (var filter in asyncFilters)
            {
                // Cancellation is checked between async filters; a cancelled run returns with
                // flags partly set and without the group pass below.
                if (cancelToken.IsCancellationRequested)
                {
                    return;
                }

                if (filter.IsDefaultState)
                {
                    continue;
                }

                await filter.ProcessFilter(cancelToken, clashDatas, cache);
            }

            if (HasAnyFilterActive)
            {
                foreach (var clashData in clashDatas)
                {
                    // Example: a group whose three children were all hidden by a Subclashes-scope
                    // filter is itself hidden here; a group with no children is left as is.
                    if (clashData is IClashGroupData groupData
                        && !groupData.IsFiltered
                        && groupData.Children.Count > 0
                        && groupData.Children.All(x => x.IsFiltered))
                        {
                            groupData.SetIsFiltered(true);
                        }
                }
            }
        }

        void ClearFilteredState(List<ClashBase> clashDatas)
        {
            foreach (var clash in clashDatas)
            {
                clash.SetIsFiltered(false);
                // Subclashes are reset too, since scoped filters hide children one by one.
                var subClashes = ClashDetectionDataHelper.TryGetSubclashes(clash);

                if (subClashes != null)
                {
                    foreach (var subClash in subClashes)
                    {
                        subClash.SetIsFiltered(false);
                    }
                }
            }
        }

        public void ResetAllFilters()
        {
            // The bool each Reset returns is ignored here.
            foreach (var filter in allFilters)
            {
                filter.Reset();
            }
        }
    }
}
