/*
 * Filters clashes by grid lines. The value list is built from the grid models' lines, deduplicated
 * by name, and the selection is kept in a dictionary keyed by line name. RefreshAllDatas must run
 * to fill the list, and it carries the old selection over by name; SetSelection and SetScope
 * change what ProcessFilter reads next. A clash stays visible when its closest grid pair, or
 * failing that any grid pair in proximity, matches the selected lines. ProcessFilter only sets
 * hidden flags, at clash or group level depending on scope.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static SceneBuilder;
using System.Collections.ObjectModel;
using vim;

namespace ClashDetection.ResultsPanel
{
    public class GridCoreFilter : IListCoreFilter<GridMem>, ISimpleCoreFilter
    {
        public bool IsDefaultState => !selectedGridLines.Any();
        public ClashResultFilterScope Scope { get; private set; } = ClashResultFilterScope.Subclashes;


        public IEnumerable<GridMem> GetAllDatas()
        {
            return allGridLines;
        }

        public IEnumerable<GridMem> GetSelectedDatas()
        {
            return selectedGridLines.Values;
        }

        /// <summary>
        /// A null SceneBuilder or a null id list leaves both the value list and the selection
        /// empty. Models missing from the map are skipped.
        /// </summary>
        public void RefreshAllDatas(List<EntityID> gridModelsIds)
        {
            allGridLines.Clear();
            if (SceneBuilder.Instance != null && gridModelsIds != null)
            {
                // The old selection is remembered by name only, because the GridMem entries are
                // replaced by those read from the map.
                var previousSelectedIds = IsDefaultState ? null : new HashSet<string>(selectedGridLines.Keys);
                selectedGridLines.Clear();

                var uniqueNames = new HashSet<string>();
                foreach (var gridModelId in gridModelsIds)
                {
                    if (SceneBuilder.Instance.LinkToGridsMap.TryGetValue(gridModelId, out ReadOnlyCollection<SceneBuilder.GridMem> gridMems))
                    {
                        foreach (var gridMem in gridMems)
                        {
                            var objName = gridMem.name;
                            // The first line with a given name wins; later lines with the same
                            // name from other models are dropped, so names in the list are unique.
                            if (!uniqueNames.Contains(objName))
                            {
                                uniqueNames.Add(objName);
                                allGridLines.Add(gridMem);
                                if (previousSelectedIds != null && previousSelectedIds.Contains(objName))
                                {
                                    selectedGridLines[objName] = gridMem;
                                }
                            }
                        }
                    }
                }

            }
            else
            {
                selectedGridLines.Clear();
            }
        }

        public void SetScope(ClashResultFilterScope scope)
        {
            Scope = scope;
        }

        public void SetSelection(IEnumerable<GridMem> items, bool state)
        {
            foreach (var item in items)
            {
                if (state)
                {
                    // Keyed by name, so selecting two lines that share a name keeps only the later
                    // one.
                    selectedGridLines[item.name] = item;
                }
                else
                {
                    selectedGridLines.Remove(item.name);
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
                    // Groups scope hides the group when no child passes, and leaves the children
                    // unmarked.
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

                    // A group with no children also ends up hidden.
                    if (!isAtLeastOneChildShown)
                    {
                        groupData.SetIsFiltered(true);
                    }
                }
                else
                {
                    Debug.LogErrorFormat("Cannot process grid core filter - weird scope {0}", Scope);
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
                Debug.LogErrorFormat("Cannot process grid core filter - weird clash data {0}", clashData.Name);
            }
        }

        private bool CheckIsNeedFilterOut(ClashDetectionDataWrapper singleClash)
        {
            // Picks the pair test from the selection. When IsGridXLine gives the same answer for
            // every selected line, a pair matches if either of its lines is selected; when the
            // answers are mixed, both lines must be selected. Example: with A and 3 selected
            // (mixed), pair (A, 3) matches but (A, 4) does not; with A and B selected (same kind),
            // (A, 4) matches. With nothing selected no pair matches, so every clash is hidden.
            var foundMode = true;
            if (selectedGridLines.Count > 0)
            {
                var firstSelection = selectedGridLines.First();
                var isX = ClashDetectionDataHelper.IsGridXLine(firstSelection.Value);     
                foreach (var selection in selectedGridLines.Values)
                {
                    if (ClashDetectionDataHelper.IsGridXLine(selection) != isX)
                    {
                        foundMode = false;
                        break;  
                    }
                }
            }

            var gridFilterMode = foundMode ? ListFilterMode.Any : ListFilterMode.All;

            {
                // The closest grid pair is tried first, and a match there keeps the clash without
                // looking further.
                var gridPair = singleClash.ClosestGrid?.GridPair;
                if (gridPair != null && CheckGridPairMatchesFilter(gridPair.Value, gridFilterMode))
                {
                    return false;
                }
            }
            
            // Otherwise the clash is hidden when it has no proximity list or when none of those
            // pairs matches.
            return singleClash.GridsInProximity == null || !singleClash.GridsInProximity.Any(x => CheckGridPairMatchesFilter(x, gridFilterMode));
        }

        /// <summary>
        /// ItemA and ItemB are looked up as line names among the selection's keys.
        /// </summary>
        private bool CheckGridPairMatchesFilter(SGridPair gridPair, ListFilterMode mode)
        {
            var isAMatched = selectedGridLines.ContainsKey(gridPair.ItemA);
            var isBMatched = selectedGridLines.ContainsKey(gridPair.ItemB);
            if (mode == ListFilterMode.All)
            {
                return isAMatched && isBMatched;
            }
            else if (mode == ListFilterMode.Any)
            {
                return isAMatched || isBMatched;
            }
            else if (mode == ListFilterMode.NoneOf)
            {
                return !isAMatched && !isBMatched;
            }
            else
            {
                // An unknown mode is logged and counts as no match.
                Debug.LogErrorFormat("Cannot properly filter - unknown mode {0}", mode);
                return false;
            }
        }

        public bool ClearSelection()
        {
            var wasntDefaultState = selectedGridLines.Any();
            selectedGridLines.Clear();
            return wasntDefaultState;
        }

        /// <summary>
        /// Returns true when the selection was non-empty or the scope was not Subclashes; the scope
        /// is compared before it is reset.
        /// </summary>
        public bool Reset()
        {
            var wasntDefaultState = ClearSelection();
            wasntDefaultState = wasntDefaultState || Scope != defaultScope;
            Scope = defaultScope;
            return wasntDefaultState;
        }

        private List<GridMem> allGridLines = new List<GridMem>();
        private Dictionary<string, GridMem> selectedGridLines = new Dictionary<string, GridMem>();

        private const ClashResultFilterScope defaultScope = ClashResultFilterScope.Subclashes;
    }
}
