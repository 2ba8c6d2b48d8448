/*
 * Base for list filters that test each clash against a set of selected values of type T, with a
 * scope and a list mode. Subclasses supply the value list and the per-clash match test, and
 * ProcessFilter applies that test to a single clash or to a group and its children. SetSelection,
 * SetScope and SetMode set the state that the next ProcessFilter call reads. Hidden flags are only
 * ever set to true here, never cleared.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public abstract class ClashPropCoreFilter<T> : IListModedCoreFilter<T>, IScopedCoreFilter, ISimpleCoreFilter
    {
        /// <summary>
        /// Only the selection counts: a changed Scope or Mode with nothing selected still reads as
        /// the default state.
        /// </summary>
        public bool IsDefaultState => !selectedDatas.Any();
        public ClashResultFilterScope Scope { get; private set; } = ClashResultFilterScope.Subclashes;
        public ListFilterMode Mode { get; private set; } = ListFilterMode.Any;

        public abstract IEnumerable<T> GetAllDatas();

        public IEnumerable<T> GetSelectedDatas()
        {
            return selectedDatas;
        }

        public void SetScope(ClashResultFilterScope scope)
        {
            Scope = scope;
        }

        public void SetMode(ListFilterMode mode)
        {
            Mode = mode;
        }

        public void SetSelection(IEnumerable<T> items, bool state)
        {
            foreach (var item in items)
            {
                if (state)
                {
                    selectedDatas.Add(item);
                }
                else
                {
                    selectedDatas.Remove(item);
                }
            }
        }

        public void ProcessFilter(IClashData clashData)
        {
            if (clashData is IClashGroupData groupData)
            {
                var subDatas = clashData.Children.ConvertAll(x => x as ClashDetectionDataWrapper);
                // Groups scope judges the group from its children but leaves the children
                // unmarked. In Any mode the group is hidden when no child matches; in NoneOf mode
                // it is hidden when any child does.
                if (Scope == ClashResultFilterScope.Groups)
                {
                    var isMatchSelection = subDatas.Any(x => CheckIsMatchSelection(x));
                    if (CheckIsNeedFilterOut(isMatchSelection))
                    {
                        groupData.SetIsFiltered(true);
                    }
                }
                else if (Scope == ClashResultFilterScope.Subclashes)
                {
                    // show group if at least one match filter 
                    bool isAtLeastOneChildShown = false;
                    foreach (var subData in subDatas)
                    {
                        var isMatchSelection = CheckIsMatchSelection(subData);
                        if (CheckIsNeedFilterOut(isMatchSelection))
                        {
                            subData.SetIsFiltered(true);
                        }
                        else
                        {
                            isAtLeastOneChildShown = true;
                        }
                    }

                    // A group with no children also ends up hidden, because the flag stays false.
                    if (!isAtLeastOneChildShown)
                    {
                        groupData.SetIsFiltered(true);
                    }
                }
            }
            else if (clashData is ClashDetectionDataWrapper detectionData)
            {
                var isMatchSelection = CheckIsMatchSelection(detectionData);
                if (CheckIsNeedFilterOut(isMatchSelection))
                {
                    detectionData.SetIsFiltered(true);
                }
            }
        }

        private bool CheckIsNeedFilterOut(bool isMatchSelection)
        {
            // NoneOf hides matches; every other mode, All included, hides non-matches. Example: in
            // Any mode a non-matching clash gives !false, which is true, so it is hidden.
            return Mode == ListFilterMode.NoneOf ? isMatchSelection : !isMatchSelection;
        }

        protected abstract bool CheckIsMatchSelection(ClashDetectionDataWrapper singleClash);

        public bool ClearSelection()
        {
            var wasntDefaultState = selectedDatas.Any();
            selectedDatas.Clear();
            return wasntDefaultState;
        }

        /// <summary>
        /// Returns true when the selection, scope or mode was not at its default. Each value is
        /// compared before it is reset, so an empty selection with Scope Groups returns true.
        /// </summary>
        public bool Reset()
        {
            var wasntDefaultState = ClearSelection();
            wasntDefaultState = wasntDefaultState || Scope != defaultScope;
            Scope = defaultScope;
            wasntDefaultState = wasntDefaultState || Mode != defaultMode;
            Mode = defaultMode;
            return wasntDefaultState;
        }


        private const ClashResultFilterScope defaultScope = ClashResultFilterScope.Subclashes;
        private const ListFilterMode defaultMode = ListFilterMode.Any;
        protected HashSet<T> selectedDatas = new HashSet<T>();
    }
}
