/*
 * Downloads project data from the cloud and opens it: content and sheets, 3D scene parts, CDE
 * provider files, marker sync lists and marker caches, plus the public flows for duplicating,
 * exporting to IFC and loading a full offline cache. A full cache load runs in this order:
 * loadFullCacheOp loads the cloud project, then DownloadFullCache, then OpenAndSyncMarkers
 * silently, then DownloadAndOpenScene with downloaded set. DownloadFullCache gives
 * DownloadProjectContent 35% of its progress, DownloadCDEs 15% and DownloadMarkers 50%. The public
 * async void entry points open a progress screen, run the work through Exec, and return without
 * touching screens once the app token is cancelled. The methods share LoadedProject.Instance,
 * SceneProps.Instance and the marker API singletons.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using aux;
using amazon.lib;
using vim;
using vim.AppOp;
using ralveto;
using ralveto.db;
using UnityEngine;
using Newtonsoft.Json;
using fts;
using static ralveto.Utils;
using Debug = UnityEngine.Debug;
using SystemInfo = UnityEngine.SystemInfo;
using Web = amazon.lib.Web;
using UserDecisionEnum = async.UserDecisionEnum;

public sealed partial class ProjectOpener : MonoBehaviour
{
	const string LastOpenProjectsKey = "last_open_projects_serialized";
	static LinkedList<RecentProjectInfo> _recentProjectsCache;
	const int MAX_RECENT_COUNT = 20;

	#region Download

	public static ProjectDescriptor lastDescriptor;

	/// <param name="project">По которому определяется откуда грузить пкжи</param>
	public Task<ResultInfo> RequestSceneAsync(Context ctx, IProgressReporter pr, ralveto.Project project, List<ralveto.Project.CadPart> cadParts = null)
	{
		// Separate CAD loading is only chosen on Android or iOS devices whose maximum texture size
		// is at least 8192. On every other platform it is false.
		bool useSeparateCADs = (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
			&& SystemInfo.maxTextureSize >= 8192; // https://docs.unity3d.com/ScriptReference/RenderTexture.Create.html
		return RevisionControl.RequestSceneAsync(ctx, pr, project, cadParts, useSeparateCADs);
	}

	/// <summary>
	/// There are two modes. With no link preset it makes one full content request. With a preset,
	/// progress is split by whether a scene exists. With a scene, progressScene is 0.5, so content
	/// gets 0.375, sheets meta 0.125, the head scene 0.125 and the preset's CAD content 0.375,
	/// which sums to 1.0. Without a scene, content gets 0.75 and sheets 0.25.
	/// </summary>
	async Task<ResultInfo> DownloadProjectContent(Context ctx, IProgressReporter pr, ralveto.Project project, LinkPreset loadLinks = null)
	{
		using (LogStopwatch.New(nameof(DownloadProjectContent)))
		{
			// pr is dereferenced directly here, so callers must pass a non-null reporter even
			// though later calls use ?.
			pr.Report(new ProgressReporterCmd().CustomOperation(ProgressCustomOperation.DownloadingSheets));

			if (loadLinks == null)
			{
				var resContent = await RevisionControl.RequestAllContentAsync(ctx, pr, project, false);
				if (resContent.IsOk)
				{
					// The saved-heads state is only updated after the whole content request
					// succeeds.
					project.SetSavedHeadsLoaded(null);
				}
				else
				{
					Debug.LogErrorFormat("Download project files. Error: {0}", resContent.ToString());
				}
				return resContent;
			}

			// 0   - project.IsExistScene() == false
			// 0.5 - project.IsExistScene() == true
			float progressScene = 0.0f;
			if (project.IsExistScene())
				progressScene = 0.5f;

			var resInfo = await RevisionControl.RequestAllContentAsync(ctx, pr?.CreateChild((1.0f - progressScene) * 0.75f), project, true);
			if (!resInfo.IsOk)
			{
				Debug.LogErrorFormat("Download project files. Error: {0}", resInfo.ToString());
				return resInfo;
			}

			var progresSheets = pr?.CreateChild((1.0f - progressScene) * 0.25f);
			var resLoadSheetsMeta = await RevisionControl.RequestSheetsMetaAsync(ctx, progresSheets, project, project.GetListSheets(true));

			// Only a user cancel stops here. Any other failure of the sheets-meta request is
			// dropped, and resInfo keeps the earlier content result.
			if (resLoadSheetsMeta.IsUserCancel)
			{
				return resLoadSheetsMeta;
			}

			if (project.IsExistScene())
			{
				// скачиваем только head модели, так как они грузятся в этой функции не по реквесту на весь контент, а точечно через свой процесс
				resInfo = await RevisionControl.RequestHeadSceneAsync(ctx, pr?.CreateChild(progressScene * 0.25f), project);
				if (!resInfo.IsOk)
				{
					Debug.Log("Download cad files. Error: " + resInfo.ToString());
					return resInfo;
				}

				// The scene must be opened before the preset is examined, because the else branch
				// builds CAD parts through SceneBuilder.Handle.
				resInfo = openScene(project);
				if (!resInfo.IsOk)
				{
					Debug.Log("Open 3D Scene. Error: " + resInfo.ToString());
					return resInfo;
				}

				// If every head of the preset is loaded, all remaining content is fetched.
				// Otherwise only the CAD parts built from the preset's loaded heads are requested.
				if (SceneProps.Instance.LinkPreset_IsAllHeadsLoaded(loadLinks))
				{
					resInfo = await RevisionControl.RequestAllContentAsync(ctx, pr?.CreateChild(progressScene * 0.75f), project, false);
				}
				else
				{
					List<ralveto.Project.CadPart> cadParts = SceneBuilder.Handle.CadParts(SceneProps.Instance.LinkPreset_GetHeadLoaded(loadLinks));
					resInfo = await RequestSceneAsync(ctx, pr?.CreateChild(progressScene * 0.75f), project, cadParts);
				}
				if (resInfo.IsOk)
				{
					SceneProps.Instance.LinkPreset_SetAsSavedHeadsLoaded(loadLinks);
				}
				else
				{
					Debug.LogErrorFormat("Download project files. Error: {0}", resInfo.ToString());
				}

				// The scene builder is closed whether or not the content request succeeded.
				SceneBuilder.Handle?.Close();
			}

			return resInfo;
		}
	}

	async Task<ResultInfo> DownloadCDEs(Context ctx, IProgressReporter pr, ralveto.Project project)
	{
		using (LogStopwatch.New(nameof(DownloadCDEs)))
		{
			// Each child reporter gets 1/N of the progress, where N is the number of providers.
			// With four providers, each call reports into a 0.25 share.
			float progressScale = 1.0f / ralveto.Project.CDELink.Providers.Count();
			pr.Report(new vim.AppOp.ProgressReporterCmd().CustomOperation(vim.AppOp.ProgressCustomOperation.DownloadingSheets));

			// Procore, Box and Forge are downloaded in that order, then every named provider. The
			// first failure returns at once and skips the remaining downloads.
			var resInfo = await Procore.DownloadFilesMAOAsync(ctx, pr.CreateChild(progressScale), project);
			if (!resInfo.IsOk)
			{
				Debug.LogErrorFormat("Download procore files. Error: {0}", resInfo.ToString());
				return resInfo;
			}

			resInfo = await Box.DownloadFilesMAOAsync(ctx, pr.CreateChild(progressScale), project);
			if (!resInfo.IsOk)
			{
				Debug.LogErrorFormat("Download box files. Error: {0}", resInfo.ToString());
				return resInfo;
			}

			resInfo = await Forge.DownloadFilesMAOAsync(ctx, pr.CreateChild(progressScale), project);
			if (!resInfo.IsOk)
			{
				Debug.LogErrorFormat("Download forge files. Error: {0}", resInfo.ToString());
				return resInfo;
			}

			// Provider names that FindByName does not resolve are skipped without error. The
			// returned result is the last successful one.
			foreach (var providerName in ralveto.Project.CDELink.Providers)
			{
				var provider = amazon.lib.CDE.CDEBase.FindByName(providerName);
				if (provider != null)
				{
					resInfo = await provider.DownloadFilesMAOAsync(ctx, pr.CreateChild(progressScale), project);
					if (!resInfo.IsOk)
					{
						Debug.LogError($"Download '{providerName}' files. Error: '{resInfo}'");
						return resInfo;
					}
				}
			}

			return resInfo;
		}
	}

	/// <summary>
	/// Starts the seven marker sync lists without waiting for them. Only the first one reports
	/// progress, scaling its percent by 0.01, so 40 becomes 0.4. It then polls once per frame with
	/// Task.Yield until none is executing. On cancellation it returns UserCancel but does not stop
	/// the syncs already started.
	/// </summary>
	async Task<ResultInfo> MarkersSyncList(Context ctx, IProgressReporter pr, bool detach = false)
	{
		vim.Marker.api.SyncList(ctx, (resInfo, progress) => pr.Report(new ProgressReporterCmd().SetProgress(progress * 0.01f)), detach);
		vim.Marker.api.Presets.SyncList(null, detach);
		vim.Marker.api.FilterPresets.SyncList(null, detach);
		vim.Marker.api.SearchSets.SyncList(null, detach);
		vim.Marker.api.FavoriteAttribs.SyncList(null, detach);
		vim.Marker.api.LinkPresets.SyncList(null, detach);
		vim.Marker.api.AppearSets.SyncList(null, detach);

		while (vim.Marker.api.IsSyncListExecuting
			|| vim.Marker.api.Presets.IsSyncListExecuting
			|| vim.Marker.api.FilterPresets.IsSyncListExecuting
			|| vim.Marker.api.SearchSets.IsSyncListExecuting
			|| vim.Marker.api.FavoriteAttribs.IsSyncListExecuting
			|| vim.Marker.api.LinkPresets.IsSyncListExecuting
			|| vim.Marker.api.AppearSets.IsSyncListExecuting)
		{
			if (ctx.CancellationToken.IsCancellationRequested)
				return ResultInfo.UserCancel;

			await Task.Yield();
		}

		pr.Report(new ProgressReporterCmd().SetProgress(1.0f));
		return ResultInfo.Ok;
	}

	/// <summary>
	/// Sets the request-executing flag on the same seven marker APIs that MarkersSyncList starts.
	/// OpenAndSyncMarkers calls it instead of syncing when there is no connection.
	/// </summary>
	void SetFlagsIsSyncListRequestExecutе()
	{
		vim.Marker.api.SetFlagIsSyncListRequestExecutе();
		vim.Marker.api.Presets.SetFlagIsSyncListRequestExecutе();
		vim.Marker.api.FilterPresets.SetFlagIsSyncListRequestExecutе();
		vim.Marker.api.SearchSets.SetFlagIsSyncListRequestExecutе();
		vim.Marker.api.FavoriteAttribs.SetFlagIsSyncListRequestExecutе();
		vim.Marker.api.LinkPresets.SetFlagIsSyncListRequestExecutе();
		vim.Marker.api.AppearSets.SetFlagIsSyncListRequestExecutе();
	}

	/// <summary>
	/// When openAndClose is true, the marker project is opened here and closed in the finally
	/// block. A project that reports MARKER_PROJECT_NOT_READY is first upgraded through
	/// UpdateAndOpenProject. The progress shares are 0.2 for sync lists, 0.2 for search sets, 0.2
	/// for appearance sets and 0.4 for the export file, which add up to 1.0.
	/// </summary>
	async Task<ResultInfo> DownloadMarkers(Context ctx, IProgressReporter pr, ralveto.Project project, bool loadFullCache = false, bool openAndClose = true)
	{
		using (LogStopwatch.New(nameof(DownloadMarkers)))
		{
			var resInfo = ResultInfo.Ok;

			// Выставить файл маркеров по latests.json; запустить sync
			MarkerAPI.OpenProjectArgs msg_open_project = new MarkerAPI.OpenProjectArgs() { project = project };

			if (openAndClose)
			{
				resInfo = vim.Marker.api.OpenProject(msg_open_project);
				if (resInfo.res == Result.MARKER_PROJECT_NOT_READY)
				{
					resInfo = await vim.Marker.api.UpdateAndOpenProject(ctx, msg_open_project);
				}
				if (!resInfo.IsOk)
				{
					// This return happens before the try block, so a project that failed to open
					// is never closed.
					Debug.LogWarning("Can't open markers for: " + project.GetProjectReference() + ", result: " + resInfo);
					return resInfo;
				}
			}
			try
			{
				pr?.Report(new ProgressReporterCmd().CustomOperation(ProgressCustomOperation.LoadMarkers));
				// Внутри будет вызвано OnSyncListCompletedCallback, что укажет на необходимость создания или обновления кеша.
				resInfo = await MarkersSyncList(ctx, pr.CreateChild(0.2f), true);

				if (!resInfo.IsOk) return resInfo;

				resInfo = await RevisionControl.MarkerAPI_SearchSets_DownloadAllStoragesAsync(ctx, pr.CreateChild(0.2f));

				if (!resInfo.IsOk) return resInfo;

				resInfo = await RevisionControl.MarkerAPI_AppearSets_DownloadAllStoragesAsync(ctx, pr.CreateChild(0.2f));
				if (!resInfo.IsOk) return resInfo;

				(resInfo, _) = await vim.Marker.api.NewTaskExportFile().DoAsync(ctx, progress: pr.CreateChild(0.4f), loadFullCache: loadFullCache);
				if (!resInfo.IsOk) return resInfo;

				if (loadFullCache)
				{
					// The stored full-cache settings decide whether closed issues contribute
					// sheets. The content request gets a zero progress share, so it does not move
					// the bar.
					var sheets = vim.Marker.api.GetAllCompareSheetsContent(WorkingFolderDB.ReadLoadFullCahceAndGCSettings().LoadClosedIssuesContent);
					if (sheets != null)
					{
						resInfo = await RevisionControl.RequestContentAsync(ctx, pr.CreateChild(0), sheets, ralveto.Project.ContentSubtype.Sheet);
						if (!resInfo.IsOk) return resInfo;
					}
				}
			}
			finally
			{
				// This runs on every exit from the try block, including early returns and
				// exceptions, so the marker project never stays open after a failed step.
				if (openAndClose)
				{
					vim.Marker.api.CloseProject();
				}
				Debug.Log("SyncMarkers. finish result: " + resInfo);
			}

			return resInfo;
		}
	}

	async Task<ResultInfo> DownloadFullCache(Context ctx, IProgressReporter pr, ralveto.Project project, LinkPreset loadLinks = null)
	{
		using (LogStopwatch.New(nameof(DownloadFullCache)))
		{
			var resInfo = await DownloadProjectContent(ctx, pr.CreateChild(0.35f), project, loadLinks);
			if (!resInfo.IsOk)
			{
				return resInfo;
			}

			resInfo = await DownloadCDEs(ctx, pr.CreateChild(0.15f), project);
			if (!resInfo.IsOk)
			{
				return resInfo;
			}

			// FTS generation uses its own progress object and its result is not checked. A failure
			// there does not stop the marker download.
			var simpleProgress = new SimpleProgress(1);
			await FtsManager.Instance.GenerateFtsDataForCachedBoxSheets(project, simpleProgress);

			// loadFullCache is true here, so DownloadMarkers also fetches compare-sheet content.
			resInfo = await DownloadMarkers(ctx, pr.CreateChild(0.5f), project, true);
			if (!resInfo.IsOk)
			{
				return resInfo;
			}

			return resInfo;
		}
	}

	#endregion

	/// <summary>
	/// A project without a scene only reports full progress and returns Ok. When downloaded is
	/// true, the head scene request is skipped and the scene is opened from content already on
	/// disk.
	/// </summary>
	async Task<ResultInfo> DownloadAndOpenScene(Context ctx, IInteractableProgressReporter pr, ralveto.Project project, string projectTitle, bool downloaded = false)
	{
		if (project.IsExistScene())
		{
			ResultInfo resDownloadCadsContent = ResultInfo.Ok;
			if (!downloaded)
			{
				// скачиваем только head модели, так как они грузятся в этой функции не по реквесту на весь контент, а точечно через свой процесс
				resDownloadCadsContent = await RevisionControl.RequestHeadSceneAsync(ctx, pr, project);
				if (!resDownloadCadsContent.IsOk)
				{
					Debug.Log(string.Format("Download project files. Error: {0}", resDownloadCadsContent));
					if (!resDownloadCadsContent.IsUserCancel)
					{
						string message = UserText.cantDownloadProjectContent;
						if (resDownloadCadsContent.res == Result.OS_CANT_CREATE_FOLDER)
						{
							// Braces are doubled, which is the string.Format escape, so a path
							// such as a{b} becomes a{{b}} and survives being used as format text.
							string localpath = resDownloadCadsContent.info.Replace("{", "{{").Replace("}", "}}");
							message = NetworkHelper.ToMessage(resDownloadCadsContent.res, projectTitle, project.GetProjectReference().LocalStoragePath, localpath);
						}
						// No dialog is shown when the user cancelled. The failed result is still
						// returned.
						await Error(pr, message, UserText.OK, default);
					}
					return resDownloadCadsContent;
				}
				// хак, так как не работает return new Task<OpFlags>(() => OpFlags.NothingToStop), почемуто происходит двойное приземление задачи. Так вроде работает.
				// Если выполняетять новый проект, не ожидая, то старый тут вернется null, поэтому нужна проверка
				await Task.Yield();
				await Task.Yield();
			}

			if (resDownloadCadsContent.IsOk)
			{
				var resOpenScene = openScene(project);
				if (!resOpenScene.IsOk)
				{
					Debug.Log(string.Format("Open 3D Scene. Error: {0}", resOpenScene));
					await Error(pr, string.Format(UserText.ProjectError, resOpenScene.info), UserText.OK, default);
					return resOpenScene;
				}
			}
		}

		pr.Report(new vim.AppOp.ProgressReporterCmd().SetProgress(1.0f));
		return ResultInfo.Ok;
	}

	async Task<ResultInfo> OpenAndSyncMarkers(Context ctx, IInteractableProgressReporter pr, ralveto.Project project, bool silent = false)
	{
		if (!project.IsReadOnly && !project.IsLocal && Web.LastConnected)
		{
			// The wait is bounded by wall-clock time of about five seconds. When it runs out, the
			// loop just breaks and marker opening goes ahead with whatever client state exists.
			var waitDateTime = DateTime.Now + TimeSpan.FromSeconds(5.0);
			while (Singleton<NetworkControl>.Instance.Client?.IsReady != true)
			{
				if (ctx.CancellationToken.IsCancellationRequested) return ResultInfo.UserCancel;
				await Task.Yield();
				if (waitDateTime < DateTime.Now) break;
			}
		}

		// Events are enabled and the read-only flag is passed through, unlike the open in
		// DownloadMarkers, because this open keeps the marker project in use.
		MarkerAPI.OpenProjectArgs msg_open_project = new MarkerAPI.OpenProjectArgs() { project = project, enable_events = true, is_read_only = project.IsReadOnly };

		ResultInfo resOpenMarkers = vim.Marker.api.OpenProject(msg_open_project);
		if (resOpenMarkers.res == Result.MARKER_PROJECT_NOT_READY)
		{
			// A read-only project cannot be upgraded, so not-ready is a final error here. For
			// writable projects it is upgraded in place.
			if (project.IsReadOnly)
			{
				// На данный момент состояние только для локальных и для лок реплик, у которых статус маркеров не обновленыне может быть
				Debug.Log($"Open Markers. Error: {resOpenMarkers}");
				// silent suppresses every error dialog in this method, but the failed result is
				// still returned to the caller.
				if (!silent)
				{
					await Error(pr, "MarkersOperation.Errors.CantUpgradeStatusesForReadonlyProject".LocalizeString(), UserText.OK, default);
				}
				return resOpenMarkers;
			}
			else
			{
				resOpenMarkers = await vim.Marker.api.UpdateAndOpenProject(ctx, msg_open_project);
			}
		}
		if (!resOpenMarkers.IsOk)
		{
			Debug.Log($"Open Markers. Error: {resOpenMarkers}");
			if (!silent)
			{
				await Error(pr, string.Format(UserText.ProjectError, resOpenMarkers.info), UserText.OK, default);
			}
			return resOpenMarkers;
		}

		if (!project.IsReadOnly && !project.IsLocal)
		{
			if (Web.LastConnected)
			{
				// Внутри будет вызвано OnSyncListCompletedCallback, что указывает на необходимость создания или обновления кеша.
				{
					if (!silent)
					{
						pr.Report(new vim.AppOp.ProgressReporterCmd().CustomOperation(vim.AppOp.ProgressCustomOperation.LoadMarkers));
					}
					ResultInfo resMarkersSyncList = await MarkersSyncList(ctx, pr, false);

					if (!resMarkersSyncList.IsOk)
					{
						Debug.Log($"MarkersSyncList. Error: {resMarkersSyncList}");
						if (!resMarkersSyncList.IsUserCancel && !silent)
						{
							await Error(pr, string.Format(UserText.ProjectError, resMarkersSyncList.info), UserText.OK, default);
						}

						return resMarkersSyncList;
					}
				}
			}
			else
			{
				// Offline writable projects skip syncing and only get their sync-request flags
				// set.
				SetFlagsIsSyncListRequestExecutе();
			}
		}

		pr?.Report(new vim.AppOp.ProgressReporterCmd().SetProgress(1.0f));
		return ResultInfo.Ok;
	}

	#region Open
	/// <summary>
	/// Progress example: with exportIssues true, issues get 0.3, content 0.3 and duplication 0.2.
	/// With it false, issues get 0 and content 0.6. In both cases progressLocalDublicate is 0.8,
	/// leaving 0.2 for opening the local copy or exporting the archive.
	/// </summary>
	public async void Dublicate(string newTitle, string zipPath = null, bool forOSX = false, bool exportIssues = true)
	{
		if (LoadedProject.Instance == null)
		{
			return;
		}
		string operationName = string.IsNullOrEmpty(zipPath) ? UserText.ProjectSaveAs : UserText.Exporting;
		// The app-level guard is linked to the loaded project's guard, and both are released in
		// the finally block even when no work starts.
		var resourceGuard = new ResourceGuard(ResourceGuard.App, "DublicateProject");
		var linkedResourceGuard = resourceGuard.Link(LoadedProject.Instance.Guard);
		float progressCloudIssues = exportIssues ? 0.3f : 0; // 30% progress during exporting issues when open a cloud project
		float progressCloudContent = 0.6f - progressCloudIssues; // 60% progress during exporting all files (git-annex repo) when open cloud project
		float progressCloudDublicate = 0.2f; // 20% progress for dublication local files
		float progressLocalDublicate = progressCloudIssues + progressCloudContent + progressCloudDublicate; // 100% of progress for localize and downoald of all files and issues for using offline
		float progressOpenLocal = 1.0f - progressLocalDublicate; // rest of progress for open local project
		float progressExportToExe = 1.0f - progressLocalDublicate; // rest of progress for export zip archive with exe file

		try
		{
			async Task<ResultInfo> dublicateAsync(Context ctx, IInteractableProgressReporter pr)
			{
				pr.Report(new ProgressReporterCmd().CustomOperation(exportIssues ? ProgressCustomOperation.ExportingIssuesAndFiles : ProgressCustomOperation.ExportingFiles));
				ResultInfo resInfo = ResultInfo.UserCancel;

				using (pr?.CreateFling(0.1f))
				{
					// A title that starts or ends with ".vim" skips the duplication, so resInfo
					// stays UserCancel.
					if (!(newTitle.StartsWith(".vim") || newTitle.EndsWith(".vim")))
					{
						(this.newTitle, this.operationName, this.zipPath, this.forOSX, this.exportIssues, this.linkedResourceGuard) = (newTitle, operationName, zipPath, forOSX, exportIssues, linkedResourceGuard);
						(this.progressCloudIssues, this.progressCloudContent, this.progressCloudDublicate, this.progressLocalDublicate, this.progressOpenLocal, this.progressExportToExe) =
							(progressCloudIssues, progressCloudContent, progressCloudDublicate, progressLocalDublicate, progressOpenLocal, progressExportToExe);
						resInfo = await menuDublicateProject(ctx, pr);
						linkedResourceGuard = this.linkedResourceGuard; // menuDublicateProject releases it before the copy opens
					}
				}
				return resInfo;
			};

			// If the progress screen cannot be opened, nothing runs and only the finally block
			// executes.
			if (await SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync(string.Format(operationName, newTitle), "", 0.0f, true))
			{
				var (started, resInfo) = await Exec.Foreground(
					resourceGuard,
					CreateMiddleProgress,
					"Dublicate",
					dublicateAsync,
					RevisionControl.ProcessAsyncExceptionInfo);

				// On app cancellation it returns before any screen change or project opening.
				if (ResourceGuard.App.Token.IsCancellationRequested)
				{
					return;
				}

				Debug.Log($"Dublicate started: {started}, result: {resInfo.ToString()}");
				// An empty zipPath means Save As. On success, loading is finished and the copy is
				// registered in the project list. Any failure returns to the gallery.
				if (string.IsNullOrEmpty(zipPath))
				{
					if (started && resInfo.IsOk)
					{
						await LoadingHasFinishedAsync(ProjectHelperShared.ApplicationCancellationToken, resInfo.res, null);
						RevisionControl.OpProjectListProjectCreated(LoadedProject.Instance);
					}
					else
					{
						SingletonShared<IPlatformSpecific>.Instance.ShowProjectsGalleryScreen();
					}
				}
				else
				{
					if (started && resInfo.IsOk)
					{
						try
						{
							// The /select switch makes Windows Explorer highlight the archive. Any
							// exception from starting it is only logged, so the flow continues to
							// the gallery.
							System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + zipPath + "\"");
						}
						catch (Exception ex)
						{
							Log.Write("{0}", ex);
						}
						SingletonShared<IPlatformSpecific>.Instance.ShowProjectsGalleryScreen();
						TryOpenAgain();
					}
					else
					{
						SingletonShared<IPlatformSpecific>.Instance.RevertScreen();
					}
				}
			}
		}
		finally
		{
			// The link may have been cleared after the copy opened, hence the null check. It is
			// disposed before the guard is closed.
			linkedResourceGuard?.Dispose();
			await resourceGuard.Close();
		}
	}

	/// <summary>
	/// The screen is reverted whatever the outcome. The exported path is only shown in the file
	/// browser when the export started and succeeded.
	/// </summary>
	public async void ExportToIFCAsync(string path, ArgsExportIFC.IFCType ifc_type, bool isFederated)
	{
		if (LoadedProject.Instance == null)
		{
			return;
		}
		string operationName = string.Format(UserText.Exporting, LoadedProject.Instance.Title);
		if (!await SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync(operationName, "", 0.0f, true))
		{
			return;
		}
		var (started, resInfo) = await Exec.ProjectForeground(
			CreateMiddleProgress,
			"ExportToIFC",
			(ctx, pr) => ExportToIFCAsync(path, ifc_type, ctx, pr, isFederated),
			RevisionControl.ProcessAsyncExceptionInfo);
		if (ResourceGuard.App.Token.IsCancellationRequested)
		{
			return;
		}
		Debug.Log($"ExportToIFC started: {started}, result: {resInfo.ToString()}");
		SingletonShared<IPlatformSpecific>.Instance.RevertScreen();
		if (started && resInfo.IsOk)
		{
			path.TryShowPathInExplorer();
		}
	}

	/// <summary>
	/// Project content is fetched in full-content mode, since no link preset is given, before the
	/// export runs. Half the progress is held by the fling during this step.
	/// </summary>
	async Task<ResultInfo> ExportToIFCAsync(string path, ArgsExportIFC.IFCType ifc_type, Context ctx, IInteractableProgressReporter pr, bool isFederated)
	{
		using (pr?.CreateFling(0.5f))
		using (LogStopwatch.New(nameof(ExportToIFCAsync)))
		{
			await DownloadProjectContent(ctx, pr, LoadedProject.Instance);
			return await ExportToIFC(ctx, pr?.CreateInteractableChild(), path, ifc_type, isFederated);
		}
	}

	public async void LoadFullCacheAsync(string projectTitle, ProjectReference reference)
	{
		// Full caching only applies to cloud projects while a connection was last seen. Otherwise
		// it returns without any prompt.
		if (reference == null || !reference.IsCloudProject() || !Web.LastConnected) return;

		var isSaveProjectChangesDisc = await IsSaveProjectChanges();
		if (isSaveProjectChangesDisc == UserDecisionEnum.Cancel)
		{
			return;
		}

		if (!await SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync(UserText.DownloadingForField + " " + projectTitle, "", 0.0f, true))
		{
			return;
		}

		Result result = default;

		try
		{
			// Only the UserOK choice syncs the loaded project first. Other non-cancel choices go
			// straight to reset and load.
			if (isSaveProjectChangesDisc == UserDecisionEnum.UserOK)
			{
				await SyncLoadedOp(false, true, default, null);
				if (ResourceGuard.App.Token.IsCancellationRequested)
				{
					result = Result.UserCancel;
					// Returning here also skips LoadingHasFinishedAsync, because the app is
					// shutting down.
					return;
				}
			}
			await LoadedProject.ResetIfLoaded();
			(_, var res) = await loadFullCacheOp(projectTitle, reference);
			result = res.res;
		}
		catch
		{ }

		if (ResourceGuard.App.Token.IsCancellationRequested) return;

		await LoadingHasFinishedAsync(ProjectHelperShared.ProjectOrAppCancellationToken, result, null);
	}

	async Task<(bool, ResultInfo)> loadFullCacheOp(string projectTitle, ProjectReference reference)
	{
		// The reference is recorded with revision -1 before the load begins, so it is stored even
		// if the load later fails.
		updateLastReference(reference, -1, projectTitle);
		var (started, resInfo) = await Exec.AppForeground(CreateMiddleProgress, "LoadFullCache", Implementation, RevisionControl.ProcessAsyncExceptionInfo);
		if (ResourceGuard.App.Token.IsCancellationRequested)
		{
			return (started, resInfo);
		}
		Debug.Log($"LoadFullCache started: {started} result: {resInfo}");
		return (started, resInfo);

		// Each step runs only if the previous one succeeded. Markers are opened silently, so their
		// errors reach the caller as a result rather than a dialog.
		async Task<ResultInfo> Implementation(Context ctx, IInteractableProgressReporter pr)
		{
			(var resInfo, _) = await reference.LoadCloudProjectAsync(ctx, pr);
			if (resInfo.IsOk)
			{
				var project = LoadedProject.Instance;
				resInfo = await DownloadFullCache(ctx, pr, project);
				if (!resInfo.IsOk)
				{
					return resInfo;
				}
				resInfo = await OpenAndSyncMarkers(ctx, pr, project, true);
				if (!resInfo.IsOk)
				{
					return resInfo;
				}
				// downloaded is true because DownloadFullCache has already fetched the project
				// content, so only the scene opening remains.
				resInfo = await DownloadAndOpenScene(ctx, pr, project, projectTitle, true);
			}
			return resInfo;
		}
	}
	#endregion
}

// Written from its caller (loadFullCacheOp above, which reads LoadedProject.Instance right after): a cloud
// project brought up to its last revision (-1, as RevisionControl.UpdateAsync takes it) and made the loaded project.
public static class ProjectReferenceLoadExtensions
{
    /// <summary>
    /// On failure the project is still returned but is not made the loaded project. Callers must
    /// check resInfo before using it.
    /// </summary>
    public static async Task<(ResultInfo, ralveto.Project)> LoadCloudProjectAsync(this ProjectReference reference, Context ctx, IProgressReporter pr)
    {
        var (resInfo, project, _) = await amazon.lib.RevisionControl.UpdateAsync(ctx, pr, null, reference, -1);
        if (resInfo.IsOk)
            LoadedProject.SetLoaded(project);
        return (resInfo, project);
    }
}
