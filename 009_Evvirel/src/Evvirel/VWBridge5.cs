/*
 * COM-visible bridge between the Vectorworks host plugin and the export service client. The host
 * calls OnStartUp5 once, then reports documents and view lists. ShowExportDialog5 stores host
 * callbacks and asks the service to export. The service then calls OnExport, which builds a JSON
 * parameter object and hands it to the host's export callback. The host streams data back through
 * OnStories, OnGrids, OnMesh, OnSheets and OnViewPoints, and ends with OnFinish, which closes the
 * export. Most state is in static fields: callbacks, lists from OnGetListOfViews, the current
 * Export, VSHEETS and the ProgressBar, which is non-null while an export runs. Switchback handlers
 * forward to IssueTracker and always answer OK.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorviLin;
using vim;
using ralveto;
using Trace = System.Diagnostics.Trace;
using amazon;
using amazon.lib;
using vimexp;
using SharedGui.Cads.Sheets.Components;
using SharedGui.Cads.Sheets.Views.Windows;
using SharedGui.Cads.Sheets.Infrastructure.Interfaces;
using vim.Switchback;
using Utils = Evvirel.Utils;
using static vim.ExportParams;

namespace Evvirel {
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IVWBridge5))]
    [System.Runtime.InteropServices.GuidAttribute("7790E147-F3D2-4909-A4B5-3535D2F26505")]
    public class VWBridge5 : IVWBridge5, IProgressBarHolder, ICadExporter, ISwitchbackSupporter {
        /// <summary>
        /// One-time plugin start guarded by a static flag, so later calls do nothing. The version
        /// is reduced to its first word with a leading space: "2024 SP2" gives " 2024", appended to
        /// productName for the app master's name.
        /// </summary>
        [ComVisible(true)]
        public void OnStartUp5(string productName, string productVersion)	{
            if(!isPluginActivated) {
                isPluginActivated = true;

                string rev = typeof(ralveto.Utils).Assembly.GetName().Version.ToString();
                Logging.InitializeTraceListener();
                HostApp.set(HostApp.Runtime.HR_ModelInterchange, HostApp.Id.HI_VectorWorks);
                Log.Write("VectorWorks plugin revision: {0}, product name : {1}, version: {2}", rev, productName, productVersion);
                if (productVersion.Split(' ').Length > 0) {
                    productVersion = " " + productVersion.Split(' ')[0];
                }

                // Fresh set of merged image names; OnExport resets it again for each export.
                MaterialDesc.m_merged_images = new HashSet<string>();

                System.Diagnostics.Trace.WriteLine(String.Format("OnStartUp"));
                // Captures the dispatcher of the calling host thread.
                this.dispatcher = Dispatcher.CurrentDispatcher;
                Instance = this;
                appMaster = new AppVectorWorksADMaster(AppType.VectorWorks, productName + productVersion);
                ServiceClient.Singleton.Init(appMaster, ServiceClient.NewAppMirror);
                ServiceClient.Singleton.Begin(30, false);

                Assembly assembly = Assembly.GetExecutingAssembly();
            }
        }

        [ComVisible(true)]
        public void OnDocumentChanged(string fileName) {
            Log.Write("OnDocumentChanged: {0}", fileName);
            Evvirel.Export.m_scene_name = Path.GetFileName(fileName);

            if (!System.IO.Path.HasExtension(fileName))
                fileName += ".vwx";

            Evvirel.Export.m_file_path = fileName;

            if (appMaster != null)
                appMaster.PostAsBroadcast(new SMarkerApi() {
                    code = SMarkerApi.Code.MSG_REVEAL_FILE,
                    file_name = fileName,
                    result = 0
                });
            else
                Log.Write("It seems there was no initialization of the plugin before, appMaster is null");
        }

        /// <summary>
        /// Stores the host callbacks and selection flag in static fields for later use by OnExport
        /// and issue tracking, then asks the service to start an export. Any failure, including a
        /// missing client, is only logged.
        /// </summary>
        [ComVisible(true)]
        public void ShowExportDialog5(ExportCallback _exportCallback,
                                      ITOnMarkerViewCallback issueCallback, ITOn2dIssueCallback issue2dCallback,
                                      ProjectOriginCallback projectOriginCallback, bool isSelected) {
            m_projectOriginCallback = projectOriginCallback;
            m_exportCallback = _exportCallback;
            m_OnMarkerViewCallback = issueCallback;
            m_On2dIssueCallback = issue2dCallback;
            m_IsSelected = isSelected;
            Log.Write("OnShowExportDialog");
            try {
                var client = ServiceClient.Singleton.appMaster as AppCadMasterClient;
                client.CmdExport();
            } catch (Exception ex) {
                Log.WriteError("ShowExportDialog", ex);
            }
        }

        /// <summary>
        /// Called by OnExport with the JSON export parameters; the host then drives the export
        /// through the On* callbacks.
        /// </summary>
        public static ExportCallback m_exportCallback = null;
        public static ITOnMarkerViewCallback m_OnMarkerViewCallback = null;
        public static ITOn2dIssueCallback m_On2dIssueCallback = null;
        public static ProjectOriginCallback m_projectOriginCallback = null;
        private static VSHEETS vsheets = null;
        private static AppVectorWorksADMaster appMaster;
        private static ProgressBar s_exportProgress = null;
        /// <summary>
        /// Instance property backed by a static field, so every instance sees the same active bar;
        /// ProgressBar.End sets it back to null.
        /// </summary>
        public ProgressBar exportProgress {
            get => s_exportProgress;
            set { s_exportProgress = value; }
        }
        public Dispatcher dispatcher { get; private set; }
        /// <summary>
        /// Set to true by the first two rejection paths of OnExport.
        /// </summary>
        public bool onExportReceive = false;

        private static bool isPluginActivated = false;
        public  static VWBridge5 Instance;

        [ComVisible(true)]
        public void OnGetListOfViews(string json_source) {
            try {
                m_view_list = new List<string>();
                m_sheets_list = new List<string>();
                m_plans_list = new List<string>();

                LitJson.JsonData views = LitJson.JsonMapper.ToObject(json_source);
                for (int i = 0; i < views["VIEW"].Count; i++) {
                    m_view_list.Add((string)views["VIEW"][i]);
                }
                
                for(int i = 0; i < views["SHEETS"].Count; i++) {
                    m_sheets_list.Add((string)views["SHEETS"][i]);
                }
                
                for(int i = 0; i < views["PLANS2D"].Count; i++) {
                    m_plans_list.Add((string)views["PLANS2D"][i]);
                }
            } catch (Exception ex) {
                Log.WriteError("OnGetListOfViews", ex);
            }
        }

        [ComVisible(true)]
        public void OnStories(string jsonString) {
            try {
                const double sceneUnitsToMm = 304.8;
                var jStories = System.Text.Json.JsonSerializer.Deserialize<JStories>(jsonString);
                var levels = new List<LevelDef>();
                var storyNames = new HashSet<string>();
                foreach (var story in jStories.STORIES)
                {
                    var levelId = story.NAME;
                    if (storyNames.Contains(levelId))
                        continue;
                    storyNames.Add(levelId);
                    levels.Add(new LevelDef()
                    {
                        id = levelId,
                        name = levelId,
                        elevation = (float)(story.ELEVATION / sceneUnitsToMm)
                    });
                }
                var levelDefs = new LevelDefCollection() { levels = levels };
                Evvirel.Export.CurrentScenePart.AddLevels(levelDefs);
            } catch (Exception ex) {
                Log.WriteError("OnStories", ex);
            }
        }

        [ComVisible(true)]
        public void OnGrids(string json_source) {
            // Passes the raw JSON straight to the current scene part.
            Evvirel.Export.CurrentScenePart.AddGrids(json_source);
        }

        [ComVisible(true)]
        public int OnMesh(string json_source) {
            var m = System.Text.Json.JsonSerializer.Deserialize<JMeshSerial>(json_source);
            string level = "";

            Evvirel.Scene scene = Evvirel.Export.CurrentScenePart;

            double maxFarSceneDistScaledSquared = scene.MaxFarSceneDistScaledSquared;
            Mesh new_mesh = new Mesh(m, maxFarSceneDistScaledSquared);

            if (new_mesh.m_porps.ContainsKey("LevelName"))
                level = new_mesh.m_porps["LevelName"];
            else
                level = "NoLevel";

            string name = new_mesh.m_porps.ContainsKey("name") ? new_mesh.m_porps["name"] : "object";

            exportProgress.PerformStep(string.Format("Export: {0}", name));
            scene.AddMesh(level, new_mesh);

            return exportProgress.isCanceled ? 1 : 0;
        }

        [ComVisible(true)]
        public void OnViewPoints(string json_source) {
            // Uses vsheets and m_sceneId from the export in progress.
            ViewPoints.AddViewPoints(json_source, vsheets, m_sceneId);
        }

        [ComVisible(true)]
        public void OnSheets(string json_source) {
            // Needs the vsheets and m_export created by OnExport.
            vsheets.AddSheets(json_source, vsheets, m_sceneId, m_export);
        }

        [ComVisible(true)]
        public int OnSheetProgress(string sheet_name) {
            exportProgress.PerformStep(string.Format("Export sheet: {0}", sheet_name));
            return exportProgress.isCanceled ? 1 : 0;
        }

        [ComVisible(true)]
        public void OnFinish(bool isCancel) {
            m_export.project.planesExp = vsheets;
            Evvirel.Export.CurrentScenePart.AddLevelAndGridsToProject();
            Evvirel.Export.CurrentScenePart.SaveObjects();

            Utils.UpdatePreview(m_export.project);
            Previews_WaitUntilFinished(null);

            m_export.Close(exportProgress.isCanceled);
        }

        [ComVisible(true)]
        public void OnObjectEnd() {
        }

        [ComVisible(true)]
        public void OnLinkSettings() {
            var client = ServiceClient.Singleton.appMaster as AppCadMasterClient;
            client.CmdProjectLink();
            Trace.WriteLine(String.Format("OnShutdown"));
        }

        [ComVisible(true)]
        public void OnShutdown() {
            ServiceClient.Singleton.End();
            Trace.WriteLine(String.Format("OnShutdown"));
        }

        [ComVisible(true)]
        public void OnIssueTracker(ITOnMarkerViewCallback _itOnMarkerViewCallback, ITOn2dIssueCallback issue2dCallback) {
            m_OnMarkerViewCallback = _itOnMarkerViewCallback;
            m_On2dIssueCallback = issue2dCallback;
            var client = ServiceClient.Singleton.appMaster as AppCadMasterClient;
            client.CmdActivate();
        }

        [ComVisible(true)]
        public void OnNewIssue(ITOnMarkerViewCallback issueCallback,
                               ITOn2dIssueCallback issue2dCallback, string json_source) {
            m_OnMarkerViewCallback = issueCallback;
            m_On2dIssueCallback = issue2dCallback;
            Trace.WriteLine(String.Format("OnNewIssue from Vectorworks"));
            IssueTracker.OnNewIssueFromCAD(json_source);
        }

        [ComVisible(true)]
        public void OnProgressBarInit(int countObjects) {
            exportProgress.Maximum = countObjects;
        }
        /// <summary>
        /// Called by ProgressBar.End; does nothing here.
        /// </summary>
        public void ExitApp(bool isOk) {
        }

        /// <summary>
        /// Waits 500 ms, then asks the service to signal when previews are done, and polls the flag
        /// once per second. There is no time limit: it returns only after the callback has run. A
        /// non-null pb gets a waiting step on each poll; OnFinish passes null.
        /// </summary>
        public void Previews_WaitUntilFinished(ProgressBar pb) {
            bool finished = false;
            Thread.Sleep(500);
            var client = ServiceClient.Singleton.appMaster as AppCadMasterClient;
            client.CmdWaitPreview(() => { finished = true; });
            while (finished == false) {
                Thread.Sleep(1000);

                if (pb != null)
                    pb.Step(0f, PellaTia.Resources.WaitingForThumbnails);
            }
        }

        /// <summary>
        /// Switchback from a 3D view; errors are logged and the reply is OK either way.
        /// </summary>
        public PlainResponse From3d(From3d_Request request) {
            using (new ralveto.Utils.LogStopwatch("Processing From3d switchback:"))
            {
                try
                {
                    IssueTracker.OpMarkerView(request);
                }
                catch (Exception ex)
                {
                    SLog.Write("On SwitchbackSupporter, From3d exception: {0}", ex.ToString());
                }
            }

            return new PlainResponse() { Result = vim.Switchback.Result.OK };
        }

        public PlainResponse FromIssue(From3d_Request request) {
            using (new ralveto.Utils.LogStopwatch("Processing FromIssue switchback:"))
            {
                try {
                    IssueTracker.OpMarkerView(request);
                } catch (Exception ex) {
                    SLog.Write("On SwitchbackSupporter, FromIssue exception: {0}", ex.ToString());
                }
            }

            return new PlainResponse() { Result = vim.Switchback.Result.OK };
        }

        /// <summary>
        /// Converts a clash request into a From3d request with isolation turned off and reuses the
        /// marker view path.
        /// </summary>
        public PlainResponse FromClash(FromClash_Request request) {
            using (new ralveto.Utils.LogStopwatch("Processing FromClash switchback:"))
            {
                try {
                    IssueTracker.OpMarkerView(new From3d_Request() {
                        CommonArgs = request.CommonArgs,
                        Selected = request.Selected,
                        VisualOperation = request.VisualOperation,
                        IsolateSelected = false
                    });
                } catch (Exception ex) {
                    SLog.Write("On SwitchbackSupporter, FromClash exception: {0}", ex.ToString());
                }
            }

            return new PlainResponse() { Result = vim.Switchback.Result.OK };
        }

        /// <summary>
        /// Shows a 2D issue; errors are logged and the reply is always OK.
        /// </summary>
        public PlainResponse From2d(From2d_Request request) {
            using (new ralveto.Utils.LogStopwatch("Processing From2d switchback:"))
            {
                try {
                    IssueTracker.OnIssue2DShow(request);
                } catch (Exception ex) {
                    SLog.Write("On SwitchbackSupporter, From2d exception: {0}", ex.ToString());
                }
            }

            return new PlainResponse() { Result = vim.Switchback.Result.OK };
        }

        /// <summary>
        /// Filled by OnGetListOfViews and read by OnExport, OnGetViews and the sheet dialog.
        /// </summary>
        private static List<string> m_view_list;
        private static List<string> m_sheets_list;
        private static List<string> m_plans_list;
        private static ulong m_sceneId;
        private static bool m_IsSelected;
        private static Export m_export;
        private ExportArgs export_args;
        private string tmp_textures;

        /// <summary>
        /// Starts an export requested by the service. Only one runs at a time, marked by
        /// exportProgress being set. It creates the ProgressBar, which later answers through answer
        /// in End, then the Export and its sheet holder. It fills the JSON parameters and passes
        /// them to the host callback. Errors answer with res -3 and the exception text.
        /// </summary>
        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress) {
            SLog.Write("OnExport");
            SLog.Flush();
            JsonObject jsonObject = new JsonObject();
            // A second request while an export runs is refused at once without touching the
            // running one.
            if (exportProgress != null) {
                answer(ExportArgs.SerializeToBytes(new ExportArgs() {
                    res = -3,
                    error_message = "Protocol conflict"
                }));
                onExportReceive = true;

                return;
            }

            export_args = null;
            try {
                export_args = ExportArgs.Deserialize(data);
            } catch (Exception e) {
                string errorMessage = e.ToString();
                SLog.Write(errorMessage);
                answer(ExportArgs.SerializeToBytes(new ExportArgs() {
                    res = -3,
                    error_message = errorMessage
                }));
                onExportReceive = true;

                return;
            }

            try {
            // The bar is stored before Export is built, so a failure below can be undone by
            // clearing exportProgress.
            exportProgress = new ProgressBar(this, answer, progress);
            m_export = new Export(export_args, exportProgress);
            m_export.Init();

            vsheets = new VSHEETS(m_export.project);
            string sheet_folder = vsheets.SheetsBranchFolder;
            string thumb_folder = vsheets.ThumbnailsBranchFolder;

            jsonObject.Add("IS3DEXPORT", export_args.export_params.model3d);
            jsonObject.Add("ALL_VIEWS_EXPORT", export_args.export_params.views);
            jsonObject.Add("VIEW_FOR_EXPORT", export_args.export_params.view);
            jsonObject.Add("EXPORT_ONLY_SELECTED", export_args.only_selected);

            // The textures folder is deleted and recreated, so each export starts with an empty
            // folder.
            tmp_textures = Path.Combine(Path.GetTempPath(), "EvvirelTextures");
            MaterialDesc.m_merged_images = new HashSet<string>();

            if (Directory.Exists(tmp_textures))
                Directory.Delete(tmp_textures, true);

            Directory.CreateDirectory(tmp_textures);
            jsonObject.Add("TEXTURE_PATH", tmp_textures);

            jsonObject["PDF_PATH"] = sheet_folder;
            jsonObject["THUMB_PATH"] = thumb_folder;

            var sheets = new JsonArray();
            jsonObject["SHEETS"] = sheets; 

            jsonObject.Add("IS_ALL_SHEETS_EXPORT", export_args.export_params.all_sheets);
            jsonObject.Add("IS_SHEETS_EXPORT", export_args.export_params.sheets);
            jsonObject.Add("IsSheetBindingOnly", (export_args.export_params.exportFlags & ExportFlags.SheetBindingOnly) == ExportFlags.SheetBindingOnly);
            jsonObject.Add("IsExportGrid", export_args.export_params.grids);

            // Sheet list: with all_sheets and sheets set, every sheet from OnGetListOfViews is
            // used, or "none" when none were reported. With only sheets set and explicit names,
            // those names are used. Otherwise the list is just "none".
            if (export_args.export_params.all_sheets && export_args.export_params.sheets) {

                if (m_sheets_list == null || m_sheets_list.Count == 0) {
                    sheets.Add("none");
                } else {
                    foreach (var sh in m_sheets_list) {
                        sheets.Add(sh);
                    }
                }
            } else if (export_args.export_params.sheets && export_args.export_params.string_sheets != null) {
                foreach (var obj in export_args.export_params.string_sheets) {
                    sheets.Add(obj);
                }
            } else {
                sheets.Add("none");
            }

            // Without a 3D model, progress counts sheet entries, so the single "none" entry gives
            // Maximum 1.
            if (!export_args.export_params.model3d) {
                exportProgress.Maximum = sheets.Count;
            }

            // Hands control to the host, which reports back through the On* callbacks and
            // OnFinish.
            m_exportCallback(jsonObject.ToJsonString());
            } catch (Exception e) {
                string errorMessage = e.ToString();
                SLog.Write(errorMessage);
                // Cleared so that the next OnExport is not refused as a conflict.
                exportProgress = null;
                answer(ExportArgs.SerializeToBytes(new ExportArgs() {
                    res = -3,
                    error_message = errorMessage
                }));
            }
        }

        /// <summary>
        /// Lists known view names for the service, or a single "Current View" entry when none were
        /// reported.
        /// </summary>
        public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer) {
            SLog.Write("OnGetViews");
            var reply_msg = new ExportNightViewsAndWorksets();
            reply_msg.views = new List<ExportWorkset>();
            if (m_view_list != null && m_view_list.Count > 0) {
                foreach (var view_name in m_view_list) {
                    reply_msg.views.Add(new ExportWorkset() { name = view_name });
                }
            } else {
                reply_msg.views.Add(new ExportWorkset() { name = "Current View" });
            }

            answer(ExportNightViewsAndWorksets.SerializeToBytes(reply_msg));
        }

        public  void Unloading() { }

        /// <summary>
        /// Answers with the selection flag stored by the last ShowExportDialog5.
        /// </summary>
        public void OnIsSelected(AppCommon from, byte[] data, Action<byte[]> answer) {
            SLog.Write("OnIsSelected");
            answer(MsgArg.SerializeToBytes(new MsgArg() {
                asBool = new MsgArgBool() {
                    val = m_IsSelected
                }
            }));
        }

        /// <summary>
        /// Runs the sheet picker on the MarkersApp dispatcher and answers asynchronously. With no
        /// known sheets, the incoming parameters are echoed back unchanged. Otherwise, a Project
        /// tree with Sheets and Plans2D nodes is built, using each name as its own guid, and shown
        /// modally.
        /// </summary>
        public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer) {
            var args = vim.ExportSheetsDialog.Deserialize(data);
            var exportParams = args.export_params;

            MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => {
                if (MarkersApp.Instance == null)
                    return;

                if (m_sheets_list == null || m_sheets_list.Count == 0) {
                    var ldata = new vim.ExportSheetsDialog() {export_params = exportParams, is_cancel = false, is_prev = false};
                    answer(vim.ExportSheetsDialog.SerializeToBytes(ldata));
                    return;
                }

                var treeRoot = new SheetContainer("Project");
                var sheetsNode = new SheetContainer("Sheets");
                foreach (var sh in m_sheets_list) {
                    var s = new vim.SSheet(null, 0) { name = sh, guid = sh };
                    sheetsNode.Add(s);
                }

                var plans2DNode = new SheetContainer("Plans2D");
                foreach (var pl in m_plans_list) {
                    var s = new vim.SSheet(null, 0) { name = pl, guid = pl };
                    plans2DNode.Add(s);
                }

                treeRoot.Add(sheetsNode);
                treeRoot.Add(plans2DNode);
                var sheetsProvider = new SheetsProvider(treeRoot, exportParams, (HostApp.Id)HostApp.id);
                var sheetsWindow = new SheetsWindow(sheetsProvider);
                sheetsWindow.UpdateAvatar(args.avatarUrl);
                sheetsWindow.UpdateOnlineStatus(args.is_online);
                sheetsWindow.ShowDialog();
                // Passed by reference so the provider can report whether everything was chosen.
                bool selectAll = true;
                var selSheets = sheetsProvider.GetSelectedSheets(ref selectAll);
                // No selection clears both the names and the all-sheets flag; otherwise the chosen
                // names and the selectAll result are sent.
                if (selSheets.Count == 0) {
                    exportParams.string_sheets = null;
                    exportParams.all_sheets = false;
                } else {
                    exportParams.string_sheets = new List<string>(selSheets.Count);
                    foreach (var selSheet in selSheets) {
                        exportParams.string_sheets.Add(selSheet.name);
                    }
                    exportParams.all_sheets = selectAll;
                }

                var dialogData = new vim.ExportSheetsDialog() {export_params = exportParams, is_cancel = false, is_prev = false};
                answer(vim.ExportSheetsDialog.SerializeToBytes(dialogData));
            }));
        }
        /// <summary>
        /// Queues the report on the thread pool. A subject is built only for info reports and is
        /// null otherwise.
        /// </summary>
        private void doSendReport(StringBuilder error_sb, bool isInfo) {
            string product = "VectorWorks";
            string report_subject = isInfo ? ExceptionSubmit.MakeSubjectString(product) : null;
            ThreadPool.QueueUserWorkItem(_ => {
                ExceptionSubmit.Send(report_subject, error_sb.ToString(), product);
            });
        }
    }
}
