/*
 * Handles one import of a 12d file for this process. The constructor takes the file path from the
 * command line and announces the opened document. An export request then deserializes its
 * arguments, creates the single progress bar, runs Loader12d and gathers logged errors into a
 * report. The progress bar doubles as a one-export guard: a second request is answered with res -3
 * and the application exits.
 */
using amazon.lib;
using DorviLin;
using System;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using vim;
using ralveto;
using ralveto.DataModels;
using SMarkerApi = vim.SMarkerApi;

namespace Import12d;

public class Importer : Evvirel.IProgressBarHolder
{
    private readonly string imported_file_path;
    public Evvirel.ProgressBar exportProgress { get; set; }

    void doSendReport(StringBuilder error_sb, bool isInfo)
    {
        var msg_prefix = "Import12d";
        // An info report gets a built subject line; an error report passes a null subject.
        ralveto.ExceptionSubmit.Send(isInfo ? ralveto.ExceptionSubmit.MakeSubjectString(msg_prefix, true) : null, error_sb.ToString(), msg_prefix, null, null, true);
    }

    private void DoExport(string ifc_file_path, vim.ExportArgs exportArgs, Evvirel.ProgressBar pb)
    {
        // Flushes pending log output before the load begins.
        SLog.Flush();
        var result = Loader12d.Load12d(exportArgs, ifc_file_path, pb);

        var error_sb = new StringBuilder();
        // The report holds errors logged during the load plus, on failure, the result text and
        // exception message; logged errors are then cleared so they are not sent again.
        Log.GetErrorsString(error_sb);
        if (!result.IsSucceeded)
        {
            error_sb.AppendLine(result.ToString());
            if (result.ex != null) error_sb.AppendLine(result.ex.Message);
        }

        Log.ClearErrors();
        if (error_sb.Length != 0)
        {
            // The report is marked as info when there is no exception, even if the load failed.
            doSendReport(error_sb, result.ex == null);
        }

        pb.End(result);
    }

    /// <summary>
    /// The request is queued onto the UI dispatcher, so the guard check, the load and the answer
    /// run on the UI thread.
    /// </summary>
    public void OnExport(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
    {
        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
            new Action(() =>
            {
                // A non-null progress bar means an export has already started in this process.
                if (exportProgress != null)
                {
                    answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs { res = -3, error_message = "Protocol conflict" }));
                    (Application.Current as App).DoExit(-1); // Exit without reporting
                    return;
                }

                vim.ExportArgs exportArgs = null;
                try
                {
                    exportArgs = vim.ExportArgs.Deserialize(data);
                }
                catch (Exception ex)
                {
                    var e = ex.ToString();
                    SLog.Write(e);
                    // Bad request bytes are answered with res -3 and the exception text, and the
                    // application exits without a report.
                    answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs { res = -3, error_message = e }));
                    (Application.Current as App).DoExit(-1); // Exit without reporting
                    return;
                }

                exportProgress = new Evvirel.ProgressBar(this, answer, progress);

                DoExport(imported_file_path, exportArgs, exportProgress);
            }));
    }

    /// <summary>
    /// Same flow as OnExport but run on the calling thread and not queued onto the dispatcher.
    /// </summary>
    public void OnPartExport(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
    {
        if (exportProgress != null)
        {
            answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs { res = -3, error_message = "Protocol conflict" }));
            (Application.Current as App).DoExit(-1); // Exit without reporting
            return;
        }

        vim.ExportArgs exportArgs = null;
        try
        {
            exportArgs = vim.ExportArgs.Deserialize(data);
        }
        catch (Exception ex)
        {
            var e = ex.ToString();
            SLog.Write(e);
            answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs { res = -3, error_message = e }));
            (Application.Current as App).DoExit(-1); // Exit without reporting
            return;
        }

        exportProgress = new Evvirel.ProgressBar(this, answer, progress);

        DoExport(imported_file_path, exportArgs, exportProgress);
    }

    /// <summary>
    /// The incoming data is ignored; any exit request closes with code -1.
    /// </summary>
    public void OnActionExit(DorviLin.AppCommon from, byte[] data)
    {
        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
            new Action(() =>
            {
                (Application.Current as App).DoExit(-1); // Do not report again
            }));
    }

    public void ExitApp(bool isOk)
    {
        // Exit code 0 for success, -1 otherwise, via the UI dispatcher.
        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
        {
            (Application.Current as App).DoExit(isOk ? 0 : -1);
        }));
    }

    public Importer(string[] args)
    {
        // The first command-line argument is the file to import; an empty argument list throws
        // here.
        imported_file_path = args[0];

        (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppMaster).PostAsBroadcast(new SMarkerApi()
        {
            code = SMarkerApi.Code.OnDocumentOpened,
            file_name = imported_file_path,
            result = 0
        });
    }
}
