/*
 * Hosts the Tekla side of an RPC link with a companion app. The TeklaPlugin constructor registers
 * the host, an assembly resolver, logging and the shared service client, and each On… handler then
 * decodes a request and answers through the callback it is given. OnExport runs the 3D export on
 * its own thread with a ProgressBar stored statically on MarkersApp. While that field is set, any
 * further export request is refused, and after the export, IFC reference models found on disk are
 * sent to the peer for import. DoPartExport launches an external IFC importer, waits until it has
 * the file open, asks it to export, and then closes it. The switchback methods forward marker
 * requests to EvvirelPluginExport. TRACE is defined so that System.Diagnostics.Trace calls such as
 * the one in OnSheets are compiled in.
 */
#define TRACE
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using Tekla.Structures.Plugins;
using ObneRen;
using vim;
using amazon.lib;
using System.Windows.Documents;
using Tekla.Structures.Model.Operations;
using System.Windows.Threading;
using Operation = Tekla.Structures.Model.Operations.Operation;
using Part = Tekla.Structures.Model.Part;
using Tekla.Structures.Catalogs;
using PellaTia;
using System.Threading;
using Tekla.Structures.Drawing;
using System.Resources;
using System.Windows.Media;
using System.Reflection;
using DorviLin;
using SharedGui.Cads.Sheets.Views.Windows;
using SharedGui.ViewModels;
using SharedGui.Cads.Sheets.ViewModels;
using SharedGui.Cads.Sheets.Infrastructure.Interfaces;
using System.Linq;
using System.Text;
using vim.Switchback;
using Result = amazon.lib.Result;

namespace Evvirel 
{
    /// <summary>
    /// Static access point: other code reaches the running plugin and the current export progress
    /// through here without holding a TeklaPlugin reference.
    /// </summary>
    public class MarkersApp 
    {
        public static TeklaPlugin Instance
        {
            get { return TeklaPlugin.Instance; }
        }

        /// <summary>
        /// OnExport sets this and treats any non-null value as an export already in progress.
        /// </summary>
        public static ProgressBar exportProgress;
    }

    public class TeklaPlugin : IProgressBarHolder, DorviLin.ICadExporter, ISwitchbackSupporter, IPositioningsSupporter
    {
        /// <summary>
        /// Set by the constructor, so it points at the most recently constructed plugin.
        /// </summary>
        public static TeklaPlugin Instance;
        public static AppTeklaMaster appMaster;

        public ProgressBar exportProgress
        {
            get { return MarkersApp.exportProgress; }
            set { MarkersApp.exportProgress = value; }
        }
        public Dispatcher dispatcher { get; private set; }

        public void ExitApp(bool isOk)
        {
        }
        /// <summary>
        /// Set only on the two paths where OnExport rejects a request.
        /// </summary>
        public bool onExportReceive;
        ExportArgs export_args;

        public TeklaPlugin(EvvirelPluginExport EvvirelPlugin)
        {
            // The host is registered first, before any logging or service client setup that may
            // depend on the host id.
            HostApp.set(HostApp.Runtime.Unmanaged, HostApp.Id.Tekla);
            // Assemblies that the runtime cannot find are passed to this handler; it is hooked up
            // before the later calls load other assemblies.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveEmbeddedLocAssembly.GetEventHandler("EvvirelPlugin"));
            Instance = this;
        m_EvvirelPlugin = EvvirelPlugin;
            // Captures the dispatcher of the thread that constructs the plugin, exposed through
            // the dispatcher property.
            dispatcher = Dispatcher.CurrentDispatcher;
            ralveto.Utils.LogHelper.InitializeLog(HostApp.Id.Tekla.ToString());
            Log.Write("Tekla plugin revision: " + Tekla.Structures.TeklaStructuresInfo.GetCurrentProgramVersion());
            appMaster = new DorviLin.AppTeklaMaster(AppType.TeklaStructures, "Tekla Structures" + Tekla.Structures.TeklaStructuresInfo.GetCurrentProgramVersion());
            // Init binds the singleton to appMaster and must come before Begin.
            DorviLin.ServiceClient.Singleton.Init(appMaster, DorviLin.ServiceClient.NewAppMirror);
            DorviLin.ServiceClient.Singleton.Begin(30);

            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
        }

