/*
 * Serves one export request for the IFC file named on the command line. The constructor stores
 * that path and tells other apps the document was opened. OnExport deserializes the request on the
 * dispatcher thread, wraps the answer callback in a ProgressBar and runs DoExport, which loads the
 * file, reports logged errors and ends the progress with the result. A second request, or request
 * bytes that fail to deserialize, is answered with ProtocolConflict and the process exits with -1.
 */
using amazon.lib;
using Utils = ralveto.Utils;
using System;
using DorviLin;
using System.Windows;
using System.Text;
using vim;
using static ralveto.Utils;
using Evvirel;

namespace ImportIFC
{
    public class Importer : IProgressBarHolder
    {
        /// <summary>
        /// First command-line argument; App checks that one exists before constructing the
        /// importer.
        /// </summary>
        private readonly string imported_file_path;

        /// <summary>
        /// Set by the first accepted request; once it is non-null, every further request is
        /// rejected.
        /// </summary>
        public ProgressBar exportProgress { get; set; }

        /// <summary>
        /// A subject line is built only for informational reports; error reports pass null.
        /// </summary>
        private void doSendReport(StringBuilder error_sb, bool isInfo)
        {
            var wheel = "IFC import";
            var subject = isInfo ? ralveto.ExceptionSubmit.MakeSubjectString(wheel, true) : null;

            ralveto.ExceptionSubmit.Send(subject, error_sb.ToString(), wheel, null, null, true);
        }

        private void DoExport(string ifc_file_path, vim.ExportArgs exportArgs, ProgressBar pb)
        {
            SLog.Flush();

            var resInfo = IfcLoader.LoadIfc(exportArgs, ifc_file_path, pb);

            if (resInfo.IsOk)
            {
                // поддержка категорий столкновений
                var listCatName = new[]
                {
                    "IfcWall",
                    "IfcRoof",
                    "IfcWallStandardCase",
                    "IfcSlab",
                    "IfcStair"
                };
                ralveto.Utils.PrintCollisionCats("IFC", listCatName);
            }

            var errors_sb = new StringBuilder();
            // Errors logged during loading come first, followed by the result summary and
            // exception message when the load did not succeed.
            Log.GetErrorsString(errors_sb);
            if (!resInfo.IsSucceeded)
            {
                // Только WARNING или ERROR
                errors_sb.AppendLine(resInfo.ToString());
                if (resInfo.ex != null)
                {
                    errors_sb.AppendLine(resInfo.ex.Message);
                }
            }

            // Cleared after copying so a later report does not repeat them.
            Log.ClearErrors();

            // isInfo is true when there was no exception, so warnings without an exception go out
            // as informational reports.
            if (errors_sb.Length > 0)
            {
                // Только WARNING или ERROR
                doSendReport(errors_sb, resInfo.ex == null);
            }

            // End receives the load result; the ProgressBar was given the answer callback when it
            // was created.
            pb.End(resInfo);
        }

        public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            // Queued to the dispatcher so the check, deserialization and loading run on the UI
            // thread one request at a time, which keeps the exportProgress check consistent.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                if (exportProgress != null)
                {
                    answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs()
                    {
                        res = (int)DorviLin.RPC.Result.ProtocolConflict,
                        error_message = "Protocol conflict"
                    }));
                    (Application.Current as App).DoExit(-1);
                    return;
                }
                vim.ExportArgs exportArgs = null;
                try
                {
                    exportArgs = vim.ExportArgs.Deserialize(data);
                }
                catch (Exception e)
                {
                    string ex = e.ToString();
                    SLog.Write(ex);
                    answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs()
                    {
                        res = (int)DorviLin.RPC.Result.ProtocolConflict,
                        error_message = ex
                    }));
                    (Application.Current as App).DoExit(-1);
                    return;
                }
                exportProgress = new ProgressBar(this, answer, progress);
                DoExport(imported_file_path, exportArgs, exportProgress);
            }));
        }

        [Obsolete("PartExport is currently unusable")]
        public void OnPartExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            if (exportProgress != null)
            {
                answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs()
                {
                    res = (int)DorviLin.RPC.Result.ProtocolConflict,
                    error_message = "Protocol conflict"
                }));
                (Application.Current as App).DoExit(-1);
                return;
            }
            vim.ExportArgs exportArgs = null;
            try
            {
                exportArgs = vim.ExportArgs.Deserialize(data);
            }
            catch (Exception e)
            {
                string ex = e.ToString();
                SLog.Write(ex);
                answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs()
                {
                    res = (int)DorviLin.RPC.Result.ProtocolConflict,
                    error_message = ex
                }));
                (Application.Current as App).DoExit(-1);
                return;
            }
            exportProgress = new ProgressBar(this, answer, progress);
            DoExport(imported_file_path, exportArgs, exportProgress);
        }

        public void OnActionExit(AppCommon from, byte[] data)
        {
            // Queued on the dispatcher because DoExit may only be called from the main thread.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                (Application.Current as App).DoExit(-1);
            }));
        }
        /// <summary>
        /// isOk maps to exit code 0, otherwise -1; the exit is queued for the main thread.
        /// </summary>
        public void ExitApp(bool isOk)
        {                                     
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                (Application.Current as App).DoExit(isOk ? 0 : -1);
            }));
        }
        public Importer(string[] args)
        {
            imported_file_path = args[0];

            (ServiceClient.Singleton.appMaster as AppMaster).PostAsBroadcast(new vim.SMarkerApi()
            {
                code = vim.SMarkerApi.Code.OnDocumentOpened,
                file_name = imported_file_path,
                result = 0
            });
        }
    }
}
