/*
 * Checks where a model being exported lands relative to the scenes already in a project, reports
 * the outcome of an export, and chooses link positioning. checkFarScene recomputes the exported
 * scene's centre in viewer coordinates. It then walks every other cad's node tree in the viewer
 * branch, and asks the user to confirm when all scenes lie beyond the distance limit, reporting
 * back through a callback. End releases the handler's resources, asks an import-plugin host to
 * exit, sends the reply, and exits the app unless an error is on screen. ExportLink keeps
 * per-export state, checks edit rights and picks a positioning mode from a switchback record.
 */
using amazon.lib;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;
using DorviLin;
using BribeRo.Tabs;
using SQLite;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using ralveto;
using ralveto.db;
using vim;
using vim.AppOp;
using vim.Rpc;
using vim.ViewerRpc;
using static ralveto.Utils;
using static DorviLin.Converters;
using Utils = ralveto.Utils;

namespace BribeRo
{
    public partial class AppShareGUIMaster : DorviLin.AppMasterClient, IDirectImportSupporter, IAsyncImportSupporter
    {
        #region ExportBase
        internal abstract partial class ExportBase
        {
            /// <summary>
            /// Created once per handler instance and readonly, so derived exporters share a single
            /// token source for the whole export.
            /// </summary>
            protected readonly CancellationTokenSource cancelSource = new CancellationTokenSource();

            /// <summary>
            /// appCad is the host connection that End later queries and asks to exit, so it must be
            /// the same client the export runs on.
            /// </summary>
            protected ExportBase(AppShareGUIMaster THIS, DorviLin.AppCadMirrorClient appCad)
            {
                this.THIS = THIS;
                this.appCad = appCad;
            }

            /// <summary>
            /// checkFarScene only ever reports Continue, Back or Cancel; the other values are not
            /// produced by the code here.
            /// </summary>
            internal enum CheckRes { Back, Continue, Cancel, None, ConfirmSave }

