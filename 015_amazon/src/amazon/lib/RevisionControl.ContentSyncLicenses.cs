using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using vim.AppOp;
using VIM = vim;
using VIB = ralveto;
using Amazon.S3;
using System.Runtime.CompilerServices;

namespace amazon.lib {
	public static partial class RevisionControl {

		#region Load
		/// <summary>
		/// Load scene of project as asynchronous
		/// </summary>
		/// <param name="selectedCadParts">load only this cad parts if set</param>
		public static Task<ResultInfo> RequestSceneAsync(Context ctx, IProgressReporter pr, VIB.Project prj, List<VIB.Project.CadPart> selectedCadParts, bool textures_hires) {
			if (!prj.IsExistScene()) return Task.FromResult(new ResultInfo(Result.Canceled, "scene v5 not exist"));

			// texture will be loaded according runtime and native texture format
			bool bDTX = VIM.HostApp.runtime == VIM.HostApp.Runtime.Cmd || VIM.HostApp.nativeTextureFormat == VIM.HostApp.NativeTextureFormat.System_DXT;
			bool bPVRTC = VIM.HostApp.runtime == VIM.HostApp.Runtime.Cmd || VIM.HostApp.nativeTextureFormat == VIM.HostApp.NativeTextureFormat.PVRTC;

			var content = new List<VIB.Project.IContent>();
			void addCadPart(VIB.Project.CadPart cadPart) {
				if (cadPart == null) return;
				// add main scene (allways)
				content.Add(cadPart.scene_props);
				if (cadPart.scene_user_props != null)
					content.Add(cadPart.scene_user_props);
				content.Add(cadPart.scene_items);
				content.Add(cadPart.scene_texs);
				// In the Cmd runtime both the DXT and PVRTC sets are added; otherwise only the set
				// matching the native texture format is added. High-res DXT also needs the DXT
				// flag.
				if (bDTX) { // dxts
					content.Add(cadPart.scene_texs_dxt);
				}
				if (bPVRTC) { // pvrtc
					content.Add(cadPart.scene_texs_pvrtc);
				}
				if (textures_hires) { // hires
					content.Add(cadPart.scene_texs_hires);
					if (bDTX) {
						content.Add(cadPart.scene_texs_dxt_hires);
					}
				}
			}
			// User props are always read from the main branch: for a cloud project on another
			// branch, the main-branch revision with the same number is used, and it may be null.
			var pr0 = prj.currentProjectRev; // prj.RequestScene update RevStorage to current branch ...
			if (!prj.IsLocal && pr0.branch_type != VIB.db.ProjectBranchType.Main) pr0 = prj.GetRevision(VIB.db.ProjectBranchType.Main, pr0.number);
			if (pr0 != null) {
				var content_prj_user_props = prj.UserProps.GetContentFromMainBranch(prj, pr0);
				if (content_prj_user_props != null) content.Add(content_prj_user_props);
			}
			var cads = prj.Prj5_GetCadsExcludeHierarchy();
			foreach (var cad in cads) {
				if (cad.property != null)
					content.Add(cad.property);
				if (cad.user_property != null)
					content.Add(cad.user_property);
				if (cad.body != null)
					content.Add(cad.body);
			}
			var all_parts = prj.Prj5_GetCadParts();
			foreach (var cad_part in all_parts) {
				// add main scene (allways)
				content.Add(cad_part.scene_definition);
				// scene_definition is always added for every cad part, but the rest of a part's
				// scene is added only when no selection is given; with a selection, only the
				// selected parts get it.
				if (selectedCadParts == null)
					addCadPart(cad_part);
			}
			if (selectedCadParts != null) {
				foreach (var cad_part in selectedCadParts)
					addCadPart(cad_part);
			}

			var viewPoints = prj.GetViewPoints(true);
			foreach (var viewPoint in viewPoints) {
				var viewBody = viewPoint.Body;
				// Viewpoints with a null body, or with no paths, are skipped.
				if (viewBody?.Pathes() > 0) content.Add(viewBody);
			}

			return requestContentAsync(ctx, pr, prj, content);
		}

