/*
 * Wraps the library exporter with UI: a folder picker chooses the destination, and cancelling
 * yields a result marked UserCancel. Before any dialog, the multi-task export checks every task
 * for properties the export format does not support. If any task has them, it shows an error
 * naming the first such task and exports nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using amazon.lib;
using SharedGui.CustomControls;
using Application = System.Windows.Forms.Application;
using Library = Scheduler.Library;

namespace SharedGui.Scheduler.Helpers;

public static class TasksExporter
{
  /// <summary>
  /// Show folder browser dialog to select export folder.
  /// </summary>
  /// <param name="task">Task, that will be exported</param>
  /// <returns>ExportResult</returns>
  public static async Task<Library.Tasks.Helpers.ExportResult> ExportTaskAsync(Library.Tasks.ISchedulerTask task)
  {
    var dialog = new System.Windows.Forms.FolderBrowserDialog();
    if (dialog.ShowDialog() == DialogResult.OK) {
      return await Library.Tasks.Helpers.TasksExporter.ExportTaskAsync(task, dialog.SelectedPath);
    }

    // Cancelling the dialog returns a single UserCancel result instead of throwing.
    return new Library.Tasks.Helpers.ExportResult { ResultInfo = ResultInfo.UserCancel };
  }

  /// <summary>
  /// Show folder browser dialog to select export folder.
  /// </summary>
  /// <param name="tasks">Collection of tasks, that will be exported</param>
  /// <returns>Collection of ExportResult</returns>
  public static async Task<IList<Library.Tasks.Helpers.ExportResult>> ExportTasksAsync(IReadOnlyCollection<Library.Tasks.ISchedulerTask> tasks)
  {
    // A null collection counts as having no unsupported tasks.
    var isTasksSchedulerEngine = tasks?.Any(t => Library.Tasks.Helpers.SchedulerTaskHelpers.HasNotSupportedProperties(t))
                                 ?? false;

    if (isTasksSchedulerEngine) {
      var nonExportableTask = tasks.First(t => Library.Tasks.Helpers.SchedulerTaskHelpers.HasNotSupportedProperties(t)).DisplayName;
      ModalDialog.ShowError(PellaTia.Resources.Scheduler_ExportTaskError_UnsupportedTaskFormatTitle, string.Format(PellaTia.Resources.Scheduler_ExportTaskError_UnsupportedTaskFormatMessage, nonExportableTask));
      // This path reports a single UserCancel result, not one per task, so callers cannot tell it
      // apart from a cancelled dialog by the result alone.
      return new List<Library.Tasks.Helpers.ExportResult> { new Library.Tasks.Helpers.ExportResult { ResultInfo = ResultInfo.UserCancel } };
    }

    var dialog = new FolderBrowserDialog();
    if (dialog.ShowDialog() == DialogResult.OK) {
      // Only a confirmed folder reaches the library exporter.
      return await Library.Tasks.Helpers.TasksExporter.ExportTasksAsync(tasks, dialog.SelectedPath);
    }

    return new List<Library.Tasks.Helpers.ExportResult> { new Library.Tasks.Helpers.ExportResult { ResultInfo = ResultInfo.UserCancel } };
  }
}