            /// <summary>
            /// The answer callback receives saveParams unchanged on every path. It is called
            /// directly on the early exits (no scene info, no scenes counted, a near scene found)
            /// and otherwise from the dialog callback, so callers must continue their flow inside
            /// answer rather than after this call.
            /// </summary>
            protected static void checkFarScene(ExportParams exportParams, Project project, Project.Cad cadScene, bool saveParams, ExportBase handler, Action<CheckRes, bool> answer)
            {
                using var __method_scope = new LogStopwatch();

                // skip this check in case or source file was not saved before export from host app
                if (exportParams.file_descrip?.sceneInfo == null)
                {
                    SLog.Write("no exportParams.file_descrip.sceneInfo");
                    answer.Invoke(CheckRes.Continue, saveParams);
                    return;
                }

                Vector3d exportedCenterViewerCS = new Vector3d();
                Vector3d? cameraPointCadCS = null; // CadCS
                // The same cad coordinate transform is used twice: to place the exported centre in
                // viewer space, and later to turn the viewer-space difference back into an offset
                // shown to the user.
                var cadCoordinateSystem = CoordinateSystem.BuildTransform(cadScene.link?.coordinate_system);

                // calculate combined matrix from exportParams also update new matrix to the current cad 
                using (LogStopwatch.New("update current cad data from exportParams"))
                {
                    // The cad's matrices are updated from the export params before CombinedMatrix
                    // is read, so the centre reflects the transform being exported rather than the
                    // stored one; this also changes cadScene itself.
                    var td = Project.Cad.TransformData.FromExportParams(exportParams);
                    cameraPointCadCS = td.OriginVector;
                    var ut = UnitTransform.DefaultValue;
                    td.FillUnitTransform(ref ut);

                    cadScene.UpdateCadMatrix(ut);
                    cadScene.UpdateUserMatrix(ut);

                    var sceneCadMatrix = cadScene.CombinedMatrix;

                    // aggregated info about loaded primary scene
                    Vector3 centerCadCS = exportParams.file_descrip.sceneInfo.centerCadCS;
                    // The scene info centre is in cad units; multiplying by UnitScale gives the
                    // translation for the scene root node.
                    var sceneRootNodeTrans = Utils.BuildNodeTransform(Transform_d.CreateIdentity(), new Vector3d(centerCadCS.x, centerCadCS.y, centerCadCS.z) * cadScene.UnitScale);
                    var exportedSceneCombinedMatrix = new Transform_d(
                        Transform_d.makeMatrix(cadCoordinateSystem, sceneCadMatrix, sceneRootNodeTrans),
                        true, false);
                    // Orig of the combined transform is where the exported scene centre sits in
                    // viewer coordinates.
                    exportedCenterViewerCS = exportedSceneCombinedMatrix.Orig;
                }
                SLog.Write($"current scene center: {exportedCenterViewerCS} (viewer CS)");

                var currentViewerBranchRev = project.GetRevision(ProjectBranchType.Viewer, project.currentProjectRev.number);
                int numScenes = 0;
                // remeber nearest scene, in case if all scene are too far use its center
                const double MAX_SCENE_RAD_ft = 100 * 1000;
                // These locals are written by the traversal lambda below: farFromAll turns false
                // on the first near scene, while minFarDist and nearestSceneCenter track the
                // closest of the far ones.
                bool farFromAll = true;
                double minFarDist = double.MaxValue;
                Vector3d nearestSceneCenter = new Vector3d();
                // get all scene information from db
                var cadPartsCache = new Dictionary<string, Project.CadPart>();

                // load all project parts to cache because here will be a lot of hits to `Prj5_GetCad`, otherwise it will work from minutes
                foreach (var part in project.Prj5_GetCadParts())
                {
                    // Parts sharing an external uuid keep the first record seen, since a second
                    // Add would throw.
                    if (!cadPartsCache.ContainsKey(part.part_external_uuid))
                    {
                        cadPartsCache.Add(part.part_external_uuid, part);
                    }
                }

                // The walk runs inside a transaction callback that always returns Ok; results
                // travel out only through the captured locals.
                project.try_transaction_rollback(dbc =>
                {
                    Project.Cad.TransformData cadMtrxData = new();
                    foreach (var cad in project.Prj5_GetCadsExcludeHierarchyEnumerator(dbc, currentViewerBranchRev))
                    {
                        // skip the model being exported
                        if (cad.id == cadScene.id)
                            continue;
                        using var __cad_scope = LogStopwatch.New($"cad: '{cad.GetModelName()}'");
                        {
                            // The hierarchy must be loaded before link.traverseNodes, otherwise
                            // there are no nodes to visit.
                            cad.LoadSceneHierarchyImportOnly();
                            Transform_d cadModelMatrix;
                            {
                                var coord_sys = cad.link.coordinate_system;
                                cadModelMatrix = CoordinateSystem.BuildTransform(coord_sys);
                            }

                            cad.TryGetTransformData(out cadMtrxData);
                            var cadMatrix = cad.CombinedMatrix;
                            cad.link.traverseNodes((node) =>
                            {
                                // Returning true keeps the traversal going, so nodes without a
                                // uuid, without a cached part or without a scene definition are
                                // skipped, not treated as failures.
                                if (node.ExternalUuid == null)
                                    return true;
                                cadPartsCache.TryGetValue(node.ExternalUuid, out var cadPart);

                                if (cadPart?.scene_definition == null)
                                    return true;
                                try
                                {
                                    // Only the first scene definition path is opened; any
                                    // exception while reading it is logged by the catch below and
                                    // the node is skipped.
                                    var scene = FolderStorage3.Open(cadPart.scene_definition.FullLocalPathByIndex(0)).scene3Def;

                                    var sceneBox = scene.scene_box;
                                    Vector3d sceneBoxOrig = new Vector3d(), sceneBoxSize = new Vector3d();
                                    // A scene_box with fewer than 3 values is ignored and not
                                    // counted. Three values give an origin with zero size, and six
                                    // values give origin plus size.
                                    if (sceneBox.Count >= 3)
                                    {
                                        sceneBoxOrig = new Vector3d(sceneBox[0],
                                                                        sceneBox[1],
                                                                        sceneBox[2]);
                                        if (sceneBox.Count == 6)
                                        {
                                            sceneBoxSize = new Vector3d(sceneBox[3],
                                                                             sceneBox[4],
                                                                             sceneBox[5]);
                                        }

                                        ++numScenes;
                                        // build transform from root to current node
                                        var nodeMatrix = Transform_d.CreateIdentity();
                                        var nodeAbsMatrix = nodeMatrix;
                                        if (node.transform != null)
                                        {
                                            var nodeRelMatrix = node.transform;
                                            // Only the node's own relative transform is applied to
                                            // an identity matrix to get nodeAbsMatrix.
                                            nodeAbsMatrix = Transform_d.RelToAbs(nodeMatrix, nodeRelMatrix);
                                        }
                                        var sceneNodeTransform = Utils.BuildNodeTransform(nodeAbsMatrix, sceneBoxOrig);
                                        // combined scene matrix
                                        var cmpMatrix = new Transform_d(Transform_d.makeMatrix(cadModelMatrix, cadMatrix, sceneNodeTransform), true, false);
                                        // apply transfrom to scene bounding box directly because VIM scene has no one
                                        sceneBoxSize = cmpMatrix.TransformVector(sceneBoxSize);
                                        var center = cmpMatrix.Orig;
                                        SLog.Write($"scene: '{node.DisplayName}', center:{center} (viewer CS)");
                                        // Distance is measured from the exported centre to the
                                        // scene centre, less the box size. For example, a centre
                                        // 250,000 away with size length 50,000 gives 200,000,
                                        // which is beyond the 100,000 limit and becomes the
                                        // nearest candidate if smaller than any before. A centre
                                        // 150,000 away with size 60,000 gives 90,000, which counts
                                        // as near.
                                        double dist = (center - exportedCenterViewerCS).Lengh() - sceneBoxSize.Lengh();
                                        if (dist > MAX_SCENE_RAD_ft)
                                        {
                                            if (minFarDist > dist)
                                            {
                                                minFarDist = dist;
                                                nearestSceneCenter = center;
                                            }
                                        }
                                        else
                                        {
                                            SLog.Write("near scene found");
                                            farFromAll = false;
                                            // Returning false ends this cad's traversal; the check
                                            // below then breaks out of the cad loop too.
                                            return false; // <- stop if near scene found
                                        }
                                    }
                                }
                                catch (Exception e) { SLog.Write($"error at scenedef ({e.Message})"); }
                                return true;
                            }, 99999, 0);
                        }
                        if (!farFromAll)
                            break;
                    }
                    return ResultInfo.Ok;
                });

                // With no scenes counted there is nothing to compare against, so the export
                // continues without asking.
                if (numScenes == 0)
                {
                    SLog.Write("no existing scenes");
                    answer.Invoke(CheckRes.Continue, saveParams);
                    return;
                }
                if (!farFromAll)
                {
                    answer.Invoke(CheckRes.Continue, saveParams);
                    return;
                }

                // The difference from the exported centre to the nearest far scene is mapped into
                // cad coordinates, shifted by the export's origin vector, then converted from feet
                // to the display units.
                Vector3d diff = nearestSceneCenter - exportedCenterViewerCS;
                var offset = cadCoordinateSystem.TransformVector(diff);
                if (cameraPointCadCS != null)
                {
                    offset += cameraPointCadCS.Value;
                }

                offset = ImportOptionsTab.ConvertFromFeets(offset);
                string units = "";

                units = ImportOptionsTab.GetLinearUnitsCaption();
                // The distance is shown truncated to a whole number with the same unit caption as
                // the offset.
                double dist_ = ImportOptionsTab.ConvertFromFeets(minFarDist);
                string user_msg = string.Format(
                            PellaTia.Resources.SceneIsTooFar,
                            $"~{((long)dist_).Humanize()} {units}",
                            $"{offset} {units}",
                            Environment.NewLine);


                // return values
                handler.FarSceneOffset = null;
                // Cancel aborts, Back stores the suggested offset and returns to the options, and
                // any other choice proceeds with the export.
                App.THIS.markersWindow.show_retrycancel(user_msg, (MarkersWindow.OutOfMemoryRes res) =>
                {
                    switch (res)
                    {
                        case (MarkersWindow.OutOfMemoryRes.Cancel):
                            answer.Invoke(CheckRes.Cancel, saveParams);
                            break;
                        case (MarkersWindow.OutOfMemoryRes.Back):
                            handler.FarSceneOffset = offset;
                            answer.Invoke(CheckRes.Back, saveParams);
                            break;
                        default:
                            answer.Invoke(CheckRes.Continue, saveParams);
                            break;
                    }
                }, PellaTia.Resources.Proceed, true);


            }

