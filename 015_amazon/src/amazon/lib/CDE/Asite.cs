using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using static amazon.lib.CDE.Asite.Item;
using static amazon.lib.CDE.Asite.TaskDownloadFilesMAO;
using static ralveto.Utils;
using static ralveto.Utils.GlobalConfig;
using static vim.Marker;
using static ralveto.CDE.Asite;
using vim;
using vim.AppOp;
using ralveto;
using Microsoft.IO;
using LitJson;

namespace amazon.lib.CDE
{
	public partial class Asite : CDEBase
	{
		public const string ExternalServiceName = "asite";

		static Asite _instance;

		const string RootFolderIDStr = "root";

		/// <summary>
		/// Builds the on-disk cache name "hostHash_workspaceHash_fileId_versionId". Host name and
		/// workspace are stored only as hashes, so they cannot be recovered from the name.
		/// </summary>
		static string GetCachedFileName(string hostName, ShortId workspace, ShortId file_id, ShortId file_version_id)
		{
			uint host_hash = Hash.Int(hostName);
			uint workspace_hash = Hash.Int((string)workspace);
			return string.Join("_", host_hash, workspace_hash, file_id, file_version_id);
		}

		/// <summary>
		/// Reverses GetCachedFileName. For example, "12_34_abc_7" gives host "12", workspace "34",
		/// file "abc" and version 7. Host and workspace come back as hash strings. Anything other
		/// than exactly four non-empty parts, or a non-numeric version, returns false.
		/// </summary>
		public static bool ParseCachedFileName(string name, out string hostName, out string workspace, out string file_id, out int file_version_id)
		{
			string[] split = name.Split(new[] { "_" }, StringSplitOptions.RemoveEmptyEntries);

			// If a file id contains "_", the name no longer splits into four parts and fails here.
			if (split != null && split.Length == 4)
			{
				hostName = split[0];
				workspace = split[1];
				file_id = split[2];
				return int.TryParse(split[3], out file_version_id);
			}

			workspace = file_id = hostName = null;
			file_version_id = 0;
			return false;
		}

