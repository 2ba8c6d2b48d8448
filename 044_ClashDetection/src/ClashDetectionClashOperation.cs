/*
 * Holds the state of one clash result: a count, an Exists flag and the section box saved by
 * ApplyClashesAndSaveBox. Most other methods do nothing, or return null or Success, until Exists
 * is true. Clash lists are read fresh from ClashTestsManager each time rather than stored here.
 * Coloring work is queued on SceneOperationsQueue together with the saved box.
 */
using ClashDetection;
using ClashDetection.ResultsPanel;
using static SceneBuilder;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static ralveto.Project.Props5;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;

public class ClashDetectionClashOperation
{
    private int clashCount;
    public bool Exists { get; private set; }
    Box sectionBox;

    /// <summary>
    /// Only the flag is reset; clashCount and sectionBox keep their values, and ApplyCurrentClashes
    /// checks sectionBox, not Exists.
    /// </summary>
    public void Clear()
    {
        Exists = false;
    }

    public async Task<TreeModelResult> ApplyClashesAndSaveBox(int clashes, List<ClashV70> clashColors, Box sectionBox, TreeModelCancelToken cancelToken)
    {
        ITreeModel tm = SceneBuilder.Instance?.TreeModel;
        // Without a tree model nothing is stored and Success is returned, so Exists keeps its
        // previous value.
        if (tm != null)
        {
            clashCount = clashes;
            Exists = true;

            this.sectionBox = sectionBox;

            TreeModelResult result = await tm.AddClashesAsync(clashColors, cancelToken, 0);
            return result;
        }

        return TreeModelResult.Success;
    }

    public int? ClashCount()
    {
        if (!Exists)
            return null;

        return clashCount;
    }

    public TreeModelResult SelectClashesAndExpandToSelectionAsync()
    {
        ITreeModel tm = SceneBuilder.Instance?.TreeModel;
        if (Exists && tm != null)
        {
            // Selection changes are made inside this scope, and the objects tree is expanded only
            // after the scope is disposed.
            using (new CollectChangedVisualState(false))
            {
                // Clearing first means the final selection is exactly the clash entities.
                tm.UnSelectedAll();

                List<EntityID> entityIDs = GetClashesIDs();
                if (entityIDs != null)
                {
                    foreach (var id in entityIDs)
                        tm.SetIsSelected(id, true);
                }
            }

            aux.SingletonShared<IPlatformSpecific>.Instance.ObjectsTree_ExpandToCurrentSelection();

            return TreeModelResult.Success;
        }

        // Both branches report Success, so callers cannot tell whether anything was selected.
        return TreeModelResult.Success;
    }

    public List<EntityID> GetClashesIDs()
    {
        if (Exists)
        {
            // Reads the manager's current clashes, not anything saved by ApplyClashesAndSaveBox.
            // When no result exists it returns null rather than an empty list.
            var clashes = ClashDetection.ClashTestsManager.Instance.Clashes;
            bool useGeo = false;
            var ids = new List<EntityID>();
            ClashHelper.AddIdsFromClashes(clashes, useGeo, ids);

            return ids;
        }

        return null;
    }

    public async Task<amazon.lib.Result> HandleClashIsolationClick()
    {
        if (Exists)
        {
            await ClashHelper.SetCurrentClashesV6View_WithBlockerUI(false, true);
        }

        return amazon.lib.Result.Success;
    }

    public async Task<amazon.lib.Result> ApplyClashOpacity()
    {
        if (Exists)
        {
            var clashes = ClashTestsManager.Instance.Clashes;
            ClashHelper.PresentersListWrapper wrapper = new ClashHelper.PresentersListWrapper(clashes);

            // The coloring runs through the scene operations queue, which supplies the cancel
            // token. The current view settings, colors and A/B opacity flags are read when the
            // lambda runs, and are used together with the stored section box.
            amazon.lib.Result res = await SceneOperationsQueue.Instance.EnqueueThreadingOperation("HandleClashOpaqueToggleClick V6", async cancelToken => {
                return await ClashHelperShared.ApplyClashesColors(
                wrapper,
                ClashHelperShared.GetRuntimeClashViewSettings(),
                ClashHelper.GetCurrentColors(),
                ClashSettings.IsClashAOpaque,
                ClashSettings.IsClashBOpaque,
                sectionBox,
                cancelToken
                );
            });

            return res;
        }

        return amazon.lib.Result.Success;
    }

    public List<vim.Marker.Plane> GetSectionBox()
    {
        if (Exists)
            return SectionBoxHelperShared.GetPlanesFromBox(sectionBox);

        return null;
    }

    public void HandleClashSectionBoxClick()
    {
        if (Exists) { 

            ClashHelperShared.ApplyClashSectionSettings(sectionBox);
        }
    }

    public async Task ApplyCurrentClashes()
    {
        var clashes = ClashTestsManager.Instance.Clashes;
        ClashHelper.PresentersListWrapper wrapper = new ClashHelper.PresentersListWrapper(clashes);
        // Unlike the other methods this ignores Exists: it runs whenever the manager has clashes
        // and a section box has been saved. The wrapper is built even when nothing is queued.
        if (clashes.Count > 0 && sectionBox != null)
            await SceneOperationsQueue.Instance.EnqueueThreadingOperation("HandleClashOpaqueToggleClick V6", async cancelToken => {
                return await ClashHelperShared.ApplyClashesColors(
                wrapper,
                ClashHelperShared.GetRuntimeClashViewSettings(),
                ClashHelper.GetCurrentColors(),
                ClashSettings.IsClashAOpaque,
                ClashSettings.IsClashBOpaque,
                sectionBox,
                cancelToken
                );
            });
    }
}
