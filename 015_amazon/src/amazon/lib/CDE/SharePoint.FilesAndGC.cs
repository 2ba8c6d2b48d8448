using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Net;
using System.Xml.Serialization;
using System.Collections.Generic;
using System;
using System.IO;
using SQLite;
using ralveto;
using vim;
using Math = System.Math;
using Exception = System.Exception;
using static ralveto.Project;
using static ralveto.Project.CDEsCache;
using static ralveto.Project.CDELink;

#nullable enable

namespace amazon.lib.CDE
{
    public partial class SharePoint : CDEBase
    {
		public void RequestFileList(
			Project                                                   project,
            string                                                    hostName,
            string                                                    site,
            string                                                    folder_id,
			Action<Project, ResultInfo, AnswerFolderInfo?>?           answer          = null
		)
		{
			Log.Write("SharePoint.RequestFileList");
            Log.Write($"SP.RequestFileList {project.Title}");
           
            void doAnswer(
                ResultInfo          resInfo,
                AnswerFolderInfo?   folder
            )
            {
                Log.Write($"> SP.RequestFileList {project.Title}: {resInfo}");
                // The cache is touched only while the project is still valid. A successful listing
                // overwrites the cached body. A failure that allows the cache replaces the folder
                // with the last cached listing, if one exists.
                if (CDEBase.IsProjectOk(project))
                {
                    if (resInfo.IsOk)
                    {
                        project.cdesCache.try_transaction_commit(dbc =>
                        {
                            string body = folder!.ToJson();
							sharePointFolderInfo? dbfi = SharepointGetFolderInfo(dbc, folder_id, hostName, site);
							if (dbfi != null)
                            {
                                dbfi.body = body;
                                dbfi.updated_at = DateTime.UtcNow;
                                dbc.Update(dbfi);
                            }
                            else
                            {
                                dbfi = new sharePointFolderInfo
                                {
                                    folder_id = folder_id,
                                    body      = body,
                                    host_name = hostName,
                                    site      = ToLocalPath(site),
                                    updated_at= DateTime.UtcNow,
                                };
                                dbc.Insert(dbfi);
                            }
                            return ResultInfo.Ok;
                        });
                    }
                    else if (useCache(resInfo))
                    {
                        project.cdesCache.try_transaction_rollback(dbc =>
                        {
                            sharePointFolderInfo? dbfi = SharepointGetFolderInfo(dbc, folder_id, hostName, site);
                            if (dbfi != null && !string.IsNullOrEmpty(dbfi.body))
                            {
                                folder = new AnswerFolderInfo(dbfi.body!);
                            }
                            return ResultInfo.Ok;
                        });
                    }
                }

                // The answer is posted to the main thread and skipped entirely if the project is
                // no longer valid.
                if (CDEBase.IsProjectOk(project) && answer != null)
                {
                    MainThreadActions.Add(
                        () => answer.Invoke(project, resInfo, folder)
                    );
                }
            }

            requestFileList(
                project, hostName, site, folder_id,
                (prj, resInfo, folder) =>
                {
                    if (isNotOutOfMemory(resInfo))
                    {
                        doAnswer(resInfo, folder);
                    }
                }
            );
        }


