/*
 * Runs the IFC export either from the command line or as a service client that waits for one
 * export request. Main hides the process window, starts logging and the service client, records a
 * usage statistic, then parses the command line or enters the client loop, and closes the log
 * afterwards. Both routes end in Export, which opens the project at the requested revision,
 * derives and creates the output directory and passes the project to Exporter. In client mode
 * rpcExport queues OnExport on the main-thread actions; OnExport runs the export, answers the
 * caller and ends the loop.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Parsing;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using vim;
using ralveto;
using System.IO;
using static ralveto.Utils;
using DorviLin;
using System.Threading;
using PellaTia;

#nullable enable
namespace ExportToIFC
{
    public static class Program
    {
        /// <summary>
        /// Cleared by the delayed guard, a failed connection or a finished OnExport; while it is
        /// true the client loop keeps pumping work.
        /// </summary>
        static bool isRunning = true;
        /// <summary>
        /// Native Windows call used by Main to hide the process window.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public static async Task Main(string[] args)
        {
            var handle = Process.GetCurrentProcess().MainWindowHandle;
            if (handle != IntPtr.Zero) ShowWindow(handle, (int)vim.MWindowShowStateConst.SW_HIDE);

            startRuntime(args);

            // A single "--wait" argument selects service-client mode; any other arguments are
            // parsed as a command line. The same flag names the caller in the usage statistic.
            var isClient = args.Length == 1 && args[0].Equals("--wait");
            var caller = isClient ? "viewer" : "console";
            Statistic.Init(Statistic.DefaultAutoSendTimeSec);
            Statistic.Add(vim.StatActionType.EXPORT_IFC, new Dictionary<string, string> { { "caller", caller } });
            Statistic.Post();

            if (isClient)
                loopEvvirelClient();
            else
                await GetRootCommand().InvokeAsync(args);

            stopRuntime();
        }

        public static void Export(ProgressAsyncInterface? progress, ArgsExportIFC args, IIfcExportSettings ifcExportSettings)
        {
            Log.Write("Export settings:");
            Log.Write(ifcExportSettings.ToString()!);
            var project = OpenProject(GetProjectPath(args), args.revision_uuid);

            // Cancellation is first checked only after the project has been opened; progress is
            // null on the command-line path.
            if (progress != null && progress.isCancelRequest())
            {
                Log.Write("Cancellation has been requested before export even started");
                return; 
            }

            var ifcType = (ArgsExportIFC.IFCType)args.ifc_type;
            Log.Write($"Initialising the IFC Project, IFC version: {ifcType}");

            // An empty result means no output location could be derived, and the export is
            // abandoned without an exception.
            var outputDirectory = GetIfcOutputDirectory(args);
            if (string.IsNullOrEmpty(outputDirectory))
            {
                Log.Write("Unable to find output directory");
                return;
            }

            if (!Directory.Exists(outputDirectory))
                Directory.CreateDirectory(outputDirectory);

            var ifcContext = new Common.IfcContext(ifcExportSettings, project.Title, ifcType, args.user_info);
            var exporter = new Exporter(ifcContext, outputDirectory);

            try
            {
                // Exceptions are logged and rethrown, so callers decide how to report them: the
                // command line logs them, OnExport returns an error answer.
                exporter.Export(project, args.hiddenObjects, progress!);
            }
            catch (Exception e)
            {
                Log.WriteException("Failed to create new threads for models", e);
                throw;
            }
        }

        static void Export(string from, string to, ArgsExportIFC.IFCType ifcType,
            string userFirstName, string userLastName, string userCompany, string userDepartment)
        {
            // Builds the same argument object the service sends, with default settings, so both
            // modes share the one Export path.
            var args = new ArgsExportIFC
            {
                project_path = from,
                ifc_path = to,
                ifc_type = (int)ifcType,
                user_info = new ArgsExportIFC.UserInfo {firstname = userFirstName, lastname = userLastName, company = userCompany, department = userDepartment}
            };
            
            var ifcExportSettings = new IfcExportSettings();
            
            Log.Write("Export settings:");
            Log.Write(ifcExportSettings.ToString()!);
            try
            {
                Export(null, args, ifcExportSettings);
            }
            catch (Exception e)
            {
                Log.WriteException("Export", e);
            }
        }

        private static string GetProjectPath(ArgsExportIFC args)
        {
            // Only a ".vimproj" path is changed, by dropping the extension: "C:\p\House.vimproj"
            // becomes "C:\p\House"; any other path is returned as is.
            if (Path.GetExtension(args.project_path)?.Equals(".vimproj") != true)
                return args.project_path;

            var path = Path.GetDirectoryName(args.project_path);
            var filename = Path.GetFileNameWithoutExtension(args.project_path);
            return Path.Combine(path!, filename);
        }
        
        private static Project OpenProject(string projectPath, string revisionUuid)
        {
            var project = Project.Open(projectPath, null);
            // A given revision uuid selects that revision; otherwise the viewer's revision is
            // used.
            if (!string.IsNullOrEmpty(revisionUuid))
            {
                var rev = project.Prj4_GetRevision(revisionUuid);
                project.SelectRevisonById(rev.id);
            }
            else
                project.Prj4_selectViewerRevision();

            project.UserProps.Open(project);

            project.UpdateViewerBranchChanges();
            
            return project;
        }

        private static string GetIfcOutputDirectory(ArgsExportIFC args)
        {
            // A path not ending in ".ifc" is taken as the output directory itself.
            if (Path.GetExtension(args.ifc_path)?.Equals(".ifc") != true)
                return args.ifc_path;

            var path = Path.GetDirectoryName(args.ifc_path);

            // The folder name comes from the project file, not the IFC file: with ifc_path
            // "D:\out\x.ifc" and project_path "C:\p\House.vimproj" the result is "D:\out\House".
            var filename = Path.GetFileNameWithoutExtension(args.project_path);
            return Path.Combine(path!, filename);
        }

        static RootCommand GetRootCommand()
        {
            var fromArgument = new Argument<string>("--from", Resources.IfcArgumentFromDescription);
            var toArgument = new Argument<string>("--to", Resources.IfcArgumentToDescription);
            var firstNameOption = new Option<string>("--first-name", Resources.IfcArgumentUserFirstNameDescription);
            var lastNameOption = new Option<string>("--last-name", Resources.IfcArgumentUserLastNameDescription);
            var companyOption = new Option<string>("--company", Resources.IfcArgumentUserCompanyNameDescription);
            var departmentOption = new Option<string>("--department", Resources.IfcArgumentUserDepartmentNameDescription);
            // Because isDefault is true the parser also runs when --ifc is missing, so a missing
            // value falls through to IFC4.
            var ifcOption = new Option<ArgsExportIFC.IFCType>(
                "--ifc",
                parseArgument: ParseIfcTypeOption,
                isDefault: true,
                description: Resources.IfcDocumentVersionDescription);

            var rootCmd = new RootCommand(Resources.IfcCommandDescription);
            rootCmd.AddArgument(fromArgument);
            rootCmd.AddArgument(toArgument);
            rootCmd.AddOption(ifcOption);
            rootCmd.AddOption(firstNameOption);
            rootCmd.AddOption(lastNameOption);
            rootCmd.AddOption(companyOption);
            rootCmd.AddOption(departmentOption);

            // The symbols are bound to Export's parameters by position, so their order here must
            // match its signature.
            rootCmd.SetHandler(Export,
                fromArgument, toArgument, ifcOption, firstNameOption, lastNameOption, companyOption, departmentOption);

            return rootCmd;
        }
        private static ArgsExportIFC.IFCType ParseIfcTypeOption(ArgumentResult option)
        {
            // Both "2x3"/"IFC2x3" and "4"/"IFC4" are accepted; an unknown or absent token logs a
            // message and yields IFC4.
            var token = option.Tokens.SingleOrDefault()?.Value;

            switch (token)
            {
                case "2x3":
                case "IFC2x3":
                    return ArgsExportIFC.IFCType.IFC2x3;
                case "4":
                case "IFC4":
                    return ArgsExportIFC.IFCType.IFC4;
            }

            Log.Write($"Unsupported IFC Type ({token}), default is {ArgsExportIFC.IFCType.IFC4}");
            return ArgsExportIFC.IFCType.IFC4;
        }
        
        //------------- evvirelClient ---------------

        static Action? startGuard;

        public static void startRuntime(string[] args)
        {
            LogHelper.InitializeLog("ExportToIfc", null, null, typeof(Program).Assembly.Location, null, "{0}_{1}.log");
            Log.Write("Export to IFC, plugin revizion: {0}", typeof(Utils).Assembly.GetName().Version);
            HostApp.set(HostApp.Runtime.PC, HostApp.Id.ExportIFC);
            // Registers AppExportIFCMaster, whose rpcExport handles export requests from the
            // service.
            ServiceClient.Singleton.Init(new AppExportIFCMaster(), ServiceClient.NewAppMirror);
        }

        public static void stopRuntime()
        {
            LogHelper.CloseLog();
        }

        public static void loopEvvirelClient()
        {
            // The connection callback is deferred to the main-thread actions; when connected it
            // schedules a delayed guard that stops the loop unless an export request removes it
            // first, and when not connected it stops the loop at once.
            ServiceClient.Singleton.Begin(30,true,(isConnected) =>
            {
                MainThreadActions.Add(() =>
                {
                    if (isConnected) 
                    {
                        startGuard = () => { SLog.Write("Export not inited"); isRunning = false; };
                        MainThreadActions.Add(10.0, startGuard);
                    }
                    else 
                    { 
                        SLog.Write("Evvirel Service not connected"); isRunning = false;
                    };
                });
            });

            // Updates the worker queue, sleeping 10 ms between rounds, until isRunning is cleared.
            while (isRunning)
            {
                WorkersQueue.update();

                System.Threading.Thread.Sleep(10);
            }
        }

        public static void OnExport(byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            try
            {
                // Cancels the pending guard so the loop is not stopped while the export runs.
                MainThreadActions.Rem(startGuard);
                var args = ArgsExportIFC.Deserialize(data);
                // Only the federated flag comes from the request; other settings are left as the
                // new instance sets them.
                var settings = new IfcExportSettings {FederatedExport = args.is_federated};
                
                Export(progress, args, settings);
                var ret = new ArgsExportIFC();
                // ACCEPTED is sent even when Export returned early; only exceptions that escape it
                // report an error.
                ret.res = (int)amazon.lib.Result.ACCEPTED;
                answer(ArgsExportIFC.SerializeToBytes(ret));

            }
            catch (Exception e)
            {
                Log.WriteException("OnExport", e);
                var ret = new ArgsExportIFC();
                ret.res = (int)amazon.lib.Result.ERROR_UNKNOWN;
                ret.error_message = e.Message;
                answer(ArgsExportIFC.SerializeToBytes(ret));
            }
            // Set on success and failure alike, so the client process handles one export request
            // and then leaves its loop.
            isRunning = false;
        }

    }

    class AppExportIFCMaster : AppMasterClient
    {
        /// <summary>
        /// Identifies this process to the service as the ExportIFC app, version 1.0.
        /// </summary>
        public AppExportIFCMaster() :
            base(new AppConfig("ExportIFC")
            {
                type = AppType.ExportIFC,
                major_version = 1,
                minor_version = 0,
            })
        { }

        public void rpcExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            Log.Write("...rpcExport");
            // The request is not run on the calling thread; it is queued onto the main-thread
            // actions, where OnExport runs the export and sends the answer.
            MainThreadActions.Add(() =>
            {
                Program.OnExport(data, answer, progress);
            });
        }

    }
}
