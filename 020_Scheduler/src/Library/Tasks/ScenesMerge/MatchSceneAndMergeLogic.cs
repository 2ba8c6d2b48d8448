/*
 * Matches imported CAD models to scenes of a locked-free, freshly updated project and decides for
 * each model whether it updates an existing scene or becomes a new one. MatchTargetScenesAsync
 * opens the project, sends one model (or an Update task) through MatchOrAskUserSingleSceneAsync
 * and several models through MatchOrAskUserMultiimportAsync, then merges links and collects access
 * rights. Both matchers try automatic matches first (imported file path, then model name) and ask
 * the user through ISceneMatchContext only for what stays unresolved. A null scene in any mapping
 * means a new scene.
 */
using amazon.lib;
using ralveto.DataModels;
using Scheduler.Library.Tasks.Extensions;
using vim;
using ralveto;
using ralveto.db;
using Cad = ralveto.Project.Cad;
using static Scheduler.Library.Tasks.ScenesMerge.MatchSceneAndMergeLogic.MatchScenesResultCode;

namespace Scheduler.Library.Tasks.ScenesMerge;

public static class MatchSceneAndMergeLogic
{
	/// <summary>
	/// Values follow declaration order from Finished = 0 to ErrorOnProjectOpenUpdate = 5. The
	/// aliases reuse these values, so Error_SelectAnotherProject = 5 + 1 = 6 and the later members
	/// run on to MergeTargetSceneIncluded = 11.
	/// </summary>
	public enum MatchScenesResultCode
	{
		Finished,
		Cancel,
		Back,
		ErrorUserHasNotEnoughtRightsToDoAnything,
		ErrorProjectIsLocked,
		ErrorOnProjectOpenUpdate,
		// the task editor's (034) names, and the outcomes it tells apart
		Ok = Finished, MenuRequested = Back, MergeUiCanceled = Cancel, Error = ErrorOnProjectOpenUpdate, NothingToMerge = ErrorProjectIsLocked, NothingPartlyToMerge = ErrorUserHasNotEnoughtRightsToDoAnything,
		Error_SelectAnotherProject = ErrorOnProjectOpenUpdate + 1, Incompleted, InvalidInput, TargetModelsCrossReferencesTargetScene, ModelTargetSceneIncluded, MergeTargetSceneIncluded,
	}

