/*
 * Filters on whether a clash or group is linked to an issue, which here means its MarkerState is
 * not None. An item whose linked value is not in the selection is hidden together with all its
 * children. An empty selection hides everything, and selecting both true and false hides nothing.
 * There is no scope, and Reset only clears the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using aux;
using vim;
using static ralveto.Project;

namespace ClashDetection.ResultsPanel
{
    public class LinkedToIssueCoreFilter : IListCoreFilter<bool>, ISimpleCoreFilter
    {
        public bool IsDefaultState => !selectedStates.Any();

        public IEnumerable<bool> GetAllDatas()
        {
            yield return true;
            yield return false;
        }

        public IEnumerable<bool> GetSelectedDatas()
        {
            return selectedStates;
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
            // Example: a group with MarkerState None counts as not linked, so with only true
            // selected, it and its children are hidden.
            var isLinkedToIssue = clashData.MarkerState != eMarkerState.None;
            if (!selectedStates.Contains(isLinkedToIssue))
            {
                clashData.SetIsFiltered(true);

                if (clashData is IClashGroupData groupData)
                {
                    foreach (var subData in groupData.Children)
                    {
                        subData.SetIsFiltered(true);
                    }
                }
            }
        }

        public bool ClearSelection()
        {
            var wasntDefaultState = selectedStates.Any();
            selectedStates.Clear();
            return wasntDefaultState;
        }

        public bool Reset()
        {
            return ClearSelection();
        }

        private HashSet<bool> selectedStates = new HashSet<bool>();
    }
}
