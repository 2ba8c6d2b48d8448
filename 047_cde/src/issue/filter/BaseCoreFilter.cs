/*
 * Holds the state an issue filter shares with its subclasses: the ids a user asked for
 * (originalIdsSet), the subset that currently exists (selectedIdsSet) and the combine mode. Every
 * change to the requested ids ends in HandleSelectedChanged, whether it comes through ApplyRule,
 * Toggle, MultiToggle, the protected toggle helpers or Clear. HandleSelectedChanged asks the
 * subclass's ConvertIds to split the ids into existing and missing ones and to rebuild the
 * subclass's own match data, which MatchFilter then uses. Requested ids that do not exist yet are
 * kept, so a later Refresh can select them once they appear.
 */
using System.Collections.Generic;
using System.Linq;
using vim;

namespace issue.filter
{
    public abstract class BaseCoreFilter : IRuleBasedCoreFilter
    {
        public IssueFilterMode filterMode { get; private set; }

        /// <summary>
        /// Ids as requested, so ids that are missing now stay here until toggled off or cleared.
        /// </summary>
        private HashSet<string> originalIdsSet = new HashSet<string>();
        /// <summary>
        /// Replaced rather than cleared on each recompute, because ConvertIds hands back a new set
        /// through its out parameter.
        /// </summary>
        private HashSet<string> selectedIdsSet = new HashSet<string>();

        public BaseCoreFilter()
        {
            filterMode = IssueFilterMode.OR;
        }

        public int GetSelectedCount()
        {
            return selectedIdsSet.Count;
        }

        public void ApplyRule(IFilteringRule rule)
        {
            // Adds the rule's ids to those already requested rather than replacing them, and
            // adopts the rule's mode.
            ToggleItemsState(rule.ids, true, false, rule.filterMode);
        }

        public IFilteringRule GetCurrentRule()
        {
            if (selectedIdsSet.Any())
            {
                // Built from found ids only, so requested ids that are missing now are left out of
                // the returned rule.
                return new FilteringRule(selectedIdsSet, filterMode);
            }
            return null;
        }

        public bool IsCurrentOriginalRule(IFilteringRule rule)
        {
            if (filterMode != rule.filterMode || rule.ids.Count != originalIdsSet.Count) { return false; }
            return rule.ids.All(id => originalIdsSet.Contains(id));
        }

        public bool IsOriginalIdsAny()
        {
            return originalIdsSet.Any();
        }

        public HashSet<string> GetFoundIds()
        {
            return selectedIdsSet;
        }

        public void SetFilterMode(IssueFilterMode filterMode)
        {
            this.filterMode = filterMode;
        }

        protected abstract void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings);

        /// <summary>
        /// Classifies ids without changing the filter's state, since fillSelectedDataFromIds is
        /// passed as false.
        /// </summary>
        public void TestConvertIds(HashSet<string> ids, out HashSet<string> existings, out HashSet<string> missings)
        {
            ConvertIds(ids, false, out existings, out missings);
        }

        private void HandleSelectedChanged()
        {
            ConvertIds(originalIdsSet, true, out selectedIdsSet, out _);
        }

        public void Refresh()
        {
            HandleSelectedChanged();
        }

        public abstract bool MatchFilter(Marker marker);

        //for compatibility with other filter
        public void MultiToggle(HashSet<string> ids, bool state)
        {
            // Passes the current mode so that toggling ids leaves the mode as it is.
            ToggleItemsState(ids, state, false, filterMode);
        }

        //for compatibility with other filter
        public void Toggle(string id)
        {
            bool removedSuccessfully = originalIdsSet.Remove(id);
            if (removedSuccessfully == false)
            {
                originalIdsSet.Add(id);
            }
            HandleSelectedChanged();
        }

        protected void ToggleItemState(string idString, bool state, bool firstClearAll, IssueFilterMode filterMode)
        {
            ToggleItemsState(new HashSet<string>() { idString }, state, firstClearAll, filterMode);
        }

        protected void ToggleItemsState(HashSet<string> idStrings, bool state, bool firstClearAll, IssueFilterMode filterMode)
        {
            if (firstClearAll)
            {
                originalIdsSet.Clear();
            }
            this.filterMode = filterMode;
            if (state == true)
            {
                foreach (var id in idStrings)
                {
                    originalIdsSet.Add(id);
                }
            }
            else
            {
                foreach (var id in idStrings)
                {
                    originalIdsSet.Remove(id);
                }
            }
            HandleSelectedChanged();
        }

        public bool Reset()
        {
            bool filterModeChanged = false;

            var prevMode = filterMode;
            filterMode = IssueFilterMode.OR;
            if (prevMode != filterMode)
            {
                filterModeChanged = true;
            }
            var changed = Clear();
            return filterModeChanged || changed;
        }

        public virtual bool Clear()
        {
            // Returns false and skips the recompute when nothing was requested, so Reset reports a
            // change only if the mode or the ids actually changed.
            if (originalIdsSet.Any())
            {
                originalIdsSet.Clear();
                HandleSelectedChanged();
                return true;
            }
            return false;
        }
    }
}
