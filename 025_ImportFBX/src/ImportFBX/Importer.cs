/*
 * Carries out a single FBX import requested by a peer. The constructor broadcasts that the
 * document named in the process arguments is open. OnExport then deserializes the export
 * arguments, runs the loader with a progress bar, and reports collected errors. All work is posted
 * to the WPF dispatcher, and failures end the process.
 */
using amazon.lib;
using DorviLin;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Evvirel;
using ralveto;
using vim;
using System.Windows;
using System.Windows.Threading;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;

namespace ImportFBX
{
    public class Importer : IProgressBarHolder
    {
        public ProgressBar exportProgress { get; set; }

        string imported_file_path;


        [SuppressMessage("Style", "IDE1006:Стили именования", Justification = "<Ожидание>")]
        private void doSendReport(StringBuilder error_sb, bool isInfo) {
            string _client_type = "FBX import";
            ExceptionSubmit.Send(isInfo ? ExceptionSubmit.MakeSubjectString(_client_type, true) : null, error_sb.ToString(), _client_type, null);
        }

        /// <summary>
        /// Gathers logged errors and, on failure, the result description and exception message,
        /// then clears the log errors so they are not reported twice. The report counts as info
        /// when there is no exception. pb.End(result) always runs, whether or not a report is sent.
        /// </summary>
        void DoExport(string fbx_file_path, vim.ExportArgs exportArgs, ProgressBar pb) {
            SLog.Flush();
            var result = vizFBX_Loader.Load_FBX(exportArgs, fbx_file_path, pb);
            var sbUserError = new StringBuilder();
            Log.GetErrorsString(sbUserError);
            if (!result.IsSucceeded) {
                sbUserError.AppendLine(result.ToString());
                if (result.ex != null)
                    sbUserError.AppendLine(result.ex.Message);
            }

            Log.ClearErrors();

            if (sbUserError.Length != 0)
                doSendReport(sbUserError, result.ex == null);
            pb.End(result);
        }

        /// <summary>
        /// Only one export is allowed per process. A second request, or data that cannot be
        /// deserialized, is answered with res -3 and exits with -1.
        /// </summary>
        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress) {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => {
                if (this.exportProgress != null) {
                    answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3, error_message = "Protocol conflict" }));
                    (Application.Current as App).DoExit(-1);
                    return;
                }
                ExportArgs args = null;
                try {
                    args = ExportArgs.Deserialize(data);
                }
                catch (Exception e) {
                    string err = e.ToString();
                    SLog.Write(err);
                    answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -3, error_message = err }));
                    (Application.Current as App).DoExit(-1);
                    return;
                }

                this.exportProgress = new ProgressBar(this, answer, progress);

                DoExport(imported_file_path, args, this.exportProgress);
            }));
        }

        public void OnActionExit(AppCommon from, byte[] data) {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => {
                (Application.Current as App).DoExit(-1);
            }));
        }

        public void ExitApp(bool isOk) {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => {
                (Application.Current as App).DoExit(isOk ? 0 : -1);
            }));
        }

        /// <summary>
        /// args[0] must be the FBX path; OnExport later loads that path.
        /// </summary>
        public Importer(string[] args) {
            imported_file_path = args[0];
            (ServiceClient.Singleton.appMaster as AppMaster).PostAsBroadcast(new SMarkerApi() { code = SMarkerApi.Code.OnDocumentOpened, file_name = imported_file_path, result = 0 });
        }
    }
}
