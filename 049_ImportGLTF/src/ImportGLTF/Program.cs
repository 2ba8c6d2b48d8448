/*
 * Entry point of the import process. It hides the console window, starts logging and the service
 * client, announces the opened document, then runs the work queue every 10 ms until an export
 * finishes. The model path is the first command-line argument and is shared through the static
 * m_path, which Mesh also uses to resolve buffer files. OnExport runs the whole parse, export and
 * close sequence, answers with a serialized result code, and clears isRunning so Main can stop the
 * runtime.
 */
using System;
using amazon.lib;
using DorviLin;
using vim;

namespace ImportGLTF
{
    static class Program
    {
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();
        //hide consol window when plugin is running. Comment it for debuging purposes
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private static bool isRunning = true;
        private static Action startGuard;
        public static string m_path;
        private static void Main(string[] args)
        {
            // comment for debugging purposes
            try { ShowWindow(GetConsoleWindow(), SW_HIDE); }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { } // no user32/kernel32 console window (Mono off Windows)
            startRuntime(args);

            loopEvvirelClient();

            stopRuntime();
        }

        private static void startRuntime(string[] args)
        {
            // With no arguments this throws IndexOutOfRangeException, before logging is set up.
            m_path = args[0];
            ralveto.Utils.LogHelper.InitializeLog("ImportGLTF");
            Log.Write($"ImportGLTF, plugin revizion: {typeof(ralveto.Utils).Assembly.GetName().Version}");



            HostApp.set(HostApp.Runtime.PC, HostApp.Id.ImportGLTF);
            ServiceClient.Singleton.Init(new AppImportGLTFMaster(), ServiceClient.NewAppMirror);
            
            var request = new SMarkerApi()
            {
                code = SMarkerApi.Code.OnDocumentOpened,
                file_name = m_path,
                result = 0
            };
            var master = ServiceClient.Singleton.appMaster as AppImportGLTFMaster;
            master.PostAsBroadcast(request);

        }
        private static void stopRuntime()
        {
            ralveto.Utils.LogHelper.CloseLog();
        }

        /// <summary>
        /// Returns UnexpectedError when Start yields no JSON root. Otherwise, Execute's errors are
        /// only logged and the result comes from Close.
        /// </summary>
        static ResultInfo DoExport(ralveto.ProgressAsyncInterface progress, ExportArgs export_args)
        {
            var parser = new Parser(m_path, progress, export_args);
            var r = parser.Start();
            if (r == null)
            {
                return new ResultInfo(Result.UnexpectedError, "Cannot obtain root model");
            }
            parser.Execute(r);
            return parser.Close();
        }

        private static void loopEvvirelClient()
        {
            ServiceClient.Singleton.Begin(30 , true);

            // Queued work runs on this thread, and the loop ends only when OnExport or Shutdown
            // clears isRunning.
            while (isRunning)
            {
                WorkersQueue.update();
                System.Threading.Thread.Sleep(10);
            }
            return;
        }

        /// <summary>
        /// Any exception, including a bad ExportArgs payload, is answered with UnexpectedError and
        /// its message. After either answer isRunning is cleared, so one export ends the main loop.
        /// </summary>
        public static void OnExport(byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            try
            {
                vim.MainThreadActions.Rem(startGuard);
                var exportArgs = vim.ExportArgs.Deserialize(data);
                ResultInfo resultInfo = Program.DoExport(progress, exportArgs);
                answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs()
                {
                    res = (int)resultInfo.res,
                }));
            }
            catch (Exception ex)
            {
                amazon.lib.Log.WriteException(nameof(OnExport), ex);
                answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs()
                {
                    res = (int)amazon.lib.Result.UnexpectedError,
                    error_message = ex.Message,
                }));
            }
            isRunning = false;
        }

        /// <summary>
        /// Stops the plugin correctly in case of abnormal export fail
        /// </summary>
        internal static void Shutdown()
        {
            // turn off main cycle loop in case of abnormal export fail
            isRunning = false;
        }
    }
}