        public void RequestFileDownloadByVersion(
            Project                                                               project,
            string                                                                hostName,
            string                                                                site,
            string                                                                file_id,
            int?                                                                  version_id,
            long                                                                  max_size      = -1,
            FileDownloadSrc                                                       src           = FileDownloadSrc.unknown,
            bool                                                                  answerToMainThread = true,
            Action<Project, ResultInfo, string?, string?, FileVersionShort?, FileExt?>? answer  = null,
            int                                                                   timeout       = 0,
            ProgressAsyncInterface?                                               progress      = null,
            int                                                                   numAttemps    = 1,
            int                                                                   priority      = 0  
        )
        {
			// Answers go to the main thread by default. With answerToMainThread false, the answer
			// runs on whatever thread finished the request.
			Action<ResultInfo, string?, string?, FileVersionShort?, FileExt?> doAnswer = (resInfo, path, file, file_version, fileExt) =>
			{
				if (answer != null)
				{
					if (answerToMainThread)
					{
						MainThreadActions.Add(
							() => answer(project, resInfo, path, file, file_version, fileExt)
						);
					}
					else
					{
						answer(project, resInfo, path, file, file_version, fileExt);
					}
				}
			};

            void requestFileDownloadInt(
            FileVersionShort? version,
            long file_size,
            string file_id,
            ResultInfo parentResInfo
            )
            {
                // A negative max_size means no limit. A file over the limit is reported as Ok with
                // no path, not as an error, so the caller cannot tell it apart from a download
                // that was skipped.
                if (max_size >= 0 && file_size > max_size)
                {
                    doAnswer(ResultInfo.Ok, null, null, null, null);
                    return;
                }

                RequestFileDownloadGraphInt(project, hostName, site, new SPFile(file_id), version, (_prj, _resInfo, path, fileExt) =>
                {
                    // A download can succeed even when the metadata lookup before it only produced
                    // a cached, non-ok result. In that case the earlier result is passed on, so
                    // the caller still sees that the metadata did not come from a fresh response.
                    if (_resInfo.IsOk && !parentResInfo.IsOk)
                    {
                        _resInfo = parentResInfo;
                    }
                    doAnswer(_resInfo, path, file_id, version, fileExt);
                }, src, false, timeout, progress, numAttemps, priority);
            }

            void retry_with_file_info(int? checked_version_id, ResultInfo? callerResInfo)
            {
                RequestFileInfo(project, hostName, site, file_id,
                (prj, resInfo, file) =>
                {
                    if (!resInfo.IsOk)
                    {
                        // A failed file-info request goes on only when a cached file is present
                        // and the error allows the cache to be used. Otherwise it ends here, so
                        // file is non-null below.
                        if (file == null || !useCache(resInfo))
                        {
                            doAnswer(resInfo, null, null, null, null);
                            return;
                        }
                    }

                    var version_id = file.file.UIVersion;
                    FileVersionShort? file_version = null;
                    // When the caller asked for a specific version and the server's current
                    // UIVersion differs, the download is refused. A different version is never
                    // substituted. The caller's own failure result is reported if there is one,
                    // otherwise "unknown version_id".
                    if (checked_version_id != null && checked_version_id != version_id)
                    {
                        Log.Write("SP.RequestFileDownload : version_id != file_version.id");
                        doAnswer(callerResInfo != null ? (ResultInfo)callerResInfo : new ResultInfo(Result.Error, "unknown version_id"), null, null, null, null);
                        return;
                    }

                    file_version = FileVersionShort.CreateFromFile(file.file);
                    requestFileDownloadInt(file_version, file.file.Length, file.file.id, resInfo);
                }, false, true);
            }

            RequestFileVersions(project, hostName, site, file_id, false,
            (prj, resInfo, ans_vers) =>
            {
                if (!resInfo.IsOk)
                {
                    // On a failure that allows the cache, the request falls back to a file already
                    // on disk for the requested version. That file is found by the same cache path
                    // used for downloads.
                    if (useCache(resInfo))
                    {
                        if (ans_vers == null)
                        {
                            Log.Write($"Sharepoint.RequestFileDownload: no versions info in cache for item: '{file_id}'...");

                            // This fallback needs a concrete version_id, because the cached path
                            // is keyed by the version number.
                            if (version_id == null)
                            {
                                doAnswer(resInfo, null, null, null, null);
                                return;
                            }
                            int cached_id = version_id.Value;
                            string check_path = GetCachedFilePath(project.cdesCache, hostName, site, file_id, cached_id.ToString());

                            if (!System.IO.File.Exists(check_path))
                            {
                                Log.Write($"  no cached file found for item: '{file_id}' with version: '{cached_id}'");
                                doAnswer(resInfo, null, null, null, null);
                                return;
                            }

                            Log.Write($"  found cached file for item: '{file_id}' with version: '{cached_id}'");

                            var file_version = new FileVersionShort
                            {
                                ID = cached_id,
                                VersionLabel = FileVersionShort.GetVersionLabel(cached_id),
                            };

                            // The size stays 0 if the cached file cannot be read. A size of 0
                            // always passes the max_size check, so the download attempt still goes
                            // ahead.
                            long file_size = 0;
                            try
                            {
                                file_size = new FileInfo(check_path).Length;
                            }
                            catch { };

                            requestFileDownloadInt(file_version, file_size, file_id, resInfo);
                            return;
                        }
                    }
                    else
                    {
                        // NotFound from the versions endpoint is retried through file info. That
                        // request can still resolve the current version of the file.
                        if (resInfo.res == Result.NotFound)
                        {
                            retry_with_file_info(version_id, resInfo);
                            return;
                        }

                        doAnswer(resInfo, null, null, null, null);
                        return;
                    }
                }

                if (ans_vers == null || ans_vers.versions == null)
                {
                    doAnswer(new ResultInfo(Result.NoData, "No versions"), null, null, null, null);
                    return;
                }

                FileVersion? version = null;

                {
                    // A version missing from the version list is not an immediate error. The
                    // current file info is checked next, because the requested id may be the
                    // latest UIVersion.
                    version = ans_vers.versions.Find(ver => ver.ID == version_id);
                    if (version == null)
                    {
                        retry_with_file_info(version_id, null);
                        return;
                    }
                }

                requestFileDownloadInt(version, version.Size, file_id, resInfo);
            });
        }

