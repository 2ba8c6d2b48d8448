/*
 * Checks that the IFC file exists, loads it as an IfcModel, sets the progress maximum to the item
 * count and hands the model to Export.DoExport. Each failure is returned as a ResultInfo instead
 * of being thrown.
 */
using amazon.lib;
using System;
using System.IO;
using static ralveto.Utils;

namespace ImportIFC;

public static class IfcLoader
{
  public static ResultInfo LoadIfc(vim.ExportArgs exportArgs, string ifcFilePath, Evvirel.IProgressBar progressBar)
  {
    if (!File.Exists(ifcFilePath))
    {
      return new ResultInfo(Result.BadFileName, $"Scene file doesn't exist : {ifcFilePath}", null);
    }

    Log.Write("Starting import " + ifcFilePath);

    using LogStopwatch logStopwatch = new("Loading IFC", null, true, false, 10);

    try
    {
      IfcModel model = new(ifcFilePath);
      model.Load();

      progressBar.Maximum = model.Items.Count;
      return Export.DoExport(exportArgs, progressBar, model);
    }
    catch (NotSupportedException ex)
    {
      // An unsupported schema raised while the IfcModel is being built is reported as a bad file
      // name.
      return new(Result.BadFileName, ex.Message, null);
    }
    catch (Exception ex)
    {
      logStopwatch.ExceptionWasThrown = true;
      Log.WriteError(nameof(LoadIfc), ex);
      return ResultInfo.FromException(ex, "Ifc import");
    }
  }
}