	public static async Task<ScenesMatchResult> MatchTargetScenesAsync(Proto.TaskType taskType, IReadOnlyList<Model> models, amazon.lib.RevisionControl.ProjectItem projectItem, CadMergeData linksMergeData, ISceneMatchContext context)
	{
		// With no models, the result is Finished with full access rights and no mapping, and the
		// project is never opened.
		if (!models.Any())
		{
			return new(Finished, ResultInfo.Ok, null, new(true, true, true), false, false);
		}

		if (projectItem.IsProjectLocked())
		{
			return new(ErrorProjectIsLocked, ResultInfo.Ok, null, null, false, false);
		}

		// A null guard means the update failed, and its ResultInfo is passed back to the caller.
		var (projectGuard, resultInfo) = await context.RunLastingAsync(async () => await projectItem.UpdateProject());
		if (projectGuard == null)
		{
			return new(ErrorOnProjectOpenUpdate, resultInfo, null, null, false, false);
		}

		try
		{
			var project = projectGuard.Project;

			// Create rights are read up front because a model that gets a new scene takes its
			// access from them rather than from an existing scene.
			var isEnabledCreate3d = project.IsEnableCreate3d();
			var isEnabledCreate2d = project.IsEnableCreate2d();

			bool newScenesCreated = false;
			bool enable3DAccess = true;
			bool enable2DAccess = true;
			bool enableViewpointsAccess = project.IsEnable(Marker.OP.topviews, true);
			Dictionary<string, string> modelPathToUuidMapping = new();

			MatchScenesResultCode result;

			// An Update task always takes this path, so with several models only models[0] is
			// matched. Export is the only task type that lets 2D create rights count in place of
			// edit rights.
			if (taskType == Proto.TaskType.Update || models.Count == 1)
			{
				var model = models[0];

				(MatchScenesResultCode code, Cad? cad) = await MatchOrAskUserSingleSceneAsync(project, model, context, taskType == Proto.TaskType.Export);
				result = code;

				if (result == Finished)
				{
					newScenesCreated = cad == null;

					// A new scene gets a fresh GUID in "N" format (32 hex digits without hyphens).
					// A matched scene keeps its external_uuid.
					modelPathToUuidMapping[model.FilePath] = newScenesCreated ? Guid.NewGuid().ToString("N") : cad!.external_uuid;

					//Access rights
					enable3DAccess = newScenesCreated ? isEnabledCreate3d : project.IsEnableEdit(cad!);
					enable2DAccess = newScenesCreated ? isEnabledCreate2d : project.IsEnableCreate2d(cad!);

					//Update links
					if (!newScenesCreated && linksMergeData != null)
					{
						// Only Update may ask the user about unmatched links. Any other task
						// merges the links without a dialog.
						if (taskType == Proto.TaskType.Update)
						{
							result = await MergeLinksOrAskUserAsync(cad!, model.CadId, linksMergeData, context);
						}
						else
						{
							MergeMultiLinks(new Dictionary<string, Cad?>() { {model.FilePath, cad! } }, linksMergeData);
						}
					}
				}
			}
			else
			{
				var (code, mappedModels) = await MatchOrAskUserMultiimportAsync(project, models, context);
				result = code;

				if (result == Finished)
				{
					newScenesCreated = false;
					foreach (var model in models)
					{
						var cad = mappedModels[model.FilePath];
						bool isNew = cad == null;
						// The flag becomes true as soon as any one model maps to null.
						newScenesCreated |= isNew;
						modelPathToUuidMapping[model.FilePath] = isNew ? Guid.NewGuid().ToString("N") : cad!.external_uuid;
					}

					//Update links
					if (linksMergeData != null)
					{
						MergeMultiLinks(mappedModels, linksMergeData);
					}
				}
			}

			// Cancel drops the mapping. Back and the error codes still return the mapping and the
			// rights collected so far.
			if (result == Cancel)
			{
				return new(Cancel, ResultInfo.Ok, null, null, false, false);
			}

			var isEnabledPositioning = project.IsEnabledPositioning();
			SceneAccessRights sceneAccessRights = new(enable3DAccess, enable2DAccess, enableViewpointsAccess);

			return new(result, ResultInfo.Ok, modelPathToUuidMapping, sceneAccessRights, newScenesCreated, isEnabledPositioning);
		}
		finally
		{
			// This runs on every return after a successful update, including exceptions, so the
			// opened project is always released.
			if (projectGuard != null)
				projectGuard.Dispose();
		}
	}

	//Asks user to choose which model to update.
	private static async ValueTask<(MatchScenesResultCode code, Cad? cad)> MatchOrAskUserSingleSceneAsync(Project project, Model model, ISceneMatchContext context, bool isExport)
	{
		// && binds tighter than ||, so edit rights OR (export AND 2D create rights) is required,
		// and the CAD type must match in every case.
		var isEnableEdit = (Cad cad) => (project.IsEnableEdit(cad) || isExport && project.IsEnableCreate2d(cad)) && cad.IsSameCadType(model.CadId, model.ModelName);
		var cads = project.Prj5_GetCadsExcludeHierarchy(project.GetRevision(ProjectBranchType.Developement, project.currentProjectRev.number));
		var viewCads = cads.Where(isEnableEdit).ToArray();

		{
			// Priority: a scene that imported this exact file path wins over a scene matched only
			// by model name.
			var cad = viewCads.FirstOrDefault(cad => cad.IsLocalImported(model.FilePath));
			if (cad != null)
				return (Finished, cad);
		}

		{
			var cad = viewCads.FirstOrDefault(cad => cad.IsCadMatchesModelName(model.ModelName));
			if (cad != null)
				return (Finished, cad);
		}

		// With no candidate scenes, a null scene (create new) is returned if the user may create;
		// otherwise no outcome is possible.
		if (!viewCads.Any())
		{
			//Create new or cancel if user has no enough rights
			if (project.IsEnableCreate3d() || isExport && project.IsEnableCreate2d())
				return (Finished, null);

			return (ErrorUserHasNotEnoughtRightsToDoAnything, null);
		}

		//Ask user to select model to modify
		var (result, selectedCad) = await context.AskUserSelectSingleSceneAsync(project, model, cads);
		// The selected scene is passed on only for Finished, so cancel or back never yields a
		// scene.
		return (result, result == Finished ? selectedCad : null);
	}

