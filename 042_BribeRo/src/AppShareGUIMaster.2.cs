using amazon.lib;
using DorviLin;
using static DorviLin.RPC;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using vim;
using vim.ViewerRpc;
using vimexp;
using Guid = System.Guid;
using Result = DorviLin.RPC.Result;

namespace BribeRo {
public partial class AppShareGUIMaster : AppMasterClient, vim.Rpc.IDirectImportSupporter, vim.ViewerRpc.IAsyncImportSupporter {

    public static bool IsEnabledPositioning(ralveto.Project project) {
        bool result = (
            project.IsEnable(vim.Marker.OP.Edit3d, true) &&
            project.IsEnable(vim.Marker.OP.AssignObjectProperties, true)
        );

        if (!result)
            Log.Write($"{nameof(IsEnabledPositioning)} == false: Edit3d == {project.IsEnable(vim.Marker.OP.Edit3d, true)}; AssignObjectProperties == {project.IsEnable(vim.Marker.OP.AssignObjectProperties, true)}");

        return result;
    }

    /// <summary>
    /// Returns the bytes to reserve for a CAD export. When the estimate asks for it, the project's
    /// stored size for this CAD is used as a floor. For example, an estimate of 300 MB against 450
    /// MB of scene folders returns 450 MB.
    /// </summary>
    static long GetDiskSpaceForCad(vim.ImportLocalLocation import_local, ralveto.Project project, int cadId) {
        var (diskSpaceSize, compareWithProjectSize) = EsimateNeededDiskSpaceForCad(import_local);

        // The flag is false when scene info or the point-cloud type already gives a trusted size.
        // A smaller project size must not raise the estimate then.
        if (compareWithProjectSize) {
            long projectCadSize = GetProjectCadSize(project, cadId);
            if (diskSpaceSize < projectCadSize) {
                diskSpaceSize = projectCadSize;
            }
        }

        return diskSpaceSize;
    }

    //returns needed disk space for cad export and whether it should be compared with project size
    static (long, bool) EsimateNeededDiskSpaceForCad(vim.ImportLocalLocation import_local) {
        // If there is nothing to export as a 3D model, the estimate is zero. It still asks for the
        // project comparison, so the caller falls back to the project size.
        if (import_local == null || !import_local.export_params.model3d)
            return (0, true);

        vim.HostApp.Id exportHostAppId = (vim.HostApp.Id)import_local.cad_host_app_id;
        string cadExt = Path.GetExtension(import_local.cad_file_path).ToLower();

        // Stays 0 when the CAD file is missing or unreadable. Failures are logged rather than
        // thrown, so the estimate never aborts the export.
        long defaultExportSize = 0;
        try {
            if (File.Exists(import_local.cad_file_path))
                defaultExportSize = new FileInfo(import_local.cad_file_path).Length;
        } catch (System.Exception ex) {
            Log.Write($"Failed to get fileSize for '{import_local.cad_file_path}', ({ex})");
        }

        bool compareWithProjectSize = true;
        var sceneInfo = import_local.export_params.file_descrip?.sceneInfo;
        // The scene's reported size on disk replaces the file size only when it is positive and at
        // least as large. Using it turns off the project comparison for the cases that pass
        // compareWithProjectSize through.
        if (sceneInfo != null && sceneInfo.sizeOnDiskInBytes > 0 && sceneInfo.sizeOnDiskInBytes >= defaultExportSize) {
            compareWithProjectSize = false;
            defaultExportSize = sceneInfo.sizeOnDiskInBytes;
        }

        var pointCloudType = ralveto.Utils.PointCloud.GetType(cadExt);
        switch (exportHostAppId) {
            case vim.HostApp.Id.VectorWorks:
            return (defaultExportSize, true);
            case vim.HostApp.Id.Solidworks:
            return (defaultExportSize, true);
            case vim.HostApp.Id.AutoCAD:
            // For AutoCAD, the point-cloud source decides the result. Only .pts and non-.rcs ReCap
            // sources keep the comparison decided by scene info. rdbx and real .rcs files use the
            // size as is.
            if (cadExt == ".rdbx") { // the core numbers no .rdbx source (GetType gives -1)
                return (defaultExportSize, false);
            } else if (cadExt == ".pts") {
                return (defaultExportSize, compareWithProjectSize);
            } else if (pointCloudType == (int)vimexp.MeshDesc.PointCloudSource.Recap) {
                if (cadExt == ".rcs")
                    return (defaultExportSize, false);
                else
                    return (defaultExportSize, compareWithProjectSize);
            } else {
                // Plain AutoCAD drawings are estimated at half the file size, with no project
                // comparison. For example, a 200 MB drawing gives 100 MB.
                return (defaultExportSize / 2, false);
            }
        }

        // Host apps not listed here use the file or scene size and are compared with the project.
        return (defaultExportSize, true);
    }

    /// <summary>
    /// Sums the sizes of the scene folders of every CAD part belonging to this document. Parts
    /// without a scene definition add nothing, and an empty part list gives 0.
    /// </summary>
    static long GetProjectCadSize(ralveto.Project project, int cadId) {
        var cadParts = project.Prj5_GetCadPartsByDocId(cadId, null);
        long cadSize = 0;
        var folderChecked = new vim.AppOp.Context("Model3dCadPart");

        foreach (var cadPart in cadParts) {
            if (cadPart.scene_definition != null) {
                var sceneFolderPath = Path.Combine(project.Prj4_FolderPath(), cadPart.scene_definition.folder);
                cadSize += ralveto.Utils.DirectorySize(folderChecked, sceneFolderPath, "", true, null, null);
            }
        }

        return cadSize;
    }

    /// <summary>
    /// Returns true when the export has no point cloud. Otherwise it returns whether the host app's
    /// plugin supports point clouds; a false result makes the export request fail.
    /// </summary>
    static bool checkPointCloudSupport(AppCadMirrorClient appCad, vim.ExportParams exportParams) {
        if (!exportParams.point_cloud)
            return true;        // no import is need

        vim.HostApp.Id hostAppId = Converters.HostAppId(appCad.config.type);
        if (vim.HostApp.IsPluginEnabledPointCloud(hostAppId))
            return true;

        SLog.Write($"==== Point cloud export for hostApp '{hostAppId}' disabled. Recap not installed?");
        return false;
    }

