/*
 * Builds "switchback" requests that ask a linked CAD host to reproduce a viewer state, and sends
 * them through ViewerMaster.Instance.RequestCad under a fixed RPC name per request kind. The
 * public From3dRaw, From3dIssue and From3dClash entry points first check for a linked CAD and
 * refresh the switchback link if it is missing. They then use Data to collect visual operations,
 * entities and section boxes, and Convert to map viewer types and viewer coordinates into
 * switchback types and world coordinates. When the link transform is reported invalid, they apply
 * a unit transform found in the scene before sending. From2d sends only sheet data. All of them
 * read shared singletons (ViewerMaster, LoadedProject, SceneBuilder, SceneProps), and the host's
 * answer arrives later through the onResult callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using vim;
using vim.Switchback;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using ralveto.db;
using amazon.lib;
using static ralveto.Project;
using Vector3 = UnityEngine.Vector3;
using Evvirel.Clashes;
namespace DorviLin
{
    /// <summary>
    /// Stateless entry point for switchback. A returned SwitchbackResult only says whether a
    /// request was dispatched; the host's outcome is reported separately through onResult.
    /// </summary>
    public static class SwitchbackCads
    {
        /// <summary>
        /// Maps viewer-side values (visual modes, entity ids, cameras, cutting planes) into
        /// vim.Switchback types, converting viewer coordinates into world coordinates on the way.
        /// </summary>
        static class Convert
        {
            /// <summary>
            /// Only the two isolate modes have a counterpart; any other clash visual setting sends
            /// None.
            /// </summary>
            internal static vim.Switchback.VisualOperation ClashVisualOperation(ClashSettings.Visual visual)
            {
                switch (visual)
                {
                    case ClashSettings.Visual.ISOLATE: return vim.Switchback.VisualOperation.Isolate;
                    case ClashSettings.Visual.ISOLATE_IN_TRASPARENCY: return vim.Switchback.VisualOperation.IsolateSelection;
                    default: return vim.Switchback.VisualOperation.None;
                }
            }

            /// <summary>
            /// Several viewer operations share one switchback operation. Cancel-overrides, all-on
            /// and force-on all become VisualOperationUnisolate, and hide and force-off both become
            /// Hide. A null input, VISUAL_NOOP and any unlisted value all give None.
            /// </summary>
            internal static vim.Switchback.VisualOperation VisualOperationType(SceneBuilder.VisualOperationEnum? visualOperationType)
            {
                if (visualOperationType == null)
                    return vim.Switchback.VisualOperation.None;

                switch (visualOperationType)
                {
                    // Breaks out to the final return, so a no-op is sent as None rather than as an
                    // operation.
                    case SceneBuilder.VisualOperationEnum.VISUAL_NOOP: break;

                    case SceneBuilder.VisualOperationEnum.VISUAL_CANCEL_OVERRIDES: return vim.Switchback.VisualOperation.VisualOperationUnisolate;
                    case SceneBuilder.VisualOperationEnum.VISUAL_ISOLATE: return vim.Switchback.VisualOperation.Isolate;
                    case SceneBuilder.VisualOperationEnum.VISUAL_ISOLATE_CLASHES: return vim.Switchback.VisualOperation.IsolateSelection;
                    case SceneBuilder.VisualOperationEnum.VISUAL_HIGHLIGHT: return vim.Switchback.VisualOperation.Highlight;

                    case SceneBuilder.VisualOperationEnum.VISUAL_HIDE:
                    case SceneBuilder.VisualOperationEnum.VISUAL_FORCE_OFF: return vim.Switchback.VisualOperation.Hide;

                    case SceneBuilder.VisualOperationEnum.VISUAL_ALL_ON:
                    case SceneBuilder.VisualOperationEnum.VISUAL_FORCE_ON: return vim.Switchback.VisualOperation.VisualOperationUnisolate;

                }

                return vim.Switchback.VisualOperation.None;
            }
            

            /// <summary>
            /// Compares directions after normalising, so two vectors pointing the same way match
            /// whatever their lengths, while opposite vectors do not match.
            /// </summary>
            public static bool Collinear(vim.Vector3 v0, vim.Vector3 v1)
            {
                return v0.Normalise().AlmostEqual(v1.Normalise());
            }

            /// <summary>
            /// Takes each plane's point nearest the origin (normal * dist) and the midpoint of the
            /// two. The result comes from s0 alone and is true when p0's point, seen from the
            /// midpoint, does not lie along p0's own normal. Example: normals (1,0,0) and (-1,0,0)
            /// with dist -5 each give points (-5,0,0) and (5,0,0) and midpoint 0. The offset
            /// (-5,0,0) opposes (1,0,0), so the result is true. With dist 5 each, the offset is
            /// (5,0,0) and the result is false.
            /// </summary>
            public static bool AreConvex(SPlane5 p0, SPlane5 p1)
            {
                var v0 = p0.normal * p0.dist;
                var v1 = p1.normal * p1.dist;

                var center = (v0 + v1) / 2;

                var s0 = Collinear(v0 - center, p0.normal);
                var s1 = Collinear(v1 - center, p1.normal);

                return !s0;
            }
            
            /// <summary>
            /// Convert Section Cuts from Viewer grid to world grid before send to CAD
            /// </summary>
            internal static WorldCuts SectionCutsViewerToWorld(ViewerCuts viewerCuts)
            {
                // Only an exact six-plane box is checked. It is treated as three axis pairs (0,1),
                // (2,3) and (4,5), matching the order CreateSectionBoxByMinMax produces. Each pair
                // that AreConvex accepts has both planes rewritten through toMinusMarkerPlane. The
                // rewrite happens in place, in the list held by viewerCuts.
                if (viewerCuts != null && viewerCuts.Value?.Count == 6)
                {
                    var sectionCuts = viewerCuts.Value;
                    if (AreConvex(sectionCuts[0], sectionCuts[1]))
                    {
                        sectionCuts[0] = MarkersHelperShared.toMinusMarkerPlane(MarkersHelperShared.toUnityPlane(sectionCuts[0])).ToSPlane5();
                        sectionCuts[1] = MarkersHelperShared.toMinusMarkerPlane(MarkersHelperShared.toUnityPlane(sectionCuts[1])).ToSPlane5();
                    }
                    if (AreConvex(sectionCuts[2], sectionCuts[3]))
                    {
                        sectionCuts[2] = MarkersHelperShared.toMinusMarkerPlane(MarkersHelperShared.toUnityPlane(sectionCuts[2])).ToSPlane5();
                        sectionCuts[3] = MarkersHelperShared.toMinusMarkerPlane(MarkersHelperShared.toUnityPlane(sectionCuts[3])).ToSPlane5();
                    }
                    if (AreConvex(sectionCuts[4], sectionCuts[5]))
                    {
                        sectionCuts[4] = MarkersHelperShared.toMinusMarkerPlane(MarkersHelperShared.toUnityPlane(sectionCuts[4])).ToSPlane5();
                        sectionCuts[5] = MarkersHelperShared.toMinusMarkerPlane(MarkersHelperShared.toUnityPlane(sectionCuts[5])).ToSPlane5();
                    }
                }

                // May be null, in which case only the bind3D viewer-to-world conversion is applied
                // to each plane.
                var sbTransform = ViewerMaster.Instance.SwitchbackLinkTransform;

                // Each plane first goes from viewer to world space through bind3D, and only then
                // through the inverse link transform; swapping these steps would apply the link
                // transform in the wrong space. A null viewerCuts yields a WorldCuts holding a
                // null list.
                var worldCut = new WorldCuts(viewerCuts == null ? null : viewerCuts.Value.Select(p =>
                {
                    p = LoadedProject.Instance.bind3D.ConvertViewerToWorld(p);
                    if (sbTransform != null)
                        p = sbTransform.TransformPlaneInv(p);
                    return p;
                })?.ToList());

                return worldCut;
            }

            /// <summary>
            /// Converts marker planes to SPlane5 in order and passes them through the same
            /// viewer-to-world path as automatically built boxes.
            /// </summary>
            internal static WorldCuts SectionCuts(List<Marker.Plane> sectionCuts)
            {
                return SectionCutsViewerToWorld(new ViewerCuts(sectionCuts?.Select(plane => plane.ToSPlane5())?.ToList()));
            }

            /// <summary>
            /// Resolves viewer entity ids to switchback entities by reading two attributes per
            /// entity in one batched query. It returns null rather than an empty list when the
            /// input is null or empty, when it exceeds settings.SelectionLimit, when no tree model
            /// is loaded, when the query has no items, or when cancellation is seen during the
            /// loop. The output can be shorter than the input.
            /// </summary>
            internal static async Task<List<vim.Switchback.Entity>> EntityId(List<EntityID> selected, Switchback3dSettings settings, CancellationToken cancelToken)
            {
                if (selected == null || selected.Count == 0 || selected.Count > settings.SelectionLimit || settings == null || SceneBuilder.Instance?.TreeModel == null)
                {
                    return null;
                }
                Log.Write($"Selected: {selected.Count}");
                // The loop below recognises exactly these two attributes through equals_internal;
                // values of any other attribute are ignored.
                List<AttribBase> attributes = new List<AttribBase> { EntityAttributes.EvvirelAuthoringToolIdAttrib, EntityAttributes.EntityPathAttrib };
                var entities = new List<vim.Switchback.Entity>(selected.Count);
                SceneBuilder.TreeModelResultQuickAttribValues result = await SceneBuilder.Instance.TreeModel.
                    GetQuickAttribValuesAsync(selected, attributes);

                if (result?.Items == null)
                    return null;

                foreach (var item in result.Items)
                {
                    // Cancellation discards the whole partial list instead of returning what has
                    // been gathered so far.
                    if (cancelToken.IsCancellationRequested)
                    {
                        return null;
                    }

                    if (item?.Props != null)
                    {
                        var entity = new vim.Switchback.Entity();
                        foreach (AttribValue attrValue in item.Props)
                        {
                            if (attrValue?.Attrib == null || attrValue.Value == null)
                                continue;
                            else if (attrValue.Attrib.equals_internal(EntityAttributes.EvvirelAuthoringToolIdAttrib))
                            {
                                entity.AuthoringToolId = attrValue.Value.String;
                            }
                            else if (attrValue.Attrib.equals_internal(EntityAttributes.EntityPathAttrib))
                            {
                                // The entity path is stored as a binary blob and is deserialised
                                // here; the authoring tool id is read as a plain string.
                                entity.EntityPath = vim.EntityPath.Deserialize(attrValue.Value.Blob);
                            }
                        }

                        // An item carrying neither attribute is dropped, so the host never
                        // receives an empty entity.
                        if (entity.EntityPath != null || entity.AuthoringToolId != null)
                            entities.Add(entity);
                    }
                }

                return entities;
            }

            /// <summary>
            /// Converts a marker camera in three steps: wrap it as CameraSwitchback, move it from
            /// viewer to world space through bind3D, and then apply the inverse link transform.
            /// That last step is skipped when the link transform is null or identity. A null camera
            /// gives null. The numbered SB log lines trace these steps, and step 7 is logged by the
            /// caller after any fallback transform.
            /// </summary>
            public static vim.Switchback.CameraSwitchback Camera(Marker.CameraTransform camera)
            {
                if(camera == null) 
                {
                    Log.Write("SB: camera in issue is empty");
                    return null;
                }
                Log.Write($"SB1/7: Camera position in Viewer: {camera.Position}, binded position: {camera.PositionBind}");

                var viewerCamera = new vim.Switchback.CameraSwitchback(camera);
                Log.Write($"SB2/7: CameraSwitchback position {viewerCamera.Position}");

                var sbTransform = ViewerMaster.Instance.SwitchbackLinkTransform;
                Log.Write($"SB3/7: SwitchbackLinkTransform: {sbTransform}");

                Log.Write($"SB4/7: bind3D projectOffser: {LoadedProject.Instance.bind3D.projectOffset}");

                var worldCamera = LoadedProject.Instance.bind3D.ConvertViewerToWorld(viewerCamera);
                Log.Write($"SB5/7: CameraSwitchback position after bind3D {worldCamera.Position}");

                if (sbTransform != null && !sbTransform.IsIdentity)
                    worldCamera = sbTransform.TransformCameraInv(worldCamera);
                Log.Write($"SB6/7: CameraSwitchback position after SwitchbackLinkTransform {worldCamera.Position}");

                return worldCamera;
            }
        }

        /// <summary>
        /// Collects the inputs for a request: visual operations stored on markers, entities matched
        /// by a smart selection, section boxes, and the fallback unit transform.
        /// </summary>
        internal static class Data
        {
            /// <summary>
            /// Returns null when SceneBuilder is missing, when the marker has no visual operations,
            /// when the storage format is anything other than 0, or when decoding fails; a failure
            /// also logs its user_info.
            /// </summary>
            public static async Task<List<SceneBuilder.VisualOperation>> GetAllVisualOperationsFromMarkerAsync(Marker marker, CancellationToken cancelToken)
            {
                if (SceneBuilder.Instance == null ||
                    marker?.visual_operations == null)
                    return null;

                if (marker.visual_operations.storage_format == 0) // the one format GetVisualOpsFromMarker reads
                {
                    var result = await SceneBuilder.Instance.GetVisualOpsFromMarker(marker, cancelToken);
                    if (result.resInfo.IsOk)
                        return result.visual_operations;

                    Log.Write(result.resInfo.user_info);
                }
                return null;
            }


            /// <summary>
            /// Picks the latest operation of the given type, since later operations in the list
            /// win. Null entries are skipped, and the result is null when none match.
            /// </summary>
            internal static SceneBuilder.VisualOperation GetLastOperation(List<SceneBuilder.VisualOperation> visualOperations, SceneBuilder.VisualOperationEnum operationType)
            {
                if (visualOperations == null)
                    return null;

                return visualOperations.LastOrDefault(x => x?.Op == operationType);
            }

            /// <summary>
            /// The latest isolate or isolate-clashes operation is the one whose selection is sent
            /// as isolated and whose type sets VisualOperation.
            /// </summary>
            internal static SceneBuilder.VisualOperation GetLastIsolateOperation(List<SceneBuilder.VisualOperation> visualOperations)
            {
                if (visualOperations == null)
                    return null;

                return visualOperations.LastOrDefault(x => x.Op == SceneBuilder.VisualOperationEnum.VISUAL_ISOLATE ||
                                                           x.Op == SceneBuilder.VisualOperationEnum.VISUAL_ISOLATE_CLASHES);
            }

            /// <summary>
            /// A null operation gives null without running a search.
            /// </summary>
            internal static async Task<List<EntityID>> GetEntitiesFromVisualOperation(SceneBuilder.VisualOperation visualOperation, CancellationToken cancelToken)
            {
                var result = visualOperation != null ? await GetEntitiesAsync(visualOperation.Selection) : null;

                return result;
            }

            /// <summary>
            /// Runs the operation's smart selection through the switchback search model. If that
            /// model is missing or the search returns any flag other than OK, the method logs it
            /// and returns null.
            /// </summary>
            private static async Task<List<EntityID>> GetEntitiesAsync(SceneBuilder.SmartSelection selection)
            {
                var searchModel = SceneBuilder.Instance?.TreeModelSwitchback;
                if (searchModel == null)
                {
                    Log.Write("TreeModel is not ISwitchbackHelper");
                    return null;
                }

                var (found_flags, found_ents) = await searchModel.SearchCondition(selection);

                if (found_flags != SceneBuilder.TreeModelResult.OK)
                {
                    Log.Write("Search failure: " + Enum.GetName(typeof(SceneBuilder.TreeModelResult), found_flags));
                    return null;
                }
                return found_ents;
            }
            
            /// <summary>
            /// Uses the same point as both corners, so the margin of half the box side gives a cube
            /// of side BoxSide. Example: BoxSide 10 at (2,3,4) gives dists 7,3 on x, 8,2 on y and
            /// 9,1 on z in CreateSectionBoxByMinMax order.
            /// </summary>
            private static ViewerCuts CreateSectionBoxAroundPosition(Switchback3dSettings settings, vim.Vector3 position)
            {
                Vector3 unityPos = position.toUnity2();
                return CreateSectionBoxByMinMax(unityPos, unityPos, settings.BoxSide / 2);
            }

            /// <summary>
            /// Builds a box around the selection's combined AABB, widened by MarginAroundSelection
            /// on every side. The two vectors start at opposite float extremes and end up holding
            /// the minimum and maximum corners. If GetAABB returns false, these extreme values are
            /// passed on unchanged.
            /// </summary>
            private static ViewerCuts CreateSectionBoxAroundSelection(Switchback3dSettings settings, List<EntityID> selection)
            {
                Vector3 center = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 size = new Vector3(float.MinValue, float.MinValue, float.MinValue);

                Vector3 mi, ma;
                if (SceneBuilder.Instance.TreeModel.GetAABB(selection, out mi, out ma))
                {
                    // Measured against the extreme starting values, each comparison takes the AABB
                    // value, so the vectors become the AABB's corners.
                    if (mi.x < center.x) center.x = mi.x;
                    if (mi.y < center.y) center.y = mi.y;
                    if (mi.z < center.z) center.z = mi.z;
                    if (ma.x > size.x) size.x = ma.x;
                    if (ma.y > size.y) size.y = ma.y;
                    if (ma.z > size.z) size.z = ma.z;
                }

                float margin = settings.MarginAroundSelection;
                
                return CreateSectionBoxByMinMax(center, size, margin);
            }
            
            /// <summary>
            /// Snaps the two horizontal cuts of a box outward onto nearby level elevations. Levels
            /// come from the applied DB scene levels, or from SceneBuilder's levels when those are
            /// missing. Without levels or cuts, the input is returned untouched. A cut is changed
            /// only when a suitable level exists on its side.
            /// </summary>
            private static ViewerCuts BoundByNeighboringLevels(ViewerCuts sectionCuts)
            {
                IReadOnlyList<SceneBuilder.LevelMem> levels = Scene.vimRoot.DBScenesManager?.AppliedLevels ?? SceneBuilder.Instance?.Levels;

                if (levels == null || sectionCuts?.Value == null)
                    return sectionCuts;

                int levelTopCutIdx = -1, levelBottomCutIdx = -1;
                double topHeight = double.MaxValue, botHeight = double.MinValue;
                int idx = 0;
                
                //Find Top and Low cuts
                foreach (SPlane5 sPlane in sectionCuts.Value)
                {
                    // Only planes facing straight up or down within Tolerance count. For those,
                    // dist is the plane's height. A box from CreateSectionBoxByMinMax gives minY -
                    // margin for the (0,1,0) plane and maxY + margin for the (0,-1,0) plane.
                    if (Math.Abs(Math.Abs(sPlane.normal.y)-1) < Tolerance)
                    {
                        double dist = -1 * sPlane.normal.y * sPlane.dist;
                        // topHeight and levelTopCutIdx end at the smallest height found, while
                        // botHeight and levelBottomCutIdx end at the largest.
                        if (dist < topHeight)
                        {
                            topHeight = dist;
                            levelTopCutIdx = idx;
                        }
                        if (dist > botHeight)
                        {
                            botHeight = dist;
                            levelBottomCutIdx = idx;
                        }
                    }

                    ++idx;
                }

                //Multiply by 90% medium range between Top and Low cuts
                double middleHeight = (botHeight + topHeight) / 2;
                // Pulls both heights 10% toward their middle so a level just inside a face is
                // still found. Example: heights 0 and 10 have middle 5 and become 0.5 and 9.5.
                botHeight = (botHeight - middleHeight) * 0.9f + middleHeight;
                topHeight = middleHeight - (middleHeight - topHeight) * 0.9f;

                float neighbourHeightBottom = float.MaxValue;
                float neighbourHeightTop = float.MinValue;
                
                //Finding nearest levels to Top and Bottom cuts
                foreach (SceneBuilder.LevelMem level in levels)
                {
                    // Finds the highest level below the lower shrunk height and the lowest level
                    // above the upper one. Example: with heights 0.5 and 9.5 and levels at -3, 0,
                    // 4, 12 and 15, the results are 0 and 12, while level 4 is ignored. Because
                    // the second test sits in an else branch, a level already taken by the first
                    // test is never checked against the second.
                    if (level.elevation < topHeight && level.elevation > neighbourHeightTop)
                        neighbourHeightTop = (float) level.elevation;
                    else if (level.elevation > botHeight && level.elevation < neighbourHeightBottom)
                        neighbourHeightBottom = (float) level.elevation;
                }
                
                
                //Changing section cuts only if level founded
                if (Math.Abs(neighbourHeightTop - float.MinValue) > Tolerance)
                {
                    // Reverses the height formula: since normal.y is ±1, multiplying by -normal.y
                    // turns the elevation back into a plane distance. Example: elevation 12 on the
                    // (0,-1,0) plane gives dist 12.
                    neighbourHeightTop = neighbourHeightTop * -1 * sectionCuts.Value[levelTopCutIdx].normal.y;
                    sectionCuts.Value[levelTopCutIdx] =
                        new SPlane5(sectionCuts.Value[levelTopCutIdx].normal, neighbourHeightTop);
                }
                if (Math.Abs(neighbourHeightBottom - float.MaxValue) > Tolerance)
                {
                    neighbourHeightBottom = neighbourHeightBottom * -1 * sectionCuts.Value[levelBottomCutIdx].normal.y;
                    sectionCuts.Value[levelBottomCutIdx] =
                        new SPlane5(sectionCuts.Value[levelBottomCutIdx].normal, neighbourHeightBottom);
                }

                return sectionCuts;
            }

            /// <summary>
            /// Explicit section cuts take priority and are converted as given, for every host.
            /// Without them, the hosts in DoNotCreateAutoSections get no section box. Otherwise an
            /// automatic box is built in viewer space, optionally snapped to levels, logged, and
            /// then converted to world space.
            /// </summary>
            internal static WorldCuts MakeSectionBox(Switchback3dSettings settings, List<Marker.Plane> sectionCuts, List<EntityID> selection, Marker.CameraTransform camera, CancellationToken cancellationToken)
            {
                if (sectionCuts?.Count > 0)
                {
                    return Convert.SectionCuts(sectionCuts);
                }
                
                if(DoNotCreateAutoSections(ViewerMaster.Instance.LinkedCadId))
                    return null;

                var viewerCuts = Data.MakeSectionBoxImpl(settings, selection, camera);
                
                if (settings.UseNeighboringLevelsHeight)
                    viewerCuts = BoundByNeighboringLevels(viewerCuts);

                // The labels follow the plane order of CreateSectionBoxByMinMax. The indexes
                // assume six planes, which every automatic box has.
                Debug.Log($"Set section cuts in Viewer:"
                          + $"\n (-1 0 0) {viewerCuts?.Value[0].dist} \t (1 0 0) {viewerCuts?.Value[1].dist}"
                          + $"\n (0 -1 0) {viewerCuts?.Value[2].dist} \t (0 1 0) {viewerCuts?.Value[3].dist}" 
                          + $"\n (0 0 -1) {viewerCuts?.Value[4].dist} \t (0 0 1) {viewerCuts?.Value[5].dist}");

                return Convert.SectionCutsViewerToWorld(viewerCuts);
            }

            /// <summary>
            /// Chooses the box source in priority order: a selection within SelectionLimit, then
            /// the camera target, then the camera position. A selection larger than the limit falls
            /// through to the camera, and with no camera the result is null.
            /// </summary>
            private static ViewerCuts MakeSectionBoxImpl(Switchback3dSettings settings, List<EntityID> selection, Marker.CameraTransform camera)
            {
                if (selection != null && selection.Count > 0 && selection.Count <= settings.SelectionLimit)
                {
                    return CreateSectionBoxAroundSelection(settings, selection);
                }
                else if(camera?.IsExistTarget == true)
                {
                    return CreateSectionBoxAroundPosition(settings, camera.Target);
                }
                else if (camera != null)
                {
                    return CreateSectionBoxAroundPosition(settings, camera.Position);
                }

                return null;
            }

            private static bool IsNullOrEmpty<T>(List<T> list)
            {
                return list == null || list.Count == 0;
            }

            /// <summary>
            /// Unlike MakeSectionBox, a selected clash always gets a box around its centre, which
            /// is intersected with the given cuts when there are exactly six. Without a selected
            /// clash, only a six-plane set is converted, and any other count gives null. When no
            /// cuts are given and the host is one that skips automatic sections, nothing is built
            /// even for a selected clash.
            /// </summary>
            internal static WorldCuts MakeSectionBoxForClash(Switchback3dSettings settings, List<Marker.Plane> sectionCuts, ClashPair? selectedClash)
            {
                if (IsNullOrEmpty(sectionCuts) && DoNotCreateAutoSections(ViewerMaster.Instance.LinkedCadId))
                    return null;

                if (selectedClash != null)
                {
                    var item = selectedClash.GetValueOrDefault();

                    // The clash centre is read from the marker's rclash or clash item list at the
                    // pair's index, depending on isEvvirelClash. Only the rclash result needs
                    // converting to vim.Vector3.
                    vim.Vector3 clashCenter = item.id1.isEvvirelClash ?
                        item.id1.marker.rclash.Items[item.index].GetCenter(LoadedProject.Instance).ToVector3() :
                        item.id1.marker.clash.Items[item.index].GetCenter(LoadedProject.Instance);

                    ViewerCuts viewerCuts = CreateSectionBoxAroundPosition(settings, clashCenter);

                    // If the intersection throws for any reason, the exception is logged and the
                    // plain box around the clash centre is kept.
                    try
                    {
                        if (!IsNullOrEmpty(sectionCuts) && sectionCuts.Count == 6)
                        {
                            //Try to intersect inner and outer clash
                            viewerCuts = IntersectionByCuts(viewerCuts, sectionCuts);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write($"Exception occured during the intersection calculating between inner and outer clashes. Using the default. Exception: {e}");
                    }
                    
                    return Convert.SectionCutsViewerToWorld(viewerCuts);
                }

                if (!IsNullOrEmpty(sectionCuts) && sectionCuts.Count == 6)
                {
                    return Convert.SectionCutsViewerToWorld(
                        new ViewerCuts(sectionCuts.Select(p => p.ToSPlane5()).ToList()));
                }

                return null;
            }

            /// <summary>
            /// Always emits six planes in a fixed order: -x, +x, -y, +y, -z, +z. Each
            /// negative-normal plane carries the max coordinate plus margin, and each
            /// positive-normal plane carries the negated min plus margin. Example: min (0,0,0), max
            /// (4,2,6) and margin 1 give dists 5, 1, 3, 1, 7, 1. Other methods index into this
            /// order.
            /// </summary>
            private static ViewerCuts CreateSectionBoxByMinMax(Vector3 aabbMin, Vector3 aabbMax, float margin = 0)
            {
                return new ViewerCuts(new List<SPlane5>
                {
                    new SPlane5(new vim.Vector3() {x = -1, y = 0, z = 0}, (aabbMax.x + margin)),
                    new SPlane5(new vim.Vector3() {x = 1, y = 0, z = 0}, (-aabbMin.x + margin)),

                    new SPlane5(new vim.Vector3() {x = 0, y = -1, z = 0}, (aabbMax.y + margin)),
                    new SPlane5(new vim.Vector3() {x = 0, y = 1, z = 0}, (-aabbMin.y + margin)),

                    new SPlane5(new vim.Vector3() {x = 0, y = 0, z = -1}, (aabbMax.z + margin)),
                    new SPlane5(new vim.Vector3() {x = 0, y = 0, z = 1}, (-aabbMin.z + margin)),
                });
            }

            //Get min and max coordinates of intersecting cuts
            private static void GetMinMaxBySectionBox(List<UnityEngine.Plane> box, out Vector3 sectionMin, out Vector3 sectionMax)
            {
                // Planes 0, 2 and 4 (negative normals) meet at one corner, and planes 1, 3 and 5
                // meet at the opposite one. Which of the two corners is smaller is not assumed, so
                // the swaps below sort each axis.
                CameraHelper.GetPlanesIntersection(box[0], box[2], box[4], out sectionMax);
                CameraHelper.GetPlanesIntersection(box[1], box[3], box[5], out sectionMin);

                //If inside-out cube is exist then perform swaps
                if (sectionMin.x > sectionMax.x)
                    (sectionMin.x, sectionMax.x) = (sectionMax.x, sectionMin.x);

                if (sectionMin.y > sectionMax.y)
                    (sectionMin.y, sectionMax.y) = (sectionMax.y, sectionMin.y);

                if (sectionMin.z > sectionMax.z)
                    (sectionMin.z, sectionMax.z) = (sectionMax.z, sectionMin.z);
            }

            /// <summary>
            /// Finds the unit transform of the scene that matches the linked CAD model. When the
            /// root has a single child, that child is used directly. Otherwise each top-level
            /// entity is searched depth-first for a source file whose name, ignoring case and
            /// extension, matches the linked CAD's active model, and the first match in order is
            /// used. The result is null when SceneProps is missing or nothing matches.
            /// </summary>
            internal static async Task<UnitTransform?> FindUnitTransform()
            {
                if (SceneProps.Instance == null)
                    return null;

                var heads = SceneProps.Instance.GetChildren(EntityID.Empty).ToList();

                EntityID? subHead;

                if (heads.Count == 1)
                {
                    subHead = heads.First();
                    UnityEngine.Debug.Log("Use transform of single scene in project");
                }
                else
                {
                    string linkedFileName = Path.GetFileNameWithoutExtension(ViewerMaster.Instance.LinkedCadActiveModel.ToLowerInvariant());

                    // Recursive search over one subtree. An entity that is not a head returns
                    // false before its children are visited, so the search only descends through
                    // heads.
                    async Task<bool> SearchFileName(EntityID head)
                    {
                        if (!SceneProps.Instance.IsHead(head))
                            return false;
                        SceneBuilder.TreeModelResultQuickAttribValues result = await SceneProps.Instance.GetQuickAttribValuesAsync(
                            new() { head },
                            new List<AttribBase>() { EntityAttributes.EvvirelSourceFileAttrib, EntityAttributes.NwSourceFileNameAttrib });
                        string sourceFile = string.Empty;
                        if (result is null)
                            return false;
                        // The first item with any properties decides the file name, using its
                        // first property, whichever of the two requested attributes that is.
                        foreach (var item in result.Items)
                        {
                            if (item.Props.Count > 0)
                            {
                                sourceFile = item.Props[0].Value.String;
                                break;
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(sourceFile))
                        {
                            // Both sides are lowercased and stripped of extension, so "Site.IFC"
                            // and "site.ifc" both compare as "site".
                            if (Path.GetFileNameWithoutExtension(sourceFile.ToLowerInvariant()) == linkedFileName)
                            {
                                UnityEngine.Debug.Log("Switchback: Found unit transform for " + sourceFile);
                                return true;
                            }
                        }
                        foreach (EntityID child in SceneProps.Instance.GetChildren(head))
                        {
                            if (await SearchFileName(child))
                                return true;
                        }
                        return false;
                    }

                    subHead = null;
                    foreach (EntityID head in heads)
                    {
                        if (await SearchFileName(head))
                        {
                            subHead = head;
                            break;
                        }
                    }
                }

                if (subHead != null)
                    return SceneProps.Instance.GetUnitTransform((EntityID)subHead);

                return null;
            }
            
            /// <summary>
            /// Reduces both six-plane boxes to min/max corners, intersects the two AABBs, and
            /// rebuilds a box with zero margin. The result stays in viewer space and is converted
            /// to world space by the caller.
            /// </summary>
            internal static ViewerCuts IntersectionByCuts(ViewerCuts clashItemBox, List<Marker.Plane> clashGroupBox)
            {
                GetMinMaxBySectionBox(clashGroupBox.Select(x => MarkersHelperShared.toUnityPlane(x))
                    .ToList(), out var groupMin, out var groupMax);
                
                GetMinMaxBySectionBox(clashItemBox.Value.Select(x => MarkersHelperShared.toUnityPlane(x))
                    .ToList(), out var itemMin, out var itemMax);

                CameraHelper.IntersectAabb(itemMin, itemMax, groupMin, groupMax, out var intersectMin, out var intersectMax);

                return CreateSectionBoxByMinMax(intersectMin, intersectMax);
            }
        }


        /// <summary>
        /// The two listed host ids never get automatically generated section boxes; every other
        /// host does.
        /// </summary>
        internal static bool DoNotCreateAutoSections(HostApp.Id cadId)
        {
            switch (cadId)
            {
                case HostApp.Id.NAVISWORKS:
                case HostApp.Id.RIVETPRO:
                {
                    return true;
                }
                default:
                {
                    return false;
                }
            }
        }
        
        /// <summary>
        /// Shared threshold for the horizontal-plane test and the level-sentinel checks in
        /// BoundByNeighboringLevels.
        /// </summary>
        private const float Tolerance = 0.00001f;

        /// <summary>
        /// Ok means a request was handed to the CAD link, not that the host succeeded. Aborted
        /// means nothing was sent because no CAD was linked or there was nothing to send.
        /// </summary>
        public enum SwitchbackResult
        {
            Ok = 0,
            Fail = 1,
            Cancelled = 2,
            Aborted = 3
        }

        /// <summary>
        /// A user cancellation, as classified by RevisionControl, maps to Cancelled, and every
        /// other exception maps to Fail.
        /// </summary>
        public static SwitchbackResult SwitchbackResultFrom(Exception e)
        {
            var status = RevisionControl.ProcessAsyncExceptionInfo(e);
            if(status.IsUserCancel)
                return SwitchbackResult.Cancelled;
            return SwitchbackResult.Fail;
        }

        /// <summary>
        /// Switchback for an explicit selection. Selected comes from objectsToSelect, and Isolated
        /// and VisualOperation come from the last isolate operation. Each call gets a fresh request
        /// Guid. Cancellation is seen only where EntityId checks it, and there is no check right
        /// before sending.
        /// </summary>
        public static async Task<SwitchbackResult> From3dRaw(List<EntityID> objectsToSelect, 
            List<SceneBuilder.VisualOperation> visualOperations, 
            Marker.CameraTransform camera, 
            List<Marker.Plane> sectionCuts, 
            Switchback3dSettings settings,
            Action<vim.Switchback.Result> onResult,
            CancellationToken cancellationToken,
            bool focusCADWindow)
        {
            // A null ViewerMaster makes the negated condition null, and ?? true then aborts as if
            // no CAD were linked.
            if (!ViewerMaster.Instance?.HasLinkedCad() ?? true)
                return SwitchbackResult.Aborted;

            
            // The link must exist before the camera and cut conversions below read its transform.
            if (ViewerMaster.Instance.LinkedCadSwitchbackLink == null)
                await ViewerMaster.Instance.UpdateSwitchbackLinkAsync(cancellationToken);

            SceneBuilder.VisualOperation lastIsolateOperation = Data.GetLastIsolateOperation(visualOperations);
            List<EntityID> isolatedEntities = lastIsolateOperation == null ? null : await Data.GetEntitiesFromVisualOperation(lastIsolateOperation, cancellationToken);

            WorldCuts worldCuts = Data.MakeSectionBox(settings, sectionCuts, objectsToSelect, camera, cancellationToken);
            var commonArgs = new vim.Switchback.CommonArgs()
            {
                Camera = Convert.Camera(camera),
                SectionCuts = worldCuts?.Value,
                IsBcf = false,
                Version = vim.Switchback.MarkerVersion.MARKER_3D,
                FocusMainWindow = focusCADWindow
            };

            //Fallback transform
            if (ViewerMaster.Instance.IsInvalidSwitchbackLinkTransform)
            {
                // Used only when the link's own transform is invalid. If no matching scene is
                // found, the positions already computed are sent unchanged.
                UnitTransform? unitTransform = await Data.FindUnitTransform();
                if (unitTransform != null)
                {
                    commonArgs.ConvertPositioning(unitTransform.Value);
                }
            }

            Log.Write($"SB7/7: Camera position after fallback transform {commonArgs.Camera?.Position}");

            var request = new vim.Switchback.From3d_Request
            {
                Guid = Guid.NewGuid().ToString(),
                Selected = await Convert.EntityId(objectsToSelect, settings, cancellationToken),
                Isolated = await Convert.EntityId(isolatedEntities, settings, cancellationToken),
                VisualOperation = Convert.VisualOperationType(lastIsolateOperation?.Op),
                CommonArgs = commonArgs
            };

            // The request is dispatched without waiting. A missing response or result is reported
            // to onResult as Error.
            ViewerMaster.Instance.RequestCad<vim.Switchback.From3d_Request, vim.Switchback.PlainResponse>("RpcRequest_Switchback_From3d", request, vim.Switchback.From3d_Request.SerializeToBytes, vim.Switchback.PlainResponse.Deserialize, (vim.Switchback.PlainResponse response) =>
            {
                onResult?.Invoke(response?.Result ?? vim.Switchback.Result.Error);
            },
            true);
            return SwitchbackResult.Ok;
        }

        /// <summary>
        /// Switchback for an issue marker. It aborts without sending when the marker has no visual
        /// operations and neither cuts nor a camera were given. The request reuses the marker's
        /// GUID, and IsBcf is set when the marker carries a BcfGuid internal property. A marker
        /// Version above 0 is sent as 3D, and anything else as 2D. Cancellation is checked last,
        /// just before sending.
        /// </summary>
        public static async Task<SwitchbackResult> From3dIssue(Marker marker, 
            Marker.CameraTransform camera,
            List<Marker.Plane> sectionCuts, 
            Switchback3dSettings settings,
            Action<vim.Switchback.Result> onResult,
            CancellationToken cancellationToken,
            bool focusCADWindow)
        {
            if (!ViewerMaster.Instance?.HasLinkedCad() ?? true)
                return SwitchbackResult.Aborted;

            // Null from Data becomes an empty list so the count check and lookups below need no
            // null handling.
            var visualOperations = await Data.GetAllVisualOperationsFromMarkerAsync(marker, cancellationToken) ?? new List<SceneBuilder.VisualOperation>();
            
            if (visualOperations.Count == 0 && (sectionCuts == null || sectionCuts.Count == 0) && camera == null)
            {
                Log.Write("Nothing to switchback, abort without sending request");
                return SwitchbackResult.Aborted;
            }

            if (ViewerMaster.Instance.LinkedCadSwitchbackLink == null)
                await ViewerMaster.Instance.UpdateSwitchbackLinkAsync(cancellationToken);

            // Entities of the last VISUAL_NOOP operation are sent as the selection.
            SceneBuilder.VisualOperation lastColouredOperation = Data.GetLastOperation(visualOperations, SceneBuilder.VisualOperationEnum.VISUAL_NOOP);

            List<EntityID> selectedEntities = lastColouredOperation == null ? null : await Data.GetEntitiesFromVisualOperation(lastColouredOperation, cancellationToken);

            SceneBuilder.VisualOperation lastIsolateOperation = Data.GetLastIsolateOperation(visualOperations);

            List<EntityID> isolatedEntities = lastIsolateOperation == null ? null : await Data.GetEntitiesFromVisualOperation(lastIsolateOperation, cancellationToken);

            // The issue's selection shapes the automatic box only when
            // IncludeAllSelectedObjectsForIssues is set; otherwise the box comes from the camera.
            WorldCuts worldCuts = Data.MakeSectionBox(settings, sectionCuts, settings.IncludeAllSelectedObjectsForIssues ? selectedEntities : null, camera, cancellationToken);
            vim.Switchback.CameraSwitchback worldCamera = Convert.Camera(camera);

            var commonArgs = new vim.Switchback.CommonArgs()
            {
                Camera = worldCamera,
                SectionCuts = worldCuts?.Value,
                IsBcf = marker.InternalPropertyTryGet("BcfGuid", out string _),
                Version = marker.Version > 0 ? vim.Switchback.MarkerVersion.MARKER_3D : vim.Switchback.MarkerVersion.MARKER_2D,
                FocusMainWindow = focusCADWindow
            };

            //Fallback transform
            if (ViewerMaster.Instance.IsInvalidSwitchbackLinkTransform)
            {
                UnitTransform? unitTransform = await Data.FindUnitTransform();
                if(unitTransform != null)
                    commonArgs.ConvertPositioning(unitTransform.Value);
            }

            var request = new vim.Switchback.From3d_Request
            {
                Guid = marker.GUID.ToString(),
                Selected = await Convert.EntityId(selectedEntities, settings, cancellationToken),
                Isolated = await Convert.EntityId(isolatedEntities, settings, cancellationToken),
                VisualOperation = Convert.VisualOperationType(lastIsolateOperation?.Op),

                CommonArgs = commonArgs
            };

            if (cancellationToken.IsCancellationRequested)
                return SwitchbackResult.Cancelled;

            ViewerMaster.Instance?.RequestCad<vim.Switchback.From3d_Request, vim.Switchback.PlainResponse>("RpcRequest_Switchback_FromIssue", request, vim.Switchback.From3d_Request.SerializeToBytes, vim.Switchback.PlainResponse.Deserialize, response =>
            {
                onResult?.Invoke(response?.Result ?? vim.Switchback.Result.Error);
            },
            true);

            return SwitchbackResult.Ok;
        }
        
        /// <summary>
        /// Switchback for a clash marker. Selected holds the entities of the chosen clash, and
        /// VisualOperation comes from the clash visual setting; this request type carries no
        /// isolated list. Cancellation is checked after collecting items, after building the
        /// camera, and before sending.
        /// </summary>
        public static async Task<SwitchbackResult> From3dClash(Marker clashData, ClashPair? selectedClash, ClashSettings.Visual clashVisual, Marker.CameraTransform camera, List<Marker.Plane> sectionCuts, Switchback3dSettings settings,
            Action<vim.Switchback.Result> onResult,
            CancellationToken cancellationToken,
            bool focusCADWindow)
        {
            if (!ViewerMaster.Instance?.HasLinkedCad() ?? true)
                return SwitchbackResult.Aborted;
            
            if (ViewerMaster.Instance.LinkedCadSwitchbackLink == null)
                await ViewerMaster.Instance.UpdateSwitchbackLinkAsync(cancellationToken);

            var selectedClashCadItems = await HelperV5.GetEntitiesFromClash(clashData, selectedClash, cancellationToken); //intersected clash items

            Log.Write($"SB: Collected {selectedClashCadItems?.Count} clash items");

            if (cancellationToken.IsCancellationRequested)
                return SwitchbackResult.Cancelled;

            // The clash box ignores the camera and the item list, and depends only on the given
            // cuts and the selected clash centre.
            WorldCuts worldCuts = Data.MakeSectionBoxForClash(settings, sectionCuts, selectedClash);
            
            // A null camera is passed as null without the logging done in Convert.Camera.
            vim.Switchback.CameraSwitchback worldCamera = camera != null? Convert.Camera(camera) : null;
            if (cancellationToken.IsCancellationRequested)
                return SwitchbackResult.Cancelled;

            var commonArgs = new vim.Switchback.CommonArgs()
            {
                Camera = worldCamera,
                SectionCuts = worldCuts?.Value,
                IsBcf = clashData.InternalPropertyTryGet("BcfGuid", out string _),
                Version = clashData.Version > 0 ? vim.Switchback.MarkerVersion.MARKER_3D : vim.Switchback.MarkerVersion.MARKER_2D,
                FocusMainWindow = focusCADWindow
            };
            //Transform in SwitchbackLink can be not exist, use platform unit transform instead
            if (ViewerMaster.Instance.IsInvalidSwitchbackLinkTransform)
            {
                UnitTransform? unitTransform = await Data.FindUnitTransform();
                if (unitTransform != null)
                    commonArgs.ConvertPositioning(unitTransform.Value);
            }

            var request = new vim.Switchback.FromClash_Request
            {
                Guid = clashData.GUID.ToString(),
                Selected = await Convert.EntityId(selectedClashCadItems, settings, cancellationToken),
                VisualOperation = Convert.ClashVisualOperation(clashVisual),

                CommonArgs = commonArgs
            };

            if (cancellationToken.IsCancellationRequested)
                return SwitchbackResult.Cancelled;

            ViewerMaster.Instance.RequestCad<vim.Switchback.FromClash_Request, vim.Switchback.PlainResponse>("RpcRequest_Switchback_FromClash", request, vim.Switchback.FromClash_Request.SerializeToBytes, vim.Switchback.PlainResponse.Deserialize, response =>
            {
                onResult?.Invoke(response?.Result ?? vim.Switchback.Result.Error);
            },
            true);

            return SwitchbackResult.Ok;
        }

        /// <summary>
        /// Sends 2D sheet data synchronously and returns an already completed task. The source file
        /// path stays null when the sheet or its SOURCE_FILE description is missing.
        /// </summary>
        public static Task<SwitchbackResult> From2d(Marker marker,
            Action<vim.Switchback.Result> onResult,
            CancellationToken cancellationToken,
            bool focusCADWindow)
        {
            var sheet = LoadedProject.Instance?.GetSheet(marker.sheet.Guid);
            string sheet_file_path = null;
            sheet?.GetDescriptions()?.TryGetValue("SOURCE_FILE", out sheet_file_path);

            MarkerAPI.BindTransform bt = new MarkerAPI.BindTransform();
            // The success flag is passed on with the transform, so the sheet is built knowing
            // whether the bind transform was read.
            var success = Marker.api.GetBindTransform(marker?.bind3d, out bt);

            var request = new vim.Switchback.From2d_Request
            {
                Sheet = marker?.sheet?.create(success, bt),
                sheet_file_path = sheet_file_path,
                FocusMainWindow = focusCADWindow
            };

            ViewerMaster.Instance.RequestCad<vim.Switchback.From2d_Request, vim.Switchback.PlainResponse>("RpcRequest_Switchback_From2d", request, vim.Switchback.From2d_Request.SerializeToBytes, vim.Switchback.PlainResponse.Deserialize, (vim.Switchback.PlainResponse response) =>
            {
                onResult?.Invoke(response?.Result ?? vim.Switchback.Result.Error);
            },
            true);

            return Task.FromResult(SwitchbackResult.Ok);
        }
    }
}