		public static Task<(ResultInfo, string)> RequestContentAsync(Context ctx, IProgressReporter pr, VIB.Project.IContent content, VIB.Project.ContentSubtype subtype) {
			if (content.IsLocalExist(subtype)) {
				string localDir = content.FullLocalPath(subtype);
				return Task.FromResult((ResultInfo.Ok, localDir));
			}
			else {
				if (content.project is ClouderProject) {
					return (content.project as ClouderProject).RequestContentAsync(ctx, pr, content, subtype);
				}
				else {
					return Task.FromResult((new ResultInfo(Result.Canceled, "RequestContent on local project"), (string)null));
				}
			}
		}
		
		// probably it is better to Request3DModelAsync but it currently barely works in RequestViewPointAsDocumentInfoAsync
		[Obsolete("Use RequestContentByIndexAsync")]
		public static void Prj4_RequestContentByIndex(VIB.Project.IContent content, int indx, Action<ResultInfo, string> answer,
			VIB.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1) {
			if (answer is null)
				return;
			var pb = new ProgressMiddleBridge(nameof(Prj4_RequestContentByIndex), progress);
            Task.Run(async () => {
                ResultInfo res;
                string localDir;
                (res, localDir) = await RequestContentByIndexAsync(pb.ctx, pb.CreateReporter(), content, indx).ConfigureAwait(false);
                answer(res, localDir);
            });
		}

		public static Task<ResultInfo> RequestContentAsync(Context ctx, IProgressReporter pr,
			List<VIB.Project.IContent> contents, VIB.Project.ContentSubtype subtype) {
			if (contents.Count == 0) {
				return Task.FromResult(ResultInfo.Ok);
			}
			var project = contents[0].project;
			foreach(var content in contents) {
				// All contents must belong to the first item's project; the whole request is
				// canceled on the first mismatch, without a partial download.
				if (project != content.project) {// contents are assumed to be from the same project
					return Task.FromResult(new ResultInfo(Result.Canceled));
				}
			}
			if (project is ClouderProject cloudProject) {
				return cloudProject.RequestContentAsync(ctx, pr, contents, subtype);
			}
			else {
				return Task.FromResult(new ResultInfo(Result.Canceled));
			}
		}
		
		[Obsolete("Use RequestContentByIndexAsync")]
		public static async Task<(ResultInfo, string)> DownloadContentByIndexAsync(VIB.Project.IContent content, int indx, 
			VIB.ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1) 
		{
			using var pb = new ProgressMiddleBridge(nameof(DownloadContentByIndexAsync), progress);
			return await RequestContentByIndexAsync(pb.ctx, pb.CreateReporter(), content, indx).ConfigureAwait(false);
		}

		// Note: RequestContentByIndexAsync() should be cancelable. If Context is canceled it should return ResultInfo (Result.Cancel).
		//       which should be analysed at the caller site.
		public static Task<(ResultInfo, string)> RequestContentByIndexAsync(Context ctx, IProgressReporter pr, VIB.Project.IContent content, int indx) {
			if (content.IsEmpty(indx))
				return Task.FromResult((new ResultInfo(Result.Canceled, "RequestContentByIndexAsync is empty"), (string)null));

			// The default local path is checked first and then the path built with an empty
			// string; the first one found wins, and only when neither exists is the content
			// downloaded.
			if (content.IsLocalExistByIndex(indx, null)) {
				string localFile = content.FullLocalPathByIndex(indx);
				return Task.FromResult((new ResultInfo(Result.OK), localFile));
			}
			if (content.IsLocalExistByIndex(indx, "")) {
				string localFile = content.FullLocalPathByIndex(indx, "");
				return Task.FromResult((new ResultInfo(Result.OK), localFile));
			}
			if (content.project is ClouderProject cloudProject) {
				return cloudProject.RequestContentAsync(ctx, pr, content, indx);
			}
			else {
				return Task.FromResult((new ResultInfo(Result.Canceled, "RequestContentByIndexAsync on local project"), (string)null));
			}
		}

		public static Task<ResultInfo> RequestAllContentAsync(Context ctx, IProgressReporter pr, VIB.Project prj, bool excludeScene = false) {
			if (prj is ClouderProject cloudProject) {
				return cloudProject.RequestAllContentAsync(ctx, pr, excludeScene);
			} else {
				return Task.FromResult(new ResultInfo(Result.Canceled));
			}
		}

		static Task<ResultInfo> requestContentAsync(Context ctx, IProgressReporter pr, VIB.Project prj, IEnumerable<VIB.Project.IContent> content, 
			bool includeCDELinks = true) {
			return requestContentAsync(ctx, pr, prj, content, VIB.Project.ContentSubtype.Blob, includeCDELinks);
		}

