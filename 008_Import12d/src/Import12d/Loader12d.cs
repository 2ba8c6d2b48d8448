/*
 * Loads a 12d file for one export: checks that the file exists, runs Export.Parse, and always
 * closes the export afterwards. The close result is returned, or the exception result when parsing
 * throws.
 */
using System;
using System.IO;
using amazon.lib;

namespace Import12d;

public static class Loader12d
{
    private static Evvirel.ProgressBar pb;

    public static ResultInfo Load12d(vim.ExportArgs exportArgs, string ifc_file_path, Evvirel.ProgressBar _pb)
    {
        pb = _pb;

        Log.Write("Open file: {0}", ifc_file_path);
        var isFileExisting = File.Exists(ifc_file_path);
        if (!isFileExisting)
        {
            // A missing file is reported before any project is opened.
            return new ResultInfo(Result.InternalError, "Scene file doesn't exist : " + ifc_file_path);
        }

        var result = ResultInfo.UnexpectedError;

        Export export12d = null;
        using (var stopwatch = new ralveto.Utils.LogStopwatch("Loading 12D"))
        {
            try
            {
                export12d = new Export(exportArgs, _pb);
                // The bool from Parse is not used; the outcome comes from Close in the finally
                // block.
                export12d.Parse(ifc_file_path);
            }
            catch (Exception ex)
            {
                stopwatch.ExceptionWasThrown = true;
                Log.WriteError("Import 12d. Exception occurred:", ex);
                // The return value is fixed here, before the finally runs Close, so when parsing
                // throws the caller gets this exception result, not the close result.
                return result = ResultInfo.FromException(ex, "Import 12d. Exception occurred.");
            }
            finally
            {
                if (export12d != null)
                {
                    result = export12d.Close();
                }
            }
        }

        return result;
    }
}
