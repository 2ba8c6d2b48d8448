/*
 * Works out how the CAD models being imported or exported map onto the scenes of a target project,
 * and keeps the result (scene mapping, per-model merge data, initial positioning) for callers to
 * read through the getters. The factories fix the task type: import builds merge data from model
 * paths and names, and export asks the RPC provider for it. Both public match methods go through
 * MatchTargetScenes, which runs MatchSceneAndMergeLogic and may ask the user for a positioning.
 * Only an Ok outcome replaces the stored state; error codes show modal dialogs. The nested Context
 * gives the matching logic UI callbacks, each opening a modal window on the UI context.
 */
extern alias ProtoRsLib;
using Scheduler.Library.Tasks.ScenesMerge;

using System.Collections.Immutable;

using amazon.lib;
using static amazon.lib.RevisionControl;

using PellaTia;



using Scheduler.Library.Tasks.ScenesMerge;


using SharedGui.CustomControls;
using SharedGui.Extensions;
using SharedGui.Helpers;
using SharedGui.Scheduler.Helpers;
using SharedGui.Scheduler.ViewModels;
using SharedGui.Scheduler.Views;

using ralveto;
using ralveto.DataModels;
using static ralveto.Project;

using vim;
using vim.AppOp;

using Window = SharedGui.CustomControls.Window;

namespace SharedGui.Scheduler;

public sealed class ScenesMergeResolver : IScenesMergeResolverForNewModels, IScenesMergeResolverForNewProject
{
	/// <summary>
	/// Maps a model file path to a scene UUID; Context compares these values against a cad's
	/// external_uuid to preselect options.
	/// </summary>
	private IReadOnlyDictionary<string, string> _scenesMapping;
	private IReadOnlyList<CadModelMergeData> _linksMergeData;
	/// <summary>
	/// Stays null until the user confirms the positioning dialog, and is reset to null when an
	/// update leaves no models.
	/// </summary>
	private Positioning? _initialPositioning;
	private readonly ProtoRsLib::Scheduler.Proto.TaskType _taskType;
	/// <summary>
	/// May stay null until the provider raises Loaded; while it is null, MatchTargetScenesAsync
	/// returns Ok without running any matching.
	/// </summary>
	private ProjectItem? _projectItem;
	/// <summary>
	/// Model list read by MatchTargetScenesAfterProjectSelectedAsync and used as the "old" list by
	/// UpdateWithDeletedOrRepathedModels.
	/// </summary>
	private IReadOnlyList<Model> _models;
	/// <summary>
	/// Only the export factories pass a provider; when it is null, export merge data and custom
	/// positionings come back null and a log line is written.
	/// </summary>
	private readonly IRpcProvider? _rpcProvider;

	public static ScenesMergeResolver CreateImport()
	{
		return new(ProtoRsLib::Scheduler.Proto.TaskType.SimpleImport);
	}

	public static ScenesMergeResolver CreateImport(ProjectItemProvider itemProvider)
	{
		return new(ProtoRsLib::Scheduler.Proto.TaskType.SimpleImport, itemProvider);
	}

	public static ScenesMergeResolver CreateImport(
		Dictionary<string, string> scenesMapping, IReadOnlyList<CadModelMergeData> linksMergeData,
		IReadOnlyList<Model> models, ProjectItemProvider itemProvider)
	{
		return new(ProtoRsLib::Scheduler.Proto.TaskType.SimpleImport, scenesMapping, linksMergeData, models, itemProvider, null);
	}

	public static ScenesMergeResolver CreateExport(IRpcProvider rpcProvider)
	{
		return new(ProtoRsLib::Scheduler.Proto.TaskType.Export, rpcProvider);
	}

	public static ScenesMergeResolver CreateExport(
		Dictionary<string, string> scenesMapping, IReadOnlyList<CadModelMergeData> linksMergeData,
		IReadOnlyList<Model> models, ProjectItemProvider itemProvider, IRpcProvider rpcProvider)
	{
		return new(ProtoRsLib::Scheduler.Proto.TaskType.Export, scenesMapping, linksMergeData, models, itemProvider, rpcProvider);
	}