	public class MultiImportItem : IMergeEvvirelItem
	{
		public string Name => Cad.GetModelName();
		public required Cad Cad { get; init; }
	}

	public class MultiImportCadItem : IMergeCadItem
	{
		public string FilePath { get; }
		public string ModelName { get; }
		public Cad? Cad { get; private set; }
		public IReadOnlyList<MultiImportItem> ItemsForUserChoice { get; }

		public MultiImportCadItem(string filePath, string modelName, IReadOnlyList<MultiImportItem> itemsForUserChoice)
		{
			FilePath = filePath;
			ModelName = modelName;
			ItemsForUserChoice = itemsForUserChoice;
		}

		/// <summary>
		/// A null item clears Cad, which means a new scene. An item of another IMergeEvvirelItem
		/// type makes the cast throw InvalidCastException.
		/// </summary>
		public void SetMappedEvvirelItem(IMergeEvvirelItem evvirelItem)
		{
			Cad = ((MultiImportItem?)evvirelItem)?.Cad;
		}
	}

	private static async Task<(MatchScenesResultCode code,IReadOnlyDictionary<string, Cad?> mappedModels)> MatchOrAskUserMultiimportAsync(Project project, IReadOnlyList<Model> sourceModels, ISceneMatchContext context)
	{
		// matchedCads keeps any scene from being given to two models. When several models compete,
		// the earlier model in sourceModels wins.
		HashSet<Cad> matchedCads = new HashSet<Cad>();
		var mappedModels = new Dictionary<string, Cad?>();

		var revision = project.GetRevision(ProjectBranchType.Developement, project.currentProjectRev.number);
		var viewCads = project.Prj5_GetCadsExcludeHierarchy(revision)
			.Where(project.IsEnableEdit)
			.ToArray();

		//Search for any cads in project that has imported cad path
		foreach (var sm in sourceModels)
		{
			var matchedCad = viewCads.FirstOrDefault(c => c.IsLocalImported(sm.FilePath) && c.IsSameCadType(sm.CadId, sm.ModelName) && !matchedCads.Contains(c));
			if (matchedCad != null)
			{
				mappedModels[sm.FilePath] = matchedCad;
				matchedCads.Add(matchedCad);
			}
		}

		// Find scenes with matching cads
		var modelsLeft = sourceModels
			.Where(sm => !mappedModels.ContainsKey(sm.FilePath))
			.ToList();

		foreach (var sm in modelsLeft)
		{
			var matchedCad = viewCads.FirstOrDefault(c => c.IsCadMatchesModelName(sm.ModelName) && c.IsSameCadType(sm.CadId, sm.ModelName) && !matchedCads.Contains(c));
			if (matchedCad != null)
			{
				mappedModels[sm.FilePath] = matchedCad;
				matchedCads.Add(matchedCad);
			}
		}

		if (mappedModels.Count == sourceModels.Count)
		{
			return (Finished, mappedModels);
		}

		// Without 3D create rights, the returned mapping holds only the unmatched models, each set
		// to null. The automatic matches are left out.
		if (!project.IsEnableCreate3d())
		{
			return (ErrorUserHasNotEnoughtRightsToDoAnything, modelsLeft.ToDictionary(m => m.FilePath, m => (Cad?)null));
		}

		//Ask user to select models to modufy
		var cadsExceptFoundMatches = viewCads.Except(matchedCads);
		var groupByHostId = cadsExceptFoundMatches.GroupBy(c => c.GetHostAppId()).ToArray();
		var hostIdsMatched = groupByHostId.Select(item => item.Key).ToHashSet();
		foreach (var sm in modelsLeft)
		{
			// A model whose host app has no remaining scene can only become a new scene, so it is
			// mapped to null without asking.
			if (!hostIdsMatched.Contains(sm.CadId))
			{
				mappedModels[sm.FilePath] = null;
		}
		}

		if (mappedModels.Count == sourceModels.Count)
		{
			return (Finished, mappedModels);
		}

		var groupsWithCadsGroupedByHostAppId = groupByHostId.ToDictionary(g => g.Key, g => g.Select(item => new MultiImportItem() { Cad = item }).ToArray());

		var multiCadItems = new List<MultiImportCadItem>();
		// Models already mapped to null above are listed again here, with an empty choice list,
		// since their host id has no group.
		foreach (var sm in modelsLeft)
		{
			if (!groupsWithCadsGroupedByHostAppId.TryGetValue(sm.CadId, out MultiImportItem[]? cads))
			{
				cads = Array.Empty<MultiImportItem>();
			}

			MultiImportCadItem multiCadItem = new(sm.FilePath, sm.ModelName, cads);
			multiCadItems.Add(multiCadItem);
		}

		var result = await context.AskUserToMapItemsAsync(multiCadItems);

		foreach (var item in multiCadItems)
		{
			// These user answers overwrite every entry for the remaining models, including the
			// nulls set earlier. The user's result code is returned whatever it is.
			mappedModels[item.FilePath] = item.Cad;
	}

		return (result, mappedModels);
}

