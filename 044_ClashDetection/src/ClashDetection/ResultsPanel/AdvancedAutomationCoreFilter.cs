/*
 * Filters clashes by the advanced automation rules a user selects, using the automator's cached
 * per-clash results rather than evaluating rules here. RecalculateCache refreshes item locations
 * on each clash and queues the automator run as a background operation. ProcessFilter then reads
 * the automator's status, rule and location-tag verdict for a clash and sets its filtered flag
 * from the selected rule wrappers and the list mode. The selection set and the mode are shared
 * state, changed through RefreshSelection, SetMode and Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Threading;
using Evvirel.Clashes;
using static ralveto.Project.Props5;

namespace ClashDetection.ResultsPanel
{
    /// <summary>
    /// A more simple solution for advanced rules (filter just on our own caches)
    /// </summary>
    public class AdvancedAutomationCoreFilter : ISimpleCoreFilter
    {
        private const ListFilterMode DefaultFilterMode = ListFilterMode.Any;
        protected static SceneBuilder.ITreeModel treeModel => SceneBuilder.Instance?.TreeModel;

        public ListFilterMode FilterMode => mode;
        public bool IsDefaultState => selectedRules.Count == 0;

        private readonly AdvancedClashAutomator automator;
        /// <summary>
        /// Selected rule wrappers; a HashSet, so adding the same wrapper twice keeps one entry.
        /// FiltersCore skips this filter while the set is empty.
        /// </summary>
        private readonly HashSet<IAdvancedAutomationRuleWrapper> selectedRules = new HashSet<IAdvancedAutomationRuleWrapper>();
        private ListFilterMode mode;
        private List<EntityID> entitiesBuffer = new List<EntityID>();

        public AdvancedAutomationCoreFilter()
        {
            // The automator tells clashes apart by GUID through the comparer below.
            automator = new AdvancedClashAutomator(new ClashComparator());
        }

        /// <summary>
        /// Clash data that is not a ClashBase is only logged, and its filtered flag is left as it
        /// was.
        /// </summary>
        public void ProcessFilter(IClashData clashData)
        {
            if (clashData is ClashBase clashBase)
            {
                ProcessFilterOnCache(clashBase);
            }
            else
            {
                Debug.LogError("Advanced automation filter. Unknown type of clash");
            }
        }

        public void SetMode(ListFilterMode mode)
        {
            this.mode = mode;
        }

        /// <summary>
        /// Returns the live set, not a copy, so later selection changes show through it.
        /// </summary>
        public IEnumerable<IAdvancedAutomationRuleWrapper> GetSelection()
        {
            return selectedRules;
        }

        public void RefreshSelection(IEnumerable<IAdvancedAutomationRuleWrapper> rules, bool state)
        {
            foreach (var item in rules)
            {
                if (state)
                {
                    selectedRules.Add(item);
                }
                else
                {
                    selectedRules.Remove(item);
                }
            }
        }

        public bool Reset()
        {
            var stateChanged = ClearSelection()
                             | FilterMode != DefaultFilterMode;
            mode = DefaultFilterMode;
            return stateChanged;
        }

        private void ProcessFilterOnCache(ClashBase clashData)
        {
            // Whether the location tags exclude this clash, and whether the location rule is among
            // the selection; both feed the two branches below.
            bool isFilteredOutByLocationTags = automator.IsClashFilteredOutByLocationTags(clashData);
            bool isLocationFilterSelected = selectedRules
                .Any(ruleWrapper => ruleWrapper is AdvancedAutomationLocationWrapper);

            // The location rule stands for the clashes the location tags filter out: Any keeps
            // those; NoneOf hides them.
            void FilterByLocationOnly()
            {
                if (isFilteredOutByLocationTags)
                {
                    clashData.SetIsFiltered(mode == ListFilterMode.NoneOf);
                    return;
                }

                clashData.SetIsFiltered(mode == ListFilterMode.Any);
            }

            // Matches the clash's cached rule against the selection. Because && binds tighter than
            // ||, the test reads match && (not excluded by location tags || location rule
            // selected). Example: mode Any, rule R selected, clash resolved by R but excluded by
            // location tags, no location rule: the test fails, so the clash is filtered because
            // mode == Any.
            void FilterByLocationAndRules()
            {
                var (automatedClashStatus, Rule) = automator.GetClashStatusRule(clashData);
                if (automatedClashStatus == AdvancedClashAutomator.Status.ADVANCED_RULE)
                {
                    var match = selectedRules.Any(ruleWrapper => ruleWrapper.RuleEquals(Rule.Value));
                    if (match && !isFilteredOutByLocationTags || match && isLocationFilterSelected)
                    {
                        clashData.SetIsFiltered(mode == ListFilterMode.NoneOf);
                        return;
                    }

                    clashData.SetIsFiltered(mode == ListFilterMode.Any);
                    return;
                }

                if (automatedClashStatus == AdvancedClashAutomator.Status.DEFAULT_CONDITION)
                {
                    var match = selectedRules.Any(ruleWrapper => ruleWrapper.IsDefaultRule);
                    if (match && !isFilteredOutByLocationTags || match && isLocationFilterSelected)
                    {
                        clashData.SetIsFiltered(mode == ListFilterMode.NoneOf);
                        return;
                    }

                    clashData.SetIsFiltered(mode == ListFilterMode.Any);
                    return;
                }

                // Any other status hides the clash whatever the mode.
                clashData.SetIsFiltered(true);
            }

            // The location-only path runs only when the location rule is the single selection;
            // with other rules beside it, location acts as an extra condition in the rule path.
            if (selectedRules.Count == 1 && isLocationFilterSelected)
            {
                FilterByLocationOnly();
                return;
            }
            else
            {
                FilterByLocationAndRules();
                return;
            }
        }

        public void RecalculateCache(SClashesTestIssueAutomation data)
        {
            // Locations are refreshed on the calling thread before queuing, and the clashes are
            // copied into a new list, so the background run works on that list rather than on the
            // manager's collection.
            var automtadedClashes = new List<IAutomatedClash>();
            foreach (var clashData in ClashTestsManager.Instance.Clashes)
            {
                clashData.RefreshItemsLocations();
                automtadedClashes.Add(clashData);
            }

            SceneOperationsQueue.Instance.EnqueueThreadingOperation("Recalculate advanced automation filter cache", async (CancellationToken token) =>
            {
                await automator.Run(automtadedClashes, data);
            });
        }

        bool ClearSelection()
        {
            var state = selectedRules.Count != 0;
            selectedRules.Clear();
            return state;
        }

        private class ClashComparator : IEqualityComparer<IAutomatedClash>
        {
            /// <summary>
            /// Two clashes are equal when their GUIDs are equal; GetHashCode uses the same GUID, so
            /// hash-based lookups agree with Equals.
            /// </summary>
            public bool Equals(IAutomatedClash x, IAutomatedClash y)
            {
                return x.GUID.Equals(y.GUID);
            }

            public int GetHashCode(IAutomatedClash obj)
            {
                return obj.GUID.GetHashCode();
            }
        }
    }
}
