/*
 * Hides a clash, and each child of a group, when DateFilterLogic rejects the date a subclass
 * extracts for the selected rule. A null rule is the default state, and Reset reports whether it
 * cleared one.
 */
using System;
using Date.Filter;

namespace ClashDetection.ResultsPanel
{
    public abstract class BaseDateCoreFilter : ISimpleCoreFilter
    {
        public IDateFilterRule SelectedRule {get;set;}
        
        public bool IsDefaultState => SelectedRule == null;

        public void ProcessFilter(IClashData clashData)
        {
            if (!DateFilterLogic.MatchFilter(TryGetDateTime(clashData), SelectedRule))
            {
                clashData.SetIsFiltered(true);

                if (clashData is IClashGroupData groupData)
                {
                    foreach (var child in groupData.Children)
                    {
                        child.SetIsFiltered(true);
                    }
                }
            }
        }

        public bool Reset()
        {
            if (SelectedRule == null)
            {
                return false;
            }

            SelectedRule = null;
            return true;
        }

        /// <summary>
        /// Can return null when the clash has no such date; the result goes straight to
        /// MatchFilter.
        /// </summary>
        protected abstract DateTime? TryGetDateTime(IClashData clashData);

    }
}
