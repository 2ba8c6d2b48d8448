using System;
using System.Threading.Tasks;
using System.IO;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using SQLite;
using ralveto;
using ShortId = ralveto.CDE.Asite.ShortId;
using Id = ralveto.CDE.Asite.Id;
using LogFlag = ralveto.Utils.GlobalConfig.LogFlag;

namespace amazon.lib.CDE
{
    public partial class Asite : CDEBase
    {
        /// <summary>The regions' API root, the host name in place of {0} (settable as Box's and Forge's roots are).</summary>
        public static string URL { get; set; } = "dms{0}.asite.com";

        static string GetUrl(string hostName)
        {
            // The host name is placed between "dms" and the service domain, and a scheme is added
            // if the result lacks one.
            var url = string.Format(URL, hostName);
            return url.Contains("://") ? url : EnsureHasSchema(url);
        }

        /// <summary>
        /// Callers must already hold a cache transaction.
        /// </summary>
        static Project.CDEsCache.asiteFileInfo AsiteGetFileInfo(SQLiteConnection dbc, ShortId id, string hostName = null, ShortId workspace = null) // need in transaction
        {
            return Project.CDEsCache.AsiteGetFileInfo(dbc, id, hostName, workspace);
        }

        public Task<(Project project, ResultInfo info, AnswerFileInfo answer)> RequestFileInfoAsync(Project project, Id file_id)
        {
            return RequestFileInfoAsync(project, (string)null, null, file_id);
        }
        
        public void RequestFileInfo(Project project, Id file_id, Action<Project, ResultInfo, AnswerFileInfo> answer, bool answerToMainThread = true)
        {
            var (hostName, workspace, resInfo) = CheckProjectHostNameAndWorkspace(project);
            if (!resInfo.IsOk)
            {
                answer(project, resInfo, null);
                return;
            }
            RequestFileInfo(project, hostName, workspace, file_id, answer, answerToMainThread);
        }

        public void RequestFileInfo(Project project, string hostName, ShortId workspace, Id file_id, Action<Project, ResultInfo, AnswerFileInfo> answer, bool answerToMainThread = true)
        {
            // The async request runs on the thread pool, and the answer is posted through Active.
            // It is delivered on the main thread only when answerToMainThread is set.
            Task.Run(async () =>
            {
                var (proj, resInfo, fileInfo) = await RequestFileInfoAsync(project, hostName, workspace, file_id).ConfigureAwait(false);

                Active.Add(() =>
                {
                    answer(proj, resInfo, fileInfo);
                }, answerToMainThread);
            });
        }
        
        async Task<(ResultInfo resInfo, string fullFileId)> GetFullFileId(Project project, string hostName, ShortId workspace, string fullFolderId, ShortId id)
        {
            var (_, resInfo, answer) = await RequestFolderFilesAsync(project, hostName, workspace, new Id(fullFolderId), true)
                                                .ConfigureAwait(false);
            if (!resInfo.IsOk)
                return (resInfo, null);
            foreach (var it in answer.Files)
            {
                // Files are matched on the short form of their document id. The full id of the
                // first match is returned.
                if (id == (ShortId)it.DocumentId)
                    return (ResultInfo.Ok, it.DocumentId);
            }
            // A folder listing that succeeds but does not contain the file yields Not_Found.
            return (new ResultInfo(Result.Not_Found), null);
        }
        
        // ***********************************************
        //                   Download file
        // ***********************************************

        public async Task<(Project project, ResultInfo info, AnswerFileInfo answer)> RequestFileInfoAsync(Project project, string hostName, ShortId workspace, Id file_id)
        {
            Log.Write(LogFlag.CDE, $"Asite.RequestFileInfoAsync [{file_id}]");

            // The file id is checked before the project, so an empty id is reported as
            // Bad_arguments even when the project is also invalid.
            if (Id.IsNullOrEmpty(file_id))
            {
                return (project, new ResultInfo(Result.Bad_arguments, "Asite.RequestFileInfo.file_id == null"), null);
            }
            
            if (!IsProjectOk(project, out var checkResInfo))
            {
                return (project, checkResInfo, null);
            }

            {
                var resInfo = CheckProjectHostNameAndWorkspace(project, ref hostName, ref workspace);
                if (!resInfo.IsOk)
                {
                    return (project, resInfo, null);
                }
            }

            var item = new File(file_id);

            {
                // The URL builder is resolved from the folder and document ids held in the file
                // id. A failure here is returned without making the file-info request.
                var (resInfo, builder) = await UrlBuilder.GetAsync(project, hostName, workspace, (ShortId)item.ParentFolderID, item.DocumentId, null).ConfigureAwait(false);
                if (!resInfo.IsOk)
                {
                    return Answer(resInfo);
                }

                return await new FileInfoRequest { owner = this, hostName = hostName, workspace = (string)workspace, project = project, item = item, builder = builder, useCache = useCache }.RequestFileInfoAsync().ConfigureAwait(false);
            }

            (Project project, ResultInfo info, AnswerFileInfo answer) Answer(ResultInfo resInfo, AnswerFileInfo answer = null)
            {
                return (project, resInfo, answer);
            }
        }