	/// <summary>
	/// Leaves _projectItem null, so MatchTargetScenesAsync short-circuits until a match made after
	/// project selection stores a project item.
	/// </summary>
	private ScenesMergeResolver(ProtoRsLib::Scheduler.Proto.TaskType taskType, IRpcProvider? rpcProvider = null)
	{
		_scenesMapping = new Dictionary<string, string>();
		_linksMergeData = new List<CadModelMergeData>();
		_taskType = taskType;
		_models = Array.Empty<Model>();
		_rpcProvider = rpcProvider;
	}

	/// <summary>
	/// Takes the provider's project item if it already has one; otherwise subscribes to Loaded, and
	/// the local handler detaches itself after the first event, so later loads are not picked up.
	/// </summary>
	private ScenesMergeResolver(ProtoRsLib::Scheduler.Proto.TaskType taskType, ProjectItemProvider itemProvider)
	{
		_scenesMapping = new Dictionary<string, string>();
		_linksMergeData = new List<CadModelMergeData>();
		_taskType = taskType;
		_models = Array.Empty<Model>();

		if (itemProvider.ProjectItem != null)
		{
			_projectItem = itemProvider.ProjectItem;
			return;
		}

		void OnLoaded(object? sender, ProjectItem projectItem)
		{
			_projectItem = projectItem;
			itemProvider.Loaded -= OnLoaded;
		}

		itemProvider.Loaded += OnLoaded;
	}

	/// <summary>
	/// Restores earlier matching results; the project item is resolved the same way as in the
	/// constructor above.
	/// </summary>
	private ScenesMergeResolver(
		ProtoRsLib::Scheduler.Proto.TaskType taskType, IReadOnlyDictionary<string, string> scenesMapping,
		IReadOnlyList<CadModelMergeData> linksMergeData, IReadOnlyList<Model> models,
		ProjectItemProvider itemProvider, IRpcProvider? rpcProvider)
	{
		_scenesMapping = scenesMapping;
		_linksMergeData = linksMergeData;
		_taskType = taskType;
		_models = models;
		_rpcProvider = rpcProvider;

		if (itemProvider.ProjectItem != null)
		{
			_projectItem = itemProvider.ProjectItem;
			return;
		}

		void OnLoaded(object? sender, ProjectItem projectItem)
		{
			_projectItem = projectItem;
			itemProvider.Loaded -= OnLoaded;
		}

		itemProvider.Loaded += OnLoaded;
	}

	public IReadOnlyDictionary<string, string> GetScenesMapping() => _scenesMapping;

	public IReadOnlyList<CadModelMergeData> GetLinksMergeData() => _linksMergeData;

	public Positioning? GetInitialPositioning() => _initialPositioning;
	
	/// <summary>
	/// The export branch reads models[0], so it expects at least one model. Back is disabled in the
	/// context here, and targetProjectIsToBeChanged is false, so an existing positioning is kept.
	/// </summary>
	public async Task<ScenesMatchResult> MatchTargetScenesAsync(IReadOnlyList<Model> models)
	{
		if (_projectItem == null)
		{
			return new(MatchSceneAndMergeLogic.MatchScenesResultCode.Ok, ResultInfo.Ok, null, null, false, false);
		}

		var mergeData = _taskType == ProtoRsLib::Scheduler.Proto.TaskType.SimpleImport
			? GetMergeDataForImport(models)
			: await GetMergeDataForExportAsync(models[0]);
		var context = new Context(false, _scenesMapping);
		
		return await MatchTargetScenes(models, _projectItem, mergeData, context, false);
	}

	/// <summary>
	/// Uses the stored _models, so SetModels or a restoring factory must supply them first;
	/// FirstOrDefault turns an empty list into null export merge data. Passing true for
	/// targetProjectIsToBeChanged makes the positioning dialog open again even when a positioning
	/// was already chosen.
	/// </summary>
	public async Task<ScenesMatchResult> MatchTargetScenesAfterProjectSelectedAsync(ProjectItem projectItem, bool? backIsAllowed = null)
	{
		var mergeData = _taskType == ProtoRsLib::Scheduler.Proto.TaskType.SimpleImport
			? GetMergeDataForImport(_models)
			: await GetMergeDataForExportAsync(_models.FirstOrDefault());
		var context = new Context(backIsAllowed ?? true, _scenesMapping);
		
		return await MatchTargetScenes(_models, projectItem, mergeData, context, true);
	}