		static Task<ResultInfo> requestContentAsync(Context ctx, IProgressReporter pr, VIB.Project prj, IEnumerable<VIB.Project.IContent> content, 
			VIB.Project.ContentSubtype subtype, bool includeCDELinks = true) {
			// When every non-empty index is already local, no request is sent and progress is
			// reported as complete. The inner break leaves only the path loop, so the outer check
			// is what stops the scan.
			bool locContentExists = true;
			foreach (var c in content) {
				if (c != null) {
					if (subtype == VIB.Project.ContentSubtype.Blob) {
						var cPathes = c.Pathes();
						for (int i = 0; i < cPathes; i++)
							if (!c.IsLocalExistByIndex(i) && !c.IsEmpty(i)) {
								locContentExists = false;
								break;
							}
					} else {
						var indx = c.GetIndexBySubtype(subtype);
						if (!c.IsLocalExistByIndex(indx) && !c.IsEmpty(indx)) {
							locContentExists = false;
							break;
						}
					}
					if (locContentExists == false)
						break;
				}
			}
			if (locContentExists) {
				pr?.Report(new ProgressReporterCmd().SetProgress(1));
				return Task.FromResult(ResultInfo.Ok);
			}
			if (prj is ClouderProject cloudProject) {
				List<VIB.Project.RequestContentItem> items = new List<VIB.Project.RequestContentItem>();
				foreach (var c in content) {
					void AddContentItems(int p) {
						// Indices that are empty, have no local path, already exist locally, or
						// are CDE links while includeCDELinks is false are not requested.
						if (c.IsEmpty(p) || string.IsNullOrEmpty(c.FullLocalPathByIndex(p)))
							return;
						if (c.IsLocalExistByIndex(p))
							return;
						if (!includeCDELinks && c.IsCDELinkByIndex(p))
							return;
						VIB.Project.RequestContentItem ct = new VIB.Project.RequestContentItem() {
							cloudPath = c.CloudPathByIndex(p),
							localPath = c.FullLocalPathByIndex(p),
							location = c.GetLocation(p),
							content = c
						};
						// A zero cloud size is only logged; the item is still requested.
						if (ct.location.cloud_size == 0) {
							Log.Write("Achtung!! {0} : cloud_size is 0 [{1}]", c, c.LocalPathByIndex(p));
						}
						items.Add(ct);
					}
					if (c != null) {
						if (subtype == VIB.Project.ContentSubtype.Blob) {
							var cPathes = c.Pathes();
							for (int i = 0; i < cPathes; i++)
								AddContentItems(i);
						} else {
							var indx = c.GetIndexBySubtype(subtype);
							AddContentItems(indx);
						}
					}
				}
				return cloudProject.RequestContentAsync(ctx, pr, items);
			} else {
				return Task.FromResult(new ResultInfo(Result.Canceled));
			}
		}

		#endregion

		#region Use Rights
		public static (ResultInfo, bool) RightChangesCheck(VIB.Project project) {
			if (project is ClouderProject clouderProject) {
				if (!project.IsDisposed) {
					return (ResultInfo.Ok, clouderProject.RightChangesCheck());
				}
				return (new ResultInfo(Result.Canceled, "Project disposed"), false);
			}
			// Non-cloud projects report OK with no rights changes, so callers need not tell them
			// apart.
			return (ResultInfo.Ok, false);	
		}

		public static async Task<ResultInfo> RightChangesRollbackAsync(Context ctx, VIB.Project project) {
			if (project is ClouderProject clouderProject) {
				if (!project.IsDisposed) {
					var (resReference, info) = await ClouderProject.GetHeaderAsync(ctx, project.GetProjectReference()).ConfigureAwait(false);
					if (!resReference.IsOk)
						return resReference;
					return clouderProject.RightChangesRollback(info);
				}
				return new ResultInfo(Result.Canceled, "Project disposed");
			}
			return ResultInfo.Ok;
		}
		#endregion

