/*
 * Filters clashes by a search condition: it applies the condition as the tree model's selection
 * and checks which of each clash's two sides holds a selected item. ProcessFilter rebuilds the
 * per-clash results only when the sub cache holds a different condition, then filters from the
 * cache using Match and Scope. The build changes the shared scene selection while it runs and
 * restores the earlier one after all clashes are checked.
 */
using System.Collections.Generic;
using System;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using System.Threading;
using static SceneBuilder;
using ClashDetection.ResultsPanel;
using UnityEngine;
using System.Threading.Tasks;



namespace ClashDetection.ResultsPanel
{
    /// <summary>
    /// A general purpose implementation for async filters responsible for filtering as search condition
    /// </summary>
    public abstract partial class BaseSearchConditionCoreFilter<T> : IAsyncCoreFilter, IScopedCoreFilter
        where T : Condition
    {
        protected static ITreeModel treeModel => Instance?.TreeModel;

        const ClashResultFilterScope defaultScope = ClashResultFilterScope.Subclashes;
        const ClashResultEntitiesMatch defaultMatch = ClashResultEntitiesMatch.AnyObject;

        /// <summary>
        /// The default state is no condition selected; FiltersCore then skips this filter.
        /// </summary>
        public bool IsDefaultState => Selection == null;
        public T Selection { get; protected set; }
        public ClashResultFilterScope Scope { get; private set; } = defaultScope;
        public ClashResultEntitiesMatch Match { get; private set; } = defaultMatch;

        /// <summary>
        /// Subclasses can override this to stop a cache build for a selection they cannot evaluate.
        /// </summary>
        protected virtual bool IsValidSelection => true;

        public async Task ProcessFilter(CancellationToken cancelToken, List<ClashBase> clashDatas, AsyncFiltersCache cache)
        {
            var subCache = GetSubCache(cache);

            // A matching key means the cached results were built for this same condition, so they
            // are reused without touching the scene selection.
            if (!subCache.IsForSameData(Selection))
            {
                await BuildCache(cancelToken, clashDatas, subCache);
            }

            ProcessFilterOnCache(clashDatas, subCache);
        }

        protected abstract IAsyncFilterCache<T> GetSubCache(AsyncFiltersCache cache);

        public void SetScope(ClashResultFilterScope scope)
        {
            Scope = scope;
        }

        public void SetMatch(ClashResultEntitiesMatch match)
        {
            Match = match;
        }

        /// <summary>
        /// Returns whether a condition was set before clearing, so callers can tell whether the
        /// filter state changed.
        /// </summary>
        public virtual bool ClearSelection()
        {
            bool stateChanged = IsDefaultState == false;
            Selection = default(T);
            return stateChanged;
        }

        public bool Reset()
        {
            // Reports a change when any of selection, scope or match differed from its default.
            var state = ClearSelection()
                      | Scope != defaultScope
                      | Match != defaultMatch;
            Scope = defaultScope;
            Match = defaultMatch;
            return state;
        }

        async Task BuildCache(CancellationToken cancelToken, List<ClashBase> clashDatas, IAsyncFilterCache<T> cache)
        {
            // Clearing first means an early return leaves an empty cache with a default key. The
            // filtering pass then finds no GUIDs and counts every clash as a non-match.
            cache.Reset();

            if (cancelToken.IsCancellationRequested)
            {
                return;
            }

            if (treeModel == null)
            {
                Debug.LogError("Cannot build cache for search condition filter - tree model null");
                return;
            }

            if (!IsValidSelection)
            {
                Debug.LogWarning("Cannot build cache for search condition filter - selection is not valid");
                return;
            }
            // Toggling search condition as selection, checking matches for all clashes, 
            // stroing result and restoring selection back to initial state

            var ogSelection = treeModel.GetCurrentSelection();
            // Makes the condition the current selection, so GetIsSelectedInHierarchy answers for
            // it in GetMatchByCurrentSelection.
            await treeModel.SetIsSelectedAsync(Selection);

            // The key is stored so that IsForSameData matches this condition next time.
            cache.SetKey(Selection);

            var elementsIdBuffer = new List<EntityID>();
            var propIdBuffer = new List<EntityID>();
            foreach (var clashData in clashDatas)
            {
                // Groups are cached per child GUID; the group's own GUID gets no entry.
                if (clashData is IClashGroupData groupData)
                {
                    foreach (ClashDetectionDataWrapper element in groupData.Children)
                    {
                        var match = GetMatchByCurrentSelection(element, elementsIdBuffer, propIdBuffer);
                        cache.SetMatch(element.GUID, match);
                    }
                    continue;
                }

                if (clashData is ClashDetectionDataWrapper singleClash)
                {
                    var match = GetMatchByCurrentSelection(singleClash, elementsIdBuffer, propIdBuffer);
                    cache.SetMatch(singleClash.GUID, match);
                    continue;
                }

                // Such data gets no cache entry; the filtering pass logs it too and leaves its
                // flag unchanged.
                Debug.LogErrorFormat("Cannot build cache for search condition filter - weird clash data {0}", clashData.Name);
            }

            if (cancelToken.IsCancellationRequested)
            {
                return;
            }

            await treeModel.SetIsSelectedAsync(ogSelection);
        }

        /// <summary>
        /// Which sides of the clash hold an item of the current selection (the condition applied
        /// as it): both, one of them, or none. The buffers are scratch lists for side A and B.
        /// </summary>
        static ClashResultEntitiesMatch GetMatchByCurrentSelection(ClashDetectionDataWrapper clash, List<EntityID> elementsIdBuffer, List<EntityID> propIdBuffer)
        {
            elementsIdBuffer.Clear();
            // false reads side A into elementsIdBuffer and true reads side B into propIdBuffer;
            // clearing each buffer first keeps the previous clash's items out.
            clash.GetClashingItems(false, elementsIdBuffer);
            propIdBuffer.Clear();
            clash.GetClashingItems(true, propIdBuffer);
            bool a = elementsIdBuffer.Exists(treeModel.GetIsSelectedInHierarchy);
            bool b = propIdBuffer.Exists(treeModel.GetIsSelectedInHierarchy);
            // Example: a side A item is selected and no side B item is, so a is true, b is false,
            // and the result is AnyObject.
            return a && b ? ClashResultEntitiesMatch.BothObjects : a || b ? ClashResultEntitiesMatch.AnyObject : ClashResultEntitiesMatch.None;
        }

        void ProcessFilterOnCache(List<ClashBase> clashDatas, IAsyncFilterCache<T> cache)
        {
            // Scope only decides whether non-matching children are hidden; a group is hidden in
            // either scope when none of its children match.
            var isForSubclashes = Scope == ClashResultFilterScope.Subclashes;
            foreach (var clashData in clashDatas)
            {
                if (clashData is IClashGroupData groupData)
                {
                    bool groupMatched = false;
                    foreach (var child in groupData.Children)
                    {
                        // Example: children that match false and then true under Subclashes scope:
                        // the first child is hidden, groupMatched ends true, and the group stays.
                        var match = CheckIndividualClashMatchesFilterOnCache(child, cache);
                        groupMatched |= match;
                        if (!match && isForSubclashes)
                        {
                            child.SetIsFiltered(true);
                        }
                    }
                    if (!groupMatched)
                    {
                        groupData.SetIsFiltered(true);
                    }

                    continue;
                }

                if (clashData is ClashDetectionDataWrapper singleClash)
                {
                    var match = CheckIndividualClashMatchesFilterOnCache(singleClash, cache);

                    if (!match)
                    {
                        singleClash.SetIsFiltered(true);
                    }

                    continue;
                }

                Debug.LogErrorFormat("Cannot process search condition filter on cache - weird clash data {0}", clashData.Name);
            }
        }

        bool CheckIndividualClashMatchesFilterOnCache(IClashData clashData, IAsyncFilterCache<T> cache)
        {
            bool matches = false;
            // A GUID absent from the cache never matches. AnyObject accepts a result of AnyObject
            // or BothObjects; BothObjects and None accept only the same value.
            if (cache.Matches.TryGetValue(clashData.GUID, out var individualMatch))
            {
                switch (Match)
                {
                    case ClashResultEntitiesMatch.BothObjects:
                        matches = individualMatch == ClashResultEntitiesMatch.BothObjects;
                        break;
                    case ClashResultEntitiesMatch.AnyObject:
                        matches = individualMatch == ClashResultEntitiesMatch.AnyObject
                                  || individualMatch == ClashResultEntitiesMatch.BothObjects;
                        break;
                    case ClashResultEntitiesMatch.None:
                        matches = individualMatch == ClashResultEntitiesMatch.None;
                        break;
                }
            }

            return matches;
        }
    }
}
