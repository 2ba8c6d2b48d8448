/*
 * Filters clashes by their clashing state: an item stays visible only when its state is in the
 * selected set, so an empty selection hides every item that ProcessFilter visits. Groups scope
 * tests the group's own state. Subclashes scope tests each child and hides the group once no child
 * is left visible. The selection and scope persist between calls, and Reset returns to Subclashes
 * scope with nothing selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using aux;

namespace ClashDetection.ResultsPanel
{
    public class ClashingStateCoreFilter : IListCoreFilter<eClashState>, ISimpleCoreFilter
    {
        public bool IsDefaultState => !selectedStates.Any();

        public IEnumerable<eClashState> GetAllDatas()
        {
            // Offers every value of eClashState as a choice.
            return EnumUtil.GetValues<eClashState>();
        }

        public IEnumerable<eClashState> GetSelectedDatas()
        {
            return selectedStates;
        }

        public void SetScope(ClashResultFilterScope scope)
        {
            Scope = scope;
        }

        public void SetSelection(IEnumerable<eClashState> items, bool state)
        {
            foreach (var item in items)
            {
                if (state)
                {
                    selectedStates.Add(item);
                }
                else
                {
                    selectedStates.Remove(item);
                }
            }
        }

        public void ProcessFilter(IClashData clashData)
        {
            // Hidden flags are only ever set to true here, never cleared.
            if (clashData is IClashGroupData groupData)
            {
                if (Scope == ClashResultFilterScope.Groups)
                {
                    // Uses the group's own ClashingState, not its children's, and leaves the
                    // children unmarked.
                    if (CheckIsNeedFilterOut(groupData))
                    {
                        groupData.SetIsFiltered(true);
                    }
                }
                else if (Scope == ClashResultFilterScope.Subclashes)
                {
                    bool isAtLeastOneChildShown = false;

                    foreach (var subData in clashData.Children.ConvertAll(x => x as ClashDetectionDataWrapper))
                    {
                        if (CheckIsNeedFilterOut(subData))
                        {
                            subData.SetIsFiltered(true);
                        }
                        else
                        {
                            isAtLeastOneChildShown = true;
                        }
                    }

                    // This is also true for a group with no children, which is hidden.
                    if (!isAtLeastOneChildShown)
                    {
                        groupData.SetIsFiltered(true);
                    }
                }
                else
                {
                    // Any other scope value is logged, and the group and its children stay as they
                    // are.
                    Debug.LogErrorFormat("Cannot process Clashing core filter - weird scope {0}", Scope);
                }
            }
            else if (clashData is ClashDetectionDataWrapper detectionData)
            {
                if (CheckIsNeedFilterOut(detectionData))
                {
                    detectionData.SetIsFiltered(true);
                }
            }
            else
            {
                Debug.LogErrorFormat("Cannot process Clashing core filter - weird clash data {0}", clashData.Name);
            }
        }

        private bool CheckIsNeedFilterOut(IClashData clashData)
        {
            // A state missing from the selection means the item is hidden. For example, with only
            // one state selected, a clash in any other state is filtered out.
            return !selectedStates.Contains(clashData.ClashingState);
        }

        public bool ClearSelection()
        {
            var wasntDefaultState = selectedStates.Any();
            selectedStates.Clear();
            return wasntDefaultState;
        }

        public bool Reset()
        {
            // Returns true when the selection was non-empty or the scope was not Subclashes before
            // the reset.
            var wasntDefaultState = ClearSelection();
            wasntDefaultState = wasntDefaultState || Scope != defaultScope;
            Scope = defaultScope;
            return wasntDefaultState;
        }


        private const ClashResultFilterScope defaultScope = ClashResultFilterScope.Subclashes;
        private HashSet<eClashState> selectedStates = new HashSet<eClashState>();
        public ClashResultFilterScope Scope { get; private set; } = ClashResultFilterScope.Subclashes;
    }
}
