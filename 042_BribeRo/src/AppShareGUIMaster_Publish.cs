/*
 * Handles importing several files into a project and preparing scheduled publishing.
 * MultipleImportHandler maps each file to an existing editable cad scene or a new one, asking the
 * user through a linking window when needed. It also merges CAD scene data with existing links and
 * creates new cad scenes. Callback-driven UI steps are wrapped as Tasks through
 * TaskCompletionSource. MoveImportToViewerArgs is shared state: createCadScene fills it, and
 * merge_scenes reads and updates it. MultipleScheduleHandler builds export parameters and access
 * rights, shows the scheduled-settings tab, and releases its project, branch and lock progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using DorviLin;
using BribeRo.Tabs;
using static BribeRo.Tabs.OptionsTabs;
using ralveto;
using Log = amazon.lib.Log;

namespace BribeRo;

public partial class AppShareGUIMaster : DorviLin.AppMasterClient, vim.Rpc.IDirectImportSupporter, vim.ViewerRpc.IAsyncImportSupporter
{
	internal partial class MultipleImportHandler : ExportBase
	{
		public vim.PositioningType? SelectedPositioningType { get; set; } = null;
		public string SelectedPositioningName { get; set; }
		private IEnumerator<ImportFileMappingItem> FilesIterator { get; set; } = null;
		/// <summary>
		/// Null both when no iterator has been set and when the iterator has no current item.
		/// </summary>
		public string CurrentFilePath => FilesIterator?.Current?.FilePath;

		/// <summary>
		/// Wraps each path in a Model that carries only its Path. DirectImport stays false, so
		/// SelectSceneAsync may show the linking window.
		/// </summary>
		internal MultipleImportHandler(AppShareGUIMaster THIS, List<string> filesToImport,
			ralveto.ProjectReference projectReference) : base(THIS, null)
		{
			FilesToImport = filesToImport.Select(path => new vim.Rpc.Model { Path = path }).ToList();
			ProjectReference = projectReference;
			DirectImport = false;
		}

		public bool DirectImport { get; set; } = false;

		/// <summary>
		/// Direct import: setting DirectImport to true makes SelectSceneAsync return the computed
		/// mapping without any dialog. The project reference is derived from the given project.
		/// </summary>
		public MultipleImportHandler(AppShareGUIMaster THIS, List<vim.Rpc.Model> filesToImport, ralveto.Project project) : base(THIS, null)
		{
			DirectImport = true;
			FilesToImport = filesToImport;
			Project = project;
			ProjectReference = project.GetProjectReference();
		}

		/// <summary>
		/// Reports true to merge_answer when import may continue and false when the user rejects
		/// the merge dialog. The markers window is disabled while GetMergeData runs and re-enabled
		/// in its callback. Before any branch is taken, import_local must already be set, because
		/// its host app id is read here.
		/// </summary>
		private void merge_scenes(Action<bool> merge_answer)
		{
			Log.Write("RequestExport.Stage: requestGetMergeData");
			if (App.THIS.markersWindow != null)
				App.THIS.markersWindow.IsEnabled = false;

			var cadHostAppId = (vim.HostApp.Id)MoveImportToViewerArgs.import_local.cad_host_app_id;

			GetMergeData(ImportApp, cadMergeData =>
			{
				if (App.THIS.markersWindow != null)
					App.THIS.markersWindow.IsEnabled = true;

				// Without a scene root nothing can be matched, so merge parameters are cleared and
				// import proceeds.
				if (CadScene.link?.root == null)
				{
					Log.Write("Merge scenes: No root VimedTreeNode");
					MoveImportToViewerArgs.import_local.scene_merge_params = null;
					merge_answer(true);
					return;
				}

				// With no merge data, sceneMerger is null. The check below is then true, so
				// scene_merge_params becomes null and the answer is true.
				var sceneMerger = cadMergeData != null
					? vim.ScenesMerger.FindMatches(CadScene, cadMergeData, cadHostAppId)
					: null;

				if (sceneMerger?.HasUnmatchedLinks != true)
				{
					MoveImportToViewerArgs.import_local.scene_merge_params = cadMergeData;
					merge_answer(true);
					return;
				}

				Log.Write("Merge scenes: Some cad models are unmatched to evvirel links, showing dialog...");
				App.THIS.markersWindow.show_merge(new MergeTab.ShowArgs
				{
					evvirelLinks = sceneMerger.EvvirelLinks,
					cadToEvvirelMap = sceneMerger.Cad2EvvirelMap
				}, (resMergeAccept) =>
				{
					if (!resMergeAccept)
					{
						merge_answer(false);
						return;
					}

					// Links are merged only after the user accepts, and before the merge data is
					// stored for the viewer import.
					sceneMerger.Merge();
					MoveImportToViewerArgs.import_local.scene_merge_params = cadMergeData;
					merge_answer(true);
				});
			});
		}

		/// <summary>
		/// Whichever comes first wins: cancellation or the merge answer. TrySetResult ignores the
		/// later one, and a cancelled token yields RESULT_CANCEL.
		/// </summary>
		private Task<ResultMergeScenes> MergeScenesAsync(CancellationToken cancellationToken)
		{
			var tcs = new TaskCompletionSource<ResultMergeScenes>();

			cancellationToken.Register(() => { tcs.TrySetResult(new ResultMergeScenes{ Status = vim.Rpc.ResultStatus.RESULT_CANCEL }); });

			merge_scenes((result) =>
			{
				tcs.TrySetResult(new ResultMergeScenes
				{
					Status = result ? vim.Rpc.ResultStatus.RESULT_OK : vim.Rpc.ResultStatus.RESULT_CANCEL
				});
			});
			return tcs.Task;
		}

		/// <summary>
		/// Candidate cads come from the Viewer branch at the current revision number and are kept
		/// only if editable or 2D-creatable.
		/// </summary>
		private async Task<ResultSelectScene> SelectSceneAsync(CancellationToken cancellationToken, List<vim.Rpc.Model> filesToImport)
		{
			var linkingWindow = new MultiImportSceneLinkingWindow();
			var newCad = new MappedCad(null);
			var project = Project;
			var projectRev = project.GetRevision(ralveto.db.ProjectBranchType.Viewer, project.currentProjectRev.number);
			
			var availableCads = project.Prj5_GetCadsExcludeHierarchy(projectRev)
				.Where(c => project.IsEnableEdit(c) || project.IsEnableCreate2d(c))
				.Select(c => new MappedCad(c))
				.ToList();

			// Mapping is prepared before the "new scene" entry is inserted, so that entry is only
			// the fallback, never a name match.
			var mapping = PrepareMapping(filesToImport, newCad, availableCads);
			
			// Add the "New scene" option    
			availableCads.Insert(0, newCad);
			// Skip the scene selection window if there's only one cad with target tick flag and
			// one file with default/used "new cad" mapping selected
			if (DirectImport || availableCads.Count == 1 || mapping.All(item => item.MappedCad == newCad && item.AvailableCads.Count() == 1)) 
				return new ResultSelectScene { Status = vim.Rpc.ResultStatus.RESULT_OK, MappedCads = mapping };
			
			// The Topmost flag moves to the linking window only when the debug Topmost switch is
			// on, and it is moved back after the dialog.
			if (App.THIS.markersWindow.Topmost && ralveto.Utils.Debug.Topmost)
			{
				App.THIS.markersWindow.Topmost = false;
				linkingWindow.Topmost = true;
			}

			App.THIS.markersWindow.Hide();
			var result = await linkingWindow.ShowWindow(availableCads, mapping, cancellationToken);
			App.THIS.markersWindow.Show();

			if (linkingWindow.Topmost && ralveto.Utils.Debug.Topmost)
			{
				linkingWindow.Topmost = false;
				App.THIS.markersWindow.Topmost = true;
			}
			
			// A null window result means the dialog was cancelled. The statistic is recorded only
			// for a confirmed dialog.
			if (result == null) return new ResultSelectScene { Status = vim.Rpc.ResultStatus.RESULT_CANCEL };

			amazon.lib.Statistic.Add(vim.StatActionType.MULTI_IMPORT_DIALOG); 
			
			return new ResultSelectScene { Status = vim.Rpc.ResultStatus.RESULT_OK, MappedCads = result };
		}

		/// <summary>
		/// Each model gets the first cad in list order that either has the path locally imported or
		/// whose model name equals the file name by ordinal, case-sensitive comparison. Otherwise
		/// it gets newCad. Example: for "dir/b.rvt", "b.rvt" is compared with each GetModelName().
		/// </summary>
		private static List<ImportFileMappingItem> PrepareMapping(List<vim.Rpc.Model> modelsToImport, MappedCad newCad, List<MappedCad> cadList)
		{
			var mapping = modelsToImport.Select(model =>
			{
				var mappedCad = newCad;
				foreach (var cad in cadList)
				{
					// Entries without a Cad, such as the new-scene entry, cannot match.
					if (cad.Cad == null) continue;
					if (cad.Cad.IsLocalImported(model.Path) || string.CompareOrdinal(cad.Cad.GetModelName(), Path.GetFileName(model.Path)) == 0)
					{
						mappedCad = cad;
						break;
					}
				}

				return new ImportFileMappingItem(model) { MappedCad = mappedCad };
			}).ToList();
			
			MultiImportSceneLinkingWindow.UpdateAvailableCads(mapping, cadList);
			return mapping;
		}

		private struct ResultSelectScene
		{
			public vim.Rpc.ResultStatus Status;
			public List<ImportFileMappingItem> MappedCads;
		}


		private struct ResultMergeScenes
		{
			public vim.Rpc.ResultStatus Status;
		}

		private struct ResultExportOptions
		{
			public vim.Rpc.ResultStatus Status;
		}

		private struct ResultCheckBeforeExport
		{
			public App.ResultExt resExt;
			public CheckRes saveChanges;
			public bool saveParams;
		}

		private struct ResultExportProcess
		{
			public App.ResultExt resExt;
			public vim.ExportParams exportParams;
		}

		private delegate void OnRequestExportOptionsFinished(ExportOptionsStatus result);

		/// <summary>
		/// Returns null without touching MoveImportToViewerArgs if Prj4_AddCad fails. On success it
		/// stores the new cad id and its local import record there for the later merge and viewer
		/// steps.
		/// </summary>
		private ralveto.Project.Cad createCadScene(DorviLin.AppType cad_app_type, string cad_id,
			string cad_file_path, string model_name)
		{
			var filename = Path.GetFileName(cad_file_path);
			var cad = Project.Prj4_AddCad([filename], Path.GetFileName(model_name));
			if (cad == null)
				return null;
			var it = cad.importLocalCreate((int)DorviLin.Converters.HostAppId(cad_app_type), cad_id, cad_file_path, model_name);
			MoveImportToViewerArgs.imported_cad_id = cad.id;
			MoveImportToViewerArgs.import_local = it;
			return cad;
		}

		/// <summary>
		/// Turns a null cad into a DBError result, so callers can branch on ResultInfo instead of
		/// null.
		/// </summary>
		private amazon.lib.ResultInfo TryCreateCadScene(DorviLin.AppType cad_app_type, string cad_id,
			string cad_file_path, string model_name, out ralveto.Project.Cad cad)
		{
			cad = createCadScene(cad_app_type, cad_id, cad_file_path, model_name);
			if (cad != null) return amazon.lib.ResultInfo.Ok;
			return new amazon.lib.ResultInfo(amazon.lib.Result.DBError, "Can't create cad scene");
		}

		/// <summary>
		/// Stages of the import flow, ending with End.
		/// </summary>
		private enum State
		{
			CheckLock,
			UpdateProject,
			SelectScene,
			SelectExportModelPositioning,
			ProcessNewFile,
			MergeScenes,
			SelectRegularOrNight,
			ExportOptions,
			CheckSkip,
			Export,
			PostProcess,
			End
		}
	}

	private partial class MultipleScheduleHandler(
		AppShareGUIMaster THIS, 
		Dictionary<string, string> filePaths,
		ralveto.ProjectReference projectReference)
		: ImportPublishPrototype(THIS, filePaths, projectReference)
	{
		/// <summary>
		/// Null until assigned, which is why freeResources checks it before deleting the branch or
		/// disposing.
		/// </summary>
		private ralveto.Project Project;
		public CancellationTokenSource CancelSource { get; } = new();
		public ralveto.ProjectReference ProjectReference { get; set; } = projectReference;
		public Dictionary<string, string> PathsToExternalUuids { get; set; } = filePaths;
		public ProgressAsyncInterface LockDBProgress { get; set; } = null;
		/// <summary>
		/// Capacity is preset to the number of file paths.
		/// </summary>
		public Dictionary<string, ralveto.Project.Cad> Mapping { get; set; } = new(filePaths.Count);
		
		private State CurrentState { get; set; }
		public DorviLin.AppType AppType { get; set; }
		public vim.HostApp.Id HostAppId { get; set; }
		public vim.ImportLocalLocation UpdatedSettings { get; set; }
		
		private class SchedulerSettingsResult
		{
			public vim.Rpc.ResultStatus Status;
			public vim.ImportLocalLocation Settings;
		}

		/// <summary>
		/// The defaults are fixed for the host app first. Access rights are then computed from the
		/// project and the mapped cads, and applied to the same params object.
		/// </summary>
		private void initExportParams(ref vim.ExportParams exportParams, out ExportBase.exportAccessRights access)
		{
			var hostAppId = DorviLin.Converters.HostAppId(AppType);
			vimexp.DefaultExportParams.Fix(hostAppId, exportParams);
			ExportBase.GetExportAccessRights(hostAppId, Project, Mapping?.Values, out access);
			ExportBase.UpdateExportParamsFromAccess(exportParams, in access);
		}

		private Task<SchedulerSettingsResult> ShowSchedulerSettingsAsync(vim.ImportLocalLocation settings, ExportBase.exportAccessRights access)
		{
			var tcs = new TaskCompletionSource<SchedulerSettingsResult>();
			
			// The point-cloud flag is set only for Navisworks, and only when at least one file
			// extension is a point-cloud extension.
			bool isPointCloudImport = AppType == DorviLin.AppType.Navisworks &&
			                            PathsToExternalUuids.Any(kvp => ralveto.Utils.PointCloud.IsPointCloudExt(Path.GetExtension(kvp.Key)));
			
			App.THIS.markersWindow.show_night(new NightTab.ShowNightArgs
				{
					AppType = AppType,
					exportTo = Project.Title,
					night_params = settings,
					isLocal = Project.IsLocal,
					exportNightViewsAndWorksets = null,
					enable3d = access.enable3d,
					enable2d = access.enable2d,
					enableView = access.enableView,
					isPointCloudImport = isPointCloudImport
				},
				(isOk, updatedSettings, _) =>
				{
					// A callback value other than true, including null, is treated as cancel.
					tcs.SetResult(new SchedulerSettingsResult
					{
						Status = isOk == true ? vim.Rpc.ResultStatus.RESULT_OK : vim.Rpc.ResultStatus.RESULT_CANCEL,
						Settings = updatedSettings
					});
				});
			return tcs.Task;
		}

		/// <summary>
		/// The branch is deleted unless keepBranch is set, and the project is disposed either way.
		/// LockDBProgress is cancelled and then cleared, so a second call does not cancel it again.
		/// </summary>
		public override void freeResources(bool keepBranch)
		{
			if (Project is not null)
			{
				if (!keepBranch) THIS.doDeleteBranch(Project);
				Project.Dispose();
			}

			if (LockDBProgress is not null)
			{
				LockDBProgress.CancelRequest();
				LockDBProgress = null;
			}
		}
		
		/// <summary>
		/// Stopping only moves the state to End.
		/// </summary>
		internal override void ForceStop()
		{
			CurrentState = State.End;
		}
		
		/// <summary>
		/// Same filter as the candidate cads in SelectSceneAsync: editable or 2D-creatable.
		/// </summary>
		private bool IsEditableCad(ralveto.Project.Cad c) => Project.IsEnableEdit(c) || Project.IsEnableCreate2d(c);
	}
}