        void RequestFileDownloadGraphInt(
            Project project,
            string hostName,
            string site,
            SPFile file,
            FileVersionShort? version,
            Action<Project, ResultInfo, string?, FileExt?>? answer,
            FileDownloadSrc src,
            bool answerToMainThread = true,
            int timeout = 0,
            ProgressAsyncInterface? progress = null,
            int numAttemps = 1,
            int priority = 0
            )
        {
            if (version == null)
            {
                answer?.Invoke(project, new ResultInfo(Result.InvalidArgument, "null version"), null, null);
                return;
            }

            string file_id = file.id;

			// Arguments without an address mean no download source could be built for this version,
			// and it is reported as NotFound before any token is requested.
			var args = createSendAsyncRequestDownloadArgsWithCache(project, version.ID, file_id, file.ReadDownloadURL);
            if (args.requestString == null)
            {
                answer?.Invoke(project, new ResultInfo(Result.NotFound), null, null);
                return;
            }

            string download_path = GetCachedFilePath(project.cdesCache, hostName, site, file_id, version.ID.ToString());

            // fromCache is accepted but not read. opened_at and synced_at are stamped only when
            // the downloaded version is the one currently described in the cached file info, so an
            // older version never refreshes the age of the current entry.
            void onAnswer(ResultInfo _resInfo, string? _path, bool fromCache)
            {
                FileExt? fileExt = null;
				// setup opened_at time
				if (CDEBase.IsProjectOk(project) && _resInfo.IsOk)
                {
                    var cache = project.cdesCache;
                    cache.try_transaction_commit(dbc =>
                    {
                        var file_info = SharepointGetFileInfo(dbc, file_id, hostName, site);
                        if (file_info != null && !string.IsNullOrEmpty(file_info.body))
                        {
                            var file_info_file = new AnswerFileInfo(file_info.body).file;
                            if (file_info_file.UIVersion == version.ID)
                            {
                                // Only explicit user opens update opened_at, and sync downloads
                                // update synced_at. Any other source leaves both timestamps as
                                // they are, but the row is still updated.
                                switch (src)
                                {
                                    case FileDownloadSrc.caller:
                                    case FileDownloadSrc.pinupDetails:
                                        file_info.opened_at = DateTime.UtcNow;
                                        break;

                                    case FileDownloadSrc.sync:
                                        file_info.synced_at = DateTime.UtcNow;
                                        break;
                                }
                                dbc.Update(file_info);

                                fileExt = new FileExt
                                {
                                    mao = file_info.mao,
                                    updated_at = new DateTime(file_info.updated_at.Ticks, DateTimeKind.Utc),
                                    synced_at = new DateTime(file_info.synced_at.Ticks, DateTimeKind.Utc),
                                    opened_at = new DateTime(file_info.opened_at.Ticks, DateTimeKind.Utc),
                                };
                            }
                        }
                        return ResultInfo.Ok;
                    });
                }

                if (answer == null) return;

                if (answerToMainThread)
                {
                    MainThreadActions.Add(
                      () => answer(project, _resInfo, _path, fileExt)
                    );
                }
                else
                {
                    answer(project, _resInfo, _path, fileExt);
                }
            }

			requestAccessTokenWithCache(project, hostName, site, (r, token) =>
            {
                if (r.IsOk)
                {
                    // The bearer token is added only after the token request succeeds. A failed
                    // token request is passed straight to onAnswer with no path.
                    args.metadata.Add("Authorization", $"Bearer {token}");
                    args.timeout = 0;
                    args.progress = progress;
                    args.numAttemps = numAttemps;
                    args.priority = priority;

                    Web.DownloadFileTry(args, download_path, (dresInfo, metadata, sync) =>
                    {
                        onAnswer(dresInfo, dresInfo.IsOk ? download_path : null, false);
                    });
                }
                else
                {
                     onAnswer(r, null, false);
                }
            });
        }