		/// <summary>
		/// Garbage-collects the offline cache and returns the open files that are no longer kept.
		/// The order is: drop marks for other workspaces, collect open files to re-check, index the
		/// cache directory, remove entries still referenced by content, clear marks for loaded
		/// markers, then remove entries still recorded in the database.
		/// </summary>
#if ASITE_API_V2 // out of the build: written against a web/cache API the tree does not hold (see README); the GC below runs CacheGarbageCollector's passes (Asite.VersionsAndCacheGC.cs)
		public static IReadOnlyList<Project.GCLastOpenFile> GC(Project project, MarkerAPI marker_api, LoadFullCahceAndGCSettings settings, IEnumerable<Project.IContent> all_content)
		{
			var res = new List<Project.GCLastOpenFile>();

			using (LogStopwatch.New("Asite.CG", null, true, true, 10))
			{
				// Clears the workspace remap and folder cache first, so nothing later in this pass
				// reads folder data from before GC.
				Instance.ResetCache();
				try
				{
					var cdesCache = project.cdesCache;

					ResultInfo projectReady = checkProjectNullOrValid(project);
					if (!projectReady.IsOk)
					{
						return res;
					}
					(string projectHostName, ShortId projectWorkspaceId, ResultInfo result) = CheckProjectHostNameAndWorkspace(project);
					if (!result.IsOk)
					{
						return res;
					}

					HashSet<ShortId> alreadyCheckedFolderIds = [];
					bool hasRemovedAsiteData = false;

					cdesCache.try_transaction_commit(dbc =>
					{
						string ShortId2Str(ShortId id) => id ? dbc.Table<Project.CDEsCache.asiteFolderInfo>().FirstOrDefault(f => ShortId.Equals(id, f.fid))?.fid : null;

						var keep_cached = all_content?.Where(f => f.Cache_Policy == Project.ContentCachePolicy.keep)?.ToList();
						var current_open_files = PrepareOpenFilesForCheck(keep_cached);

						var all_asite_folders_with_MAO = dbc.Table<Project.CDEsCache.asiteFolderInfo>().Where(i => i.folderInfoStructMark == asiteFolderInfoMark).ToList();
						foreach (var item in all_asite_folders_with_MAO)
						{
							if (!item.IsMAO)
								continue;
							// When cache clearing on download is enabled, marks for any other host
							// or workspace are dropped and the row is saved without them. Only the
							// current project's workspace keeps its offline marks.
							if (settings != null && settings.clear_cache_when_download_data && !(item.host_name == projectHostName && item.workspace == projectWorkspaceId))
							{
								item.files_marker_task_id = null;
								item.extended_props_marker_task_id = null;
								item.IsMAO = false;
								dbc.InsertOrReplace(item);
								continue;
							}

							// Only folders of the current host and workspace are checked against
							// open files. ShortId2Str yields null for ids with no matching folder
							// row, and those are skipped.
							if (current_open_files != null && item.host_name == projectHostName && item.workspace == projectWorkspaceId)
							{
								string under_folder = ShortId2Str(item.fid);
								if (under_folder != null)
									CacheGC.CheckOpenCacheUnderFolder(under_folder, hostName => hostName == projectHostName, current_open_files, res, false);
							}
						}

						var all_asite_files_with_MAO = dbc.Table<Project.CDEsCache.asiteFileInfo>().Where(i => i.fileInfoStructMark == asiteFileInfoMark).ToList();
						foreach (var item in all_asite_files_with_MAO)
						{
							if (!item.IsMAO)
								continue;
							if (settings != null && settings.clear_cache_when_download_data && !(item.host_name == projectHostName && item.workspace == projectWorkspaceId))
							{
								item.extended_props_marker_task_id = null;
								item.texture_marker_task_id = null;
								item.IsMAO = false;
								dbc.InsertOrReplace(item);
								continue;
							}

							// A file of the current workspace is reported when it is matched
							// neither by its full id nor by its short id among the open files kept
							// in cache.
							if (current_open_files != null && item.host_name == projectHostName && item.workspace == projectWorkspaceId
								&& item.fid != null &&
#pragma warning disable CS0252 // Possible unintended reference comparison; left hand side needs cast
							!(current_open_files.TryGetValue(item.fullFileId, out var _) || current_open_files.TryGetValue(item.fid, out var _)))
#pragma warning restore CS0252 // Possible unintended reference comparison; left hand side needs cast
							{
								res.Add(new Project.GCLastOpenFile() { ids = new Project.CDEsCache.ExternalIds(externalService.ProviderName, item.host_name, item.workspace, item.fid, item.versionid), projectHostName = projectHostName, projectWorkspaceId = projectWorkspaceId });
							}
						}
						return ResultInfo.Ok;
					}


					 );

					// Cached files live flat in "<cache folder>/asite". If that folder is missing,
					// only the database-derived results are returned.
					string cacheByHostPath = Path.Combine(cdesCache.Folder, ExternalServiceName);
					if (!Directory.Exists(cacheByHostPath))
					{
						return res;
					}

					DirectoryInfo directionaryInfo = new DirectoryInfo(cacheByHostPath);

					FileInfo[] toDelete = directionaryInfo.GetFiles();
					if (toDelete == null)
					{
						return res;
					}

					Dictionary<string, GCItem> fileMap = new Dictionary<string, GCItem>();

					foreach (var file in toDelete)
					{
						string name = file.Name;
						// GetFiles does not normally return these names; the check just keeps the
						// dot entries out of the map.
						if (".".Equals(name) || "..".Equals(name))
						{
							continue;
						}

						// Files whose names do not parse are deleted straight away. A failed
						// delete is only logged, and the loop goes on.
						if (ParseCachedFileName(name, out string hostName, out string soft_workspace, out string soft_file_id, out int soft_file_version_id))
						{
							// Names are unique within one directory, so Add cannot meet a
							// duplicate key here.
							fileMap.Add(name, new GCItem() { file = file, host_name_id = hostName, workspace_id = soft_workspace, file_id = soft_file_id, version_id = soft_file_version_id });
						}
						else
						{
							try
							{
								file.Delete();
							}
							catch (Exception e)
							{
								Log.Write(e.ToString());
							}
						}
					}

					// Each removal from fileMap marks a cache file as still referenced by project
					// content.
					if (all_content != null)
					{
						cdesCache.try_transaction_rollback(dbc =>
						{
							List<Project.CDEsCache.asiteFileInfo> fileInfos = dbc.Table<Project.CDEsCache.asiteFileInfo>().Where(i => i.fileInfoStructMark == asiteFileInfoMark).ToList();
							Dictionary<string, Project.CDEsCache.asiteFileInfo> mapFileInfos = new Dictionary<string, Project.CDEsCache.asiteFileInfo>();
							foreach (Project.CDEsCache.asiteFileInfo info in fileInfos)
							{
								// Add throws if two marked file rows share a fullFileId.
								mapFileInfos.Add(info.fullFileId, info);
							}

							foreach (Project.IContent content in all_content)
							{
								content.GetCachedFilesMapModel(fileMap, "GC.Project.IContent");
							}

							foreach (Project.IContent content in all_content)
							{
								foreach (Project.CDEsCache.ExternalAddress add in content.ExportAllExternalFiles())
								{
									if (add != null && externalService.ProviderName.Equals(add.ProviderName))
									{
										Project.CDEsCache.asiteFileInfo file_info = dbc.Table<Project.CDEsCache.asiteFileInfo>().FirstOrDefault(i =>
											i.transforn_marker_task_id == add.ExternalId &&
											i.host_name == add.Id.HostNameStr &&
											i.workspace == add.Id.RelatedId &&
											i.fileInfoStructMark == asiteFileInfoMark
											);
										if (file_info == null)
										{
											// Fallback for content that no file row claims by task
											// id: use the file row keyed by a marked folder's
											// files task id, when its host and workspace match the
											// address.
											foreach (Project.CDEsCache.asiteFolderInfo info in dbc.Table<Project.CDEsCache.asiteFolderInfo>().Where(i => i.folderInfoStructMark == asiteFolderInfoMark))
											{
												if (info.IsMAO && info.files_marker_task_id != null &&
													mapFileInfos.TryGetValue(info.files_marker_task_id, out Project.CDEsCache.asiteFileInfo info2) &&
													info2.transforn_marker_task_id == info.files_marker_task_id &&
													info2.host_name == add.Id.HostNameStr &&
													info2.workspace == add.Id.RelatedId)
												{
													file_info = info2;
													break;
												}
											}
										}
										if (file_info != null)
										{
											// Both variants of the cached file are kept, along
											// with the "t_"-prefixed entry for the external id.
											fileMap.Remove(FolderItem.GetCachedFile(file_info, false));
											fileMap.Remove(FolderItem.GetCachedFile(file_info, true));
											fileMap.Remove("t_" + add.ExternalId);
										}
									}
								}
							}
							return ResultInfo.Ok;
						});
					}

					// For every loaded marker of this provider with a file and version id, the
					// folder or file row whose task id matches the marker's command task loses its
					// offline mark.
					if (marker_api != null && marker_api.IsOpen())
					{
						marker_api.GetAllLoaded(out List<Marker> markers);

						cdesCache.try_transaction_rollback(dbc =>
						{
							foreach (var it in markers)
							{
								if (externalService.ProviderName.Equals(it.Params.ExternalProvider, StringComparison.OrdinalIgnoreCase) &&
									!string.IsNullOrEmpty(it.Params.ExternalFileId) &&
									!string.IsNullOrEmpty(it.Params.ExternalVersionId))
								{
									ParseExternalFileName(it.Params.ExternalFileId, out _, out string workspaceId, out string mstr_file_id);

									List<Project.CDEsCache.asiteFolderInfo> folderInfos = dbc.Table<Project.CDEsCache.asiteFolderInfo>().Where(i => i.folderInfoStructMark == asiteFolderInfoMark && i.host_name == it.Params.ExternalCDESubdomain &&
										i.workspace == workspaceId).ToList();
									for (int i = 0; i < folderInfos.Count; i++)
									{
										Project.CDEsCache.asiteFolderInfo folderInfo = folderInfos[i];
										// Only the first folder with a matching task id is
										// handled; the break below ends the loop after it.
										if (!(folderInfo.files_marker_task_id == it.Params.ExternalCommandTaskId))
										{
											continue;
										}

										if (folderInfo.folderInfoStructMark == asiteFolderInfoMark)
										{
											folderInfo.files_marker_task_id = null;
											folderInfo.extended_props_marker_task_id = null;
											folderInfo.IsMAO = false;
											folderInfo.RevisionUserData = null;

											dbc.InsertOrReplace(folderInfo);
										}

										// Folder paths are stored as a JSON string array. Each one
										// is deleted under "<cache>/asite/host/workspace",
										// together with any parents left empty.
										string[] folders = JsonSerializer.Deserialize<string[]>(folderInfo.folders, Asite.JsonSerializerOptions);

										string absFoldersPath = Path.Combine(cdesCache.Folder, ExternalServiceName, folderInfo.host_name, folderInfo.workspace);

										foreach (string folder in folders)
										{
											CacheGC.DeleteAndRemoveEmptyParent(absFoldersPath, folder);
										}
										break;
									}

									List<Project.CDEsCache.asiteFileInfo> fileInfos = dbc.Table<Project.CDEsCache.asiteFileInfo>().Where(i => i.fileInfoStructMark == asiteFileInfoMark && i.host_name == it.Params.ExternalCDESubdomain &&
										i.workspace == workspaceId).ToList();
									for (int i = 0; i < fileInfos.Count; i++)
									{
										Project.CDEsCache.asiteFileInfo fileInfo = fileInfos[i];
										if (fileInfo.transforn_marker_task_id == it.Params.ExternalCommandTaskId)
										{
											if (fileInfo.fileInfoStructMark == asiteFileInfoMark)
											{
												fileInfo.extended_props_marker_task_id = null;
												// texture_marker_task_id is cleared only for rows
												// that were marked for offline use. The
												// extended-props task id and revision data are
												// cleared always.
												if (fileInfo.IsMAO)
												{
													fileInfo.IsMAO = false;
													fileInfo.texture_marker_task_id = null;
												}
												fileInfo.RevisionUserData = null;

												dbc.InsertOrReplace(fileInfo);
											}
											break;
										}
									}
								}
							}
							return ResultInfo.Ok;
						});
					}

					// Last pass: every folder and file row still recorded removes its own cache
					// entries (content ids, both file variants and the "t_" entry) from fileMap.
					cdesCache.try_transaction_rollback(dbc =>
					{
						List<Project.CDEsCache.asiteFolderInfo> folderInfects = dbc.Table<Project.CDEsCache.asiteFolderInfo>().Where(i => i.folderInfoStructMark == asiteFolderInfoMark).ToList();
						for (int i = 0; i < folderInfects.Count; i++)
						{
							Project.CDEsCache.asiteFolderInfo folderInfo = folderInfects[i];
							fileMap.Remove(folderInfo.ContentId);
							fileMap.Remove(folderInfo.ContentIdDoc);
							fileMap.Remove(folderInfo.ContentIdDocFilter);
						}

						List<Project.CDEsCache.asiteFileInfo> fileInfos = dbc.Table<Project.CDEsCache.asiteFileInfo>().Where(i => i.fileInfoStructMark == asiteFileInfoMark).ToList();
						for (int i = 0; i < fileInfos.Count; i++)
						{
							Project.CDEsCache.asiteFileInfo fileInfo = fileInfos[i];
							fileMap.Remove(FolderItem.GetCachedFile(fileInfo, false));
							fileMap.Remove(FolderItem.GetCachedFile(fileInfo, true));
							fileMap.Remove("t_" + fileInfo.fullFileId);
						}

						// Entries left in fileMap are referenced by nothing and are deleted.
						foreach (GCItem item in fileMap.Values)
						{
							try
							{
								item.file.Delete();
							}
							catch (Exception e)
							{
								Log.Write(e.ToString());
							}
						}
						return ResultInfo.Ok;
					}


					 );
					return res;
				}
				catch (Exception e)
				{
					Log.Write(e.ToString());
				}
				return res;
			}
		}
#else
		// the GC's passes as CacheGarbageCollector (Asite.VersionsAndCacheGC.cs) runs them on the cache the tree holds: folders whose parent
		// is gone leave the cache; of the workspace's cached files, those its content, its loaded markers and its offline
		// marks keep are left, the others are removed when outdated
		public static IReadOnlyList<Project.GCLastOpenFile> GC(Project project, MarkerAPI marker_api, LoadFullCahceAndGCSettings settings, IEnumerable<Project.IContent> all_content)
		{
			var res = new List<Project.GCLastOpenFile>();
			Instance.ResetCache();
			(string projectHostName, ShortId projectWorkspaceId, ResultInfo result) = CheckProjectHostNameAndWorkspace(project);
			if (!checkProjectNullOrValid(project).IsOk || !result.IsOk)
				return res;
			var gc = new CacheGarbageCollector { settings = settings, all_content = all_content ?? Enumerable.Empty<Project.IContent>(), res = res, projectHostName = projectHostName,
				projectWorkspaceId = projectWorkspaceId, alreadyCheckedFolderIds = new HashSet<ShortId>(), fileMap = new Dictionary<string, GCItem>() };
			var cdesCache = project.cdesCache;
			cdesCache.try_transaction_commit(gc.RemoveOrphanFolders);

			var cacheFolder = new DirectoryInfo(Path.Combine(cdesCache.Folder, ExternalServiceName));
			foreach (var file in cacheFolder.Exists ? cacheFolder.GetFiles() : new FileInfo[0])
			{
				if (ParseCachedFileName(file.Name, out string hostName, out string soft_workspace, out string soft_file_id, out int soft_file_version_id))
					gc.fileMap.Add(file.Name, new GCItem() { file = file, host_name_id = hostName, workspace_id = soft_workspace, file_id = soft_file_id, version_id = soft_file_version_id });
				else
					try { file.Delete(); } catch (Exception e) { Log.Write(e.ToString()); }
			}
			List<Marker> markers = null;
			if (marker_api != null && marker_api.IsOpen())
				marker_api.GetAllLoaded(out markers);
			cdesCache.try_transaction_rollback(dbc =>
			{
				gc.KeepContentFiles(dbc);
				if (markers != null)
					gc.KeepMarkerFiles(dbc, markers);
				gc.KeepMaoFolderFiles(dbc);
				gc.KeepMaoFiles(dbc);
				return gc.RemoveOutdatedFiles(dbc);
			});
			return res;
		}
#endif

