/*
 * Filters on whether an item is a group. The selection holds true, false or both, and an item
 * whose IsGroup value is not selected is hidden together with any subclashes that TryGetSubclashes
 * returns. There is no scope, so Reset only clears the selection. With nothing selected, every
 * processed item is hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using aux;

namespace ClashDetection.ResultsPanel
{
    public class GroupingCoreFilter : IListCoreFilter<bool>, ISimpleCoreFilter
    {
        public bool IsDefaultState => !selectedStates.Any();

        public IEnumerable<bool> GetAllDatas()
        {
            // These are the only two choices: groups (true) and single clashes (false).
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
            var isNeedFilterOut = !selectedStates.Contains(clashData.IsGroup);
            if (isNeedFilterOut)
            {
                clashData.SetIsFiltered(true);

                // A null result means there are no subclashes to hide.
                var subclashes = ClashDetectionDataHelper.TryGetSubclashes(clashData);
                if (subclashes != null)
                {
                    foreach (var subData in subclashes)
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
            // Returns true only when something was selected.
            return ClearSelection();
        }

        private HashSet<bool> selectedStates = new HashSet<bool>();
    }
}