            /// <summary>
            /// Both parameter objects are detached from exportArgs while it is serialized, so each
            /// is logged once on its own line instead of nested, and then reattached.
            /// </summary>
            internal static void logExportArgs(Project project, ExportArgs exportArgs, string cadFilePath)
            {
                var exportParams = exportArgs.export_params;
                var mergeParams = exportArgs.scene_merge_params;
                exportArgs.export_params = null;
                exportArgs.scene_merge_params = null;

                var pr = project.GetProjectReference();
                // The bucket name is appended only when it is non-empty.
                Log.Write("  project: title='{0}', folder='{1}' {2}", project.Title, pr.FolderName, !string.IsNullOrEmpty(pr.BucketName) ? ", bucketName: " + pr.BucketName : "");
                Log.Write($"  cadFilePath='{cadFilePath}'");
                Log.Write($"  exportArgs : {JsonSerializer.Serialize(exportArgs)}");
                Log.Write($"  exportParams: {(exportParams != null ? JsonSerializer.Serialize(exportParams) : "null")}");
                Log.Write($"  mergeParams: {(mergeParams != null ? JsonSerializer.Serialize(mergeParams) : "null")}");

                exportArgs.export_params = exportParams;
                exportArgs.scene_merge_params = mergeParams;
            }
            /// <summary>
            /// The reply carries viewer_peerid and errorCode. app_res decides whether the branch is
            /// kept, unless the global config forces keeping it on failure, and is also the app's
            /// exit code.
            /// </summary>
            internal void End(Action<byte[]> answer, int app_res, int viewer_peerid, ulong errorCode = 0)
            {
                bool keep_branch = app_res == (int)Result.Ok;
                if (Utils.GlobalConfig.IsKeepBranchOnFail())
                    keep_branch = true;

                freeResources(keep_branch);

                if (appCad.IsConnected)
                {
                    // Only host apps identified as import plugins are told to exit; other
                    // connected hosts stay running.
                    if (HostApp.IsImportPlugin(Converters.HostAppId(appCad.config.type)))
                        appCad.rpc.action("rpcActionExit", null, appCad, false);
                }

                if (answer != null)
                {
                    answer.Invoke(MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = viewer_peerid }, asUInt64 = new MsgArgUInt64 { val = errorCode } }));
                }

