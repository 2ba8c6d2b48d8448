/*
 * Level filter built on the shared property filter. The value list holds the levels of one levels
 * model, sorted by elevation from highest to lowest, and a clash matches when its LevelCaption
 * equals the name of a selected level. RefreshAllDatas fills the list and carries the selection
 * over by level name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static SceneBuilder;
using System.Collections.ObjectModel;
using vim;

namespace ClashDetection.ResultsPanel
{
    public class LevelCoreFilter : ClashPropCoreFilter<LevelMem>
    {
        public int AllLevelsCount => allLevels.Count;

        public override IEnumerable<LevelMem> GetAllDatas()
        {
            return allLevels;
        }

        public void RefreshAllDatas(EntityID levelsModelId)
        {
            // An empty id, a missing SceneBuilder or an unknown model leaves no levels and no
            // selection.
            if (SceneBuilder.Instance == null || levelsModelId.IsEmpty || 
                !SceneBuilder.Instance.LinkToLevelsMap.TryGetValue(levelsModelId, out ReadOnlyCollection<SceneBuilder.LevelMem> levelMems))
            {
                allLevels = new List<SceneBuilder.LevelMem>();
                selectedDatas.Clear();
                return;
            }

            var previousSelectedLevelIds = new HashSet<string>(selectedDatas.Select(x => x.name));
            selectedDatas.Clear();

            allLevels = new List<SceneBuilder.LevelMem>(levelMems);
            // Comparing y to x gives descending order; for example, elevations 0, 3 and 6 become
            // 6, 3 and 0.
            allLevels.Sort((x, y) => y.elevation.CompareTo(x.elevation));
            foreach (var level in allLevels)
            {
                if (previousSelectedLevelIds.Contains(level.name))
                {
                    selectedDatas.Add(level);
                }
            }
        }

        protected override bool CheckIsMatchSelection(ClashDetectionDataWrapper singleClash)
        {
            var levelName = singleClash.LevelCaption;
            return selectedDatas.Any(x => x.name == levelName);
        }

        private List<LevelMem> allLevels = new List<LevelMem>();
    }
}
