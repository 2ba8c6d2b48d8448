using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SQLite;
using ralveto;
using vim;
using AppOp = vim.AppOp;

namespace amazon.lib {
	public partial class Forge {

		// download MAO
		public partial class TaskDownloadFilesMAO : DownloadFilesTaskBase {

			/// <summary>
			/// Result of a download: the project it was made for and the outcome.
			/// </summary>
			public new struct Res {
				public ralveto.Project project;
				public ResultInfo resInfo;
			}
			
			/// <summary>
			/// Result of a check step: continue, stop, skip this item, or try again.
			/// </summary>
			private enum ResCheck {
				Ok,
				Exit,
				Skip,
				Retry
			}
		}

		/// <summary>
		/// Lets the UI ask whether the content of one file version should be skipped.
		/// </summary>
		public interface ISkipContentProgressReporter {
			Task<AppOp.SkipEnum> RequestSkipContentAsync(ralveto.Project prj, string folder_id, string file_id, ItemInfo file, VersionInfo file_version, ResultInfo resInfo);
		}

		// async request with auto token and TooManyRequests(429) (re)try
		static void requestWithToken(ralveto.Project project, Func<Web.SendRequestAsyncArgs, Web.SendRequestAsyncArgs> makeArgs, Action<ResultInfo, string> answer) {
			var retryCounter = 0;
			var tokenRefreshed = false;
			Action<string> request = null;

			request = prev_token => {
				requestToken(prev_token, (resInfo, token) => {
					if (!resInfo.IsOk) {
						answer(resInfo, null);
						return;
					}

					// Checked before sending so no request is made for a disposed project.
					if (project != null && project.IsDisposed) {
						answer(new ResultInfo(Result.Exit, "Project disposed"), null);
						return;
					}

					var args = new Web.SendRequestAsyncArgs {
						metadata = new NameValueCollection { { "Authorization", $"Bearer {token}" } }
					};

					args = makeArgs(args);

					var sw = Stopwatch.StartNew();
					Web.SendRequestInvoke(args, (ex, wrap, asSync) => {
						var elapsed = sw.ElapsedMilliseconds;

						// The project can be disposed while the request is in flight. It is
						// checked again here so answer is never given a response for a disposed
						// project.
						if (project != null && project.IsDisposed) {
							answer(new ResultInfo(Result.Exit, "Project disposed"), null);
							return;
						}

						if (ex != null) {
							if (wrap.Error == WebRequestWrapErrorEnum.WebException && wrap.ResponseStatusCode == HttpStatusCode.Unauthorized && !tokenRefreshed) {
								Log.Write("Forge.ReTry : {0} {1}ms", args.requestString, elapsed);
								// On 401 the rejected token is passed back so requestToken can
								// obtain a new one instead of returning the same token. This path
								// does not touch retryCounter and is taken only once.
								tokenRefreshed = true;
								request(token);
								return;
							}
							if (wrap.Error == WebRequestWrapErrorEnum.WebException && wrap.ResponseStatusCode == (HttpStatusCode)429) {
								// "Too Many Requests" - Exceeding maximum API call limits
								// https://aps.autodesk.com/en/docs/data/v2/overview/throttling/
								if (retryCounter++ < 5) {
									var retryAfter = Web.GetRetryTimeout(retryCounter).TotalSeconds;
									Log.Write("Forge.ReTry (429) : {0} after {1}s", args.requestString, retryAfter);
									// The retry runs later on the main-thread queue and passes
									// null, so the current token is requested again rather than
									// reusing one that may have expired during the wait.
									vim.MainThreadActions.Add(retryAfter, () => { request(null); });
									return;
								}
							}
							// 304 means the cached copy is still current. The caller gets Skip
							// with a null body and must keep its cached data.
							if (wrap.Error == WebRequestWrapErrorEnum.WebException && wrap.ResponseStatusCode == HttpStatusCode.NotModified) {
								Log.Write("Forge.NotModified : {0} {1}ms", args.requestString, elapsed);
								answer(new ResultInfo(Result.Skip), null);
								return;
							}

							var errInfo = RevisionControl.ProcessAsyncExceptionInfo(ex);
							Log.Write("Forge.Error : {0} {1} {2}ms", args.requestString, string.IsNullOrEmpty(errInfo.info) ? errInfo.res.ToString() : errInfo.info, elapsed);
							// For non-200 failures the server's error body is parsed. Any message
							// found replaces the generic exception text shown to the user.
							if (wrap.ResponseStatusCode != HttpStatusCode.OK) {
								Log.Write("  responce: " + wrap.Response);
								var user_info = Procore.parseErrorResponse(wrap.Response);
								if (!string.IsNullOrEmpty(user_info)) {
									errInfo.info = errInfo.user_info = user_info;
								}
							}
							answer(errInfo, null);
							return;
						}

						answer(ResultInfo.Ok, wrap.Response);
					});
				});
			};

			request(null);
		}
		private class GCItem {