        /// <summary>
        /// Because this is async void, the caller cannot await it: control goes back to the caller
        /// at the first await, and any failure is only logged by the catch below.
        /// </summary>
        public async void ExportReferenceModels(AppCommon from, List<ReferenceModel> ref_models, ExportArgs current_args, ProgressBar pb)
        {
            try
            {
                List<vim.Rpc.Model> Models = new List<vim.Rpc.Model>();
                vim.Rpc.ImportModelsRequest models_request = new vim.Rpc.ImportModelsRequest();
                // Models come from two sources: IFC files listed by Export, placed with the
                // project base point, then visible Tekla reference models, each placed with its
                // own matrix.
                List<string> IFCModels = Export.GetIFCModels();
                foreach (string path in IFCModels)
                {
                    pb.PerformStep(String.Format("Export reference model {0}", Path.GetFileName(path)));
                    // If the project has no positioning, the identity transform is kept, so the
                    // model is placed unchanged.
                    var positioning = ProjectInfo.GetProjectBasePoint();                //получаем позиционирование из проэкта
                    var ProjectBasePoint = Transform_d.CreateIdentity();                //определяем трансформацию объекта
                    if (positioning != null)                                            //если позиционирование было получено
                    {
                        ProjectBasePoint = Utils.GetPositioning(positioning).Transform;     //...выбираем из списка позиционирований нужное и создаём трансформацию
                    }
                        
                    // Path.Combine returns the second argument unchanged when it is already
                    // absolute, so absolute entries bypass the model folder.
                    vim.Rpc.Model IfcModel = new vim.Rpc.Model
                    {
                        Path = Path.Combine(Utils.GetModelPath(), path),            //путь модели до основного директория 
                        ParentTransform = ProjectBasePoint                          //трансформация объекта
                    };
                    // Files that do not exist are skipped with no log entry; only added models are
                    // logged.
                    if (File.Exists(IfcModel.Path))
                    {
                        Log.Write("Reference Model was added to Export: " + IfcModel.Path);
                        Models.Add(IfcModel);
                    }
                }
                foreach (ReferenceModel rm in ref_models)
                {
                    // The extension check is case-insensitive, and only visible .ifc reference
                    // models are sent.
                    if (Path.GetExtension(rm.Filename).ToLower() == ".ifc" && rm.Visibility == ReferenceModel.VisibilityEnum.TRUE)
                    {
                        SceneReferenceLocation loc = Utils.GenerateReferenceModelMatrix(rm);
                        // Strips a leading ".\" so the path combines under the model folder.
                        // Example: ".\ref\a.ifc" becomes "ref\a.ifc".
                        string relativePath = rm.Filename.StartsWith(".\\") ? rm.Filename.Substring(2) : rm.Filename;
                        pb.PerformStep(String.Format("Export reference model {0}", Path.GetFileName(rm.Filename)));

                        // Rows 0–2 of the reference location become the X, Y and Z basis vectors
                        // and row 3 becomes the origin, which is a row-vector affine layout.
                        vim.Rpc.Model IfcModel = new vim.Rpc.Model
                        {
                            Path = Path.Combine(Utils.GetModelPath(), relativePath),
                            ParentTransform = new vim.Transform_d()
                            {
                                BasisX = new vim.Vector3d()
                                {
                                    x = loc.m00,
                                    y = loc.m01,
                                    z = loc.m02
                                },
                                BasisY = new vim.Vector3d()
                                {
                                    x = loc.m10,
                                    y = loc.m11,
                                    z = loc.m12
                                },
                                BasisZ = new vim.Vector3d()
                                {
                                    x = loc.m20,
                                    y = loc.m21,
                                    z = loc.m22
                                },
                                Orig = new vim.Vector3d()
                                {
                                    x = loc.m30,
                                    y = loc.m31,
                                    z = loc.m32
                                }
                            }
                        };
                        if (File.Exists(IfcModel.Path))
                        {
                            Log.Write("Reference Model was added to Export: " + IfcModel.Path);
                            Models.Add(IfcModel);
                        }
                    }
                }
                // The import request is sent only when at least one file was found; with an empty
                // list no RPC is made.
                if (Models.Count > 0)
                {
                    models_request.Models = Models;
                    await from.rpc.requestAsync("RpcRequest_DirectImport_ImportModels", vim.Rpc.ImportModelsRequest.SerializeToBytes(models_request));
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the RPC, is logged and not rethrown.
                Log.Write(String.Format("During Export of Reference Models exception occurred: {0}", ex));
            }
        }

        /// <summary>
        /// Blocks the calling thread: after an initial 500 ms pause it asks the master client to
        /// wait for previews, then polls once per second until the callback sets finished. Each
        /// poll steps the progress bar with zero progress.
        /// </summary>
        public void Previews_WaitUntilFinished(ProgressBar pb)
        {
            bool finished = false;
            Thread.Sleep(500);
            (DorviLin.ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdWaitPreview(
                () =>
                {
                    finished = true;
                }
                );

            while (!finished) {
                System.Threading.Thread.Sleep(1000);
                pb.Step(0f, PellaTia.Resources.WaitingForThumbnails, false);
            }
        }
    
        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            Log.Flush();
            // Guards against a second export while one is running: the caller gets a
            // ProtocolConflict reply and nothing else happens.
            if (MarkersApp.exportProgress != null)
            {
                answer.Invoke(ExportArgs.SerializeToBytes(new ExportArgs() { res = (int)DorviLin.RPC.Result.ProtocolConflict, error_message = "Protocol conflict" }));
                onExportReceive = true;
                return;
            }

            export_args = null;
            try
            {
                // A payload that cannot be deserialized is answered with ProtocolConflict and the
                // exception text, and no export starts.
                export_args = ExportArgs.Deserialize(data);
            }
            catch (Exception e)
            {
                string error_msg = e.ToString();
                Log.Write(error_msg);
                answer.Invoke(ExportArgs.SerializeToBytes(new ExportArgs() { res = (int)DorviLin.RPC.Result.ProtocolConflict, error_message = error_msg }));
                onExportReceive = true;
                return;
            }

           // The property setter stores this bar in MarkersApp.exportProgress, so from here on new
           // export requests are refused by the check above.
           exportProgress = new ProgressBar(this, answer, progress);

           // Runs on a separate thread (started below), so OnExport returns to the RPC caller
           // right away; progress and the final result go through the ProgressBar.
           void doAsync()
           {
                    ResultInfo res = ResultInfo.Ok;
                    StringBuilder error_sb = new StringBuilder();
                    Exception ex = null;

                    try
                    {
                        try
                        {
                            Export.DoExport(export_args, exportProgress);
                            // ExportReferenceModels is async void, so this call returns once its
                            // first await is reached and Close below may run before the import
                            // reply arrives.
                            ExportReferenceModels(from, Export.GetReferenceModels(), export_args, exportProgress);
                        }
                        finally
                        {
                            // Close runs even when DoExport throws, and it is told whether the
                            // user cancelled.
                            Export.Close(exportProgress.isCanceled);
                        }
                    }
                    catch (Exception oops)
                    {
                        ex = oops;
                        error_sb.AppendLine("ERROR while exporting : " + oops.ToString());
                        // The result carries only the exception message; the full exception text
                        // goes to error_sb for the log and the report.
                        res = new ResultInfo(Result.Exception, string.Format("Export 3D: exception: {0}", oops.Message));
                    }
                    finally
                    {
                        // End is called exactly once, with either ResultInfo.Ok or the exception
                        // result.
                        exportProgress.End(res);
                        if (error_sb.Length > 0)
                        {
                            Log.Write(error_sb.ToString());
                            // error_sb is filled only in the catch, which also sets ex, so on this
                            // path isInfo is false and the report is sent with a null subject.
                            doSendReport(error_sb, ex == null);
                        }
                    }
            } //doAsync()

            // A new Thread is a foreground thread by default, so the process keeps running until
            // the export completes.
            Thread thread = new Thread(doAsync);
            thread.Start();
        }

        /// <summary>
        /// Runs proc on a new thread and logs any exception it throws; an unhandled exception on a
        /// worker thread would otherwise end the process.
        /// </summary>
        void doThread(ThreadStart proc)
        {
            Thread load_thread = new Thread(new ThreadStart(() =>
            {
                try
                {
                    proc.Invoke();
                }
                catch (Exception e)
                {
                    Log.Write("{0}", e.ToString());
                }
            }));
            load_thread.Start();
        }

        /// <summary>
        /// Launches an external IFC importer on ifc_file, waits until it reports that file as its
        /// active document, asks it to run rpcPartExport with export_part_args, closes it, and
        /// reports the outcome through answer exactly once on each shown path.
        /// </summary>
        void DoPartExport(string ifc_file, ExportArgs export_part_args, DorviLin.RPC.ProgressAsync progress_async, Action<Result, string> answer)
        {
            // Logs the message before forwarding it; the success path and the importer-error path
            // call answer directly instead.
            Action<Result, string> do_answer = (Result res, string msg) => {
                Log.Write(msg);
                answer.Invoke(res, msg);
            };
                DorviLin.MsgArg margs = null;
                string impoter_location = null;
                string cad_ifc_importer_reg_key = "Software\\Evvirel SA\\Beldelin\\CADs\\ImportIFC";
                // The importer location is looked up under HKEY_CURRENT_USER first and then
                // HKEY_LOCAL_MACHINE; if it is empty in both, the call fails with ErrLaunchCad and
                // nothing is launched.
                impoter_location = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, cad_ifc_importer_reg_key, "Location");
                if (string.IsNullOrEmpty(impoter_location))
                {
                    impoter_location = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, cad_ifc_importer_reg_key, "Location");
                    if (string.IsNullOrEmpty(impoter_location))
                    {
                        string err = "Location 'ImportIFC' not found";
                        Log.Write(err);
                        answer.Invoke(Result.ErrLaunchCad, err);
                        return;
                    }
                }
                margs = new DorviLin.MsgArg();
                margs.asStrings = new DorviLin.MsgStrings() { list = new List<string>(2) };
                margs.asStrings.list.Add(impoter_location);
                // The file path is wrapped in quotes so that a path with spaces stays a single
                // command-line argument.
                margs.asStrings.list.Add(String.Format("\"{0}\"", ifc_file));

