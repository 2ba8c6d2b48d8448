/*
 * Brings a locally cached cloud project up to date with the server. UpdateProjectDBAsync opens or
 * creates the project when none is passed, then checks in order: bucket name, cloud storage,
 * server header, license, local storage folder and, for cloud storage, credentials. It then copies
 * server permissions and license flags into Params. With onlyOpen it returns at that point;
 * otherwise it fills an empty cache from revision 0 or loads only the revisions that are missing.
 * The rest of the file declares result and revision structs, callback delegates for sign-in flows,
 * and interfaces used by other parts of the class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Unicode;
using System.Threading.Tasks;
using ralveto;
using vim;
using vim.AppOp;
using static vim.Marker;
using static ralveto.Utils;
using UserInfo = vim.UserInfo;
using AppOp = vim.AppOp;

namespace amazon.lib
{
    /// <summary>
    /// Класс управления ревизиями
    /// </summary>
    public static partial class RevisionControl
    {
        /// <summary>
        /// Holds a separate ResultInfo for each cache-clearing step, so a caller can see which step
        /// failed instead of getting one combined result.
        /// </summary>
        public struct ClearCacheResults
        {
            public ResultInfo Delete;
            public ResultInfo ClearDB;
            public ResultInfo ClearExportSettings;
            public ResultInfo ClearContent;
            public ResultInfo ClearCDEsDB;
            public ResultInfo ClearCDEsContent;
            public ResultInfo ClearMarkerssDB;
            public ResultInfo ClearMarkesContent;
        }

        /// <summary>
        /// Обновление проекта
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="reference"></param>
        /// <param name="project"></param>
        /// <param name="refDir"></param>
        /// <param name="onlyOpen"></param>
        /// <param name="revizion"></param>
        /// <returns></returns>
        /// <summary>
        /// A project with its own local storage (Params.cloudStorage.localDir) needs that folder to
        /// be there; without one the cloud storage is used and there is nothing to check.
        /// </summary>
        static ResultInfo CheckLocalStoragePath(ralveto.Project project)
        {
            // With Params null, the null-conditional call yields null, so a project without Params
            // passes this check just like one without a local folder.
            var path = project.Params?.GetLocalStoragePath();
            if (string.IsNullOrEmpty(path) || System.IO.Directory.Exists(path))
                return ResultInfo.Ok;
            Log.Write($"local storage path not found: {path}");
            return new ResultInfo(Result.WrongLocalStoragePath, path);
        }

        /// <summary>
        /// Returns the project only on success; every failure returns null with the reason in the
        /// ResultInfo. A caller-supplied project is returned as is on success, but is never
        /// disposed here.
        /// </summary>
        internal static async Task<(ResultInfo, ClouderProject)> UpdateProjectDBAsync(
            AppOp.Context ctx,
            Action<string> log,
            ProjectReference reference,
            AppOp.IProgressReporter pr,
            ClouderProject project,
            string refDir,
            bool onlyOpen,
            int revizion,
            bool updateParamsLocal)
        {
            if (reference == null)
            {
                return (new ResultInfo(Result.ParameterError, ("Reference cannot be null")), null);
            }

            var res = ResultInfo.Ok;

            // The completion message lambda captures res and reads it when the stopwatch is
            // disposed, which is why each return assigns res first. The doubled braces leave a
            // literal {0} in the string.
            using (new LogStopwatch(
                $"Update, reference: '{reference}'",
                () => Log.Write($"Update, reference: '{reference}', completed in {{0}}, result {res}"),
                true, true))
            {
                pr?.Report(new ProgressReporterCmd().CustomOperation(ProgressCustomOperation.ProjectLoading));

                // Set only when this method opened the project itself. The failure paths below
                // dispose through this variable, so a project passed in by the caller stays open.
                ClouderProject createProject = null;

                if (project == null)
                {
                    try
                    {
                        // Without a file path there is no existing cache to open, so onlyOpen
                        // fails here. Otherwise the bucket name is used as both the path and the
                        // bucket name.
                        if (string.IsNullOrEmpty(reference.FilePath))
                        {
                            if (onlyOpen)
                            {
                                return (res = new ResultInfo(Result.CacheOpenFailed), null);
                            }
                            else
                            {
                                project = ClouderProject.OpenOrCreate(reference.BucketName, reference.BucketName);
                            }
                        }
                        else
                        {
                            project = ClouderProject.OpenOrCreate(reference.FilePath, reference.BucketName);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());

                        // createProject is still null here, so there is nothing to dispose.
                        return (res = ResultInfo.FromException(e), null);
                    }

                    createProject = project;
                }

                // A project without a bucket name was not read properly. If it reports itself as
                // opened, it is taken to be in use elsewhere; otherwise the file is reported as
                // not found.
                if (string.IsNullOrEmpty(project.Params?.bucketName))
                {
                    // IsOpened is read before Dispose below, because after disposal the answer
                    // would no longer reflect the original state.
                    var isOpen = project.IsOpened;

                    createProject?.Dispose();

                    if (isOpen)
                    {
                        return (res = new ResultInfo(Result.ProjectIsOpenedInLoc5), null);
                    }
                    else
                    {
                        var str = string.Format("File '{0}' not found", reference.FilePath);
                        return (res = new ResultInfo(Result.NotFound, str), null);
                    }
                }

                // Only a cache that already holds data is tied to a cloud storage, so an empty
                // cache skips this comparison.
                if (!project.Prj4_IsEmpty() && !Web.CheckSameCloudStorage(project.Params.cloudStorage))
                {
                    createProject?.Dispose();

                    return (res = new ResultInfo(Result.DifferentCloudStorage), null);
                }

                var (clouderGetResult, projectInfo) = await ClouderProject.GetHeaderAsync(ctx, reference, true).ConfigureAwait(false);

                if (clouderGetResult.IsOk == false)
                {
                    res = clouderGetResult;

                    createProject?.Dispose();

                    return (clouderGetResult, null);
                }

                // The license is looked up by the id from the server header, so the header must be
                // read first.
                var (licenseGetResult, license) = await GetLicenseById(ctx, projectInfo.license_id).ConfigureAwait(false);

                if (licenseGetResult.IsOk == false)
                {
                    res = licenseGetResult;
                    createProject?.Dispose();
                    return (licenseGetResult, null);
                }

                Start("update.", project.Name);

                Web.UpdateCloudStorageParam(ref project.Params.cloudStorage);

                // Order of precedence for localDir: an existing value is kept, otherwise the
                // server's value is used, and a local-storage reference overrides both. Example:
                // localDir empty, server "D:\x", reference not local gives "D:\x", and the
                // reference is also given "D:\x".
                if (string.IsNullOrEmpty(project.Params.cloudStorage.localDir))
                {
                    project.Params.cloudStorage.localDir = projectInfo.localStorage;
                }

                if (reference.IsLocalStorage)
                {
                    project.Params.cloudStorage.localDir = reference.LocalStoragePath;

                    // An empty cache has no stored paths to rewrite, so only a filled cache gets
                    // tryUpdateLocalStoragePath.
                    if (!project.Prj4_IsEmpty())
                    {
                        project.tryUpdateLocalStoragePath(reference.LocalStoragePath);
                    }
                }
                else
                {
                    reference.LocalStoragePath = projectInfo.localStorage;
                }

                // Runs after localDir is settled, so it checks the folder that was finally chosen.
                var resultInfo = CheckLocalStoragePath(project);

                if (!resultInfo.IsOk)
                {
                    res = resultInfo;

                    createProject?.Dispose();

                    return (resultInfo, null);
                }

                // Credentials are fetched only as a check; the provider itself is not used further
                // in this method.
                if (project.IsLocalStorage == false)
                {
                    (var idResult, var credentialsProvider) = await WebStorage.CredentialsProvider.GetAsync(ctx, project).ConfigureAwait(false);

                    if (idResult.IsOk == false)
                    {
                        Log.Write($"updateProjectAsync: IdentificationFailed failed. Result: {idResult}");

                        res = idResult;

                        createProject?.Dispose();

                        return (idResult, null);
                    }
                }

                // These values are copied before the onlyOpen branch, so an open-only result also
                // carries current permissions and license flags.
                project.Params.Permissions = projectInfo.Permisions;
                project.Params.ExternalLinks = projectInfo.ExternalLinks;
                project.Params.RegularIssuesCreationDisabled = projectInfo.RegularIssuesCreationDisabled;
                project.Params.clashAutomation = license.clashAutomation;
                project.Params.allowClashBCFExport = license.allowClashBCFExport;
                project.Params.isWorkflowEnabled = license.isWorkflowEnabled;
                project.Params.isSeparatedProcoreStatuses = license.isSeparatedProcoreStatuses;

                // An open-only call skips the database update and does not set LastDateUpdateDB.
                if (onlyOpen == true)
                {
                    project.Params.license_id = projectInfo.license_id;
                    project.Params.license_role = projectInfo.license_role;

                    project.tryUpdateOldCacheLicenceId(project.Params.license_id);

                    return (res, project);
                }

                #region Update projectDB

                // An empty cache is loaded in full, from revision 0 up to the server's current
                // revision. When it is also cleared, its tables are created first.
                if (project.Prj4_IsEmpty())
                {
                    var isNew = project.IsCleared;

                    if (isNew)
                    {
                        (project.storage as FolderStorage).createDbTables();
                    }

                    var result = await project.updateV6Async(
                        ctx, pr, 0, projectInfo.revision.number).ConfigureAwait(false);

                    res = result;
                    if (res.IsOk == false)
                    {
                        // The tables are dropped only for a new cache that this method created, so
                        // a later attempt starts again from an empty, cleared state.
                        if (createProject != null)
                        {
                            if (isNew)
                            {
                                (createProject.storage as FolderStorage).tryDeleteDbTables();
                            }

                            createProject.Dispose();
                        }

                        return (res, null);
                    }

                    // Project properties are written only after the revisions loaded successfully.
                    // On failure, newly created tables are dropped the same way.
                    res = project.fillProjectProps(projectInfo, license);
                    if (res.IsOk == false)
                    {
                        if (isNew)
                        {
                            (project.storage as FolderStorage).tryDeleteDbTables();
                        }

                        createProject?.Dispose();

                        return (res, null);
                    }

                    if (isNew)
                    {
                        project.tryRestoreImportLocals();
                    }
                }
                else
                {
                    // A filled cache keeps its data; only the parameters taken from the header and
                    // license are written into it.
                    res = project.updateProjectParamPermisions();
                    if (res.IsOk == false)
                    {
                        createProject?.Dispose();

                        return (res, null);
                    }
                    project.updateProjectExternalLinks();
                    project.updateProjectRegularIssuesCreationDisabled();
                    project.updateProjectOwnerFullName();
                    project.updateProjectClashAutomation();
                    project.updateProjectAllowClashBCFExport();
                    project.updateProjectIsWorkflowEnabled();
                    project.updateProjectIsSeparatedProcoreStatuses();

                    // если первоначальный revision DB меньше, чем последний ревизии в облаке, то догружаем ревизии
                    var revisionDB = project.ParamAsInt(ralveto.db.ProjectParamType.CloudRevisionNumber);
                    var prj4_lastServerRevisionNumber = project.Prj4_QueryLastRevisionNumber(ralveto.db.ProjectBranchType.Main);
                    // The start point is the lower of the stored cloud revision and the last
                    // main-branch revision. Example: stored 12, last 10, revizion -1, server 15
                    // gives a load of revisions 11 to 15.
                    var revisionDBbackup = revisionDB < prj4_lastServerRevisionNumber ? revisionDB : prj4_lastServerRevisionNumber;
                    // -1 means the server's latest revision. A requested number at or below the
                    // start point, for example 8 against 10, loads nothing and only sets progress
                    // to complete.
                    var revisionResult = revizion == -1 ? projectInfo.revision.number : revizion;
                    if (revisionDBbackup < revisionResult)
                    {
                        var result = await project.updateV6Async(
                            ctx, pr, revisionDBbackup + 1, revisionResult).ConfigureAwait(false);

                        res = result;
                        if (res.IsOk == false)
                        {
                            createProject?.Dispose();

                            return (res, null);
                        }
                        // The last-revision parameter is written only after all missing revisions
                        // loaded without error.
                        res = project.updateProjectParamLastRevision();
                        if (res.IsOk == false)
                        {
                            createProject?.Dispose();

                            return (res, null);
                        }
                    }
                    else
                    {
                        pr?.Report(new ProgressReporterCmd().SetProgress(1f));
                    }
                    project.UpdateAbbreviate(projectInfo.abbreviate);
                }

                #endregion

                if (updateParamsLocal)
                {
                    project.GetRevisionParamsLocal(projectInfo.bucketName);
                }

                // Permissions are pushed to api only when it reports itself open.
                if (api.IsOpen())
                {
                    api.SetPermissions(project.GetProjectReference(), project.Params.Permissions, false);
                }

                // License id and role are assigned after the update, so a failed update leaves the
                // earlier values in Params.
                project.Params.license_id = projectInfo.license_id;
                project.Params.license_role = projectInfo.license_role;

                // Uses local time, not UTC.
                project.LastDateUpdateDB = DateTime.Now;

                project.tryUpdateOldCacheLicenceId(project.Params.license_id);

                return (res, project);
            }
        }

        /// <summary>
        /// Callback-style sign-in: the result arrives through answer instead of a return value. The
        /// password is passed as a char array, not a string.
        /// </summary>
        public delegate void SharedOnlineLoginDelegate(string userName, char[] password, ServerNode region, bool rememberMy, Action<ServerNode, ResultInfo> answer);
        /// <summary>
        /// Same as the plain login, but answer receives two extra strings besides the server node
        /// and result.
        /// </summary>
        public delegate void SharedOnlineLogin2faDelegate(string userName, char[] password, ServerNode region, bool rememberMy, Action<ServerNode, string, string, ResultInfo> answer);
        /// <summary>
        /// Takes key, code and method along with the user and region, and reports only a
        /// ResultInfo.
        /// </summary>
        public delegate void SharedOnline2faDelegate(string userName, ServerNode region, bool rememberMy, string key, string code, string method, Action<ResultInfo> answer);

        public delegate void SharedOnlineSSODelegate(
            ServerNode region,
            string email,
            ITicket ticket,
            Action<ResultInfo> answer);

        public delegate void SharedOnlineLogoutDelegate(Action<ResultInfo> answer);
        public delegate void SharedOnlineLoginFinishDelegate(Action<ResultInfo> answer);

        /// <summary>
        /// A plain record of one revision: its number, author, creation time, notes and project
        /// version string.
        /// </summary>
        public struct Prj4_Revision
        {
            public int number;
            public string author;
            public DateTime created;
            public string notes;
            public string project_version;
        }

        public struct TaskSheetsUnlinkFromCDERes
        {
            public ResultInfo resInfo;
        }

        /// <summary>
        /// Takes a list of sheets plus a tryLoad flag and reports the outcome wrapped in
        /// TaskSheetsUnlinkFromCDERes.
        /// </summary>
        public interface ITaskSheetsUnlinkFromCDE
        {
            Task<TaskSheetsUnlinkFromCDERes> DoAsync(AppOp.Context ctx, AppOp.IProgressReporter pr, List<Project.Sheet> sheets, bool tryLoad);
        }

        /// <summary>
        /// The synchronous members are marked obsolete in favour of the async overloads. resetCache
        /// and ClearProjectInfoCache imply that project info results are cached.
        /// </summary>
        public interface ICloudProjectClient
        {
            [Obsolete("Use GetProjectInfoAsync")]
            ResultInfo GetProjectInfo(ProjectReference reference, out ClouderProjectInfo header);
            [Obsolete("Use GetProjectInfoAsync")]
            (ResultInfo, ClouderProjectInfo) GetProjectInfo(ProjectReference reference, bool resetCache = false);

            Task<(ResultInfo, ClouderProjectInfo)> GetProjectInfoAsync(AppOp.Context ctx, ProjectReference reference, bool resetCache = false);

            Task<(ResultInfo, ClouderProjectInfo)> GetProjectInfoAsync(AppOp.Context ctx, ProjectReferenceV2 reference);

            void ClearProjectInfoCache();

            /// <summary>
            /// Paged by page and limit; besides the result and the collection, it returns an int.
            /// </summary>
            Task<(ResultInfo, ICollection<WebStorage.ProjectInfo>, int)> GetProjectListAsync(
                AppOp.Context ctx,
                int page,
                int limit);
        }

        /// <summary>
        /// Lets the caller decide, through the returned SkipEnum, what happens to a content item,
        /// given its location and the ResultInfo that triggered the request.
        /// </summary>
        public interface ISkipContentProgressReporter
        {
            Task<SkipEnum> RequestSkipContentAsync(Project prj, Project.IContent content, ItemLocation itemLocation, ResultInfo resInfo);
        }
    }
}