    /// <summary>
    /// Shows the retry/cancel dialog on the main thread. The caller receives true only when the
    /// user picks MOR_REDUCE_SETTINGS, and false for any other choice.
    /// </summary>
    public void rpcRequestRetryCancel(AppCommon from, byte[] data, Action<byte[]> answer) {
        string message;
        try {
            var protocol = MsgArg.Deserialize(data);
            message = protocol.asString;
            vim.MainThreadActions.Add(() => {
                string title = App.THIS.markersWindow?.progress_title.Content as string;
                // The progress title is read before the dialog replaces it. This lets the progress
                // view be restored in the same import or export mode afterwards.
                bool isImport = !string.IsNullOrEmpty(title) && title == PellaTia.Resources.ImportInProgress;
                App.THIS.markersWindow?.show_retrycancel(message,
                    (MarkersWindow.OutOfMemoryRes res_dlg) => {
                        bool result = false;
                        if ((int)res_dlg == (int)MarkersWindow.OutOfMemoryRes.Retry)
                            result = true;

                        App.THIS.markersWindow?.show_progress(null, isImport);

                        var answ = new MsgArg() { asBool = new MsgArgBool() { val = result } };
                        answer(MsgArg.SerializeToBytes(answ));
                    }
                );
            });
        }
        catch (Exception ex) {
            SLog.Write(ex.ToString());
            answer(null);
            App.OpAppExit((int)App.CloseAppResult.AfterException);
        }
    }