	private async Task<ScenesMatchResult> MatchTargetScenes(
		IReadOnlyList<Model> models,
		ProjectItem projectItem,
		CadMergeData cadMergeData,
		ISceneMatchContext context,
		bool targetProjectIsToBeChanged)
	{
		var scanSceneResult = await MatchSceneAndMergeLogic.MatchTargetScenesAsync(_taskType, models, projectItem, cadMergeData, context);

		switch (scanSceneResult.ResultCode)
		{
			case MatchSceneAndMergeLogic.MatchScenesResultCode.Ok:
				var resultCode = MatchSceneAndMergeLogic.MatchScenesResultCode.Ok;
				if (models.Count > 0)
				{
					var id = models[0].CadId;
					// The | operator binds tighter than &&, so it groups only the last two tests:
					// ask when no positioning exists yet or the target project is changing, and
					// only if the plugin supports positioning, rights allow it and new scenes were
					// created.
					if (HostApp.IsPluginSupportPositioning(id) && scanSceneResult != null &&
						scanSceneResult.HasRightsToChangePositioning && scanSceneResult.NewScenesCreated &&
						_initialPositioning == null | targetProjectIsToBeChanged)
					{
						var customPositionings = HostApp.IsPluginSupportCustomPositioning(id)
							? await GetCustomPositioningsAsync()
							: null;
						// Closing this dialog without Proceed gives MergeUiCanceled, which
						// replaces the whole scan result below.
						var (code, positioning) = await AskUserForPositioning(id, customPositionings);
						resultCode = code;
						if (code == MatchSceneAndMergeLogic.MatchScenesResultCode.Ok)
						{
							_initialPositioning = positioning;
						}
					}
				}

				if (resultCode == MatchSceneAndMergeLogic.MatchScenesResultCode.Ok)
				{
					// A null mapping becomes an empty immutable dictionary, and null merge data
					// (export without data) becomes an empty list.
					_scenesMapping = (IReadOnlyDictionary<string, string>?)scanSceneResult!.ModelPathToUuidMapping ?? ImmutableDictionary<string, string>.Empty;
					_linksMergeData = cadMergeData?.models ?? ([]);
					_projectItem = projectItem;
				}
				else
				{
					// Any non-Ok code from the positioning dialog becomes a canceled result with
					// no mapping; the stored mapping, merge data and project item are left
					// unchanged.
					scanSceneResult = new(MatchSceneAndMergeLogic.MatchScenesResultCode.MergeUiCanceled, ResultInfo.Ok, null, null, false, false);
				}

				break;
			case MatchSceneAndMergeLogic.MatchScenesResultCode.Error:
				await ShowProjectUpdateErrorAsync(scanSceneResult.ResultInfo, projectItem);
				break;
			case MatchSceneAndMergeLogic.MatchScenesResultCode.NothingToMerge:
				// Switches to the UI context before the modal dialog; NothingToMerge is reported
				// as a locked project.
				await AsyncUtil.SynchronizationContextUI;
				ModalDialog.ShowError(Resources.Error_ProjectLocked, Resources.Error_ProjectLockedDesc);
				break;
			case MatchSceneAndMergeLogic.MatchScenesResultCode.NothingPartlyToMerge:
				await AsyncUtil.SynchronizationContextUI;
				var message = string.Format(Resources.Info_ExportNotEnoughRightsAnything, projectItem.Title);
				ModalDialog.ShowError(Resources.Error_OpeningProject, message);
				break;
		}

		// Codes without a case, such as MergeUiCanceled or MenuRequested returned by the logic,
		// pass through unchanged with no dialog.
		return scanSceneResult!;
	}

