/*
 * Manages cloud projects. It clears a project's local caches, commits new or changed projects to
 * the server, and hands local projects to a scheduler service for cloud conversion. It also turns
 * exceptions into ResultInfo codes. Try wraps a synchronous operation: each exception goes through
 * Translate, NoConnections results are retried with exponential backoff, and any other failure
 * goes to TryPostReport. ProcessAsyncExceptionInfo gives async callers the same
 * translate-and-report step. TryPostReport shares crashInfo, sendedMessages, logJournal and
 * Log.LineMarker across calls, so reports are throttled, deduplicated and continue from where the
 * last sent log ended.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using vim;

using ralveto;
using vim.AppOp;
using amazon.lib.WebStorage;
using System.Threading.Tasks;
using System.Threading;

namespace amazon.lib
{
    using DorviLin;
    using AccessLevel = ProjectAccess;

    public static partial class RevisionControl
    {
        public static SharedOnlineLogoutDelegate sharedOnlineLogoutDelegate;
        public static SharedOnlineLogin2faDelegate sharedOnlineLogin2faDelegate;
        public static SharedOnline2faDelegate sharedOnline2faDelegate;
        public static SharedOnlineSSODelegate sharedOnlineSSODelegate;
        public static SharedOnlineLoginFinishDelegate sharedOnlineLoginFinishDelegate;

        static RequestCheckState requestUpdateUserCapsInfoState;
        static RequestCheckState requestCheckTicketState;
        static SsoState ssoState; 
        static SsoLicenseState ssoLicenseState; 


        static ICloudProjectClient _cloudProjectClient;

        public static Action<ralveto.Project> OnProjectPropsChanged;

        public static string cloudProjectsPath;
        static bool isInitLastCacheUpdates;
        public static Func<string, bool> ExternalCheckLocalStorageFolder;
        /// <summary>
        /// Cache behind IsSPCoreAvalable: the first field holds the answer and the second records
        /// that the lookup has already run.
        /// </summary>
        static bool isSPCoreAvalable;
        static bool isSPCoreAvalableChecked;

        /// <summary>
        /// Whether the scene processor (SPCore) is with the hub; asked once, then the answer is kept.
        /// </summary>
        public static bool IsSPCoreAvalable()
        {
            // The checked flag, not the answer, gates the lookup. A false answer is kept for the
            // rest of the process, including one given while ServiceClient.Singleton was still
            // null.
            if (!isSPCoreAvalableChecked)
            {
                isSPCoreAvalable = ServiceClient.Singleton?.FindApp((x) => x.config.appname == "SceneProcessor") != null;
                isSPCoreAvalableChecked = true;
            }
            return isSPCoreAvalable;
        }

        public static async Task ProjectLocalToCloudAsync(vim.AppOp.Context ctx, ralveto.Project project)
        {
            var projectReference = project.GetProjectReference();
            // A project with no file path has nothing local to move, so the method returns
            // quietly.
            if (string.IsNullOrEmpty(projectReference.FilePath))
                return;


            // The header supplies the project's uuid, which goes into the scheduler request along
            // with the local path.
            var (resInfo, localProject) = await ClouderProject.GetHeaderAsync(ctx, projectReference).ConfigureAwait(false);
            if (!resInfo.IsOk)
            {
                Log.Write(resInfo.ToString());
                return;
            }

            // The conversion is done by the scheduler service app. It is found by its app type,
            // and the method only logs and returns when no such app is running.
            var appScheduler = ServiceClient.Singleton.FindApp((x) => x.config.type == AppType.SchedulerService);
            if (appScheduler == null)
            {
                Log.Write("ProjectLocalToCloudAsync: Scheduler not found");
                return;
            }

            var schedulerService = RPC.GetClient<ISchedulerLocalToCloud>();
            var arg = new LocalToCloudArgs()
            {
                filePath = project.ProjectPath,
                uuid = localProject.uuid,
            };

            // The scheduler app is passed as the target of the RPC call. The local file path and
            // the uuid read from the header travel in LocalToCloudArgs.
            var (rpcResult, result) = await schedulerService.RequestLocalToCloudAsync(appScheduler, appScheduler, ctx, arg).ConfigureAwait(false);
        }



        public static ClearCacheResults ClearCaches(ralveto.ProjectReference projectReference, ClearCacheOptions options)
        {
            // Every result starts as Ok, so any step the options leave out reports success to the
            // caller.
            ClearCacheResults ret = new ClearCacheResults
            {
                Delete = ResultInfo.Ok,
                ClearDB = ResultInfo.Ok,
                ClearExportSettings = ResultInfo.Ok,
                ClearContent = ResultInfo.Ok,
                ClearCDEsDB = ResultInfo.Ok,
                ClearCDEsContent = ResultInfo.Ok,
                ClearMarkerssDB = ResultInfo.Ok,
                ClearMarkesContent = ResultInfo.Ok,
            };

            // Without a folder name there is nothing on disk. All results stay Ok, and
            // projectsListDoClearCache is not called either.
            if (string.IsNullOrEmpty(projectReference.FolderName))
                return ret;

            Log.Write(string.Format("{0}.{1} {2}", "Project", "ClearCaches", projectReference));

            var dir_path = ralveto.ProjectReference.MakeProjectDir(projectReference.FolderName);

            // Delete removes the whole project folder and takes precedence over every other
            // option; besides the folder, only the marker caches are cleared.
            if (options.Delete)
            {
                // delete project's catalog
                if (Directory.Exists(dir_path))
                {
                    try
                    {
                        Directory.Delete(dir_path, true);
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                        // One failure is stamped on Delete and on the DB, content and CDE results,
                        // because all of them lived in that folder. The export-settings and marker
                        // results keep their own values.
                        ResultInfo resInfo = ResultInfo.FromException(e);
                        ret.Delete = resInfo;
                        ret.ClearDB = resInfo;
                        ret.ClearContent = resInfo;
                        ret.ClearCDEsDB = resInfo;
                        ret.ClearCDEsContent = resInfo;
                    }
                }

                // markers
                MarkerAPI.ClearCache(projectReference, true, true, out ret.ClearMarkerssDB, out ret.ClearMarkesContent);
            }
            else
            {
                // Clear viewer revisions
                if (options.ClearContent)
                {
                    try
                    {
                        using (ralveto.Project project = ralveto.Project.OpenRawFolderStorage(projectReference.FilePath))
                        {
                            // Viewer revisions are dropped through the project storage first. The
                            // file sweep below runs only when this succeeded.
                            ret.ClearContent = project.clearViewerRevision();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                        ret.ClearContent = ResultInfo.FromException(e);
                    }

                    if (ret.ClearContent.IsOk)
                    {
                        // 'db_path_files' contains full paths of db files to prevent them from deleting.
                        // DB files are handled separately.
                        HashSet<string> db_path_files = new HashSet<string>();
                        // The variable is declared as null first so the lambda can refer to itself
                        // and recurse into subfolders.
                        Func<DirectoryInfo, bool> clear = null;
                        // Subfolders named ".cde" are skipped at every level. The CDE cache is
                        // cleared separately by CDEsCache.Clear further down.
                        string excluderDir = ".cde";
                        // Holds the last exception seen during the sweep and becomes ClearContent.
                        // It stays Ok only if every deletion succeeded.
                        ResultInfo resInfo = ResultInfo.Ok;

                        clear = (folder) =>
                        {
                            // The lambda returns true only when the folder ends up with no files
                            // and no subfolders left. That is the caller's cue that the folder
                            // itself may be deleted.
                            var ret = true;

                            // delete all files except the DB files; skip the ".cde" folder
                            var arr_x = folder.GetFiles();
                            if (arr_x != null)
                            {
                                foreach (var x in arr_x)
                                {
                                    var name = x.Name;
                                    if ("." == name || ".." == name)
                                        continue;

                                    // The full path is normalized and lower-cased the same way as
                                    // the entries in db_path_files, so the lookup ignores case
                                    // differences.
                                    var fn = Path.GetFullPath(x.FullName).ToLowerInvariant();

                                    // A protected DB file stays behind, so this folder is not
                                    // empty. Reporting false keeps the folder from being deleted.
                                    if (db_path_files.Contains(fn))
                                    {
                                        ret = false;
                                        continue;
                                    }

                                    try
                                    {
                                        // The read-only attribute is cleared first, since deleting
                                        // a read-only file throws.
                                        if (x.IsReadOnly)
                                            x.IsReadOnly = false;
                                        x.Delete();
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Write(e.ToString());
                                        resInfo = ResultInfo.FromException(e);
                                        ret = false;
                                    }
                                }
                            }

                            var arr_d = folder.GetDirectories();
                            if (arr_d != null)
                            {
                                foreach (var x in arr_d)
                                {
                                    var name = x.Name; 
                                    if ("." == name || ".." == name || 
                                        string.Equals(excluderDir, name) )
                                        continue;
                                    // A subfolder is deleted only after its recursive sweep
                                    // returned true. The parameterless Delete is not recursive and
                                    // throws if anything is still inside.
                                    if (clear(x))
                                    {
                                        try
                                        {
                                            x.Delete();
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Write(e.ToString());
                                            resInfo = ResultInfo.FromException(e);
                                            ret = false;
                                        }
                                    }
                                    else
                                    {
                                        // A subfolder that could not be emptied makes its parent
                                        // non-empty too, so the false result propagates up to the
                                        // root.
                                        ret = false;
                                    }
                                }
                            }

                            return ret;
                        };

                        // initialize exception for DB files (with full path and lower case)
                        db_path_files.Add(Path.GetFullPath(Path.Combine(dir_path, ".db5")).ToLowerInvariant());
                        db_path_files.Add(Path.GetFullPath(Path.Combine(dir_path, ".db5-shm")).ToLowerInvariant());
                        db_path_files.Add(Path.GetFullPath(Path.Combine(dir_path, ".db5-wal")).ToLowerInvariant());
                        db_path_files.Add(Path.GetFullPath(Path.Combine(dir_path, ".db5-journal")).ToLowerInvariant());

                        // The protected names are .db5 and its -shm, -wal and -journal companions
                        // directly in the project folder. While they remain, the root is never
                        // reported empty and is kept.
                        clear(new DirectoryInfo(dir_path));

                        // The sweep's overall success comes only from resInfo; the boolean
                        // returned by clear is not what decides it.
                        ret.ClearContent = resInfo;
                    }
                }

                // CDE cache
                ralveto.Project.CDEsCache.Clear(projectReference, options.ClearCDEsDB, options.ClearCDEsContent, out ret.ClearCDEsDB, out ret.ClearCDEsContent);

                // markers
                MarkerAPI.ClearCache(projectReference, options.ClearMarkerssDB, options.ClearMarkesContent, out ret.ClearMarkerssDB, out ret.ClearMarkesContent);

                // Clear DB
                if (options.ClearDB)
                {
                    // The DB is cleared after the content, CDE and marker caches. The storage is
                    // opened again for this, and clearDB is told whether to keep the export
                    // settings.
                    try
                    {
                        using (ralveto.Project project = ralveto.Project.OpenRawFolderStorage(projectReference.FilePath))
                        {
                            ret.ClearDB = project.clearDB(options.KeepExportSettings);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                        ret.ClearDB = ResultInfo.FromException(e);
                    }

                    // When export settings are not kept, they went away together with the DB, so
                    // their result mirrors ClearDB.
                    if (!options.KeepExportSettings)
                        ret.ClearExportSettings = ret.ClearDB;
                }
                else if (!options.KeepExportSettings)
                {
                    // Without a DB clear, dropping export settings is done on its own through
                    // clearImportLocals.
                    try
                    {
                        using (ralveto.Project project = ralveto.Project.OpenRawFolderStorage(projectReference.FilePath))
                        {
                            ret.ClearExportSettings = project.clearImportLocals();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                        ret.ClearExportSettings = ResultInfo.FromException(e);
                    }
                }
            }

            // The project-list cache is cleared for every reference with a folder name, whether or
            // not any step above failed.
            projectsListDoClearCache(projectReference, options);

            return ret;
        }

        /// <summary>
        /// BIM37
        /// Deletes project caches and renders it brand new
        /// </summary>
        public static bool DeleteCaches(ralveto.ProjectReference projectReference)
        {
            // Only Delete is set, and the Delete branch ignores the other flags. The bool reflects
            // only the folder deletion: a failed marker clear still yields true.
            ClearCacheResults clearCacheResults = ClearCaches(projectReference, new ClearCacheOptions { Delete = true });
            return clearCacheResults.Delete.IsOk;
        }

        static async Task<ResultInfo> CommitAsync(vim.AppOp.Context ctx, IProgressReporter pr, bool bNew, ClouderProject project,
            string licenseIdForNewProject = null, bool checkPermissions = true)
        {
            // Unexpected is the fallback result; every path that finishes normally overwrites it.
            ResultInfo res = new ResultInfo(Result.Unexpected);

            // The stopwatch times the whole commit, including project creation and any rollback of
            // a failed new project.
            using (var _ = new ralveto.Utils.LogStopwatch(string.Format("Commit : path [{0}]", project.ProjectPath)))
            {
                pr?.Report(new ProgressReporterCmd().CustomOperation(ProgressCustomOperation.Prepare));

                double timestamp = ConvertToUnixTimestamp(DateTime.UtcNow);
                var SSiD = timestamp.ToString();

                CredentialsProvider credentials = null;

                // A new project first gets a remote record and then its first upload. An existing
                // one only uploads changes.
                if (bNew)
                {
                    Start("checkin", project.Name);

                    (res, credentials) = await createNewProject(ctx, project, licenseIdForNewProject).ConfigureAwait(false);
                    // If creation fails, nothing remote exists to undo, so the failure is returned
                    // directly.
                    if (!res.IsOk)
                        return res;

                    // Local-storage projects get their bucket folder under the local storage path.
                    // For example, path "D:\Store" and bucketName "123" give "D:\Store\123".
                    if (project.IsLocalStorage)
                    {
                        try
                        {
                            var path = System.IO.Path.Combine(project.Params.GetLocalStoragePath(), project.Params.bucketName);
                            System.IO.Directory.CreateDirectory(path);
                        }
                        catch (Exception e)
                        {
                            Log.Write(e.ToString());
                            // A failure here becomes a LocalStorage result. That skips the upload
                            // and triggers the remote removal below.
                            res = new ResultInfo(Result.LocalStorage, null, e);
                        }
                    }

                    if (res.IsOk)
                    {
                        // The upload runs through CommitProcessAsync with the credentials from
                        // creation; these are null for local-storage projects.
                        res = await ClientFactory.CommitProcessAsync(project, credentials, () => project.PutNewProject4UpdateUploaderStats(ctx, pr, checkPermissions),
                             "PutNewProject4").ConfigureAwait(false);

                        if (res.IsOk)
                        {
                            (ResultInfo resInfo, ClouderProjectInfo clouderProject) = await ClouderProject.GetHeaderAsync(ctx, project.GetProjectReference()).ConfigureAwait(false);
                            // The header is read back after the upload so the local params take
                            // the permissions, license, marker tags and external links the server
                            // assigned.
                            res = resInfo;
                            if (res.IsOk)
                            {
                                project.Params.Permissions = clouderProject.Permisions;
                                project.Params.license_id = clouderProject.license_id;
                                project.Params.license_role = clouderProject.license_role;
                                // Each update call follows the fields it depends on: permissions
                                // after Permissions and the license fields, external links after
                                // ExternalLinks.
                                project.updateProjectParamPermisions();
                                project.Params.markerTags = clouderProject.markerTags;
                                project.Params.ExternalLinks = clouderProject.ExternalLinks;
                                project.updateProjectExternalLinks();
                            }
                        }
                    }

                    // Any failure after creation leads to removing the remote record. The outcome
                    // of the removal is not checked, and res still carries the original failure,
                    // which is what gets returned.
                    if (!res.IsOk)
                    {
                        // remove remote project.
                        // prevent of project recreation in plugins (Revit, Bentley, NW)
                        CancellationTokenSource extraCT = null;
                        // The removal must reach the server even if the caller already cancelled.
                        // So the context gets a fresh token that expires after 3 seconds, and the
                        // context keeps that token afterwards.
                        if (ctx.CancellationToken.IsCancellationRequested)
                        {
                            extraCT = new CancellationTokenSource(3_000);
                            ctx.CancellationToken = extraCT.Token;
                        }

                        var (_, resultJson) = await Web.RequestTryAsync(ctx, Web.Methods.projectRemove, Web.PROJECT_ID_TAG,
                            project.Params.bucketName);

                        resultJson?.Dispose();

                        extraCT?.Dispose();

                        // The ids are cleared so the local project no longer refers to the removed
                        // remote one.
                        project.Params.bucketName = null;
                        project.Params.uuid = null;
                    }
                }
                else
                {
                    Start("commit", project.Name);


                    // With no change on the viewer branch, the commit succeeds without any network
                    // call.
                    if (!project.is_viewer_branch_changed())
                        return ResultInfo.Ok;

                    // The project's stored cloud storage must match the one in use now; otherwise
                    // the commit stops with CredentialsCloudStorageDismatch.
                    if (!Web.CheckSameCloudStorage(project.Params.cloudStorage))
                    {
                        return new ResultInfo(Result.CredentialsCloudStorageDismatch);
                    }

                    (ResultInfo resInfo, ClouderProjectInfo clouderProject) clouderProjectResult =
                        await ClouderProject.GetHeaderAsync(ctx, project.GetProjectReference()).ConfigureAwait(false);

                    if (!clouderProjectResult.resInfo.IsOk)
                        return clouderProjectResult.resInfo;

                    // The access level comes from the server header, not from the local params.
                    AccessLevel accessLevel = clouderProjectResult.clouderProject.accessLevel;
                    // Below upload access, the method returns a Success result carrying a message.
                    // Callers therefore see no error, and nothing is uploaded.
                    if (accessLevel < AccessLevel.upload) // security for integration with revit
                    {
                        string canNotCommitMsg = "You have no rigth to commit changes";
                        return new ResultInfo(Result.Success, canNotCommitMsg);
                    }

                    // Credentials are fetched only for cloud storage. Local-storage projects
                    // continue with null credentials.
                    if (!project.IsLocalStorage)
                    {
                        (res, credentials) = await CredentialsProvider.GetAsync(ctx, project).ConfigureAwait(false);
                        if (!res.IsOk)
                        {
                            Log.Write($"CommitAsync: IdentificationFailed failed. Result: {res}");
                            return res;
                        }
                    }

                    // The local storage path is checked after the credentials and before the
                    // upload starts.
                    ResultInfo resultInfo = CheckLocalStoragePath(project);
                    if (!resultInfo.IsOk)
                        return resultInfo;

                    // For an existing project the upload uses PutProjectUpdateUploaderStats
                    // instead of the new-project variant, but goes through the same
                    // CommitProcessAsync wrapper.
                    res = await ClientFactory.CommitProcessAsync(project, credentials, () => project.PutProjectUpdateUploaderStats(ctx, pr, checkPermissions), "PutProject")
                                             .ConfigureAwait(false);
                }
            }

            return res;
        }


        private static async Task<(ResultInfo, CredentialsProvider)> createNewProject(Context ctx, ClouderProject project, string licenseId)
        {
            ResultInfo res = new ResultInfo(Result.Unexpected);

            // An empty local storage path marks a cloud-hosted project. It also sets is_local in
            // the request: "true" only when a path is present.
            string localStorage = project.Params.GetLocalStoragePath();

            Web.ResultJson resultJson = null;

            (res, resultJson) = await Web.RequestTryAsync(ctx, Web.Methods.projectCreate, "title", project.Title, "madeby", "0",
                "local_path", localStorage,
                "is_local", string.IsNullOrEmpty(localStorage) ? "false" : "true",
                "license_id", licenseId).ConfigureAwait(false);

            CredentialsProvider credentials = null;
            // Both a successful request and a response body are needed. Otherwise user_info
            // records that project.create failed.
            if (res.IsOk && (resultJson != null))
            {
                // The JSON document is disposed when this block ends, so the id and uuid are
                // copied into strings inside it.
                using (resultJson.Document)
                {
                    JsonElement x = resultJson.Data;

                    // The numeric id becomes the bucket name as a decimal string; for example, id
                    // 4711 gives "4711".
                    string bucketName = ((int)((JsonElementDefault)x)["id"]).ToString();
                    string puuid = (string)((JsonElementDefault)x)["uuid"];

                    // The cloud storage param is updated in place, before any regional endpoint is
                    // applied.
                    Web.UpdateCloudStorageParam(ref project.Params.cloudStorage);
                    // When the response names a region, the client endpoint is switched to it. A
                    // failure there is translated and possibly reported by
                    // ProcessAsyncExceptionInfo and returned with no credentials.
                    if (x.TryGetValue("Region", out string region))
                    {
                        try
                        {
                            Client.settings.ApplyEndpoint(region, default);
                        }
                        catch (Exception e)
                        {
                            Log.Write(e.ToString());
                            return (ProcessAsyncExceptionInfo(e), null);
                        }
                    }

                    // Credentials are created only for cloud-hosted projects, from the same
                    // response data.
                    if (string.IsNullOrEmpty(localStorage))       // new
                    {
                        (res, credentials) = await CredentialsProvider.CreateAsync(ctx, project, x).ConfigureAwait(false);
                        if (!res.IsOk)
                            Log.Write($"createNewProject: IdentificationFailed failed. Result: {res}");
                    }

                    // The ids are stored only on success, so a failed creation leaves the project
                    // without bucketName and uuid.
                    if (res.IsOk)
                    {
                        project.Params.bucketName = bucketName;
                        project.Params.uuid = puuid;
                    }
                }
            }
            else
                res.user_info = "project.create failed";

            return (res, credentials);
        }

        public static string EditorLogPath { get; set; }

        /// <summary>
        /// Produces the runtime name, with a "Viewer" or "ViewerMobile" suffix when the viewer flag
        /// is set and the bare runtime name otherwise. It is used in the bug report title.
        /// </summary>
        private static string GetRuntimeString()
        {
            return
                (HostApp.runtime & vim.AppRuntime.ViewerFlag) != 0 ?
                    (HostApp.runtime.ToString() + ((HostApp.id != HostApp.Id.Desk_ViewerMobile) ? "Viewer" : "ViewerMobile")) :
                    (HostApp.runtime.ToString() + (((HostApp.runtime & vim.AppRuntime.ViewerFlag) != 0) ? "Viewer" : ""))
            ;
        }

        /// <summary>
        /// Some of exceptions not reported to clouder. (restricted ones)
        /// </summary>
        static void TryPostReport(ResultInfo resInfo, Exception e)
        {
            // Timeouts and cancellations are never reported and not even logged here.
            switch (resInfo.res)
            {
                case Result.Timeout:
                case Result.Cancelled:
                case Result.UserCancel:
                    return;
            }

            // Without an exception there is nothing to report, and the closing log line is skipped
            // too.
            if (e == null)
            {
                return;
            }

            // The exception message is the key that suppresses duplicate reports.
            string info = e.Message;

            bool supressDuplicateInAScope = false;

            WebRequestWrapException webRequestWrapException = e as WebRequestWrapException;
            // The filters and duplicate suppression below apply only to wrapped errors of the
            // WebException kind. All other exceptions go on to the throttle directly.
            if (webRequestWrapException is not null)
            {
                if (webRequestWrapException.Wrap.Error == WebRequestWrapErrorEnum.WebException)
                {
                    // Proxy is configured incorrectly or blocked by Fortinet software
                    if (webRequestWrapException.Wrap.ResponseStatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        return;
                    }
                    // Thumbnail is missing
                    if (webRequestWrapException.Wrap.ResponseStatusCode == HttpStatusCode.Forbidden && 
                        webRequestWrapException.Wrap.Url is not null && 
                        webRequestWrapException.Wrap.Url.EndsWith("_2048x2048"))
                    {
                        return;
                    }

                    // A 403 or 404 on a request sent with a Bearer authorization header is not
                    // reported.
                    if (webRequestWrapException.Wrap.ResponseStatusCode == HttpStatusCode.Forbidden || 
                        webRequestWrapException.Wrap.ResponseStatusCode == HttpStatusCode.NotFound)
                    {
                        if (webRequestWrapException.Wrap.Metadata is not null)
                        {
                            string authorization = webRequestWrapException.Wrap.Metadata["Authorization"]; 
                            if (authorization is not null && authorization.StartsWith("Bearer"))
                            {
                                return;
                            }
                        }
                    }
                    // A message already sent in this process stops the report. A new one is marked
                    // for adding to sendedMessages, but only once its report has actually been
                    // sent.
                    lock (sendedMessages)
                    {
                        if (sendedMessages.Contains(info))
                            return;
                        supressDuplicateInAScope = true;
                    }
                }
            }

            var text = new StringBuilder();

            // Reports are throttled to at most one per 30 seconds; the first one goes out when no
            // send time is recorded. The null check comes first, so Value is never read on null.
            // Exceptions inside the window are only logged at the end.
            TimeSpan? postSpan = DateTime.Now - crashInfo.lastReportSendTime;
            if (crashInfo.lastReportSendTime == null || postSpan.Value.TotalSeconds > 30)
            {
                crashInfo.lastReportSendTime = DateTime.Now;
                if(ExceptionSubmit.IsSentrySupported())
                {
                    // There is no acceptable way to know the size limit, so no memory overload when create full log text 
                    // and further work with the text is the main goal
                    const int maxRequestSize = 8192;
                    // On the Sentry path the preamble is built first, then cleared. Its length is
                    // subtracted from 8192, so a 300-character preamble leaves 7892 characters for
                    // log lines from LineMarker onward.
                    text.AppendFormat("Build No: {0}\n\n", ralveto.Utils.ProductVer);
                    text.AppendFormat("Exception : {0}\n", e.ToString());
                    text.AppendFormat("Log : \n");
                    var pretext = text.ToString();
                    text.Clear();
                    Log.FullLogLimited(text, maxRequestSize - pretext.Length, pretext, Log.LineMarker);
                }
                else
                {
                    // Otherwise the log from LineMarker onward is collected in full. TrimText then
                    // fits it together with the preamble into the 65536 limit.
                    const int maxRequestSize = 65536;    // 64KiB should be enough
                    var fullLog = new StringBuilder();
                    Log.FullLog(fullLog, Log.LineMarker);
                    text.AppendFormat("Build No: {0}\n\n", ralveto.Utils.ProductVer);
                    text.AppendFormat("Exception : {0}\n", e.ToString());
                    text.AppendFormat("Log : \n");
                    ExceptionSubmit.TrimText(fullLog, text, maxRequestSize);
                }
                lock (logJournalLock)
                {
                    // With more than 100 journal entries, the first 11 and the last 90 are kept.
                    // For example, 150 entries give secondRangeStart 60: indices 0 to 10 and 60 to
                    // 149 are written. With 100 or fewer, both starts stay 0 and every entry is
                    // written.
                    int firstRangeStart = 0;
                    int secondRangeStart = 0;
                    int maxJournalEntriesCount = 100;
                    if (logJournal.Count > maxJournalEntriesCount)
                    {
                        firstRangeStart = maxJournalEntriesCount / 10;
                        secondRangeStart = logJournal.Count - (maxJournalEntriesCount - firstRangeStart);
                    }
                    text.AppendLine();
                    int i = 0;
                    bool wasSkip = false;
                    foreach (LogJournalEntry entry in logJournal)
                    {
                        // Skipped entries are replaced by a single dotted line, which is written
                        // once however many entries are skipped.
                        if (i > firstRangeStart && i < secondRangeStart)
                        {
                            if (!wasSkip)
                            {
                                text.AppendLine(".........");
                                text.AppendLine();
                                wasSkip = true;
                            }
                        }
                        else
                        {
                            text.Append(entry.GetDate().ToString("s"));
                            text.Append(" ");
                            text.Append(entry.ToString());
                            text.Append('\n');
                        }
                        i++;
                    }
                }
                // The title holds the API version, the product version and the runtime string. The
                // user name is appended when it can be read; a failure to read it is swallowed so
                // the report is still sent.
                string title = Web.APIVer.v5 + " " + ralveto.Utils.ProductVer + " clouder bug report from " + GetRuntimeString() + " ";
                try
                {
                    title += Environment.UserName;
                }
                catch (Exception)
                {
                }

                var resInfoReport = CrashInfo.ErrorReport(title, text.ToString(), e);

                if (resInfoReport.IsSucceeded)
                {
                    // After a successful send, both markers move back 10 lines, so the next report
                    // repeats the last 10 lines for context. For example, 250 lines give 240, and
                    // 7 lines give 0.
                    Log.LineMarker = Log.LogLineCountLocked > 10 ? Log.LogLineCountLocked - 10 : 0;
                    crashInfo.lastSendedJournalLine = logJournal.Count > 10 ? logJournal.Count - 10 : 0;
                    // Only a web error marked earlier is added to the sent set, and only after a
                    // successful send, so a failed send can be retried with the same message.
                    if (supressDuplicateInAScope)
                    {
                        lock (sendedMessages)
                        {
                            if (!sendedMessages.Contains(info))
                                sendedMessages.Add(info);
                        }
                    }
                }
            }

            // Every exception that gets past the early returns is logged, whether or not a report
            // went out.
            Log.Write(string.Format("TryPostReport:\nException : {0}\n", e));
        }

        static ResultInfo Translate(System.Exception e, Web.ParseServerRespondDelegate parseServerRespondFunc = null)
        {
            // A null exception maps to Unexpected rather than Ok.
            if (e == null)
                return new ResultInfo(Result.Unexpected);

            switch (e)
            {
                case WebRequestWrapException webRequestWrapException:
                    switch (webRequestWrapException.Wrap.Error)
                    {
                        case WebRequestWrapErrorEnum.Unexpected: return new ResultInfo(Result.Unexpected, webRequestWrapException.Wrap.ErrorMessage, webRequestWrapException);
                        case WebRequestWrapErrorEnum.UserCancel: return ResultInfo.UserCancel;
                        case WebRequestWrapErrorEnum.ConnectFailure:
                            // A connect failure forces the connection state to be checked again
                            // before NoConnections is returned.
                            Web.CheckConnectForceUpdate();
                            return new ResultInfo(Result.NoConnections, webRequestWrapException.Wrap.ErrorMessage, webRequestWrapException);
                        case WebRequestWrapErrorEnum.WebException:
                            // Statuses below 500 are mapped one by one. Status 500 and above count
                            // as NoConnections, which Try retries.
                            if (webRequestWrapException.Wrap.ResponseStatusCode < System.Net.HttpStatusCode.InternalServerError)
                            {
                                if (webRequestWrapException.Wrap.ResponseStatusCode == HttpStatusCode.RequestEntityTooLarge)
                                {
                                    return new ResultInfo(Result.FileTooBig, webRequestWrapException.Wrap.ErrorMessage, webRequestWrapException);
                                }
                                if (webRequestWrapException.Wrap.ResponseStatusCode == HttpStatusCode.NotFound)
                                {
                                    return new ResultInfo(Result.ProjectNotFound, webRequestWrapException.Wrap.ErrorMessage, webRequestWrapException);
                                }
                                if (webRequestWrapException.Wrap.ResponseStatusCode == HttpStatusCode.Forbidden)
                                {
                                    return new ResultInfo(Result.AccessDenied, webRequestWrapException.Wrap.ErrorMessage, webRequestWrapException);
                                }
                                // For a 401 while logged in, the ticket is checked. If it is still
                                // valid, the 401 is treated as a connectivity problem; otherwise
                                // the server's response is parsed below.
                                if (webRequestWrapException.Wrap.ResponseStatusCode == HttpStatusCode.Unauthorized)
                                {
                                    if (vim.UserInfo.IsLogin)
                                    {
                                        Result res = Web.CheckTicket(vim.UserInfo.CurrentTicket.Value);
                                        if (res == Result.Success)
                                        {
                                            Web.CheckConnectForceUpdate();
                                            return new ResultInfo(Result.NoConnections, webRequestWrapException.Wrap.ErrorMessage, webRequestWrapException);
                                        }
                                    }
                                }
                                // When the caller gave no parser, the default is
                                // Web.ParseServerRespond.
                                if (parseServerRespondFunc == null)
                                    parseServerRespondFunc = Web.ParseServerRespond;
                                // Only the parsed ResultInfo is returned; the parsed JSON is
                                // disposed right away.
                                var (resultInfo, resultJson) = parseServerRespondFunc.Invoke(webRequestWrapException.Wrap, true);
                                if (resultInfo.IsOk == false)
                                    Log.Write("error response: '" + webRequestWrapException.Wrap.Response + "'");
                                resultJson?.Dispose();
                                return resultInfo;
                            }
                            else
                            {
                                Web.CheckConnectForceUpdate();
                                return new ResultInfo(Result.NoConnections, webRequestWrapException.Wrap.ErrorMessage, webRequestWrapException);
                            }

                        case WebRequestWrapErrorEnum.IOException: return new ResultInfo(Result.IOException, webRequestWrapException.Wrap.ErrorMessage, webRequestWrapException);
                        case WebRequestWrapErrorEnum.OutOfMemoryException: return new ResultInfo(Result.OutOfMemoryException, webRequestWrapException.Wrap.ErrorMessage, webRequestWrapException);
                        case WebRequestWrapErrorEnum.ServerDown: return new ResultInfo(Result.ServerDown, webRequestWrapException.Wrap.ErrorMessage, webRequestWrapException);
                        case WebRequestWrapErrorEnum.TimeOut: return new ResultInfo(Result.Timeout, webRequestWrapException.Wrap.ErrorMessage, webRequestWrapException);
                        case WebRequestWrapErrorEnum.DiskFull: return new ResultInfo(Result.DiskIsFull, webRequestWrapException.Wrap.ErrorMessage, webRequestWrapException);
                        case WebRequestWrapErrorEnum.None:
                        // None and any unlisted wrap error count as success.
                        default: return ResultInfo.Ok;
                    }
                // Any OperationCanceledException, including TaskCanceledException, which derives
                // from it, maps to UserCancel.
                case System.OperationCanceledException:
                    return new ResultInfo(Result.UserCancel, null, e);
                case TimeoutException:
                    return new ResultInfo(Result.Timeout, e.Message, e);
                case System.OutOfMemoryException:
                    return new ResultInfo(Result.OutOfMemoryException, e.Message, e);
                case System.IO.IOException:
                    return ResultInfo.FromException(e);
                // Access denied on the file system is reported with the IOException result code.
                case UnauthorizedAccessException:
                    return new ResultInfo(Result.IOException, e.Message, e);
                default:
                    return new ResultInfo(Result.Unexpected, e.Message, e);
            }
        }

        /// <summary>
        /// Process exception asynchronously
        /// </summary>
        public static ResultInfo ProcessAsyncExceptionInfo(Exception exception)
        {
            // Once app-wide cancellation has been requested, every exception becomes UserCancel,
            // with no translation and no report.
            if (vim.AppOp.ResourceGuard.App.Token.IsCancellationRequested)
            {
                return ResultInfo.UserCancel;
            }

            ResultInfo resInfo = Translate(exception);
            TryPostReport(resInfo, exception);
            return resInfo;
        }

        /// <summary>
        /// As ProcessAsyncExceptionInfo(exception), first logging the failed request's address and error.
        /// </summary>
        public static ResultInfo ProcessAsyncExceptionInfo(Exception exception, IWebRequestWrap wrap)
        {
            // The failed request's address and error details are logged before translation; a null
            // wrap skips this.
            if (wrap != null)
                Log.Write("Request failed: {0} {1} {2}", wrap.Url, wrap.Error, wrap.ErrorInfo);
            return ProcessAsyncExceptionInfo(exception);
        }

        /// <summary>
        /// Process exception asynchronously
        /// </summary>
        public static Result ProcessAsyncException(Exception exception)
        {
            // Same as ProcessAsyncExceptionInfo, but only the result code is returned.
            return ProcessAsyncExceptionInfo(exception).res;
        }

        public static ResultInfo Try(Func<ResultInfo> func, string methodId = null, int numAttemps = -1, bool braces = false,
            Web.ParseServerRespondDelegate parseServerRespond = null)
        {
            // Without an id, the delegate's method name is used for Start and the stopwatch.
            if(string.IsNullOrEmpty(methodId))
                methodId = func.Method.Name;

            var resInfo = new ResultInfo(Result.Unexpected); // default

            // Errors are cleared first so that only those logged during this call are reported
            // below.
            Log.ClearErrors();

            // Timing is done for desktop hosts or when braces is set; viewer hosts skip the
            // stopwatch.
            bool isItDesktopApplication = braces || ((HostApp.runtime & vim.AppRuntime.ViewerFlag) == 0); // isn't Clouder (Viewer Mobile, Viewer Desktop)
            using var stopwatch = isItDesktopApplication ? new ralveto.Utils.LogStopwatch(methodId, null, braces) : null;

            // A negative count means the client's configured number of attempts.
            if (numAttemps < 0)
                numAttemps = Client.settings.numAttemps;

            // The increment inside the condition makes attempt run from 1 to numAttemps inside the
            // body. When numAttemps is 0, the loop never runs and Unexpected is returned.
            for (int attempt = 0; attempt++ < numAttemps;)
            {
                try
                {
                    var userName = Utils.GetUserName(vim.UserInfo.CurrentTicket);
                    // With braces set, Start is skipped and only the stopwatch marks the call.
                    if (!braces)
                        Start(userName ?? "unknown", methodId);

                    resInfo = func.Invoke();

                    // A call that returns normally but logged errors on the way still produces a
                    // report, and the errors are cleared after it is sent.
                    if (Log.HasErrors)
                    {
                        var builder = new StringBuilder();
                        Log.GetErrorsString(builder);
                        Log.ClearErrors();
                        ExceptionSubmit.doSendReport("Clouder", builder, false);
                    }
                    break;
                }
                catch (System.Exception e)
                {
                    resInfo = Translate(e, parseServerRespond);

                    if (resInfo.res == Result.NoConnections)
                    {
                        if (attempt < numAttemps)
                        {
                            // Backoff doubles per attempt and is given in milliseconds: attempts
                            // 1, 2 and 3 wait 1000, 2000 and 4000 ms. The last attempt does not
                            // wait.
                            int seconds = (1 << (attempt - 1)) * 1000;
                            Thread.Sleep(seconds);

                            Log.Write("NoConnections : attempt {0}", attempt);
                        }

                        // After the last attempt the loop ends and NoConnections is returned
                        // without a report.
                        continue;
                    }
                    else
                    {
                        // Failures other than NoConnections are reported once and not retried.
                        TryPostReport(resInfo, e);
                        break;
                    }

                }
                finally
                {
                    // The final result code is attached to the stopwatch after each attempt, so
                    // its log line shows the outcome of the last attempt.
                    if(stopwatch is not null)
                        stopwatch.ExtInfo = $"  res={resInfo.res}";
                }
            }

            return resInfo;
        }
    }
}
