/*
 * Filters clashes on their IsNew flag. The selection holds true, false or both, and a clash whose
 * flag is not selected is hidden, so selecting both keeps every clash and selecting neither hides
 * every clash. Groups scope judges a group by its children without marking them. Subclashes scope
 * marks each child and hides the group once none is left. Hidden flags are only ever set, never
 * cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using aux;
using vim;
using static ralveto.Project;
using static ralveto.Project.Props5;

namespace ClashDetection.ResultsPanel
{
    public class IsNewCoreFilter : IListCoreFilter<bool>, ISimpleCoreFilter
    {
        public bool IsDefaultState => !selectedStates.Any();
        public ClashResultFilterScope Scope { get; private set; } = ClashResultFilterScope.Subclashes;

        /// <summary>
        /// These are the only two choices: new clashes (true) and the rest (false).
        /// </summary>
        public IEnumerable<bool> GetAllDatas()
        {
            yield return true;
            yield return false;
        }

        public IEnumerable<bool> GetSelectedDatas()
        {
            return selectedStates;
        }


        public void SetScope(ClashResultFilterScope scope)
        {
            Scope = scope;
        }

        public void SetSelection(IEnumerable<bool> items, bool state)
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
            if (clashData is IClashGroupData groupData)
            {
                var subDatas = clashData.Children.ConvertAll(x => x as ClashDetectionDataWrapper);
                if (Scope == ClashResultFilterScope.Groups)
                {
                    // The group is hidden when no child's flag is selected; the children
                    // themselves stay unmarked.
                    if (!subDatas.Any(x => !CheckIsNeedFilterOut(x)))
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
                        if (CheckIsNeedFilterOut(subData))
                        {
                            subData.SetIsFiltered(true);
                        }
                        else
                        {
                            isAtLeastOneChildShown = true;
                        }
                    }

                    // This is also reached by a group with no children, which is hidden.
                    if (!isAtLeastOneChildShown)
                    {
                        groupData.SetIsFiltered(true);
                    }
                }
                else
                {
                    // An unknown scope is logged, and the group and its children stay unchanged.
                    Debug.LogErrorFormat("Cannot process New core filter - weird scope {0}", Scope);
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
                // Data that is neither a group nor a single clash is logged and left unchanged.
                Debug.LogErrorFormat("Cannot process New core filter - weird clash data {0}", clashData.Name);
            }
        }

        private bool CheckIsNeedFilterOut(ClashDetectionDataWrapper clashData)
        {
            // Example: with only true selected, a clash whose IsNew is false is not in the set, so
            // this returns true and the clash is hidden.
            return !selectedStates.Contains(clashData.IsNew);
        }

        public bool ClearSelection()
        {
            var wasntDefaultState = selectedStates.Any();
            selectedStates.Clear();
            return wasntDefaultState;
        }

        public bool Reset()
        {
            // Returns true when the selection was non-empty or the scope was not Subclashes; the
            // scope is compared before it is reset.
            var wasntDefaultState = ClearSelection();
            wasntDefaultState = wasntDefaultState || Scope != defaultScope;
            Scope = defaultScope;
            return wasntDefaultState;
        }

        private const ClashResultFilterScope defaultScope = ClashResultFilterScope.Subclashes;
        private HashSet<bool> selectedStates = new HashSet<bool>();
    }
}