			public FileInfo file;
			public string project_id;
			public string file_id;
			public string version_id;
			public bool thumbnail;
		}
#if FORGE_GC_V2 // out of the build: a second cache-GC design over a cache shape the tree does not hold (CDEsCache local dir/file ext/key, ConnOpenSQLite); nothing calls it, Forge.CacheGCAndAnswers's GC does this job
		public List<ralveto.Project.GCLastOpenFile> GCAfterLoadAll(
			LoadFullCahceAndGCSettings settings,
			List<ralveto.Project.IContent> all_content,
			string local_dir
		) {

			var res = new List<ralveto.Project.GCLastOpenFile>();

			var _project_id = GetProject_id();

			var cache = new ralveto.Project.CDEsCache(settings.cde, local_dir, null);

			// fileMap starts as every non-empty cached file. Each later pass removes the keys it
			// finds still referenced. The last pass then decides about the files that are left.
			var fileMap = new Dictionary<string, GCItem>();
			try {
				var directoryInfo = new DirectoryInfo(cache.LocalDir);
				var files = directoryInfo.GetFiles(string.Format("*.{0}", cache.FilesExt), SearchOption.AllDirectories);
				foreach (var file in files) {
					// Zero-length files are never put in fileMap, so this pass neither deletes nor
					// reports them.
					if (file.Length == 0) {
						continue;
					}

					var gc_item = new GCItem {
						file = file,
						project_id = null,
						file_id = null
					};

					// The name is split into at most 5 parts. With 4 parts, the project, item and
					// version ids are the first three. With 5, a leading prefix comes first and
					// the ids follow. Any other count leaves the ids null, and the file is ignored
					// rather than deleted.
					var splits = file.Name.Split(new[] { "___" }, 5, StringSplitOptions.None);
					if (splits.Length == 4) {
						gc_item.project_id = splits[0].Decrypt(cache.Key, cache.IV);
						gc_item.file_id = splits[1].Decrypt(cache.Key, cache.IV);
						gc_item.version_id = splits[2].Decrypt(cache.Key, cache.IV);
					} else if (splits.Length == 5) {
						gc_item.project_id = splits[1].Decrypt(cache.Key, cache.IV);
						gc_item.file_id = splits[2].Decrypt(cache.Key, cache.IV);
						gc_item.version_id = splits[3].Decrypt(cache.Key, cache.IV);
					}
					if (gc_item.project_id != null && gc_item.file_id != null) {
						gc_item.thumbnail = splits[0].StartsWith("tn_");
						if (gc_item.thumbnail) {
							// The "1"/"0" prefix separates thumbnails from files with the same
							// name. Later lookups use cache.ForgeFileName(..., thumbnail) keys, so
							// this scheme has to match what that method returns.
							fileMap["1" + file.Name] = gc_item;
						} else {
							fileMap["0" + file.Name] = gc_item;
						}
					}
				}
			} catch (Exception ex) {
				Log.Write(ex.ToString());
			}

			// Every step runs in its own transaction. An exception rolls back only that step's row
			// deletions, and the later steps still run. File deletions done inside a step are not
			// undone by a rollback.
			ResultInfo makeGarbageCollection(Func<SQLiteConnection, ResultInfo> operation) {

				var res = ResultInfo.Ok;

				var dbc = ConnOpenSQLite(settings.cde, local_dir);
				var rollback_trans_state = false;
				try {
					dbc.BeginTransaction();

					operation?.Invoke(dbc);

					if (rollback_trans_state) {
						dbc.Rollback();
					} else {
						dbc.Commit();
					}
				} catch (Exception ex) {
					Log.Write(ex.ToString());
					dbc.Rollback();
					res = ResultInfo.OtherWriteError(ex.Message);
				}

				dbc.Close();

				return res;
			}

			// Deletes folder rows of this project whose parent chain no longer reaches a cached
			// top folder. For other projects it deletes only rows past the last-use age limit.
			// Returns Skip when nothing was removed.
			ResultInfo forgeTopFolderCheck(SQLiteConnection dbc) {
				var hasRemovedForgeData = false;

				AnswerTopFolders topFolders = null;
				var forgeTopFoldersRow = dbc.Table<ralveto.Project.CDEsCache.forgeTopFolders>()
					.Where(row =>
						row.project_id == _project_id
					).FirstOrDefault();
				if (forgeTopFoldersRow != null && !string.IsNullOrEmpty(forgeTopFoldersRow.body)) {
					topFolders = new AnswerTopFolders(forgeTopFoldersRow.body);
				}
				if (topFolders == null) {
					// no cache -- exit
					return new ResultInfo(Result.Skip);
				}

				var forgeFolderInfoRows = dbc.Query<ralveto.Project.CDEsCache.forgeFolderInfo>(string.Format("SELECT f.project_id AS project_id, f.folder_id AS folder_id FROM {0} f", nameof(ralveto.Project.CDEsCache.forgeFolderInfo)));
				if (forgeFolderInfoRows == null || forgeFolderInfoRows.Count == 0) {
					// no cache -- exit
					return new ResultInfo(Result.Skip);
				}

				// Top folders are seeded as reached, so every parent walk ends when it hits one of
				// them.
				var alreadyCheckedFolderIds = new HashSet<string>();
				foreach (var folder in topFolders.folders) {
					if (!alreadyCheckedFolderIds.Contains(folder.id)) {
						alreadyCheckedFolderIds.Add(folder.id);
					}
				}

				Func<string, string, bool> checkFolder = null;
				checkFolder = (project_id, folder_id) => {

					// Rows of other projects are never walked. They are removed only by age, and
					// only when docs cleaning is enabled.
					if (project_id != _project_id) {
						if (settings.cde.IsDocsCleaningEnabled()) {
							var otherFolderInfoRow = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(row => row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
							if (otherFolderInfoRow != null && settings.cde.IsShouldRemoveDocByLastUsingDate(otherFolderInfoRow.updated_at)) {
								hasRemovedForgeData = true;
								dbc.Delete(otherFolderInfoRow);
							}
							var otherFolderContentsRow = dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Where(row => row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
							if (otherFolderContentsRow != null && settings.cde.IsShouldRemoveDocByLastUsingDate(otherFolderContentsRow.updated_at)) {
								hasRemovedForgeData = true;
								dbc.Delete(otherFolderContentsRow);
							}
						}
						return true;
					}

					if (alreadyCheckedFolderIds.Contains(folder_id)) {
						return true;
					}

					var forgeFolderInfoRow = dbc.Table<ralveto.Project.CDEsCache.forgeFolderInfo>().Where(row => row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
					if (forgeFolderInfoRow != null && !string.IsNullOrEmpty(forgeFolderInfoRow.body)) {
						var folderInfo = new AnswerFolderInfo(forgeFolderInfoRow.body);
						// The parent is walked first. A folder is kept only if its parent
						// resolves. A folder with no parent that is not a top folder is treated as
						// orphaned.
						if (folderInfo.folder.parent_folder_id != null && checkFolder(project_id, folderInfo.folder.parent_folder_id)) {
							alreadyCheckedFolderIds.Add(folder_id);
							return true;
						}
						hasRemovedForgeData = true;
						dbc.Delete(forgeFolderInfoRow);
						var forgeFolderContentsRow = dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>().Where(row => row.project_id == project_id && row.folder_id == folder_id).FirstOrDefault();
						if (forgeFolderContentsRow != null) {
							dbc.Delete(forgeFolderContentsRow);
						}
						return false;
					}

					// A folder with no info row, or an empty one, cannot be linked to a top folder
					// and is reported as unreachable.
					return false;
				};

				foreach (var forgeFolderInfoRow in forgeFolderInfoRows) {
					checkFolder(forgeFolderInfoRow.project_id, forgeFolderInfoRow.folder_id);
				}

				if (!hasRemovedForgeData) {
					return new ResultInfo(Result.Skip);
				}

				return ResultInfo.Ok;
			}

			// Keeps the current version of every file linked from loaded content, together with
			// its thumbnail. Links to other providers or with empty ids are ignored.
			ResultInfo removeFromGarbage(SQLiteConnection dbc) { // files in content
				foreach (var content in all_content) {
					var count = content.Pathes();
					for (var i = 0; i < count; i++) {
						if (content.IsEmpty(i)) {
							continue;
						}
						var link = content.GetCDELinkByIndex(i);
						if (link == null || link.Provider != ExternalServiceName || string.IsNullOrEmpty(link.ProjectId) || string.IsNullOrEmpty(link.FileId)) {
							continue;
						}
						var forgeItemInfoRow = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(row => row.project_id == link.ProjectId && row.item_id == link.FileId).FirstOrDefault();
						if (forgeItemInfoRow != null && !string.IsNullOrEmpty(forgeItemInfoRow.body)) {
							AnswerItemInfo itemInfo = new AnswerItemInfo(forgeItemInfoRow.body);

							var file_key = cache.ForgeFileName(link.ProjectId, link.FileId, itemInfo.item.version.id, false); // file
							if (fileMap.ContainsKey(file_key)) {
								fileMap.Remove(file_key);
							}
							file_key = cache.ForgeFileName(link.ProjectId, link.FileId, itemInfo.item.version.id, true); // thumbnail
							if (fileMap.ContainsKey(file_key)) {
								fileMap.Remove(file_key);
							}
						}
					}
				}
				return ResultInfo.Ok;
			}
			{ // remove from garbage : TopFolders (and ProjectInfo row)
				// This runs first, so the folder rows it deletes are no longer found by the later
				// folder walks.
				makeGarbageCollection(forgeTopFolderCheck);
			}
			{ // remove from garbage : top folder ItemInfo
				makeGarbageCollection(dbc => {
					// Only MAO root folders of this project are used as starting points.
					// Everything reachable under them keeps its files.
					var folder_ids = dbc.Query<ralveto.Project.CDEsCache.forgeFolderInfo>(
						string.Format(
							$"SELECT folder_info.folder_id AS folder_id FROM {nameof(ralveto.Project.CDEsCache.forgeFolderInfo)} folder_info" +
							$" WHERE folder_info.mao == ? AND folder_info.project_id == ?",
							nameof(ralveto.Project.CDEsCache.forgeFolderInfo),
							nameof(ralveto.Project.CDEsCache.forgeFolderInfo.project_id),
							nameof(ralveto.Project.CDEsCache.forgeFolderInfo.mao)
						),
						new object[] { true, _project_id } // must be only MAO-root-folders
					);

					if (folder_ids != null && folder_ids.Count > 0) {
						var checked_folder_ids = new HashSet<string>();
						Action<string> checkFolder = null;
						checkFolder = folder_id => {
							// The visited set stops a folder from being walked twice and prevents
							// endless recursion if folder contents refer back to each other.
							if (checked_folder_ids.Contains(folder_id)) return;
							checked_folder_ids.Add(folder_id);

							var forgeFolderContentsRow = dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>()
								.Where(row =>
									row.project_id == _project_id &&
									row.folder_id == folder_id
								).FirstOrDefault();

							if (forgeFolderContentsRow != null && !string.IsNullOrEmpty(forgeFolderContentsRow.body)) {
								var folderContents = new AnswerFolderContents(forgeFolderContentsRow.body, false);
								if (folderContents.items != null) {
									foreach (var item in folderContents.items) {
										var file_key = cache.ForgeFileName(_project_id, item.id, item.version.id, false);
										if (fileMap.ContainsKey(file_key)) {
											fileMap.Remove(file_key);
										}
										file_key = cache.ForgeFileName(_project_id, item.id, item.version.id, true); // thumbnail
										if (fileMap.ContainsKey(file_key)) {
											fileMap.Remove(file_key);
										}
									}
								}
								if (folderContents.folders != null) {
									foreach (var item in folderContents.folders) {
										checkFolder(item.id);
									}
								}
							}
						};

						foreach (var row in folder_ids) {
							checkFolder(row.folder_id);
						}
					}
					return ResultInfo.Ok;
				});
			}
			{ // remove from garbage : item versions
				makeGarbageCollection(dbc => {
					var mao_file_ids = dbc.Query<ralveto.Project.CDEsCache.forgeItemInfo>(
						string.Format(
							$"SELECT file_info.item_id AS item_id FROM {nameof(ralveto.Project.CDEsCache.forgeItemInfo)} file_info" +
							$" WHERE file_info.mao == ? AND file_info.project_id == ?",
							nameof(ralveto.Project.CDEsCache.forgeItemInfo),
							nameof(ralveto.Project.CDEsCache.forgeItemInfo.project_id),
							nameof(ralveto.Project.CDEsCache.forgeItemInfo.mao)
						),
						new object[] { true, _project_id } // must be MAO-files
					);
					if (mao_file_ids != null && mao_file_ids.Count > 0) {
						// Non-MAO folders are not walked recursively. An item found there is kept
						// only when it is also flagged as an MAO file.
						var forgeFolderInfoRows = dbc.Query<ralveto.Project.CDEsCache.forgeFolderInfo>(
							string.Format(
								$"SELECT folder_info.folder_id AS folder_id FROM {nameof(ralveto.Project.CDEsCache.forgeFolderInfo)} folder_info" +
								$" WHERE folder_info.mao == ? AND folder_info.project_id == ?",
								nameof(ralveto.Project.CDEsCache.forgeFolderInfo),
								nameof(ralveto.Project.CDEsCache.forgeFolderInfo.project_id),
								nameof(ralveto.Project.CDEsCache.forgeFolderInfo.mao)
							),
							new object[] { false, _project_id } // must be not MAO-root-folders
						);
						if (forgeFolderInfoRows != null && forgeFolderInfoRows.Count > 0) {
							var mao_files = new HashSet<string>();
							foreach (var forgeFileInfoRow in mao_file_ids) {
								mao_files.Add(forgeFileInfoRow.item_id);
							}
							Action<string> checkFolder = (folder_id) => {
								var forgeFolderContentsRow = dbc.Table<ralveto.Project.CDEsCache.forgeFolderContents>()
									.Where(row =>
										row.project_id == _project_id &&
										row.folder_id == folder_id
									).FirstOrDefault();
								if (forgeFolderContentsRow != null && !string.IsNullOrEmpty(forgeFolderContentsRow.body)) {
									var folderContents = new AnswerFolderContents(forgeFolderContentsRow.body, false);
									if (folderContents.items != null) {
										foreach (var item in folderContents.items) {
											if (mao_files.Contains(item.id)) {
												var file_key = cache.ForgeFileName(_project_id, item.id, item.version.id, false);
												if (fileMap.ContainsKey(file_key)) {
													fileMap.Remove(file_key);
												}
												file_key = cache.ForgeFileName(_project_id, item.id, item.version.id, true); // thumbnail
												if (fileMap.ContainsKey(file_key)) {
													fileMap.Remove(file_key);
												}
											}
										}
									}
								}
							};

							foreach (var item in forgeFolderInfoRows) {
								checkFolder(item.folder_id);
							}
						}
					}
					return ResultInfo.Ok;
				});
			}
			{ // remove (MAO-files) from garbage - from content
				makeGarbageCollection(removeFromGarbage);
			}
			{ // remove from garbage - from markers
				// Markers are read before the transaction opens. The list does not change while
				// rows are queried.
				List<vim.Marker> markers = vim.Marker.api.GetMarkers();
				makeGarbageCollection(dbc => {
					foreach (var marker in markers) {
						var links = marker.GetCDELinksForDownloadForField();
						if (links == null) {
							continue;
						}
						foreach (var link in links) {
							if (link == null || link.Provider != ExternalServiceName || string.IsNullOrEmpty(link.ProjectId) || string.IsNullOrEmpty(link.FileId)) {
								continue;
							}
							var forgeItemInfoRow = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>().Where(row => row.project_id == link.ProjectId && row.item_id == link.FileId).FirstOrDefault();
							if (forgeItemInfoRow != null && !string.IsNullOrEmpty(forgeItemInfoRow.body)) {
								var itemInfo = new AnswerItemInfo(forgeItemInfoRow.body);

								var file_key = cache.ForgeFileName(link.ProjectId, link.FileId, itemInfo.item.version.id, false); // file
								if (fileMap.ContainsKey(file_key)) {
									// With UnloadClosedIssuesContent set, files linked only from
									// done markers are deleted at once. Their key is removed
									// anyway, so the final pass does not handle them again.
									if (settings.UnloadClosedIssuesContent && vim.Marker.api.Custom.IsCategoryDone(marker)) {
										var gc_item = fileMap[file_key];
										try {
											gc_item.file.Delete();
										} catch (Exception ex) {
											Log.Write(ex.ToString());
										}
									}
									fileMap.Remove(file_key);
								}
								file_key = cache.ForgeFileName(link.ProjectId, link.FileId, itemInfo.item.version.id, true); // thumbnail
								if (fileMap.ContainsKey(file_key)) {
									fileMap.Remove(file_key);
								}
							}
						}
					}
					return ResultInfo.Ok;
				});
			}
			{ // remove from garbage : Files (mao-files or in content)
				makeGarbageCollection(dbc => {
					foreach (var fileMapKV in fileMap) {
						var gc_item = fileMapKV.Value;
						var move_to_gc = false;
						var forgeItemInfoRow = dbc.Table<ralveto.Project.CDEsCache.forgeItemInfo>()
							.Where(row =>
								row.project_id == gc_item.project_id &&
								row.item_id == gc_item.file_id
							).FirstOrDefault();
						// A file is deleted when any of these holds: its item row or body is
						// missing, its version is no longer the current one, it is oversized, it
						// has not been opened for too long, or it has been neither used nor synced
						// for too long.
						if (forgeItemInfoRow == null || forgeItemInfoRow.body == null) {
							move_to_gc = true;
						} else {
							var itemInfo = new AnswerItemInfo(forgeItemInfoRow.body);
							if (itemInfo.item.version.id != gc_item.version_id) {
								move_to_gc = true;
							} else {
								// The limit is in MB. For example, MaxFileSizeMB = 100 gives 100 *
								// 1024 * 1024 = 104857600 bytes.
								if (settings.cde.EnableMaxFileSize && gc_item.file.Length > settings.cde.MaxFileSizeMB * 1024 * 1024) {
									move_to_gc = true;
								} else {
									if (settings.cde.IsDocsCleaningEnabled()) {
										// Thumbnails are aged by their own open time, so an open
										// thumbnail does not keep the full file alive.
										var last_using_date = gc_item.thumbnail ? forgeItemInfoRow.thumbnail_opened_at : forgeItemInfoRow.opened_at;
										if (settings.cde.IsShouldRemoveDocByLastOpeningDate(last_using_date)) {
											move_to_gc = true;
										} else {
											// The later of last use and last sync is used, so a
											// recent sync keeps a document that has not been
											// opened.
											if (settings.cde.IsShouldRemoveDocByLastSyncDate(last_using_date > forgeItemInfoRow.synced_at ? last_using_date : forgeItemInfoRow.synced_at)) {
												move_to_gc = true;
											}
										}
									}
								}
							}
						}
						if (move_to_gc) {
							try {
								gc_item.file.Delete();
							} catch (Exception ex) {
								Log.Write(ex.ToString());
							}
						} else {
							// Kept files are returned only when a total cache size limit is
							// enabled. The caller can then remove them by last open time.
							if (settings.cde.EnableMaxTempSize) {
								res.Add(new ralveto.Project.GCLastOpenFile {
									last_open = forgeItemInfoRow.opened_at,
									file = gc_item.file
								});
							}
						}
					}
					return ResultInfo.Ok;
				});
			}
			return res;
		}
#endif
	}
}