		/// <summary>
		/// Fire-and-forget search. Nothing runs when answer is null. The callback goes through the
		/// main-thread queue unless answerToMainThread is false.
		/// </summary>
		public void RequestSearch(Project project, Asite.Folder folder, string filter, Action<Project, ResultInfo, IReadOnlyCollection<Asite.File>> answer, bool wholeWord = false, bool answerToMainThread = true)
		{
			if (answer == null)
			{
				return;
			}

			_ = Task.Run(() =>
			{
				Task<(Project prj, ResultInfo resInfo, IReadOnlyCollection<Asite.File> fileItems)> task = RequestSearchAsync(project, folder, filter, wholeWord);
				// The continuation reads t.Result, so a faulted search rethrows here and answer is
				// never called.
				task.ContinueWith((t) =>
				{
					(Project prj, ResultInfo resInfo, IReadOnlyCollection<Asite.File> fileItems) res = t.Result;
					if (answerToMainThread)
					{
						MainThreadActions.Add(() => answer(res.prj, res.resInfo, res.fileItems));
					}
					else
					{
						answer(res.prj, res.resInfo, res.fileItems);
					}
				});
			});
		}

		public async Task<(Project prj, ResultInfo resInfo, IReadOnlyCollection<Asite.File> fileItems)> RequestSearchAsync(Project project, Asite.Folder folder, string filter, bool wholeWord = false, CancellationToken ct = default)
		{
			if (!IsProjectOk(project, out ResultInfo projectReady))
			{
				return (project, projectReady, null);
			}
			(string hostName, ShortId workspaceId, ResultInfo result) = CheckProjectHostNameAndWorkspace(project);
			if (!result.IsOk)
			{
				return (project, result, null);
			}
			FoldersCache foldersCache = null;
			// The folder cache is fetched only when a folder is given. A failed fetch aborts the
			// search before any request is sent.
			if (folder != null)
			{
				(Project modifiedProject, ResultInfo res, FoldersCache foldersCache) resCache = await RequestFolderCacheAsync(project, hostName, workspaceId, true, false).ConfigureAwait(false);
				if (!resCache.res.IsOk)
				{
					return (project, resCache.res, null);
				}
				foldersCache = resCache.foldersCache;
			}

			// Paging guard with a post-decrement check: calls that see 100 down to 1 may send a
			// request, and the 101st gets Cancelled. That allows at most 100 pages per search.
			const int SEARCH_FILES_LIMIT = 100;
			int rowLimit = SEARCH_FILES_LIMIT;

			(Project modifiedProject, ResultInfo res, IReadOnlyCollection<Asite.File> fileItems) res = await Parse(new()).ConfigureAwait(false);

			return res;

			// The first page is requested with "*". Each response may name the next page, and a
			// null or empty name ends the recursion with the files collected so far.
			async Task<(Project modifiedProject, ResultInfo res, IReadOnlyCollection<Asite.File> fileItems)> Parse(List<Asite.File> ret_files, string uri = "*")
			{
				if (string.IsNullOrEmpty(uri))
				{
					rowLimit = SEARCH_FILES_LIMIT;
					return (project, ResultInfo.Ok, ret_files);
				}
				if (rowLimit-- <= 0)
				{
					// The counter is reset on both exits, because the local is shared by the
					// recursive calls.
					rowLimit = SEARCH_FILES_LIMIT;
					return (project, new ResultInfo(Result.Cancelled, "send responseFiles.RowLimitExceededLimit"), null);
				}

				ResultInfo res;
				string response;
				{
					(ResultInfo res, string response) res2 = await RequestApiAsync(hostName, project, args => { args.requestString = uri; return args; }).ConfigureAwait(false);
					(res, response) = res2;
				}
				if (res.IsOk)
				{
					try
					{
						string nextFileName = null;

						FolderItem.LoadSearchByFolder(foldersCache, response, ret_files, ref nextFileName, wholeWord);
						// Cancellation is checked only between pages, after a page has been
						// parsed.
						if (ct.IsCancellationRequested)
							return (project, new ResultInfo(Result.Cancelled), null);
						return await Parse(ret_files, nextFileName).ConfigureAwait(false);
					}
					catch (AsiteResponceException are)
					{
						return (project, ParseError(are, true, "RequestSearchAsync"), null);
					}
					catch (Exception e)
					{
						Log.Write("RequestSearchAsync.Error: " + e.Message + " parse response: " + response);
						return (project, new ResultInfo(Result.Failed, "RequestSearchAsync.Error parse response", e), null);
					}
				}
				else
				{
					return (project, res, null);
				}
			}
		}

