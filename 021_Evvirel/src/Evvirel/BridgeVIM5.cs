/*
 * Connects the Archicad host, through COM, with a service client, and drives exports and issue
 * switchbacks in both directions. OnStartUp registers assembly resolution and logging, sets the
 * host identity and connects appMaster to the service client. An export request reaches OnExport
 * and runs ExportProcess on a worker task. That method builds a JSON argument object, passes it to
 * the host's exportCallback, and then calls Finish. Host calls such as CreateMesh, CreateRoom,
 * CreateSheet and ExportLevels add data to Export.CurrentScenePart or m_export. Most state is
 * static and shared: the callbacks, m_export, m_root_container and ExportProgress. So the
 * callbacks must be set by ShowExportDialog or BR_IssueTrackerStart before they are used, and
 * CreateSheetsArray must run before any sheet selection can use the tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using LitJson;
using Evvirel.LIILS;
using Evvirel.LIILS.ARCHICAD;
using SharedGui.Cads.Sheets.Components;
using SharedGui.Cads.Sheets.Infrastructure.Interfaces;
using SharedGui.Cads.Sheets.ViewModels;
using SharedGui.Cads.Sheets.Views.Windows;

namespace Evvirel
{
    /// <summary>
    /// The class BridigeVIM5 implements the Archicad addon and provides
    /// COM visible methods for Archicad to call.
    /// </summary>
    [ComVisible(true)]
    [Guid("0000E147-F2D2-4909-A4B8-3533D2F264D5")]
    [ClassInterface(ClassInterfaceType.None)]
    /// <summary>Primary Archicad BridgeVim exposure interface</summary>
    /// <remarks>This is the interface that Archicad calls to</remarks>
    [ComDefaultInterface(typeof(IBridgeVIM5))]
    public class BridgeVIM5 : IBridgeVIM5, IProgressBarHolder, DorviLin.ICadExporter, vim.Switchback.ISwitchbackSupporter
    {
        /// <summary>
        /// Captured in OnStartUp from the thread that called it; the connected handler uses it to
        /// queue its log write back onto that thread.
        /// </summary>
        public System.Windows.Threading.Dispatcher dispatcher { get; private set; }
        /// <summary>
        /// This class only ever assigns true here, and only when ExportProcess refuses a request,
        /// either because of a protocol conflict or because deserialization failed.
        /// </summary>
        public bool onExportReceive;
        /// <summary>
        /// Built in OnStartUp from the startup JSON and passed to the AppArchiCADMaster
        /// constructor.
        /// </summary>
        public static string version_archiCAD;
        /// <summary>
        /// Created in OnStartUp; OnDocumentOpen broadcasts through it, so that call needs OnStartUp
        /// to have run first.
        /// </summary>
        private static DorviLin.AppArchiCADMaster appMaster;

        /// <summary>
        /// Used for iterating over input args in ImportTask.
        /// Stores values between settings update calls.
        /// </summary>
        private vim.ExportArgs export_args;
        /// <summary>
        /// The sender of the most recent export request; Finish passes it to
        /// Utilites.PrepareIFCExport.
        /// </summary>
        private DorviLin.AppCommon appCommon;

        /// <summary>
        /// Points to the bridge that most recently ran OnStartUp.
        /// </summary>
        public static BridgeVIM5 Instance = null;
        /// <summary>
        /// These callback fields are static and are null until ShowExportDialog,
        /// BR_IssueTrackerStart or OnButtonNewIssue assigns them. A call that goes through one of
        /// them before that throws.
        /// </summary>
        public static ExportCallback exportCallback;
        public static ITOnMarkerViewCallback itOnMarkerViewCallback;
        public static GetSheetCallback getSheets_Callback;
        public static OpenSheetCallback openSheetCallback;
        public static IsSheetOpenCallback isSheetOpenCallback;
        /// <summary>
        /// Assigned together with itOnMarkerViewCallback by ShowExportDialog, BR_IssueTrackerStart
        /// and OnButtonNewIssue.
        /// </summary>
        public static GetProjectLocationCallback GetProjectLocation;
        /// <summary>
        /// Recomputed from the export flags on each ExportProcess call and passed by CreateSheet to
        /// AddSheet.
        /// </summary>
        public static bool IsSheetBindingOnly = false;

        /// <summary>
        /// Written by OnDocumentOpen and ShowExportDialog. It is read by Finish for IFC
        /// preparation, by CreateSheet, and by CreateVisualOperations, which uses the file name
        /// without its extension.
        /// </summary>
        public static string m_scene_name = string.Empty;
        /// <summary>
        /// Set in ShowExportDialog to the vim.Hash.Long hash, with seed 0, of the file-name part of
        /// scene_name.
        /// </summary>
        static private string m_docId;

        /// <summary>
        /// Exporter settings:
        /// </summary>
        private static bool m_export_rooms = true;
        /// <summary>
        /// Reset to 0 at the start of each ExportProcess call. It is incremented for each non-empty
        /// mesh and each exported room, and Finish logs it.
        /// </summary>
        private static uint m_objects_count;
        /// <summary>
        /// A new instance is created for every export in ExportProcess. CreateViewPoints,
        /// CreateSheet, CreateGrids, ExportPointCloud and Finish dereference it, so any of those
        /// calls made before the first export fails; each of them catches and logs the error.
        /// </summary>
        private static Export m_export = null;
        /// <summary>
        /// The sheet tree built by CreateSheetsArray. While it is null, ExportProcess cannot take
        /// the all-sheets branch and OnSheets shows no dialog.
        /// </summary>
        private static SheetContainer m_root_container = null;
        /// <summary>
        /// The main host version from the startup JSON. OnGetFileDesc reports IFC export support
        /// only above 24: 25 gives "True" and 24 gives "False".
        /// </summary>
        public static int ver_main;
        //-------------------------------------------------------------------------------------------
        // ADDON CONTROL METHODS
        //-------------------------------------------------------------------------------------------

        /// <summary>
        /// Init the addon.
        /// </summary>
        [ComVisible(true)]
        public void OnStartUp(string info)
        {
            // Registered before any other work so that assemblies loaded by the calls below can be
            // resolved through this handler.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedLocAssembly.GetEventHandler("BridgeVIM5");
            Logging.InitializeTraceListener();
            amazon.lib.Log.Write("Archicad plugin revizion: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);

            // info must hold releaseVersion, mainVersion and language. If a key is missing or its
            // type is wrong, the exception reaches the COM caller, because nothing here catches
            // it.
            var node = JsonMapper.ToObject(info);

            var version_release = node["releaseVersion"].GetInt();
            ver_main = node["mainVersion"].GetInt();
            var lang = node["language"].GetString();

            // For example, main version 25, release 3000 and language INT give "ArchiCAD version
            // 25 release 3000, language INT".
            version_archiCAD = string.Format("ArchiCAD version {0} release {1}, language {2}", ver_main, version_release, lang);

            vim.HostApp.set(vim.HostApp.Runtime.NATIVE, vim.HostApp.Id.ARCHICAD);

            amazon.lib.Log.Write(string.Format("OnStartUp {0}", version_archiCAD));

            dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            Instance = this;

            appMaster = new DorviLin.AppArchiCADMaster(DorviLin.AppType.Archicad, version_archiCAD);
            DorviLin.ServiceClient.Singleton.Init(appMaster, DorviLin.ServiceClient.NewAppMirror);
            // The handler reacts only when the connected client is appMaster itself. It queues the
            // log write on the startup thread's dispatcher instead of writing from the thread that
            // raised the event.
            appMaster.ActionOnConnected += (DorviLin.AppClient app) => 
            { 
                if (app == appMaster) {
                    dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { DorviLin.SLog.Write("ArchiCAD try to connect"); }));
                }
            };
            // Begin is called last, after the connected handler is attached, so the handler is in
            // place before any connection can be reported.
            DorviLin.ServiceClient.Singleton.Begin(30, false);
        }

        /// <summary>
        /// Cleanup the addon.
        /// </summary>
        [ComVisible(true)]
        public void OnShutdown()
        {
            // Only the service client is stopped; the static callbacks, m_export and
            // ExportProgress keep their values.
            DorviLin.ServiceClient.Singleton.End();
            System.Diagnostics.Trace.WriteLine("OnShutdown");
        }

        [ComVisible(true)]
        public void OnDocumentOpen(string fileName){
            // Every client receives the broadcast with result 0 before the name is stored as the
            // current scene.
            appMaster.PostAsBroadcast(new vim.SMarkerApi {code = vim.SMarkerApi.Code.DOCUMENT_ACTIVATED, file_name = fileName, result = 0});
            DorviLin.SLog.Write("EvvirelMarkersApp.OnConnected DocumentActivated: '{0}'", fileName);
            m_scene_name = fileName;
        }

        /// <summary>
        /// Answers with a one-entry descriptor, IFC_EXPORT_SUPPORT, based on ver_main. If
        /// FromDictionary returns null, the answer is null instead of bytes.
        /// </summary>
        public void OnGetFileDesc(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
        {
            DorviLin.SLog.Write("OnGetFileDesc");
            var desc = vim.ObjectDescripData.FromDictionary(new Dictionary<string, string>() { { "IFC_EXPORT_SUPPORT", (ver_main > 24).ToString() } });
            answer(desc != null ? vim.ObjectDescripData.SerializeToBytes(desc) : null);
        }
        /// <summary>
        /// Returns at once, after logging the calling thread. The whole export, including the host
        /// callback and Finish, runs on a thread-pool task so the request handler is not blocked.
        /// </summary>
        public void OnExport(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            amazon.lib.Log.Write("ArchiCAD thread: {0}", System.Threading.Thread.CurrentThread.ManagedThreadId.ToString());
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                ExportProcess(from, data, answer, progress);
            });
                
        }


        /// <summary>
        /// Runs the export in order: reject a conflicting request, deserialize the arguments,
        /// create the progress bar and Export, build the JSON for the host, invoke the host
        /// callback, then call Finish.
        /// </summary>
        public void ExportProcess(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            amazon.lib.Log.Write("Wroking thread: {0}", System.Threading.Thread.CurrentThread.ManagedThreadId.ToString());
            m_objects_count = 0;
            DorviLin.SLog.Flush();
            // A non-null progress bar means an export has already been accepted. In this class
            // only ShowExportDialog sets it back to null, so a second OnExport without a new
            // ShowExportDialog is answered with PROTOCOL_ERROR.
            if ( exportProgress != null )
            {
                answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs() {res = (int)amazon.lib.Result.PROTOCOL_ERROR, error_message = "Protocol conflict" }));
                onExportReceive = true;
                return;
            }
            appCommon = from;
            // Cleared first so that a failed deserialization leaves no arguments from an earlier
            // export in place.
            export_args = null;
            try
            {
                export_args = vim.ExportArgs.Deserialize(data);
            }
            catch (Exception e)
            {
                string message = e.ToString();
                DorviLin.SLog.Write(message);
                // Bad request bytes are answered with PROTOCOL_ERROR and the exception text, and
                // the method returns before any export state is created.
                answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs() { res = (int)amazon.lib.Result.PROTOCOL_ERROR, error_message = message }));
                onExportReceive = true;
                return;
            }
            // From here on, the static ExportProgress is this bar, so the COM ProgressBar method
            // and Finish act on it.
            exportProgress = new ProgressBar(this, answer, progress);

            JsonData jArgsExport = new JsonData();

            // The "sheets" array always starts with the "none" entry, and any selected names
            // follow it. For example, string_sheets ["A","B"] produces ["none","A","B"].
            jArgsExport["sheets"] = new JsonData();
            var list = new List<string>();
            jArgsExport["sheets"].Add("none");
            // all_sheets takes precedence, but only when a sheet tree exists. If all_sheets is set
            // while m_root_container is null, the explicit list is used instead, provided sheets
            // is set and the list is not null.
            if (export_args.export_params.all_sheets && m_root_container != null)
            {
                // GetSheetNamesFromNode returns the JSON object, and that return value replaces
                // jArgsExport.
                jArgsExport = Utilites.GetSheetNamesFromNode(m_root_container, jArgsExport, list);
            }
            else if (export_args.export_params.sheets && export_args.export_params.string_sheets != null)
            {
                foreach (var sheet in export_args.export_params.string_sheets)
                {
                    jArgsExport["sheets"].Add(sheet);
                    list.Add(sheet);
                }
            }
            // Copied into a static field so that CreateRoom, called later by the host, can decide
            // whether to add rooms.
            m_export_rooms = export_args.export_params.rooms;
            // Init must run before VSHEETS is constructed, because VSHEETS is built from
            // m_export.project.
            m_export = new Export(export_args, exportProgress);
            m_export.Init();

            var vsheets = new VSHEETS(m_export.project);
            // Stored on m_export so that CreateSheet and CreateViewPoints can reach it, and so
            // Finish can assign it to project.planesExp.
            m_export.vsheets = vsheets;

            var folder = vsheets.SheetsBranchFolder;
            var thumb_folder = vsheets.ThumbnailsBranchFolder;
            jArgsExport["sheets_location"] = folder;
            jArgsExport["thumbs_location"] = thumb_folder;

            jArgsExport["isSheetExport"] = export_args.export_params.sheets;
            jArgsExport["is3dExport"] = export_args.export_params.model3d;
            jArgsExport["isViewpoints"] = export_args.export_params.views;

            jArgsExport["isRoomExport"] = export_args.export_params.rooms;
            jArgsExport["isGridExport"] = export_args.export_params.grids;
            jArgsExport["isPointCloud"] = export_args.export_params.point_cloud;

            jArgsExport["export_type"] = (int) export_args.export_params.export_type;

            // If persistent_options is missing, the flag defaults to false.
            jArgsExport["exportUserPropsOnly"] = export_args.export_params.persistent_options?.archicad_export_user_properties_only ?? false;

            IsSheetBindingOnly = export_args.export_params.exportFlags.HasFlag(vim.ExportParams.ExportFlags.BINDING_SHEET_ONLY);
            jArgsExport["IsSheetBindingOnly"] = IsSheetBindingOnly;

            // The host callback is invoked only when a 3D model or sheets are requested. In every
            // other case the host is not called, but Finish still runs.
            Utilites.InvokeOnHost(new Action(() =>
            {
                if (export_args.export_params.model3d || export_args.export_params.sheets)
                {
                    exportCallback(jArgsExport.ToJson());
                }
            }));

            // Finish runs on this worker thread immediately after InvokeOnHost.
            Finish();
        }



        [ComVisible(true)]
        public void ShowExportDialog(ExportCallback _exportCallback, ITOnMarkerViewCallback _itOnMarkerViewCallback, 
                                        GetProjectLocationCallback _getProjectLocationCallback,
                                        OpenSheetCallback _OpenSheetCallback, 
                                        IsSheetOpenCallback _IsSheetOpenCallback,
                                        string scene_name)
        {
            try {
                String path = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                exportCallback = _exportCallback;
                openSheetCallback = _OpenSheetCallback;
                isSheetOpenCallback = _IsSheetOpenCallback;
                itOnMarkerViewCallback = _itOnMarkerViewCallback;
                GetProjectLocation = _getProjectLocationCallback;
                m_scene_name = scene_name;
                // Only the file-name part of scene_name is hashed, so two scenes with the same
                // name in different folders get the same m_docId.
                m_docId = vim.Hash.Long(Path.GetFileName(scene_name), 0).ToString();
                // Clearing the progress bar here is what lets the next ExportProcess pass its
                // conflict check.
                exportProgress = null;
                (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient).CmdExport();
            } catch (Exception e) {
                amazon.lib.Log.WriteError("ShowExportDialog", e);
            }
        }

        /// <summary>
        /// Process the logic to be done in the main thread 
        /// </summary>
        [ComVisible(true)]
        public void Finish()
        {
            try {
                amazon.lib.Log.Write("Finishing the project, objects was created: {0}", m_objects_count);
                // Attaches the sheets collected during the export to the project before it is
                // closed.
                m_export.project.planesExp = m_export.vsheets;

                // Because of the null-conditional, a null progress bar gives null, which does not
                // equal false. So saving the objects and waiting for previews happen only when a
                // bar exists and is not cancelled.
                if (exportProgress?.isCanceled == false)
                {
                    Export.CurrentScenePart.SaveObjects();
                    Previews_WaitUntilFinished(null);
                }

                // IFC preparation runs for every export type except Direct.
                if (export_args.export_params.export_type != vim.ExportType.Direct)
                    Utilites.PrepareIFCExport(appCommon, m_scene_name);

                // The cancel flag passed to Close is read from Export.exportProgress, not from
                // this class's ExportProgress.
                m_export.Close(Export.exportProgress.isCanceled);
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so ExportProcess ends normally even
                // when finishing fails.
                amazon.lib.Log.Write(string.Format("Exception in method Finish occurred: {0}", ex));
            }
        }

        [ComVisible(true)]
        public void ExportCamera(object obj_array) { }

        /// <summary>
        /// Waits 500 ms, asks the master client to report when previews are done, then polls every
        /// second until that callback sets the captured flag. Finish passes null for pb, so no
        /// waiting message is shown in that case.
        /// </summary>
        public void Previews_WaitUntilFinished(ProgressBar pb)
        {
            bool  finished = false;

            // The fixed 500 ms pause comes before the wait request is sent.
            Thread.Sleep(500);
            (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient).CmdWaitPreview(() => { finished = true; });
            while (!finished)
            {
                Thread.Sleep(1000);
                pb?.Step(0f, PellaTia.Resources.WaitingForThumbnails);
            }
        }

        [ComVisible(true)]
        public void ExportTexture(string texture_path, int index, int hasAlpha)
        {
            try
            {
                // Any exception from Materials.ExportTexture is logged and not passed back to the
                // host.
                Materials.ExportTexture(texture_path, index, hasAlpha);
            }
            catch (Exception ex)
            {
                amazon.lib.Log.WriteError("ExportTexture", ex);
            }
        }
        /// <summary>
        /// Export material of given name and fills Exporter's material list
        /// </summary>
        /// <param name="name"></param>
        /// <param name="obj_array"></param>
        [ComVisible(true)]
        public void ExportMaterial(string name, object obj_array, int index)
        {
            // The name is logged before the try block, so it also appears when exporting fails.
            amazon.lib.Log.Write("Material name: {0}", name);
            try {
                Materials.ExportMaterial(name, obj_array, index);
            } catch (Exception ex) {
                amazon.lib.Log.WriteError("ExportMaterial", ex);
            }
        }

        [ComVisible(true)]
        public void ExportLevels(string jstring)
        {
            // Expects JSON such as {"levels":[{"name":"1F","elevation":3.0}]}, which yields one
            // LevelDef with id and name both "1F" and elevation 3.0f. There is no try here, so
            // malformed JSON throws to the host.
            var levelDefs = new List<vim.LevelDef>();
            var jsonLevels = JsonMapper.ToObject(jstring)["levels"] as JsonData;
            foreach (JsonData level in jsonLevels)
            {
                levelDefs.Add(new vim.LevelDef
                {
                    id = level["name"].GetString(),
                    name = level["name"].GetString(),
                    elevation = (float)level["elevation"].GetDouble()
                });
            }
            var lefevsDefColleciton = new vim.LevelDefCollection()
            {
                levels = levelDefs
            };
            // The levels are added to the scene part that the current export is filling.
            Export.CurrentScenePart.AddLevels(lefevsDefColleciton);
        }

        [ComVisible(true)]
        public void CreateMeshPos(object obj_transform)
        {
            try {
                // Replaces the scene part's current MeshContainer with one built from the host
                // transform. CreateRoom replaces it the same way.
                Export.CurrentScenePart.m_cont = new MeshContainer(obj_transform);

            } catch (Exception ex) {
                amazon.lib.Log.WriteError("CreateMeshPos", ex);
            }
        }

        [ComVisible(true)]
        public void CreateMesh(object obj_pos, object obj_uv, object obj_surf, object obj_prop, object v_objType, object v_ahash, string level_name)
        {
            try {
                // v_ahash must be a boxed int. It is unboxed to int and widened to long, and any
                // other boxed type throws InvalidCastException, which the catch below logs.
                long ahash = (int)v_ahash;

                // The squared far-distance limit comes from the current scene part and is passed
                // into the mesh constructor.
                double maxFarSceneDistScaledSquared = Export.CurrentScenePart.MaxFarSceneDistScaledSquared;

                var mesh = new Mesh(obj_pos, obj_uv, obj_surf, ahash, maxFarSceneDistScaledSquared);

                // Meshes with no positions are logged and skipped; they are neither added nor
                // counted.
                if( mesh.Positions.Count > 0)
                {
                    m_objects_count++;
                    Export.CurrentScenePart.Add(mesh, level_name, obj_prop);
                }
                else
                {
                    amazon.lib.Log.Write("Mesh has 0 Points. Skipping");
                }
            } catch (System.Exception ex) {
                amazon.lib.Log.WriteError("CreateMesh", ex);
            }
        }

        [ComVisible(true)]
        public void CreateLight(object obj_light)
        {
        }

        [ComVisible(true)]
        public void CreateRoom(object obj_transform, object obj_prop)
        {
            // Will use either dummy material index 0 or first available material created within the project
            if (!Export.CurrentScenePart.m_materials.ContainsKey(0)) {
                // Material index 0 is created once per scene part, when it is not already present,
                // and this happens whether or not rooms are exported.
                var dummyMaterial = new MaterialDesc(0f);
                Export.CurrentScenePart.Add(dummyMaterial, 0);
            }

            // When room export is off, only the dummy material step above takes effect. When it is
            // on, the room mesh is added under the level name "Rooms" and counted.
            if (m_export_rooms)
            {
                Export.CurrentScenePart.m_cont = new MeshContainer(obj_transform);
                var mesh = new Mesh();
                mesh.CreateMeshRoom();
                m_objects_count++;
                Export.CurrentScenePart.Add(mesh, "Rooms", obj_prop);
            }
        }

        [ComVisible(true)]
        public void CreateViewPoints(object obj_viewpoints, object obj_names)
        {
            try
            {
                // Viewpoints go into the VSHEETS of the current export; if no export has started
                // yet, the error is caught and logged.
                ViewPoints.AddViewpoints(obj_viewpoints, obj_names, m_export.vsheets);
            } catch (System.Exception ex) {
                amazon.lib.Log.WriteError("CreateViewPoints", ex);
            }
        }

        [ComVisible(true)]
        public void CreateSheet(String jstring)
        {
            try {
                // The sheet is added with the current scene name and the IsSheetBindingOnly flag
                // from the latest ExportProcess.
                m_export.vsheets.AddSheet(jstring, m_scene_name, m_export, IsSheetBindingOnly);
            } catch (Exception ex) {
                amazon.lib.Log.WriteError("CreateSheet", ex);
            }
        }

        [ComVisible(true)]
        public void CreateGrids(String jstring)
        {
            try {
                // Grid JSON is passed unchanged to the current Export.
                m_export.ExportGrids(jstring);
            } catch (Exception ex) {
                amazon.lib.Log.WriteError("CreateGrids", ex);
            }
        }

        [ComVisible(true)]
        public void OnButtonLinkSettings()
        {
            // If appMaster is not an AppCadMasterClient, the cast yields null, and the resulting
            // exception is logged.
            try {
                (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient).CmdProjectLink();
            } catch (System.Exception ex) {
                amazon.lib.Log.WriteError("OnButtonLinkSettings", ex);
            }
        }

        [ComVisible(true)]
        public void ExportPointCloud(string jString, object objProps)
        {
            try {
                // objProps must be an array; any other object throws InvalidCastException, which
                // is logged.
                var pcExporter = new PointCloudExporter((Array)objProps, m_export);
                pcExporter.ExportPointClouds(jString);
            }
            catch (Exception ex) {
                amazon.lib.Log.WriteError("Exception occurred in ExportPointCloud:", ex);
            }
        }

        public void ExitApp(bool isOk)
        {

        }

        /// <summary>
        /// The result is always reported as SUPPORTED, even when setting the view throws; the
        /// exception is only logged, and LogStopwatch times the whole call.
        /// </summary>
        public vim.Switchback.PlainResponse From3d(vim.Switchback.From3d_Request request)
        {
            using (new ralveto.Utils.LogStopwatch("Processing From3d switchback:", null, true, true, 10))
            {
                try
                {
                    SetViewFromRequest(request);
                }
                catch (System.Exception e)
                {
                    DorviLin.SLog.Write("On SwitchbackSupporter, From3d exception: {0}", e.ToString());
                }
            }
            return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.SUPPORTED };
        }

        /// <summary>
        /// Works like From3d, with the same request type and the same view handling.
        /// </summary>
        public vim.Switchback.PlainResponse FromIssue(vim.Switchback.From3d_Request request)
        {
            using (new ralveto.Utils.LogStopwatch("Processing FromIssue switchback:", null, true, true, 10))
            {
                try
                {
                    SetViewFromRequest(request);
                }
                catch (System.Exception e)
                {
                    DorviLin.SLog.Write("On SwitchbackSupporter, FromIssue exception: {0}", e.ToString());
                }
            }
            return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.SUPPORTED };
        }

        /// <summary>
        /// Works like From3d, but hands the clash request to SetViewFromClashRequest.
        /// </summary>
        public vim.Switchback.PlainResponse FromClash(vim.Switchback.FromClash_Request request)
        {
            using (new ralveto.Utils.LogStopwatch("Processing FromClash switchback:", null, true, true, 10))
            {
                try
                {
                    SetViewFromClashRequest(request);
                }
                catch (System.Exception e)
                {
                    DorviLin.SLog.Write("On SwitchbackSupporter, FromClash exception: {0}", e.ToString());
                }
            }
            return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.SUPPORTED };
        }

        /// <summary>
        /// Hands the 2D request to OnIssue2DShow and always answers SUPPORTED, as the other
        /// switchback handlers do.
        /// </summary>
        public vim.Switchback.PlainResponse From2d(vim.Switchback.From2d_Request request)
        {
            vim.Switchback.PlainResponse response;
            using (new ralveto.Utils.LogStopwatch("Processing From2d switchback:", null, true, true, 10))
            {
                try
                {
                    OnIssue2DShow(request);
                }
                catch (System.Exception e)
                {
                    DorviLin.SLog.Write("On SwitchbackSupporter, From2d exception: {0}", e.ToString());

                }
            }
            response = new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.SUPPORTED };

            return response;
        }

        /// <summary>
        /// Acts only when iProjectPositioning is 0. The conversion is queued on the MarkersApp
        /// dispatcher, and Wait blocks this thread until it has run.
        /// </summary>
        private void markerConvertToWorld(vim.SMarker marker, int iProjectPositioning)
        {
            if( iProjectPositioning == 0 )
            {
                double x = 0, y = 0, z = 0, angle = 0;
                double[] matrix = new double[12];
                GetProjectLocation();
                var projectLocation = new vim.ProjectLocation(x, y, angle, z);
                MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { marker.ConvertPositioning(projectLocation, false); })).Wait();
            }
        }

        /// <summary>
        /// For CAMERA_EVVIREL_5 requests, logs the camera position before and after PointConvert
        /// and rebuilds the section-cut list.
        /// </summary>
        private void markerConvertToLocal(vim.Switchback.From3d_Request request, bool fromWorld)
        {
            double x = 0, y = 0, z = 0, angle = 0;
            double[] matrix = new double[12];
            GetProjectLocation();
            var projectLocation = new vim.ProjectLocation(x, y, angle, z);
            var camera = request.CommonArgs.Camera;
            // Only CAMERA_EVVIREL_5 markers are converted; other versions pass through untouched.
            if (request.CommonArgs.Version == vim.Switchback.MarkerVersion.CAMERA_EVVIREL_5)
            {
                if(projectLocation == null)
                    return;

                if (camera != null)
                {
                    amazon.lib.Log.Write("markerConvertPositioning fromWorld = {0} : marker campos:[{1}]", fromWorld, JsonMapper.ToJson(camera.Position));
                    projectLocation.PointConvert(camera.Position, fromWorld);
                    amazon.lib.Log.Write("  campos after transform:[{0}]", JsonMapper.ToJson(camera.Position));
                }
                if (request.CommonArgs.SectionCuts != null)
                {
                    amazon.lib.Log.Write("Issue has {0} section planes", request.CommonArgs.SectionCuts.Count.ToString());
                    // Each cut passes through Plane3d: its normal becomes a double vector and then
                    // a float vector again, and its distance becomes a float. The new list then
                    // replaces the request's list.
                    var sectionCuts = new List<vim.SPlane5>(request.CommonArgs.SectionCuts.Count);
                    foreach (var plane in request.CommonArgs.SectionCuts)
                    {
                        var plane3d = new vim.Plane3d
                        {
                            normal = plane.normal.ToVector3d(),
                            dist = plane.dist
                        };
                        var p = new vim.SPlane5
                        {
                            dist = (float)plane3d.dist,
                            normal = plane3d.normal.ToVector3()
                        };
                        sectionCuts.Add(p);
                    }
                    request.CommonArgs.SectionCuts = sectionCuts;
                }
            }
        }

        [ComVisible(true)]
        public void BR_IssueTrackerStart(ITOnMarkerViewCallback _itOnMarkerViewCallback, GetProjectLocationCallback _getProjectLocationCallback)
        {
            try
            {
                // The callbacks are stored before CmdActivate, so switchback requests that follow
                // can reach the host.
                itOnMarkerViewCallback = _itOnMarkerViewCallback;
                GetProjectLocation = _getProjectLocationCallback;
                (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient).CmdActivate();
            }
            catch (Exception ex)
            {
                amazon.lib.Log.WriteError("BR_IssueTrackerStart ", ex);
            }
        }

        [ComVisible(true)]
        public void OnButtonNewIssue(String jstring, ITOnMarkerViewCallback _itOnMarkerViewCallback, GetProjectLocationCallback _getProjectLocationCallback)
        {
            try
            {
                itOnMarkerViewCallback = _itOnMarkerViewCallback;
                GetProjectLocation = _getProjectLocationCallback;
                var master = DorviLin.ServiceClient.Singleton.appMaster;
                var masterAc = master as DorviLin.AppCadMasterClient;
                if (masterAc != null)
                {
                    // A new issue is dropped without any message while the master is busy. It is
                    // also dropped when the master is not an AppCadMasterClient.
                    if (masterAc.isCmdBusy)
                        return;
                    // The switchback link arrives asynchronously. The issue request is built
                    // inside the callback and sent only when OpMarkerNew returns true.
                    masterAc.RequestGetSwitchbackLink(switchbackLink => {
                        vim.Switchback.ToIssue_Request request;
                        bool result = OpMarkerNew(switchbackLink, jstring, out request);
                        if (result)
                        {
                            masterAc.CommandNewIssueExecuted(request);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                amazon.lib.Log.WriteError("BR_IssueTrackerStart ", ex);
            }
        }

        /// <summary>
        /// Serializes the whole request to JSON and passes it to the host with true.
        /// SetViewFromClashRequest and OnIssue2DShow do the same for their request types.
        /// </summary>
        public void SetViewFromRequest(vim.Switchback.From3d_Request request)
        {
            string markerJson = LitJson.JsonMapper.ToJson(request);
            itOnMarkerViewCallback(markerJson, true);
        }

        public void SetViewFromClashRequest(vim.Switchback.FromClash_Request request)
        {
            string markerJson = LitJson.JsonMapper.ToJson(request);
            itOnMarkerViewCallback(markerJson, true);
        }

        public void OnIssue2DShow(vim.Switchback.From2d_Request request)
        {
            string markerJson = LitJson.JsonMapper.ToJson(request);
            itOnMarkerViewCallback(markerJson, true);
        }

        /// <summary>
        /// Holds the marker parsed by the most recent OpMarkerNew call.
        /// </summary>
        private static ArchMarker m_arch_marker;
        
        private bool OpMarkerNew(vim.SwitchbackLink switchbackLink, string jstr, out vim.Switchback.ToIssue_Request result)
        {
            result = null;
            DorviLin.SLog.Write("CreateNewIssueRequest");

            try
            {
                m_arch_marker = JsonMapper.ToObject<ArchMarker>( jstr );

                if(m_arch_marker != null)
                {
                    vim.SMarker.Snapshot snap = null;
                    // A snapshot is attached only when both the screen and thumb paths are
                    // non-empty. A file that cannot be read throws, and OpMarkerNew then returns
                    // false.
                    if( !string.IsNullOrEmpty(m_arch_marker.thumb) && !string.IsNullOrEmpty(m_arch_marker.screen) )
                    {
                        snap = new vim.SMarker.Snapshot
                        {
                            filename = "snapshot.png",
                            buffer_original = File.ReadAllBytes(m_arch_marker.screen),
                            buffer_small = File.ReadAllBytes(m_arch_marker.thumb),
                            sub_markups_type = 7
                        };
                    }

                    // Each request gets a new Guid and Version 1. Sheet, camera, section cuts and
                    // visual operations are added in the blocks below.
                    result = new vim.Switchback.ToIssue_Request
                    {
                        CadHostAppId = (int)vim.HostApp.Id.ARCHICAD,
                        Guid = Guid.NewGuid().ToString(),
                        Version = 1,
                        Snapshot = snap,
                        VisualOperations = null,
                        SwitchbackLink = switchbackLink
                    };
                    {//sheet
                        // A sheet is attached only when a sheet name is present. Its id is the
                        // hash code of sheet_number, so a null sheet_number with a name set
                        // throws, and the method returns false.
                        if(!String.IsNullOrEmpty(m_arch_marker.sheet_name))
                        {
                            var sheet = new vim.SMarker.Sheet
                            {
                                name = m_arch_marker.sheet_name,
                                number = m_arch_marker.sheet_number,
                                id = m_arch_marker.sheet_number.GetHashCode(),
                                guid = m_arch_marker.sheet_guid
                            };
                            // The sheet view gets fixed values: centre and marker at (0.5, 0.5),
                            // scale 1 and aspect 0.80.
                            sheet.viewCenter = new vim.Vector2 { x = 0.5f, y = 0.5f };
                            sheet.viewMarker = sheet.viewCenter;
                            sheet.viewScale = 1.0f;
                            sheet.aspect = 0.80f;
                            result.Sheet = sheet;
                        }
                    }

                    {//camera

                        // The up vector is derived from the camera direction and world Y. For
                        // direction (0,0,-1), right = dir × (0,1,0) = (1,0,0), and up = right ×
                        // dir = (0,1,0). A direction parallel to world Y makes both cross products
                        // zero before Normalise.
                        vim.Vector3d cam_dir = new vim.Vector3d { x = (double)m_arch_marker.CamDir.x, y = (double)m_arch_marker.CamDir.y, z = (double)m_arch_marker.CamDir.z };
                        vim.Vector3d worldUp = new vim.Vector3d(0, 1, 0);
                        vim.Vector3d right = cam_dir.Cross(worldUp);
                        vim.Vector3d up = right.Cross(cam_dir);
                        up.Normalise();
                        result.Camera = new vim.Switchback.CameraSwitchback()
                        {
                            Type = vim.CameraTransform5.CameraType.PERSPECTIVE,
                            Position = new vim.Vector3d { x = m_arch_marker.CamPos.x, y = m_arch_marker.CamPos.y, z = m_arch_marker.CamPos.z },
                            Forward = cam_dir.ToVector3(),
                            Up = up.ToVector3(),
                            FieldOfView = 45,
                            ViewToWorldScale = 1.0f
                        };
                    }
                    {//sections
                        // Each section comes in as x, y, z for the normal and w for the distance.
                        // UpdatedSectionsToBox then adjusts the list using the marker's
                        // bounding-box maximum and minimum.
                        if (m_arch_marker.sections != null)
                        {
                            result.SectionCuts = new List<vim.SPlane5>();
                            foreach (var plane in m_arch_marker.sections)
                            {
                                var p = new vim.SPlane5(new vim.Vector3 { x = plane.x, y = plane.y, z = plane.z }, (double)plane.w);
                                result.SectionCuts.Add(p);
                            }

                            Utilites.UpdatedSectionsToBox(
                                result.SectionCuts,
                                m_arch_marker.BoundingBox_Max,
                                m_arch_marker.BoundingBox_Min);
                        }
                    }
                    
                    {
                        // Selected element ids become a single visual operation built by
                        // CreateVisualOperations.
                        if (m_arch_marker.selections != null)
                        {
                            result.VisualOperations = CreateVisualOperations(switchbackLink, m_arch_marker.selections);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                amazon.lib.Log.Write("During OpMarkerNew exception ocurred: ", e.ToString());
                return false;
            }
            
            // Reports success when no exception occurred; a null marker still leaves the request
            // null and it is sent on.
            return true;
        }

        /// <summary>
        /// Turns each selected id into one item through ProviderFactory and serializes the whole
        /// list. It then wraps the result in one VisualOperation that has one ADD_WITH_EDIT
        /// condition. The storage slot records the item count and the hash of the serialized bytes;
        /// for example, three ids give count 3, and an empty list gives count 0.
        /// </summary>
        static List<vim.SearchProto.VisualOperation> CreateVisualOperations(vim.SwitchbackLink switchbackLink, List<string> array_selected)
        {
            ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, string> factory = new ProviderFactory();
            var liil_list = new List<vim.SearchProto.SelectionStorageItemLIILS>();
            // The link data uses the scene file name without its extension; for example, a scene
            // at "C:\p\House.pln" gives "House".
            var linkData = new SwitchbackLinkData(switchbackLink, Path.GetFileNameWithoutExtension(m_scene_name));
            for (int i = 0; i < array_selected.Count; i++)
            {
                var id = array_selected[i];
                liil_list.Add(factory.From(linkData, id).Get());
            }
            var bytes = vim.SearchProto.SelectionStorageItemsLIILS.SerializeToBytes(new vim.SearchProto.SelectionStorageItemsLIILS { items = liil_list });
            var visual_operations = new List<vim.SearchProto.VisualOperation>
            {
                new vim.SearchProto.VisualOperation
                {
                    selection = new vim.SearchProto.SmartSelectionCondition
                    {
                        items = new List<vim.SearchProto.Condition>
                        {
                            new vim.SearchProto.Condition
                            {
                                selection_cond = new vim.SearchProto.SelectionCondition
                                {
                                    operaion = vim.SearchProto.SelectionOperation.ADD_WITH_EDIT,
                                    storage_slot = new vim.SearchProto.SelectionStorageSlot
                                    {
                                        storage_format = (int)vim.SearchProto.StorageFormat.JSON_LIILS_ARRAY,
                                        count = liil_list.Count,
                                        storage = bytes,
                                        storage_hash = (long)vim.Hash.Long(bytes)
                                    }
                                }
                            }
                        }
                    }
                }
            };
            return visual_operations;
        }

        /// <summary>
        /// Copies cad_id, instance_cad_part_id and sceneBindUniqueId from the item into a new
        /// permanent id.
        /// </summary>
        private static ralveto.Project.PermanentInstanceCadPartId CreatePermanentIdFromLIIL(vim.SearchProto.SelectionStorageItemLIIL liil)
        {
            return new ralveto.Project.PermanentInstanceCadPartId
            {
                cad_id = liil.cad_id,
                instance_cad_part_id = liil.instance_cad_part_id,
                sceneBindUniqueId = liil.sceneBindUniqueId
            };
        }

        /// <summary>
        /// Replaces the sheet tree with one parsed from the host JSON. If parsing fails, the error
        /// is logged and the previous tree stays in place.
        /// </summary>
        public void CreateSheetsArray(String jstring)
        {
            try
            {
                JsonData jsondata = JsonMapper.ToObject(jstring);
                m_root_container = CreateRecursiveSheetContainer(jsondata);
            }
            catch (Exception ex)
            {
                amazon.lib.Log.WriteError( string.Format("CreateSheetsArray: {0}, stack: {1}", ex.Message, ex.StackTrace), ex );
            }
        }

        /// <summary>
        /// Each node must have m_item_name, m_sheets and m_child; a missing key throws up to
        /// CreateSheetsArray. Children that end up empty are dropped, so a folder with no sheets
        /// anywhere beneath it disappears from the tree.
        /// </summary>
        private SheetContainer CreateRecursiveSheetContainer(JsonData sheet_item)
        {
            SheetContainer container = new SheetContainer(sheet_item["m_item_name"].GetString());

            foreach (JsonData sheet in sheet_item["m_sheets"])
            {
                // Only name, guid and number are read from each sheet entry.
                var sheetUI = new vim.SSheet(null, 0)
                {
                    name = sheet["m_name"].GetString(),
                    guid = sheet["m_guid"].GetString(),
                    number = sheet["m_number"].GetString(),
                };
                container.Add(sheetUI);
            }

            foreach (JsonData child in sheet_item["m_child"])
            {
                SheetContainer child_container = CreateRecursiveSheetContainer(child);

                if (child_container.isEmpty() == false)
                    container.Add(child_container);
            }

            return container;
        }

        /// <summary>
        /// Returns the folder names from the top down to the folder that holds the sheet, or null
        /// when the guid is not found; a null container means the search starts at
        /// m_root_container. With root → Plans → L1, and the sheet in L1, the result is
        /// ["Plans","L1"] because root is never inserted. A sheet found directly in the starting
        /// container returns that container's own name.
        /// </summary>
        public List<string> GetSheetDIR(string guid, SheetContainer container)
        {
            if (container is null)
                container = m_root_container;
            if (container != null)
            {
                foreach (var sheet in container.Sheets)
                {
                    if (sheet.guid == guid)
                        return new List<string>(1) { container.Name };
                }

                foreach (var child in container.Children)
                {
                    List<string> result = GetSheetDIR(guid, child);
                    if (result != null)
                    {
                        // Only a container named exactly "root" is left out of the path.
                        if (container.Name != "root")
                            result.Insert(0, container.Name);
                        return result;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Sends the same CmdExport command as ShowExportDialog, but leaves the callbacks, the
        /// scene name and the progress bar unchanged.
        /// </summary>
        public void ShowSheetSelectorDialog(string jstring)
        {
            try
            {
                (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient).CmdExport();
            }
            catch (Exception ex)
            {
                amazon.lib.Log.WriteError(string.Format("ShowSheetSelectorDialog: {0}, stack: {1}", ex.Message, ex.StackTrace), ex);
            }
        }

        /// <summary>
        /// Deserializes the dialog arguments and then queues the dialog on the calling thread's
        /// dispatcher, so this method returns before anything is shown. Exceptions inside the
        /// queued action are not caught by this try.
        /// </summary>
        public void OnSheets(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
        {
            try
            {
                var args = vim.ExportSheetsDialog.Deserialize(data);
                var exportParams = args.export_params;

                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => {
                    // With no sheet tree, or when the window's DataContext is not a
                    // SheetsWindowViewModel, the queued action returns without calling answer.
                    if (m_root_container == null)
                        return;

                    var provider = new SheetsProvider(m_root_container, exportParams, vim.HostApp.id);
                    var sheetsWindow = new SheetsWindow(provider);
                    sheetsWindow.UpdateAvatar(args.avatarUrl);
                    sheetsWindow.UpdateOnlineStatus(args.is_online);
                    // ShowDialog blocks until the user closes the window; only then is the
                    // selection read.
                    sheetsWindow.ShowDialog();

                    bool allSheets = true;
                    var sheets = provider.GetSelectedSheets(ref allSheets);

                    // An empty selection clears the list and turns off all_sheets.
                    if (sheets.Count == 0)
                    {
                        exportParams.string_sheets = null;
                        exportParams.all_sheets = false;
                    }
                    else
                    {
                        exportParams.string_sheets = new List<string>(sheets.Count);

                        foreach (var s in sheets)
                        {
                            exportParams.string_sheets.Add(s.guid);
                        }

                        int count = m_root_container.GetSheetsCount();
                        // all_sheets is true only when every sheet in the tree is selected; for
                        // example, 12 of 12 gives true and 11 of 12 gives false.
                        exportParams.all_sheets = (count == exportParams.string_sheets.Count);
                    }

                    var d = sheetsWindow.DataContext as SheetsWindowViewModel;
                    if (d is null)
                        return;

                    // The reply always has is_cancel set to false; is_prev comes from the view
                    // model.
                    var result = new vim.ExportSheetsDialog()
                    {
                        export_params = exportParams,
                        is_cancel = false,
                        is_prev = d.Prev
                    };

                    answer(vim.ExportSheetsDialog.SerializeToBytes(result));
                }));
            }
            catch (Exception ex)
            {
                amazon.lib.Log.WriteError(string.Format("OnSheets: {0}, stack: {1}", ex.Message, ex.StackTrace), ex);
            }
        }

        /// <summary>
        /// Maps host progress commands to the shared progress bar. For example, BEGIN with progress
        /// 40 sets Maximum 40 and Value 0 before starting. ExportProgress must already be set by
        /// ExportProcess, or every command throws.
        /// </summary>
        [ComVisible(true)]
        public void ProgressBar(string message, int progress, int command, ref int ret)
        {
            switch ((vim.PB_command)command)
            {
                case vim.PB_command.BEGIN:
                    ExportProgress.Maximum = progress;
                    ExportProgress.Value = 0;
                    ExportProgress.Begin(message);
                    break;
                case vim.PB_command.SUCCESS:
                    ExportProgress.End(default(amazon.lib.ResultInfo), "ArchiCad");
                    break;
                case vim.PB_command.FINISH_ERROR:
                    ExportProgress.End(new amazon.lib.ResultInfo(amazon.lib.Result.STOPED, message), null);
                    break;
                case vim.PB_command.PERFORM_STEP:
                    ExportProgress.PerformStep(message);
                    break;
                case vim.PB_command.START_INDERMINATE:
                    ExportProgress.StartIndeterminateExport(); ExportProgress.SetInfo(message);
                    break;
                case vim.PB_command.END_INDERMINATE:
                    ExportProgress.StopIndeterminateExport();
                    break;
            }
            // ret tells the host whether to stop: it is 1 after the user cancels and 0 otherwise.
            ret = ExportProgress.isCanceled == true ? 1 : 0;
        }

        /// <summary>
        /// Progress bar functionality
        /// </summary> 
        public static ProgressBar ExportProgress { get; set; }

        /// <summary>
        /// IProgressBarHolder's progress bar implementation
        /// </summary>
        public ProgressBar exportProgress
        {
            // The instance property reads and writes the static ExportProgress, so every
            // BridgeVIM5 instance shares one progress bar.
            get { return ExportProgress; }
            set { ExportProgress = value; }
        }
    }
}