                DorviLin.ServiceClient.Singleton.appMaster.rpc.request((AppCommon)DorviLin.ServiceClient.Singleton.appMaster.appShare, "rpcRequestLaunchCad", DorviLin.MsgArg.SerializeToBytes(margs),
                    (DorviLin.RPC.Result res_launch, byte[] data_launch) =>
                    {
                        
                        // The reply is handled on a new thread, so the polling loop below does not
                        // run on the thread that delivered the reply.
                        doThread(() =>
                        {
                            if (res_launch != DorviLin.RPC.Result.Ok)
                            {
                                do_answer.Invoke(Result.ErrLaunchCad, String.Format("DoPartExport: Error launch {0} '{1}'", impoter_location, ifc_file));
                                return;
                            }

                            // A launch can succeed at the RPC level and still return a negative
                            // id, which is treated as a failed launch.
                            int LaunchCadID = DorviLin.MsgArgInt.Deserialize(data_launch).val;
                            if (LaunchCadID < 0)
                            {
                                do_answer.Invoke(Result.ErrLaunchCad, String.Format("DoPartExport: Error launch {0} '{1}'", impoter_location, ifc_file));
                                return;
                            }

                            AppCadMirrorClient appCad = DorviLin.ServiceClient.Singleton.GetApp(LaunchCadID) as AppCadMirrorClient;
                            Log.Write("DoPartExport: LoadingCad: {0}", DateTime.Now);
                            DateTime beginTime = DateTime.Now;

                            // The loop polls without sleeping until the importer's active document
                            // matches ifc_file case-insensitively, 60 minutes have passed, or the
                            // importer disconnects.
                            do
                            {
                                if (String.Equals(appCad.documentActive, ifc_file, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    Log.Write("DoPartExport: LoadedCad: {0}", DateTime.Now);
                                    appCad.rpc.task("rpcPartExport", ExportArgs.SerializeToBytes(export_part_args),
                                        (DorviLin.RPC.Result export_rpc_res, byte[] export_data) =>
                                        {
                                            doThread(() =>
                                            {
                                                // The launched importer is closed before its result
                                                // is inspected, so it is shut down whether the
                                                // export succeeded or failed, as long as it is still
                                                // connected.
                                                if (appCad.IsConnected)
                                                {
                                                    DorviLin.ServiceClient.Singleton.appMaster.rpc.action("rpcActionCloseCad",
                                                         DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg()
                                                         {
                                                             asInt = new DorviLin.MsgArgInt() { val = appCad.PeerID }
                                                         }),
                                                         (DorviLin.AppCommon)DorviLin.ServiceClient.Singleton.appMaster.appShare);
                                                    appCad = null;
                                                }

                                                if (export_rpc_res != DorviLin.RPC.Result.Ok)
                                                {
                                                    do_answer.Invoke(Result.RpcRequestError, String.Format("DoPartExport: {0} '{1}' RPC error: {2}", impoter_location, ifc_file, export_rpc_res));
                                                    return;
                                                }

                                                if (export_data == null)
                                                {
                                                    do_answer.Invoke(Result.WrongData, "DoPartExport: exporter return data == null");
                                                    return;
                                                }

                                                ExportArgs export_args = ExportArgs.Deserialize(export_data);

                                                // A non-zero res means failure. Cancellation is
                                                // checked first, so a user cancel is reported as
                                                // Cancel rather than as the importer's error code.
                                                if (export_args.res != 0)
                                                {
                                                    if (progress_async.isCancelRequest())
                                                    {
                                                        do_answer.Invoke(Result.Cancel, "DoPartExport: export canceled");
                                                        return;
                                                    }
                                                    Log.Write("DoPartExport: export error {0} '{1}' '{2}'", (Result)export_args.res, export_args.error_message, export_args.user_message);
                                                    // The importer's numeric code is passed through cast
                                                    // to Result.
                                                    answer.Invoke((Result)export_args.res, export_args.error_message);
                                                }
                                                else
                                                {
                                                    Log.Write("DoPartExport: EndedCad: {0}", DateTime.Now);
                                                    answer.Invoke(Result.Ok, null);
                                                }
                                            });
                                        }, progress_async);

                                    // Leaves the polling loop once the task has been sent; the
                                    // answer comes later from the task callback.
                                    return;
                                }
                                else if (DateTime.Now - beginTime > TimeSpan.FromMinutes(60))
                                {
                                    do_answer.Invoke(Result.Timeout, "DoPartExport: Timeout Cad loading scene");
                                    return;
                                }
                            } while (appCad.IsConnected);

                            // Reached only when the importer disconnected before it opened the
                            // file.
                            do_answer.Invoke(Result.ErrEndCad, "DoPartExport: Cad ended on open scene");
                        });
                    });
        }

