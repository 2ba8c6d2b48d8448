/*
 * Finds or creates the project scene (Cad) for a model and prepares merge data before export. The
 * model's file path must map to a document UUID in the run settings. The scene is looked up among
 * loaded Cads, then restored, then newly created, and its import hierarchy is loaded. For imports,
 * merge data is narrowed to the matching entry. When the host plugin supports skipping unchanged
 * models, persistent data may mark the model as skippable, and the step then returns early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using PellaTia;
using ralveto;
using vim;
using vimexp;
using Project = ralveto.Project;

namespace Scheduler.Library.Tasks.Export.Steps
{
	public static class Step15_OpenSceneStep
	{
		public static void Execute(RunContext.ITaskRunContext context, RuntimeResources runtime,
			ralveto.DataModels.Model model, bool isImport, out bool modelShouldBeSkipped)
		{
            Log.Write("PublishTask: OpenScene");
			var cadPath = model.FilePath;
			var runSettings = runtime.Settings;
			// A path missing from this mapping is fatal, because the scene cannot be matched to a
			// project document.
			if (!runSettings.PathsToDocumentUuids.TryGetValue(cadPath, out var cadUuid))
			{
				throw new TaskRunException(
					string.Format(Resources.Scheduler_OpenSceneStep_ErrorMatchModelAndEvvirelProject,
						model.CadFamily), "");
			}

			var cad = runtime.Cads.FirstOrDefault(cad => string.Equals(cad.UUID, cadUuid));
			// Restore is tried only when no loaded Cad has the UUID; creating a new scene is the
			// last resort.
			if (cad == null && !TryRestoreCad(cadUuid, runtime, model, out cad))
			{
				cad = CreateScene(runtime, model, cadUuid);
			}
			cad.LoadSceneHierarchyImportOnly();

			context.CadMergeData = new CadMergeData();
			context.CadMergeData.models =
				isImport ?
				FindMergeDataForImportedModel(runSettings.LinksMergeData, model) : runSettings.LinksMergeData;

			if (vim.HostApp.IsPluginSupportSkipUnchangedModels(cad.GetHostAppId())
			    && !(runSettings.ExportParams?.force_export_ignore_skip_link ?? false))
			{
				var (models, _) = cad.GetModelsPersistentDataImportOnly(true);
				var model_to_export = models.FirstOrDefault();
				// Only the first persistent-data entry is checked, and only for imports; otherwise
				// the data is just attached to the merge data.
				if (model_to_export != null && isImport)
				{
					modelShouldBeSkipped =
						ModelExportSkip.CanSkipModelImport(
							model.FilePath, model_to_export, runSettings.ExportParams);
						 if (modelShouldBeSkipped)
						 {
						 	// Returning here leaves runtime.CadScene, imported_cad_id and the
						 	// merge data's persistent data unset for this model.
						 	return;
						 }
				}
				context.CadMergeData.modelPersistentData = models;
			}

			modelShouldBeSkipped = false;
			runtime.CadScene = cad;
			runtime.MoveImportToViewerArgs.imported_cad_id = cad.id;
		}

		static List<CadModelMergeData> FindMergeDataForImportedModel(
			IEnumerable<CadModelMergeData> mergeDataFromSettings, ralveto.DataModels.Model model)
		{
			// Gives a list of zero or one entries whose path matches exactly; two entries with the
			// same sourceFileName still yield one.
			return mergeDataFromSettings
				.Where(item => item.sourceFileName == model.FilePath).Take(1).ToList();
		}

		static bool TryRestoreCad(string externalUuid, RuntimeResources runtime, ralveto.DataModels.Model model, out Project.Cad cad)
		{
			var project = runtime.Project;
			string fileName = Path.GetFileName(model.FilePath);
			if (!project.TryRestoreCad(externalUuid, new List<string>() { fileName }, Path.GetFileName(model.ModelName), out cad))
			{
				return false;
			}
			Log.Write("Restoring removed Cad document with external_uuid = " + externalUuid);
			return true;
		}
		
		static Project.Cad CreateScene(RuntimeResources runtime, ralveto.DataModels.Model model, string desiredCadUuid)
		{
			string fileName = Path.GetFileName(model.FilePath);
			Project.Cad cad = runtime.Project.
				Prj4_AddCad(new List<string> { fileName }, Path.GetFileName(model.ModelName), desiredCadUuid);
			if (cad == null)
			{
				throw new TaskInternalException("Failed to create new scene");
			}
			// Reads import_local from runtime.MoveImportToViewerArgs, so that value must be set
			// before a new scene is created.
			var import_local = runtime.MoveImportToViewerArgs.import_local;
			cad.StoreImportLocalInProjectDB(import_local);
			return cad;
		}
	}
}