    public void rpcShowLowDiskSpace(AppCommon from, byte[] data, Action<byte[]> answer) {
        string message;
        try {
            var protocol = MsgArg.Deserialize(data);
            // The payload carries bytes, which are shown in MB. For example, 5368709120 becomes
            // 5120.
            long neededForExportMbytes = (long)protocol.asUInt64.val / (1024 * 1024);
            message = string.Format(PellaTia.Resources.InsufficientDiskSpace, neededForExportMbytes, protocol.asString);

            vim.MainThreadActions.Add(() => {
                string title = App.THIS.markersWindow?.progress_title.Content as string;
                bool isImport = !string.IsNullOrEmpty(title) && title == PellaTia.Resources.ImportInProgress;
                App.THIS.markersWindow?.show_disk_space(message,
                    (res_dlg) => {
                        bool result = false;
                        // The dialog result is inverted: the caller gets true when the dialog
                        // returns false.
                        if (!res_dlg)
                            result = true;

                        App.THIS.markersWindow?.show_progress(null, isImport);

                        var answ = new MsgArg() { asBool = new MsgArgBool() { val = result } };
                        answer(MsgArg.SerializeToBytes(answ));
                    }
                );
            });
        }
        catch (Exception ex) {
            SLog.Write(ex.ToString());
            answer(null);
            App.OpAppExit((int)App.CloseAppResult.AfterException);
        }
    }

#if SESSION_RPC_LAYER // written for the session/IoC export layer (ExportRequestObject, RevizoSession, IFullSupport*), which the tree does not hold
    /// <summary>
    /// Handles an export request from a design-tool plugin: it validates the input, checks disk
    /// space, runs the export, then copies the results into the export cache. Every path answers
    /// exactly once, with null on cancellation or error. The finally block always clears Rhino
    /// control and resets active.
    /// </summary>
    public async void rpcRequestExport(AppCommon from, byte[] data, Action<byte[]> answer) {
        var exportRequest = ExportRequestObject.Deserialize(data);
        vim.ExportRequestFactory.ExportParams ret = null;
        try {
            ralveto.Utils.ClearNetworkCache();
            ExportRequestObject.ExportRequestResponse exportResponseObject = null;
            ret = exportRequest.@params;
            bool active_trial = (App.CheckStatus() <= (int)App.Status.Trial);

            var appCad = this.appCad as AppCadMirrorClient;
            if (appCad == null)
                throw new Exception("Wrong input");
            if (ret.import_local == null)
                throw new Exception("Wrong input");
            if (ret.params3d == null)
                throw new Exception("Wrong input");

            if (!checkPointCloudSupport(appCad, ret.params3d))
                throw new Exception("Unsupported: checkPointCloudSupport");

            // Reads the field active before this request sets it to true below. Concurrent or
            // back-to-back exports therefore see the previous state.
            ret.params3d.add_scene_to_element_context_menu = active;

            vim.HostApp.Id hostAppId = Converters.HostAppId(appCad.config.type);

            var context = new vim.Rpc.ExportProvider.InputContextFromExportRequest(
                new DorviLin.Rpc.Provider(appShare),
                exportRequest,
                new AppAlgoMirrorClient(appAlgo.config.type, this, appShare.config.peer_id) {
                    PeerID = appAlgo.PeerID,
                    LogFilename = Env.AppAlgoLogName,
                    ModuleID = appAlgo.config.module_id
                },
                appCad
            );

            // Null when the request has no download-folder parameter. Later steps use null to mean
            // no up/download is needed.
            string need_upDownload_models = (string)ret.param_json.GetValue(vim.ParamJson.UpDownload.DownloadFolder.COMMON_PARAM_STR_TAG);
            vim.MainThreadActions.Add(() => active = true);

            var mirrorClient = new DorviLin.Rpc.ExternalRpcClientForAppsHolding(this); // CAD of AppMaster
            var requester = new DorviLin.Rpc.ExternalRequesterForAppsHolding(appAlgo, new byte[][] { });
            var import = new DorviLin.Rpc.ImportDesc(appCad.appCadImport, new byte[][] { vim.HostApp.MagicCode(hostAppId) });
            var provider = new DorviLin.Rpc.Provider(appShare);
            ret.UpdateExportOptionsFromServerConfig(ServiceClient.Singleton.config.export_options);

            string cad_file_path = ret.import_local != null ? ret.import_local.cad_file_path : string.Empty;
            string communication_folder = Env.CommunicationFolderPath(appCad.config.peer_id);
            string exportProject = Env.ExportProjectPath(communication_folder, cad_file_path, ret.project_id);
            string exportCommon = exportProject != string.Empty ? Env.ExportCommonPath(exportProject, ret.model3d_id) : string.Empty;
            string cad_folder_path = string.Empty;
            // All export paths depend on exportCommon. When the project path cannot be derived,
            // the CAD folder is neither created nor set, and the log directory keeps its default.
            if (exportCommon != string.Empty) {
                cad_folder_path = Env.CadFolderPath(exportCommon, ret.model3d_id);
                ret.SetLogDirectoryPath(Env.ExportLogDirectoryPath(exportCommon));
                Directory.CreateDirectory(Env.CadFolderPath(exportCommon, ret.model3d_id));
            }

            string exportCadFolderPath = Env.ExportConfigFolderPath(exportCommon);
            string model3d_export_dir = $"Model3DExport_{ret.model3d_id}";
            var project = ralveto.ModellingProject.Open5(exportProject) as ralveto.Project;

            //NEW VERSION: export into <UserFolder>/.EvvirelCache/ModelExport/ instead of ".viewer_cache/<appCad.peer_id>"
            //OLD VERSION: export into ".viewer_cache/<appCad.peer_id>" 
            //Use enum flag "EDisableFlags.new_exportcache_disabled"
            var exportCacheDir = VimNetUtils.GetExportCacheFolder();
            var newExportCadFolderPath = Path.Combine(exportCacheDir, "Cad");
            var newExportModel3DFolderPath = Path.Combine(exportCacheDir, "Model3d");
            // The new export cache is used unless its disable flag is set. The choice controls
            // both the disk estimate and where results are copied.
            var newExport = !ralveto.Utils.Options.isDisabled(ralveto.Utils.Options.EsimateDiskDisabledFlags, ralveto.Utils.Options.EDisableFlags.new_exportcache_disabled);

            //delete clash mesh folders in new disk cash model3d export folder, if they are exist in this folder
            var outDir = new DirectoryInfo(newExportModel3DFolderPath);
            if (outDir.Exists) {
                Directory.Delete(newExportModel3DFolderPath, true);
            }

            ulong neededDiskSpace = (ulong)0;
            // With the new cache, only the CAD estimate counts. The old path also applies the
            // project-size floor, but only if the project opened.
            if (newExport)
                neededDiskSpace = (ulong)EsimateNeededDiskSpaceForCad(ret.import_local).Item1;
            else {
                if (project != null) {
                    neededDiskSpace = (ulong)GetDiskSpaceForCad(ret.import_local, project, ret.cad_id);
                }
            }

            ExportRequestObject.PreExportRequestResponse preExportResponseObject = new ExportRequestObject.PreExportRequestResponse() {
                ok = true
            };

            string lowDiskSpaceMessage = string.Empty;
            // The disk check runs unless isDisabled reports true for esimate_disable. A needed
            // size of 0 (for example, no 3D model) skips it.
            bool esimateDiskSpace = !(ralveto.Utils.Options.isDisabled(ralveto.Utils.Options.EsimateDiskDisabledFlags, ralveto.Utils.Options.EDisableFlags.esimate_disable));

            if (esimateDiskSpace) {
                if (neededDiskSpace > 0) {
                    //export will be placated on the cache/userfolder disk, not on the project disk
                    var freeDriveChache = DiskUtils.GetDiskFreeSpace(VimNetUtils.GetCacheFolder());
                    bool lowDiskSpace = neededDiskSpace > freeDriveChache;
                    if (lowDiskSpace) {
                        // Bytes are converted to MB for the message and the log. For example,
                        // 1073741824 free bytes becomes 1024.
                        var freeDriveChacheMb = freeDriveChache / (1024 * 1024);
                        lowDiskSpaceMessage = PellaTia.Resources.InsufficientDiskSpace;
                        lowDiskSpaceMessage = string.Format(lowDiskSpaceMessage, freeDriveChacheMb, Path.GetPathRoot(VimNetUtils.GetCacheFolder()));
                        Log.Write($"Export 3DModel, low disk space: {freeDriveChacheMb} M.");
                        // Setting ok to false skips the export call below. The request then ends
                        // with a response whose ok is false.
                        preExportResponseObject.ok = false;
                        // import: neededDiskSpace == 0
                        preExportResponseObject.cad_need_disk_space = neededDiskSpace;
                    }
                }
            }

            if (preExportResponseObject.ok) {
                Func<vim.MirrorClientContext, vim.ExportParams, vim.ExportParams> OnCombineERQ = null;
                if (exportRequest.@params?.combine_with_erq_v1 == true)
                    OnCombineERQ = ERQSupport.CombineERQInExportParams;

                exportResponseObject = await ralveto.IoC.Container.Resolve<IFullSupportModelExport>().Export(context);
            }

            // If no response object was produced, a failure response is built that carries only
            // the CAD path.
            if (exportResponseObject == null) {
                exportResponseObject = new ExportRequestObject.ExportRequestResponse() {
                    ok = false,
                    cad_file_path = ret.import_local.cad_file_path
                };
            } else {
                if (exportResponseObject.ok) {
                    Log.Write("Export.RpcProvider: OK", amazon.lib.Log.priorities.critical);
                    string cad_in_project_path = Path.Combine(exportCommon, "cad.in.project");
                    // cad.in.project is written under a named mutex, so other processes do not
                    // read the reference point while it is half written.
                    using (var mutex = new EvvirelMutex(cad_in_project_path)) {
                        using (BaseStreamWriter writer = new BaseStreamWriter(cad_in_project_path)) {
                            writer.Write(exportResponseObject.reference_point);
                        }
                    }
                    Log.Write("Export.RpcProvider: write cad.in.project");
                    // for new export
                    if (newExport) {
                        exportResponseObject.folder_path = cad_folder_path;

                        // check and clear old cache
                        vimexp.CacheManager.run(newExportCadFolderPath);

                        // copy model3d folder
                        string cachePath = Path.Combine(newExportModel3DFolderPath, model3d_export_dir);
                        Directory.CreateDirectory(cachePath);
                        string model3dDir = Env.Model3dPath(Env.CommunicationClientPath(Env.ExportProjectPath(communication_folder, ret.import_local.cad_file_path, ret.project_id)));
                        ralveto.Utils.CopyFilesDir(model3dDir, cachePath);

                        // copy cad folder
                        cachePath = Path.Combine(newExportCadFolderPath, model3d_export_dir);
                        Directory.CreateDirectory(cachePath);
                        ralveto.Utils.CopyFilesDir(exportCadFolderPath, cachePath);

                        // Clash results point at the Cad cache root. folder_path points at the cad
                        // subfolder of the copy just made.
                        exportResponseObject.clash_results_path = newExportCadFolderPath;
                        exportResponseObject.folder_path = Path.Combine(cachePath, "cad");
                    } else {
                        exportResponseObject.folder_path = cad_folder_path;
                    }
                    exportResponseObject.need_upDownload = need_upDownload_models != null;
                    exportResponseObject.exported_versionId = Migration.getVersionId();
                }
            }

            // The project is closed on a worker thread, so the close does not block the calling
            // thread.
            await System.Threading.Tasks.Task.Run(() => {
                if (project != null) {
                    bool success = project.Close();
                }
            });

            if (need_upDownload_models != null) {
                ret.import_local.need_upDownload = need_upDownload_models;
            }

            // The temporary download folder is removed only when the request asks for it. The
            // folder is the parent of the download path.
            if (ret.param_json.ContainsKey(vim.ParamJson.UpDownload.RemoveDownloadFolder.COMMON_PARAM_STR_TAG)) {
                var tmp_downl_folder = Path.GetDirectoryName(need_upDownload_models);
                if (Directory.Exists(tmp_downl_folder)) {
                    Directory.Delete(tmp_downl_folder, true);
                }
            }

            // The plugin receives the pre-export response shape, filled from the export result.
            var prpResp = new ExportRequestObject.PreExportRequestResponse() {
                ok = exportResponseObject.ok,
                cache_used = exportResponseObject.cache_used,
                temporary_revision = exportResponseObject.temporary_revision,
                need_upDownload = exportResponseObject.need_upDownload,
                folderPath = exportResponseObject.folder_path,
                errorMsg = exportResponseObject.error_msg
            };

            answer(prpResp.Serialize());
        }
        catch (System.OperationCanceledException canceled_e) {
            Log.Write("Export.RpcProvider: cancelled: " + canceled_e.Message, vim.Log.priorities.err);
            answer(null);
        }
        catch (Exception e) {
            Log.Write("Export.RpcProvider: error" + e.ToString(), vim.Log.priorities.err);
            if (ret != null && ret.import_local != null) {
                Log.Write("Export.RpcProvider: error: " + ret.import_local.cad_file_path);
            }
            answer(null);
        }
        finally {
            DorviLin.RhinoSupport.ClearRhinoControl();
            vim.MainThreadActions.Add(() => { active = false; });
        }
    }

