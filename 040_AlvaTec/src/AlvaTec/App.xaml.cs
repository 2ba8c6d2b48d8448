/*
 * Hosts a WPF process that starts shared services, connects an AppSPMaster to a service client and
 * shuts itself down with a result code. OnStartup either runs a one-shot debug import for a
 * "-project" command line, or initialises logging and waits for the service connection, exiting if
 * that fails or the master is still inactive 30 seconds later. HostStartup and HostExit bracket
 * the shared services with the is_host_inited flag, and a dispatcher timer pumps the worker queue
 * on the UI thread. Unhandled exceptions from the dispatcher or from main-thread actions are
 * posted back to the dispatcher, reported with the full log, and end the process through
 * OpAppExit.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using amazon.lib;
using vim;
using ralveto;
using DorviLin;
using static ralveto.Utils;
using Web = amazon.lib.Web;


namespace AlvaTec
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Returns null, after a best-effort log line, when the current Application is not an App;
        /// the empty catch keeps a logging failure from breaking the getter.
        /// </summary>
        public static new App THIS {
            get {
                App app = Application.Current as App;
                if(app == null) {
                    try { Log.Write("Application.Current is null"); } catch { }
                }
                return app;
            }
        }

        public static new AppSPMaster AppSP { get; private set; }

        DispatcherTimer timerTick;
        /// <summary>
        /// TimeSpan(long) counts 100-ns ticks, so 1,000,000 × 100 ns gives the 100 ms interval.
        /// </summary>
        public const int TICK_PERIOD = 1000000; //100 ms

        /// <summary>
        /// Runs on the UI thread for each tick; exceptions are logged and swallowed so one failing
        /// update does not stop later ticks.
        /// </summary>
        public void Timer_Tick(object sender, EventArgs e) {
            try {
                vim.WorkersQueue.update();
            } catch(Exception ex) {
                Log.Write("{0}", ex.ToString());
            }
        }

        /// <summary>
        /// Sends a report made of the exception text plus the full log, then shuts down with
        /// Result.Exception as the exit code.
        /// </summary>
        void UnhandledExceptionEnd(Exception e) {
            string msg = e.ToString();
            msg += Log.FullLog(0);
            string deviceId = GlobalConfig.DeviceId;
            Action SendReport = () => {
                ExceptionSubmit.Send(ExceptionSubmit.MakeSubjectString("AlvaTec"), msg, version: RevisionControl.BuildNumber, deviceId: deviceId);
            };

            Action act = () => {
                SendReport();
                OpAppExit(new ResultInfo(Result.Exception));
            };
            act();
        }

        private void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
            string msg = e.Exception.ToString();
            Log.Write("Dispatcher_UnhandledException: {0}", msg);
            Log.Flush();

            //not use callback to hang
            e.Handled = true;
            // Handled = true stops WPF from terminating here; the report and shutdown are queued
            // as a separate dispatcher operation instead of running inside this handler.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { UnhandledExceptionEnd(e.Exception); }));
        }

        void HostInit(string log_key) {
            HostApp.set(HostApp.Runtime.Desktop, HostApp.Id.RevizitoSP);
            Evvirel.Languages.InitLocale(false);
            LogHelper.InitializeLog(log_key, filenameFormat: "{0}_{1}.log");
        }

        bool is_host_inited;

        /// <summary>
        /// Runs once until HostExit clears the flag; the working folder is set first because the
        /// cache storage and the download cache are both pointed at it.
        /// </summary>
        public void HostStartup(bool enableStats = true) {
            if(is_host_inited) return;
            is_host_inited = true;

            RevisionControl.cloudProjectsPath = GlobalConfig.GetWorkingFolder();
            MarkerAPI.Cache.FolderStorage.SetWorkingFolder(RevisionControl.cloudProjectsPath);
            Web.SetCachedDownloadFolder(RevisionControl.cloudProjectsPath);
            Win.Configure();


            timerTick = new DispatcherTimer(DispatcherPriority.Normal);
            timerTick.Tick += new EventHandler(Timer_Tick);
            timerTick.Interval = new TimeSpan(TICK_PERIOD);
            timerTick.Start();

            MainThreadActions.AddExceptionListener(ex => {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => { UnhandledExceptionEnd(ex); }));
            });

            if(enableStats)
                Statistic.Init(120f);

            Web.CheckConnectStart(true);
        }

        /// <summary>
        /// Does nothing unless HostStartup ran, so OnExit can call it on every shutdown path.
        /// </summary>
        void HostExit() {
            if(!is_host_inited) return;
            is_host_inited = false;

            Statistic.Send();

            RevisionControl.Terminate();
        }

        protected override void OnStartup(StartupEventArgs e) {
            AppDomain.CurrentDomain.AssemblyResolve += Evvirel.ResolveEmbeddedLocAssembly.GetEventHandler("BribeRo");

            Dispatcher.CurrentDispatcher.UnhandledException += Dispatcher_UnhandledException;
            // The process stays alive until Shutdown is called explicitly, so OpAppExit is what
            // ends it.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            App.AppSP = new AppSPMaster(e.Args);

            // Debug path: "-project <path> [task]" imports and exits; for example "-project
            // a.scene 3" gives task 3, while a missing or non-numeric third argument leaves task
            // at 1.
            if(e.Args.Length > 1 && e.Args[0] == "-project") {
                var path = e.Args[1];
                int task = 1;
                if(e.Args.Length > 2) {
                    if(int.TryParse(e.Args[2], out var t))
                        task = t;
                }
                HostInit("dbg_scene_processor");
                AppSP.dbgImport(path, task);
                OpAppExit(ResultInfo.Ok);
                return;
            }



            HostInit("scene_processor");

            const int waitXSec = 30;

            ServiceClient.Singleton.Init(AppSP, ServiceClient.NewAppMirror);

            // The connection result is marshalled onto the UI dispatcher; when connected, a
            // one-shot 30 s timer exits with an error if AppSP has not become active by then.
            ServiceClient.Singleton.Begin(waitXSec, true, isConnected =>
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    if (isConnected)
                    {
                        DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Normal);
                        timer.Interval = new TimeSpan(0, 0, waitXSec);
                        timer.Tick += (object sender, EventArgs ee) =>
                        {
                            timer.Stop();
                            if (!AppSP.Active)
                            {
                                OpAppExit(new ResultInfo(Result.Exception, "AppSP is inactive"));
                            }
                        };
                        timer.Start();
                    }
                    else
                    {
                        OpAppExit(new ResultInfo(Result.Exception, "AppSP is not connected"));
                    }
                }));
            });

        }

        /// <summary>
        /// Runs after Shutdown; HostExit runs before the service client is ended and the log is
        /// closed, so its work can still be logged.
        /// </summary>
        protected override void OnExit(ExitEventArgs e) {
            HostExit();
            ServiceClient.Singleton.End();
            LogHelper.CloseLog();
            Dispatcher.CurrentDispatcher.UnhandledException -= Dispatcher_UnhandledException;
        }

        /// <summary>
        /// The numeric value of resultInfo.res becomes the process exit code; nothing happens when
        /// there is no current application.
        /// </summary>
        public static void OpAppExit(ResultInfo resultInfo) {
            if(App.Current != null) {
                Log.Write($"OpAppExit: {resultInfo}");
                (App.Current as App).Shutdown((int)resultInfo.res);
            }
        }

        /// <summary>
        /// Joins the tokens after key until one starts with '-' outside quotes, then trims quotes.
        /// Example: {"-out","\"C:\\My","Dir\"","-x"} gives C:\My Dir. A key in last position
        /// returns true with an empty res; a missing key returns false.
        /// </summary>
        public static bool getCmdLineParam(string[] args, string key, out string res) {
            res = "";
            if(args == null || args.Length == 0)
                return false;

            int idx = Array.IndexOf(args, key);
            if(idx >= 0 && idx < args.Length - 1) {
                res = "";
                string tmp = args[idx + 1];
                var inQuotes = tmp.Length > 0 && args[idx + 1][0] == '"';
                for(; idx < args.Length - 1; idx++) {
                    tmp = args[idx + 1];
                    if(tmp.Length > 0) {
                        if(!inQuotes && tmp[0] == '-')
                            break;
                        // A token ending in a quote closes the quoted run, so a following "-"
                        // token ends the value again.
                        if(tmp[tmp.Length - 1] == '"')
                            inQuotes = false;
                    }
                    if(res.Length != 0)
                        res += " ";
                    res += tmp;
                }
                res = res.Trim('"');
                return true;
            } else if(idx == args.Length - 1) {
                return true;
            }
            return false;
        }
    }
}