		#region device sessions
#if SESSIONS_CALLBACK_COPY // out of the build: repeat of CurrentSessions (RevisionControl.LoginFinishSessions.cs), which reads a temporary ticket's sessions too; its Methods.sessions has no route
		public static async Task<(ResultInfo, Sessions)> RequestSessionsAsync(Context ctx) {
			Profiler.Start();
			var (res, resultJson) = await Web.RequestTryAsync(ctx, Web.Methods.sessions).ConfigureAwait(false);
			// On a read failure the code is forced to InternalError and an empty Sessions is
			// returned, so the caller never gets null.
			Sessions result = null;
			var res2 = res.res == Result.OK ?
				resultJson.ReadObject(out result) :
				new ResultInfo(Result.InternalError, $"{nameof(RequestSessionsAsync)}: {nameof(resultJson)} is null");
			Log.Write(nameof(RequestSessionsAsync) + " info: " + Profiler.FinishAsString());
			if (res2.IsOk) return (res, result);
			else {
				res2.res = Result.InternalError;
				return (res2, new Sessions());
			}
		}
#endif

		public static async Task<ResultInfo> RequestSessionDeleteAsync(Context ctx, string deviceID) {
			ResultInfo res = ResultInfo.Ok;
			if (vim.UserInfo.CurrentTicket != null) {
				Start(vim.UserInfo.CurrentUserEMail, "SessionDelete");
                Web.ResultJson rj = null;
                // A temporary ticket must be split to get its token for the ticket-delete method;
                // if it cannot be parsed, the call is canceled without any request.
                if (vim.UserInfo.CurrentTicket.Temporary) {
                    if (ralveto.Utils.ExtractUserNameAndToken(
                            vim.UserInfo.CurrentTicket.Value,
                            out _,
                            out string token,
                            out _
                            )) {
                        (res, rj) = await Web.RequestTryAsync(ctx, Web.Methods.sessionsTicketDelete,
                            "deviceIdToRemove", deviceID,
                            "authTicket", token).ConfigureAwait(false);
                    } else {
						res = new ResultInfo(Result.Canceled);
					}
                } else {
                    (res, rj) = await Web.RequestTryAsync(ctx, Web.Methods.sessionsDelete,
                        "deviceIdToRemove", deviceID).ConfigureAwait(false);
                }
				rj?.Dispose();
			}
			else
				res = new ResultInfo(Result.NotFound);
			return res;
		}
		#endregion

		#region Sync Clouder project

		/// update (+ commit if possible)
		[Obsolete("Use SyncAsync")]
		public static void SyncV4(VIB.Project project, VIB.ProjectReference projectReference, int revision, Action<VIB.Project, ResultInfo, bool> answer, 
			VIB.ProgressAsyncInterface progress, bool alreadyLocked) {
			Task.Run(async () => {
				using var pb = new ProgressMiddleBridge(nameof(SyncV4), progress);
				var (res, project_new, updated) = await SyncAsync(pb.ctx, pb.CreateReporter(), project, projectReference, revision, project != null, alreadyLocked).ConfigureAwait(false);
				answer?.Invoke(project_new, res, updated);

			});
		}

		/// <summary>
		/// Close the current project and update it
		/// </summary>
		/// <param name="onlyOpen">Do no close/destroy a current project(if exists). Open specified project or get a current one if no reference specified</param>
		[Obsolete("Use UpdateAsync")]
		public static VIB.Project Update(VIB.ProjectReference reference,
			out ResultInfo res, out bool projectUpdated, int revision, VIB.ProgressAsyncInterface progress = null, bool onlyOpen = false) {
			using var pb = new ProgressMiddleBridge(nameof(Update), progress);
			var (res2, project, updated) = UpdateAsync(
				pb.ctx, pb.CreateReporter(), null, reference, revision, onlyOpen).GetAwaiter().GetResult();
			res = res2;
			projectUpdated = updated;
			return project;
		}

		// the scheduler's (020) call: commit and update (revision -1)
		public static Task<(ResultInfo result, VIB.Project project, bool updated)> SyncAsync(Context ctx, IProgressReporter pr, VIB.Project project, VIB.ProjectReference projectReference) =>
			SyncAsync(ctx, pr, project, projectReference, -1, true);