	/// <summary>
	/// Callback object handed to MatchSceneAndMergeLogic; it carries whether Back is offered and
	/// the earlier mapping used to preselect choices.
	/// </summary>
	public class Context : ISceneMatchContext
	{
		private readonly bool _backIsAllowed;
		private readonly IReadOnlyDictionary<string, string> _scenesMapping;

		public Context(bool backIsAllowed, IReadOnlyDictionary<string, string> scenesMapping)
		{
			_backIsAllowed = backIsAllowed;
			_scenesMapping = scenesMapping;
		}

		/// <summary>
		/// Runs the long step behind a loader that shows the "getting changes" status text.
		/// </summary>
		public async Task<T> RunLastingAsync<T>(Func<Task<T>> asyncFuncGenerator)
		{
			return await asyncFuncGenerator().RunWithLoader(Resources.Status_GettingChanges);
		}

		/// <summary>
		/// Returns the dialog's code together with whatever SelectedCad holds, so callers should
		/// check the code before using the cad.
		/// </summary>
		public async Task<(MatchSceneAndMergeLogic.MatchScenesResultCode, Cad?)>
			AskUserSelectSingleSceneAsync(Project project, Model model, IReadOnlyList<Cad> cads)
		{
			var id = model.CadId;
			var modelName = model.ModelName;
			var appType = DorviLin.Converters.ConvertToAppType(id);
			var selectSceneViewModel = new SelectSceneViewModel(project, cads, appType, modelName, _backIsAllowed);

			var result = await ScenesMergeResolver.AskUserSelectSingleSceneAsync(selectSceneViewModel);

			return (result, selectSceneViewModel.SelectedCad);
		}

		public async Task<MatchSceneAndMergeLogic.MatchScenesResultCode> AskUserToMapItemsAsync(
			IReadOnlyList<MatchSceneAndMergeLogic.MultiImportCadItem> itemsToMatch)
		{
			// Keyed by the choice list, so items that share a list reuse one option array.
			var evvirelItemsForCadItems = new Dictionary<IReadOnlyList<MatchSceneAndMergeLogic.MultiImportItem>, MergeLinksViewModel.UiEvvirelItem[]>();

			var merges = new List<MergeLinksViewModel.UiMergeItem>(itemsToMatch.Count);
			foreach (var cadMergeItem in itemsToMatch)
			{
				var chooseItems = cadMergeItem.ItemsForUserChoice;

				if (!evvirelItemsForCadItems.TryGetValue(chooseItems, out var evvirelItems))
				{
					// Each option array starts with the NewItem entry, followed by one entry per
					// candidate, shown by name.
					evvirelItems = chooseItems
						.Select(item => new MergeLinksViewModel.UiEvvirelItem { DisplayName = item.Name, Value = item })
						.Prepend(MergeLinksViewModel.UiEvvirelItem.NewItem)
						.ToArray();
					evvirelItemsForCadItems[chooseItems] = evvirelItems;
				}

				var mergeItem = new MergeLinksViewModel.UiMergeItem
				{
					CadModelName = cadMergeItem.ModelName,
					Tooltip = cadMergeItem.ModelName,
					MergeCadItem = cadMergeItem,
					EvvirelItems = evvirelItems,
				};

				// Preselects the option whose cad external_uuid equals the UUID mapped earlier for
				// this file path; with no match, the selection is left untouched.
				if (_scenesMapping.TryGetValue(cadMergeItem.FilePath, out var cadUuid))
				{
					var matchedItem =
						evvirelItems.FirstOrDefault(ri => ri.Value is MatchSceneAndMergeLogic.MultiImportItem { Cad: var riCad } && riCad.external_uuid == cadUuid);

					if (matchedItem != null)
					{
						mergeItem.SelectedEvvirelItem = matchedItem;
					}
				}
				
				merges.Add(mergeItem);
			}

			var mergeScenesViewModel = new MergeLinksViewModel(merges) { BackAllowed = _backIsAllowed };
			var result = await ScenesMergeResolver.AskUserToMapItemsAsync(mergeScenesViewModel);

			return result;
		}

