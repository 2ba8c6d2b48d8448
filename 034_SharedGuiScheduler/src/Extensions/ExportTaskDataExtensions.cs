/*
 * Classifies how an export task relates to the open model. It also replaces the task's stored
 * scene mapping, merge data and model list with fresh values.
 */
using System;
using System.Linq;
using amazon.lib;
using PellaTia;
using Scheduler.Library.Tasks.Export;
using ralveto.DataModels;
using vim;

namespace SharedGui.Scheduler.Extensions;

public static class ExportTaskDataExtensions
{
	public static TasksLinkType GetTasksLinkType(this ExportTaskData data, Model currentModel)
	{
		var exportDataModels = data.Models;
		// Only the first saved model is compared, and an empty model list passes null.
		switch (currentModel.ModelComparisonErrors(exportDataModels.FirstOrDefault(), null))
		{
			case ModelErrorType.Ok:
				return TasksLinkType.LinkedToThisModel;
			
			// NoProxy counts as a CAD-level link only when both ids name the same CAD; otherwise
			// it falls through to NoLink.
			case ModelErrorType.NoProxy when HostApp.IsSameCadId(data.CadId, currentModel.CadId):
				return TasksLinkType.LinkedToThisCad;

			case ModelErrorType.Different:
				return TasksLinkType.LinkedToAnotherModel;
			
			default:
				return TasksLinkType.NoLink;
		}
	}

	public static ResultInfo RefreshLinks(this ExportTaskData exportData,
		System.Collections.Generic.IReadOnlyDictionary<string, string> scenesMapping,
		System.Collections.Generic.IEnumerable<CadModelMergeData> linksMergeData, Model model)
	{
		try
		{
			exportData.PathsToDocumentUuids.Clear();
			foreach (var scene in scenesMapping)
			{
				var (key, value) = scene;
				// Add would throw on a duplicate key, but the source is a dictionary, so its keys
				// are unique.
				exportData.PathsToDocumentUuids.Add(key, value);
			}

			exportData.LinksMergeData.Clear();
			exportData.LinksMergeData.AddRange(linksMergeData);

			exportData.Models.Clear();
			exportData.Models.Add(model);

			return ResultInfo.Ok;
		}
		catch (Exception ex)
		{
			// Any exception is logged and returned as a FilesNotFound result rather than rethrown.
			Log.Write(ex.ToString());
			return new ResultInfo(Result.FilesNotFound,
				Resources.Scheduler_ExportTaskData_ErrorRefreshLinks, null);
		}
	}
}
