/*
 * Runs a windowless desktop importer for one RVM file, driven by remote requests over the router
 * connection. At startup the service link is opened. Once it is connected, an Importer takes the
 * file path from the first argument and broadcasts that the document is open. An export request
 * deserializes its arguments, loads the file with a progress bar, and reports collected errors.
 * Export holds the scene being built in static state, closes the scene and project, and adds the
 * home viewpoint. AttributesParser reads a companion attribute file into a tree for property
 * lookup by branch name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using amazon.lib;
using PellaTia;
using LitJson;
using Evvirel;
using DorviLin;
using ralveto;
using static ralveto.Utils;
using vimexp;
using vim;

namespace ImportRVM {
public class App : System.Windows.Application {
    public Importer? importer;

    /// <summary>
    /// Marks the exception handled so the app keeps running, then sends the report, with the full
    /// log appended, through the main thread action queue.
    /// </summary>
    void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
        var errorMessage = e.Exception.ToString();
        Log.Write("Dispatcher_UnhandledException: {0}", errorMessage);
        Log.Flush();
        e.Handled = true;
        MainThreadActions.Add(() => {
            errorMessage += Log.FullLog();
            string? device_id = GlobalConfig.DeviceId;
            ExceptionSubmit.Send("ImportIFC UnhandledException", errorMessage, "editor", "1.0", device_id);
        });
    }
    

    protected override void OnStartup(StartupEventArgs e) {
        // Explicit shutdown lets the process run with no window; it ends only through DoExit.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
        Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
        HostApp.set(HostApp.Runtime.PC, HostApp.Id.RVM);
        LogHelper.InitializeLog("RVM_Import", null, null, null, null, "{0}_{1}.log");

        SLog.Write("RVM plugin revizion: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);
        // Init must come before Begin so the master and the router handlers are set before
        // connecting.
        ServiceClient.Singleton.Init(new AppMaster(), ServiceClient.NewAppMirror);
        ServiceClient.Singleton.Begin();
        // Queued on the dispatcher so startup returns first; if no connection comes within the
        // timeout, the app exits with -1.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => {
            if (ServiceClient.Singleton.WaitConnect()) {
                importer = new Importer(e.Args);
                return;
            }
            DoExit(-1);
        }));
    }

    protected override void OnExit(ExitEventArgs e) {
        ServiceClient.Singleton.End();
    }

    public void DoExit(int exitCode) {
        Shutdown(exitCode);
    }
}

public class Importer: IProgressBarHolder {
    public ProgressBar exportProgress { get; set; }

    string imported_file_path;
    
    /// <summary>
    /// An info report gets a subject line; an error report passes null as the subject.
    /// </summary>
    void doSendReport(StringBuilder error_sb, bool isInfo) {
        string prefix = "RVM import";
        ExceptionSubmit.Send(isInfo ? ExceptionSubmit.MakeSubjectString(prefix, true) : null, error_sb.ToString(), prefix, null, null, true);
    }

    void DoExport(string file_path, ExportArgs exportArgs, ProgressBar pb) {
        DorviLin.SLog.Flush();
        // The braces end the stopwatch scope, so only the load itself is timed.
        ResultInfo result; {
        using var timer = ralveto.Utils.LogStopwatch.New("DoExport");
        result = RVMLoader.LoadRVM(exportArgs, file_path, pb);
        }
        StringBuilder error_sb = new StringBuilder();
        // Logged errors are gathered even on success, so warnings can produce an info report.
        Log.GetErrorsString(error_sb);
        if (!result.IsSucceeded) {
            error_sb.AppendLine(result.ToString());
            if (result.ex != null)
                error_sb.AppendLine(result.ex.Message);
        }
        // Errors are cleared so a later export does not report them again.
        Log.ClearErrors();
        if (error_sb.Length > 0)
            doSendReport(error_sb, result.ex == null);
        pb.End(result);
    }

    ///implementation of rmi protocol////////

    public Importer(string[] args) {
        // A nonzero handle is hidden; ShowWindow with 0 hides the window.
        IntPtr handle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
        if (handle != IntPtr.Zero) {
            ShowWindow(handle, 0);
        }
        // Throws if no arguments were passed; the first argument is the file to import.
        imported_file_path = args[0];
        var msg = new vim.SMarkerApi {
            code = SMarkerApi.Code.OnDocumentOpened,
            file_name = imported_file_path,
            result = 0
        };
        ((AppMaster)ServiceClient.Singleton.appMaster).PostAsBroadcast(msg);
    }
    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    /// <summary>
    /// Runs on the UI dispatcher. Only one export is allowed per process, and a second request, or
    /// data that fails to deserialize, is answered with res -3 and the app exits. Otherwise the
    /// progress bar that wraps answer and progress is created and the export runs.
    /// </summary>
    public void OnExport(AppCommon from, byte[] data, System.Action<byte[]> answer, ProgressAsyncInterface progress) {
        System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => {
            if (exportProgress != null) {
                answer(ExportArgs.SerializeToBytes(new ExportArgs() {
                    res = -3,
                    error_message = "Protocol conflict",
                }));
                (Application.Current as App).DoExit(-1);
                return;
            }
            ExportArgs exportArgs = null;
            try {
                exportArgs = ExportArgs.Deserialize(data);
            }
            catch (Exception exception) {
                string errorMessage = exception.ToString();
                SLog.Write(errorMessage);
                answer(ExportArgs.SerializeToBytes(new ExportArgs() {
                    res = -3,
                    error_message = errorMessage,
                }));
                (Application.Current as App).DoExit(-1);
                return;
            }
            exportProgress = new ProgressBar(this, answer, progress);
            DoExport(imported_file_path, exportArgs, exportProgress);
        }));
    }
    /// <summary>
    /// Same checks and flow as OnExport, but it runs on the calling thread instead of the
    /// dispatcher.
    /// </summary>
    public void OnPartExport(AppCommon from, byte[] data, System.Action<byte[]> answer, ProgressAsyncInterface progress) {
        if (exportProgress != null) {
            answer(ExportArgs.SerializeToBytes(new ExportArgs() {
                res = -3,
                error_message = "Protocol conflict",
            }));
            (Application.Current as App).DoExit(-1);
            return;
        }
        ExportArgs exportArgs = null;
        try {
            exportArgs = ExportArgs.Deserialize(data);
        }
        catch (Exception exception) {
            string errorMessage = exception.ToString();
            SLog.Write(errorMessage);
            answer(ExportArgs.SerializeToBytes(new ExportArgs() {
                res = -3,
                error_message = errorMessage,
            }));
            (Application.Current as App).DoExit(-1);
            return;
        }
        exportProgress = new ProgressBar(this, answer, progress);
        DoExport(imported_file_path, exportArgs, exportProgress);
    }

    public void OnActionExit(AppCommon from, byte[] data) {
        System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => {
            (Application.Current as App).DoExit(-1);
        }));
    }

    /// <summary>
    /// Exit code 0 on success, -1 otherwise, applied on the dispatcher thread.
    /// </summary>
    public void ExitApp(bool isOk) {
        System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() => {
            (Application.Current as App).DoExit(isOk ? 0 : -1);
        }));
    }
}

/// <summary>
/// Builds a tree from an attribute file. NEW opens a child of the current node, END returns to the
/// parent, and any other line adds properties to the current node.
/// </summary>
public class AttributesParser {
    private const string AttNew = "NEW";
    private const string AttEnd = "END";
    public const string AttBranch = "BRANCH";

    private const string BranchMarker = "of BRANCH ";
    
    private RvmAttribute? _rootAttribute;
    private RvmAttribute? _currentAttribute;
    
    private string? AttributeFilePath { get; set; }

    public AttributesParser(string filePath) {
        // Prefers the .att file and falls back to .txt; the path is null when neither exists.
        var attFile = Path.ChangeExtension(filePath, ".att");
        var txtFile = Path.ChangeExtension(filePath, "txt");
        AttributeFilePath = File.Exists(attFile) ? attFile : File.Exists(txtFile) ? txtFile : null;
    }

    public bool IsAttributeFileExist => AttributeFilePath != null;

    public void Parse() {
        using var timer = ralveto.Utils.LogStopwatch.New("Parse attributes file: " + AttributeFilePath);
        try {
            using var sr = new StreamReader(AttributeFilePath);
            // A synthetic root holds all top-level nodes.
            _rootAttribute = new RvmAttribute(new []{ AttNew, "Root" }, null);
            _currentAttribute = _rootAttribute;

            string currentLine;
            while ((currentLine = sr.ReadLine()) != null) {
                // Columns are split on spaces, so runs of spaces collapse, and blank lines are
                // skipped.
                var columns = currentLine.Split(new[]{ ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (columns.Length == 0)
                    continue;

                switch (columns[0]) {
                case AttNew: {
                        var newRvmAttribute = new RvmAttribute(columns, _currentAttribute);
                        _currentAttribute?.AddAttribute(newRvmAttribute);
                        _currentAttribute = newRvmAttribute;
                        break;
                    }
                case AttEnd: {
                        // An unmatched END moves to null, and every line after it is then ignored.
                        _currentAttribute = _currentAttribute?.Parent;
                        break;
                    }
                default: {
                        _currentAttribute?.AddProperties(columns);
                        break;
                    }
                }
            }
        }
        catch (Exception e) {
            // Any read or parse error is only logged, so a tree built so far stays usable.
            Log.Write($"Parse attribute file exception: {e}");
        }
    }
    
    /// <summary>
    /// Return Branch Properties by full branch name
    /// </summary>
    /// <param name="fullName">BRANCH Name of Object OR Name of Object of BRANCH BRANCHName</param>
    /// <returns></returns>
    public Dictionary<string, string>? GetBranchProperties(string fullName) {
        // Example: "PIPE 3 of BRANCH /B1" splits into "PIPE 3 " and "/B1", and the node returned
        // is child PIPE number 3 of branch /B1. A split name whose first part is not a word plus
        // an integer gives an empty dictionary. An unsplit name is looked up as a branch. The
        // result is null when nothing matches.
        try {
            var splitNames = fullName.Split(new[]{ BranchMarker }, StringSplitOptions.RemoveEmptyEntries);
            if (splitNames.Length > 1) {
                var objectNames = splitNames[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (objectNames.Length == 2 && int.TryParse(objectNames[1], out var number)) {
                    return _rootAttribute?.GetBranchByName(splitNames[1])?.GetChildwithNumber(objectNames[0], number)?.Properties;
                }
                return new Dictionary<string, string>();
            }
            return _rootAttribute?.GetBranchByName(fullName)?.Properties;
        }
        catch (Exception e) {
            Log.Write($"In GetBranchProperties occurred an exception: {e}");
        }
        return new Dictionary<string, string>();
    }
}

/// <summary>
/// Static members hold the current scene and progress bar, so only one export is active at a time.
/// </summary>
class Export {
    vim.ExportArgs exportArgs;
    vimexp.Project project;
    static Evvirel.ProgressBar exportProgress;
    public static Scene CurrentScenePart { get; set; }
    public static vimexp.MeshDesc.TopologyType LinesTopology { get; set; }
    public Export(vim.ExportArgs axport_args, string file_path, JsonData file_info, JsonData jdata, Evvirel.ProgressBar _pb) {
        exportArgs = axport_args;
        exportProgress = _pb;
        // The progress maximum is the file's geometry count.
        exportProgress.Maximum = (int) file_info["GeometryCount"].GetInt();
        // True 2D mode exports lines as line topology; any other mode uses point lists.
        LinesTopology = axport_args.export_params.LinesExportMode == LinesExportMode.True2d 
            ? MeshDesc.TopologyType.Lines
            : MeshDesc.TopologyType.PointList;
        var exportContext = new vimexp.Project.ExportContext() {
            AuthoringToolName = "RVM Import",
            CadModelFilePath = file_path,
            CadModelName = Path.GetFileName(file_path),
            ExportArgs = exportArgs
        };
        project = vimexp.Project.OpenProject(exportContext, RVMEntityExport.Create);
        // The scene id is a hash of the file name, so the same name gives the same id.
        var sceneGuid = Hash.Long(exportContext.CadModelName).ToString();
        var modelAttributesExporter = RVMEntityExport.CreateModelAttributesExporter(exportContext.CadModelFilePath, exportArgs.export_params, file_info, jdata);
        // An earlier scene's node, if any, becomes the parent of the new scene part.
        CurrentScenePart = new Scene(project.CreateScenePart(sceneGuid, exportContext.CadModelFilePath, CurrentScenePart?.Node, Transform_d.CreateIdentity(), exportContext.CadModelName, null, modelAttributesExporter), exportProgress);
        project.nodesEntities.DoneEntity();
    }
    public static KeyValuePair<string, JsonData> GetLastGroupData() {
        if (CurrentScenePart != null) {
            Stack<KeyValuePair<string, JsonData>> data = CurrentScenePart.GetGroupStack();
            if (data.Count > 0)
                return data.Peek();
        }
        // Returns a null key and value when there is no scene or the group stack is empty.
        return new KeyValuePair<string, JsonData>(null, null);
    }

    /// <summary>
    /// The camera frames the scene bounds at the scene's unit scale. The viewpoint is added as home
    /// only when the project has none, but the sheets exporter is attached in either case.
    /// </summary>
    public void CreateViewPoint() {
        var viewPoint = new SViewPoint5Import {
            guid = "home view point",
            name = "current view"
        };
        viewPoint.camera = vimexp.Utils.CameraTransformFromSceneBox(CurrentScenePart.bbox, CurrentScenePart.UnitInfo.Scale);
        viewPoint.owningSourceId = CurrentScenePart.DisplayName;
        var plntPntVSheets = new VSHEETS(project);
        if (!project.HasHomeViewpoint) {
            ((SViewPoint5)viewPoint).SetBindingData(CurrentScenePart.BindData);
            plntPntVSheets.Viewpoints5.homeGuid = viewPoint.guid;
            plntPntVSheets.Add(viewPoint);
        }

        project.planesExp = plntPntVSheets;
    }

    /// <summary>
    /// Returns Undefined when no scene was created. Otherwise it closes the scene, cleaning up if
    /// the export was cancelled, then commits the project while reporting progress. A project close
    /// failure replaces the result only when the scene closed without error.
    /// </summary>
    public ResultInfo Close() {
        bool isCanceled = exportProgress.isCanceled;
        using var timer = new LogStopwatch(isCanceled ? "Project.Cleanup" : "Project.Close");
        ResultInfo result  = new ResultInfo(Result.Undefined);
        if (CurrentScenePart == null)
            return result;
        CurrentScenePart.CheckClosedEntities();
            result  = new ResultInfo(Result.Ok);
        CurrentScenePart.Close();
        CurrentScenePart.Done();
        try {
            if (CurrentScenePart.Close(isCanceled).IsOk)
                result = ResultInfo.Ok;
            else
                result = new ResultInfo(Result.Error, "Scene close failed");
        }
        catch (Exception ex) {
            result = new ResultInfo(Result.Error, ex.Message);
        }

        project.OnProgress += exportProgress.updateCommitSceneMsg;
        exportProgress.SetInfo(Resources.CommittingScenes, true);

        var closeResult = project.Close();
        if (result.IsOk && !closeResult.IsOk)
            result = closeResult;

        project.OnProgress -= exportProgress.updateCommitSceneMsg;
        return result;
    }
}

/// <summary>
/// Starts with empty viewpoint and sheet lists; sheets are PNG files, and the extension setter
/// ignores any value it is given.
/// </summary>
public class VSHEETS : ralveto.PlansExporter {
    public string m_tempPath;

    public string thumbDir;
    public VSHEETS(vimexp.Project prj) : base(prj) {
        viewpoints = new vim.SViewPoints {
            viewpoints = new List<SViewPoint>()
        };
        sheets = new SSheetsImport {
            Items = new List<SSheetImport>()
        };
        IsSheetBindingOnly = false;
    }

    public override string SheetCategoryName => "Sheet";

    public override string SheetExt {
        get => ".png";
        protected set { }
    }
};
} // namespace ImportRVM
