/*
 * Talks to the Asite document service. It turns short workspace, folder, document and revision ids
 * into the full ids that its REST URLs need, fetches file version lists either live or from the
 * project's cache, and walks folder trees to collect file details for a download task.
 * RequestFileVersionsAsync checks its arguments and then builds a UrlBuilder through
 * UrlBuilder.GetAsync. GetAsync may in turn request version lists to resolve a short revision id.
 * TaskDownloadFilesMAO recurses through folders and asks the user, through a skip callback,
 * whether to retry, skip or stop when a request fails. It stores its final result in task_res
 * through doAnswer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SQLite;
using ralveto;
using ralveto.CDE;
using GlobalConfig = ralveto.Utils.GlobalConfig;
using amazon.lib.CDE.Helpers;

namespace amazon.lib.CDE
{
	public partial class Asite : CDEBase
	{
		private readonly Asite.FoldersCache _foldersCache;
		private readonly object worksSpaceRemapLocker;
		/// <summary>
		/// Each entry pairs a string key with a TaskCompletionSource that yields a workspace
		/// answer. It is guarded by workspacesActionsLocker, judging by the field pairing.
		/// </summary>
		private readonly List<ValueTuple<string, TaskCompletionSource<ValueTuple<ResultInfo, Asite.AnswerWorkspaces>>>> workspacesTasks;
		private readonly object workspacesActionsLocker;
		/// <summary>
		/// A concurrent map from short workspace ids to strings, so it can be read without taking
		/// worksSpaceRemapLocker.
		/// </summary>
		private readonly ConcurrentDictionary<ralveto.CDE.Asite.ShortId, string> worksSpaceRemap;

		/// <summary>
		/// Checks are done in a fixed order: item id, then project, then host and workspace. A
		/// failure at any step returns at once with the Answer tuple left null. Only the item-id
		/// failure also returns a null Project, because the request's project is not yet consulted
		/// at that point.
		/// </summary>
		public async Task<ValueTuple<Project, ResultInfo, Asite.AnswerItemVersions>> RequestFileVersionsAsync(Project project, string hostName, ralveto.CDE.Asite.ShortId workspaceId, ralveto.CDE.Asite.Id item_id, bool revertOrder, bool from_cache = false)
		{
			Asite.FileVersionsRequest request = new Asite.FileVersionsRequest();
			request.hostName = hostName;
			request.workspaceId = workspaceId;
			request.revertOrder = revertOrder;
			request.owner = this;
			request.project = project;
			request.from_cache = from_cache;
			if (ralveto.CDE.Asite.Id.IsNullOrEmpty(item_id))
			{
				return new ValueTuple<Project, ResultInfo, Asite.AnswerItemVersions>(null, new ResultInfo(Result.Error_CDE_BadArgument, "Asite.RequestFileVersions.file_id == null", null), null);
			}
			request.item = new Asite.File(item_id);
			ResultInfo resultInfo;
			if (!CDEBase.IsProjectOk(request.project, out resultInfo))
			{
				return new ValueTuple<Project, ResultInfo, Asite.AnswerItemVersions>(request.project, resultInfo, null);
			}
			// The host name and workspace id are passed by ref, so the check can fill in or
			// normalize them on the request before the URL is built.
			ResultInfo projectHostNameAndWorkspace = Asite.CheckProjectHostNameAndWorkspace(request.project, ref request.hostName, ref request.workspaceId);
			if (!projectHostNameAndWorkspace.IsOk)
			{
				return new ValueTuple<Project, ResultInfo, Asite.AnswerItemVersions>(request.project, projectHostNameAndWorkspace, null);
			}
			// The cached path makes no network call. It hands cached.ReadVersions to the project's
			// cdesCache.try_transaction_rollback and answers with whatever ReadVersions left in
			// cached.versions, which starts as null.
			if (request.from_cache)
			{
				Asite.CachedFileVersions cached = new Asite.CachedFileVersions();
				cached.request = request;
				cached.versions = null;
				var cdesCache = cached.request.project.cdesCache;
				ResultInfo resultInfo1 = cdesCache.try_transaction_rollback(cached.ReadVersions);
				return cached.request.Answer(resultInfo1, cached.versions);
			}
			// The builder needs the file's parent folder and document id, because the version
			// request URL is workspace/folder/commentinfo/document.
			ValueTuple<ResultInfo, Asite.UrlBuilder> valueTuple = await Asite.UrlBuilder.GetAsync(request.project, request.hostName, request.workspaceId, (ralveto.CDE.Asite.ShortId)request.item.ParentFolderID, request.item.DocumentId, null).ConfigureAwait(false);
			ValueTuple<ResultInfo, Asite.UrlBuilder> valueTuple1 = valueTuple;
			ResultInfo item1 = valueTuple1.Item1;
			request.builder = valueTuple1.Item2;
			if (!item1.IsOk)
			{
				return request.Answer(item1, null);
			}
			ValueTuple<Project, ResultInfo, Asite.AnswerItemVersions> valueTuple2 = await request.RequestAsync().ConfigureAwait(false);
			return valueTuple2;
		}

		/// <summary>
		/// Every lock object and collection is created here. Because the fields are readonly, none
		/// of them is ever null once the instance exists.
		/// </summary>
		public Asite()
		{
			this._foldersCache = new Asite.FoldersCache();
			this.worksSpaceRemapLocker = new object();
			this.workspacesTasks = new List<ValueTuple<string, TaskCompletionSource<ValueTuple<ResultInfo, Asite.AnswerWorkspaces>>>>();
			this.workspacesActionsLocker = new object();
			this.worksSpaceRemap = new ConcurrentDictionary<ralveto.CDE.Asite.ShortId, string>();
		}

		private static readonly ralveto.CDE.Asite.Id RootFolderID = new ralveto.CDE.Asite.Id("root");

		/// <summary>
		/// Marked volatile so that a reference assigned on one thread is seen by reads on others.
		/// It starts as null.
		/// </summary>
		private static volatile Asite.WorkspacesResult waitingWorkspacesResult = null;

		/// <summary>
		/// An empty or null response gives (null, null, false) without parsing. Otherwise the XML
		/// is deserialized into a DocumentResponseVO, and its documents and cursorMark are
		/// returned. The flag is true exactly when cursorMark is non-empty, so a reply whose header
		/// has cursorMark "" gives false.
		/// </summary>
		internal static ValueTuple<asiteDataListDocumentVO[], string, bool> ParseDocumentsResponse(string response)
		{
			if (string.IsNullOrEmpty(response))
			{
				return new ValueTuple<asiteDataListDocumentVO[], string, bool>(null, null, false);
			}
			DocumentResponseVO documentResponseV = ParseHelpers.ParseXML<DocumentResponseVO>(response);
			bool flag = !string.IsNullOrEmpty(documentResponseV.responseHeader.cursorMark);
			return new ValueTuple<asiteDataListDocumentVO[], string, bool>(documentResponseV.documentVO, documentResponseV.responseHeader.cursorMark, flag);
		}

		private class GCItem
		{
			public FileInfo file;
			public string host_name_id;
			public string workspace_id;
			public string file_id;
			public int version_id;

			public GCItem()
			{
			}
		}

		/// <summary>
		/// Holds a query: a list of field/operator/values criteria, a cursor mark, a record limit
		/// and sort field and order.
		/// </summary>
		private class Search
		{
			public List<Asite.Search.Item> criteria
			{
				get;
				set;
			}

			public string cursorMark
			{
				get;
				set;
			}

			public long recordLimit
			{
				get;
				set;
			}

			public string sortField
			{
				get;
				set;
			}

			public string sortOrder
			{
				get;
				set;
			}

			public Search()
			{
			}

			// Item.operator values the search code uses (names from the callers; numbers only tell them apart)
			public static class Operator
			{
				public new const int Equals = 1;
				public const int Like = 2;
			}

			public class Item
			{
				public string field
				{
					get;
					set;
				}

				/// <summary>
				/// Takes the Operator constants Equals (1) or Like (2). The @ prefix lets the
				/// reserved word operator serve as a property name.
				/// </summary>
				public int @operator
				{
					get;
					set;
				}

				public List<string> values
				{
					get;
					set;
				}

				public Item()
				{
				}
			}
		}

		private partial class UrlBuilder
		{
			public string WorkspaceFullId
			{
				get;
				private set;
			}

			private string _hostName;

			public string FolderFullId
			{
				get;
				private set;
			}

			private Project _project;

			public string DocumentFullId
			{
				get;
				private set;
			}

			private string _prevDocumentFullId;

			public string RevisionFullId
			{
				get;
				private set;
			}

			private string _prevRevisionFullId;

			/// <summary>
			/// True once a refresh has stored a full id in both the current and the previous slot.
			/// Example: after RefreshDocumentIdAsync sets DocumentFullId and _prevDocumentFullId to
			/// the same value, this returns true and a second document refresh is refused. The
			/// revision half also counts, so a successful revision refresh blocks later document
			/// refreshes as well.
			/// </summary>
			public bool RefreshedPerformed
			{
				get
				{
					if (this._prevDocumentFullId != null && this._prevDocumentFullId == this.DocumentFullId)
					{
						return true;
					}
					return this._prevRevisionFullId != null && this._prevRevisionFullId == this.RevisionFullId;
				}
			}

			/// <summary>
			/// Callback form of GetAsync that runs the lookup on the thread pool. When answer is
			/// null, nothing is started at all. An exception thrown by the callback is logged
			/// instead of propagating.
			/// </summary>
			internal static void Get(Project project, string hostName, ralveto.CDE.Asite.ShortId workspace, ralveto.CDE.Asite.ShortId folderId, string documentId, string revisionId, Action<ResultInfo, Asite.UrlBuilder> answer)
			{
				if (answer != null)
				{
					Task.Run(async () =>
					{
						ResultInfo item1;
						Asite.UrlBuilder urlBuilder;
						ValueTuple<ResultInfo, Asite.UrlBuilder> valueTuple = await Asite.UrlBuilder.GetAsync(project, hostName, workspace, folderId, documentId, revisionId).ConfigureAwait(false);
						ValueTuple<ResultInfo, Asite.UrlBuilder> valueTuple1 = valueTuple;
						item1 = valueTuple1.Item1;
						urlBuilder = valueTuple1.Item2;
						try
						{
							answer(item1, urlBuilder);
						}
						catch (Exception exception)
						{
							Log.WriteException("UrlBuilder.Get.answer", exception, null, true);
						}
					});
				}
			}

			/// <summary>
			/// Arguments must nest: a documentId needs a folderId, and a revisionId needs both.
			/// Otherwise an ArgumentException is thrown before any request is made. The result is
			/// either (Ok, builder) or (failure, null).
			/// </summary>
			internal static async Task<ValueTuple<ResultInfo, Asite.UrlBuilder>> GetAsync(Project project, string hostName, ralveto.CDE.Asite.ShortId workspace, ralveto.CDE.Asite.ShortId folderId = null, string documentId = null, string revisionId = null)
			{
				Log.Write(GlobalConfig.LogFlag.LF_CDE_Debug, string.Format("Asite.UrlBuilder.GetAsync [{0}/{1}/{2}]", workspace, folderId, documentId));
				if (documentId != null && ralveto.CDE.Asite.ShortId.IsNullOrEmpty(folderId))
				{
					throw new ArgumentException("folderId must be specified when using documentId");
				}
				if (revisionId != null && (documentId == null || ralveto.CDE.Asite.ShortId.IsNullOrEmpty(folderId)))
				{
					throw new ArgumentException("folderId and documentId must be specified when using revisionId");
				}
				// Started without awaiting, so the workspace full-id lookup runs while the folder
				// cache is fetched. It is awaited further down.
				Task<ValueTuple<ResultInfo, string>> fullIdAsync = Asite.Instance.GetWorkspaceFullIdAsync(hostName, workspace);
				Asite.UrlBuilder urlBuilder = new Asite.UrlBuilder()
				{
					_hostName = hostName,
					_project = project
				};
				// FolderFullId is taken from the workspace's folder cache. A folder id missing
				// from that cache ends the call with Error_CDE_NotSupported.
				if (folderId != (ralveto.CDE.Asite.ShortId)null)
				{
					ValueTuple<Project, ResultInfo, Asite.FoldersCache> valueTuple = await Asite.Instance.RequestFolderCacheAsync(project, hostName, workspace, false, false).ConfigureAwait(false);
					ValueTuple<Project, ResultInfo, Asite.FoldersCache> valueTuple1 = valueTuple;
					ResultInfo item2 = valueTuple1.Item2;
					Asite.FoldersCache item3 = valueTuple1.Item3;
					if (!item2.IsOk)
					{
						ValueTuple<ResultInfo, Asite.UrlBuilder> valueTuple2 = new ValueTuple<ResultInfo, Asite.UrlBuilder>(item2, null);
						return valueTuple2;
					}
					asiteDataListFolderVO folder;
					if (!item3.TryGet(folderId, out folder))
					{
						Log.Warning(string.Format("folderCache: no folder for folder_id ({0}) (may be folder from another asite project?)", folderId));
						ValueTuple<ResultInfo, Asite.UrlBuilder> valueTuple3 = new ValueTuple<ResultInfo, Asite.UrlBuilder>(new ResultInfo(Result.Error_CDE_NotSupported, "folderCache: no folder for folder_id", null), null);
						return valueTuple3;
					}
					urlBuilder.FolderFullId = folder.FolderID;
				}
				ValueTuple<ResultInfo, string> valueTuple4 = await fullIdAsync.ConfigureAwait(false);
				ValueTuple<ResultInfo, string> valueTuple5 = valueTuple4;
				ResultInfo item21 = valueTuple5.Item1;
				string item31 = valueTuple5.Item2;
				if (!item21.IsOk)
				{
					Log.Warning(string.Format("failed GetWorkspaceFullIdAsync ({0})", item21));
					ValueTuple<ResultInfo, Asite.UrlBuilder> valueTuple6 = new ValueTuple<ResultInfo, Asite.UrlBuilder>(item21, null);
					return valueTuple6;
				}
				// WorkspaceFullId must be set before RefreshDocumentIdAsync runs, because that
				// method passes it on as the workspace when it asks for the full file id.
				urlBuilder.WorkspaceFullId = item31;
				if (documentId != null)
				{
					// An id that is not short is treated as already full and stored as is. A short
					// id is resolved through the server. The resolution relies on FolderFullId,
					// which the argument checks above guarantee is set whenever documentId is
					// given.
					if (!ralveto.CDE.Asite.IsShortId(documentId))
					{
						urlBuilder.DocumentFullId = documentId;
					}
					else
					{
						ResultInfo item22 = await urlBuilder.RefreshDocumentIdAsync(documentId).ConfigureAwait(false);
						if (!item22.IsOk)
						{
							Log.Write(string.Format("Asite:UrlBuilder: failed to RefreshDocumentIdAsync: {0}", item22));
							ValueTuple<ResultInfo, Asite.UrlBuilder> valueTuple7 = new ValueTuple<ResultInfo, Asite.UrlBuilder>(item22, null);
							return valueTuple7;
						}
					}
				}
				// Resolution runs after the document step because RefreshRevisionIdAsync rejects a
				// call with no DocumentFullId. It only checks the revision half of the refresh
				// guard, so it still runs after a document refresh.
				if (revisionId != null)
				{
					if (!ralveto.CDE.Asite.IsShortId(revisionId))
					{
						urlBuilder.RevisionFullId = revisionId;
					}
					else
					{
						// A failed revision lookup is logged and returned as the result.
						ResultInfo item23 = await urlBuilder.RefreshRevisionIdAsync(revisionId).ConfigureAwait(false);
						if (!item23.IsOk)
						{
							Log.Write(string.Format("Asite:UrlBuilder: failed to RefreshRevisionIdAsync: {0}", item23));
							return new ValueTuple<ResultInfo, Asite.UrlBuilder>(item23, null);
						}
					}
				}
				return new ValueTuple<ResultInfo, Asite.UrlBuilder>(ResultInfo.Ok, urlBuilder);
			}

			/// <summary>
			/// The URL helpers concatenate the host's base URL with the full ids. Example:
			/// workspace W1, folder F1 and revision R1 give base +
			/// "/api/workspace/W1/folder/F1/downloadDocument/R1". FileInfoUrl and
			/// FileVersionsRequestUrl build the same commentinfo string.
			/// </summary>
			private string GetWorkspaceUrl()
			{
				return Asite.GetUrl(this._hostName) + "/api/workspace/" + this.WorkspaceFullId;
			}

			private string GetFolderUrl()
			{
				return this.GetWorkspaceUrl() + "/folder/" + this.FolderFullId;
			}

			public string FoldersUrl()
			{
				return this.GetWorkspaceUrl() + "/folders";
			}

			public string FolderDocumentsUrl()
			{
				return this.GetFolderUrl() + "/firstpage_doclist";
			}

			public string FileInfoUrl()
			{
				return string.Concat(new string[] { Asite.GetUrl(this._hostName), "/api/workspace/", this.WorkspaceFullId, "/folder/", this.FolderFullId, "/commentinfo/", this.DocumentFullId });
			}

			public string FileVersionsRequestUrl()
			{
				return this.GetFolderUrl() + "/commentinfo/" + this.DocumentFullId;
			}

			public string FileDownloadUrl()
			{
				return this.GetFolderUrl() + "/downloadDocument/" + this.RevisionFullId;
			}

			/// <summary>
			/// With no argument it re-resolves the current DocumentFullId. On success it writes the
			/// full id to both DocumentFullId and _prevDocumentFullId, which makes
			/// RefreshedPerformed true and stops a second refresh on the same builder.
			/// </summary>
			internal async Task<ResultInfo> RefreshDocumentIdAsync(string documentId = null)
			{
				Log.Write(GlobalConfig.LogFlag.LF_CDE_Debug, "Asite.RefreshDocumentIdAsync [" + documentId + "]");
				if (this.RefreshedPerformed)
				{
					return new ResultInfo(Result.Error_CDE_RequestError, "RefreshDocumentId: skipped repeated call to prevent recursion", null);
				}
				if (documentId == null)
				{
					documentId = this.DocumentFullId;
				}
				// Both the document id and the folder's full id are needed, because the lookup is
				// scoped to a folder.
				if (documentId == null || this.FolderFullId == null)
				{
					return new ResultInfo(Result.Error_CDE_BadArgument, "RefreshDocumentId: Missing documentId or FolderFullId", null);
				}
				ValueTuple<ResultInfo, string> valueTuple = await Asite.Instance.GetFullFileId(this._project, this._hostName, (ralveto.CDE.Asite.ShortId)this.WorkspaceFullId, this.FolderFullId, (ralveto.CDE.Asite.ShortId)documentId).ConfigureAwait(false);
				ValueTuple<ResultInfo, string> valueTuple1 = valueTuple;
				ResultInfo item1 = valueTuple1.Item1;
				string item2 = valueTuple1.Item2;
				if (!item1.IsOk)
				{
					return item1;
				}
				this._prevDocumentFullId = this.DocumentFullId = item2;
				return ResultInfo.Ok;
			}

			/// <summary>
			/// Resolves a short revision id by fetching the document's version list and picking the
			/// first version whose RevisionId, cast to ShortId, equals the requested one. Its full
			/// RevisionId is stored in both the current and previous slots, so a repeat call is
			/// refused.
			/// </summary>
			internal async Task<ResultInfo> RefreshRevisionIdAsync(string revisionId = null)
			{
				Log.Write(GlobalConfig.LogFlag.LF_CDE_Debug, "Asite.RefreshRevisionIdAsync");
				if (this._prevRevisionFullId != null && this._prevRevisionFullId == this.RevisionFullId)
				{
					return new ResultInfo(Result.Error_CDE_RequestError, "RefreshRevisionId: skipped repeated call to prevent recursion", null);
				}
				if (revisionId == null)
				{
					revisionId = this.RevisionFullId;
				}
				// DocumentFullId is required as well, because the version list is requested for
				// that document.
				if (revisionId == null || this.FolderFullId == null || this.DocumentFullId == null)
				{
					return new ResultInfo(Result.Error_CDE_BadArgument, "RefreshRevisionId: Missing revisionId or FolderFullId", null);
				}
				ValueTuple<Project, ResultInfo, Asite.AnswerItemVersions> valueTuple = await Asite.Instance.RequestFileVersionsAsync(this._project, new ralveto.CDE.Asite.Id(this.DocumentFullId), false, false).ConfigureAwait(false);
				ValueTuple<Project, ResultInfo, Asite.AnswerItemVersions> valueTuple1 = valueTuple;
				ResultInfo item2 = valueTuple1.Item2;
				Asite.AnswerItemVersions item3 = valueTuple1.Item3;
				if (!item2.IsOk)
				{
					return item2;
				}
				ralveto.CDE.Asite.ShortId shortId = (ralveto.CDE.Asite.ShortId)revisionId;
				// A short revision id that is not in the version list is returned as an error.
				var version1 = (from ver in item3.Versions
				where (ralveto.CDE.Asite.ShortId)ver.RevisionId == shortId
				select ver).FirstOrDefault<Asite.FileVersionShort>();
				if (version1 == null)
				{
					return new ResultInfo(Result.Error_CDE_BadArgument, "RefreshRevisionId: revisionId not found in versions", null);
				}
				var revisionId1 = version1.RevisionId;
				this._prevRevisionFullId = this.RevisionFullId = revisionId1;
				return ResultInfo.Ok;
			}
		}

		public partial class TaskDownloadFilesMAO
		{
			/// <summary>
			/// Lock guarding cancel_request and tcs_current, which are shared between
			/// requestSkipAsync and the skip callback it hands out.
			/// </summary>
			private object tcs_access;

			private Project project;

			/// <summary>
			/// Set only by doAnswer. It carries the project and the final ResultInfo of the run.
			/// </summary>
			private TaskDownloadFilesMAO.Res task_res;

			/// <summary>
			/// User prompt called on a failed request. It receives the project, the item, an
			/// optional version and the failure, plus a callback that takes null to retry, true to
			/// skip or false to stop.
			/// </summary>
			private Action<Project, Asite.Item, Asite.FileVersionShort, ResultInfo, Action<bool?>> requestSkip;

			private ProgressAsyncInterface progress;

			/// <summary>
			/// Folders keyed by short id. processMAOFolderAsync reads subfolders from the entry for
			/// the folder it is processing.
			/// </summary>
			private Dictionary<ralveto.CDE.Asite.ShortId, Asite.Folder> root_folder_ids;

			/// <summary>
			/// Full file records keyed by short id. A file already present is not fetched again.
			/// </summary>
			private Dictionary<ralveto.CDE.Asite.ShortId, Asite.File> mao_files;

			/// <summary>
			/// Short ids of folders whose file listing has come back Ok. Membership is passed to
			/// RequestFolderFilesAsync as its flag argument on the next request for that folder.
			/// </summary>
			private HashSet<ralveto.CDE.Asite.ShortId> processed_folders;

			/// <summary>
			/// Folders already walked. An id is added only after its listing succeeds, so a skipped
			/// or failed folder can be tried again by a later call.
			/// </summary>
			private HashSet<ralveto.CDE.Asite.ShortId> processed_mao_folder_ids;

			private bool cancel_request;

			private TaskCompletionSource<bool?> tcs_current;

			public TaskDownloadFilesMAO()
			{
				this.tcs_access = new object();
				this.root_folder_ids = new Dictionary<ralveto.CDE.Asite.ShortId, Asite.Folder>();
				this.mao_files = new Dictionary<ralveto.CDE.Asite.ShortId, Asite.File>();
				this.processed_folders = new HashSet<ralveto.CDE.Asite.ShortId>();
				this.processed_mao_folder_ids = new HashSet<ralveto.CDE.Asite.ShortId>();
			}

			/// <summary>
			/// Ends the run. If cancellation was requested and the result is a failure, the result
			/// is replaced with Error_User_Cancel, so a cancelled network error reports as a user
			/// cancel. Progress is marked ended and set to 1, and the result is stored in task_res.
			/// </summary>
			private void doAnswer(ResultInfo resInfo)
			{
				if (this.progress != null)
				{
					if (this.progress.isCancelRequest() && !resInfo.IsOk)
					{
						resInfo = new ResultInfo(Result.Error_User_Cancel, null, null);
					}
					this.progress.TaskEnded = true;
					this.progress.set(1f);
				}
				this.task_res = new TaskDownloadFilesMAO.Res()
				{
					project = this.project,
					resInfo = resInfo
				};
			}

			/// <summary>
			/// Returns true for Ok. Any other result ends the run through doAnswer and returns
			/// false.
			/// </summary>
			private bool check(ResultInfo resInfo)
			{
				if (resInfo.IsOk)
				{
					return true;
				}
				this.doAnswer(resInfo);
				return false;
			}

			/// <summary>
			/// Turns a folder-listing reply into a ResCheck. A cancel gives Exit. A failure with a
			/// skip callback asks the user: null gives Retry and true gives Skip. False falls
			/// through to check, which ends the run and gives Exit. An Ok reply with no answer
			/// gives Skip. Otherwise the folder is recorded in processed_folders and Ok is
			/// returned.
			/// </summary>
			private async Task<TaskDownloadFilesMAO.ResCheck> checkAndRegister(Asite.Item item_short, ValueTuple<Project, ResultInfo, Asite.AnswerFolderInfo> res)
			{
				bool? nullable;
				bool? nullable1;
				ProgressAsyncInterface progressAsyncInterface = this.progress;
				// A pending cancel request overrides any result, even a success, by rewriting the
				// reply's result code.
				if ((progressAsyncInterface != null ? progressAsyncInterface.isCancelRequest() : false))
				{
					res.Item2.res = Result.Error_User_Cancel;
				}
				if (res.Item2.res == Result.Error_User_Cancel)
				{
					this.check(res.Item2);
					return TaskDownloadFilesMAO.ResCheck.Exit;
				}
				if (!res.Item2.IsOk && this.requestSkip != null)
				{
					nullable = await this.requestSkipAsync(item_short, null, res.Item2);
					nullable1 = nullable;
					if (!nullable1.HasValue)
					{
						return TaskDownloadFilesMAO.ResCheck.Retry;
					}
					if (nullable1.GetValueOrDefault())
					{
						return TaskDownloadFilesMAO.ResCheck.Skip;
					}
				}
				if (!this.check(res.Item2))
				{
					return TaskDownloadFilesMAO.ResCheck.Exit;
				}
				if (res.Item3 == null)
				{
					return TaskDownloadFilesMAO.ResCheck.Skip;
				}
				if (!this.processed_folders.Contains((ralveto.CDE.Asite.ShortId)item_short.id))
				{
					this.processed_folders.Add((ralveto.CDE.Asite.ShortId)item_short.id);
				}
				return TaskDownloadFilesMAO.ResCheck.Ok;
			}

			/// <summary>
			/// Same decision ladder as checkAndRegister for any request result, without the
			/// answer-null test or folder registration.
			/// </summary>
			private async Task<TaskDownloadFilesMAO.ResCheck> check(Asite.Item item_short, ResultInfo res_resInfo)
			{
				bool? nullable;
				bool? nullable1;
				ProgressAsyncInterface progressAsyncInterface = this.progress;
				if ((progressAsyncInterface != null ? progressAsyncInterface.isCancelRequest() : false))
				{
					res_resInfo.res = Result.Error_User_Cancel;
				}
				if (res_resInfo.res == Result.Error_User_Cancel)
				{
					this.check(res_resInfo);
					return TaskDownloadFilesMAO.ResCheck.Exit;
				}
				if (!res_resInfo.IsOk && this.requestSkip != null)
				{
					nullable = await this.requestSkipAsync(item_short, null, res_resInfo);
					nullable1 = nullable;
					if (!nullable1.HasValue)
					{
						return TaskDownloadFilesMAO.ResCheck.Retry;
					}
					if (nullable1.GetValueOrDefault())
					{
						return TaskDownloadFilesMAO.ResCheck.Skip;
					}
				}
				if (!this.check(res_resInfo))
				{
					return TaskDownloadFilesMAO.ResCheck.Exit;
				}
				return TaskDownloadFilesMAO.ResCheck.Ok;
			}

			/// <summary>
			/// Returns false after ending the run once cancellation is requested. Otherwise it
			/// advances progress by inc, where 0 leaves it unchanged. With no progress object it
			/// always returns true.
			/// </summary>
			private bool checkProgress(float inc)
			{
				if (this.progress == null)
				{
					return true;
				}
				if (this.progress.isCancelRequest())
				{
					this.doAnswer(new ResultInfo(Result.Error_User_Cancel, null, null));
					return false;
				}
				if (inc != 0f)
				{
					this.progress.inc(inc);
				}
				return true;
			}

			private bool checkFolder(Asite.Item folder)
			{
				return true;
			}

			private bool checkFile(Asite.Item file)
			{
				return true;
			}

			/// <summary>
			/// Depth-first walk of one folder. It lists the folder's files, recurses into its
			/// subfolders, and then fetches full info for each new file into mao_files. Returns
			/// false when the run has ended, which makes every caller up the recursion return false
			/// too.
			/// </summary>
			private async Task<bool> processMAOFolderAsync(Asite.Item mao_folder, string hostName, ralveto.CDE.Asite.ShortId workspace)
			{
				if (this.processed_mao_folder_ids.Contains((ralveto.CDE.Asite.ShortId)mao_folder.id))
				{
					return true;
				}
				ValueTuple<Project, ResultInfo, Asite.AnswerFolderInfo> valueTuple = new ValueTuple<Project, ResultInfo, Asite.AnswerFolderInfo>(null, ResultInfo.Ok, null);
				TaskDownloadFilesMAO.ResCheck resCheck = TaskDownloadFilesMAO.ResCheck.Retry;
				// Loops while the check says Retry. Skip returns true, so the caller carries on
				// without this folder. Exit returns false. Ok leaves the loop. Each attempt gets a
				// fresh CancellationTokenSource wired to the progress cancel listener.
				while (resCheck == TaskDownloadFilesMAO.ResCheck.Retry)
				{
					CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
					this.progress?.AddCancelRequestListener(() => cancellationTokenSource.Cancel());
					valueTuple = await Asite.Instance.RequestFolderFilesAsync(this.project, hostName, workspace, mao_folder.id, this.processed_folders.Contains((ralveto.CDE.Asite.ShortId)mao_folder.id), cancellationTokenSource.Token);
					TaskDownloadFilesMAO.ResCheck resCheck1 = await this.checkAndRegister(mao_folder, new ValueTuple<Project, ResultInfo, Asite.AnswerFolderInfo>(valueTuple.Item1, valueTuple.Item2, valueTuple.Item3));
					resCheck = resCheck1;
					switch (resCheck)
					{
						case TaskDownloadFilesMAO.ResCheck.Skip:
						{
							return true;
						}
						case TaskDownloadFilesMAO.ResCheck.Exit:
						{
							return false;
						}
						default:
						{
							continue;
						}
					}
				}
				// Marked before recursing, so a folder reached again through another path returns
				// at once instead of being walked twice.
				this.processed_mao_folder_ids.Add((ralveto.CDE.Asite.ShortId)mao_folder.id);
				Asite.Folder rootFolder;
				this.root_folder_ids.TryGetValue((ralveto.CDE.Asite.ShortId)mao_folder.id, out rootFolder);
				// Subfolders exist only when the root_folder_ids entry is an asiteDataListFolderVO
				// with a Folders array. A missing entry leaves rootFolder null and skips
				// recursion.
				asiteDataListFolderVO[] folders = ((object)rootFolder as asiteDataListFolderVO)?.Folders;
				if (folders != null)
				{
					asiteDataListFolderVO[] asiteDataListFolderVOArray = folders;
					for (int i = 0; i < asiteDataListFolderVOArray.Length; i++)
					{
						asiteDataListFolderVO item = asiteDataListFolderVOArray[i];
						if (!await this.processMAOFolderAsync(item, hostName, workspace))
						{
							return false;
						}
					}
				}
				IReadOnlyList<Asite.File> files = valueTuple.Item3?.Files;
				if (files != null)
				{
					foreach (Asite.File file in files)
					{
						if (this.mao_files.ContainsKey((ralveto.CDE.Asite.ShortId)file.id))
						{
							continue;
						}
						// Per-file retry loop. Exit stops the whole walk, and Skip moves to the
						// next file. Only an Ok reply adds the file under its short id.
						ValueTuple<Project, ResultInfo, Asite.AnswerFileInfo> valueTuple1 = new ValueTuple<Project, ResultInfo, Asite.AnswerFileInfo>(null, ResultInfo.Ok, null);
						resCheck = TaskDownloadFilesMAO.ResCheck.Retry;
						while (resCheck == TaskDownloadFilesMAO.ResCheck.Retry)
						{
							valueTuple1 = await Asite.Instance.RequestFileInfoAsync(this.project, hostName, workspace, file.id);
							TaskDownloadFilesMAO.ResCheck resCheck2 = await this.check(file, valueTuple1.Item2);
							resCheck = resCheck2;
							if (resCheck == TaskDownloadFilesMAO.ResCheck.Exit)
							{
								return false;
							}
						}
						if (resCheck == TaskDownloadFilesMAO.ResCheck.Skip)
						{
							continue;
						}
						this.mao_files.Add((ralveto.CDE.Asite.ShortId)file.id, valueTuple1.Item3.file);
					}
				}
				return true;
			}

			/// <summary>
			/// Wraps the callback-based prompt in a Task&lt;bool?&gt;. If cancel_request is already
			/// set, it answers false without prompting. Otherwise the new source becomes
			/// tcs_current. A callback resolves its task only while that source is still current,
			/// so a late answer from an older prompt is ignored.
			/// </summary>
			private Task<bool?> requestSkipAsync(Asite.Item item_short, Asite.FileVersionShort file_version, ResultInfo resInfo)
			{
				TaskCompletionSource<bool?> taskCompletionSource = new TaskCompletionSource<bool?>();
				lock (this.tcs_access)
				{
					if (this.cancel_request)
					{
						taskCompletionSource.SetResult(new bool?(false));
						return taskCompletionSource.Task;
					}
					this.tcs_current = taskCompletionSource;
				}
				this.requestSkip(this.project, item_short, file_version, resInfo, (bool? skip) => {
					lock (this.tcs_access)
					{
						if (this.tcs_current == taskCompletionSource)
						{
							this.tcs_current = null;
							taskCompletionSource.TrySetResult(skip);
						}
					}
				});
				return taskCompletionSource.Task;
			}

			/// <summary>
			/// Recursively indexes a folder and all of its descendants by short id, parents before
			/// children. A repeated id overwrites the earlier entry, so the last one visited wins.
			/// </summary>
			internal static void CollectFolders(asiteDataListFolderVO folder, Dictionary<ralveto.CDE.Asite.ShortId, Asite.Folder> allFolders)
			{
				allFolders[(ralveto.CDE.Asite.ShortId)folder.id] = (Asite.Folder)folder;
				if (folder.Folders != null)
				{
					asiteDataListFolderVO[] folders = folder.Folders;
					for (int i = 0; i < folders.Length; i++)
					{
						TaskDownloadFilesMAO.CollectFolders(folders[i], allFolders);
					}
				}
			}

			/// <summary>
			/// A progress message: the index of the item it concerns, the operation and a result.
			/// </summary>
			private class QueueItem
			{
				public int indx;

				public TaskDownloadFilesMAO.QueueItem.Op op;

				public ResultInfo resInfo;

				public QueueItem()
				{
					// -1 marks a message not tied to any item index.
					this.indx = -1;
				}

				public QueueItem(int indx, TaskDownloadFilesMAO.QueueItem.Op op, ResultInfo resInfo)
				{
					this.indx = indx; this.op = op; this.resInfo = resInfo;
				}

				public enum Op
				{
					Progress,
					UserCancel,
					End
				}
			}

			/// <summary>
			/// Tracks one file with its own progress object and whether its work has ended.
			/// </summary>
			private class ListItem
			{
				public Asite.Item file;

				public ProgressAsync progress;

				public bool ended;

				public ListItem()
				{
				}
			}
		}
	}
}
