/*
 * Holds, per async filter kind, the condition last evaluated and the match each clash GUID had for
 * it, so filtering on the main thread can reuse those results while the condition is unchanged.
 * Each subclass only decides how a new condition is compared with the stored key.
 */
using System.Collections.Generic;
using System;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using Evvirel.Clashes;


namespace ClashDetection.ResultsPanel
{
    /// <summary>
    /// Caches results of quuired by async filters logic for future use in main thread-filtering
    /// </summary>
    public abstract class BaseAsyncFilterCache<T> : IAsyncFilterCache<T>
    {
        protected T key;

        public IReadOnlyDictionary<Guid, ClashResultEntitiesMatch> Matches => matches;

        readonly Dictionary<Guid, ClashResultEntitiesMatch> matches = new Dictionary<Guid, ClashResultEntitiesMatch>();

        public abstract bool IsForSameData(T key);

        public void SetKey(T key)
        {
            this.key = key;
        }

        public void SetMatch(Guid clashDataGuid, ClashResultEntitiesMatch match)
        {
            // Overwrites any earlier result for the same GUID.
            matches[clashDataGuid] = match;
        }

        public void Reset()
        {
            // The key returns to its default and all matches are dropped, so old results can't be
            // read for a new condition.
            key = default;
            matches.Clear();
        }
    }

    public class SelectionFilterCache : BaseAsyncFilterCache<SmartSelectionCondition>
    {
        public override bool IsForSameData(SmartSelectionCondition key)
        {
            // Compared with ==, unlike RuleFilterCache, which uses Equals.
            return this.key == key;
        }
    }

    public class SearchSetFilterCache : BaseAsyncFilterCache<SetCondition>
    {
        public override bool IsForSameData(SetCondition key)
        {
            return this.key == key;
        }
    }

    public class RuleFilterCache : BaseAsyncFilterCache<SAdvancedAutomationCondition>
    {
        /// <summary>
        /// Uses Equals, so value-equal conditions reuse the cache.
        /// </summary>
        public override bool IsForSameData(SAdvancedAutomationCondition key)
        {
            return this.key.Equals(key);
        }
    }

    public class AsyncFiltersCache
    {
        /// <summary>
        /// One cache instance per async filter kind; each async filter picks its own cache from
        /// here through GetSubCache.
        /// </summary>
        public IAsyncFilterCache<SmartSelectionCondition> SelectionFilterCache { get; }
            = new SelectionFilterCache();

        public IAsyncFilterCache<SetCondition> SearchSetFilterCache { get; }
            = new SearchSetFilterCache();

        public IAsyncFilterCache<SAdvancedAutomationCondition> AdvancesAutomationRulesFilterCache { get; }
            = new RuleFilterCache();

        /// <summary>
        /// Clears the selection, search set and rule caches.
        /// </summary>
        public void Reset()
        {
            SelectionFilterCache.Reset();
            SearchSetFilterCache.Reset();
            AdvancesAutomationRulesFilterCache.Reset();
        }
    }
}
