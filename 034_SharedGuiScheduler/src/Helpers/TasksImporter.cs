/*
 * Wraps the library importer with file-open dialogs limited to JSON files. ImportTasksAsync lets
 * the user choose several files and caches the imported tasks through the given cache worker.
 * ImportTaskAsync imports one file against the model loaded in the CAD application. Cancelling
 * either dialog returns a result marked UserCancel.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using amazon.lib;
using Microsoft.WindowsAPICodePack.Dialogs;
using Scheduler.Library.Cache;
using ralveto.DataModels;
using Scheduler.Library.Tasks.Helpers;
using SharedGui.CustomControls;
using SharedGui.Extensions;
using Application = System.Windows.Application;
using MessageBox = System.Windows.Forms.MessageBox;
using Library = Scheduler.Library;

namespace SharedGui.Scheduler.Helpers;

public static class TasksImporter
{
  /// <summary>
  /// Import scheduler tasks.
  /// </summary>
  /// <param name="cacheWorker"> Cache worker for caching imported tasks. </param>
  /// <returns> <see cref="ImportResult"/> list. </returns>
  public static async Task<IList<ImportResult>> ImportTasksAsync(ICacheWorker cacheWorker)
  {
    var dialog = new CommonOpenFileDialog(PellaTia.Resources.Scheduler_ImportTasks);
    dialog.Filters.Add(new CommonFileDialogFilter("JSON", "*.json"));
    dialog.Multiselect = true;
    dialog.EnsureFileExists = true;

    if (dialog.ShowDialog() is not CommonFileDialogResult.Ok) {
      return new List<ImportResult> { new ImportResult { ResultInfo = ResultInfo.UserCancel } };
    }

    // OfType keeps only the string entries, and ToArray materialises them before the library call.
    var files = dialog.FileNames.OfType<string>().ToArray();
    return await Library.Tasks.Helpers.TasksImporter.ImportTasksAsync(cacheWorker, files);
  }

  /// <summary>
  /// Import scheduler task.
  /// </summary>
  /// <param name="currentModel">Current model loaded in cad.</param>
  /// <returns> <see cref="ImportResult"/>. </returns>
  public static async Task<ImportResult> ImportTaskAsync(Model currentModel)
  {
    var dialog = new CommonOpenFileDialog(PellaTia.Resources.Scheduler_ImportTask);
    dialog.Filters.Add(new CommonFileDialogFilter("JSON", "*.json"));
    dialog.EnsureFileExists = true;

    // An Ok result with an empty file name is treated as a cancel too.
    if (dialog.ShowDialog() is not CommonFileDialogResult.Ok || string.IsNullOrEmpty(dialog.FileName)) {
      return new ImportResult { ResultInfo = ResultInfo.UserCancel };
    }

    // The library calls this callback when the file's model conflicts with the current model and
    // gets back the user's answer; closing the dialog without a choice yields false through
    // GetValueOrDefault.
    return await Library.Tasks.Helpers.TasksImporter.ImportTaskAsync(currentModel, dialog.FileName, (currentMode, model, errorType) =>
    {
      var questionDialog = GetChangeModelQuestionDialog(currentMode, model, errorType);
      return questionDialog.ShowDialogWithOverlay(false).GetValueOrDefault();
    });
  }

  private static ModalDialog GetChangeModelQuestionDialog(Model cadModel, Model importModel, ModelErrorType errorType)
  {
    // The dialog text comes from ModelErrorHelper for the given pair of models and error type.
    var description = ModelErrorHelper.GetErrorMessage(cadModel, importModel, errorType);
    return new ModalDialog {
      Title = PellaTia.Resources.Scheduler_TasksImporter_ImportModelConflict,
      InnerContent = description,
      MessageLevel = ralveto.MessageLevel.Info
    };
  }
}
