using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using ralveto;

namespace amazon.lib.CDE {
    public partial class SharePoint : CDEBase {
        public partial class TaskDownloadFilesMAO {
            /// <summary>
            /// Runs in four phases: check linked root folders, revalidate cached folders,
            /// revalidate cached files, then download every file left in mao_files. Each early
            /// return first calls doAnswer, so the caller always gets exactly one answer.
            /// </summary>
#if SHAREPOINT_API_V2 // out of the build: written against a web/cache API the tree does not hold (see README)
            public async Task<TaskDownloadFilesMAO.Res> DoAsync(Project project, Action<Project, Item, FileVersionShort, ResultInfo, Action<bool?>>? _requestSkip, ProgressAsyncInterface? _progress) {
                using var logStopwatch = ralveto.Utils.LogStopwatch.New("SharePoint.DownloadMAO", null, true, true, 10);
                this.project = project;
                this.requestSkip = _requestSkip;
                progress = _progress;
                var iok = CDEBase.IsProjectOk(project, out ResultInfo iAr_ok);
                if (iok == false) {
                    doAnswer(iAr_ok);
                    return task_res;
                }
                // A project with no linked shortcuts has nothing to prepare; this counts as
                // success, not failure.
                if (project.Params.ExternalLinks.sharepoint == null ||
                    project.Params.ExternalLinks.sharepoint.shortcuts == null ||
                    project.Params.ExternalLinks.sharepoint.shortcuts.Count == 0) {
                    doAnswer(new ResultInfo(Result.Ok));
                    return task_res;
                }
                string? hostName = null;
                string? site = null;
                // Host name and site are needed later by SetMAO when a vanished folder or file is
                // forgotten, so the task stops here if they cannot be resolved.
                var projHost_ok = CheckProjectHostNameAndSite(project, ref hostName, ref site);
                if (projHost_ok.IsOk == false) {
                    doAnswer(projHost_ok);
                    return task_res;
                }
                (Project?, ResultInfo, AnswerFolderInfo?) ReqFolderInfo = (null, ResultInfo.Ok, null);
                // Each request is repeated while checkAndRegister returns Retry; Exit ends the
                // whole task and any other result moves on to the next item.
                ResCheck res = ResCheck.Retry;
                foreach (vim.ProjectExternalLinks.Shortcut shortCut in project.Params.ExternalLinks.sharepoint.shortcuts) {
                    SPFolder root_folder = new(shortCut.path_id) {
                        Name = shortCut.name
                    };
                    while (true)
                    {
                        // Root folders are read with the cache allowed, while later revalidation
                        // passes noCache: true to get fresh answers.
                        ReqFolderInfo = await Instance.RequestFolderInfoAsync(project, shortCut.path_id, processed_folders.Contains(root_folder.id));
                        res = await checkAndRegister(root_folder, ReqFolderInfo);
                        if (res == ResCheck.Exit) {
                            return task_res;
                        }
                        if (res != ResCheck.Retry) {
                            // Only roots that answered Ok are recorded, and only once per id, so
                            // two shortcuts to the same folder do not add a duplicate key.
                            if (res == ResCheck.Ok && root_folder_ids.ContainsKey(root_folder.id) == false) {
                                root_folder_ids.Add(root_folder.id, new AnswerFolders(ReqFolderInfo.Item3!));
                            }
                            break;
                        }
                    };
                }
                // Without a reachable root folder no cached folder or file can be placed under
                // one, so the task ends with success.
                if (root_folder_ids.Count == 0) {
                    doAnswer(new ResultInfo(Result.Ok));
                    return task_res;
                }
                if (checkProgress(0) == false) {
                    return task_res;
                }
                if (project.IsDisposed) {
                    doAnswer(new ResultInfo(Result.ProjectDisposed, "Project disposed"));
                    return task_res;
                }
                var cache = project.cdesCache;
                List<ralveto.Project.CDEsCache.sharePointFolderInfo>? mao_folders = null;
                // Reading cached files and refreshing folder access times run in one transaction,
                // so a failure rolls back every lastAccessAt update made here.
                ResultInfo res_transaction = cache.try_transaction_rollback(cnn => {
                    static void addParam(System.Data.IDbCommand command, string name, object value) {
                        System.Data.IDbDataParameter parameter = command.CreateParameter();
                        parameter.ParameterName = name;
                        parameter.Value = value;
                        command.Parameters.Add(parameter);
                    }
                    DateTime trDateTime = DateTime.UtcNow;
                    // This also fills mao_files, which is later both the set of already known
                    // files and the final download list.
                    get_root_mao_files(cnn, out mao_files);
                    mao_folders = new List<ralveto.Project.CDEsCache.sharePointFolderInfo>();
                    if (mao_files != null) {
                        // A folder counts only if it was accessed within TTL_folder_days. For
                        // example, with a TTL of 30 days a folder last accessed 31 days ago is not
                        // selected, so it is not revalidated here.
                        var ttl = (trDateTime - TimeSpan.FromDays(SharePoint.TTL_folder_days)).ToString(SqlConstants.SqlSelectDateTimeFormat);
                        foreach (var itt in mao_files) {
                            // Files with no download entry for this project, or with no folder id,
                            // are ignored.
                            if (itt.Value.Download.fmi.TryGetValue(project.ID, out var downParam) == false) {
                                continue;
                            }
                            if (string.IsNullOrEmpty(downParam.folder_id)) {
                                continue;
                            }
                            string sqlSelect_folder = "SELECT folder_id, lastAccessAt FROM vec_shp_folder WHERE folder_id = @folder_id AND lastAccessAt >= @ttl;";
                            ralveto.Project.CDEsCache.sharePointFolderInfo? folderInfo;
                            using (System.Data.IDbCommand cmd = cnn.CreateCommand()) {
                                cmd.Transaction = cache.tr_t!;
                                cmd.CommandText = sqlSelect_folder;
                                addParam(cmd, "@folder_id", downParam.folder_id);
                                addParam(cmd, "@ttl", ttl);
                                using (System.Data.IDataReader r_mao_links = cmd.ExecuteReader()) {
                                    // No row means the folder is unknown or older than the TTL, so
                                    // it is neither refreshed nor revalidated.
                                    if (r_mao_links.Read() == false) {
                                        continue;
                                    }
                                    folderInfo = new ralveto.Project.CDEsCache.sharePointFolderInfo(r_mao_links[0].ToString());
                                }
                            }
                            // Refreshing lastAccessAt to the transaction time keeps a folder that
                            // is still in use inside the TTL window.
                            using (System.Data.IDbCommand cmdUp = cnn.CreateCommand()) {
                                cmdUp.Transaction = cache.tr_t!;
                                cmdUp.CommandText = "UPDATE vec_shp_folder SET lastAccessAt = @now WHERE folder_id = @folder_id;";
                                addParam(cmdUp, "@now", trDateTime.ToString(SqlConstants.SqlSelectDateTimeFormat));
                                addParam(cmdUp, "@folder_id", folderInfo.folder_id);
                                cmdUp.ExecuteNonQuery();
                            }
                            mao_folders.Add(folderInfo);
                        }
                    }
                    return new ResultInfo(Result.Ok);
                });
                if (res_transaction.IsOk == false) {
                    doAnswer(res_transaction);
                    return task_res;
                }
                if (mao_folders != null && mao_folders.Count > 0) {
                    Dictionary<string, Item> mao_folders_tmp = new Dictionary<string, Item>();
                    foreach (var itm in mao_folders) {
                        SPFolder fld = new SPFolder(itm.folder_id);
                        // The cached body is parsed only to get a display name for prompts; if
                        // parsing fails, the folder keeps just its id.
                        if (string.IsNullOrEmpty(itm.body) == false) {
                            try {
                                fld.Name = new AnswerFolderInfo(itm.body).folder.Name;
                            } catch {}
                        }
                        while (true)
                        {
                            ReqFolderInfo = await Instance.RequestFolderInfoAsync(project, itm.folder_id, processed_folders.Contains(itm.folder_id));
                            res = await checkAndRegister(fld, ReqFolderInfo);
                            if (res == ResCheck.Exit) {   // ExitTask
                                return task_res;
                            }
                            if (res != ResCheck.Retry) {
                                break;
                            }
                        }
                        // A skipped folder is removed from the offline set only when
                        // IsSkipCleanMAO judges the error to be lasting; otherwise it stays cached
                        // for a later run.
                        if (res == ResCheck.Skip) {
                            if (IsSkipCleanMAO(ReqFolderInfo.Item2)) {
                                Instance.SetMAO(project, hostName!, site!, folders: new List<string> { itm.folder_id }, null, false); // removed from the offline set
                            }
                            continue;
                        }
                        SharePoint.SPFolder imageFolder = ReqFolderInfo.Item3!.folder;
                        // A folder that no longer exists on the server is removed from the offline
                        // set.
                        if (imageFolder.Exists == false) {
                            Instance.SetMAO(project, hostName!, site!, folders: new List<string> { itm.folder_id }, null, false); // removed from the offline set
                            continue;
                        }
                        // Walks up through the parent folders until it reaches a folder already
                        // collected or the library root. The cached folder is queued only when a
                        // root is reached, and it is queued under its own id.
                        while (true) {
                            if (mao_folders_tmp.ContainsKey(imageFolder.id)) {
                                break;
                            }
                            if (imageFolder.IsRoot == true) {
                                mao_folders_tmp.Add(itm.folder_id, fld);
                                break;
                            }
                            // Without an id the chain cannot be followed, so the cached folder is
                            // forgotten.
                            if (imageFolder.id == null) {
                                Instance.SetMAO(project, hostName!, site!, folders: new List<string> { itm.folder_id }, null, false); // removed from the offline set
                                break;
                            }
                            while (true) {
                                ReqFolderInfo = await Instance.RequestFolderInfoAsync(project, imageFolder.ParentFolderId!, processed_folders.Contains(imageFolder.ParentFolderId!));
                                res = await checkAndRegister(new SharePoint.SPFolder(imageFolder.ParentFolderId!), ReqFolderInfo);
                                if (res == ResCheck.Exit) {   // ExitTask
                                    return task_res;
                                }
                                if (res != ResCheck.Retry) {
                                    break;
                                }
                            };
                            // A skipped parent leaves the cached folder unqueued but does not
                            // remove it.
                            if (res == ResCheck.Skip) {
                                break;
                            }
                            imageFolder = ReqFolderInfo.Item3!.folder;
                            if (imageFolder.Exists == false) {
                                Instance.SetMAO(project, hostName!, site!, folders: new List<string> { itm.folder_id }, null, false); // removed from the offline set
                                break;
                            }
                        }
                    }
                    if (mao_folders_tmp.Count > 0) {
                        foreach (KeyValuePair<string, Item> kvp in mao_folders_tmp) {
                            // A false result means the task has already been answered or
                            // cancelled, so it returns without answering again.
                            bool resProc = await processMAOFolderAsync(kvp.Value, hostName!, site!);
                            if (resProc == false) {
                                return task_res;
                            }
                        };
                    }
                }
                if (checkProgress(0.05f) == false) {
                    return task_res;
                }
                if (project.IsDisposed) {
                    doAnswer(new ResultInfo(Result.ProjectDisposed, "Project disposed"));
                    return task_res;
                }
                List<ralveto.Project.CDEsCache.sharePointFileInfo>? mao_files_db = null;
                res_transaction = cache.try_transaction_rollback(cnn => {
                    // Files gathered here may include ones already in mao_files; those are skipped
                    // below so they are not checked twice.
                    get_files_info_mao(cnn, atTime: DateTime.UtcNow, out mao_files_db);
                    return new ResultInfo(Result.Ok);
                });
                if (res_transaction.IsOk == false) {
                    doAnswer(res_transaction);
                    return task_res;
                }
                if (mao_files_db != null) {
                    mao_files ??= new Dictionary<string, SPFile>();
                    foreach (var itr in mao_files_db) {
                        if (mao_files.ContainsKey(itr.file_id)) {
                            continue;
                        }
                        SharePoint.SPFile file = new(itr.file_id);
                        if (string.IsNullOrEmpty(itr.body) == false) {
                            try {
                                SharePoint.AnswerFileInfo info = new SharePoint.AnswerFileInfo(itr.body);
                                file.Name = info.file.Name;
                            } catch {}
                        }
                        TaskFileInfo.Res fileInfoRes = default;
                        while (true) {
                            fileInfoRes = await new TaskFileInfo().DoAsync(project, hostName, site, itr.file_id);
                            res = await check(file, fileInfoRes);
                            if (res == ResCheck.Exit) {   // ExitTask
                                return task_res;
                            }
                            if (res != ResCheck.Retry) {
                                break;
                            }
                        }
                        if (res == ResCheck.Skip) {
                            if (IsSkipCleanMAO(fileInfoRes.resInfo)) {
                                Instance.SetMAO(project, hostName!, site!, folders: null, new List<string> { itr.file_id }, false); // removed from the offline set
                            }
                            continue;
                        }
                        // Walks up the parent chain until it meets a linked root folder; only
                        // files under a root are added to the download list.
                        string? parentId = fileInfoRes.file.file.ParentFolderId;
                        while (true) {
                            // Reaching the top without meeting a root means the file is no longer
                            // under any linked folder, so it is forgotten.
                            if (parentId == null) {
                                Instance.SetMAO(project, hostName!, site!, folders: null, new List<string> { itr.file_id }, false); // removed from the offline set
                                break;
                            }
                            if (root_folder_ids.ContainsKey(parentId)) {
                                mao_files.Add(itr.file_id, fileInfoRes.file.file);
                                break;
                            }
                            while (true) {
                                ReqFolderInfo = await Instance.RequestFolderInfoAsync(project, parentId, processed_folders.Contains(parentId));
                                res = await checkAndRegister(new SPFolder(parentId), ReqFolderInfo);
                                if (res == ResCheck.Exit) {   // ExitTask
                                    return task_res;
                                }
                                if (res != ResCheck.Retry) {
                                    break;
                                }
                            };
                            // After a skipped parent request the file is neither downloaded nor
                            // forgotten.
                            if (res == ResCheck.Skip) {
                                break;
                            }
                            parentId = ReqFolderInfo.Item3!.folder.ParentFolderId;
                        }
                    }
                }
                if (checkProgress(0.05f) == false) {
                    return task_res;
                }
                // The result starts as Ok; the first failure or cancellation written below
                // replaces it and later results do not overwrite it.
                task_res = new Res() { resInfo = ResultInfo.Ok };
                if (mao_files != null && mao_files.Count > 0) {
                    int count = mao_files.Count;
                    // Downloads share 90% of the overall progress, taken evenly from the Ok start.
                    // For example, with 4 files each one is worth 0.225.
                    float progress_max = 0.9f / count;
                    List<ListItem> items = new List<ListItem>(count);
                    // All callbacks (progress, completion and user cancel) only post to this
                    // queue. The loop below does all the work on one thread, so items and task_res
                    // are never touched concurrently.
                    using (BlockingCollection<QueueItem> queue = new BlockingCollection<QueueItem>()) {
                        if (progress != null) {
                            progress.AddCancelRequestListener(() => {
                                queue.Add(new QueueItem(QueueItem.Op.UserCancel, 0, ResultInfo.Ok));
                            });
                        }
                        int indx = 0;
                        foreach (KeyValuePair<string, SPFile> file in mao_files) {
                            // The index is copied so that each closure keeps its own value instead
                            // of the shared counter.
                            int currIndx = indx;
                            items.Add(
                                new ListItem(){
                                    file = file.Value,
                                    progress = new ProgressAsync((ProgressAsyncInterface prAsInterf) => {
                                        queue.Add(new QueueItem(QueueItem.Op.Progress, currIndx, ResultInfo.Ok));
                                    })
                                }
                            );
                            ++indx;
                        }
                        for (int i = 0; i < items.Count; ++i) {
                            // i2 gives each completion callback its own index; capturing i would
                            // give every callback the final loop value.
                            int i2 = i;
                            ListItem item = items[i2];
                            // mao_download
                            var fileDown = item.file as SharePoint.SPFile;
                            var fileVer = SharePoint.FileVersionShort.CreateFromFile(fileDown);
                            Instance.RequestFileDownloadInt(project, fileDown,
                                fileVer,
                                (Project prj, ResultInfo resInfo, string cacheDownDir, ralveto.Project.CDEsCache.FileExt cacheFile) => {
                                    queue.Add(new QueueItem(QueueItem.Op.End, i2, resInfo));
                                },
                                ralveto.Project.CDELink.FileDownloadSrc.MAO,
                                false, 0,
                                item.progress
                            );
                        }
                        // The loop ends only when every item is marked ended, so Take keeps
                        // waiting until each download has reported its End, including downloads
                        // that were cancelled.
                        bool processing = true;
                        while(processing) {
                            QueueItem qItem = queue.Take();
                            QueueItem.Op item = qItem.op;
                            switch (item) {
                                case QueueItem.Op.End: {
                                    items[qItem.indx].ended = true;
                                    if (qItem.resInfo.IsOk == false) {
                                        // Cancellations are never offered for skip or retry. A
                                        // prompt result of true means skip, null means retry, and
                                        // false keeps the error.
                                        if ((qItem.resInfo.res != Result.Cancelled) && (requestSkip != null)) {
                                            bool? resSkip = await requestSkipAsync(items[qItem.indx].file, SharePoint.FileVersionShort.CreateFromFile(items[qItem.indx].file as SharePoint.SPFile), qItem.resInfo);
                                            if (resSkip == true) {
                                                // Task skip
                                                if (CDEBase.IsSkipCleanMAO(qItem.resInfo)) {
                                                    Instance.SetMAO(project, hostName!, site!, folders: null, files: new List<string> { items[qItem.indx].file.id }, false); // removed from the offline set
                                                }
                                                // A skipped file counts as a success and as fully
                                                // done, so the task still succeeds.
                                                qItem.resInfo = ResultInfo.Ok;
                                                items[qItem.indx].progress.set(1);
                                            } else if (resSkip == null) {
                                            // Task Repeat
                                                int repeatIndx = qItem.indx;
                                                var item1 = items[repeatIndx];
                                                item1.ended = false;
                                                item1.progress.set(0);
                                                item1.progress.TaskEnded = false;
                                                var fileDown1 = item1.file as SharePoint.SPFile;
                                                var fileVer1 = SharePoint.FileVersionShort.CreateFromFile(fileDown1);
                                                Instance.RequestFileDownloadInt(project, fileDown1,
                                                    fileVer1,
                                                    (Project prj, ResultInfo resInfo, string cacheDownDir, ralveto.Project.CDEsCache.FileExt cacheFile) => {
                                                        queue.Add(new QueueItem(QueueItem.Op.End, repeatIndx, resInfo));
                                                    },
                                                    ralveto.Project.CDELink.FileDownloadSrc.MAO,
                                                    false, 0,
                                                    item1.progress
                                                );
                                            }
                                        }
                                        // After a retry the item is not ended, so its failure is
                                        // not recorded.
                                        if (items[qItem.indx].ended) {
                                            if (task_res.resInfo.IsOk) {
                                                task_res.resInfo = qItem.resInfo;
                                                // The first real failure asks all other downloads to
                                                // cancel, so the task ends quickly.
                                                if (task_res.resInfo.IsOk == false) {
                                                    foreach (var it in items) {
                                                        it.progress.CancelRequest();
                                                    }
                                                }
                                            }
                                        }
                                    } else {
                                        items[qItem.indx].progress.set(1);
                                    }
                                    {
                                        // Ended items are counted again on every End event. Items
                                        // that are retried drop out of the count until they finish
                                        // again.
                                        int tEnded = 0;
                                        foreach (ListItem it in items) {
                                            if (it.ended) {
                                                ++tEnded;
                                            }
                                        }
                                        if (tEnded == items.Count) {
                                            processing = false;
                                        }
                                    }
                                    break;
                                }
                                case QueueItem.Op.Progress: {
                                    // Progress stops being reported once the task has failed or
                                    // been cancelled.
                                    if (task_res.resInfo.IsOk != false && progress != null) {
                                        float progressAll = 0;
                                        int operation = 0;
                                        long operationCurr = 0;
                                        long operationMax = 0;
                                        long itemCurr = 0;
                                        long itemMax = 0;
                                        foreach (ListItem it in items) {
                                            progressAll += it.progress.Get();
                                            // The operation kind is taken from the last item; the
                                            // current and maximum amounts are summed over all
                                            // items.
                                            operation = it.progress.GetOperation(out itemCurr, out itemMax);
                                            operationCurr += itemCurr;
                                            operationMax += itemMax;
                                        }
                                        progressAll *= progress_max;
                                        // Adds 0.1, the 0.05 plus 0.05 reached by the two earlier
                                        // checkpoints, so progress runs from 0.1 to 1.0.
                                        progressAll += 0.1f;
                                        // Updates smaller than 0.01 are dropped to avoid flooding
                                        // the progress listener.
                                        if (Math.Abs(progress.Get() - progressAll) > 0.01f) {
                                            progress.setOperation(operation, operationCurr, operationMax);
                                            progress.set(progressAll);
                                        }
                                    }
                                    break;
                                }
                                case QueueItem.Op.UserCancel: {
                                    // Cancelling only takes effect while the task is still Ok, so
                                    // an earlier failure is kept and cancel requests are not sent
                                    // twice.
                                    if (task_res.resInfo.IsOk != false) {
                                        task_res.resInfo = new ResultInfo(Result.Cancelled);
                                        foreach (ListItem it in items) {
                                            it.progress.CancelRequest();
                                        }
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
                doAnswer(task_res.resInfo);
                return task_res;
            }
#else
            public async Task<TaskDownloadFilesMAO.Res> DoAsync(Project project, Action<Project, Item, FileVersionShort, ResultInfo, Action<bool?>>? _requestSkip, ProgressAsyncInterface? _progress)
            {
                return new TaskDownloadFilesMAO.Res { project = project, resInfo = new ResultInfo(Result.Error_CDE_NotSupported, "not available in this build") };
            }
#endif
        }
    }
}