		/// <summary>
		/// if revision = -1 - commit and update
		/// </summary>
		public static async Task<(ResultInfo, VIB.Project, bool)> SyncAsync(Context ctx, IProgressReporter pr, VIB.Project project, VIB.ProjectReference projectReference, int revision, bool commit, bool alreadyLocked = false) {
			DorviLin.RPC.Locker lockHostDB = null;
			if (VIM.HostApp.IsRuntimePcOrUnity) {
				if (!await DorviLin.ServiceClient.Singleton.WaitConnectAsync(ctx, defaultTimeoutSec: 30)) {
					return (new ResultInfo(Result.ServerIsUnavailable, "DorviLin is unavailable"), null, false);
				}
				// lock to prevent an override database file when doing a Project Sync (by the pair: update+commit)
				if (!alreadyLocked) {
					// The folder name keys the host DB lock: an empty BucketName means FilePath
					// carries the folder hash; a non-empty BucketName with an empty FilePath is
					// used as the name itself; otherwise the folder is derived from FilePath.
					string folderName =
						string.IsNullOrEmpty(projectReference.BucketName) ? VIB.ProjectReference.GetFolderName(projectReference.FilePath) : // bucket name is empty so FilePath contains a folder hash name
						string.IsNullOrEmpty(projectReference.FilePath) ? projectReference.BucketName : // bucket name is not empty so it contains a folder hash name
						VIB.ProjectReference.GetFolderName(projectReference.FilePath); // bucket name is not empty but FilePath also contains a folder hash name
					lockHostDB = DorviLin.ServiceClient.Singleton.appMaster.appShare.rpc.NewLocker("rpcLockHostDB", folderName);
					// If locking fails, the locker is disposed here because the finally block
					// below only sees it after a successful lock; the result is reported as
					// ServerIsUnavailable, not as a lock error.
					if (await lockHostDB.LockAsync(ctx.CancellationToken) != DorviLin.RPC.Result.Ok) {
						lockHostDB.Dispose();
						return (new ResultInfo(Result.ServerIsUnavailable, "DorviLin is unavailable"), null, false);
					}
					Log.Write("BEGIN LOCK " + nameof(SyncAsync));
				}
			}
			// Everything from here on runs under the lock taken above, when one was taken, and the
			// finally block releases it on every return path, including early returns and
			// exceptions.
			try {
                var res = await WaitUpdateUserCapsInfoAsync(ctx);
				if (!res.IsOk)
					return (res, null, false);

				// commit and update
				if (revision == -1 && commit) {
					var (res2, project_new, updated) = await updateAndCommitAsync(ctx, pr, project as ClouderProject, projectReference).ConfigureAwait(false);
					return (res2, project_new, updated);
				}

				// update only
				{
					return await UpdateAsync(ctx, pr, project, projectReference, revision).ConfigureAwait(false);
				}
			}
			catch (Exception ex) {
				Log.Write(ex.ToString());
				return (ProcessAsyncExceptionInfo(ex), null, false);
			} finally {
				// unlock
				if (lockHostDB != null)
					Log.Write("END LOCK " + nameof(SyncAsync));
				lockHostDB?.Dispose();
			}
		}

		/// <summary>Updates the local copy of a cloud project from the server (UpdateProjectDBAsync), logging to the client log.</summary>
		static Task<(ResultInfo, ClouderProject)> updateProjectAsync(Context ctx, IProgressReporter pr, VIB.ProjectReference reference, ClouderProject project,
			bool updateParamsLocal, int revision = -1, bool onlyOpen = false) =>
			UpdateProjectDBAsync(ctx, s => Log.Write(s), reference, pr, project, null, onlyOpen, revision, updateParamsLocal);

		private static async Task<(ResultInfo, VIB.Project, bool)> updateAndCommitAsync(Context ctx, IProgressReporter pr, ClouderProject clouderProject, VIB.ProjectReference projectReference) {
			bool openProject = clouderProject == null;
			var (res, new_project) = await updateProjectAsync(ctx, pr.CreateChild(0.1f), projectReference, clouderProject, true).ConfigureAwait(false);
			if (openProject) clouderProject = new_project;
			var updated = res.IsOk;
			if (ctx.CancellationToken.IsCancellationRequested) {
				res = new ResultInfo(Result.Aborted);
			}
			// Results ranked below OK, and Aborted, stop here before the commit phase;
			// cancellation is turned into Aborted above so it always stops.
			if (res.res < Result.OK || res.res == Result.Aborted) {
				return (res, clouderProject, false);
			}
			// A project opened by this call needs its viewer revision selected and its user props
			// opened before is_viewer_branch_changed can be asked.
			if (openProject) {
				clouderProject.Prj4_selectViewerRevision();
				clouderProject.UserProps.Open(clouderProject, null);
			}
			if (clouderProject.is_viewer_branch_changed()) {
				// The loop repeats while CommitAsync reports NoChanges and the follow-up update
				// succeeds or reports no changes. Any other commit result, a failed update, or a
				// cancellation ends the loop.
				do {
					var childPr = pr.CreateChild(0.9f);
					res = await CommitAsync(ctx, childPr, false, clouderProject);
					if (res.res != Result.NoChanges) {
						break;
					}
					// Progress is reset to zero before each extra update so the child reporters,
					// weighted 0.9 and 0.1, restart from the beginning on every pass.
					pr.Report(new ProgressReporterCmd().SetProgress(0));
					var childPrUpd = pr.CreateChild(0.1f);
					res = (await updateProjectAsync(ctx, childPrUpd, clouderProject.GetProjectReference(), clouderProject, true).ConfigureAwait(false)).Item1;
					if (ctx.CancellationToken.IsCancellationRequested) {
						res = new ResultInfo(Result.Aborted);
					}
					updated = updated || res.IsOk;
				}while(res.IsOkOrNoChanges);
			}
			if (res.IsOk) {
				VIM.MainThreadActions.Add(() => projectsListDoProjectSyncChanged(clouderProject));
				pr.Report(new ProgressReporterCmd().SetProgress(1f));
			}
			return (res, clouderProject, updated);
		}

