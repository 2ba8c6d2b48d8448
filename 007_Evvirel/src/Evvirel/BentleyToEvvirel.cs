/*
 * Plugin object that links MicroStation to a DorviLin service client and answers its requests. The
 * constructor sets the host id, hooks an assembly resolver and starts logging. It then works out
 * the product family and version and starts the service client with an AppBentleyCADMaster. Most
 * On* methods serialise a reply and hand it to the answer callback. OnExport runs one export at a
 * time, using the static progress bar as its guard, and OnSheets shows the sheet picker through a
 * dispatcher. The Switchback handlers open issue or clash views through IssueTracker, log any
 * failure and report Ok.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using amazon.lib;

using Bentley.DgnPlatformNET;
using Bentley.MstnPlatformNET;
using Bentley.MstnPlatformNET.InteropServices;
using Bentley.GeometryNET;
using Bentley.GeometryNET.Structs;
using Bentley.DgnPlatformNET.Elements;


using DorviLin;
using vim;
using Switchback = vim.Switchback;
using ralveto;
using static ralveto.Utils;

namespace Evvirel
{
    public class BentleyToEvvirel : IProgressBarHolder, ICadExporter, vim.Switchback.ISwitchbackSupporter
    {
        /// <summary>
        /// Static handle to the most recently constructed instance.
        /// </summary>
        public static BentleyToEvvirel Instance;
        static DorviLin.AppBentleyCADMaster appMaster;
        public Dispatcher dispatcher { get; private set; }
        /// <summary>
        /// Static behind an instance property; OnExport treats a non-null value as an export
        /// already running.
        /// </summary>
        private static ProgressBar s_exportProgress;
        public ProgressBar exportProgress
        {
            get { return s_exportProgress; }
            set { s_exportProgress = value; }
        }
        public readonly MicroStationFamily MicrostationFamily;

        public BentleyToEvvirel()
        {
            // Host id is set first, before the rest of the setup runs.
            vim.HostApp.set(vim.HostApp.Runtime.CLR, vim.HostApp.Id.Bentley);

            // Hooked before any resource lookup so the localized resource assembly embedded in
            // CyteTra can be found.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedLocAssembly.GetEventHandler("CyteTra");

            Instance = this;
            // The Dispatcher of the thread that constructs the plugin.
            dispatcher = Dispatcher.CurrentDispatcher;
            LogHelper.InitializeLog("Bentley Microstation", null, null, null, null, "{0}_{1}.log");

            string app_name = Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp.Name;
            MicrostationFamily = GetMicroStationFamily(app_name);
            Log.Write("{0} {1}", app_name, Utilities.ComApp.Version);
            
            GetVersionViaCOMM(out string minor, out string major);
            string app_name_ver = app_name + " " + minor + "." + major;
            Log.Write("Evvirel CAD-Master name: " + app_name_ver);
            appMaster = new DorviLin.AppBentleyCADMaster(app_name_ver);
            // The service client is started only after appMaster exists; OnModelRefActivated_del
            // also broadcasts through appMaster.
            DorviLin.ServiceClient.Singleton.Init(appMaster, DorviLin.ServiceClient.NewAppMirror);
            DorviLin.ServiceClient.Singleton.Begin(30, false);

            var assembly = Assembly.GetExecutingAssembly();
        }

        /// <summary>
        /// Matches substrings of the COM application name in this order: OpenBuildingsDesigner,
        /// OpenRoadsDesigner, OpenRailDesigner; any other name means plain MicroStation. The enum
        /// member names are the search strings, so renaming a member changes detection.
        /// </summary>
        private static MicroStationFamily GetMicroStationFamily(string appName)
        {
            if (appName.Contains(MicroStationFamily.OpenBuildingsDesigner.ToString()))
                return MicroStationFamily.OpenBuildingsDesigner;
            if (appName.Contains(MicroStationFamily.OpenRoadsDesigner.ToString()))
                return MicroStationFamily.OpenRoadsDesigner;
            if(appName.Contains(MicroStationFamily.OpenRailDesigner.ToString()))
                return MicroStationFamily.OpenRailDesigner;
            return MicroStationFamily.MicroStation;
        }
        /// <summary>
        /// Reads the file version of the ustation assembly. On any failure it logs, leaves both
        /// values at 0 and returns false.
        /// </summary>
        private static bool GetMicrostationCoreVersion(out int major, out int minor)
        {
            major = minor = 0;
            try
            {
                var q = Assembly.Load("ustation");
                var fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(q.Location);
                major = fileVersionInfo.FileMajorPart;
                minor = fileVersionInfo.FileMinorPart;
                return true;
            }
            catch (Exception e) { Log.Write(string.Format("On GetVersion exception occurred: {0}", e)); }
            return false;
        }
        /// <summary>
        /// Strips a leading "Version " (8 characters) and splits on dots, so "Version 10.16.2" puts
        /// "10" in the first out parameter and "16" in the second. With a single part such as "10",
        /// indexing part 1 throws inside the try and the second parameter keeps "0".
        /// </summary>
        private void GetVersionViaCOMM(out string major, out string minor)
        {
            major = minor = "0";
            try
            {
                var version = Utilities.ComApp.Version.StartsWith("Version ") ? Utilities.ComApp.Version.Substring(8) : Utilities.ComApp.Version;
                var versionParts = version.Split('.');
                major = versionParts[0];
                minor = versionParts[1];
            }
            catch (Exception e) { Log.Write(string.Format("On GetVersion exception occurred: {0}", e)); }
        }

        /// <summary>
        /// A request that arrives while exportProgress is set is refused with res -3, and an
        /// undecodable request gets res -3 with the exception text. Otherwise a progress bar is
        /// created, and finally ends it with Ok or the exception's message.
        /// </summary>
        public void OnExport(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            Log.Write("OnExport");
            Log.Flush();
            if (exportProgress != null)
            {
                answer(vim.ExportArgs.SerializeToBytes(
                    new vim.ExportArgs { res = -3, error_message = "Protocol conflict" }));
                return;
            }

            vim.ExportArgs exportArgs = null;
            try
            {
                exportArgs = vim.ExportArgs.Deserialize(data);
            }
            catch (Exception e)
            {
                string err = e.ToString();
                Log.Write(err);
                answer(vim.ExportArgs.SerializeToBytes(
                    new vim.ExportArgs { res = -3, error_message = err }));
                return;
            }

            // The answer callback goes to the progress bar, and this method makes no direct answer
            // call after this point.
            exportProgress = new ProgressBar(this, answer, progress);
            ResultInfo result = ResultInfo.Ok;
            try
            {
                // Exceptions are logged and not rethrown; the finally block ends the progress bar
                // with the exception's message as the error.
                Export.DoExport(exportArgs, exportProgress);
            }
            catch (Exception e)
            {
                Log.Write(string.Format("OnExport exception occurred: {0}", e));
                result = new ResultInfo(Result.Exception, e.Message);
            }
            finally
            {
                if (exportProgress != null)
                    exportProgress.End(result);
            }
        }

        /// <summary>
        /// Replies true when MicroStation's selection set holds at least one element.
        /// </summary>
        public void OnIsSelected(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            Log.Write("OnIsSelected");
            bool hasSelections = SelectionSetManager.NumSelected() != 0;
            answer(MsgArg.SerializeToBytes(new MsgArg { asBool = new MsgArgBool { val = hasSelections } }));
        }        

        /// <summary>
        /// Uses the session's active model rather than newModelRef and broadcasts its file name as
        /// a document-activation marker; a model with no file sends nothing.
        /// </summary>
        public void OnModelRefActivated_del(Bentley.DgnPlatformNET.DgnModelRef newModelRef, DgnModelRef oldModelRef)        
        {
            var m_dgnModelRef = Session.Instance.GetActiveDgnModel();
            DgnFile m_dgnFile = m_dgnModelRef.GetDgnFile();
            if (m_dgnFile != null)
            {
                string m_wsetFileName = m_dgnFile.GetFileName();
                Log.Write("OnMoodelActivated: " + m_wsetFileName);
                if (appMaster != null)
                {
                    appMaster.PostAsBroadcast(
                        new SMarkerApi() { code = SMarkerApi.Code.OnDocumentActivate, file_name = m_wsetFileName, result = 0 });
                }
                else
                {
                    // must never hapen but...
                    Log.Write("It seems there was no initialization of the plugin before, appMaster is null");
                }
            }
        }
        /// <summary>
        /// An empty view list gets a single entry named "Current View", so the reply always holds
        /// at least one view.
        /// </summary>
        public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            Log.Write("OnGetViews");
            var m_ExportNightViewsAndWorksets = ViewPoints.GetListOfView();
            if (m_ExportNightViewsAndWorksets.views.Count == 0)
            {
                m_ExportNightViewsAndWorksets.views.Add(new vim.ExportWorkset { name = "Current View" });
            }
            answer(ExportNightViewsAndWorksets.SerializeToBytes(m_ExportNightViewsAndWorksets));
        }

        /// <summary>
        /// A failure is logged and answered with null rather than an error message.
        /// </summary>
        public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            Log.Write("OnGetMergeData");
            vim.CadMergeData cmd = null;
            try
            {
                cmd = MicroStationLinkMerger.GetMergeData();
            }
            catch (System.Exception e) { Log.Write(string.Format("OnGetMergeData exception: {0}", e)); }
            answer(cmd != null ? vim.CadMergeData.SerializeToBytes(cmd) : null);
        }

        /// <summary>
        /// Answers with a file description built from an empty dictionary, or null if
        /// FromDictionary returns null.
        /// </summary>
        public void OnGetFileDesc(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            Log.Write("OnGetFileDesc");
            var d = new Dictionary<string, string>();
            var file_desc_data = vim.ObjectDescripData.FromDictionary(d);
            answer(file_desc_data != null ? vim.ObjectDescripData.SerializeToBytes(file_desc_data) : null);
        }

        /// <summary>
        /// The request is decoded on the calling thread, but the window and the reply run later on
        /// MarkersApp's dispatcher, so OnSheets returns before answer is called.
        /// </summary>
        public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var exportSheetsDialog = vim.ExportSheetsDialog.Deserialize(data);
            vim.ExportParams exportParams = exportSheetsDialog.export_params;
            MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new System.Action(() =>
            {
                // If the app is gone by the time the queued action runs, no answer is sent.
                if (MarkersApp.Instance == null)
                    return;

                var sheets_provider = new BenlteySheets(null);
                // A null sheet list skips the dialog and replies with the sheet selection cleared.
                var sheetsList = BenlteySheets.GetSheetList();
                if (sheetsList != null)
                {
                    var model_sheets_provaider=new SheetsProvider(sheetsList, exportParams, vim.HostApp.id);
                    var sheetsWindow = new SharedGui.Cads.Sheets.Views.Windows.SheetsWindow(model_sheets_provaider);
                    sheetsWindow.UpdateAvatar(exportSheetsDialog.avatarUrl);
                    sheetsWindow.UpdateOnlineStatus(exportSheetsDialog.is_online);
                    // ShowDialog blocks until the window closes; the selection is read afterwards.
                    sheetsWindow.ShowDialog();
                    // Starts as true; GetSelectedSheets can change it through ref.
                    bool is_all_sheets = true;
                    List<vim.SSheet> selected_sheets = model_sheets_provaider.GetSelectedSheets(ref is_all_sheets);
                    if (selected_sheets.Count == 0)
                        exportParams.string_sheets = null;
                    else
                    {
                        exportParams.string_sheets = new List<string>(selected_sheets.Count);
                        foreach (var sheet in selected_sheets)
                            exportParams.string_sheets.Add(sheet.TempFilePath + "|" + sheet.name);
                    }

                    exportParams.all_sheets = is_all_sheets;
                    exportParams.sheets_from_linked_docs = false;

                    var datacontext = sheetsWindow.DataContext as SharedGui.Cads.Sheets.ViewModels.SheetsWindowViewModel;
                    // A reply is sent only when the DataContext is a SheetsWindowViewModel, with
                    // is_prev taken from its Prev and is_cancel always false; otherwise nothing is
                    // answered.
                    if (datacontext != null)

                    {
                        var res = new vim.ExportSheetsDialog
                        {
                            export_params = exportParams,
                            is_cancel = false,
                            is_prev = datacontext.Prev,
                        };
                    answer(vim.ExportSheetsDialog.SerializeToBytes(res));
                }
                }
                else
                {
                    // int_sheets is cleared only in this branch.
                    exportParams.all_sheets = false;
                    exportParams.int_sheets = null;
                    exportParams.string_sheets = null;
                    vim.ExportSheetsDialog res = new vim.ExportSheetsDialog
                    {
                        export_params = exportParams,
                        is_cancel = false,
                        is_prev = false,
                    };
                    answer(vim.ExportSheetsDialog.SerializeToBytes(res));
                }
            }));

        }

        /// <summary>
        /// Only a scheduled (is_night) export closes MicroStation, by sending the quit key-in,
        /// whatever the value of isOk.
        /// </summary>
        public void ExitApp(bool isOk)
        {
            if (Export.exportArgs?.is_night == true)
            {
                Log.Write("Close MicroStation after Scheduled export.");
                Session.Instance.Keyin("quit");
            }
        }
        
        /// <summary>
        /// Each Switchback handler times itself with LogStopwatch, logs any exception and always
        /// returns Ok, so a failure never reaches the caller.
        /// </summary>
        public vim.Switchback.PlainResponse From3d(vim.Switchback.From3d_Request request)
        {
            using (new LogStopwatch("Processing From3d switchback:", null, true, true))
            {
                try
                {
                    IssueTracker.OpMarkerView(request);
                }
                catch (Exception e) { Log.Write(string.Format("On SwitchbackSupporter, From3d exception: {0}", e)); }
            }
            return new Switchback.PlainResponse() { Result = vim.Switchback.Result.Ok };
        }

        /// <summary>
        /// Handled in the same way as From3d, with the same IssueTracker call.
        /// </summary>
        public vim.Switchback.PlainResponse FromIssue(vim.Switchback.From3d_Request request)
        {
            using (new LogStopwatch("Processing FromIssue switchback:", null, true, true))
            {
                try
                {
                    IssueTracker.OpMarkerView(request);
                }
                catch (Exception e) { Log.Write(string.Format("On SwitchbackSupporter, FromIssue exception: {0}", e)); }
            }
            return new Switchback.PlainResponse() { Result = vim.Switchback.Result.Ok };
        }
        
        /// <summary>
        /// A clash request becomes a 3D request carrying its common args, selection and visual
        /// operation, with IsolateSelected forced to false.
        /// </summary>
        public vim.Switchback.PlainResponse FromClash(vim.Switchback.FromClash_Request request)
        {
            using (new LogStopwatch("Processing FromClash switchback:", null, true, true))
            {
                try
                {
                    var request2 = new vim.Switchback.From3d_Request()
                    {
                        CommonArgs = request.CommonArgs,
                        Selected = request.Selected,
                        VisualOperation = request.VisualOperation,
                        IsolateSelected = false
                    };
                    IssueTracker.OpMarkerView(request2);
                }
                catch (Exception e) { Log.Write(string.Format("On SwitchbackSupporter, FromClash exception: {0}", e)); }
            }
            return new Switchback.PlainResponse() { Result = vim.Switchback.Result.Ok };
        }

        /// <summary>
        /// 2D requests go to OnIssue2DShow rather than OpMarkerView.
        /// </summary>
        public vim.Switchback.PlainResponse From2d(vim.Switchback.From2d_Request request)
        {
            using (new LogStopwatch("Processing From2d switchback:", null, true, true))
            {
                try
                {
                    IssueTracker.OnIssue2DShow(request);
                }
                catch (Exception e) { Log.Write(string.Format("On SwitchbackSupporter, From2d exception: {0}", e)); }
            }
            return new Switchback.PlainResponse() { Result = vim.Switchback.Result.Ok };
        }
    }
}