    /// <summary>
    /// Starts a project link for the session given as JSON in the first string. On error, answer is
    /// called with null and then again with an empty message.
    /// </summary>
    public async void rpcRequestProjectLink(AppCommon from, byte[] data, Action<byte[]> answer) {
        try {
            var session = JsonSerializer.Deserialize<ExtensionSessionForMultithreading>(MsgArg.Deserialize(data).asStrings.list[0]);
           
            RevizoSession revizo_session = new RevizoSession(session, appAlgo.config.peer_id, appCad.PeerID);
            ralveto.IoC.Container.Resolve<IFullSupportProjectLink>().ProjectLink(revizo_session, appShare.config.peer_id);
        } catch (Exception e) {
            SLog.Write(@"rpcRequestProjectLink: exception");
            SLog.Write(e.Message);
            SLog.Write(e.StackTrace);
            answer(null);
        }
        answer(new MsgArg().encode());
    }

    public async void rpcRequestExportClashes(AppCommon from, byte[] data, Action<byte[]> answer) {
        try {
            var session = JsonSerializer.Deserialize<ExtensionSessionForMultithreading>(MsgArg.Deserialize(data).asStrings.list[0]);

            RevizoSession revizo_session = new RevizoSession(session, appAlgo.config.peer_id, appCad.PeerID);
            ralveto.IoC.Container.Resolve<IFullSupportClash>().RunModellingTool(revizo_session);
        }
        catch(Exception e) {
            SLog.Write(@"rpcRequestExportClashes: exception");
            SLog.Write(e.Message);
            SLog.Write(e.StackTrace);
            answer(null);
        }

        answer(new MsgArg().encode());
    }

    /// <summary>
    /// Runs the viewer stream off the calling thread. The session JSON is the first string of the
    /// message.
    /// </summary>
    public async void rpcRequestLinkViewer(AppCommon from, byte[] data, Action<byte[]> answer) {
        await Task.Run(async () => {
            try {
                var json = MsgArg.Deserialize(data).asStrings.list[0];
                var session = JsonSerializer.Deserialize<ViewerAppSession>(json);
                ralveto.IoC.Container.Resolve<IFullSupportViewer>().StreamViewer(session);
            } catch (Exception e) {
                SLog.Write($@"rpcRequestLinkViewer: exception\n{e.Message}\n{e.StackTrace}");
                answer(null);
            }
            answer(new MsgArg().encode());
        });
    }