		public static async Task<(ResultInfo, VIB.Project, bool)> UpdateAsync(Context ctx, IProgressReporter pr, 
            VIB.Project project, VIB.ProjectReference projectReference, int revision,
			bool onlyOpen = false) {
			if (VIM.HostApp.IsRuntimePcOrUnity) {
				if (!await DorviLin.ServiceClient.Singleton.WaitConnectAsync(ctx, defaultTimeoutSec: 30)) {
					return (new ResultInfo(Result.ServerIsUnavailable, "DorviLin is unavailable"), null, false);
				}
			}
			var (resInfo, info) = await ClouderProject.GetHeaderAsync(ctx, projectReference).ConfigureAwait(false);
			if (!resInfo.IsOk)
				return (resInfo, null, false);

			// normal cloud project: update
			if (string.Compare(info.revision.projectVersion, VIB.ProjectParams.ClassVersion) >= 0) {
				pr?.Report(new ProgressReporterCmd().CustomOperation(ProgressCustomOperation.UpdateProjectDB));
				var (res, new_project) = await updateProjectAsync(ctx, pr, projectReference, project as ClouderProject, true, revision, onlyOpen).ConfigureAwait(false);
				var updated = res.IsOk;
				// With revision -1, or on failure, the downloaded project is returned as is, with
				// no revision lookup.
				if (!res.IsOk || revision == -1) {
					// this is a fresh update(no revision specified): update, open and update to last revision from downloaded project
					return (res, new_project, updated);
				}
				
				// new_proj is set only when this call opened the project, so only a project
				// created here is disposed on the failure paths below; a caller's project is never
				// disposed.
				var new_proj = project != null ? null : new_project;
				var listRevs = new_project.Prj4_GetListRevisions();
				if (listRevs == null) {
					new_proj?.Dispose();
					// updated ok but cannot retrieve revisions requested, so it is an exception throwed from there
					return (new ResultInfo(Result.DBError), null, updated);
				}
				VIB.db.ProjectRev pr2 = null;
				foreach (var p in listRevs) {
					if (p.number == revision) {
						pr2 = p;
						break;
					}
				}

				// a project->(ClouderProject) update. It's a update after a cloud commit. As result, in RAM a project is already updated but a cloud environment(DataBase) is actual at the previous state until real update. 
				if (pr2 == null) {
					new_proj?.Dispose();
					return (new ResultInfo(Result.NotFound, $"Revision {revision} not found"), null, updated);
				}
				if (string.Compare(pr2.project_version, VIB.ProjectParams.ClassVersion) >= 0) {
					pr?.Report(new ProgressReporterCmd().SetProgress(1));
					return (res, new_project, updated);// normal update
				}
				new_proj?.Dispose();
				return (new ResultInfo(Result.NotSupported, $"Not supported project version: {pr2.project_version}"), null, updated); // revision not available? error back		
			}

			// old project is adjusted to new one. !!!consider don't change this version anymore.!!!
			return (new ResultInfo(Result.NotSupported, $"Not supported project version: {info.revision.projectVersion}"), null, false);
		}
		#endregion