		/// <summary>
		/// Returns Ok once the project link resolves; the inner SetMAO reports no result.
		/// </summary>
		public ResultInfo SetMAO(Project project, IEnumerable<Id> folders, IEnumerable<Id> files, bool value)
		{
			(string hostName, ShortId workspace, ResultInfo result) = CheckProjectHostNameAndWorkspace(project);
			if (!result.IsOk)
			{
				Log.Write($"SetMAO failed: {result}");
				return result;
			}
			SetMAO(project, hostName, workspace, folders, files, value);
			return ResultInfo.Ok;
		}

		void SetMAO(Project project, string hostName, ShortId workspace, IEnumerable<Id> folders, IEnumerable<Id> files, bool value)
		{
			// Both lambdas use the short id string as the row key. Host and workspace are stamped
			// on each row, so GC can tell which workspace owns it.
			SetMAO<Project.CDEsCache.asiteFolderInfo, Project.CDEsCache.asiteFileInfo, Id>(project, folders, files, value,
				(Id id) => id?.ShortIdStr,
				(Id id) => id?.ShortIdStr,
				(Project.CDEsCache.asiteFolderInfo folder, Project.CDEsCache.asiteFileInfo file, string id) =>
				{
					if (folder != null)
					{
						folder.host_name = hostName;
						folder.workspace = (string)workspace;
					}
					if (file != null)
					{
						file.host_name = hostName;
						file.workspace = (string)workspace;
						file.fullFileId = id;
					}
				});
		}

