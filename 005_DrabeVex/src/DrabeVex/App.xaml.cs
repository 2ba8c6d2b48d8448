/*
 * Runs a single-instance desktop agent that tracks connected devices and their file-transfer
 * links. Device connect and disconnect events from LinkDevices create or remove Device entries in
 * the devices dictionary. A one-second dispatcher timer then polls every device to reconnect
 * dropped links, measure download speed and count active transfers. The devices dictionary is
 * guarded by lock(this) in each of these paths. Status reaches the UI only through dispatcher
 * posts: transfer animation, GUI refresh and the optional log window enabled by the -log argument.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using amazon.lib;
using System.Windows;
using vim;
using vim.AppOp;
using static vim.MarkerAPI.Cache;
using static ralveto.Utils;

namespace DrabeVex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Holds one device's link and, once the link starts, the RPC channels for file transfer
        /// and logging. update is called from both the timer and the connect handler.
        /// </summary>
        public class Device
        {
            public string udid;
            public LinkDevice link;
            public QuavoBex.RPC rpc;
            public FileP2P fileP2P;
            public QuavoBex.RPC rpcLog;

            private void tryConnect()
            {
                if (link.Start())
                {
                    // The RPC objects are created only on the first successful start, so later
                    // reconnects reuse the same FileP2P and its counters.
                    if(rpc == null)
                    {
                        fileP2P = new FileP2P(this);
                        rpc = new QuavoBex.RPC("FileP2P", fileP2P, link);
                        rpcLog = new QuavoBex.RPC("LogP2P", new LogP2P(link.Name), link);
                    }
                    // The log-enable request is sent after every successful start, so a
                    // reconnected device receives it again.
                    if (App.device_log)
                    {
                        rpcLog.action("rpcActionLogEnable", QuavoBex.MsgArg.SerializeToBytes(new QuavoBex.MsgArg()
                        {
                            asInt = new QuavoBex.MsgArgInt()
                            {
                                val = 1,
                            },
                        }));
                    }
                }
            }

            DateTime lastUpdateSpeed = DateTime.MinValue;
            double speed;
            long lastUpdateDownloaded;
            /// <summary>
            /// The first call only records a baseline. Calls less than one second later return
            /// without moving it, so the measurement window grows until a second has passed. For
            /// example, 5000 bytes, then 9000 bytes two seconds later, gives 2000 bytes/sec.
            /// </summary>
            void updateSpeed()
            {
                if(fileP2P == null)
                    return;

                var downloaded = fileP2P.Downloaded;

                if (lastUpdateSpeed != DateTime.MinValue)
                {
                    var t = DateTime.Now - lastUpdateSpeed;
                    if (t.TotalSeconds < 1)
                        return;

                    double speed2 = (downloaded - lastUpdateDownloaded) / t.TotalSeconds;
                    // A log line is written only when the rate changes.
                    if (Math.Abs(speed - speed2) > 0)
                        Log.Write("{0}: Download speed: {1} bytes/sec", link.Name, (int)speed2);
                    speed = speed2;
                }
                lastUpdateSpeed = DateTime.Now;
                lastUpdateDownloaded = downloaded;
            }

            public void update()
            {
                if(!link.IsConnected)
                    tryConnect();

                if (link.IsConnected)
                {
                    updateSpeed();
                }
            }
        }

        static bool device_log;
        public static System.Collections.ObjectModel.ObservableCollection<string> log = 
            new System.Collections.ObjectModel.ObservableCollection<string>();

        public Dictionary<string, Device> devices = new Dictionary<string, Device>();
        LinkDevices linkDevices;

        static LogWindow logWindow;

        public void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                linkDevices.Update();
                int transfers = 0;
                // Serializes access to devices with tryConnect and tryDisconnect, which change the
                // dictionary from link events.
                lock (this)
                {
                    foreach (var p in devices)
                    {
                        var d = p.Value;
                        d.update();
                        if(d.fileP2P != null)
                            transfers += d.fileP2P.CountTasks;
                    }
                }

                if (lastTransfers != transfers)
                {
                    bool showAnimate = transfers > 0;
                    // The counts differ at this point, so a product of zero means the count moved
                    // from or to zero. For example, 0 to 3 starts the animation and 5 to 0 stops
                    // it, while 3 to 5 posts nothing.
                    if (lastTransfers * transfers == 0)
                        Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
                        {

                            MainWindow w = (MainWindow)Application.Current.MainWindow;
                            if (w != null)
                                w.AnimateTransfer(showAnimate);
                        }));
                        
                    lastTransfers = transfers;
                }
            }
            catch (Exception ex)
            {
                Log.Write("{0}", ex.ToString());
            }
        }

        private void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            string msg = e.Exception.ToString();
            Log.Write("Dispatcher_UnhandledException: {0}", msg);
            Log.Flush();
            // Marking the exception handled keeps the application running after it is logged.
            // Flush makes sure the entry is written.
            e.Handled = true;
        }

        void tryConnect(string udid)
        {
            lock (this)
            {
                Device d;
                // A device that is already known is reused, so a repeated connect event only calls
                // update.
                if(!devices.TryGetValue(udid, out d))
                {
                    d = new Device()
                    {
                        udid = udid,
                        link = new LinkDevice(udid),
                    };
                    devices.Add(udid, d);
                }
                d.update();
            }
        }

        void tryDisconnect(string udid)
        {
            lock (this)
            {
                Device d;
                if (!devices.TryGetValue(udid, out d))
                    return;

                devices.Remove(udid);
                d.link.Stop();

                Log.Write("LinkDevice {0}: Disconnected.", d.link.Name);
                AddLog(string.Format("{0}: Disconnected", d.link.Name));
                // The GUI refresh is queued on the application dispatcher instead of calling into
                // the window from this method.
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
                {

                    MainWindow w = (MainWindow)Application.Current.MainWindow;
                    if (w != null)
                        w.UpdateGui();
                }));
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Registered first, so that localized resource assemblies can be resolved during
            // everything that follows.
            AppDomain.CurrentDomain.AssemblyResolve += Evvirel.ResolveEmbeddedLocAssembly.GetEventHandler("DrabeVex");

            bool allowOnlyOneInstance;
            // The named mutex tells whether another instance already owns it. If it does, this one
            // shuts down. The static field keeps the mutex referenced for the life of the process.
            _mutex = new Mutex(true, "DrabeVexApplication", out allowOnlyOneInstance);
            if (!allowOnlyOneInstance)
            {
                Shutdown();
                return;
            }

            base.OnStartup(e);

            string s;
            if (getCmdLineParam(e.Args, "-log", out s))
                device_log = true;

            HostApp.set(HostApp.Runtime.WinDesktop, HostApp.Id.Agent);
            Evvirel.Languages.InitLocale(false);
            
            RevisionControl.cloudProjectsPath = GlobalConfig.GetWorkingFolder();

            FolderStorage.SetWorkingFolder(RevisionControl.cloudProjectsPath);
            Web.SetCachedDownloadFolder(RevisionControl.cloudProjectsPath);

            LogHelper.InitializeLog("IpadLink");

            linkDevices = new LinkDevices();
            linkDevices.OnDeviceConnected += (string udid) =>
            {
                tryConnect(udid);
            };
            linkDevices.OnDeviceDisconnected += (string udid) =>
            {
                tryDisconnect(udid);
            };

            // If device tracking cannot initialize, the application exits before the timer starts.
            if (!linkDevices.Init())
            {
                Shutdown();
                return;
            }

            System.Windows.Threading.Dispatcher.CurrentDispatcher.UnhandledException +=
                new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(
                    Dispatcher_UnhandledException);

            timerTick = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
            timerTick.Tick += Timer_Tick;
            timerTick.Interval = new TimeSpan(0, 0, 1);
            timerTick.Start();
        }

        /// <summary>
        /// All the work runs on the dispatcher, and nothing happens unless -log was given. The log
        /// window is created lazily, and only while the main window is visible. Its Closed handler
        /// clears the field, so a later message opens a fresh window.
        /// </summary>
        public static void AddLog(string msg)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Action(() =>
            {
                if (!device_log)
                    return;

                MainWindow w = (MainWindow)Application.Current.MainWindow;
                if (w == null)
                    return;

                if (logWindow == null && w.IsVisible)
                {
                    logWindow = new LogWindow();
                    logWindow.Owner = w;
                    logWindow.Closed += (object sender, EventArgs e) =>
                    {
                        logWindow = null;
                    };
                    logWindow.Show();
                    if(log.Count > 0)
                        logWindow.Log.SelectedIndex = log.Count - 1;
                }

                // This is checked before the add: auto-scroll happens only if the last entry was
                // selected. A user who has moved up the list is not pulled back down.
                bool visibleLast = false;
                if (logWindow != null)
                    visibleLast = logWindow.Log.SelectedIndex == log.Count - 1;

                log.Add(msg);

                if (logWindow != null && visibleLast)
                {
                    logWindow.Log.SelectedIndex = log.Count - 1;
                    logWindow.Log.ScrollIntoView(logWindow.Log.SelectedItem);
                }

            }));
        }

        /// <summary>
        /// Returns true when key is present, and joins the following arguments up to the next one
        /// that starts with '-', outside a quoted run. For example, ["-p", "\"a", "b\"", "-x"]
        /// gives "a b". A key given as the last argument returns true with an empty result.
        /// </summary>
        public static bool getCmdLineParam(string[] args, string key, out string res)
        {   
            res = "";
            if(args == null || args.Length == 0)
                return false;

            int i = Array.IndexOf(args, key);
            if (i >= 0 && i < args.Length - 1)
            {
                res = "";
                string res2 = args[i + 1];
                // While a quoted run is open, arguments starting with '-' are still taken. The run
                // closes at an argument that ends with '"'.
                bool inQuata = res2.Length > 0 && args[i + 1][0] == '"';
                while(i < args.Length - 1)
                {
                    res2 = args[i + 1];
                    if(res2.Length > 0)
                    {
                        if (!inQuata && res2[0] == '-')
                        {
                            break;
                        }

                        if (res2[res2.Length - 1] == '"')
                            inQuata = false;
                    }

                    if (res.Length > 0)
                        res += ' ';

                    res += res2;
                    ++i;
                }
                res = res.Trim('"');
                return true;
            }
            else if (i == args.Length - 1)
                return true;
            return false;
        }

        public const int TICK_PERIOD = 1 * 10000000;
        private System.Windows.Threading.DispatcherTimer timerTick;
        private static Mutex _mutex = null;
        private int lastTransfers;
    }
}
