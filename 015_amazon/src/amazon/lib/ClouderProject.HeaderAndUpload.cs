/*
 * Fetches a project's header from the server, writes server and license data into the local
 * project database, and uploads local content files to cloud storage. Both GetHeaderAsync paths
 * take the same one-slot semaphore; the bucket-keyed one also caches the last header it parsed in
 * _currentHeader. Parameter writers each run inside one try_transaction_commit call and stop at
 * the first failing ParamSet. Uploads go through a fresh UploadContext: fillItems, then
 * initStates, then workLoop, then CommitUploaded. Background Item tasks report back through the
 * state and resInfo fields, which DoAsync polls.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Text.Json;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using vim;
using ralveto;
using SQLite;
using ralveto.db;
using ItemLocation = vim.ItemLocation;
using ExternalLinks = vim.ProjectExternalLinks;
using AppOp = vim.AppOp;

namespace amazon.lib
{
	internal partial class ClouderProject : ralveto.Project
	{
		/// <summary>
		/// Uses RequestAllPages when an upper revision bound is given, and the unknown-count
		/// variant otherwise. Success or user cancel pushes progress to 1 and returns as is. Any
		/// other failure calls rollback. If rollback itself fails, its result is returned instead
		/// of the request error.
		/// </summary>
		internal static async Task<ResultInfo> updateStepV6Async(AppOp.Context ctx, AppOp.IProgressReporter pr, string bucketName, Web.Methods method, int from, int? to, System.Func<JsonElement, ResultInfo> insertDataOnSuccess, System.Func<ResultInfo> rollback, int limitPerRange = 1000, int limitPerPage = 1000)
		{
			var handler = new WebPaginatedRequestHandler();
			var task = to.HasValue ? PaginatedRequestHelper.RequestAllPages(handler, ctx, pr, bucketName, method, from, to.Value, limitPerRange, limitPerPage, insertDataOnSuccess)
				: PaginatedRequestHelper.RequestAllPagesWithUnknownRevisionsCount(handler, ctx, pr, bucketName, method, limitPerPage, insertDataOnSuccess);
			var result = await task.ConfigureAwait(false);
			if (result.IsOk || result.IsUserCancel)
			{
				pr?.Report(new AppOp.ProgressReporterCmd().SetProgress(1));
				return result;
			}
			var rollbackResult = rollback();
			if (!rollbackResult.IsOk)
				return rollbackResult;
			return result;
		}

		/// <summary>
		/// Count of one, so only one header fetch or cache reset runs at a time. It guards
		/// _currentHeader and also serializes the uuid-based fetch.
		/// </summary>
		private static readonly SemaphoreSlim semaphoreSlimHeader = new SemaphoreSlim(1);

		internal static void ClearProjectInfoCache()
		{
			// Takes the same slot as the fetches, so a reset cannot land between a fetch's cache
			// check and its write.
			semaphoreSlimHeader.Wait();
			_currentHeader = null;
			semaphoreSlimHeader.Release();
		}

		[Obsolete("Use GetHeaderAsync")]
		internal static ResultInfo GetHeader(ProjectReference reference, out ClouderProjectInfo header)
		{
			// Blocks the caller on the async version with a new context and the cache allowed. The
			// tuple is split into the return value and the out parameter.
			var response = GetHeaderAsync(AppOp.ResourceGuard.App.NewContext("GetHeader"), reference, false).GetAwaiter().GetResult();
			var resInfo = response.Item1;
			header = response.Item2;
			return resInfo;
		}

		internal static async Task<(ResultInfo, ClouderProjectInfo)> GetHeaderAsync(AppOp.Context ctx, ProjectReference reference, bool resetCache = false)
		{
			// A null reference gives a null id, which takes the same "projectId is empty" error
			// path as an empty bucket name.
			var projectId = reference?.BucketName;
			if (string.IsNullOrEmpty(projectId))
				return new(new ResultInfo(Result.Err, "projectId is empty"), new ClouderProjectInfo());
			try
			{
				// A token cancelled while waiting makes WaitAsync throw; the catch turns any such
				// exception into UserCancel without holding the slot.
				await semaphoreSlimHeader.WaitAsync(ctx.CancellationToken).ConfigureAwait(false);
			}
			catch
			{
				return new (new ResultInfo(Result.UserCancel), new ClouderProjectInfo());
			}
			try
			{
				// The cache is only consulted when resetCache is false and a header was stored by
				// an earlier successful parse.
				if (!resetCache && amazon.lib.ClouderProject._currentHeader != null)
				{
					// Expired minus now is the time left before expiry. For example, 120 minutes
					// left passes the check below, while 90 minutes left forces a refetch.
					var elapsedTime = amazon.lib.ClouderProject._currentHeader.Expired - DateTime.Now;
					// Reuse also requires the same logged-in user token and the same bucket. A
					// different project or a re-login always refetches.
					if (elapsedTime.TotalMinutes > 100 && UserInfo.IsLogin && amazon.lib.ClouderProject._currentHeader.UserToken == UserInfo.CurrentUser.Token && amazon.lib.ClouderProject._currentHeader.bucketName == projectId)
						return new (ResultInfo.Ok, _currentHeader);
				}

				// The cache is dropped before the login check and the request. Every non-cached
				// outcome except a successful parse therefore returns a null header.
				amazon.lib.ClouderProject._currentHeader = null;
				if (!UserInfo.IsLogin)
				{
					return new (new ResultInfo(Result.NotLogin), _currentHeader);
				}

				var (resInfo, res) = await Web.RequestTryAsync(ctx, Web.Methods.projectGet, new string[] { Web.PROJECT_ID_TAG, projectId }).ConfigureAwait(false);
				if (resInfo.IsOk)
				{
					// Disposes the response once parsing is finished, whether parsing succeeded or
					// not.
					using (res)
					{
						var parseResult = ClouderProjectHelper.ParseProjectInfo(res);
						var parsedProject = parseResult.Item2;
						if (parseResult.Item1.IsOk)
						{
							amazon.lib.ClouderProject._currentHeader = parsedProject;
						}
						else
						{
							// The parse error replaces the OK request result; _currentHeader stays
							// null.
							resInfo = parseResult.Item1;
						}
					}
				}

				return (resInfo, _currentHeader);
			}
			finally
			{
				// Released in finally, so early returns and exceptions after acquisition still
				// free the slot.
				semaphoreSlimHeader.Release();
			}

		}

		public static Task<GetHeaderResponse> GetHeaderAsync(AppOp.Context ctx, ProjectReferenceV2 reference)
			=> GetHeaderAsync(ctx, reference.Uuid);

		/// <summary>
		/// Shares the semaphore but never reads or writes _currentHeader; every call hits the
		/// server. Each outcome returns either the parsed project with an OK result, or null with
		/// the failing result.
		/// </summary>
		internal static async Task<GetHeaderResponse> GetHeaderAsync(AppOp.Context ctx, string projectUuid)
		{
			if (string.IsNullOrEmpty(projectUuid))
				return new GetHeaderResponse(new ResultInfo(Result.Err, "projectUuid is empty"), null);
			try
			{
				await semaphoreSlimHeader.WaitAsync(ctx.CancellationToken).ConfigureAwait(false);
			}
			catch
			{
				return new GetHeaderResponse(new ResultInfo(Result.UserCancel), null);
			}
			try
			{
				if (!UserInfo.IsLogin)
				{
					return new (new ResultInfo(Result.NotLogin), null);
				}

				var (resInfo, res) = await Web.RequestTryAsync(ctx, Web.Methods.projectGetV2, new string[] { Web.PROJECT_UUID_TAG, projectUuid }).ConfigureAwait(false);
				if (resInfo.IsOk)
				{
					using (res)
					{
						var (result, project) = ClouderProjectHelper.ParseProjectInfo(res);
						if (result.IsOk)
						{
							return new GetHeaderResponse(resInfo, project);
						}
						else
						{
							return new GetHeaderResponse(result, null);
						}
					}
				}
				else
				{
					return new GetHeaderResponse(resInfo, null);
				}
			}
			finally
			{
				semaphoreSlimHeader.Release();
			}
		}

		internal ResultInfo fillProjectProps(ClouderProjectInfo clouderProjectInfo, vim.UserInfo.License lic)
		{
			// All parameter writes and the work-revision replacement happen in one transaction
			// callback. The first failing step returns its result immediately, and later writes
			// are skipped.
			return try_transaction_commit((SQLiteConnection dbc) =>
			{
				var responce = queryLastRevision();
				// The last revision is needed both for lastRevID/lastRevNumber and as the source
				// for the new work revision. Without it, nothing is written.
				if (responce == null)
					return new ResultInfo(Result.DatabaseError);
				// Read-only is set first, before any server data is written.
				ResultInfo resInfo = ParamSet(ProjectParamType.IsReadOnly, true);
				if (!resInfo.IsOk)
					return resInfo;
				resInfo = ParamSet(ProjectParamType.cloud_bucket, clouderProjectInfo.bucketName);
				if (!resInfo.IsOk)
					return resInfo;
				resInfo = ParamSet(ProjectParamType.cloud_project_uuid, clouderProjectInfo.uuid);
				if (!resInfo.IsOk)
					return resInfo;
				resInfo = ParamSet(ProjectParamType.cloud_license_id, clouderProjectInfo.license_id);
				if (!resInfo.IsOk)
					return resInfo;
				resInfo = ParamSet(ProjectParamType.projectRegularIssuesCreationDisabled, clouderProjectInfo.RegularIssuesCreationDisabled);
				if (!resInfo.IsOk)
					return resInfo;
				resInfo = ParamSet(ProjectParamType.projectOwnerName, clouderProjectInfo.ownerFullName);
				if (!resInfo.IsOk)
					return resInfo;
				resInfo = ParamSet(ProjectParamType.projectLicenseClashAutomation, lic.clashAutomation);
				if (!resInfo.IsOk)
					return resInfo;
				resInfo = ParamSet(ProjectParamType.projectLicenseClashBCFExport, lic.allowClashBCFExport);
				if (!resInfo.IsOk)
					return resInfo;
				resInfo = ParamSet(ProjectParamType.projectLicenseWorkflowAutomation, lic.isWorkflowEnabled);
				if (!resInfo.IsOk)
					return resInfo;
				resInfo = ParamSet(ProjectParamType.projectLicenseSeparatedProcoreStatuses, lic.isSeparatedProcoreStatuses);
				if (!resInfo.IsOk)
					return resInfo;
				// The region is written only when the current user has one; otherwise any stored
				// value is left as it was.
				if (vim.UserInfo.CurrentUser.ServerRegion != null)
				{
					resInfo = ParamSet(ProjectParamType.serverRegion, vim.UserInfo.CurrentUser.ServerRegion.id);
					if (!resInfo.IsOk)
						return resInfo;
				}
				// The title file is updated before the projectName parameter, so it changes even
				// if that ParamSet then fails.
				UpdateTitleFile(clouderProjectInfo.Name);
				resInfo = ParamSet(ProjectParamType.projectName, clouderProjectInfo.Name);
				if (!resInfo.IsOk)
					return resInfo;
				resInfo = ParamSet(ProjectParamType.abbreviate, clouderProjectInfo.abbreviate);
				if (!resInfo.IsOk)
					return resInfo;
				// With no cloudStorage configured, a null api is written.
				resInfo = ParamSet(ProjectParamType.cloudApi, Params.cloudStorage?.api);
				if (!resInfo.IsOk)
					return resInfo;
				resInfo = ParamSet(ProjectParamType.cloudLocalDir, Params.GetLocalStoragePath());
				if (!resInfo.IsOk)
					return resInfo;
				resInfo = ParamSet(ProjectParamType.lastRevID, responce.id);
				if (!resInfo.IsOk)
					return resInfo;
				resInfo = ParamSet(ProjectParamType.lastRevNumber, responce.number);
				if (!resInfo.IsOk)
					return resInfo;
				// Permissions and external links are stored as serialized bytes, and only when the
				// server header supplied them.
				if (clouderProjectInfo.Permisions != null)
				{
					var data = SPermissions.SerializeToBytes(clouderProjectInfo.Permisions);
					resInfo = ParamSet(ProjectParamType.myCloudPermissions, data);
					if (!resInfo.IsOk)
						return resInfo;
				}

				if (clouderProjectInfo.ExternalLinks != null)
				{
					var data = ExternalLinks.SerializeToBytes(clouderProjectInfo.ExternalLinks);
					resInfo = ParamSet(ProjectParamType.externalLinks, data);
					if (!resInfo.IsOk)
						return resInfo;
				}

				// Removes the existing work-branch revision (the first one found) before creating
				// a fresh one.
				var workrev = dbc.Table<ProjectRev>().FirstOrDefault(row => row.branch_type == ProjectBranchType.work);
				if (workrev != null)
				{
					dbc.Delete<ProjectRev>(workrev.id);
				}

				// Copies project version, home viewpoint and number from the last revision. The
				// new row gets a new uuid, the current user as author and a UTC creation time.
				var curRev = dbc.Find<ProjectRev>(responce.id);
				workrev = new ProjectRev
				{
					uuid = Guid.NewGuid().ToString("N"),
					branch_type = ProjectBranchType.work,
					branch_folder = null,
					author = UserInfo.CurrentUserEMail,
					created = System.DateTime.Now.ToUniversalTime(),
					project_version = curRev.project_version,
					home_viewpoint_uuid = curRev.home_viewpoint_uuid,
					number = curRev.number
				};
				dbc.Insert(workrev);
				// Builds the slice for the new work revision on the same connection, inside the
				// transaction.
				revisionSliceCreate(dbc, workrev);

				return new ResultInfo(Result.Ok);
			});
		}

		/// <summary>
		/// Refreshes only lastRevID from the newest revision; lastRevNumber is not touched here.
		/// </summary>
		internal ResultInfo updateProjectParamLastRevision()
		{
			var resInfoP = try_transaction_commit((SQLiteConnection dbc) =>
			{
				var responce = queryLastRevision();
				if (responce == null)
					return new ResultInfo(Result.DatabaseError);
				return ParamSet(ProjectParamType.lastRevID, responce.id);
			});
			return resInfoP;
		}

		internal ResultInfo updateNewProjectParams()
		{
			// Clears the cached project reference before the new cloud identifiers are written.
			projectReference = null;

			var resInfoP = try_transaction_commit((SQLiteConnection dbc) =>
			{
				ResultInfo resInfo = ParamSet(ProjectParamType.cloud_bucket, Params.bucketName);
				if (!resInfo.IsOk)
					return resInfo;
				resInfo = ParamSet(ProjectParamType.cloud_project_uuid, Params.uuid);
				if (!resInfo.IsOk)
					return resInfo;
				resInfo = ParamSet(ProjectParamType.cloud_license_id, Params.license_id);
				if (!resInfo.IsOk)
					return resInfo;
				if (vim.UserInfo.CurrentUser.ServerRegion != null)
				{
					resInfo = ParamSet(ProjectParamType.serverRegion, vim.UserInfo.CurrentUser.ServerRegion.id);
					if (!resInfo.IsOk)
						return resInfo;
				}

				// Unlike fillProjectProps, cloud api and local dir are written only when
				// cloudStorage exists, and the dir comes from cloudStorage.localDir.
				if (Params.cloudStorage != null)
				{
					resInfo = ParamSet(ProjectParamType.cloudApi, Params.cloudStorage.api);
					if (!resInfo.IsOk)
						return resInfo;
					resInfo = ParamSet(ProjectParamType.cloudLocalDir, Params.cloudStorage.localDir);
					if (!resInfo.IsOk)
						return resInfo;
				}

				return ResultInfo.Ok;
			});
			return resInfoP;
		}

		/// <summary>
		/// Each call builds its own UploadContext, so item lists and cancellation are never shared
		/// between uploads.
		/// </summary>
		private Task<ResultInfo> uploadContentAsync(AppOp.Context ctx, AppOp.IProgressReporter pr, ProjectRev branch, List<IContent> all_content)
		{
			var uploadContext = new UploadContext(this, ctx, pr, branch, all_content);
			return uploadContext.DoAsync();
		}

		private static Random statsRandom = null;

		/// <summary>
		/// Maps a request key to the entry its waiters block on; all access to the map takes a lock
		/// on the map itself.
		/// </summary>
		private static Dictionary<string, RequestContentResult> waitingRequestsContent = new Dictionary<string, RequestContentResult>();

		/// <summary>
		/// The finishing side fills resultInfo and path before releasing semaphoreSlim, so a waiter
		/// woken by the release reads both.
		/// </summary>
		private class RequestContentResult
		{
			public SemaphoreSlim semaphoreSlim;
			public ResultInfo resultInfo;
			public string path;
		}

		static (ResultInfo, string) completeWaitingRequest(ResultInfo resInfo, string path, ref ContentRequest args)
		{
			//со всех попавших в кэш запросов, снимаем блокирование и присваиваем результат запроса
			RequestContentResult currentRequestContentResult = null;
			lock (waitingRequestsContent)
			{
				// The entry is removed under the lock, so only one completion can claim and
				// release it. A later request with the same key then starts a new entry.
				if (waitingRequestsContent.ContainsKey(args.keyRequest))
				{
					currentRequestContentResult = waitingRequestsContent[args.keyRequest];
					waitingRequestsContent.Remove(args.keyRequest);
				}
			}

			if (currentRequestContentResult != null)
			{
				currentRequestContentResult.resultInfo = resInfo;
				currentRequestContentResult.path = path;
				// Releasing with int.MaxValue wakes every waiter on the entry, however many there
				// are. The caller gets the same result and path it passed in.
				currentRequestContentResult.semaphoreSlim.Release(int.MaxValue);
			}
			return (resInfo, path);
		}

		static (ResultInfo, string) moveDownloadedContent(string downloadedPath, ref ContentRequest args)
		{
			try
			{
				// Moves the download into the item's local path. File.Move without overwrite
				// throws if that path already exists, which takes the failure branch.
				File.Move(downloadedPath, args.item.localPath);
			}
			catch (Exception ex)
			{
				Log.Write("Bad move. delete file {0}", args.item.localPath);
				try
				{
					// Deletes both the target and the temporary download, ignoring errors. Waiters
					// then see the exception result and a null path.
					System.IO.File.Delete(args.item.localPath);
				}
				catch { }

				try
				{
					System.IO.File.Delete(downloadedPath);
				}
				catch { }

				return completeWaitingRequest(ResultInfo.FromException(ex), null, ref args);
			}

			return completeWaitingRequest(ResultInfo.Ok, args.item.localPath, ref args);
		}

		private partial class UploadContext
		{
			/// <summary>
			/// 100 * 1024 * 1024 = 104,857,600 bytes.
			/// </summary>
			private const long maxUploadQueueSize = 100 * 1024 * 1024;
			private int minUploadTasks = 1;
			private int maxUploadTasks = ralveto.Utils.GlobalConfig.GetMaxUploadTasks();
			private int maxUploadAttemps = ralveto.Utils.GlobalConfig.GetNumUploadAttemps();

			ClouderProject project;
			ProjectRev branch;
			List<IContent> all_content;
			List<Item> items;

			System.Threading.CancellationTokenSource cancellationTokenSource;
			AppOp.Context ctx;
			AppOp.IProgressReporter pr;

			/// <summary>
			/// Runs in one transaction. An item that uploaded with an OK result commits with a
			/// fingerprint; an OldUploaded item commits without one. Then, for Uploaded or
			/// ReadyForUpload items whose cloud_flags share a bit with mask 13, the file at
			/// UploadPath is deleted, ignoring errors. The first failing commit ends the loop with
			/// its result.
			/// </summary>
			ResultInfo CommitUploaded()
			{
				ResultInfo resInfoP = project.try_transaction_commit((SQLiteConnection dbc) =>
				{
					ResultInfo resInfo = ResultInfo.Ok;
					foreach (var it in items)
					{
						if (it.state == Item.State.Uploaded && it.resInfo.IsOk)
						{
							resInfo = it.Commit(dbc, true);
						}
						else if (it.state == Item.State.OldUploaded)
						{
							resInfo = it.Commit(dbc, false);
						}
						if (it.state == Item.State.Uploaded || it.state == Item.State.ReadyForUpload)
						{
							if ((it.contentPath.loc.cloud_flags & 13) != 0)
							{
								try
								{
									System.IO.File.Delete(it.contentPath.UploadPath);
								}
								catch { }
							}
						}
						if (!resInfo.IsOk)
							return resInfo;
					}
					return ResultInfo.Ok;
				});

				return resInfoP;
			}

			public UploadContext(ClouderProject project, AppOp.Context ctx, AppOp.IProgressReporter pr, ProjectRev branch, List<IContent> all_content)
			{
				this.project = project;
				this.pr = pr;
				this.branch = branch;
				this.all_content = all_content;
				// The context keeps a token linked to the caller's, so cancelling
				// cancellationTokenSource stops this upload's tasks, and caller cancellation still
				// reaches them.
				cancellationTokenSource = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ctx.CancellationToken);
				ctx.CancellationToken = cancellationTokenSource.Token;
				this.ctx = ctx;
			}

			/// <summary>
			/// Skips paths that are missing, empty, CDE links, absent from the branch folder, or
			/// that already carry flag bit 2, which Commit sets. Paths sharing one CloudPath
			/// collapse into a single Item; later ones go to AddEquals. For example, two contents
			/// with the same cloud path give one Item and one upload.
			/// </summary>
			private void fillItems()
			{
				items = new List<Item>();
				var mapInd = new Dictionary<string, Item>();
				foreach (var cont in all_content)
				{
					var pathCount = cont.Pathes();
					for (int index = 0; index < pathCount; index++)
					{
						var loc = cont.GetLocation(index);
						if (loc != null && !cont.IsEmpty(index) && !cont.IsCDELinkByIndex(index) && cont.IsLocalExistByIndex(index, branch.branch_folder) && (loc.cloud_flags & 2) == 0)
						{
							var ss = new Item.ContentPath(cont, index, branch);
							var cloudPath = ss.CloudPath;
							if (mapInd.TryGetValue(cloudPath, out var it))
							{
								it.AddEquals(ss);
							}
							else
							{

								it = new Item(this, ss);
								items.Add(it);
								mapInd.Add(cloudPath, it);
							}
						}
					}
				}
			}


			/// <summary>
			/// Calls Init on every item and returns zero counts on the first failure. Both ready
			/// states count as uploads, and compress is a subset. For example, A ReadyForCompress
			/// at 10 MB and B ReadyForUpload at 5 MB give (Ok, 1, 2, 15 MB).
			/// </summary>
			private (ResultInfo, int, int, long) initStates()
			{
				int countCompress = 0;
				int countUpload = 0;
				long sizeUpload = 0;

				foreach (var it in items)
				{
					var resInfo = it.Init();
					if (!resInfo.IsOk)
						return (resInfo, 0, 0, 0);
					if (it.state == Item.State.ReadyForCompress || it.state == Item.State.ReadyForUpload)
					{
						if (it.state == Item.State.ReadyForCompress)
						{
							countCompress++;
						}
						countUpload++;
						sizeUpload += it.contentPath.loc.size;
					}
				}

				return (ResultInfo.Ok, countCompress, countUpload, sizeUpload);
			}

			public async Task<ResultInfo> DoAsync()
			{
				using var _lsw = new ralveto.Utils.LogStopwatch(string.Format("uploadContents to '{0}': {1} items (MaxUploadTasks={2}, NumUploadAttemps={3})", project.Params.bucketName, all_content.Count, maxUploadTasks, maxUploadAttemps));
				// Disposes the linked token source when DoAsync ends, on every return path.
				using var _cts = cancellationTokenSource;
				// With no content or no eligible items, it returns OK without opening a commit
				// transaction.
				if (all_content.Count == 0)
					return ResultInfo.Ok;

				fillItems();
				if (items.Count == 0)
					return ResultInfo.Ok;

				var (resInfo, countCompress, countUpload, size) = initStates();
				if (!resInfo.IsOk)
					return resInfo;

				resInfo = ResultInfo.Ok;
				if (countUpload > 0)
				{
					Log.Write($"{countCompress} items to compress, {countUpload} items to upload, sz<{Log.appendSizeString(null, size)}");
					pr?.Report(new AppOp.ProgressReporterCmd().SetTotal(size));
					foreach (var it in items)
					{
						if (it.state == Item.State.ReadyForCompress || it.state == Item.State.ReadyForUpload)
						{
							// Each item's child reporter gets its share of total bytes. For
							// example, a 10 MB item out of 15 MB gets 0.667.
							float fraction = (float)(it.contentPath.loc.size * 1.0 / size);
							it.pr = pr?.CreateChild(fraction).SetCmdMask(AppOp.ProgressReporterCmd.CmdEnum.SetTitle |
							                                             AppOp.ProgressReporterCmd.CmdEnum.SetConfirmationVisible | AppOp.ProgressReporterCmd.CmdEnum.SetSetConfirmationForce);
						}
					}

					resInfo = await workLoop(countCompress);
					if (!resInfo.IsOk)
					{
						// Cancels the linked source so items still in flight stop. The loop below
						// then waits in 100 ms steps until no background task is still writing
						// state or resInfo.
						if (!ctx.CancellationToken.IsCancellationRequested)
							cancellationTokenSource.Cancel();

						Log.Write($"Upload result: {resInfo}");
						if (resInfo.ex != null)
							Log.Write($"Upload error stack: {resInfo.ex}");
						while (items.Exists((it) => it.state == Item.State.Compressing || it.state == Item.State.Uploading))
						{
							await Task.Delay(100).ConfigureAwait(false);
						}
					}
				}

				// Commits even after a failure, so items that finished earlier are recorded. An
				// upload error takes precedence over the commit result.
				var resInfo2 = CommitUploaded();
				if (resInfo.IsOk)
					resInfo = resInfo2;

				return resInfo;
			}


			private partial class Item
			{
				/// <summary>
				/// Written from background tasks started by StartUpload and StartCompress and read
				/// by DoAsync and CommitUploaded.
				/// </summary>
				public State state;
				/// <summary>
				/// When above zero, StartUpload waits Web.GetRetryTimeout first; the log shows it
				/// plus one.
				/// </summary>
				public int attempCount;
				public string ContentName
				{
					get
					{
						return context.project.toRelPath(contentPath.LocalPath);
					}
				}
				public ContentPath contentPath;
				public AppOp.IProgressReporter pr;

				/// <summary>
				/// Other content paths with the same CloudPath. Commit gives them the primary
				/// path's location data.
				/// </summary>
				List<ContentPath> equalsPaths;
				UploadContext context;

				/// <summary>
				/// With commitFinger, the lowercased cloud path is hashed into a fingerprint, and a
				/// CloudContent row is inserted only if none has that hash. Then flag bit 2 is set,
				/// the location is saved, and it is copied to each equal path. Any failed
				/// UpdateLocation returns DatabaseError.
				/// </summary>
				public ResultInfo Commit(SQLiteConnection dbc, bool commitFinger)
				{
					if (commitFinger)
					{
						string cloudPath = contentPath.CloudPath;
						var fi = cloudPath.ToLowerInvariant();
						var cloud_fingerprint = (long)vim.Hash.Long(fi, 0);
						var cloudContent = dbc.Table<CloudContent>().Where(row => row.hash == cloud_fingerprint).FirstOrDefault();
						if (cloudContent == null)
						{
							ItemLocation ccloud_location = new ItemLocation();
							ccloud_location.file_name = cloudPath;
							// The compound assignment also sets bit 2 on contentPath.loc itself,
							// not only on the new record.
							ccloud_location.cloud_flags = contentPath.loc.cloud_flags |= 2;
							ccloud_location.cloud_hash = contentPath.loc.cloud_hash;
							ccloud_location.cloud_size = contentPath.loc.cloud_size;
							ccloud_location.hash = contentPath.loc.hash;
							ccloud_location.size = contentPath.loc.size;
							CloudContent cc = new CloudContent
							{
								hash = cloud_fingerprint,
								location = vim.ItemLocation.SerializeToBytes(ccloud_location)
							};

							dbc.Insert(cc);
						}
					}

					contentPath.loc.cloud_flags |= 2;
					if (!contentPath.content.UpdateLocation(contentPath.index, contentPath.loc))
					{
						return new ResultInfo(Result.DatabaseError);
					}
					if (equalsPaths != null)
					{
						foreach (var ci in equalsPaths)
						{
							ci.loc.file_name = contentPath.loc.file_name;
							ci.loc.cloud_flags = contentPath.loc.cloud_flags;
							ci.loc.cloud_size = contentPath.loc.cloud_size;
							ci.loc.cloud_hash = contentPath.loc.cloud_hash;
							ci.loc.size = contentPath.loc.size;
							ci.loc.hash = contentPath.loc.hash;
							if (!ci.content.UpdateLocation(ci.index, ci.loc))
							{
								return new ResultInfo(Result.DatabaseError);
							}
						}
					}

					return ResultInfo.Ok;
				}
				/// <summary>
				/// Uploading is set before Task.Run, so pollers see the item as busy immediately.
				/// The task is not awaited; its outcome reaches the caller only through state and
				/// resInfo.
				/// </summary>
				public void StartUpload()
				{
					state = State.Uploading;
					_ = Task.Run(async () =>
					{
						if (attempCount > 0)
						{
							try
							{
								await Task.Delay(Web.GetRetryTimeout(attempCount), context.ctx.CancellationToken).ConfigureAwait(false);
							}
							catch
							{
								// A cancelled retry delay becomes UserCancel, which skips the
								// upload below.
								resInfo = ResultInfo.UserCancel;
							}
						}

						if (resInfo.IsOk)
						{
							var sw = Stopwatch.StartNew();
							resInfo = await context.project.commitClient.UploadFileAsync(context.ctx, pr, contentPath.CloudPath, contentPath.UploadPath).ConfigureAwait(false);
							if (!resInfo.IsUserCancel)
							{
								Log.Write($"EndUploadItem [{resInfo}] : '{ContentName}', {Log.appendSizeString(null, contentPath.loc.cloud_size)}, time={ralveto.Utils.MillisecToString(sw.ElapsedMilliseconds)}, attemp={attempCount + 1}");
							}
						}
						// Set after any outcome, including a skipped or failed upload, which is
						// why CommitUploaded also checks resInfo.
						state = State.Uploaded;
					});
				}

				/// <summary>
				/// Compressing is set before the background task runs Compress; the task then
				/// stores its result and marks the item Compressed.
				/// </summary>
				public void StartCompress(int counter)
				{
					state = State.Compressing;
					_ = Task.Run(() =>
					{
						resInfo = Compress(counter);
						state = State.Compressed;
					});
				}
				/// <summary>
				/// Returns 1 once the context's token is cancelled, and 0 otherwise.
				/// </summary>
				private int LZMA2Progress(UInt64 inSize, UInt64 outSize)
				{
					return context.ctx.CancellationToken.IsCancellationRequested ? 1 : 0;
				}

			}
		}
	}
}