		public bool IsFolderMAO(Project project, Id folder_id)
		{
			return IsFolderMAO<Project.CDEsCache.asiteFolderInfo>(project, folder_id.ShortIdStr, null);
		}
		public bool IsFileMAO(Project project, Id file_id)
		{
			return IsFileMAO<Project.CDEsCache.asiteFileInfo>(project, file_id.ShortIdStr);
		}
		public override async Task<ResultInfo> DownloadFilesMAOAsync(Context ctx, IProgressReporter pr, Project project)
		{
			Action<Project, Item, FileVersionShort, ResultInfo, Action<bool?>> requestSkip = null;
			if (pr is ISkipContentProgressReporter prs)
			{
				// Adapts the async skip prompt to the callback form. answer receives the
				// reporter's choice converted to bool.
				requestSkip = async (prj, item, file_version, resInfo, answer) =>
				{
					SkipEnum skip = await prs.RequestSkipContentAsync(prj, item, file_version, resInfo).ConfigureAwait(false);
					answer(ProgressReporter.ToBool(skip));
				};
			}

			using RevisionControl.ProgressAsyncBridge progress = new(ctx, pr);
			Res res = await new TaskDownloadFilesMAO().Task(project, requestSkip, progress);
			return res.resInfo;
		}

		public static Task<Res> RequestDownloadFilesMAOAsync(Project project, Action<Project, Item, FileVersionShort, ResultInfo, Action<bool?>> requestSkip = null, ProgressAsyncInterface progress = null)
		{
			return new TaskDownloadFilesMAO().Task(project, requestSkip, progress);
		}

		/// <summary>
		/// Calls to this method are removed in non-DEBUG builds, and their arguments are not
		/// evaluated there.
		/// </summary>
		[Conditional("DEBUG")]
		static void LogResponseSize(string key, string response)
		{
		}

		string CertificatePath { get; init; }

		/// <summary>
		/// Lazily created. Creating it also subscribes to project close, so the folder cache is
		/// reset when a project closes.
		/// </summary>
		public static Asite Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = new();

