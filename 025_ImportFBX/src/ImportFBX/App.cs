/*
 * Starts the FBX import process: it sets up logging and culture, connects the shared ServiceClient
 * with a local AppMaster, and creates the Importer only after the connection is ready. If no
 * connection comes within the timeout, the process exits with -1. OnExit closes the service
 * connection.
 */
using amazon.lib;
using DorviLin;
using System;
using System.Reflection;
using System.Threading;
using static ralveto.Utils;
using vim;
using System.Windows;
using System.Windows.Threading;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;

namespace ImportFBX
{
    public partial class App : Application
    {
        /// <summary>
        /// Marks dispatcher exceptions as handled, so the process keeps running. The report, with
        /// the full log appended, is queued on MainThreadActions instead of being sent from inside
        /// the handler.
        /// </summary>
        void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
            var msg = e.Exception.ToString();
            Log.Write("Dispatcher_UnhandledException: {0}", msg);
            Log.Flush();
            e.Handled = true;
            MainThreadActions.Add(() => {
                msg += Log.FullLog();
                var deviceId = ralveto.Utils.GlobalConfig.DeviceId;
                ralveto.ExceptionSubmit.Send("ImportFBX UnhandledException", msg, "editor", "1.0", deviceId, false);
            });
        }

        public Importer importer;

        protected override void OnStartup(StartupEventArgs e) {

            // The application only ends through DoExit, not when windows close.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            DispatcherUnhandledException += Dispatcher_UnhandledException;

            var culture = new System.Globalization.CultureInfo("en-US");

            Thread.CurrentThread.CurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            HostApp.set(HostApp.Runtime.Standalone, HostApp.Id.FBX);
            LogHelper.InitializeLog("fbx", null, null, System.Windows.Forms.Application.ExecutablePath, null, "{0}_{1}.log");

            SLog.Write("FBX plugin revizion: {0}", typeof(ralveto.Utils).Assembly.GetName().Version);

            ServiceClient.Singleton.Init(
                new AppMaster(),
                ServiceClient.NewAppMirror
            );

            ServiceClient.Singleton.Begin();

            // Runs after startup has returned, on the UI thread. WaitConnect blocks that thread
            // until the connection is settled or times out. e.Args must hold the file path,
            // because Importer reads its first element.
            Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => {
                if (ServiceClient.Singleton.WaitConnect()) {
                    importer = new Importer(e.Args);
                }
                else {
                    DoExit(-1);
                }
            }));
        }

        protected override void OnExit(ExitEventArgs e) {
            ServiceClient.Singleton.End();
        }

        public void DoExit(int exitCode) {
            this.Shutdown(exitCode);
        }
    }
}