        /// <summary>
        /// Callers must already hold a cache transaction. The resulting path is the cache folder,
        /// then the service name, then the unique per-version file name.
        /// </summary>
        static string GetCachedFilePath(Project.CDEsCache cache, string hostName, ShortId workspace, ShortId file_id, ShortId file_version_id) // need in transaction
        {
            var item_path = GetCachedFileName(hostName, workspace, file_id, file_version_id); //item_path - unique
            var folder = Path.Combine(cache.Folder, ExternalServiceName);
            return Path.Combine(folder, item_path);
        }

        public static string GetCachedFilePath(Project project, Id file_id, ShortId file_version_id)
        {
            if (project == null)
            {
                throw new ArgumentNullException("project is null");
            }

            // The check result is not tested here. If the project's host or workspace cannot be
            // resolved, the path is built from whatever values were returned.
            var (hostName, workspace, resInfo) = CheckProjectHostNameAndWorkspace(project);
            return GetCachedFilePath(project.cdesCache, hostName, workspace, (ShortId)file_id, file_version_id);
        }

        public void RequestFileDownload(Project project, Id file_id, string version_id, 
                                        Action<Project, ResultInfo, string, Id, FileVersionShort, Project.CDEsCache.FileExt> answer,
                                        Project.CDELink.FileDownloadSrc src = Project.CDELink.FileDownloadSrc.log, 
                                        bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
        {
            var (hostName, workspace, resInfo) = CheckProjectHostNameAndWorkspace(project);
            if (!resInfo.IsOk)
            {
                answer(project, resInfo, null, null, null, null);
                return;
            }

            RequestFileDownload(project, hostName, workspace, file_id, version_id, answer, src, answerToMainThread, timeout, progress,
                                numAttemps, priority, max_size);
        }

        public Task<(Project project, ResultInfo info, string path, Id fileId, FileVersionShort version, Project.CDEsCache.FileExt fileExt)> RequestFileDownloadAsync(Project project, string hostName, ShortId workspace, Id file_id, string version_id, 
                                                                                                                                                                            Project.CDELink.FileDownloadSrc src = Project.CDELink.FileDownloadSrc.log, 
                                                                                                                                                                            int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
        {
            // This wraps the callback overload as a task. The answer is requested off the main
            // thread so that the task can be completed from a worker thread.
            TaskCompletionSource<(Project project, ResultInfo info, string path, Id fileId, FileVersionShort version, Project.CDEsCache.FileExt fileExt)> result = new TaskCompletionSource<(Project project, ResultInfo info, string path, Id fileId, FileVersionShort version, Project.CDEsCache.FileExt fileExt)>();
            Instance.RequestFileDownload(project, hostName, workspace, file_id, version_id, answer: (proj, resInfo, path, file, filever, fileext) => {
                    result.SetResult((proj, resInfo, path, file, filever, fileext));
                }, src: src, answerToMainThread: false, timeout: timeout, progress: progress,
                                numAttemps: numAttemps, priority: priority, max_size: max_size);
            return result.Task;
        }

        public void RequestFileDownload(Project project, string hostName, ShortId workspace, Id file_id, string version_id, 
                                        Action<Project, ResultInfo, string, Id, FileVersionShort, Project.CDEsCache.FileExt> answer,
                                        Project.CDELink.FileDownloadSrc src = Project.CDELink.FileDownloadSrc.log, 
                                        bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
        {
            Log.Write(LogFlag.CDE, $"Asite.RequestFileDownload [{file_id}]");

            if (!IsProjectOk(project, out var checkResInfo))
            {
                answer(project, checkResInfo, null, null, null, null);
                return;
            }

            {
                var resInfo = CheckProjectHostNameAndWorkspace(project, ref hostName, ref workspace);
                if (!resInfo.IsOk)
                {
                    answer(project, resInfo, null, null, null, null);
                    return;
                }
            }

            var request = new FileDownloadRequest { answer = answer, answerToMainThread = answerToMainThread, project = project, max_size = max_size, owner = this, hostName = hostName, workspace = workspace,
                src = src, timeout = timeout, progress = progress, numAttemps = numAttemps, priority = priority, file_id = file_id, version_id = version_id };

            // target version (none: the file's current one)
            if (version_id == null)
            {
                request.RequestVersionInfo(null, null);
                return;
            }

            RequestFileVersions(project, hostName, workspace, file_id, false, request.OnVersions, answerToMainThread: false, from_cache: false);
        }


        public override string GetCachedFilePath(Project.CDEsCache cdesCache, Project.CDELink link) 
        {
            string path = null;
            var cache = cdesCache;
            // The lookup runs inside a rollback-only transaction because the cache readers it
            // calls need one. Nothing is written here.
            cache.try_transaction_rollback(dbc => // получаем путь к закэшированному файлу по cкэшированному asiteFileInfo
            {
                var fileId = (ShortId)link.FileId;
                var fileInfo = AsiteGetFileInfo(dbc, fileId, link.CompanyId, (ShortId)link.ProjectId);
                // A path is built only when cached file info with a non-empty body exists.
                // Otherwise null is returned, and the version key comes from the cached body
                // rather than from the link.
                if (fileInfo != null && !string.IsNullOrEmpty(fileInfo.body))
                {
                    File file = new AnswerFileInfo(fileInfo.body, null).file;
                    path = GetCachedFilePath(cache, fileInfo.host_name, (ShortId)fileInfo.workspace, fileId, (ShortId)file.RevisionKey);
                }
                return ResultInfo.Ok;
            });
            return path;
        }

        public void RequestFileDownloadInt(Project project, string hostName, ShortId workspace, File item, FileVersionShort version, Action<Project, ResultInfo, string, Project.CDEsCache.FileExt> answer, Project.CDELink.FileDownloadSrc src = Project.CDELink.FileDownloadSrc.log, bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1)
        {
            var itemId = item.id;
            if (version == null)
                version = FileVersionShort.CreateFromFile(item);

            if (version.RevisionId == null)
            {
                return_error(new ResultInfo(Result.Bad_arguments, "Asite.RequestFileDownload.version.RevisionId == null"));
                return;
            }

            if (!IsProjectOk(project, out var resInfo))
            {
                return_error(resInfo);
                return;
            }

            {
                var __resInfo = CheckProjectHostNameAndWorkspace(project, ref hostName, ref workspace);
                if (!__resInfo.IsOk)
                {
                    return_error(__resInfo);
                    return;
                }
            }

            // The cache path is keyed by host, workspace, file id and version id, so each version
            // of a file gets its own cached file.
            string download_path = GetCachedFilePath(project.cdesCache, hostName, workspace, (ShortId)item.id, (ShortId)version.ID.ToString());
            {
                var directoryName = Path.GetDirectoryName(download_path);
                try
                {
                    // A missing folder is created. An existing cached file is reused only when it
                    // is non-empty; a zero-length file, which can be left by an interrupted
                    // download, falls through and is downloaded again.
                    if (!Directory.Exists(directoryName)) // create folder if not exist
                    {
                        Directory.CreateDirectory(directoryName);
                    }
                    else if (System.IO.File.Exists(download_path))
                    {
                        Log.Write($"RequestFileDownloadInt: file exist '{item.Name ?? (string)item.id}'");
                        if (new FileInfo(download_path).Length > 0)
                        {
                            return_success(download_path);
                            return;
                        }
                        Log.Write($"RequestFileDownloadInt: file size is zero. Try to re-download '{item.Name ?? (string)item.id}'");
                    }
                }
                catch (Exception e)
                {
                    // Filesystem errors while preparing the cache folder are turned into a result
                    // for the caller instead of propagating from this method.
                    var _resInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                    return_error(_resInfo);
                    return;
                }
            }

            // Without a recent connection the method fails at once with a connection error rather
            // than starting a request that cannot finish.
            if (!Web.LastConnected)
            {
                return_error(new ResultInfo(Result.Net_connection_error), true);
                return;
            }

            Asite.UrlBuilder.Get(project, hostName, workspace, (ShortId)item.ParentFolderID, item.DocumentId, version.RevisionId, (urlResInfo, builder) =>
            {
                if (!urlResInfo.IsOk)
                {
                    return_error(urlResInfo);
                    return;
                }

                RequestFileDownloadIntPrivate(builder);
            });

            // ************************
            void RequestFileDownloadIntPrivate(UrlBuilder builder)
            {
                Log.Write(LogFlag.CDE, $"Asite.RequestFileDownloadInt: item '{item.Name ?? (string)item.id}' download");

#if ASITE_DOWNLOAD_V2 // repeat of FileDownloadState.Download/OnDownloaded/Answer (Asite.InfoSearchDownloadRequests.cs), written for a web layer the tree does not hold
                var getFileRequestOptions = builder.BuildFileRequest(item.id, version.RevisionId);
                var headers = builder.BuildHeaders();
                Web.Instance.DownloadFileASync(getFileRequestOptions, download_path,
                    (HttpStatusCode statusCode, WebHeaderCollection Headers, string body, string err) =>
                    {
                        if (err != null)
                        {
                            return_error(GetResultFromResponseNoThrow(null, err, statusCode));
                            return;
                        }

                        try
                        {
                            // The version is stored in the project cache after the file is
                            // written. If that store throws, the caller gets an error even though
                            // the file is already on disk.
                            project.cdesCache.try_set_asite_file_version(item.id, version);
                            return_success(download_path);
                        }
                        catch (Exception e)
                        {
                            var exResInfo = RevisionControl.ProcessAsyncExceptionInfo(e);
                            return_error(exResInfo);
                        }
                    },
                    progress: progress, 
                    headers: headers, description: "GetAsiteFileVersion() " + item.DocumentId);
#else
                // the token, the revision's download and the answer as FileDownloadState (Asite.InfoSearchDownloadRequests.cs) runs them
                new FileDownloadState { project = project, item = item, hostName = hostName, workspace = workspace, version = version, src = src, answer = answer,
                    answerToMainThread = answerToMainThread, owner = this, progress = progress, numAttemps = numAttemps, priority = priority, download_path = download_path }
                    .OnDocumentIdRefreshed(ResultInfo.Ok, builder);
#endif
            }

            // **************
            void return_success(string _path = null)
            {
                // Only a .dwg extension, compared in lower case, is reported as dwg. Any other
                // extension, or a missing name, is reported as Ignore.
                answer(project, ResultInfo.Ok, _path ?? download_path, Path.GetExtension(item.Name)?.ToLower() == ".dwg" ? Project.CDEsCache.FileExt.dwg : Project.CDEsCache.FileExt.Ignore);
            }

            void return_error(ResultInfo? errResInfo = null, bool offline = false)
            {
                // Callers may pass null or an Ok result. Both are replaced with a Bad_arguments
                // "undefined" result so that an error answer never reports success.
                if (errResInfo == null || errResInfo.Value.IsOk) // no error description
                    errResInfo = new ResultInfo(Result.Bad_arguments, "undefined");

                answer(project, errResInfo.Value, null, null);
            }
            // ***************************
        }

        public void RequestLinkDownload2(Project project, vim.Marker.CDELink link, Action<Project, ResultInfo, string, string, FileVersionShort, Project.CDEsCache.FileExt> answer,
                                        Project.CDELink.FileDownloadSrc src = Project.CDELink.FileDownloadSrc.log, 
                                        bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
        {
            RequestLinkDownload(project, link, (prj, resultInfo, path, fileId, versionInfo, fileExt) =>
            {
                answer?.Invoke(prj, resultInfo, path, fileId, (FileVersionShort)versionInfo, fileExt);
            }, src, answerToMainThread, timeout, progress, numAttemps, priority, max_size);
        }
        public override void RequestLinkDownload(Project project, vim.Marker.CDELink link, Action<Project, ResultInfo, string, string, IVersionInfo, Project.CDEsCache.FileExt> answer,
                                        Project.CDELink.FileDownloadSrc src = Project.CDELink.FileDownloadSrc.log, 
                                        bool answerToMainThread = true, int timeout = 0, ProgressAsyncInterface progress = null, int numAttemps = -1, int priority = 1, long max_size = -1)
        {
            Log.Write(LogFlag.CDE, "Asite.RequestLinkDownload");

            // Links that belong to another provider, or that have an empty file id, are rejected
            // before any request is made.
            if (link.Provider != ExternalServiceName)
            {
                string errStr = $"Link provider '{link.FileId}' != 'asite'";
                return_(project, new ResultInfo(Result.Bad_arguments, errStr), null, null, null, null);
                return;
            }
            if (string.IsNullOrEmpty(link.FileId))
            {
                string errStr = $"File id is empty";
                return_(project, new ResultInfo(Result.Bad_arguments, errStr), null, null, null, null);
                return;
            }

            // The link's company id is used as the host name and its project id as the workspace.
            RequestFileDownload(project, link.CompanyId, (ShortId)link.ProjectId, Id.FromCDELink(link.FileId), link.VersionId, return_, src,
                answerToMainThread: false, timeout, progress, numAttemps, priority, max_size);

            // **************
            void return_(Project proj, ResultInfo resInfo, string path, Id fileId, Asite.FileVersionShort fileVersionShort, Project.CDEsCache.FileExt fileExt)
            {
                // The Id is turned into a string for the generic callback. A null id stays null.
                answer?.Invoke(proj, resInfo, path, fileId == null ? null : (string)fileId, fileVersionShort, fileExt);
            }
        }

        // ***********************************************
        //                  Folders
        // ***********************************************

        public Id GetFileFolderId(Id file_id)
        {
            // The folder id is the first part of the decomposed file id.
            return new Id(ralveto.CDE.Asite.DecomposeFileId((string)file_id).Item1);
        }

        public (Folder folder, ResultInfo info) GetCachedFolderByFileId(Project project, Id file_id)
        {
            Log.Write(LogFlag.CDE, "Asite.GetCachedFolderByFileId");

            if (Id.IsNullOrEmpty(file_id))
            {
                return (null, new ResultInfo(Result.Bad_arguments, "no file_id"));
            }

            if (!IsProjectOk(project, out var resInfo))
            {
                return (null, resInfo);
            }

            var (hostName, workspace, checkResInfo) = CheckProjectHostNameAndWorkspace(project);

            Folder returnFolder = null;
            // The result stays "file not found" with Result.None unless the folder is found (Ok)
            // or the cache transaction itself fails, in which case that failure is returned instead.
            resInfo = new ResultInfo(Result.None, "file not found");
            // The root folder from the cache is loaded into a temporary folder cache with a
            // lifetime of 60 * 1000. That cache is then used to find the folder that holds the
            // file.
            var cache_resInfo = project.cdesCache.try_transaction_rollback(dbc =>
            {
                var fileInfo_root = AsiteGetFolderInfo(dbc, (ShortId)RootFolderID, hostName, workspace);
                if (fileInfo_root != null)
                {
                    var answer = new FoldersCache();
                    answer.Set(workspace, new AnswerFolderInfo(fileInfo_root.body, 0), (long)60 * 1000);

                    Id folderId = GetFileFolderId(file_id);

                    if (!answer.TryGet((ShortId)folderId, out asiteDataListFolderVO folderFromCacheLocal))
                    {
                        Log.Write($"GetCachedFolderByFileId: no folder found (id={folderId})");
                    }
                    else
                    {
                        returnFolder = folderFromCacheLocal;
                        resInfo = ResultInfo.Ok;
                    }
                }
                else
                {
                    Log.Write("GetCachedFolderByFileId: no root folder");
                }
                return ResultInfo.Ok;
            });

            if (!cache_resInfo.IsSucceeded)
            {
                resInfo = cache_resInfo;
            }

            return (returnFolder, resInfo);
        }

        // ***********************************************
        //                  Requests
        // ***********************************************

        public async Task<(ResultInfo resInfo, AnswerWorkspaces projectsCache)> RequestWorkspacesAsync(string hostName)
        {
            Log.Write(LogFlag.CDE, "Asite.RequestWorkspaces");

            WorkspacesResult result = null;
            WorkspacesResult current;
            // Only one workspace-list request runs at a time. A request for a different host
            // cancels the pending one; a request for the same host waits on it and reuses its
            // result instead of calling the service again.
            lock (workspacesActionsLocker)
            {
                if (waitingWorkspacesResult != null && waitingWorkspacesResult.hostName != hostName)
                {
                    waitingWorkspacesResult.Cancel();
                    waitingWorkspacesResult= null;
                }

                if (waitingWorkspacesResult == null)
                {
                    waitingWorkspacesResult = new WorkspacesResult(hostName);
                }
                else
                {
                    result = waitingWorkspacesResult;
                    // The semaphore is created lazily by the first waiter, starting at zero. The
                    // request that owns the call releases it once the result is stored, so waiters
                    // block until then.
                    result.semaphoreSlim ??= new SemaphoreSlim(0);
                }
                current = waitingWorkspacesResult;
            }

            if (result != null)
            {
                try
                {
                    // A waiter whose shared request was cancelled, for example because another
                    // host was asked for meanwhile, gets a generic failure rather than the other
                    // host's data.
                    await result.semaphoreSlim.WaitAsync(result.context.CancellationToken).ConfigureAwait(false);
                    return (result.resultInfo, result.workspaces);
                }
                catch
                {
                    return (new ResultInfo(Result.Failure), null);
                }
            }

            var (resInfo, response) = await RequestApiAsync(hostName,  null, builder =>
                {
                    builder.requestString = GetUrl(hostName) + "/api/workspace/workspacelist";
                    return builder;
                }, current.context)
                .ConfigureAwait(false);

            var (_resInfo, _answer) = resInfo.IsOk
                ? ParseResponse(response, (body) => { return (ResultInfo.Ok, new AnswerWorkspaces(body)); }, nameof(ParseResponse))
                : (resInfo, null);

            // The pending slot is cleared only if it still holds this call's result object. If a
            // newer request for another host has replaced it, that request keeps the slot.
            lock (workspacesActionsLocker)
            {
                if (current == waitingWorkspacesResult)
                {
                    waitingWorkspacesResult = null;
                }
            }

            // The result fields are written before the release so that every woken waiter reads
            // the finished values. They are set outside the lock because waiters read them only
            // after the semaphore is signalled.
            current.resultInfo = _resInfo;
            current.workspaces = _answer;
            // Releasing with int.MaxValue wakes every waiter at once, however many joined. When
            // nobody waited, the semaphore is null and nothing is released.
            current.semaphoreSlim?.Release(int.MaxValue);

            return (_resInfo, _answer);
        }

        public void RequestWorkspaces(string hostName, Action<ResultInfo, AnswerWorkspaces> answer, bool answerToMainThread = true)
        {
            if (answer == null)
                return;

            Task.Run(async () =>
            {
                var (resInfo, cache) = await RequestWorkspacesAsync(hostName).ConfigureAwait(false);

                Active.Add(() =>
                {
                    answer(resInfo, cache);
                }, answerToMainThread);
            });
        }

        async Task<(ResultInfo resInfo, string workspaceFullId)> GetWorkspaceFullIdAsync(string hostName, ShortId id)
        {
            // This first lookup is done without the lock as a fast path. The same lookup is
            // repeated under the lock after the network call, because another caller may have
            // added the entry meanwhile.
            if (worksSpaceRemap.TryGetValue(id, out var result))
                return (ResultInfo.Ok, result);

            var (resInfo, answer) = await RequestWorkspacesAsync(hostName).ConfigureAwait(false);
            lock (worksSpaceRemapLocker)
            {
                if (worksSpaceRemap.TryGetValue(id, out result))
                    return (ResultInfo.Ok, result);

                // A failed workspace list is passed back unchanged. A successful list that lacks
                // the id ends as Permission_denied in AddWorkspaceToRemap.
                if (resInfo.IsOk)
                    return AddWorkspaceToRemap(id, answer.Workspaces);
                else
                    return (resInfo, null);
            }
        }

        /// <summary>
        /// Errors before a token refresh are treated as retryable and map to Ok. After a refresh,
        /// service error code 299 maps to Permission_denied and every other code to Net_fail.
        /// </summary>
        ResultInfo ParseError(AsiteResponceException ex, bool refreshPerformed, [CallerMemberName] string memberName = "")
        {
            Log.Write($"{(refreshPerformed?"Error at ":"try ")}{memberName}: ({ex}) code: {ex.ErrorCode}");
            if (refreshPerformed)
            {
                Log.Write($"{memberName}: asite error ({ex})");
                if(ex.ErrorCode == 299)
                    return new ResultInfo(Result.Permission_denied, null, ex);
                else
                    return new ResultInfo(Result.Net_fail, null, ex);
            }
            return ResultInfo.Ok;
        }
        
        (ResultInfo resInfo, string fullWorkspaceId) AddWorkspaceToRemap(ShortId workspaceId, IEnumerable<Workspace> workspaces)
        {
            foreach (var workspace in workspaces)
            {
                if ((ShortId)workspace.Id == workspaceId)
                {
                    Log.Write($"Remap workspaceId '{workspaceId}'->'{workspace.Id}'");
                    // The full workspace id is remembered under its short id, so later lookups for
                    // the same workspace skip the network.
                    worksSpaceRemap[workspaceId] = workspace.Id;
                    return (ResultInfo.Ok, workspace.Id);
                }
            }

            Log.Write($"workspaceId='{workspaceId}' not found at workspaces list. It may be unavailable for user");
            return (new ResultInfo(Result.Permission_denied, "Workspace not available"), null);
        }
        
        public Task<ResultInfo> RequestAttachCurrentProjectAsync(Workspace workspace)
        {
            TaskCompletionSource<ResultInfo> result = new TaskCompletionSource<ResultInfo>();
            RequestAttachCurrentProject(workspace, answer: resInfo => 
            {
                result.SetResult(resInfo);
            });
            return result.Task;
        }

        void RequestAttachCurrentProject(Workspace workspace, Action<ResultInfo> answer)
        {
            Log.Write(LogFlag.CDE, "Asite.RequestAttachCurrentProject");

            var project = vim.UserInfo.Project;
            if (!IsProjectOk(project, out var resInfo))
            {
                answer(resInfo);
                return;
            }

            var existingLinks = project.Params.ExternalLinks?.asite;

            // Attaching to the workspace that is already linked is rejected, so the existing link
            // is not rewritten.
            if (existingLinks != null && existingLinks.WorkspaceIdString == workspace.Id)
            {
                answer(new ResultInfo(Result.Bad_arguments, "project already attached to this workspace"));
                return;
            }

            // The region comes from the last login host. Without one, nothing can be attached.
            string regionId = GetLastLoginHostName();
            if (string.IsNullOrEmpty(regionId))
            {
                answer(new ResultInfo(Result.Bad_arguments, "no region specified"));
                return;
            }

            var regionName = this.RegionUIName;

            RequestAttachCurrentProject(null, answer,
                new ExternalLinksData()
                {
                    relatedId = ralveto.CDE.Asite.GetShortId(workspace.Id),
                    externalProjectName = workspace.Name,
                    externalCompanyName = regionName,
                    externalCompanyId = regionId,
                });
        }

        // ***********************************************
        //                   File Versions
        // ***********************************************
        public void RequestFileVersions(Project project, Id item_id, bool revertOrder, Action<Project, ResultInfo, AnswerItemVersions> answer, bool answerToMainThread = true, bool from_cache = false)
        {
            RequestFileVersions(project, null, null, item_id, revertOrder, answer, answerToMainThread, from_cache);
        }
        public void RequestFileVersions(Project project, string hostName, ShortId workspaceId, Id item_id, bool revertOrder, Action<Project, ResultInfo, AnswerItemVersions> answer, bool answerToMainThread = true, bool from_cache = false)
        {
            Task.Run(async () =>
            {
                var (proj, resInfo, versions) = await RequestFileVersionsAsync(project, hostName, workspaceId, item_id, revertOrder, from_cache).ConfigureAwait(false);

                Active.Add(() =>
                {
                    answer(proj, resInfo, versions);
                }, answerToMainThread);
            });
        }
        public async Task<(Project project, ResultInfo info, AnswerItemVersions answer)> RequestFileVersionsAsync(Project project, Id item_id, bool revertOrder, bool from_cache = false)
        {
            // Null host and workspace let the callee resolve both from the project.
            var (proj, resInfo, answer) = await RequestFileVersionsAsync(project, null, null, item_id, revertOrder, from_cache);
            return (proj, resInfo, answer);
        }
    }
}