		/// <summary>
		/// Variant for grouped links; the view model is built from the groups and the cad-to-group
		/// map.
		/// </summary>
		public async Task<MatchSceneAndMergeLogic.MatchScenesResultCode> AskUserToMapItemsAsync(
			IReadOnlyList<EvvirelLinkItem.Group> evvirelLinks, IReadOnlyList<CadGroup2EvvirelGroupItem> cadToEvvirelMap)
		{
			return await ScenesMergeResolver.AskUserToMapItemsAsync(MergeLinksViewModel.Create(evvirelLinks, cadToEvvirelMap));
		}
	}

	public void SetModels(IReadOnlyList<Model> models) => _models = models;

	/// <summary>
	/// Import only. Rebuilds the mapping for a new model list: the first pass keeps entries whose
	/// path is still present, and the second gives old unmatched entries to new models with the
	/// same name. Example: old A at /x/a mapped to s1, new A at /y/a; the first pass finds nothing,
	/// the second maps /y/a to s1 and repoints the merge data at /y/a.
	/// </summary>
	public void UpdateWithDeletedOrRepathedModels(IReadOnlyList<Model> models)
	{
		if (_taskType != ProtoRsLib::Scheduler.Proto.TaskType.SimpleImport)
			throw new InvalidOperationException($"Method is not applicable for {_taskType} task");

		var existingPathsSet = _models.Select(item => item.FilePath).ToHashSet();
		// ToDictionary throws if two merge data entries share a sourceFileName.
		var linksMergeDataToPathsMap = _linksMergeData
			.ToDictionary(item => item.sourceFileName, item => item);
		var newScenesMapping = new Dictionary<string, string>(_scenesMapping.Count);
		var linksMergeData = new List<CadModelMergeData>(_linksMergeData.Count);

		foreach (var model in models)
		{
			var path = model.FilePath;
			if (existingPathsSet.Contains(path))
			{
				// An old model path with no entry in _scenesMapping gets no entry here either.
				if (_scenesMapping.TryGetValue(path, out var sceneUuid))
				{
					newScenesMapping[path] = sceneUuid;
				}
				if (linksMergeDataToPathsMap.TryGetValue(path, out var cadModelMergeData))
				{
					linksMergeData.Add(cadModelMergeData);
				}
			}
		}

		// Old models with a mapping that the first pass did not carry over, grouped by name.
		// Reversing before taking from the end hands out the earliest old model of a name first:
		// for old [m1, m2] the list is [m2, m1] and m1 is taken.
		var freeItemsList =
			_models.Reverse().Where(item => !newScenesMapping.ContainsKey(item.FilePath) && _scenesMapping.ContainsKey(item.FilePath)).GroupBy(item => item.ModelName)
				.ToDictionary(item => item.Key, item => item.ToList());
		foreach (var model in models)
		{
			// Each new model, in list order, takes one free entry of its name while any remain.
			if (freeItemsList.TryGetValue(model.ModelName, out var freeItems) && freeItems.Count > 0)
			{
				var item = freeItems[^1];
				var path = item.FilePath;
				freeItems.RemoveAt(freeItems.Count - 1);

				newScenesMapping[model.FilePath] = _scenesMapping[path];
				if (linksMergeDataToPathsMap.TryGetValue(path, out var cadModelMergeData))
				{
					// Repoints the carried merge data at the new model's path, so later lookups by
					// sourceFileName find it.
					cadModelMergeData.sourceFileName = model.FilePath;
					linksMergeData.Add(cadModelMergeData);
				}
			}
		}

		_scenesMapping = newScenesMapping;
		_linksMergeData = linksMergeData;
		_models = models;

		// With no models left, the positioning is forgotten, so the next match can ask for it
		// again.
		if (!models.Any())
		{
			_initialPositioning = null;
		}
	}

