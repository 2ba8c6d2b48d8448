using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using ralveto;
using vim;
using vim.AppOp;
using ShortId = ralveto.CDE.Asite.ShortId;
using Id = ralveto.CDE.Asite.Id;

namespace amazon.lib.CDE
{
	public partial class Asite : CDEBase
	{
		static string host = "developer.asite.com";

		internal async Task RequestRootFolders2Async(ralveto.Project project, [CanBeNull] Action<ralveto.Project, ResultInfo, AnswerFolderInfo> answer, bool answerToMainThread = false, bool from_cache = false)
		{
			(ralveto.Project _, ResultInfo resInfo, AnswerFolderInfo folderInfo) = await RequestRootFolders2Async(project, null, null, from_cache).ConfigureAwait(false);
			if (answer != null)
			{
				// Only the callback runs on the UI context; the request itself continues without
				// the captured context.
				if (answerToMainThread)
					await AsyncUtil.SynchronizationContextUI;
				// Exceptions from the callback are logged and swallowed, so a faulty handler never
				// faults the returned task.
				try { answer(project, resInfo, folderInfo); } catch (Exception exc) { Log.WriteException("RequestRootFolders2.answer", exc); }
			}
		}

#if ASITE_REST_V1 // repeat of RequestRootFolders2Async in Asite.cs (the root listing the gallery and the MAO task call, kept as this keeps it): written for a REST builder and project members the tree does not hold
		async Task<(ralveto.Project project, ResultInfo resInfo, AnswerFolderInfo folderInfo)> RequestFolderAsync(ralveto.Project project, bool from_cache = false)
		{
			ShortId builder_workspace = new ShortId(project.asite_workspace);
			// A project-specific host overrides the default developer host for both the URL and
			// the cache key.
			string hostName = project.host_name ?? host;
			UrlBuilder builder = new UrlBuilder();
			builder
				.setBase(hostName)
				.SubPath("/api/services/v1/content/folder")
				.AddGet("workspaceId", builder_workspace)
				.AddGet("parentId", RootFolderID)
				.AddGet("orderby", "CREATIONDATE")
				.AddGet("sortorder", "DESC");
			var (resInfo, text) = await RequestApiAsync(hostName, project, args =>
			{
				args.requestString = builder.FoldersUrl();
				return args;
			});

			AnswerFolderInfo folderInfo = null;
			if (resInfo.IsOk)
				folderInfo = new AnswerFolderInfo(text, 0);

			// Cache reads and writes happen only when the caller did not ask for cached data, so a
			// from_cache call never overwrites stored answers.
			if (IsProjectOk(project) && !from_cache)
			{
				// A successful answer is written to the cache; a failed one that useCache accepts
				// is replaced by the cached body, if one is stored.
				if (resInfo.IsOk)
					project.cdesCache.try_transaction_commit((dbc) =>
					{
						var row = AsiteGetFolderInfo(dbc, (ShortId)RootFolderID, hostName, builder_workspace);
						if (row != null)
						{
							row.body = folderInfo.RawText;
							row.updated_at = DateTime.UtcNow;
							dbc.Update(row);
						}
						else
						{
							row = new ralveto.Project.CDEsCache.asiteFolderInfo();
							row.folder_id = RootFolderIDStr;
							row.body = folderInfo.RawText;
							row.host_name = hostName;
							row.workspace = (string)builder_workspace;
							row.updated_at = DateTime.UtcNow;
							dbc.Insert(row);
						}
						return ResultInfo.Ok;
					});
				else if (useCache(resInfo))
					project.cdesCache.try_transaction_rollback((dbc) =>
					{
						var row = AsiteGetFolderInfo(dbc, (ShortId)RootFolderID, hostName, builder_workspace);
						// An empty stored body is treated as no cache entry, so folderInfo stays
						// null.
						if (row != null && !string.IsNullOrEmpty(row.body))
							folderInfo = new AnswerFolderInfo(row.body, 0);
						return ResultInfo.Ok;
					});
			}

			// The in-memory entry is set with a 60000 ms lifetime even when folderInfo is null, so
			// a failure is cached in memory as well.
			_foldersCache.Set(builder_workspace, folderInfo, 60000L);

			return (project, resInfo, folderInfo);
		}
#endif