                if (App.THIS.markersWindow != null)
                {
                    // While the markers window shows an error, the method returns before OpAppExit
                    // so the error stays visible.
                    if (App.THIS.markersWindow.error_show)
                        return;
                    App.THIS.markersWindow.close(); // no need if App.OpAppExit was invoked
                }
                App.OpAppExit(app_res);
            }

            #region structs
            /// <summary>
            /// Pairs an extended login result with whether the user ended up logged in.
            /// </summary>
            internal struct ResultRestoreLogin
            {
                public App.ResultExt resExt;
                public bool logined;
            }
            /// <summary>
            /// Flags for which kinds of output the export may produce: 3D, 2D and views.
            /// </summary>
            protected struct exportAccessRights
            {
                public bool enable3d;
                public bool enable2d;
                public bool enableView;
            }
            #endregion
        }
        #endregion ExportBase

        #region ExportLink
        internal partial class ExportLink : ExportBase
        {
            #region fields and properties
            ralveto.ProjectReference projectReference = null;
            ralveto.db.ProjectLink dbProjectLinkRec = null;
            ralveto.ProgressAsyncInterface lockDBProgress = null;
            /// <summary>
            /// The export begins in the RestoreLogin state.
            /// </summary>
            State state = State.RestoreLogin;
            Project project = null;
            SwitchbackLinkLocal switchbackLinkLocal = null;
            vim.SwitchbackLinkLocalRecord switchbackLinkLocalRecord = null;
            List<Project.Cad> Cads;
            PositioningType positioningType;
            Tabs.LinkTab.Mode Mode;
            #endregion

            #region methods
            /// <summary>
            /// The keep-branch flag is ignored here. The lock progress is cancelled and cleared, so
            /// a repeated call does not cancel it again.
            /// </summary>
            public override void freeResources(bool a = false)
            {
                if (project != null)
                    project.Dispose();
                if (lockDBProgress != null)
                {
                    lockDBProgress.CancelRequest();
                    lockDBProgress = null;
                }
            }

            /// <summary>
            /// A cad passes when editing or 2D creation is allowed, and each missing right is
            /// logged. It fails only when both are disabled.
            /// </summary>
            static bool CheckRights(Project project, Project.Cad cad)
            {
                bool isEnableEdit = project.IsEnableEdit(cad);
                bool isEnableCreate2d = project.IsEnableCreate2d(cad);
                if (isEnableEdit || isEnableCreate2d)
                {
                    if (!isEnableEdit)
                        Log.Write($"Cad is valid but Edit disabled: {cad.path}");
                    if (!isEnableCreate2d)
                        Log.Write($"Cad is valid but Create 2d disabled: {cad.path}");
                    return true;
                }
                Log.Write($"Edit and Create 2d disabled in Cad: {cad.path}");
                return false;
            }
            /// <summary>
            /// Matches a cad by hashing its UUID to an int and comparing it with the record's
            /// cad_id. A match selects AlignWithExistingModel and the link file name, leaving
            /// positioningType untouched. With no match, the record's positioning is used and
            /// sceneFileName is left as passed in.
            /// </summary>
            static void GetModelPositioningFromSwitchbackLink(
                IEnumerable<Project.Cad> cads,
                vim.SwitchbackLinkLocalRecord switchbackLinkLocalRecord,
                ref Tabs.LinkTab.Mode mode,
                ref string sceneFileName,
                ref vim.PositioningType positioningType)
            {
                var cad = cads.FirstOrDefault(cad => (int)Hash.Int(cad.UUID) == switchbackLinkLocalRecord.LIIL.cad_id);
                if (cad != null)
                {
                    mode = LinkTab.Mode.AlignWithExistingModel;
                    sceneFileName = GetLinkFileName(switchbackLinkLocalRecord.LIIL, cad);
                }
                else
                {
                    mode = LinkTab.Mode.UseThisModelsCoordinates;
                    positioningType = (vim.PositioningType)switchbackLinkLocalRecord.Positioning;
                }
            }
            #endregion
        }
        #endregion ExportLink
    }
}