        public static void GarbageCollect(
            Project                          project,
            LoadFullCahceAndGCSettings       settings,
            IEnumerable<IContent>            all_content,
            List<GCLastOpenFile>             res
        )
        {
            // Ids of the folders linked by project shortcuts are seeded as roots. The folder walk
            // below treats any folder that reaches one of them through its parents as alive.
            var  alreadyCheckedFolderIds  = new HashSet<string>();
            bool hasRemovedSharePointData = false;
            string projectHostName = null, projectSite = null; CheckProjectHostNameAndSite(project, ref projectHostName, ref projectSite);
            // fileMap starts as every cached file. Each pass below removes the files that are
            // still in use, and whatever is left is judged in the last pass.
            Dictionary<string, GCItem> fileMap = GetGCItems(project.cdesCache);

            project.cdesCache.try_transaction_commit(dbc =>
            {
                if (project.Params.ExternalLinks != null
                    && project.Params.ExternalLinks.sharepoint != null
                    && project.Params.ExternalLinks.sharepoint.shortcuts != null
                    && project.Params.ExternalLinks.sharepoint.shortcuts.Count > 0)
                {
                    foreach (var shortcut in project.Params.ExternalLinks.sharepoint.shortcuts)
                    {
                        if (!alreadyCheckedFolderIds.Contains(shortcut.path_id))
                        {
                            alreadyCheckedFolderIds.Add(shortcut.path_id);
                        }
                    }
                }

                // The rows are read lazily while folders are deleted inside the same transaction.
                // The return value of isFolderAlive is ignored, because only its deletions matter.
                foreach (sharePointFolderInfo info in dbc.Table<sharePointFolderInfo>().Deferred())
                {
                    if (info.body != null)
                    {
                        SPFolder folder = new AnswerFolderInfo(info.body).folder;
                        isFolderAlive(info.host_name, info.site, folder.id);
                    }
                }

                // NoChanges is returned when nothing was deleted, presumably so that
                // try_transaction_commit can skip the commit.
                if (!hasRemovedSharePointData)
                {
                    return new ResultInfo(Result.NoChanges);
                }
                return ResultInfo.Ok;

                bool isFolderAlive(string currentHostName, string currentSite, string folderId)
                {
                    // Folders from another host or site are never traced to a root. They are kept
                    // unless document cleaning is enabled and their updated_at is older than the
                    // cleaning limit.
                    if (currentHostName != projectHostName || currentSite != projectSite)
                    {
                        if (!DbExtensions.IsDocsCleaningEnabled(settings.cde))
                        {
                            return true;
                        }

                        sharePointFolderInfo? other = Instance.SharepointGetFolderInfo(dbc, folderId, currentHostName, currentSite);
                        if (other != null)
                        {
                            if (DbExtensions.IsShouldRemoveDocByLastUsingDate(settings.cde, other.updated_at))
                            {
                                hasRemovedSharePointData = true;
                                dbc.Delete(other);
                            }
                        }
                        return true;
                    }

                    // A folder is alive if it is a root or already proven alive. Otherwise it
                    // lives only through a living parent. A folder with no parent that is not a
                    // root is deleted.
                    if (alreadyCheckedFolderIds.Contains(folderId))
                    {
                        return true;
                    }

                    sharePointFolderInfo? dbfi = Instance.SharepointGetFolderInfo(dbc, folderId, currentHostName, currentSite);
                    if (dbfi != null && !string.IsNullOrEmpty(dbfi.body))
                    {
                        SPFolder folder = new AnswerFolderInfo(dbfi.body!).folder;
                        if (folder.ParentFolderId != null && isFolderAlive(currentHostName, currentSite, folder.ParentFolderId))
                        {
                            // Caching each proven folder keeps the recursion from walking the same
                            // parent chain again for its siblings.
                            alreadyCheckedFolderIds.Add(folderId);
                            return true;
                        }

                        hasRemovedSharePointData = true;
                        dbc.Delete(dbfi);
                        return false;
                    }
                    return false;
                }
            });

            project.cdesCache.try_transaction_rollback(dbc =>
            {
                foreach (IContent content in all_content)
                {
                    for (int count = content.Pathes(), i = 0; i < count; i++)
                    {
                        if (content.IsEmpty(i)) continue;

                        CDELink link = content.GetCDELinkByIndex(i);
                        if (link == null || link.Provider != ExternalServiceName) continue;

                        sharePointFileInfo? dbfi = SharepointGetFileInfo(dbc, link.FileId, link.CompanyId, link.ProjectId);
                        if (!string.IsNullOrEmpty(dbfi?.body))
                        {
                            SPFile file = new AnswerFileInfo(dbfi!.body!).file;
                            string name = GetCachedFileName(dbfi.host_name, dbfi.site, file.UniqueId, file.UIVersion.ToString());
                            fileMap.Remove(name);
                        }
                    }
                }
                return ResultInfo.Ok;
            });

            project.cdesCache.try_transaction_rollback(dbc =>
            {
                // Folders flagged mao keep every file under them, including files in their
                // subfolders, to any depth.
                List<sharePointFolderInfo> folders = dbc.Query<sharePointFolderInfo>(
                    "SELECT folder_info.folder_id AS folder_id FROM sharePointFolderInfo folder_info WHERE folder_info.mao == ? AND folder_info.host_name == ? AND folder_info.site == ?",
                    true, projectHostName, projectSite);
                if (folders != null && folders.Count > 0)
                {
                    var checked_folder_ids = new HashSet<string>();
                    foreach (sharePointFolderInfo folderInfo in folders)
                    {
                        keepFolderFiles(folderInfo.folder_id);
                    }

                    void keepFolderFiles(string folder_id)
                    {
                        // The visited set stops the recursion on folder listings that repeat or
                        // form cycles.
                        if (checked_folder_ids.Contains(folder_id)) return;
                        checked_folder_ids.Add(folder_id);

                        sharePointFolderInfo? dbfi = Instance.SharepointGetFolderInfo(dbc, folder_id, projectHostName, projectSite);
                        if (string.IsNullOrEmpty(dbfi?.body)) return;

                        SPFolder folder = new AnswerFolderInfo(dbfi!.body!).folder;
                        if (folder.ListFolders != null)
                        {
                            foreach (SPFolder subFolder in folder.ListFolders)
                            {
                                keepFolderFiles(subFolder.id);
                            }
                        }
                        if (folder.ListFiles != null)
                        {
                            foreach (SPFile file in folder.ListFiles)
                            {
                                string name = GetCachedFileName(projectHostName, projectSite, file.UniqueId, file.UIVersion.ToString());
                                fileMap.Remove(name);
                            }
                        }
                    }
                }
                return ResultInfo.Ok;
            });

            project.cdesCache.try_transaction_rollback(dbc =>
            {
                // Files flagged mao are kept only where a cached folder without the mao flag lists
                // them. A flagged folder has already kept its files in the previous pass.
                List<sharePointFileInfo> files = dbc.Query<sharePointFileInfo>(
                    "SELECT file_info.file_id AS file_id FROM sharePointFileInfo file_info WHERE file_info.mao == ? AND file_info.host_name == ? AND file_info.site == ?",
                    true, projectHostName, projectSite);
                if (files != null && files.Count > 0)
                {
                    List<sharePointFolderInfo> folders = dbc.Query<sharePointFolderInfo>(
                        "SELECT folder_info.folder_id AS folder_id FROM sharePointFolderInfo folder_info WHERE folder_info.mao == ? AND folder_info.host_name == ? AND folder_info.site == ?",
                        false, projectHostName, projectSite);
                    if (folders != null && folders.Count > 0)
                    {
                        var mao_files = new HashSet<string>();
                        foreach (sharePointFileInfo fileInfo in files)
                        {
                            mao_files.Add(fileInfo.file_id);
                        }
                        foreach (sharePointFolderInfo folderInfo in folders)
                        {
                            keepMaoFiles(folderInfo.folder_id);
                        }

                        void keepMaoFiles(string folder_id)
                        {
                            sharePointFolderInfo? dbfi = Instance.SharepointGetFolderInfo(dbc, folder_id, projectHostName, projectSite);
                            if (string.IsNullOrEmpty(dbfi?.body)) return;

                            SPFolder folder = new AnswerFolderInfo(dbfi!.body!).folder;
                            if (folder.ListFiles == null) return;

                            foreach (SPFile file in folder.ListFiles)
                            {
                                if (mao_files.Contains(file.id))
                                {
                                    string name = GetCachedFileName(projectHostName, projectSite, file.UniqueId, file.UIVersion.ToString());
                                    if (fileMap.ContainsKey(name))
                                    {
                                        fileMap.Remove(name);
                                    }
                                }
                            }
                        }
                    }
                }
                return ResultInfo.Ok;
            });

            List<Marker> markers = GetProjectMarkers(project);
            project.cdesCache.try_transaction_rollback(dbc =>
            {
                foreach (Marker marker in markers)
                {
                    IEnumerable<Marker.CDELink> links = marker.GetCDELinksForDownloadForField();
                    if (links == null) continue;

                    foreach (Marker.CDELink link in links)
                    {
                        if (link == null || link.Provider != ExternalServiceName) continue;

                        string link_file_id = link.FileId;
                        sharePointFileInfo? dbfi = SharepointGetFileInfo(dbc, link_file_id, link.CompanyId, link.ProjectId);
                        if (dbfi != null && !string.IsNullOrEmpty(dbfi.body))
                        {
                            SPFile file = new AnswerFileInfo(dbfi.body!).file;
                            string name = GetCachedFileName(dbfi.host_name, dbfi.site, file.UniqueId, file.UIVersion.ToString());
                            if (fileMap.ContainsKey(name))
                            {
                                // Content linked from a marker in a done category is deleted at
                                // once when that setting is on. Its entry is still removed from
                                // the map, so the last pass does not check it again.
                                if (settings.UnloadClosedIssuesContent && Marker.api.Custom.IsCategoryDone(marker))
                                {
                                    GCItem item = fileMap[name];
                                    try
                                    {
                                        item.file.Delete();
                                    }
                                    catch (Exception _e)
                                    {
                                        Log.Write(_e.ToString());
                                    }
                                }
                                fileMap.Remove(name);
                            }
                        }
                    }
                }
                return ResultInfo.Ok;
            });

            project.cdesCache.try_transaction_rollback(dbc =>
            {
                foreach (KeyValuePair<string, GCItem> pair in fileMap)
                {
                    GCItem item = pair.Value;
                    bool remove = false;

                    List<sharePointFileInfo> infos = dbc.Query<sharePointFileInfo>(
                        "SELECT file_info.file_id AS file_id, file_info.body AS body, file_info.host_name AS host_name, file_info.site AS site, file_info.synced_at AS synced_at, file_info.opened_at AS opened_at FROM sharePointFileInfo file_info WHERE file_info.file_id == ?",
                        item.file_id);
                    uint.TryParse(item.host_name_id, out uint hostName_id);
                    uint.TryParse(item.site_id, out uint site_id);
                    // A cached file name carries only hashes of host name and site, so the
                    // matching row is found by hashing each candidate's host_name and site with
                    // the same seed, 0, and comparing them to the parsed ids. A row whose hashes
                    // differ belongs to another host or site with the same file_id.
                    sharePointFileInfo? dbfi = infos.Find(fi => vim.Hash.Int(fi.host_name, 0u) == hostName_id && vim.Hash.Int(fi.site, 0u) == site_id);

                    if (dbfi == null || dbfi.body == null)
                    {
                        remove = true;
                    }
                    else
                    {
                        var ans = new AnswerFileInfo(dbfi.body);
                        // A cached file whose version differs from the version now recorded in the
                        // file info is outdated, so it is deleted whatever its age or size.
                        if (ans.file.UIVersion != item.version_id)
                        {
                            remove = true;
                        }
                        else if (settings.cde.EnableMaxFileSize && item.file.Length > settings.cde.MaxFileSizeMB * 1024 * 1024)
                        {
                            remove = true;
                        }
                        else if (DbExtensions.IsDocsCleaningEnabled(settings.cde))
                        {
                            if (DbExtensions.IsShouldRemoveDocByLastOpeningDate(settings.cde, dbfi.opened_at))
                            {
                                remove = true;
                            }
                            else if (DbExtensions.IsShouldRemoveDocByLastSyncDate(settings.cde, dbfi.opened_at > dbfi.synced_at ? dbfi.opened_at : dbfi.synced_at))
                            {
                                remove = true;
                            }
                        }
                    }

                    if (remove)
                    {
                        try
                        {
                            item.file.Delete();
                        }
                        catch (Exception _e)
                        {
                            Log.Write(_e.ToString());
                        }
                        continue;
                    }

                    // Files that survive every check are only collected when a temp-size limit is
                    // on. The caller can then evict them by last_open. dbfi is non-null here
                    // because a null dbfi sets remove and reaches the continue above.
                    if (settings.cde.EnableMaxTempSize)
                    {
                        res.Add(new GCLastOpenFile
                        {
                            last_open = dbfi!.opened_at,
                            file      = item.file,
                        });
                    }
                }
                return ResultInfo.Ok;
            });
        }
    }


