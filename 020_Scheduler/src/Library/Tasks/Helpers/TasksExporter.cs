/*
 * Writes scheduler tasks to JSON files in a folder, one at a time, and reports one ExportResult
 * per task. Invalid input is returned as a single failure result instead of an exception. Each
 * file name is the display name, shortened to fit the path limit, with a timestamp suffix, then
 * sanitized and resolved with FindFreePath. A failed write deletes its partial file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using amazon.lib;
using Scheduler.Proto;
using ralveto.Utility;
using static ralveto.Utils;

namespace Scheduler.Library.Tasks.Helpers;

public static class TasksExporter
{
	private const string Extension = ".json";

	public static async Task<ExportResult> ExportTaskAsync(ISchedulerTask task, string folderPath, bool showFilesAfterExport = false)
	{
		if (task == null)
		{
			Log.Write("TaskExporter: task is null");
			return new ExportResult { ResultInfo = new ResultInfo(Result._EN_EMPTY_PATH_IS_SPECIFIED, $"TaskExporter: task is null") };
		}

		// Safe to call Single: ExportTasksAsync returns exactly one entry for a single non-null
		// task, whether it succeeds or fails.
		return (await ExportTasksAsync(new List<ISchedulerTask> { task }, folderPath, showFilesAfterExport)).Single();
	}

	public static async Task<IList<ExportResult>> ExportTasksAsync(IEnumerable<ISchedulerTask> tasks, string folderPath, bool showFilesAfterExport = false)
	{
		var exportTasks = tasks?.ToList();
		// An empty task list or a missing folder gives a one-item failure list. That is why
		// ExportTaskAsync can call Single.
		if (exportTasks == null || !exportTasks.Any())
		{
			Log.Write("TaskExporter: list tasks is empty or null");
			return new List<ExportResult> { new() { ResultInfo = new ResultInfo(Result._EN_EMPTY_PATH_IS_SPECIFIED, $"TaskExporter: list tasks is empty or null") } };
		}

		if (string.IsNullOrEmpty(folderPath))
		{
			Log.Write("TaskExporter: folder path is empty or null");
			return new List<ExportResult>() { new ExportResult { ResultInfo = new ResultInfo(Result._EN_EMPTY_PATH_IS_SPECIFIED, $"TaskExporter: folder path is empty or null") } };
		}

		var exportResult = new List<ExportResult>();
		// Exports run one after another, and results keep the input order.
		foreach (var task in exportTasks)
			exportResult.Add(await ExportAsync(task, folderPath));

		// The folder is opened only when at least one export succeeded.
		if (showFilesAfterExport && exportResult.Any(i => i.ResultInfo.IsOk))
			ProcessHelper.ShowExplorer(folderPath);
		return exportResult;
	}

	private static async Task<ExportResult> ExportAsync(ISchedulerTask task, string folderPath)
	{
		string filename = GetName(folderPath, task.DisplayName.Value);
		filename = PathHelper.SanitizeFileName(filename);
		var exportingFilePath = Path.Combine(folderPath, filename + Extension);
		exportingFilePath = FileHelper.FindFreePath(exportingFilePath);

		try
		{
			var proto = TaskConverter.ToProto(task);

			// mask all properties
			string protoJson = JsonSerializer.Serialize(new JsonTaskDefinition(proto, TaskDefinitionFields.All), Constants.SerializerOptions);

			// The writer is scoped to the try block, so it is closed before the catch runs and can
			// delete the partial file.
			using var sw = File.CreateText(exportingFilePath);
			await sw.WriteAsync(protoJson);
			return new ExportResult { ResultInfo = ResultInfo.Ok, Task = task, ExportedFilePath = exportingFilePath };
		}
		catch (Exception e)
		{
			string logMessage = "TaskExporter: Name: " + task.DisplayName.Value + ". Error: " + e.Message;
			Log.Write(logMessage);
			if (File.Exists(exportingFilePath))
				File.Delete(exportingFilePath);
			return new ExportResult { ResultInfo = new ResultInfo(Result._EN_FAIL, logMessage), Task = task, ExportedFilePath = null };
		}
	}

	private static string GetName(string folderPath, string displayName)
	{

		// Shortens the display name by however far the estimated length exceeds the limit. For
		// example, with a 260 limit and an estimate of 270, the last 10 characters of the name are
		// removed. A larger excess empties the name and leaves only the timestamp suffix.
		int maxPathLength = GlobalConfig.LongPathsEnabled() ? 32767 : 260;
		string newFileName = displayName;
		int newFileFullPathLength = folderPath.Length + newFileName.Length + Constants.SortableTimestamp.Length + 1;

		if (newFileFullPathLength > maxPathLength)
		{
			int diff = newFileFullPathLength - maxPathLength;
			newFileName = newFileName[..^Math.Min(diff, newFileName.Length)];
		}

		return newFileName + '_' + Constants.SortableTimestamp;
	}
}
