/*
 * Finds the project levels that bracket a height, builds and queries a cache of plan-view
 * crossings between grid lines, runs the async load or reload of scene heads, and turns visual
 * operations into and out of compressed serialized storage. The level lookup binary-searches the
 * per-link lists in linkToLevelsMap, so those lists must be sorted by ascending elevation. Grid
 * queries go through getProjectGridsIntersectionCache, which rebuilds its list whenever
 * VisualTabModelImpl.Instance.Grids no longer equals the cached model. Saving runs list → proto
 * items → serialized bytes → compressed bytes plus hash. Reading a marker or appearance set
 * reverses that pipeline and accepts only storage format 0.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.IO;

using UnityEngine;

using amazon.lib;

using ralveto;
using static ralveto.Project;
using static ralveto.Project.Props5;
using vim;
using vim.SearchProto;
using static vim.SMarker;
using vim.AppOp;
using project.settings;
using aux;

using Vector3 = UnityEngine.Vector3;
using Vector4 = UnityEngine.Vector4;
using Debug = UnityEngine.Debug;
using Component = UnityEngine.Component;
using static Evvirel.Clashes.ClashesAPI;
using Vector2 = UnityEngine.Vector2;
using ralveto.ProjectExtensions.CadParts;

public sealed partial class SceneBuilder 
{
    /// <summary>
    /// Returns null when the level link id is invalid or empty, or when GetLevelsAroundY finds no
    /// levels. Otherwise it prefers one side of the bracket and falls back to the other. With
    /// levels at 0, 3 and 6 and y = 4, the bracket is 3 and 6, so isUseLevelAbove gives 6 and false
    /// gives 3. With y = 7 there is no level above, so both modes return 6.
    /// </summary>
    public SceneBuilder.LevelMem FindProjectLevel(float y, bool isUseLevelAbove)
    {
        LevelMem lvl = null;
        EntityIdNamed levelLinkInfo = VisualTabModelImpl.Instance.Level.LinkIdNamed;
        if (levelLinkInfo.EntityId.IsValid)
        {
            if(levelLinkInfo.EntityId.IsEmpty == false)
            {
                var levelEid = levelLinkInfo.EntityId;
                var findOk = GetLevelsAroundY(levelEid, y, out var lvlB, out var lvlA);
                if (findOk == true)
                {
                    if (isUseLevelAbove)
                    {
                        lvl = lvlA ?? lvlB;
                    }
                    else
                    {
                        lvl = lvlB ?? lvlA;
                    }
                }
            }
        }
        return lvl;
    }
    /// <summary>
    /// Precondition: the list for link is sorted by ascending elevation. Returns false only when
    /// the link is unknown or its list is empty. Otherwise at least one of below and above is set,
    /// with below.elevation &lt;= y &lt; above.elevation. Trace y = 4 over [0, 3, 6]: lo = 0 and hi
    /// = 2; neither early return fires; mid = 1 and 4 &gt;= 3 gives lo = 1; the loop stops, so
    /// below = 3 and above = 6. A y equal to an elevation counts as above that level.
    /// </summary>
    public bool GetLevelsAroundY(EntityID link, float y, out LevelMem below, out LevelMem above)
    {
        // Both outs start null so the false path and the one-sided early returns leave the missing
        // side null.
        below = above = null;
        if (linkToLevelsMap.TryGetValue(link, out var levels) && levels.Count > 0)
        {
            // Binary search for the level just below Y
            int lo = 0;
            int hi = levels.Count - 1;

            // If Y is below the lowest level
            if (y < levels[lo].elevation)
            {
                // A single-level list always exits through this return or the next one, so the
                // loop never sees lo == hi.
                above = levels[lo];
                return true;
            }

            // If Y is above the highest level
            if (y >= levels[hi].elevation)
            {
                below = levels[hi];
                return true;
            }

            // Binary search for the level containing Y
            while (lo + 1 < hi)
            {
                // Loop invariant: levels[lo].elevation <= y < levels[hi].elevation, established by
                // the two early returns; each step halves the gap until the two indices are
                // adjacent.
                int mid = (lo + hi) / 2;
                float elevation = levels[mid].elevation;

                if (y >= elevation)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }

            // Found the two levels that bracket Y
            below = levels[lo];
            // After the loop lo + 1 == hi, so these are neighbouring levels that bracket y.
            above = levels[lo + 1];
            return true;
        }

        return false;
    }

    /// <summary>
    /// A null grids list makes the comparison false, so this reports no grids rather than throwing.
    /// </summary>
    public bool IsExistGrids => grids?.Count > 0;

    /// <summary>
    /// Lazily rebuilds the intersection list when the project grid model has changed by Equals, or
    /// when no list has been built yet. The copied model drives which links
    /// GenerateGridsIntersectionCache scans.
    /// </summary>
    internal List<GridIntersection> getProjectGridsIntersectionCache()
    {
        if (projectGridModelsCache.Equals(VisualTabModelImpl.Instance.Grids) == false || projectGridsIntersectionCache == null)
        {
            // The model reference is stored before generation, so the next call compares against
            // the model the current cache was built from.
            projectGridModelsCache = VisualTabModelImpl.Instance.Grids;
            var grids = new ClashesTestGridModels()
            {
                LinkIdNameds = projectGridModelsCache.LinkIdNameds,
                IsStoreGridIntersectionsInProximity = projectGridModelsCache.IsStoreGridIntersectionsInProximity,
                ProximityOfGridIntersections = projectGridModelsCache.ProximityOfGridIntersections
            };
            projectGridsIntersectionCache = this.GenerateGridsIntersectionCache(grids);
        }
        return projectGridsIntersectionCache;
    }

    /// <summary>
    /// Proximity collection is turned off here, so only the nearest intersection matters. The
    /// result is null when the cache is empty.
    /// </summary>
    public SGrid FindClosestGridInProject(Vector3 position) 
    {
        var gridPreCache = getProjectGridsIntersectionCache();
        FindGridsByPoint(position, gridPreCache, false, 0, out var closest);
        return closest;
    }

    /// <summary>
    /// Linear scan over cached intersections in the XZ plane; the Y of clashCenter is dropped.
    /// Returns null rather than an empty list when storeInProximity is false or nothing lies within
    /// proximity. Ties keep the earlier entry because the test is strict. Example: center (0,0),
    /// intersections at (3,4) with distance 5 and (0,2) with distance 2, proximity 4: the list
    /// holds only the second pair, and closest is also the second.
    /// </summary>
    public List<SGridPair> FindGridsByPoint(Vector3 clashCenter, List<GridIntersection> gridsIntersectionCache, bool storeInProximity, float proximity, out SGrid closest)
    {
        closest = null;
        List<SGridPair> gridInProximity = null;
        float distance = float.MaxValue;
        Vector2 center = new Vector2(clashCenter.x, clashCenter.z);
        foreach (var pair in gridsIntersectionCache)
        {
            var item = pair.GridPair;
            var intersect = pair.Intersection; ;
            var dist = (center - intersect).magnitude;
            if (storeInProximity && dist <= proximity)
            {
                if (gridInProximity == null)
                {
                    gridInProximity = new List<SGridPair>();
                }
                gridInProximity.Add(item);
            }
            if (dist < distance)
            {
                if (closest == null)
                {
                    // The SGrid is allocated once on the first hit; later, nearer hits only
                    // overwrite its GridPair.
                    closest = new SGrid() { GridPair = new SGridPair() };
                }
                closest.GridPair = item;
                distance = dist;
            }
        }
        return gridInProximity;
    }

    /// <summary>
    /// Tests whether two grid segments cross and returns the crossing point. grid1's bounding box
    /// arrives by ref and is filled only when null, so the inner loop over grid2 computes it once
    /// per grid1. A box miss rejects cheaply before the vector math. The crossing uses lineCoef =
    /// ((p21 × d2) · (d1 × d2)) / |d1 × d2|², the parameter along grid1. For example, lineCoef 0.5
    /// places the point halfway between grid1's start and end.
    /// </summary>
    private bool intersects(GridMem grid1, GridMem grid2, out Vector3 intersection, ref Vector2? aabbMin1, ref Vector2? aabbMax1)
    {
        intersection = Vector3.zero;

        if (aabbMin1 == null) aabbMin1 = new Vector2(Math.Min(grid1.start.x, grid1.end.x), Math.Min(grid1.start.z, grid1.end.z));
        if (aabbMax1 == null) aabbMax1 = new Vector2(Math.Max(grid1.start.x, grid1.end.x), Math.Max(grid1.start.z, grid1.end.z));

        Vector2 aabbMin2 = new Vector2(Math.Min(grid2.start.x, grid2.end.x), Math.Min(grid2.start.z, grid2.end.z));
        Vector2 aabbMax2 = new Vector2(Math.Max(grid2.start.x, grid2.end.x), Math.Max(grid2.start.z, grid2.end.z));

        // Проверяем пересечение AABB обоих отрезков grid1 и grid2
        if (aabbMin1.Value.x > aabbMax2.x) return false;
        if (aabbMax1.Value.x < aabbMin2.x) return false;

        // The y components of these boxes hold the z coordinates, as built from start.z and end.z
        // above.
        if (aabbMin1.Value.y > aabbMax2.y) return false;
        if (aabbMax1.Value.y < aabbMin2.y) return false;

        Vector3 d1 = (grid1.end - grid1.start).toUnity2();
        Vector3 d2 = (grid2.end - grid2.start).toUnity2();

        Vector3 p21 = (grid2.start - grid1.start).toUnity2();

        Vector3 U = Vector3.Cross(p21, d2);
        Vector3 normal2 = Vector3.Cross(d1, d2);

        // The first term requires the offset between starts to lie in the plane of both
        // directions, within 0.0001. The second rejects parallel or zero-length directions, whose
        // cross product is near zero and would divide by almost nothing.
        if (Mathf.Abs(Vector3.Dot(p21, normal2)) < 0.0001f && normal2.sqrMagnitude > 0.0001f)
        {
            float lineCoef = Vector3.Dot(U, normal2) / normal2.sqrMagnitude;
            Vector3 g1s = grid1.start.toUnity2();
            intersection = (g1s) + d1 * lineCoef;

            float grid1LenSqr = d1.sqrMagnitude;
            float grid2LenSqr = d2.sqrMagnitude;
            // A point on grid1's line lies within a segment only if it is no farther from either
            // end than the segment's length. All comparisons use squares. For example, a point 12
            // units past the start of a 10-unit segment fails the first check, since 144 > 100.
            if ((intersection - g1s).sqrMagnitude <= grid1LenSqr &&
                (intersection - grid1.end.toUnity2()).sqrMagnitude <= grid1LenSqr &&
                (intersection - grid2.start.toUnity2()).sqrMagnitude <= grid2LenSqr &&
                (intersection - grid2.end.toUnity2()).sqrMagnitude <= grid2LenSqr)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// For each grid link, pairs every grid with each later grid in the same list, giving n(n-1)/2
    /// tests. Grids from different links are never paired. Grids sharing a name are skipped. Each
    /// hit is stored with its names ordered by GridOrderComparer, so A/B order does not depend on
    /// list order. The result is empty when no links are given and the project has none, or when no
    /// link has grids.
    /// </summary>
    public List<GridIntersection> GenerateGridsIntersectionCache(ClashesTestGridModels gridModelCustomization)
    {
        // A null link list in the customization falls back to the current project grid links.
        var linksInfo = gridModelCustomization.LinkIdNameds ?? VisualTabModelImpl.Instance.Grids.LinkIdNameds;

        var result = new List<GridIntersection>();
        if (linksInfo != null)
        {
            foreach (var pair in linksInfo)
            {
                if (LinkToGridsMap.TryGetValue(pair.EntityId, out var grids))
                {
                    // The last grid has no later partner, hence Count - 1; an empty list gives -1
                    // and the loop does not run.
                    for (int i = 0; i < grids.Count - 1; i++)
                    {
                        var grid1 = grids[i];
                        // Reset for each grid1 because the cached box belongs to it; reusing it
                        // would test against the previous grid's extent.
                        Vector2? aabbMin1 = null;
                        Vector2? aabbMax1 = null;
                        for (int j = (i + 1); j < grids.Count; j++)
                        {
                            var grid2 = grids[j];
                            if (grid1.name == grid2.name)
                            {
                                continue;
                            }
                            if (intersects(grid1, grid2, out Vector3 intersection, ref aabbMin1, ref aabbMax1))
                            {
                                var item = GridOrderComparer.Instance.Compare(grid1.name, grid2.name) <= 0
                                    ? new SGridPair() { ItemA = grid1.name, ItemB = grid2.name }
                                    : new SGridPair() { ItemA = grid2.name, ItemB = grid1.name };
                                // Keeps only X and Z of the crossing, plus both segment direction
                                // vectors.
                                result.Add(new GridIntersection(item, new Vector2(intersection.x, intersection.z), (grid1.end - grid1.start).toUnity2(), (grid2.end - grid2.start).toUnity2()));
                            }
                        }
                    }
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Maps head ids to their project cad parts, dropping heads without one and duplicates. A
    /// HashSet guards membership while the list keeps first-seen order.
    /// </summary>
    public List<ralveto.Project.CadPart> CadParts(List<EntityID> heads)
    {
        var cadParts = new List<ralveto.Project.CadPart>();

        if (heads.Count > 0)
        {
            var cadPartsAdded = new HashSet<ralveto.Project.CadPart>();
            foreach (var headId in heads)
            {
                var cadPartBase = treeModelSceneImpl.GetInstanceCadPart(headId)?.CadPartBase?.prj_cad_part;
                if (cadPartBase != null && !cadPartsAdded.Contains(cadPartBase))
                {
                    cadPartsAdded.Add(cadPartBase);
                    cadParts.Add(cadPartBase);
                }
            }
        }
        return cadParts;
    }
    /// <summary>
    /// Loads or reloads the scene for the selected heads and returns the result with the resource
    /// estimate. sceneLoaded is captured before Instance is assigned, so it separates first load
    /// from reload. Early exits happen on cancellation, on insufficient resources (before any
    /// download), and on a failed cloud download. Progress gives half its range to the download
    /// when one happens and the rest to building.
    /// </summary>
    public async Task<(ResultInfo, AproximateUseResources)> LoadAsync(Context ctx, IProgressReporter pr, bool saveHeadsLoadStateForProject)
    {
        bool sceneLoaded = Instance != null;

        var resInfo = ResultInfo.Ok; 

        if (ctx.CancellationToken.IsCancellationRequested) 
        {
            return (ResultInfo.UserCancel, default);
        }

        // Head bookkeeping runs only after the tree model's main-thread work is idle, so the
        // unload/load sets below are computed from a settled state.
        treeModelSceneImpl.WaitUnBusyMainThread();
        treeModelSceneImpl.Saved_UpdateHeadsLoadedFromHeadsIsSelected(saveHeadsLoadStateForProject);
        treeModelSceneImpl.GetUnloadLoadHeads(out var unloadHeads, out var loadHeads, out var targetHeads);
        // Resources are estimated for the target head set and then used to configure
        // fileMapManager; a non-Ok state stops before anything is fetched or built.
        var resources = GetAproximateUseResources(targetHeads);
        if (resources.State != AproximateUseResources.StateEnum.Ok)
        {
            return (new ResultInfo(Result.NotEnoughResources, null), resources);
        }

        float progressPr = 1;
        // Cloud download only for non-local projects that actually have heads to load; otherwise
        // progressPr stays 1.
        if(!this.project.IsLocal && loadHeads.Count > 0)
        {
            using (new ralveto.Utils.LogStopwatch($"{nameof(SceneBuilder)}.Download "))
            {
                pr?.Report(new ProgressReporterCmd().CustomOperation(ProgressCustomOperation.LoadingProjectFromCloud));
                progressPr = 0.5f;
                var cadParts = CadParts(loadHeads);
                resInfo = await aux.Singleton<ProjectOpener>.Instance.RequestSceneAsync(ctx, pr?.CreateChild(progressPr), this.project, cadParts);
                if (!resInfo.IsOk)
                {
                    return (resInfo, resources);
                }
            }
        }
        fileMapManager.Configure(resources);

        using (new CollectChangedVisualState(false))
        {
            // Visual operations are captured only on reload, so they can be reapplied once heads
            // change.
            List<VisualOperation> visualOperations = null;
            if (sceneLoaded)
            {
                visualOperations = treeModelSceneImpl.GetVisualOperations(); // should save it before TreeModel.NotifyReload
            }
            else
            {
                // First-load branch: one-time setup. RefreshCulling is subscribed to the
                // double-sided material setting and also run once now. Instance is set before the
                // root Scene object is created. The yields let a frame pass between setup stages.
                initCycleBufMem();

                SettingsServiceBase.Instance.CurrentSettings.OnDobleSidedMaterialsOptionWasChanged += RefreshCulling;
                this.RefreshCulling();

                await Task.Yield();

                Instance = this;
                Scene.vimRoot = new GameObject(vimRootName, typeof(Scene)).GetComponent<Scene>();

                Shader.SetGlobalFloat(AlphaBlendGlobalPropertyId, 0.1f);

                applyEnvironment(this.project);

                await Task.Yield();
            }

            Debug.Log("Try to load scene fmt5");

            pr?.Report(new ProgressReporterCmd().CustomOperation(ProgressCustomOperation.BuildingScene));

            using (new ralveto.Utils.LogStopwatch($"{nameof(SceneBuilder)}.ReLoad "))
            {
                // On reload, 0.1 of the progress range is held back; the last argument marks a
                // first load.
                resInfo = await LoadUnloadAsync(pr?.CreateChild(sceneLoaded ? (progressPr - 0.1F) : progressPr), ctx, unloadHeads, loadHeads, !sceneLoaded);

            }

            if (resInfo.IsOk)
            {
                // The network master is notified only after a successful load.
                aux.Singleton<NetworkControl>.Instance.Client?.TryMasterPostHeadsLoaded();
            }

            if (sceneLoaded)
            {
                if (resInfo.IsOk)
                {
                    // The registration forwards cancellation to the tree model only while the
                    // saved operations are reapplied, and it is disposed when this block ends.
                    using var registration = ctx.CancellationToken.Register(() => TreeModel.RequestCancel(null));

                    // some objects may receive the material of selection sets at the beginning.
                    // At the end they have a material that they should not have.
                    await HelperV5.SetVisualOperationsAsync(HelperV5.IsCurrentVisualsAreIssueVisuals, visualOperations); 
                }
                else
                {
                    // A failed reload clears all visual operations instead of reapplying the saved
                    // ones.
                    await HelperV5.SetVisualOperationsAsync(false, new List<VisualOperation>());
                }

                // return home screenshot for new levels... 
                renderDisableScreenshotRequest(true);
            }
            else
            {
                if(!resInfo.IsOk)
                {
                    // A failed first load reopens the scene for LoadedProject.Instance.
                    aux.Singleton<ProjectOpener>.Instance.openScene(LoadedProject.Instance);
                }
            }

            // Progress reaches 1 on every path past the download, including a failed build.
            pr?.Report(new ProgressReporterCmd().SetProgress(1F));
        }
        return (resInfo, resources);
    }

    /// <summary>
    /// Marker variant: operations are prepared and stored in their regular form.
    /// </summary>
    public async Task<VisualOperationsPrepareForSaveResult> VisualOperationsPrepareForSaveToMarker(List<VisualOperation> visualOperations, CancellationToken cancelToken) 
    {
        return await VisualOperationsPrepareForSave(visualOperations, false, cancelToken);
    }


    /// <summary>
    /// Appearance-set variant: after the shared preparation succeeds, it collects link references
    /// from every non-SHOW operation whose selection is a link. Duplicates are removed by GUID.
    /// refs is attached only when at least one was found, and a failed preparation is returned
    /// untouched.
    /// </summary>
    public async Task<VisualOperationsPrepareForSaveResult> VisualOperationsPrepareForSaveToAppearSet(List<VisualOperation> visualOperations, CancellationToken cancelToken)
    {
        var retVal = await VisualOperationsPrepareForSave(visualOperations, true, cancelToken);
        if (!retVal.resInfo.IsOk) { return retVal; }
        var refs = new vim.AppearSet.Refs { items = new List<vim.SearchProto.SetRef>() };
        var has_refs = new HashSet<Guid>();
        foreach (var visual in visualOperations)
        {
            if (visual.Op == VisualOperationEnum.SHOW)
                continue;
            var selection = visual.Selection;
            if (!selection.IsLink)
                continue;
            var linkRef = selection.LinkRef;
            var guid = linkRef.GUID;
            if (has_refs.Contains(guid))
                continue;
            has_refs.Add(guid);
            refs.items.Add(linkRef.create());
        }
        if (refs.items.Count > 0)
            retVal.refs = refs;
        return retVal;
    }

    /// <summary>
    /// Bridges the caller's CancellationToken into a TreeModelCancelToken, filters ignored
    /// operations, and prepares the filtered list. On Success the list is packed into storage.
    /// UserCancel maps to ResultInfo.UserCancel; any other result, or a thrown exception, becomes
    /// UnexpectedError. visual_operations stays unset on every failure.
    /// </summary>
    private async Task<VisualOperationsPrepareForSaveResult> VisualOperationsPrepareForSave(List<VisualOperation> visualOperations, bool asAppearSet, CancellationToken cancelToken) 
    {
        var result = new VisualOperationsPrepareForSaveResult() { resInfo = ResultInfo.Ok };

        try
        {
            var prepareCancelToken = new TreeModelCancelToken();

            cancelToken.Register(() => TreeModel?.Cancel(prepareCancelToken));

            // The filtered list replaces the argument, so preparation and storage both see the
            // same operations.
            visualOperations = TreeModel.RemoveIgnoredVisualOperations(visualOperations, asAppearSet);

            var prepareResult = await TreeModel.PrepareForSaveAsync(visualOperations, asAppearSet, prepareCancelToken);
            if (prepareResult != TreeModelResult.Success)
            {
                if (prepareResult == TreeModelResult.UserCancel)
                {
                    result.resInfo = ResultInfo.UserCancel;
                }
                else
                {
                    result.resInfo = new ResultInfo(Result.UnexpectedError, null);
                }
                return result;
            }

            result.visual_operations = makeVisualOperationsStorage(visualOperations, asAppearSet);
        }
        catch (Exception ex)
        {
            Log.Write(ex.ToString());
            result.resInfo = new ResultInfo(Result.UnexpectedError, ex.Message, ex);
        }

        return result;
    }

    /// <summary>
    /// Converts each operation with the form chosen by asAppearSet, keeping order, and then packs
    /// the result.
    /// </summary>
    private VisualOperations makeVisualOperationsStorage(List<VisualOperation> visualOperations, bool asAppearSet)
    {
        var visual_operations_storage = new VisualOperationsStorage { items = new List<vim.SearchProto.VisualOperation>() };
        foreach (var visualOperation in visualOperations)
        {
            visual_operations_storage.items.Add(asAppearSet ? visualOperation.createForAppearSet() : visualOperation.create());
        }

        return makeVisualOperationsStorage(visual_operations_storage);
    }

    /// <summary>
    /// Serializes the proto list, compresses it, copies the compressed stream into an array and
    /// hashes those compressed bytes. Format 0 is the only one GetVisualOpsFromMarker and
    /// GetVisualOpsFromAppearSet accept when reading.
    /// </summary>
    private static VisualOperations makeVisualOperationsStorage(VisualOperationsStorage visual_operations_storage)
    {
        var buffer = ralveto.Utils.Compress(VisualOperationsStorage.SerializeToBytes(visual_operations_storage));
        var storage = new byte[buffer.Length];
        buffer.Read(storage, 0, storage.Length);

        return new VisualOperations 
        { 
            storage_format = 0, 
            storage_hash = vim.Hash.Long(storage), 
            storage = storage 
        };
    }
    
    
    /// <summary>
    /// Entry point for operations already in proto form; they are packed as given with no
    /// conversion.
    /// </summary>
    public static VisualOperations makeVisualOperationsStorage(List<vim.SearchProto.VisualOperation> visualOperations)
    {
        var visual_operations_storage = new VisualOperationsStorage { items = new List<vim.SearchProto.VisualOperation>() };
        foreach (var visualOperation in visualOperations)
        {
            visual_operations_storage.items.Add(visualOperation);
        }
        return makeVisualOperationsStorage(visual_operations_storage);
    }

    /// <summary>
    /// Reads operations from a marker. A null marker yields InvalidArgument. When stored operations
    /// exist, the bytes come from a downloaded file if file_name is set, otherwise from inline
    /// storage. They are then decompressed and deserialized. Without stored operations, one SHOW
    /// operation is built from the marker's selection authoring-tool ids. When neither source
    /// applies, the result is Ok with an empty list.
    /// </summary>
    public async Task<GetVisualOpsResult> GetVisualOpsFromMarker(Marker marker, CancellationToken cancelToken)
    {
        if(marker == null)
        {
            return new GetVisualOpsResult(new ResultInfo(Result.InvalidArgument, null), null);
        }

        try
        {
            var visualOperations = new List<VisualOperation>();

            // A zero hash is treated as no stored operations, which sends the marker to the
            // selection fallback.
            if (marker.visual_operations != null && marker.visual_operations.storage_hash != 0)
            {
                if (marker.visual_operations.storage_format != 0)
                {
                    Log.Write($"VisualOperationsApplayFromMarker: unsupported storage format: {marker.visual_operations.storage_format}");
                    return new GetVisualOpsResult(new ResultInfo(Result.UnexpectedError, "Unsupported visual operations storage format"), null);
                }

                byte[] storage = null;
                if (string.IsNullOrEmpty(marker.visual_operations.file_name) == false)
                {
                    // Download failures come back as a ResultInfo through the exception handler
                    // and are returned as they are.
                    var (resInfo, localPath) = await Exec.Project<(ResultInfo, string)>(cancelToken,
                        $"{nameof(GetVisualOpsFromMarker)}",
                        ctx => Marker.api.VisualOperationsDownloadAsync(ctx, null, marker, marker.visual_operations),
                        ex => (RevisionControl.ProcessAsyncExceptionInfo(ex), null));
                    if (!resInfo.IsOk)
                    {
                        Log.Write($"VisualOperationsApplayFromMarker: error: {resInfo}");
                        return new GetVisualOpsResult(resInfo, null);
                    }

                    try
                    {
                        storage = File.ReadAllBytes(localPath);
                    }
                    catch (Exception ex)
                    {
                        Log.Write($"{ex}");
                        return new GetVisualOpsResult(ResultInfo.FromException(ex), null);
                    }
                }
                else
                {
                    storage = marker.visual_operations.storage;
                }

                // Null bytes end as an empty list with an Ok result.
                if (storage != null)
                {
                    var memUncompressed = ralveto.Utils.Decompress(new MemoryStream(storage));

                    var tmpStorage = VisualOperationsStorage.Deserialize(memUncompressed);
                    foreach (var visual_operation in tmpStorage.items)
                    {
                        visualOperations.Add(new VisualOperation(visual_operation));
                    }
                }
            }
            else
            {
                // Selections with an empty AuthoringToolId are skipped. If none remain, no
                // operation is added.
                if (marker.Selections != null && marker.Selections.Count > 0)
                {

                    var storageLIILS = new SelectionStorageItemsLIILS { items = new List<SelectionStorageItemLIILS>() };

                    foreach (var _item in marker.Selections)
                    {
                        if (string.IsNullOrEmpty(_item.AuthoringToolId) == false)
                        {
                            storageLIILS.items.Add(new SelectionStorageItemLIILS
                            {
                                authoring_tool_id = _item.AuthoringToolId
                            });
                        }
                    }

                    if (storageLIILS.items.Count > 0)
                    {
                        var storageBytes = SelectionStorageItemsLIILS.SerializeToBytes(storageLIILS);
                        // storage_format 2 belongs to the selection storage slot, not to the
                        // visual-operations storage checked above; the hash is over the serialized
                        // id list.
                        var condition = new SelectionCondition 
                        { 
                            operaion = vim.SearchProto.SelectionCondition.Operation.Add, 
                            storage_slot = new SelectionStorageSlot 
                            { 
                                count = storageLIILS.items.Count, 
                                storage = storageBytes, 
                                storage_format = 2, 
                                storage_hash = (long)vim.Hash.Long(storageBytes) 
                            } 
                        };

                        // A single SHOW operation whose selection is a UNION holding one condition
                        // that adds every collected id.
                        var visual = new vim.SearchProto.VisualOperation
                        {
                            op = (int)VisualOperationEnum.SHOW,
                            selection = new SmartSelectionCondition 
                            { 
                                mode = SmartSelectionCondition.Mode.UNION, 
                                items = new List<Condition>() { new Condition { selection_cond = condition } } 
                            }
                        };

                        visualOperations.Add(new SceneBuilder.VisualOperation(visual));
                    }
                }
            }

            return new GetVisualOpsResult(ResultInfo.Ok, visualOperations);
        }
        catch (Exception ex)
        {
            Log.Write($"{ex}");
            return new GetVisualOpsResult(new ResultInfo(Result.UnexpectedError, ex.Message, ex), null);
        }
    }

    /// <summary>
    /// Fetches an appearance set's stored operations from the service and unpacks them with the
    /// same hash and format rules as markers. There is no file download path. A failed fetch is
    /// logged and its ResultInfo returned; a zero hash or null storage gives an empty Ok list.
    /// </summary>
    public async Task<GetVisualOpsResult> GetVisualOpsFromAppearSet(CancellationToken cancelToken, AppearSet apps)
    {
        if (apps == null)
        {
            return new GetVisualOpsResult(new ResultInfo(Result.InvalidArgument, null), null);
        }

        try
        {
            var (resInfo, visualOps) = await Marker.api.AppearSets.GetVOAsync(apps, cancelToken);
            if (resInfo.IsOk)
            {
                var visualOperations = new List<VisualOperation>();
                if (visualOps != null && visualOps.storage_hash != 0)
                {
                    if (visualOps.storage_format != 0)
                    {
                        Log.Write($"GetVisualOpsFromAppearSet: unsupported storage format: {visualOps.storage_format}");
                        return new GetVisualOpsResult(new ResultInfo(Result.UnexpectedError, "Unsupported visual operations storage format"), null);
                    }
                    if (visualOps.storage != null)
                    {
                        var memUncompressed = ralveto.Utils.Decompress(new MemoryStream(visualOps.storage));

                        var storage = VisualOperationsStorage.Deserialize(memUncompressed);
                        foreach (var visual_operation in storage.items)
                        {
                            visualOperations.Add(new VisualOperation(visual_operation));
                        }
                    }

                }
                return new GetVisualOpsResult(ResultInfo.Ok, visualOperations);
            }
            else
            {
                Log.Write("GetVisualOpsFromAppearSet: GetVOAsync error: " + resInfo);
                return new GetVisualOpsResult(resInfo, null);
            }
        }
        catch (Exception ex)
        {
            Log.Write($"{ex}");
            return new GetVisualOpsResult(new ResultInfo(Result.UnexpectedError, ex.Message, ex), null);
        }
    }

    /// <summary>
    /// Static events, so subscribers hear about materials from every SceneBuilder.
    /// </summary>
    public static event Action<UnityEngine.Material> UnityMaterialCreated;
    public static event Action<UnityEngine.Material> UnityMaterialDestroyed;

    /// <summary>
    /// Null materials are never raised, and a missing subscriber makes the call a no-op.
    /// </summary>
    private static void sendUnityMaterialCreated(UnityEngine.Material m)
    {
        if (m != null && UnityMaterialCreated != null)
        {
            UnityMaterialCreated(m);
        }
    }

    private static void sendUnityMaterialDestroyed(UnityEngine.Material m)
    {
        if (m != null && UnityMaterialDestroyed != null)
        {
            UnityMaterialDestroyed(m);
        }
    }

    /// <summary>
    /// Builds both accessors for the same instance cad part and object index. An id that is invalid
    /// or whose cad part index is past the list's end gets null/-1 accessors instead.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void GetObjAccess(ObjID id, out ObjRegularAccess objRegular, out ObjPointCloudAccess objPointCloud)
    {
        if (id.IsValid && id.IndxInstanceCadPart < instanceCadParts.Count)
        {
            var instanceCadPart = instanceCadParts[id.IndxInstanceCadPart];
            objRegular = new ObjRegularAccess(instanceCadPart, id.IndxObj);
            objPointCloud = new ObjPointCloudAccess(instanceCadPart, id.IndxObj);
            return;
        }
        objRegular = new ObjRegularAccess(null, -1);
        objPointCloud = new ObjPointCloudAccess(null, -1);
    }

    /// <summary>
    /// Same lookup for the regular accessor only; the returned bool is the accessor's IsValid, so
    /// callers can branch without checking the out value.
    /// </summary>
    private bool GetObjRegularAccess(ObjID id, out ObjRegularAccess objRegular)
    {
        if (id.IsValid && id.IndxInstanceCadPart < instanceCadParts.Count)
        {
            var instanceCadPart = instanceCadParts[id.IndxInstanceCadPart];
            objRegular = new ObjRegularAccess(instanceCadPart, id.IndxObj);
        }
        else
        {
            objRegular = new ObjRegularAccess(null, -1);
        }
        return objRegular.IsValid;
    }
}