    public partial class SharePoint
    {
#if SHAREPOINT_LIBRARIES_CACHE_STEP // out of the build: a repeat of RequestLibraries in SharePoint.AttachSearchAndMAOTask.cs, the copy that requests the pages (its cache step is doAnswer_all, src/amazon/lib/CDE/SharePoint.Requests.cs)
        public void RequestLibraries(
            Project project,
            string hostName,
            Action<ResultInfo, AnswerLibraries?> answer,
            bool force_from_cache = false,
            bool answerToMainThread = true
        )
        {
            var url = "";

            void doAnswer(ResultInfo resInfo, AnswerLibraries? ansLibs)
            {
                // With force_from_cache set, nothing is written to the cache or read from it here,
                // and the result is passed on unchanged.
                if (CDEBase.IsProjectOk(project) && !force_from_cache)
                {
                    if (resInfo.IsOk)
                    {
						var cache = project.cdesCache;
                        cache.try_transaction_commit(dbc =>
                        {
                            var body = ansLibs!.ToJson();

							var dbLib = dbc.Table<sharePointLibraries>().Where(row => row.url == url).FirstOrDefault();
                            if (dbLib != null)
                            {
                                dbLib.body = body;
                                dbLib.updated_at = DateTime.UtcNow;
                                dbc.Update(dbLib);
                            }
                            else
                            {
                                dbLib = new sharePointLibraries
                                {
                                    url = url,
                                    body = body,
                                    updated_at = DateTime.UtcNow
                                };
                                dbc.Insert(dbLib);
                            }

                            return ResultInfo.Ok;
                        });
                    }
                    else if (useCache(resInfo))
                    {
                        var (ansLits, ansLibsRes) = loadFromLibraries();
                        ansLibs = ansLits;
                        // A cache read that fails replaces the network error. Otherwise the
                        // original error is kept alongside the cached libraries, so the caller
                        // knows the data is stale.
                        resInfo = ansLibsRes.IsOk ? resInfo : ansLibsRes;
                    }
                }

                if (answerToMainThread)
                {
                    MainThreadActions.Add(
                        () => answer(resInfo, ansLibs)
                    );
                }
                else
                {
                    answer(resInfo, ansLibs);
                }
            }
        }
#endif
    }

}
