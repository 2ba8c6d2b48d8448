/*
 * Decides how an import task's saved models relate to the currently selected models. It returns a
 * link type, the matched saved models and the unmatched selected ones. An exact match by file path
 * wins first. Otherwise each selected model is paired with a same-named saved model whose path
 * maps to an equal document uuid.
 */
using System.Collections.Generic;
using System.Linq;
using Scheduler.Library.Tasks.Export;
using ralveto.DataModels;
using vim;

namespace SharedGui.Scheduler.Extensions;

/// <summary>
/// Matched holds saved task models, and Other holds selected models.
/// </summary>
public record ImportTaskLinkData(
	ImportTasksLinkType LinkType,
	List<Model> Matched,
	List<Model> Other);

public static class ImportTaskDataExtensions
{
	public static ImportTaskLinkData GetTasksLinkType(this ExportTaskData data, List<Model> models,
		Dictionary<string, string> pathToExternalUuids)
	{
		var exportDataModels = data.Models;
		var documentUuids = data.PathsToDocumentUuids;
		if (!models.Any())
		{
			return new ImportTaskLinkData(ImportTasksLinkType.NothingSelected, new List<Model>(), models);
		}

		// Sorting both sides by FilePath makes the comparison ignore order; ModelEqualityComparer
		// decides whether two models are equal.
		if (exportDataModels
			.OrderBy(m => m.FilePath)
			.SequenceEqual(models.OrderBy(m => m.FilePath), ModelEqualityComparer.Instance))
		{
			return new ImportTaskLinkData(ImportTasksLinkType.LinkedToThisModel, models, new List<Model>());
		}

		var     matchedModels = new List<Model>();
		var     otherModels   = new List<Model>();
		foreach (var model in models)
		{
			bool matched = false;
			// For example, if A and B are selected and only A's uuid matches a saved A, there is
			// one match, so the result is LinkedToThisModelAndOtherModels.
			foreach (var exportDataModel in exportDataModels.Where(m => m.ModelName.Equals(model.ModelName)))
			{
				if (ModelLinked(model, pathToExternalUuids, exportDataModel, documentUuids))
				{
					matchedModels.Add(exportDataModel);
					matched = true;
					break;
				}
			}
			if (!matched)
			{
				otherModels.Add(model);
			}
		}

		if (matchedModels.Count == models.Count)
		{
			return new ImportTaskLinkData(ImportTasksLinkType.LinkedToThisModel, matchedModels, otherModels);
		}

		if (matchedModels.Count > 0 && matchedModels.Count < models.Count)
		{
			return new ImportTaskLinkData(ImportTasksLinkType.LinkedToThisModelAndOtherModels, matchedModels, otherModels);
		}

		// Reached only when nothing matched; a task with no saved models links to nothing.
		if (!exportDataModels.Any())
		{
			return new ImportTaskLinkData(ImportTasksLinkType.NothingSelected, new List<Model>(), models);
		}
		// The first saved model's CadId stands for the whole task, and every selected model must
		// share it.
		var cadId = exportDataModels.First().CadId;
		if (!models.All(model => model.CadId == cadId))
		{
			return new ImportTaskLinkData(ImportTasksLinkType.NothingSelected, new List<Model>(), models);
		}

		return new ImportTaskLinkData(
			ImportTasksLinkType.LinkedToThisCad, new List<Model>(), models);
	}

	/// <summary>
	/// The non-short-circuit &amp; runs both lookups. A missing path on either side makes the
	/// result false, even when both uuids are null.
	/// </summary>
	private static bool ModelLinked(Model leftModel, IReadOnlyDictionary<string, string> leftMapping,
		Model rightModel, IReadOnlyDictionary<string, string> rightMapping) =>
		leftMapping.TryGetValue(leftModel.FilePath, out string leftDocumentUuid) &
		rightMapping.TryGetValue(rightModel.FilePath, out string rightDocumentUuid) &
		leftDocumentUuid == rightDocumentUuid;

}