		#region Unsubscribe
		/// <summary>
		/// Unsubscribe from project
		/// </summary>
		/// <param name="projectId">id of project to unsubscribe</param>
		public static async Task<ResultInfo> UnsubscribeProjectAsync(Context ctx, string projectId) {
			var (res, resultJson) = await Web.RequestTryAsync(ctx, Web.Methods.projectUnsubscribe, Web.PROJECT_ID_TAG, projectId).ConfigureAwait(false);
			resultJson?.Dispose();
			// The local project list is changed only after the server confirms the unsubscribe.
			if (res.IsOk)
				projectsListDoUnsubscribeProject(projectId);
			return res;
		}
		#endregion

		#region Requirements information


		/// <summary>
		/// Get common user licenses from host and update its value to WL.vimetaInfo.capaLicenses
		/// </summary>
		public static async Task<ResultInfo> UpdateUserLicensesAsync(Context ctx) {
			try {
				ctx.CancellationToken.ThrowIfCancellationRequested();
				var (res, result) = await Web.RequestTryAsync(ctx, Web.Methods.getMetaInfo).ConfigureAwait(false);
				// This throws unless the code runs on the main thread, because the shared user
				// caps are written below; the exception is returned as an error result.
				VIM.MainThreadActions.AssertMainThreadThrow();
				if (res.res == Result.OK) {
					if (result.ReadObject(out WLMetaInfo metaInfo).IsOk) {
						// The license list is replaced only when the metadata parses and carries a
						// non-null list; otherwise the old value is kept and InternalError is
						// returned.
						if (metaInfo.capaLicences != null) {
							vim.UserInfo.CurrentUserCaps.capaLicences = metaInfo.capaLicences;
						} else {
							return new ResultInfo(Result.InternalError, "capaLicences is null");
						}
					} else {
						return new ResultInfo(Result.InternalError, "WLMetaInfo is null");
					}
				}
				return res;
			}catch(OperationCanceledException ex) { return res_canceled(ex); } catch (Exception ex) { return res_err(ex); }
		}

		/// <summary>Fetches one licence afresh from the server (license/&lt;lid&gt;) and puts it into the current user's list.</summary>
		public static async Task<ResultInfo> LicenseUpdateAsync(Context? ctxOrNull, int licenseId) {
			var ctx = ctxOrNull ?? ResourceGuard.App.NewContext(nameof(LicenseUpdateAsync)); // the obsolete callback form passes null
			var userId = VIM.UserInfo.CurrentUser?.UserId;
			var (ret, json) = await Web.RequestTryAsync(ctx, Web.Methods.licenseGet, new[] { Web.LICENSE_ID_TAG, licenseId.ToString() }).ConfigureAwait(false);
			using (json) {
				if (!ret.IsOk || json == null) return ret.IsOk ? new ResultInfo(Result.BadResponse, "no licence data") : ret;
				// A licence fetched for one account is never given to another.
				if (userId == null || userId != VIM.UserInfo.CurrentUser?.UserId)
					return new ResultInfo(Result.TASK_INTERRUPTED, VIM.UserInfo.IsLogin ? "User relogin" : "User logout");
				var lic = default(VIM.UserInfo.License);
				lic.Set(json.Data);
				VIM.UserInfo.CurrentUser.SetLicense(lic);
				return ResultInfo.Ok;
			}
		}

		/// <summary>Times one request per async flow: Start, then FinishAsString gives the elapsed time for the log.</summary>
		static class Profiler {
			static readonly AsyncLocal<System.Diagnostics.Stopwatch> watch = new AsyncLocal<System.Diagnostics.Stopwatch>();
			public static void Start() => watch.Value = System.Diagnostics.Stopwatch.StartNew();
			public static string FinishAsString() {
				var w = watch.Value;
				if (w == null) return "not started";
				w.Stop();
				watch.Value = null;
				return w.ElapsedMilliseconds + " ms";
			}
		}

		static ResultInfo res_canceled(OperationCanceledException ex) => new ResultInfo(Result.UserCancel, ex.Message, ex);
		static ResultInfo res_err(Exception ex) => new ResultInfo(Result.UnexpectedError, ex.Message, ex);

		[Obsolete("Use LicenseUpdateAsync")]
        public static void RequestLicenseUpdate(int licenseId, Action<ResultInfo> answer) {
			Task.Run(async () => answer(await LicenseUpdateAsync(null, licenseId).ConfigureAwait(false)));
		}

        #endregion
    }

}