    public async void rpcRequestGetSwitchbackLink(AppCommon from, byte[] data, Action<byte[]> answer) {
        await Task.Run(() => {
            string response = null;
            try {
                // The second string, if present, is a host app id. When it is absent or 0, host_id
                // stays 0.
                int revit_id = MsgArg.Deserialize(data).asStrings.list.Count > 1 ? int.Parse(MsgArg.Deserialize(data).asStrings.list[1]) : 0;
                vim.HostApp.Id host_id = 0;
                if (revit_id > 0)
                    host_id = (vim.HostApp.Id)Enum.ToObject(typeof(vim.HostApp.Id), revit_id);
                var project_path = ralveto.IoC.Container.Resolve<ISwitchBackLinkProcessor>().CheckForExistingSession(host_id);

                var link = ConvertToSwitchbackLink(
                    @record: ralveto.IoC.Container.Resolve<ISwitchBackLinkProcessor>().GetDefaultSwitchbackLinkValues(project_path),
                    cads: ralveto.ModellingProject.Open5(project_path)?.prj_info.cads
                );
                // If there is no local record, the answer is an empty string. It is null only when
                // an exception occurred.
                response = link == null ? "" : JsonSerializer.Serialize(link, vim.Naming.Json.options);
            } catch (Exception e) {
                SLog.Write($@"rpcRequestGetSwitchbackLink: exception\n{e.Message}\n{e.StackTrace}");
                answer(null);
            }
            answer(response == null ? null : new MsgArg(response).encode());
        });
    }

#else
    // The hub hands a plug-in's requests over as MsgArg (asInt: the CAD's peer id, asBool: night, asStrings: the project);
    // the handlers that read them are the do* ones of AppShareGUIMaster.13.cs.
    public void rpcRequestExport(AppCommon from, byte[] data, Action<byte[]> answer) => doExportRegularOrNight(data, answer);

    public void rpcRequestProjectLink(AppCommon from, byte[] data, Action<byte[]> answer) => doExportLinkAndOpenViewer(data, answer);

    public void rpcRequestExportClashes(AppCommon from, byte[] data, Action<byte[]> answer) => doExportClashes(data, answer);

    public void rpcRequestGetSwitchbackLink(AppCommon from, byte[] data, Action<byte[]> answer) => doExportLink(data, answer);
#endif

    /// <summary>
    /// Copies type, LIIL and positioning from the local record. For two-way links it looks for a
    /// CAD whose hashed UUID matches LIIL.cad_id. A missing CAD is only logged, and the link is
    /// still returned.
    /// </summary>
    static vim.SwitchbackLink ConvertToSwitchbackLink(vim.SwitchbackLinkLocalRecord record, IEnumerable<ralveto.Project.Cad> cads) {
        if (record == null)
            return null;

        var result = new vim.SwitchbackLink() {
            Type = record.Type,
            LIIL = record.LIIL,
            Positioning = record.Positioning
        };

        if (result.Type == vim.SwitchbackLink.LinkType.Model) {
            var cad = cads.FirstOrDefault(cad => (int)vim.Hash.Int(cad.UUID, 0) == result.LIIL.cad_id);
            if (cad == null) {
                Log.Write($"Not found cad with uuid {result.LIIL.cad_id}");
                return result;
            }
        }

        return result;
    }

#if SESSION_RPC_LAYER
    [Obsolete("For legacy support. Used for loading defaultDistanceBetweenCloudPoints from 4.x projects")]
    static float getPointCloudMinSpacingV4(ralveto.Project project) {
        ralveto.JsonSerializable.EditorSettings editorSettigns = project.Prj5_EditorSceneSettings();
        if (editorSettigns?.LmSettings != null) {
            if (editorSettigns.LmSettings.PotreeMinSpacing.HasValue) {
                return editorSettigns.LmSettings.PotreeMinSpacing.Value;
            }
            else if (editorSettigns.LmSettings.PointCloudDistance.HasValue) {
                return editorSettigns.LmSettings.PointCloudDistance.Value;
            }
        }

        return vimexp.MeshDesc.Recap2Potree.DefaultMinSpacing;
    }

#endif
    /// <summary>
    /// Returns true only when e_settings exist and a cancel was requested during the download. A
    /// project with no e_settings returns false.
    /// </summary>
    private static async Task<bool> TryDownloadESettingsV4(ralveto.Project project, ralveto.ProgressAsyncBase progress) {
        var esettings = project.GetContent(ralveto.db.ContentType.e_settings);
        if (esettings != null) {
            ProgressEncapsulator progressEncapsulator = new ProgressEncapsulator();
            progressEncapsulator.progressUpdate = new ralveto.ProgressAsync((ralveto.ProgressAsyncInterface prs) => { });
            // The download listens to the caller's cancel requests. The listener is removed
            // afterwards so later cancels do not reach the finished download.
            progress.AddCancelRequestListener(progressEncapsulator.cancel);

            Log.Write("RequestExport.Stage: request e_settings");
            await RevisionControl.DownloadContentByIndexAsync(esettings, 0, progressEncapsulator.progressUpdate);

            progress.RemCancelRequestListener(progressEncapsulator.cancel);
            return progress.isCancelRequest();
        }

        return false;
    }

#if SESSION_RPC_LAYER
    //legacy interface
    public void RpcRequest_Import_MultiImport(AppCommon from, byte[] data, Action<byte[]> answer) {
        var request = vim.ViewerRpc.MultiImportRequest.Deserialize(data);
        Task.Run(async () => {
            var response = await MultiImport(request);
            answer(response?.data);
        });
    }

    /// <summary>
    /// Runs a direct import on a worker thread and returns the threaded success code. It returns
    /// null if the import throws, and legacy callers then answer null.
    /// </summary>
    public async Task<vim.Rpc.Response> MultiImport(vim.ViewerRpc.MultiImportRequest request) {
        var tsk = Task.Run(async () => {
            using (BaseStreamReader reader = new BaseStreamReader(request.import_local.cad_file_path))
            using (BaseStreamWriter writer = new BaseStreamWriter(request.import_local.cad_file_path)) {
                await vim.Rpc.DirectImportSupporter.Import(new vim.Rpc.DirectImportSupporter.DirectImportRequest() {
                    ImportParams = request.import_params,
                    ImportLocal = request.import_local,
                    //client writes into writer, but writer is not opened for writing, it opens for output only on server (when request bytes recieved)
                    writer = writer,
                    //reader is not openned for reading, it opens after Import() finished when direct_import==true
                    //to prevent scanning a file twice, Import() does not do it
                    reader = reader,
                    isCancelRequest = request.token.getIsCancelRequestBitMask,
                    progressUpate = request.token.getProgressUpdateBitMask,
                    MultiThreadSupport = true
                });
                return new vim.Rpc.Response(vim.ViewerRpc.MultiMessageProcessor.THREADED_SUCCESS_CODE);              //direct_import==true
            }
        });

        try {
            return await tsk;
        }
        catch (Exception e) {
            Log.Write("MultiMessageProcessor.MultiImport:\n" + e.Message + "\n" + e.StackTrace);
        }

        return null;
    }

