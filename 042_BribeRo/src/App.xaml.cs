/*
 * Runs the WPF front end of a service-connected GUI: startup installs crash handlers, opens a
 * temporary log and connects a ServiceClient, then acts on command-line switches once connected. A
 * 30 s one-shot watchdog shuts the app down if ShareGUI is not active by then. HostStartup and
 * HostExit form a flag-guarded pair. HostStartup sets shared working folders, reopens the log
 * under a final key and starts a 100 ms timer that pumps WorkersQueue. Dispatcher, task and
 * main-thread-action exceptions all funnel into UnhandledExceptionEnd. Static helpers parse
 * command-line values and resize or load images.
 */
using DorviLin;
using SharedGui.Windows;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using vim;
using vim.AppOp;


namespace BribeRo
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        #region Result
        /// <summary>
        /// Pairs the transport-level RPC outcome with the library outcome plus optional free text;
        /// a result counts as success only when both layers succeed.
        /// </summary>
        public struct ResultExt
        {
            public RPC.Result rpcRes;
            public amazon.lib.ResultInfo resInfo;
            public string resCustom;

            /// <summary>
            /// An RPC failure makes the whole result fail even when resInfo itself is Ok.
            /// </summary>
            public bool IsOk => rpcRes == RPC.Result.ok && resInfo.res == amazon.lib.Result.ok;
            /// <summary>
            /// The RPC part stays ok while the library part carries UserCancel with no message, so
            /// IsOk is false.
            /// </summary>
            public static App.ResultExt UserCancel => new App.ResultExt(new amazon.lib.ResultInfo(amazon.lib.Result.UserCancel, null));

            public ResultExt(RPC.Result rpcRes, amazon.lib.ResultInfo resInfo, string custom)
            {
                this.rpcRes = rpcRes;
                this.resInfo = resInfo;
                this.resCustom = custom;
            }

            /// <summary>
            /// Used for transport outcomes: resInfo is Ok, so IsOk depends on rpcRes alone.
            /// </summary>
            public ResultExt(RPC.Result rpcRes)
                : this(rpcRes, amazon.lib.ResultInfo.Ok, null)
            { }

            /// <summary>
            /// Used for library outcomes: rpcRes is ok, so IsOk depends on resInfo alone.
            /// </summary>
            public ResultExt(amazon.lib.ResultInfo resInfo)
                : this(RPC.Result.ok, resInfo, null)
            { }

            /// <summary>The outcome as the flows switch on it: a login refused while offline is OfflineLoginNotAllowed.</summary>
            public bool userStop => resInfo.IsUserCancel;

            /// <summary>
            /// Offline is tested even when the RPC layer failed: rpcRes failing with resInfo.res
            /// Offline still yields OfflineLoginNotAllowed, while rpcRes failing with resInfo Ok
            /// yields Failed.
            /// </summary>
            public Res res => IsOk ? Res.Ok : resInfo.res == amazon.lib.Result.Offline ? Res.OfflineLoginNotAllowed : Res.Failed;

            /// <summary>
            /// Lets callers write var (ok, r) = result; r is a copy of the whole struct, including
            /// the custom text.
            /// </summary>
            public void Deconstruct(out bool isOk, out ResultExt resExt)
            {
                isOk = IsOk;
                resExt = this;
            }
        }

        public enum Res { Ok, Failed, OfflineLoginNotAllowed }
        #endregion

        /// <summary>
        /// Returns null whenever Current is not an App, so callers must allow for null; the log
        /// write is wrapped so the getter itself never throws.
        /// </summary>
        public static App THIS
        {
            get
            {
                App app = Current as App;
                if (app == null)
                {
                    try { amazon.lib.Log.Write("Application.Current is null"); } catch { }
                }
                return app;
            }
        }
        /// <summary>
        /// Static and null until assigned; most paths below check it before use, but HostStartup
        /// and the watchdog tick dereference it directly.
        /// </summary>
        public static AppShareGUIMaster ShareGUI { get; set; } = null;
        public Window MainAppWindow { get; set; } = null;
        public MarkersWindow markersWindow { get; set; } = null;
        public ProjectsWindow projectsWindow { get; set; } = null;
        public ClashesWindow clashesWindow { get; set; } = null;
        public NightWindow nightWindow { get; set; } = null;
        private DispatcherTimer timerTick;
        /// <summary>
        /// 1,000,000 × 100 ns = 0.1 s, so WorkersQueue.update runs about ten times a second.
        /// </summary>
        public const int TICK_PERIOD = 1000000;     // DispatcherTimer time tick in 100 ns
        /// <summary>
        /// Makes HostStartup and HostExit run once each per start/exit pair.
        /// </summary>
        bool is_host_inited = false;
        public static DateTime TimeStarted;

        public App() : base()
        {
             Evvirel.Languages.InitLocale(false);
        }

        /// <summary>
        /// Goes through the static THIS, not this; the markers window wins when both windows exist,
        /// and the update is dropped when neither does.
        /// </summary>
        internal void show_progress(DorviLin.RPC.ProgressAsync progressa, bool isImport)
        {
            if (THIS.markersWindow != null)
                THIS.markersWindow.show_progress(progressa, isImport);
            else if (THIS.nightWindow != null)
                THIS.nightWindow?.show_progress(progressa);
        }

        internal void set_progress(float offset, float scale)
        {
            if (THIS.markersWindow != null)
                THIS.markersWindow.set_progress(offset, scale);
            else if (THIS.nightWindow != null)
                THIS.nightWindow.set_progress(offset, scale);
        }

        /// <summary>
        /// Exceptions from the queue are logged and swallowed so one failing worker does not reach
        /// the crash handlers.
        /// </summary>
        public void Timer_Tick(Object sender, EventArgs e)
        {
            try
            {
                WorkersQueue.update();
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write(ex.ToString());
            }
        }

        /// <summary>
        /// Builds a report from the exception plus the full log. With a window open it shows the
        /// error and sends the report in the background, keeping the process alive. Otherwise it
        /// sends the report synchronously and exits with -1.
        /// </summary>
        void UnhandledExceptionEnd(Exception e)
        {
            string msg = e.ToString();
            msg += amazon.lib.Log.FullLog();
            msg = ralveto.Utils.GlobalConfig.Response(msg);

            string deviceId = ralveto.Utils.GlobalConfig.DeviceId;

            Action SendReport =
                 () =>
                    {
                        ralveto.ExceptionSubmit.Send(ralveto.ExceptionSubmit.MakeSubjectString("BribeRo", false), msg,
                            "editor", amazon.lib.RevisionControl.BuildNumber, deviceId, false);
                    };
            Action end =
                () =>
                {
                    SendReport();
                    OpAppExit(-1);
                };
            // UI exists?
            if (this.markersWindow != null
                || this.projectsWindow != null
                || this.clashesWindow != null)
            {
                // Each Close sits in its own try so a failure in one still lets the other close
                // and the error display go ahead.
                try { this.projectsWindow?.Close(); } catch { }
                try { this.clashesWindow?.Close(); } catch { }

                try
                {
                    if (ShareGUI != null)
                    {
                        // Show error in markers window
                        if (this.markersWindow == null)
                            ShareGUI.showMarkersWindow();
                        if (this.markersWindow != null)
                        {
                            // A missing user e-mail is shown as an identification failure; every
                            // other exception is shown as an internal error.
                            amazon.lib.ResultInfo res = 
                                e is UserEMailEmptyException ? new amazon.lib.ResultInfo(amazon.lib.Result.IdentificationFailed, "IdentificationFailed", e)
                                                             : new amazon.lib.ResultInfo(amazon.lib.Result.InternalError, "UnhandledException", e);
                            ShareGUI.showError(new ResultExt(res));
                            // Send report
                            ThreadPool.QueueUserWorkItem(
                                (_) => { try { SendReport(); } catch {  } });
                        }
                        else
                            end();
                    }
                    else // no ShareGUI - no markers window
                        end();
                }
                catch
                {
                    // Any failure while presenting the error falls back to report-and-exit.
                    end();
                }
            }
            else // no markers window, no ui
            {
                end();
            }
        }

        #region Event Handler
        /// <summary>
        /// Handled = true stops WPF from terminating the process. The log is flushed first so the
        /// entry survives if handling later crashes. The real handling is queued so it runs after
        /// the faulting dispatcher operation has unwound.
        /// </summary>
        private void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            amazon.lib.Log.Write($"Dispatcher_UnhandledException: {e.Exception}");
            amazon.lib.Log.Flush();
            e.Handled = true;
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(
                () =>
                {
                    UnhandledExceptionEnd(e.Exception);
                }));
        }

        /// <summary>
        /// This event is raised on the finalizer thread, so the handling is marshalled onto the UI
        /// dispatcher, as for dispatcher exceptions.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            amazon.lib.Log.Write($"TaskScheduler_UnobservedTaskException: {e.Exception}");
            amazon.lib.Log.Flush();
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(
                () =>
                {
                    UnhandledExceptionEnd(e.Exception);
                }));
        }
        #endregion

        /// <summary>
        /// Opens a temporary log keyed by process id, so concurrent instances write separate files
        /// until HostStartup replaces it.
        /// </summary>
        private static void HostInit()
        {
            vim.HostApp.set(vim.HostApp.Runtime.PC, vim.HostApp.Id.Editor);
            ralveto.Utils.LogHelper.InitializeLog(
                $"tmp_service_gui_{System.Diagnostics.Process.GetCurrentProcess().Id}",
                null,
                null,
                System.Windows.Forms.Application.ExecutablePath,
                null,
                "{0}_{1}.log");
        }

        /// <summary>
        /// The flag is set before any work, so a repeated call returns at once even if an earlier
        /// call threw partway.
        /// </summary>
        public void HostStartup(string log_key, bool enableStats = true, bool enableWeb = true)
        {
            if (is_host_inited)
                return;
            is_host_inited = true;

            // Revision control, the marker cache and the download cache all share one working
            // folder.
            amazon.lib.RevisionControl.cloudProjectsPath = ralveto.Utils.GlobalConfig.GetWorkingFolder();
            vim.MarkerAPI.Cache.FolderStorage.SetWorkingFolder(amazon.lib.RevisionControl.cloudProjectsPath);
            amazon.lib.Web.SetCachedDownloadFolder(amazon.lib.RevisionControl.cloudProjectsPath);

            // re-init
            {
                // The temporary log path is captured and the log closed before deleting the file;
                // a file still open for writing could not be removed.
                string prevLogFile = ralveto.Utils.LogHelper.LogFilePath;
                ralveto.Utils.LogHelper.CloseLog();
                ralveto.Utils.TryDeleteFile(prevLogFile);
                ralveto.Utils.LogHelper.InitializeLog(log_key, null, null, System.Windows.Forms.Application.ExecutablePath, null, "{0}_{1}.log");
            }

            amazon.lib.Win.Configure();
            vim.Marker.api.SetWebAPI(new amazon.lib.MarkerWebAPI());

            // Start event loop
            timerTick = new DispatcherTimer(DispatcherPriority.Normal);
            timerTick.Tick += new EventHandler(Timer_Tick);
            timerTick.Interval = new TimeSpan(TICK_PERIOD);
            timerTick.Start();

            // Exceptions from main-thread actions join the same crash path, deferred onto the
            // dispatcher like the event handlers above.
            MainThreadActions.AddExceptionListener(
                (Exception ex) =>
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(
                            () =>
                            {
                                UnhandledExceptionEnd(ex);
                            }));
                });

            if (enableStats)
                amazon.lib.Statistic.Init(120f);
            if (enableWeb)
                amazon.lib.Web.CheckConnectStart(true);
            else
                amazon.lib.Log.Write($"Disable Web connect");

            // Requires ShareGUI to be assigned before this call, since it is not null-checked
            // here.
            ShareGUI.OnHostInited();
        }

        /// <summary>
        /// Runs only after a successful HostStartup; clearing the flag allows a later HostStartup
        /// to run again.
        /// </summary>
        void HostExit()
        {
            if (!is_host_inited)
                return;
            is_host_inited = false;

            amazon.lib.Statistic.Send();
            amazon.lib.RevisionControl.Terminate();
        }

        /// <summary>
        /// The UI synchronization context is captured before anything can need it. The assembly
        /// resolver is hooked before localized assemblies load. The crash handlers are installed
        /// before the service client starts.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            AsyncUtil.SynchronizationContextUI = SynchronizationContext.Current;
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Evvirel.ResolveEmbeddedLocAssembly.GetEventHandler("BribeRo"));

            Dispatcher.CurrentDispatcher.UnhandledException += new DispatcherUnhandledExceptionEventHandler(Dispatcher_UnhandledException);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += new EventHandler<System.Threading.Tasks.UnobservedTaskExceptionEventArgs>(TaskScheduler_UnobservedTaskException);
            TimeStarted = DateTime.Now;

            // Closing windows never ends the process; only an explicit Shutdown, normally through
            // OpAppExit, does.
            this.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

            AppConfig appConfig = new AppConfig("ShareGUI")
            {
                type = AppType.ShareGUI,
                major_version = 1,
                minor_version = 0
            };

            // Opens the temporary log before the service client starts, so its early activity is
            // logged.
            HostInit();
            ServiceClient.Singleton.Init(new AppShareGUIMaster(appConfig), ServiceClient.NewAppMirror);

            // The connection callback is marshalled onto the UI dispatcher before it creates
            // timers or touches ShareGUI.
            ServiceClient.Singleton.Begin(30, true, (bool isConnected) =>
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    if (isConnected)
                    {
                        // One-shot watchdog: after 30 s it checks ShareGUI.active and exits with
                        // -1 when inactive.
                        DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Normal);
                        timer.Interval = new TimeSpan(0, 0, 30);

                        string script_commands_file;
                        // Hands control to the scheduler UI, deletes this instance's log, and cuts
                        // the watchdog to 30 ms so the inactive check fires almost at once.
                        if (getCmdLineParam(e.Args, "-nightGUI", out _))
                        {
                            // Hand over to the nightly import scheduler UI and shut down quickly
                            AppShareMirrorClient asmc = ServiceClient.Singleton.appMaster.appShare;
                            asmc.rpc.action("rpcActionActivateImportShedulerGUI", null, asmc, false);

                            string prevLogFile = ralveto.Utils.LogHelper.LogFilePath;
                            ralveto.Utils.LogHelper.CloseLog();
                            ralveto.Utils.TryDeleteFile(prevLogFile);

                            timer.Interval = TimeSpan.FromMilliseconds(30); // fast kill
                        }

                        // The text after the switch is passed on verbatim; if executing it fails,
                        // the app shuts down with -1.
                        if (getCmdLineParam(e.Args, "-browser_protocol", out string command_line) && ShareGUI != null)
                        {          
                            if (!ShareGUI.ExecuteBrowserProtocol(command_line))
                            {
                                amazon.lib.Log.Write("failed to ExecuteBrowserProtocol");
                                OpAppExit(-1);
                            }
                        }

                        // Only the switch's presence matters here: it turns on the script-commands
                        // mode that ScriptCommands checks.
                        if (getCmdLineParam(e.Args, "-script_commands", out script_commands_file) && ShareGUI != null)
                        {
                            ShareGUI.InitScriptCommands();
                        }

                        timer.Tick += (object sender, EventArgs ee) =>
                        {
                            // Stopping first makes the check fire exactly once.
                            timer.Stop();
                            if (!ShareGUI.active)
                            {
                                amazon.lib.Log.Write("app is inactive");
                                OpAppExit(-1);
                            }
                        };
                        timer.Start();
                    }
                    else
                    {
                        amazon.lib.Log.Write("app is not connected");
                        OpAppExit(-1);
                    }
                }));
            });
        }

        /// <summary>
        /// Resources close first, then the markers window, host shutdown and service client. The
        /// log closes last so the earlier steps can still write to it, and the handlers are
        /// detached at the very end.
        /// </summary>
        protected override async void OnExit(ExitEventArgs e)
        {
            await ResourceGuard.App.Close();

            if (markersWindow != null)
            {
                markersWindow.Close();
                markersWindow = null;
            }
            HostExit();

            ServiceClient.Singleton.End();
            ralveto.Utils.LogHelper.CloseLog();

            Dispatcher.CurrentDispatcher.UnhandledException -= new DispatcherUnhandledExceptionEventHandler(Dispatcher_UnhandledException);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException -= new EventHandler<System.Threading.Tasks.UnobservedTaskExceptionEventArgs>(TaskScheduler_UnobservedTaskException);
        }

        /// <summary>
        /// Null-safe, so calling it outside a running App does nothing.
        /// </summary>
        public static void OpAppExit(int exitCode)
        {
            THIS?.Shutdown(exitCode);
        }

        /// <summary>
        /// Gathers the tokens after key up to the next token starting with '-', unless a quoted
        /// value is still open. For example, {"-a", "\"my", "file\"", "-b"} gives "my file", and
        /// {"-k", "x", "y"} gives "x y". A key given last returns true with an empty res; an absent
        /// key returns false.
        /// </summary>
        public static bool getCmdLineParam(string[] args, string key, out string res)
        {
            res = "";
            if (args == null || args.Length == 0)
                return false;
            int nameTokenIndex = Array.IndexOf(args, key);
            if (nameTokenIndex >= 0 && nameTokenIndex < args.Length - 1)
            {
                string cmd = args[nameTokenIndex + 1];
                // A value whose first token starts with a quote keeps collecting until a token
                // ending in a quote closes it.
                bool inQuotes = cmd.Length > 0 && args[nameTokenIndex + 1][0] == '\"';
                for (; nameTokenIndex < args.Length - 1; nameTokenIndex++)
                {
                    cmd = args[nameTokenIndex + 1];
                    if (cmd.Length > 0)
                    {
                        // A dash token ends the value only outside quotes, so {"-k", "-x"} returns
                        // true with an empty res.
                        if (!inQuotes && cmd[0] == '-')
                            break;
                        if (cmd[cmd.Length - 1] == '\"')
                            inQuotes = false;
                    }
                    if (res.Length != 0)
                        res += " ";
                    res += cmd;
                }
                // Only quotes at the two ends are removed; quotes inside the value stay.
                res = res.Trim('\"');
                return true;
            }
            else
                return nameTokenIndex == args.Length - 1;
        }


        /// <summary>
        /// Returns a PNG stream of the resized file, or null after logging any failure to open or
        /// decode it.
        /// </summary>
        public static System.IO.Stream ImageResize(string pathOrigin, int width)
        {
            try
            {
                using (FileStream fileStream = File.OpenRead(pathOrigin))
                {
                    return ImageResize(fileStream, width);
                }
            }
            catch(Exception ex)
            {
                amazon.lib.Log.Write(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Height keeps the aspect ratio: 800×600 at width 400 gives 400 / (800/600) = 300. A
        /// height that rounds to 0, such as 1000×1 at width 100, makes the Bitmap constructor
        /// throw, so the result is null. The caller owns the returned Bitmap.
        /// </summary>
        public static System.Drawing.Image ImageResize(System.Drawing.Image image, int width)
        {
            try
            {
                var height = width / ((float)image.Width / (float)image.Height);
                var rect = new System.Drawing.Rectangle(0, 0, width, (int)Math.Round(height));
                var destImage = new System.Drawing.Bitmap(width, (int)Math.Round(height));

                // Copies the source DPI so the resized image keeps the same physical size
                // metadata.
                destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

                using (var graphics = System.Drawing.Graphics.FromImage(destImage))
                {
                    graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                    using (var wrapMode = new System.Drawing.Imaging.ImageAttributes())
                    {
                        // Mirroring edge pixels during sampling keeps bicubic filtering from
                        // blending a dark fringe into the borders.
                        wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                        graphics.DrawImage(image, rect, 0, 0, image.Width, image.Height, System.Drawing.GraphicsUnit.Pixel, wrapMode);
                    }
                }

                return destImage;
            }
            catch(Exception ex)
            {
                amazon.lib.Log.Write(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// The stream is left positioned at the end of the PNG data, so readers must rewind it
        /// first; a null from ImageResize returns null here too.
        /// </summary>
        public static System.IO.Stream ImageResizeToStream(System.Drawing.Image image, int width)
        {
            try
            {
                using (System.Drawing.Image destImage = ImageResize(image, width))
                {
                    if(destImage == null)
                        return null;
                    var stream = new MemoryStream();
                    destImage.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    return stream;
                }
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write(ex.ToString());
                return null;
            }
        }

        public static System.IO.Stream ImageResize(System.IO.Stream origin, int width)
        {
            try
            {
                // The stream must stay readable while the image is in use; the resize finishes
                // inside this using block.
                using (System.Drawing.Image image = System.Drawing.Image.FromStream(origin))
                {
                    return ImageResizeToStream(image, width);
                }
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Any read or decode error returns null without logging, unlike the resize helpers.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapImage BitmapImageFromFile(String path)
        {
            try
            {
                return BitmapImageFromByteArray(File.ReadAllBytes(path));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Decoding is set up at EndInit; the stream is not disposed here.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapImage BitmapImageFromStream(System.IO.Stream stream)
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.StreamSource = stream;
            image.EndInit();
            return image;
        }

        public static System.Windows.Media.Imaging.BitmapImage BitmapImageFromByteArray(byte[] bytes)
        {
            var stream = new MemoryStream(bytes);
            stream.Seek(0, SeekOrigin.Begin);
            return BitmapImageFromStream(stream);
        }
    }
}