	/// <summary>
	/// Chooses the dialog text from the failure code: an inactive project login, offline mode and
	/// an unavailable network path get the "cannot publish" header, and every other code gets
	/// "cannot open project".
	/// </summary>
	private async Task ShowProjectUpdateErrorAsync(ResultInfo resultInfo, ProjectItem projectItem)
	{
		await AsyncUtil.SynchronizationContextUI;
		string header;
		string text;
		switch (resultInfo.res)
		{
			case amazon.lib.Result.InactiveProjectLogin:
				header = Resources.Scheduler_MatchingAndMergindScenes_CannotPublishToProject;
				text = string.Format(Resources.Scheduler_TaskHeader_SelectedProjectIsInactiveError, projectItem.Title);
				break;
			case amazon.lib.Result.OfflineNotAvailable:
				header = Resources.Scheduler_MatchingAndMergindScenes_CannotPublishToProject;
				text = Resources.Scheduler_MatchingAndMergindScenes_CantPublishOffline;
				break;
			case amazon.lib.Result.NetworkPathUnavailable:
				header = Resources.Scheduler_MatchingAndMergindScenes_CannotPublishToProject;
				// The first line is filled with the project's local storage path; the second
				// resource string follows on a new line.
				text = string.Format(Resources.Error_NetworkPathUnavailable1, projectItem.Reference.LocalStoragePath)
					   + Environment.NewLine + Resources.Error_NetworkPathUnavailable2;
				break;
			default:
				header = Resources.Scheduler_MatchingAndMergindScenes_CannotOpenProject;
				text = string.Format(Resources.Scheduler_MatchingAndMergindScenes_OpenProjectError, projectItem.Title);
				break;
		}

		ModalDialog.ShowError(header, text);
	}

	/// <summary>
	/// Export only. A null model gives null. A plugin without links-merge support gets a single
	/// empty CadModelMergeData entry. RPC failures are logged and leave the result null.
	/// </summary>
	private async Task<CadMergeData?> GetMergeDataForExportAsync(Model? model)
	{
		if (_taskType != ProtoRsLib::Scheduler.Proto.TaskType.Export)
			throw new InvalidOperationException($"Method is not applicable for {_taskType} task");

		CadMergeData? cadMergeData = null;

		if (model != null)
		{
			if (HostApp.IsPluginSupportLinksMerge(model.CadId))
			{
				if (_rpcProvider != null)
				{
					try
					{
						cadMergeData = await _rpcProvider.GetMergeDataAsync();
					}
					catch (Exception ex)
					{
						Log.Write(ex.ToString());
					}
				}
				else
				{
					Log.Write("No RPC provider available while trying to get merge data from CAD");
				}
			}
			else
			{
				cadMergeData = new() { models = new() { new() } };
			}
		}

		return cadMergeData;
	}

	/// <summary>
	/// One entry per model, holding its path and name; sourceFileName is the key
	/// UpdateWithDeletedOrRepathedModels matches on.
	/// </summary>
	private static CadMergeData GetMergeDataForImport(IReadOnlyList<Model> models)
	{
		var cadModels = models.Select(m => new CadModelMergeData { sourceFileName = m.FilePath, name = m.ModelName }).ToList();
		return new() { models = cadModels };
	}

	private Task<Positionings?> GetCustomPositioningsAsync()
	{
		if (_rpcProvider != null)
		{
			return _rpcProvider.GetCustomPositioningsAsync();
		}

		Log.Write("No RPC provider available while trying to get custom positionings from CAD");
		return Task.FromResult<Positionings?>(null);
	}

	/// <summary>
	/// The result starts as MergeUiCanceled, so closing the window without Proceed or Back reports
	/// a cancel. Handlers set the code and close the window, and they are detached once
	/// ShowDialogWithOverlay returns.
	/// </summary>
	private static async Task<MatchSceneAndMergeLogic.MatchScenesResultCode> AskUserSelectSingleSceneAsync(
		SelectSceneViewModel selectSceneViewModel)
	{
		await AsyncUtil.SynchronizationContextUI;

		var result = MatchSceneAndMergeLogic.MatchScenesResultCode.MergeUiCanceled;

		var view = new SelectSceneView
		{
			DataContext = selectSceneViewModel,
		};
		var window = CreateWindow(Resources.Scheduler_SceneMerge_SelectDestModelModalTitle, view);

		EventHandler onProceed = (sender, args) =>
		{
			result = MatchSceneAndMergeLogic.MatchScenesResultCode.Ok;
			window.Close();
		};
		EventHandler onBack = (sender, args) =>
		{
			result = MatchSceneAndMergeLogic.MatchScenesResultCode.MenuRequested;
			window.Close();
		};
		view.Proceed += onProceed;
		view.Back += onBack;

		window.ShowDialogWithOverlay(withBlur: true, animate: true);

		view.Proceed -= onProceed;
		view.Back -= onBack;
		return result;
	}