	private static void MergeMultiLinks(IReadOnlyDictionary<string, Cad?> modelPathToCadMapping, CadMergeData linksMergeData)
	{
		// One single-element container is reused: element 0 is replaced by each model's merge
		// data, so FindMatches only ever sees one model at a time.
		CadMergeData cadMergeData = new CadMergeData() { models = new List<CadModelMergeData>() { null } };

		foreach (var viewMergeData in linksMergeData.models)
		{
			if (modelPathToCadMapping.TryGetValue(viewMergeData.sourceFileName, out var cad))
			{
				// The hierarchy is loaded before the link root is checked; scenes without a link
				// root are skipped, and models not in the mapping or mapped to null are ignored.
				cad?.LoadSceneHierarchyImportOnly();
				if (cad?.link?.root != null)
				{
					cadMergeData.models[0] = viewMergeData;
					ScenesMerger.FindMatches(cad!, cadMergeData, cad!.GetHostAppId());
				}
			}
		}
	}


	/// <summary>Returns the user's answer if unmatched links had to be mapped. Otherwise returns Finished</summary>
	private static async Task<MatchScenesResultCode> MergeLinksOrAskUserAsync(Cad cadScene, HostApp.Id cadHostAppId, CadMergeData? linksMergeData, ISceneMatchContext context)
	{
		// Finished is kept when the scene is empty or every link matched automatically.
		var result = Finished;
		cadScene.LoadSceneHierarchyImportOnly();
		if (cadScene.link?.root != null)
		{
			var scenesMerger = ScenesMerger.FindMatches(cadScene, linksMergeData, cadHostAppId);
			if (scenesMerger.HasUnmatchedLinks)
			{

				// The merge is applied only after the user confirms with Finished. Any other
				// answer leaves the scene unchanged and is returned as is.
				result = await context.AskUserToMapItemsAsync(scenesMerger.EvvirelLinks, scenesMerger.Cad2EvvirelMap);

				if (result == Finished)
				{
					scenesMerger.Merge();
				}
			}
		}
		else
		{
			amazon.lib.Log.Write("Merge scenes: No root VimedTreeNode (Empty scene)");
		}

		return result;
	}
}
