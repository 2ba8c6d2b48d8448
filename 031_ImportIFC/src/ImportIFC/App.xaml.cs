/*
 * Starts the importer process: it fixes culture and logging, initializes the shared ServiceClient
 * with an AppMaster and starts connecting, then, from a queued dispatcher action, waits for the
 * connection and builds an Importer from the command-line arguments. Shutdown is explicit, so the
 * process runs until DoExit is called, and OnExit ends the service connection. SetParentTransform
 * stores the incoming transform in a static field shared by the whole process.
 */
using System;
using System.Windows;

using amazon.lib;
using static ralveto.Utils;
using Utils = ralveto.Utils;
using DorviLin;
using vim;
using vim.Rpc;
using ralveto;

namespace ImportIFC
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : Application, IPrepareExportSupporter
    {
        public Importer importer;
        public static Matrix4 parent_transform;

        /// <summary>
        /// Marks the exception handled so the dispatcher keeps running; the report, with the full
        /// log appended, is sent later from the main-thread action queue.
        /// </summary>
        private static void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            string exception_text = e.Exception.ToString();
            Log.Write("Dispatcher_UnhandledException: {0}", exception_text);
            Log.Flush();
            e.Handled = true;
            MainThreadActions.Add(() =>
            {
                exception_text += Log.FullLog();
                var deviceId = GlobalConfig.DeviceId;
                ExceptionSubmit.Send("ImportIFC UnhandledException", exception_text, "editor", "1.0", deviceId, false);
            });
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Closing windows does not end the process; only DoExit does.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // en-US on this thread keeps number formatting and parsing, such as the decimal point,
            // the same on every machine.
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            HostApp.set(HostApp.Runtime.PC, HostApp.Id.Editor);
            LogHelper.InitializeLog("ifc", null, null, System.Windows.Forms.Application.ExecutablePath);
            SLog.Write("IFC plugin revizion: {0}", typeof(Utils).Assembly.GetName().Version);
            // Init must come before Begin, which reads the master and the handlers it sets up.
            ServiceClient.Singleton.Init(new AppMaster(), ServiceClient.NewAppMirror);
            // Начать подключаться
            ServiceClient.Singleton.Begin(onConnectedCallback: null);
            Current.Dispatcher.UnhandledException += Dispatcher_UnhandledException;

            // ждём, когда можно будет работать с DorviLin
            Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                if (e.Args.Length == 0)
                {
                    Log.Warning("Path to file should be passed as first argument");
                    DoExit(-1);
                    return;
                }

                if (ServiceClient.Singleton.WaitConnect())
                {
                    importer = new Importer(e.Args);
                }
                else
                {
                    DoExit(-1);
                }
            }));
        }

        protected override void OnExit(ExitEventArgs e)
        {
            ServiceClient.Singleton.End();
        }

        // этот метод можно вызвать только из основного потока
        public void DoExit(int exitCode)
        {
            Shutdown(exitCode);
        }

        public SetParentTransformResponse SetParentTransform(SetParentTransformRequest request)
        {
            // A null transform leaves the previous value in place but still reports Success.
            if (request.ParentTransform != null)
            {
                Log.Write($"{nameof(SetParentTransform)} : attempt to set {request.ParentTransform}");

                parent_transform = new Matrix4(false);
                parent_transform.SetBasisX(request.ParentTransform.BasisX.x, request.ParentTransform.BasisX.y, request.ParentTransform.BasisX.z);
                parent_transform.SetBasisY(request.ParentTransform.BasisY.x, request.ParentTransform.BasisY.y, request.ParentTransform.BasisY.z);
                parent_transform.SetBasisZ(request.ParentTransform.BasisZ.x, request.ParentTransform.BasisZ.y, request.ParentTransform.BasisZ.z);
                parent_transform.SetPosition(new Vector3d(request.ParentTransform.Orig.x, request.ParentTransform.Orig.y, request.ParentTransform.Orig.z));
            }
            return new SetParentTransformResponse()
            {
                Status = SetParentTransformStatus.Success
            };
        }

    }
}