    /// <summary>
    /// Builds the scheduling input from the request options, tagged with the host app's magic code.
    /// It then solves the procedural elements from the unwrapped geometry stream.
    /// </summary>
    public async Task<vim.Rpc.Response> MultiScheduling(vim.ViewerRpc.MultiSchedulingRequest request) {
        var sendData = new byte[][] { vim.HostApp.MagicCode((vim.HostApp.Id)request.import_local.cad_host_app_id) };
        var input = SchedulingOptions.FetchBinaryRequest(request.options, sendData);
        var geometry = input.UnwrapScheduling();
        var streamReader = new vim.Rpc.StreamReader(geometry.assets, geometry.stream);
        var effects = await ProceduralElementsManager.Singleton.solve(request, input.request, streamReader);
        return new vim.Rpc.Response(vim.ViewerRpc.MultiMessageProcessor.THREADED_SUCCESS_CODE);   //scheduling_direct==true
    }

    //legacy interface
    public void RpcRequest_Import_MultiScheduling(AppCommon from, byte[] data, Action<byte[]> answer) {

        var request = MultiSchedulingRequest.Deserialize(data);
        Task.Run(async () => {
            var response = await MultiScheduling(request);
            answer(response?.data);
        });
    }

#else
    public void RpcRequest_Import_MultiImport(AppCommon from, byte[] data, Action<byte[]> answer) => _ = MultiImportAsync(MultiImportRequest.Deserialize(data), answer);

    public void RpcRequest_Import_MultiScheduling(AppCommon from, byte[] data, Action<byte[]> answer) => _ = MultiSchedulingAsync(MultiSchedulingRequest.Deserialize(data), answer);
#endif

    /// <summary>
    /// Starts the preview host on the UI thread. A non-negative CAD id chooses the app to watch.
    /// When that app disconnects, the preview is closed if active and the helper exits.
    /// </summary>
    public void rpcPreviewInit(AppCommon from, byte[] data, Action<byte[]> answer) {
        Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Action(() => {
                try {
                    App.THIS.HostStartup("preview_render");
                    active = true;
                    if (data != null) {
                        int preview_cad_id = MsgArgInt.Deserialize(data).val;
                        if (preview_cad_id >= 0) {
                            preview_cad_app = ServiceClient.Singleton.GetApp(preview_cad_id);
                        }
                    }
                    Action<AppClient> act = (AppClient app) => {
                        if (app == preview_cad_app) {
                            vim.MainThreadActions.Add(() => {
                                SLog.Write("preview_render: Host Cad ended");
                                if (active) {
                                    VectorSheetPreviewGenerator.CloseInstance();
                                }
                                App.OpAppExit((int)App.CloseAppResult.AfterDisconnectCad);
                            });
                        }
                    };
                    ActionOnDisconnected += act;
                    answer(null);
                }
                catch (Exception ex) {
                    SLog.Write(ex.ToString());
                    answer(null);
                    App.OpAppExit((int)App.CloseAppResult.AfterException);
                }
            }));
    }

    /// <summary>
    /// Expects at least three strings: manual parameter, format and preview file. A shorter list
    /// throws and is only logged.
    /// </summary>
    public void rpcMakePreview(AppCommon from, byte[] data) {
        Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Action(() => {
                try {
                    MsgArg protocol = MsgArg.Deserialize(data);
                    var ListString = protocol.asStrings.list;
                    string manualParam = ListString[0];
                    string previewFormat = ListString[1];
                    string previewFile = ListString[2];
                    SLog.Write($"Add to queue (preview): {manualParam}, {previewFormat}");
                    VectorSheetPreviewGenerator.Instance.AddToQueueMakePreview(manualParam, previewFormat, previewFile);
                }
                catch (Exception ex) {
                    SLog.Write(ex.ToString());
                }
            }));
    }

    /// <summary>
    /// Like rpcMakePreview, but needs a fourth string: the PDF target path.
    /// </summary>
    public void rpcConvertToPdfAndMakePreview(AppCommon from, byte[] data) {
        Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Action(() => {
                try {
                    MsgArg protocol = MsgArg.Deserialize(data);
                    var ListString = protocol.asStrings.list;
                    string manualParam = ListString[0];
                    string previewFormat = ListString[1];
                    string previewFile = ListString[2];
                    string pdfFile = ListString[3];
                    SLog.Write($"Add to queue (convert): {manualParam}, {previewFormat}, {previewFile}");
                    VectorSheetPreviewGenerator.Instance.AddToQueueConvertToPdf(manualParam, previewFormat, previewFile,
                        pdfFile);
                }
                catch (Exception ex) {
                    SLog.Write(ex.ToString());
                }
            }));
    }

    public void rpcClosePreview(AppCommon from, byte[] data) {
        Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Action(() => {
                if (active) {
                    VectorSheetPreviewGenerator.CloseInstance();
                }
                SLog.Write("Close");
                App.OpAppExit((int)App.CloseAppResult.Nothing);
            }));
    }

    public void rpcCancelPreview(AppCommon from, byte[] data) {
        Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Action(() => {
                if (active) {
                    VectorSheetPreviewGenerator.CancelInstance();
                }
                SLog.Write("Cancel");
            }));
    }

    /// <summary>
    /// The answer is sent only when the preview finishes. If the preview is not active, no answer
    /// is sent.
    /// </summary>
    public void rpcWaitPreview(AppCommon from, byte[] data, Action<byte[]> answer) {
        Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Action(() => {
                SLog.Write("Wait until finished");
                if (active) {
                    VectorSheetPreviewGenerator.WaitUntilFinished(
                        () => {
                            SLog.Write("Finished");
                            answer(null);
                        });
                }
            }));
    }

    /// <summary>
    /// Activates the scheduler on the main thread. The night window's OnActivate is queued manually
    /// because its Activated event does not fire here.
    /// </summary>
    public void ActivateImportSheduler() {
        vim.MainThreadActions.Add(() => {
            var importSheduler = this.importSheduler;
            if (importSheduler != null) {
                importSheduler.Activate();
                if (App.THIS.nightWindow != null) {  // wait until settings applied
                    Application.Current.Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Normal,
                        new Action(() => {
                            App.THIS.nightWindow?.OnActivate();             // call OnActivate manually because Activated event does not fire
                        }));
                }
            }
        });
    }

    public void rpcActionActivateImportSheduler(AppCommon from, byte[] data) {
        ActivateImportSheduler();
    }

    /// <summary>
    /// Keeps requeuing itself on the dispatcher until the night window exists. Then it shows the
    /// window. If no scheduler exists, it stops.
    /// </summary>
    void requestActivateImportShedulerGUI() {
        Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Action(() => {
                var importSheduler = this.importSheduler;
                var nightWindow = App.THIS.nightWindow;
                if (importSheduler != null) {
                    if (nightWindow != null) {
                        if (!nightWindow.IsVisible) {
                            nightWindow.Show();
                        }
                    } else {
                        requestActivateImportShedulerGUI();
                    }
                }
            }));
    }

    public void rpcActionActivateImportShedulerGUI(AppCommon from, byte[] data) {
        Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Action(() => {
                Log.Write("Start ImportSheduler GUI");
                requestActivateImportShedulerGUI();
            }));
    }