	/// <summary>
	/// Same dialog flow as the single-scene selection, using the link mapping view.
	/// </summary>
	private static async Task<MatchSceneAndMergeLogic.MatchScenesResultCode> AskUserToMapItemsAsync(
		MergeLinksViewModel mergeScenesViewModel)
	{
		await AsyncUtil.SynchronizationContextUI;

		var result = MatchSceneAndMergeLogic.MatchScenesResultCode.MergeUiCanceled;

		var view = new MergeLinksView
		{
			DataContext = mergeScenesViewModel,
		};
		var window = CreateWindow(Resources.Scheduler_SceneMerge_ModelMappingModalTitle, view);
		
		EventHandler onProceed = (sender, args) =>
		{
			result = MatchSceneAndMergeLogic.MatchScenesResultCode.Ok;
			window.Close();
		};
		EventHandler onBack = (sender, args) =>
		{
			result = MatchSceneAndMergeLogic.MatchScenesResultCode.MenuRequested;
			window.Close();
		};
		view.Proceed += onProceed;
		view.Back += onBack;

		window.ShowDialogWithOverlay(withBlur: true, animate: true);

		view.Proceed -= onProceed;
		view.Back -= onBack;
		return result;
	}

	/// <summary>
	/// Offers only Proceed, so any other close gives MergeUiCanceled. A Positioning is built from
	/// the selected item's type and name only on Ok; otherwise it is null.
	/// </summary>
	private static async Task<(MatchSceneAndMergeLogic.MatchScenesResultCode ResultCode, Positioning? Positioning)> AskUserForPositioning(
		HostApp.Id id, Positionings? customPositionings)
	{
		var viewModel = new InitialModelPositioningViewModel(id, customPositionings);

		await AsyncUtil.SynchronizationContextUI;

		var result = MatchSceneAndMergeLogic.MatchScenesResultCode.MergeUiCanceled;
		var view = new InitialModelPositioningView
		{
			DataContext = viewModel
		};
		var window = CreateWindow(Resources.SetModelPositioning, view);

		EventHandler onProceed = (_, _) =>
		{
			result = MatchSceneAndMergeLogic.MatchScenesResultCode.Ok;
			window.Close();
		};
		view.Proceed += onProceed;
		window.ShowDialogWithOverlay(withBlur: true, animate: true);
		view.Proceed -= onProceed;

		var selectedItem = viewModel.SelectedItem;
		var positioning = result == MatchSceneAndMergeLogic.MatchScenesResultCode.Ok ? new Positioning(selectedItem.PositioningType, selectedItem.Name) : null;

		return (result, positioning);
	}

	/// <summary>
	/// Height is 700 or the work area height if that is smaller: a 650 work area gives 650, and a
	/// 1000 work area gives 700. The window is owned by and centered on the application's main
	/// window.
	/// </summary>
	private static System.Windows.Window CreateWindow(string title, System.Windows.Controls.UserControl view)
	{
		var window = new Window
		{
			Title = title,
			MinWidth = 500,
			Width = 500,
			MinHeight = System.Windows.SystemParameters.WorkArea.Height < 700 ? System.Windows.SystemParameters.WorkArea.Height : 700,
			Height = System.Windows.SystemParameters.WorkArea.Height < 700 ? System.Windows.SystemParameters.WorkArea.Height : 700,
			WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
			Content = view,
			Owner = System.Windows.Application.Current.MainWindow,
		};
		return window;
	}
}