					vim.Marker.api.OnProjectBeforeClose += OnProjectBeforeClose;
				}
				return _instance;
			}
		}

		static string GetCertificatePath(string fileName)
		{
			// No path is looked up unless the runtime is PC or Unity. A missing install path or
			// certificate file yields null and is logged.
			string installedPath = HostApp.IsRuntimePcOrUnity ? ralveto.Utils.GetInstallPath(true) : null;
			if (string.IsNullOrEmpty(installedPath))
			{
				Log.Write("Asite.GetCertificatePath: No 'InstallPath' in registry");
				return null;
			}

			string certificationPath = Path.Combine(installedPath, "certificate", fileName);

			if (System.IO.File.Exists(certificationPath))
			{
				return certificationPath;
			}
			Log.Write($"Asite: certificate file '{certificationPath}' not found ");
			return null;
		}

		static void OnProjectBeforeClose()
		{
			_instance?.ResetCache();
		}

		internal void ResetCache()
		{
			worksSpaceRemap.Clear();
			_foldersCache.Reset();
		}

		protected override Params CreateParams()
		{
			return new Params()
			{
				ProviderName = ExternalServiceName,
				externalServiceName = ExternalServiceName,
				TokenInfoMethods = Web.Methods.asiteTokenInformation,
				TokenRefreshMethod = Web.Methods.asiteRefreshToken,
				LoginMethod = Web.Methods.asiteLoggedIn,
				ProjectAttachMethod = Web.Methods.projectAttachASite,
				ProjectDetachMethod = Web.Methods.projectDetachASite,
				ProjectAttachRight = Marker.OP.AttachProjectToAsite,
				ProjectDetachRight = Marker.OP.DetachProjectFromAsite,
				AcceptHeaderValue = "application/xml",
				UseProjectUUID = true
			};
		}

		public override bool IsHostNameRequired => true;

		public string RegionUIName
		{
			get
			{
				return UserLogins.Select(l => l.ResourceTitle).FirstOrDefault() ?? "n/a";
			}
		}

		/// <summary>
		/// Throws for a null or empty region instead of building a URL without one.
		/// </summary>
		public override string LoggedInUrl(string region)
		{
			if (string.IsNullOrEmpty(region))
			{
				throw new ArgumentException("region cannot be null or empty");
			}
			Log.Write(LogFlag.INFO_VERBOSE, "Asite." + nameof(LoggedInUrl));

			return LoggedInUrlWithParams(true, RESOURCE_IDENTIFIER, region);
		}

		internal static (string hostName, ShortId workspaceId, ResultInfo result) CheckProjectHostNameAndWorkspace(Project project)
		{
			string hostName = null;
			ShortId workspaceId = null;
			var result = CheckProjectHostNameAndWorkspace(project, ref hostName, ref workspaceId);

			return (hostName, workspaceId, result);
		}

		/// <summary>
		/// Resolves only the values that are missing; values passed in are kept as they are. A null
		/// project leaves them unresolved and still returns Ok.
		/// </summary>
		internal static ResultInfo CheckProjectHostNameAndWorkspace(Project project, ref string hostName, ref ShortId workspaceId)
		{
			if (ShortId.IsNullOrEmpty(workspaceId) || string.IsNullOrEmpty(hostName))
			{
				if (project != null)
				{
					ResultInfo projectReady = checkProjectNullOrValid(project);
					if (!projectReady.IsOk)
					{
						return projectReady;
					}
					ProjectExternalLinks externalLinks = project.Params.ExternalLinks;
					ProjectExternalLinks.Asite asite = externalLinks?.asite;
					// A link without workspace id or host name counts as absent.
					if (asite == null || asite.WorkspaceIdString == null || asite.HostName == null)
					{
						Log.Write("Not exist asite link");
						return new ResultInfo(Result.Invalid_Param, "Not exist asite link");
					}
					hostName = asite.HostName;
					workspaceId = (ShortId)asite.WorkspaceIdString;
				}
			}

			return ResultInfo.Ok;
		}

		internal protected override void updateExternalLinks(Project prj, JsonData response, ExternalLinksData externalLinksData)
		{
			updateExternalLinks(prj, response, null, (externalLinks, shortcuts) =>
			{
				ProjectExternalLinks.Asite asite = externalLinks.asite;
				// The link is kept or created when shortcuts are present or the link data is
				// valid; otherwise it is cleared. The token-reset callback is passed along as
				// well.
				if (shortcuts != null || (externalLinksData?.IsValid ?? false))
				{
					asite ??= new ProjectExternalLinks.Asite();
					if (externalLinksData != null)
					{
						asite.WorkspaceName = externalLinksData.externalProjectName;
						asite.WorkspaceIdString = externalLinksData.relatedId;
						asite.externalCompanyIdString = externalLinksData.externalCompanyId;
						asite.externalCompanyName = externalLinksData.externalCompanyName;
					}
				}
				else
				{
					asite = null;
				}
				externalLinks.asite = asite;
			}, () => SetToken(null, false));
		}


		public void RequestRegions(Action<ResultInfo, IReadOnlyList<Region>> answer, bool answerToMainThread = true)
		{
			if (answer == null)
				return;
			_ = Task.Run(async () =>
			{
				(ResultInfo resInfo, IReadOnlyList<Region> regions) = await RequestRegionsAsync(ResourceGuard.App.NewContext("get CDN list"));
				if (answerToMainThread)
				{
					MainThreadActions.Add(() => answer(resInfo, regions));
				}
				else
				{
					answer(resInfo, regions);
				}
			});
		}

		/// <summary>
		/// Returns the shared cache only for the same workspace, and only when it is non-empty and
		/// either unexpired or ignoreTimeout is set.
		/// </summary>
		FoldersCache GetFolderCache(ShortId workspaceId, bool ignoreTimeout)
		{
			if (!ShortId.Equals(workspaceId, _foldersCache.WorkspaceId))
			{
				return null;
			}

			if (!_foldersCache.IsEmpty && (ignoreTimeout || !_foldersCache.IsExpired))
			{
				return _foldersCache;
			}

			return null;
		}

		async Task<(Project modifiedProject, ResultInfo res, FoldersCache foldersCache)> RequestFolderCacheAsync(Project project, string hostName, ShortId workspace, bool refresh, bool from_cache)
		{
			ResultInfo result = CheckProjectHostNameAndWorkspace(project, ref hostName, ref workspace);
			if (!result.IsOk)
			{
				return (project, result, null);
			}

			// refresh=true makes the expiry count. refresh=false accepts an expired cache.
			FoldersCache foldersCache = GetFolderCache(workspace, !refresh);
			if (foldersCache != null)
			{
				return (project, ResultInfo.Ok, foldersCache);
			}

			(Project modifiedPrj, ResultInfo res, AnswerFolderInfo folders) = await RequestRootFolders2Async(project, hostName, workspace, from_cache).ConfigureAwait(false);
			if (res.IsOk)
			{
				// Read again after the root request, with expiry ignored. The result is null when
				// that request did not fill the cache for this workspace.
				foldersCache = GetFolderCache(workspace, true);
			}
			return (modifiedPrj, res, foldersCache);
		}

		public async Task<(Project modifiedProject, ResultInfo resInfo, AnswerFolders answerFolders)> RequestRootFoldersAsync(Project project, bool from_cache = false)
		{
			(Project modifiedPrj, ResultInfo res, AnswerFolderInfo folderInfo) = await RequestRootFolders2Async(project, null, null, from_cache).ConfigureAwait(false);
			return (modifiedPrj, res, folderInfo != null ? new AnswerFolders(folderInfo, RootFolderID, null) : null);
		}

		void RequestRootFolders2(Project project, Action<Project, ResultInfo, AnswerFolderInfo> answer, bool answerToMainThread = true, bool from_cache = false)
		{
			_ = Task.Run(async () =>
			{
				(Project modifiedPrj, ResultInfo resInfo, AnswerFolderInfo folderInfo) res = await RequestRootFolders2Async(project, null, null, from_cache).ConfigureAwait(false);
				if (answerToMainThread)
				{
					MainThreadActions.Add(() => answer(res.modifiedPrj, res.resInfo, res.folderInfo));
				}
				else
				{
					answer(res.modifiedPrj, res.resInfo, res.folderInfo);
				}
			});
		}

		async Task<(Project modifiedProject, ResultInfo res, AnswerFolderInfo folderInfo)> RequestRootFolders2Async(
			Project project, string hostName, ShortId workspaceId, bool from_cache = false)
		{
			Log.Write(LogFlag.INFO_VERBOSE, $"Asite.RequestRootFolders2Async, from_cache={from_cache}");

			// The link check result is applied only after the cache attempt, so an offline read of
			// the root folder can succeed even when the link did not resolve.
			ResultInfo result = CheckProjectHostNameAndWorkspace(project, ref hostName, ref workspaceId);
			if (!IsProjectOk(project, out ResultInfo projectReady))
			{
				return (project, projectReady, null);
			}

			if (from_cache)
			{
				AnswerFolderInfo folderInfo = null;
				ResultInfo fromCache = project.cdesCache.try_transaction_rollback(dbc =>
				{
					folderInfo = AsiteGetFolderInfo(dbc, RootFolderID, hostName, workspaceId) is { } row && !string.IsNullOrEmpty(row.body) ? new AnswerFolderInfo(row.body, 0) : null;
					return ResultInfo.Ok;
				});
				if (folderInfo != null)
				{
					return (project, fromCache, folderInfo);
				}
			}
			if (!result.IsOk)
			{
				return (project, result, null);
			}

			(ResultInfo res, UrlBuilder builder) = await UrlBuilder.GetAsync(project, hostName, workspaceId).ConfigureAwait(false);
			if (!res.IsOk)
			{
				return (project, res, null);
			}

			(ResultInfo res, string response) resIT = await RequestApiAsync(hostName, project,
				args => { args.requestString = builder.FoldersUrl(); return args; })
				.ConfigureAwait(false);
			(ResultInfo resInfo, string response) = resIT;
			if (resInfo.IsOk)
			{
				try
				{
					AnswerFolderInfo answer = new(response);
					// the root's folder tree kept for the workspace and the listing for the cache, as RequestFolderAsync (Asite.FolderRequests.cs) keeps them
					_foldersCache.Set(workspaceId, answer);
					FolderItem.StorageFolderInfo(answer, RootFolderID, RootFolderID, builder, project, false);
					return (project, resInfo, answer);
				}
				catch (AsiteResponceException e)
				{
					return (project, ParseError(e, true, nameof(RequestRootFolders2Async)), null);
				}
				catch (Exception e)
				{
					Log.Write("RequestRootFolders.Error: " + e.Message + " parse response: " + response);
					return (project, new ResultInfo(Result.Exception, "RequestRootFolders.Error parse response", e), null);
				}
			}
			else
			{
				return (project, resInfo, null);
			}
		}

		Project.CDEsCache.asiteFolderInfo AsiteGetFolderInfo(SQLite.SQLiteConnection dbc, ShortId id, string hostName = null, ShortId workspace = null)
		{
			return Project.CDEsCache.AsiteGetFolderInfo(dbc, id, hostName, workspace);
		}

		public Task<(Project modifiedProject, ResultInfo res, AnswerFolderContent answer)> RequestFolderContentAsync(Project project, Id folder_id, bool from_cache = false, CancellationToken ct = default)
		{
			return RequestFolderContentAsync(project, folder_id, false, from_cache, ct);
		}

		async Task<(Project modifiedProject, ResultInfo resInfo, AnswerFolderContent answer)> RequestFolderContentAsync(Project project, Id folder_id, bool refreshFolderCache, bool from_cache, CancellationToken ct)
		{
			(string hostName, ShortId workspaceId, ResultInfo result) = CheckProjectHostNameAndWorkspace(project);
			(Project modifiedPrj, ResultInfo resInfo, AnswerFolderInfo folderInfo) res = await RequestFolderFilesAsync(project, hostName, workspaceId, folder_id, from_cache, ct).ConfigureAwait(false);
			// Content needs both the folder's files and the folder cache; if either step fails,
			// that step's result is returned and the content is null.
			if (res.folderInfo == null)
			{
				return (res.modifiedPrj, res.resInfo, null);
			}

			(Project modifiedProject, ResultInfo res, FoldersCache foldersCache) foldersCache = await RequestFolderCacheAsync(project, hostName, workspaceId, refreshFolderCache, from_cache).ConfigureAwait(false);
			if (!foldersCache.res.IsOk)
			{
				return (foldersCache.modifiedProject, foldersCache.res, null);
			}

			AnswerFolderContent folder = new(res.folderInfo, folder_id, foldersCache.foldersCache);
			return (foldersCache.modifiedProject, res.resInfo, folder);
		}

		public void RequestFolderContent(Project project, Id folder_id, Action<Project, ResultInfo, AnswerFolderContent> answer, bool answerToMainThread = true, bool from_cache = false, CancellationToken ct = default)
		{
			_ = Task.Run(async () =>
			{
				(Project modifiedPrj, ResultInfo resInfo, AnswerFolderContent answerFolder) res = await RequestFolderContentAsync(project, folder_id, false, from_cache, ct);

				if (answerToMainThread)
				{
					MainThreadActions.Add(() => answer(res.modifiedPrj, res.resInfo, res.answerFolder));
				}
				else
				{
					answer(res.modifiedPrj, res.resInfo, res.answerFolder);
				}
			});
		}

		internal async Task<(Project modifiedProject, ResultInfo resultInfo, AnswerFolderInfo answerFolderInfo)> RequestFolderFilesAsync(
			Project project, string hostName, ShortId workspaceId, Id folder_id, bool from_cache = false, CancellationToken ct = default)
		{
			Log.Write(LogFlag.INFO_VERBOSE, $"Asite.RequestFolderFilesAsync, folder_id={folder_id}, from_cache={from_cache}");

			// Returns a null project here, unlike the other failure paths.
			if (Id.IsNullOrEmpty(folder_id))
			{
				return (null, new ResultInfo(Result.Invalid_Argument, "folder_id is empty"), null);
			}

			ResultInfo result = CheckProjectHostNameAndWorkspace(project, ref hostName, ref workspaceId);
			ShortId shortFolderId = folder_id;
			if (!IsProjectOk(project, out ResultInfo projectReady))
			{
				return (project, projectReady, null);
			}

			if (from_cache)
			{
				AnswerFolderInfo folder = null;
				ResultInfo fromCache = project.cdesCache.try_transaction_rollback(dbc =>
				{
					folder = AsiteGetFolderInfo(dbc, shortFolderId, hostName, workspaceId) is { } row && !string.IsNullOrEmpty(row.body) ? new AnswerFolderInfo(row.body) : null;
					return ResultInfo.Ok;
				});
				if (folder != null)
				{
					return (project, fromCache, folder);
				}
				// On a cache miss the folder is fetched from the network.
				from_cache = false;
			}
			if (!result.IsOk)
			{
				return (project, result, null);
			}

			(ResultInfo res, UrlBuilder builder) = await UrlBuilder.GetAsync(project, hostName, workspaceId, shortFolderId).ConfigureAwait(false);
			if (!res.IsOk)
			{
				return (project, res, null);
			}
			string uri = builder.FolderDocumentsUrl();
			// Breadth-first paging. Each response adds the URIs in its Files list to the queue,
			// and the answer's Version counts pages (1, 2, 3...). Recursion depth grows with the
			// number of pages.
			Queue<string> uris = new();
			uris.Enqueue(uri);

			return await RequestFileAsync(null).ConfigureAwait(false);

			async Task<(Project modifiedProject, ResultInfo resultInfo, AnswerFolderInfo answerFolderInfo)> RequestFileAsync(AnswerFolderInfo answer)
			{
				if (uris.TryDequeue(out string uri))
				{
					(ResultInfo res, string response) = await RequestApiAsync(hostName, project,
						args => { args.requestString = uri; return args; })
						.ConfigureAwait(false);

					if (res.IsOk)
					{
						try
						{
							// Each page builds a new answer object from that page's response and
							// the next version number.
							answer = new(response, answer == null ? 1 : answer.Version + 1);
							foreach (string item in answer.NextUrls ?? Enumerable.Empty<string>())
							{
								uris.Enqueue(item);
							}
						}
						catch (AsiteResponceException e)
						{
							return (project, ParseError(e, true, nameof(RequestFolderFilesAsync)), null);
						}
						catch (Exception e)
						{
							Log.Write("RequestSearchAsync.Error: " + e.Message + " parse response: " + response);
							return (project, new ResultInfo(Result.Failed, "RequestSearchAsync.Error parse response", e), null);
						}
					}
					else
					{
						string message = "Asite!RequestFolderFiles2 Error: " + res.info + ":" + res.res + " uri: " + uri;
						Log.Write(LogFlag.INFO_VERBOSE, message);
						return (project, new ResultInfo(Result.Failed, message), null);
					}
					return await RequestFileAsync(answer).ConfigureAwait(false);
				}
				else
				{
					// The folder is stored only after the queue is empty, so it is stored only
					// after every page was fetched and parsed.
					FolderItem.StorageFolderInfo(answer, folder_id, shortFolderId, builder, project, true);

					return (project, ResultInfo.Ok, answer);
				}
			}
		}
	}
}