#if SESSION_RPC_LAYER
    /// <summary>
    /// Accepts a schedule only from appShare, when no scheduler is running, and when data is
    /// present. Otherwise it answers null at once. If the CAD app disconnects, the caller gets a
    /// null answer and the handler is detached.
    /// </summary>
    public void rpcRequestImportShedule(AppCommon from, byte[] data, Action<byte[]> answer) {
        Action<DorviLin.AppClient> onAppDisconect = null;

        Action reset_import_local = null, send_answer_and_reset = null;

        reset_import_local = () => {
            if (onAppDisconect != null)
                ActionOnDisconnected -= onAppDisconect;
        };

        send_answer_and_reset = () => {
            answer(null);
            reset_import_local();
        };

        // Requests from other senders, and repeated requests while a scheduler exists, are
        // refused. Only one scheduler runs at a time.
        if (from != appShare || importSheduler != null || data == null) {
            send_answer_and_reset();
            return;
        }

        Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Action(() => {
                try {
                    onAppDisconect = (AppClient app) => {
                        if (app == appCad) {
                            vim.MainThreadActions.Add(() => {
                                Log.Write("ImportSheduler: exit because Cad was disconnected");
                                send_answer_and_reset();
                            });
                        }
                    };

                    ActionOnDisconnected += onAppDisconect;

                    ImportRequestObject.Request importRequest = ImportRequestObject.Request.Deserialize(data);
                    ImportScheduleRequestObject.ScheduleRequest.ImportSchedule importSchedule = new ImportScheduleRequestObject.ScheduleRequest.ImportSchedule();
                    importSchedule.importDirectory = importRequest.@params.import_data.userImportSettings.importDirectory;
                    importSchedule.filter = importRequest.@params.import_data.userImportSettings.filter;
                    importSchedule.isCreateView = importRequest.@params.params3d.make_3d_views_after_import;
                    importSchedule.isOpenProject = importRequest.@params.params3d.open_after_import;
                    List<ImportScheduleRequestObject.ScheduleRequest.ImportSchedule> importList = new List<ImportScheduleRequestObject.ScheduleRequest.ImportSchedule> { importSchedule };

                    this.importSheduler = new ImportSheduler(ImportSheduler.Mode.MODE_NORMAL,
                        DorviLin.ServiceClient.Singleton.FindApp<DorviLin.AppAlgoMirrorClient>(null),
                        importList);
                    if (App.THIS.nightWindow != null) {
                        App.THIS.nightWindow.setImportSheduler(this.importSheduler);
                        App.THIS.nightWindow.OnActivate();  // not using Activate() because settings do not applied becase viewer window not created
                    }

                    var reqObj = new ImportSheduleResponseObject.ResponseObject();
                    reqObj.projectName = this.importSheduler?.ProjectName();
                    answer(reqObj.Serialize());
                }
                catch (System.Exception ex) {

                    var reqObj = new ImportSheduleResponseObject.ResponseObject();
                    reqObj.exceptionMessage = ex.Message;
                    reqObj.stackTrace = ex.StackTrace;
                    answer(reqObj.Serialize());
                }
            }));
    }

#else
    // the request comes on the hub's thread: the scheduler starts on the main thread, whose timer runs its steps
    public void rpcRequestImportShedule(AppCommon from, byte[] data, Action<byte[]> answer) =>
        Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => StartSchedulerIfNeeded(data, answer)));