        public void OnIsSelected(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            Log.Write("OnIsSelected");
            ModelObjectSelector Selector = new ModelObjectSelector();
            // True when at least one object is selected in the model.
            bool isSelected = Selector.GetSelectedObjects().GetSize() > 0;
            answer.Invoke(DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg() { asBool = new DorviLin.MsgArgBool() { val = isSelected } }));
        }

        public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            List<string> list = ViewPoints.GetViewListOfViewPoints();
            ExportNightViewsAndWorksets export_args = new ExportNightViewsAndWorksets();
            export_args.views = new List<ExportWorkset>();
            foreach (string v in list)
            {
                // Each viewpoint name becomes an ExportWorkset with only its name set.
                export_args.views.Add(new ExportWorkset() { name = v });
            }
            answer.Invoke(ExportNightViewsAndWorksets.SerializeToBytes(export_args));
        }

        public void Unloading()
        {
        }

        public void doShutdown()
        {
            DorviLin.ServiceClient.Singleton.End();
        }

        public void DocumentOpened(ModelInfo Info)
        {
            // Nothing is broadcast when ModelName is empty or whitespace.
            if (!String.IsNullOrWhiteSpace(Info.ModelName))
            {
                // Example: ModelPath "models\m" and ModelName "a.db1" give file_name
                // "models\m\a.db1" and model_name "a".
                appMaster.PostAsBroadcast(new vim.SMarkerApi() { file_name = Path.Combine(Info.ModelPath, Info.ModelName), model_name = Path.GetFileNameWithoutExtension(Info.ModelName), code = vim.SMarkerApi.Code.EVVIREL_DIRECT_API_PIPE_set_file, result = 0 });
            }
        }

        public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            try
            {
                var args = ExportSheetsDialog.Deserialize(data);
                var exportParams = args.export_params;

                // The dialog is queued at background priority on the current thread's dispatcher,
                // so OnSheets returns before the user responds and the answer is sent from inside
                // the queued action. Exceptions raised inside that action are not caught by this
                // try.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                SheetsProvider sheetsProvider = new SheetsProvider(Sheets.GetListSheets(), exportParams, vim.HostApp.id);
                var sheetsWindow = new SheetsWindow(sheetsProvider as IProvider);
                sheetsWindow.UpdateAvatar(args.avatarUrl);
                sheetsWindow.UpdateOnlineStatus(args.is_online);
                // ShowDialog blocks until the window closes; only a true result counts as
                // confirmation.
                bool? dialogResult = sheetsWindow.ShowDialog();

                bool allSheets = true;
                // allSheets starts as true and is passed by ref so the provider can clear it.
                List<SSheet> selSheets = sheetsProvider.GetSelectedSheets(ref allSheets);
                // An empty selection clears the sheet list and sets all_sheets to false.
                if (selSheets.Count() == 0)
                {
                    exportParams.string_sheets = null;
                    exportParams.all_sheets = false;
                }
                else
                {
                    // Selected sheets are sent by their guid strings, in the order the provider
                    // returned them.
                    exportParams.string_sheets = new List<String>(selSheets.Count);
                    foreach (SSheet gg in selSheets)
                    {
                        exportParams.string_sheets.Add(gg.guid);
                    }
                    exportParams.all_sheets = allSheets;
                }

                SheetsWindowViewModel model = sheetsWindow.DataContext as SheetsWindowViewModel;
                // If the window's DataContext is not a SheetsWindowViewModel, no answer is sent.
                if (model == null)
                    return;

                // is_cancel is true for a false or null dialog result; is_prev comes from the view
                // model.
                var res = new ExportSheetsDialog()
                {
                    export_params = exportParams,
                    is_cancel = dialogResult != true,
                    is_prev = model.Prev
                };

                answer.Invoke(ExportSheetsDialog.SerializeToBytes(res));
                }));
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError($"OnSheets: {e.Message}, stack: {e.StackTrace}");
            }
        }

        public void OnGetFileDesc(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            Log.Write("OnGetFileDesc");

            List<String> PropsList = Utils.GetExternalPropSetsFiles();
            // The property-set file paths are joined with ';'. The key is added only when the
            // joined string is non-empty, so with no files the reply is built from an empty
            // dictionary.
            string PropsString = String.Join(";", PropsList);
            Dictionary<string, string> dict = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(PropsString))
                dict.Add("PROPERTY_SET_PATHS", PropsString);

            var reply = vim.ObjectDescripData.FromDictionary(dict);
            // If FromDictionary returns null, the caller gets null instead of bytes.
            answer.Invoke(reply != null ? ObjectDescripData.SerializeToBytes(reply) : null);
        }

        void doSendReport(StringBuilder error_sb, bool isInfo)
        {
            string product = "Tekla ";
            // A subject is built only for informational reports; error reports pass null.
            var report_subject = isInfo ? ralveto.ExceptionSubmit.MakeSubjectString(product) : null;

            // Sending is queued on the thread pool so the export thread does not wait for the
            // submission.
            ThreadPool.QueueUserWorkItem(
            (_state) =>
            {
                ralveto.ExceptionSubmit.Send(report_subject, error_sb.ToString(), product);
            });
        }

        /// <summary>
        /// Forwards the marker request with the flag set to false; any exception is logged and the
        /// peer still receives OK.
        /// </summary>
        public PlainResponse From3d(From3d_Request request)
        {
            using (var stopwatch = new ralveto.Utils.LogStopwatch("Processing From3d switchback:", null))
            {
                try
                {
                    m_EvvirelPlugin.OnShowMarker(request, false);
                }
                catch (Exception ex)
                {
                    amazon.lib.Log.Write($"On SwitchbackSupporter, From3d exception: {ex}");
                }

                return new PlainResponse() { Result = vim.Switchback.Result.OK };
            }
        }

        /// <summary>
        /// Handled the same way as From3d: the same handler and flag, and OK is always returned.
        /// </summary>
        public PlainResponse FromIssue(From3d_Request request)
        {
            using (var stopwatch = new ralveto.Utils.LogStopwatch("Processing FromIssue switchback:", null))
            {
                try
                {
                    m_EvvirelPlugin.OnShowMarker(request, false);
                }
                catch (Exception ex)
                {
                    amazon.lib.Log.Write($"On SwitchbackSupporter, FromIssue exception: {ex}");
                }

                return new PlainResponse() { Result = vim.Switchback.Result.OK };
            }
        }

        /// <summary>
        /// Copies only CommonArgs, VisualOperation and Selected into a From3d_Request and calls the
        /// marker handler with the flag set to true, which is the only caller here that passes
        /// true.
        /// </summary>
        public PlainResponse FromClash(FromClash_Request request)
        {
            using (new ralveto.Utils.LogStopwatch("Processing FromClash switchback:", null))
            {
                try
                {
                    var toSend = new From3d_Request()
                    {
                        CommonArgs = request.CommonArgs,
                        VisualOperation = request.VisualOperation,
                        Selected = request.Selected
                    };

                    m_EvvirelPlugin.OnShowMarker(toSend, true);
                }
                catch (Exception ex)
                {
                    amazon.lib.Log.Write($"On SwitchbackSupporter, FromClash exception: {ex}");
                }
                
                return new PlainResponse() { Result = vim.Switchback.Result.OK };
            }
        }

        /// <summary>
        /// Forwards to the 2D issue handler; exceptions are logged and OK is still returned.
        /// </summary>
        public PlainResponse From2d(From2d_Request request)
        {
            using (new ralveto.Utils.LogStopwatch("Processing From2d switchback:", null))
            {
                try
                {
                    m_EvvirelPlugin.OnIssue2DShow(request);
                }
                catch (Exception ex)
                {
                    amazon.lib.Log.Write($"On SwitchbackSupporter, From2d exception: {ex}");
                }

                return new PlainResponse() { Result = vim.Switchback.Result.OK };
            }
        }

        public Positionings RpcGetCustomPositionings(CustomPositioningsRequest request)
        {
            // Materializes the custom positionings into a list for the reply.
            return new Positionings() { list = Utils.GetCustomPositionings().ToList() };
        }
        private EvvirelPluginExport m_EvvirelPlugin;
    }
}