		async Task<(ralveto.Project project, ResultInfo resInfo, AnswerFolderInfo folderInfo)>RequestFolderFilesAsync(ShortId shortFolderId, string hostName, ShortId workspaceId, CancellationToken ct, ralveto.Project project, Queue<string> uris, AnswerFolderInfo collection, bool from_cache = false)
		{
			// Cancellation is checked only before each page request; a request already sent is not
			// interrupted.
			if (ct.IsCancellationRequested)
				return (project, new ResultInfo(Result.Canceled), collection);

			var (res, text) = await RequestApiAsync(hostName, project, args => 
			{
				// Each call consumes exactly one queued URL, so the queue must hold at least one
				// entry on entry; recursion ends when the queue is empty.
				args.requestString = uris.Dequeue();
				return args;
			}).ConfigureAwait(false);

			if (res.IsOk)
			{
				try
				{
					var folderInfo = new AnswerFolderInfo(text, 0);
					if (collection == null)
					{
						// Next-page URLs are taken only from the first page; later pages are
						// appended without adding their own next URLs to the queue.
						collection = folderInfo;
						if (folderInfo.NextUrls != null)
							foreach (var uri in folderInfo.NextUrls)
								uris.Enqueue(uri);
					}
					else
						collection.Append(folderInfo);

					if (uris.Count == 0)
						return FinishRequest(res, collection);
					else
						return await RequestFolderFilesAsync(shortFolderId, hostName, workspaceId, ct, project, uris, collection, from_cache).ConfigureAwait(false);
				}
				catch (AsiteResponceException exc)
				{
					// A parse failure returns a null folder with the error result, so the cache is
					// read only if useCache accepts that result.
					return FinishRequest(ParseError(exc, true, nameof(RequestFolderFilesAsync)), null);
				}
				catch (Exception e)
				{
					Log.Write("RequestFolderInfo.Error: " + e.Message + " parse response: " + text);
					return FinishRequest(new ResultInfo(Result.Error, "RequestFolderInfo.Error parse response", e), null);
				}
			}
			else
				return FinishRequest(res, null);

			(ralveto.Project project, ResultInfo resInfo, AnswerFolderInfo folderInfo) FinishRequest(ResultInfo resInfo, AnswerFolderInfo folder)
			{
				if (IsProjectOk(project) && !from_cache)
				{
					if (resInfo.IsOk)
						project.cdesCache.try_transaction_commit((dbc) =>
						{
							string body = folder.RawText;
							var rec = AsiteGetFolderInfo(dbc, shortFolderId, hostName, workspaceId);
							if (rec != null)
							{
								rec.body = body;
								rec.updated_at = DateTime.UtcNow;
								int id = dbc.Update(rec);
								dbcUpdateHelper(id);
							}
							else
							{
								rec = new ralveto.Project.CDEsCache.asiteFolderInfo();
								rec.folder_id = (string)shortFolderId;
								rec.body = body;
								rec.host_name = hostName;
								rec.workspace = (string)workspaceId;
								rec.updated_at = DateTime.UtcNow;
								int id = dbc.Insert(rec);
								dbcUpdateHelper(id);
							}
							return ResultInfo.Ok;

							void dbcUpdateHelper(int id)
							{
								// Page rows are replaced only when the answer carries page texts;
								// otherwise the pages already stored for this folder stay as they
								// are.
								if (folder.RawTexts != null)
								{
									// Stored pages for this folder are deleted before the new ones
									// are inserted, so the cache never mixes pages from two
									// fetches.
									dbc.Table<ralveto.Project.CDEsCache.asiteFolderInfoPages>().Delete(row => row.asiteFolderInfoId == rec.folder_id);
									foreach (string RawText in folder.RawTexts)
									{
										ralveto.Project.CDEsCache.asiteFolderInfoPages pages = new ralveto.Project.CDEsCache.asiteFolderInfoPages();
										pages.asiteFolderInfoId = rec.folder_id;
										pages.body = RawText;
										_ = dbc.Insert(pages);
									}
								}
							}
						});
					else if (useCache(resInfo))
						project.cdesCache.try_transaction_rollback((dbc) =>
						{
							var row = AsiteGetFolderInfo(dbc, shortFolderId, hostName, workspaceId);
							if (row != null && !string.IsNullOrEmpty(row.body))
							{
								// On a cache fallback the folder is rebuilt from the stored
								// first-page body plus its stored pages, mirroring what the commit
								// branch writes.
								folder = new AnswerFolderInfo(row.body, 0);
								folder.AppendFilesFromPages(dbc, row.folder_id);
							}
							return ResultInfo.Ok;
						});
				}
				return (project, resInfo, folder);
			}
		}

		public async Task RequestFolderContentAsync(ralveto.Project project, [CanBeNull] Id folder_id, bool from_cache = false, CancellationToken ct = default(CancellationToken),
			[CanBeNull] Action<ralveto.Project, ResultInfo, AnswerFolderContent> answer = null, bool answerToMainThread = false)
		{
			(ralveto.Project _, ResultInfo resInfo, AnswerFolderContent folderInfo) = await RequestFolderContentAsync(project, folder_id, from_cache, ct).ConfigureAwait(false);
			if (answer != null)
			{
				if (answerToMainThread)
					await AsyncUtil.SynchronizationContextUI;
				try { answer(project, resInfo, folderInfo); } catch (Exception exc) { Log.WriteException("Asite.RequestFolderContent.answer", exc); }
			}
		}

		public async Task RequestFileInfoAsync(ralveto.Project project, string hostName, ShortId workspace, Id file_id,
			Action<ralveto.Project, ResultInfo, AnswerFileInfo> answer, bool answerToMainThread = false)
		{
			(ralveto.Project _, ResultInfo resInfo, AnswerFileInfo file) = await RequestFileInfoAsync(project, hostName, workspace, file_id).ConfigureAwait(false);
			if (answer != null)
			{
				if (answerToMainThread)
					await AsyncUtil.SynchronizationContextUI;
				try { answer(project, resInfo, file); } catch (Exception exc) { Log.WriteException("RequestFileInfo.answer", exc); }
			}
		}

	}
}