#endif

    public bool ScriptCommandsModeInitialized { get; private set; } = false;

    /// <summary>
    /// Connects to the first viewer app found. The helper exits when that viewer disconnects. If no
    /// viewer is found, it only logs, and commands are then dropped.
    /// </summary>
    public void InitScriptCommands() {
        App.THIS.HostStartup("script_commands", false, true);

        Action<DorviLin.AppClient> on_app_diconnected = (AppClient app) => {
            if (app == viewerMirrorClient) {
                vim.MainThreadActions.Add(() => {
                    viewerMirrorClient = null;
                    Log.Write("script_commands: Viewer app closed");
                    App.OpAppExit((int)App.CloseAppResult.AfterDisconnectCad);
                });
            }
        };

        ActionOnDisconnected += on_app_diconnected;

        viewerMirrorClient = DorviLin.ServiceClient.Singleton.FindApp<AppViewerMirrorClient>(null);
        if (viewerMirrorClient != null) {
            Log.Write($"script_commands: Connected viewer app with peer id {viewerMirrorClient.PeerID}");
        }
        else {
            Log.Write($@"script_commands: Error: No viewer apps found");
        }

        ScriptCommandsModeInitialized = true;
    }

    /// <summary>
    /// Sends an overlay-sheet command to the viewer from the main thread. If no viewer is
    /// connected, the command is only logged, and the reply is ignored.
    /// </summary>
    public void OverlaySheet(string sheetName, int viewportIndex) {
        vim.MainThreadActions.Add(() => {
            Log.Write($"script_commands: Called OverlaySheet {sheetName}, {viewportIndex}");
            if (viewerMirrorClient == null) {
                Log.Write($"script_commands: Peer viewer not connected");
                return;
            }
            var overlaySheet = new ScriptCommands.OverlaySheet() {
                sheetName = sheetName,
                viewportIndex = viewportIndex
            };
            var command = new ScriptCommands.Command() {
                type = ScriptCommands.Command.CommandType.OverlaySheet,
                overlaySheet = overlaySheet
            };
            var bytes = ScriptCommands.Command.SerializeToBytes(command);

            viewerMirrorClient.rpc.request("rpcScriptCommand", bytes, delegate (Result result, byte[] bytesRes) {
            });
        });
    }

    /// <summary>
    /// The clipboard holds a DIB without a file header. A BITMAPFILEHEADER is put in front so
    /// BitmapFrame can decode it as a BMP file. Returns null when the clipboard has no DIB.
    /// </summary>
    private BitmapFrame ImageFromClipboardDib() {
        // Get the info from the clipboard.
        MemoryStream dibStream = Clipboard.GetData("DeviceIndependentBitmap") as MemoryStream;
        if (dibStream != null) {
            byte[] dibBuffer = new byte[dibStream.Length];
            dibStream.Read(dibBuffer, 0, dibBuffer.Length);

            BITMAPINFOHEADER infoHeader = BinaryStructConverter.FromByteArray<BITMAPINFOHEADER>(dibBuffer);
            int fileHeaderSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(BITMAPFILEHEADER));
            int infoHeaderSize = infoHeader.biSize;
            int fileSize = fileHeaderSize + infoHeader.biSize + infoHeader.biSizeImage;
            BITMAPFILEHEADER fileHeader = new BITMAPFILEHEADER() {
                bfType = BITMAPFILEHEADER.BM,
                bfSize = fileSize,
                bfReserved1 = 0,
                bfReserved2 = 0,
                bfOffBits = fileHeaderSize + infoHeaderSize + infoHeader.biClrUsed * 4
            };

            byte[] fileHeaderBytes = BinaryStructConverter.ToByteArray<BITMAPFILEHEADER>(fileHeader);

            MemoryStream bmpStream = new MemoryStream();
            bmpStream.Write(fileHeaderBytes, 0, fileHeaderSize);
            bmpStream.Write(dibBuffer, 0, dibBuffer.Length);
            bmpStream.Seek(0, SeekOrigin.Begin);

            return BitmapFrame.Create(bmpStream);
        }
        return null;
    }

    /// <summary>
    /// Answers with PNG bytes of the clipboard image. It answers null when there is no image or
    /// decoding fails.
    /// </summary>
    public void rpcRequestClipboardGetImage(AppCommon from, byte[] data, Action<byte[]> answer) {
        
        vim.MainThreadActions.Add(() => {
            try {
                BitmapFrame bitmapFrame = ImageFromClipboardDib();
                if (bitmapFrame != null) {
                    using (MemoryStream memoryStream = new MemoryStream()) {
                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(bitmapFrame);
                        encoder.Save(memoryStream);
                        memoryStream.Position = 0;
                        answer(memoryStream.ToArray());
                    }
                } else {
                    answer(null);
                }
            }
            catch (Exception ex) {
                SLog.Write(ex.ToString());
                answer(null);
            }
        });
    }

    /// <summary>
    /// Returns "No Category" for a preset with no parent. It returns an empty string when the
    /// abbreviation or its parent preset cannot be found.
    /// </summary>
    string findStampCategoryByAbbr(vim.MarkerAPI.Cache cache, string abbr) {
        vim.MarkerPreset preset = cache.presets.GetByAbbr(abbr);
        if (preset == null)
            return String.Empty;

        if (preset.ParentGUID == Guid.Empty)
            return "No Category";

        vim.MarkerPreset presetCetegory = cache.presets.Get(preset.ParentGUID);
        if (presetCetegory == null)
            return String.Empty;

        return presetCetegory.Title;
    }

    /// <summary>
    /// Starts the uploader for the calling viewer. The helper exits when that viewer disconnects,
    /// including a disconnect before the online-state check finishes.
    /// </summary>
    public void rpcRequestUploaderStart(AppCommon from, byte[] data, Action<byte[]> answer) {
        Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Action(() => {
                try {
                    active = true;
                    App.THIS.HostStartup("gui_uploader", false, true);
                    uploader_viewer_app = from;
                    SLog.Write("Start Uploader");
                    Action<AppClient> act = (AppClient app) => {
                        if (app == uploader_viewer_app) {
                            vim.MainThreadActions.Add(() => {
                                SLog.Write("Uploader: Host Viewer ended");
                                App.OpAppExit((int)App.CloseAppResult.AfterDisconnectViewer);
                            });
                        }
                    };
                    ActionOnDisconnected += act;

                    webShareOnlineRequestState(() => {
                        answer(null);
                        if (!uploader_viewer_app.IsConnected)
                            App.OpAppExit((int)App.CloseAppResult.AfterDisconnectViewer);
                    });
                }
                catch (Exception ex) {
                    SLog.Write(ex.ToString());
                    answer(null);
                    App.OpAppExit((int)App.CloseAppResult.AfterException);
                }
            }));
    }

    /// <summary>
    /// The answer is sent before the exit is queued, so the caller is not left waiting.
    /// </summary>
    public void rpcRequestUploaderStop(AppCommon from, byte[] data, Action<byte[]> answer) {
        answer(null);
        vim.MainThreadActions.Add(() => {
            App.OpAppExit((int)App.CloseAppResult.AfterException);
        });
    }
}
}
