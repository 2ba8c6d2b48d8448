/*
 * Wraps server requests about licence roles, link presets, team users and revision diff sizes, and
 * duplicates a project into a new local working folder. Each request goes through
 * Web.RequestTryAsync and pulls its result out of the Data element of the returned JSON, falling
 * back to an empty or default value when the status or shape is wrong. The link preset request
 * coalesces concurrent calls for the same project UUID through a shared dictionary guarded by a
 * lock. TaskDublicate runs its steps in a fixed order: it copies files, fixes up markers, opens
 * the copy, converts cloud content to local, and then renames the copy. If any step fails, it
 * deletes the new folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using ralveto;
using static ralveto.Utils;
using vim;
using vim.AppOp;
using static vim.MarkerAPI;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        #region edAccessRole
        public static async Task<(ResultInfo result, EdAccessRole? role)> RequestLinkprojectExecutorRole_ByRoleHeaderAsync(Context ctx, int licenseId, EdAccessRoleHeader role_header)
        {
            // The role is built from the header before the request, so callers get a header-only
            // role back even when the request fails or returns something other than an object.
            EdAccessRole role = new EdAccessRole(role_header);
            var req_res = await Web.RequestTryAsync(ctx, Web.Methods.licenseRole, Web.LICENSE_ID_TAG, licenseId.ToString(), "id", role_header.Id.ToString()).ConfigureAwait(false);
            ResultInfo resInfo = req_res.Item1;
            Web.ResultJson? resJson = req_res.Item2;
            // The role is filled from the response only when the status is OK and Data is a JSON
            // object; otherwise resInfo carries the failure alongside the unfilled role.
            if (resInfo.IsOk && resJson != null && resJson.Data.ValueKind == JsonValueKind.Object)
            {
                using (Web.ResultJson resJson_ = resJson)
                    ((EdAccessRole)role).set(resJson.Data);
            }
            return (resInfo, role);
        }
        #endregion
        #region legacy LinkPreset
        /// <summary>
        /// Shared slot through which the first caller hands its outcome to every concurrent caller
        /// waiting on the same project UUID.
        /// </summary>
        class LinkPresetResult
        {
            public ResultInfo resultInfo = new ResultInfo(Result.NoError, string.Empty);
            public List<vim.LinkPreset>? presets = null;
            public SemaphoreSlim? semaphoreSlim = null;
        }
        /// <summary>
        /// Maps each project UUID to its in-flight request. A null value means a request is running
        /// and nobody is waiting yet. A non-null value holds the semaphore that waiters block on.
        /// Every access happens under a lock on this dictionary.
        /// </summary>
        private static Dictionary<string, LinkPresetResult?> waitingRequestsLinkPreset = new Dictionary<string, LinkPresetResult?>();
        /// <summary>
        /// For example, with calls A, B and C for one UUID: A inserts null and sends the request, B
        /// replaces null with a waiter object, C reuses that object, and A's result is handed to B
        /// and C.
        /// </summary>
        public static async Task<(ResultInfo resultInfo, List<vim.LinkPreset>? presets)> RequestLinkPresets(string prj_uuid, Context ctx)
        {
            if (string.IsNullOrEmpty(prj_uuid))
                return (new ResultInfo(Result.ArgumentError, "RequestLinkPresets: Project UUID is empty"), null);
            LinkPresetResult? linkPresetResults;
            lock (waitingRequestsLinkPreset)
            {
                // When the key already exists, another call is in flight, so this call becomes a
                // waiter instead of sending a duplicate request.
                if (waitingRequestsLinkPreset.ContainsKey(prj_uuid))
                {
                    linkPresetResults = waitingRequestsLinkPreset[prj_uuid];
                    if (linkPresetResults == null)
                    {
                        linkPresetResults = new LinkPresetResult();
                        // The initial count of zero makes WaitAsync block until the request owner
                        // releases it.
                        linkPresetResults.semaphoreSlim = new SemaphoreSlim(0);
                        waitingRequestsLinkPreset[prj_uuid] = linkPresetResults;
                    }
                }
                else
                {
                    // The null marker claims ownership of the request for this call, and it
                    // creates no waiter object until a second caller appears.
                    waitingRequestsLinkPreset.Add(prj_uuid, null);
                    linkPresetResults = null;
                }
            }
            if (linkPresetResults != null)
            {
                try
                {
                    // A waiter returns whatever the owner stored. If its own token is cancelled,
                    // the catch turns that into a Canceled result without affecting the owner or
                    // the other waiters.
                    await linkPresetResults.semaphoreSlim.WaitAsync(ctx.CancellationToken).ConfigureAwait(false);
                    return (linkPresetResults.resultInfo, linkPresetResults.presets);
                }
                catch { return (new ResultInfo(Result.Canceled), null); }
            }

            List<vim.LinkPreset>? presets = null;
            (ResultInfo resInfo, Web.ResultJson? resJson) = await Web.RequestTryAsync(ctx, Web.Methods.linkPresetsGetAll, Web.PROJECT_UUID_TAG, prj_uuid).ConfigureAwait(false);
            if (resInfo.IsOk && resJson != null)
            {
                if (resJson.Data.ValueKind == JsonValueKind.Object)
                {
                    // Presets are read only from the "entities" property of an object response;
                    // any other shape leaves presets null while resInfo still reports the request
                    // status.
                    if (resJson.Data.TryGetValue("entities", out JsonElement res_json_entities))
                    {
                        using (Web.ResultJson resJson_ = resJson)
                            presets = vim.LinkPreset.ListFromJson(res_json_entities);
                    }
                }
            }
            lock (waitingRequestsLinkPreset)
            {
                // The entry is removed under the lock, so any later call for this UUID starts a
                // new request instead of reading a finished one.
                if (waitingRequestsLinkPreset.ContainsKey(prj_uuid))
                {
                    linkPresetResults = waitingRequestsLinkPreset[prj_uuid];
                    waitingRequestsLinkPreset.Remove(prj_uuid);
                }
                else
                    linkPresetResults = null;
                if (linkPresetResults != null)
                {
                    linkPresetResults.resultInfo = resInfo;
                    linkPresetResults.presets = presets;
                    // Releasing int.MaxValue wakes every waiter at once, whatever their number,
                    // because each of them waits on the semaphore exactly once.
                    linkPresetResults.semaphoreSlim.Release(int.MaxValue);
                }
            }
            return (resInfo, presets);
        }
        #endregion

        #region TeamUsers
        /// <summary>
        /// IsFullTeam chooses between the team endpoint and the approver endpoint. Non-cloud
        /// references are rejected with a null list, while a failed request returns an empty list.
        /// </summary>
        public static async Task<(ResultInfo resultInfo, List<Project.TeamUser>? users)> RequestTeamUsers(ProjectReference projectReference, Context ctx, bool IsFullTeam)
        {
            if (!projectReference.IsCloudProject())
                return (new ResultInfo(Result.ArgumentError, null), null);
            List<Project.TeamUser> list = new List<Project.TeamUser>();
            var res_json = await Web.RequestTryAsync(ctx, IsFullTeam ? Web.Methods.licenseProjectTeamUsers : Web.Methods.licenseProjectApproverUsers, Web.PROJECT_ID_TAG, projectReference.BucketName).ConfigureAwait(false);
            ResultInfo resInfo = res_json.Item1;
            Web.ResultJson? resJson = res_json.Item2;
            if (resInfo.IsOk && resJson != null)
            {
                if (resJson.Data.ValueKind == JsonValueKind.Object)
                {
                    using (Web.ResultJson resJson_ = resJson)
                        if (resJson.Data.TryGetValue("entities", out JsonElement res_json_entities) && res_json_entities.ValueKind == JsonValueKind.Array)
                        {
                            for (int i = 0, n = res_json_entities.GetArrayLength(); i < n; ++i)
                            {
                                Project.TeamUser user = new Project.TeamUser(res_json_entities[i]);
                                // Users from the full team are all kept, but users from the
                                // approver list are kept only if they pass IsValid.
                                if (IsFullTeam || user.IsValid())
                                    list.Add(user);
                            }
                        }
                }
            }
            return (resInfo, list);
        }
        #endregion
        public static async Task<(ResultInfo resInfo, long diffSize)> RequestProjectRevisionDiffSize(string prj_uuid, int currentRevisionNumber, List<string>? sceneUxternalUuids, Context ctx)
        {
            // Arguments are passed as alternating name/value pairs after the method.
            List<string> args = new List<string>() { Web.PROJECT_UUID_TAG, prj_uuid, "currentRevisionNumber", currentRevisionNumber.ToString() };
            // The UUID list is sent as a JSON array only when it has at least one entry; a null or
            // empty list omits the parameter entirely.
            if (sceneUxternalUuids?.Count > 0)
            {
                args.Add("sceneUxternalUuids");
                args.Add(JsonSerializer.Serialize(sceneUxternalUuids));
            }
            var req_res = await Web.RequestTryAsync(ctx, Web.Methods.projectRevisionDiffSize, args.ToArray()).ConfigureAwait(false);
            var resInfo = req_res.Item1;
            var resJson = req_res.Item2;
            // The diff size stays 0 when the request fails or the response has no "diffSize"
            // value.
            long diffSize = 0;
            if (resInfo.IsOk && resJson != null)
                if (resJson.Data.ValueKind == JsonValueKind.Object)
                    resJson.Data.TryGetValue("diffSize", out diffSize);
            resJson?.Dispose();
            return (resInfo, diffSize);
        }
        #region Duplicate

        /// <summary>
        /// Create Duplicate of given revision of project
        /// </summary>
        /// <param name="srcRef">Project to be duplicated</param>
        /// <param name="taskSheetsUnlinkFromCDE">Cloud/Local conversion + Dirty links clean up. NULL to ignore</param>
        /// <param name="exportIssues">Export issues to the new project</param>
        /// <param name="ctx">Cancellation</param>
        /// <param name="pr">Progress. May be NULL to ignore</param>
        /// <param name="revision">[ 0 - last revision] [ -1 - last commited revison ] [ >0 - specific revision]</param>
        /// <returns>[ Result.Ok - success ] [ Result.Canceled - user canceled operation ] [ Result.OperationFailed - error happened ]</returns>

        public static async Task<(ResultInfo result, ProjectReference?)> TaskDublicate(ProjectReference srcRef, ITaskSheetsUnlinkFromCDE? taskSheetsUnlinkFromCDE, bool exportIssues, Context ctx, IProgressReporter? pr, string newTitle, int revision = 0)
        {
            var resultInfo = ResultInfo.Ok;
            string? folderPath = null;

            Log.Write("TaskDublicate: start");

            ProjectReference? new_prj_ref = null;

            string? dstPscheRelativePath = null;
            // The base name is derived from the source folder name. For example, "P_Tower_12"
            // loses "P_" to become "Tower_12"; the underscore is at index 5 and 5 < 8 - 2, and
            // "12" parses as an int, so the name becomes "Tower".
            string project_name = srcRef.FolderName;
            if (project_name.StartsWith("P_") && project_name.Length > 2)
                project_name = project_name.Substring(2);
            int pscheDelimiter = project_name.LastIndexOf("_");
            // At least two characters must follow the last underscore. So "Tower_1" (5 < 5 is
            // false) keeps its suffix, and an underscore at index 0 is ignored.
            if (pscheDelimiter > 0 && pscheDelimiter < project_name.Length - 2)
            {
                string tmp = project_name.Substring(pscheDelimiter + 1);
                int tmpparsed;
                if (int.TryParse(tmp, out tmpparsed))
                    project_name = project_name.Substring(0, pscheDelimiter);
            }
            // createProjectFolder returns a path relative to GlobalConfig.WorkingFolder, and the
            // combined path is the folder used by every later step and by cleanup.
            resultInfo = createProjectFolder(project_name, out dstPscheRelativePath);
            if (resultInfo.IsNotOk)
                return (resultInfo, null);
            folderPath = Path.Combine(GlobalConfig.WorkingFolder, dstPscheRelativePath);

            // The progress weights always add up to 1.0. By default the copy gets 0.6 and the
            // export 0.4. Unlinking cloud sheets moves 0.2 from the copy to taskSize. Exporting
            // issues moves 0.2 from the export to issueSize.
            float total = 0f;
            float dirSize = 0.6f;
            float taskSize = 0f;
            if (srcRef.IsCloudProject() && taskSheetsUnlinkFromCDE != null) // Convert Revit Links to work properly on LOCAL
            {
                taskSize = 0.2f;
                dirSize = 0.4f;
            }
            float issueSize = 0f;
            float exportSize = 0.4f;
            if (exportIssues)
            {
                issueSize = 0.2f;
                exportSize = 0.2f;
            }

            // copy files
            using (var stopwatch = new LogStopwatch("TaskDublicate: copy project files"))
            {
                // Clash data (".clashes" files and "clashes.db") is never copied. Marker files are
                // copied only when issues are exported, and the match ignores case.
                var exclude_ext = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase) { ".clashes" };
                if (!exportIssues)
                    exclude_ext.Add(".markers");

                var exclude_files = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase)
                {
                    "clashes.db",
                };

                // copy folder
                resultInfo = DirectoryCopy(ctx, pr?.CreateChild(dirSize), Path.Combine(GlobalConfig.WorkingFolder, srcRef.FolderName), folderPath, true, exclude_ext, exclude_files);
                if (resultInfo.IsNotOk)
                {
                    // A failed copy removes the partly written destination before returning, so
                    // nothing half-copied is left in the working folder.
                    DeleteLocalFolder(ref folderPath);
                    return (resultInfo, null);
                }
            }
            pr?.Report(new ProgressReporterCmd().SetProgress(total += dirSize));

            // convert cloud markers to local
            if (exportIssues)
            {
                using (var stopwatch = new LogStopwatch("TaskDublicate: convert markers"))
                {
                    // Markers copied from a cloud project are converted to local ones, while
                    // markers in a local source are left unchanged.
                    if (srcRef.IsCloudProject())
                    {
                        // The project file sits beside its folder as folderPath plus ".vimproj",
                        // and the marker cache opens the copy through that path.
                        ProjectReference prjRef_new = new ProjectReference(folderPath + ".vimproj");
                        Cache cache_markers = new Cache();
                        resultInfo = cache_markers.OpenProject(prjRef_new);
                        if (resultInfo.IsOk)
                        {
                            resultInfo = cache_markers.ConvertCloudToLocal();
                            cache_markers.CloseProject();
                        }
                    }
                }
            }
            else
            {
                // Without an issue export, every marker in the copy is deleted, even though
                // ".markers" files were already left out of the copy.
                ProjectReference prjRef_new = new ProjectReference(folderPath + ".vimproj");
                Cache cache_markers = new Cache();
                resultInfo = cache_markers.OpenProject(prjRef_new);
                if (resultInfo.IsOk)
                {
                    resultInfo = cache_markers.DeleteAllMarkers();
                    cache_markers.CloseProject();
                }
            }
            if (resultInfo.IsNotOk)
            {
                DeleteLocalFolder(ref folderPath);
                return (resultInfo, null);
            }
            pr?.Report(new ProgressReporterCmd().SetProgress(total += issueSize));

            // updates for duplicated project.
            Project? newProject;
            // An exception from opening the copied project becomes an ArgumentError result, and
            // the new folder is deleted.
            try { newProject = Project.Open(folderPath + ".vimproj"); }
            catch (Exception e)
            {
                Log.Write(e.ToString());
                resultInfo = new ResultInfo(Result.ArgumentError, e.Message, e);
                DeleteLocalFolder(ref folderPath);
                return (resultInfo, null);
            }
            if (srcRef.IsCloudProject())
            {
                newProject.DisableDocumentCache();
                newProject.Prj4_selectViewerRevision();
                // Only sheets whose body is a CDE link of subtype Index2D are collected for
                // conversion.
                var sheets = newProject.GetListSheets(true);
                var sheetsConvert = new List<Project.Sheet>();
                foreach (var sh in sheets)
                    if (sh.Body.IsCDELink(Project.ContentSubtype.Index2D))
                        sheetsConvert.Add(sh);

                if (sheetsConvert.Count > 0)
                {
                    // When an unlink task is supplied, it converts the whole batch with its own
                    // progress child. Otherwise each sheet is updated in turn, and the loop stops
                    // at the first failure.
                    if (taskSheetsUnlinkFromCDE != null)
                    {
                        TaskSheetsUnlinkFromCDERes res = await taskSheetsUnlinkFromCDE.DoAsync(ctx, pr?.CreateChild(taskSize), sheetsConvert, false);
                        resultInfo = res.resInfo;
                    }
                    else
                    { // Simple noauth update
                        foreach (var sh in sheetsConvert)
                        {
                            resultInfo = sh.UpdateRegular(null, null, null, (ralveto.db.DocumentContentSubType)sh.BodyType, sh.PageNumber, sh.Rotation, sh.sheet, sh.sheet == null ? string.Empty : sh.sheet.GetRevision(), false, false);
                            if (resultInfo.IsNotOk)
                                break;
                        }
                    }
                }
                pr?.Report(new ProgressReporterCmd().SetProgress(total += taskSize));

                // ConvertToLocal turns the copy into a local project at the requested revision,
                // where 0 is the last revision, -1 is the last committed one, and a positive value
                // is a specific revision.
                resultInfo = ConvertToLocal(newProject, revision);
            }
            if (resultInfo.IsNotOk)
            {
                newProject.Dispose();
                DeleteLocalFolder(ref folderPath);
                return (resultInfo, null);
            }

            // Scheduled tasks and unused cache left over from the source are cleared before the
            // new title is written.
            newProject.ClearScheduledTasks();
            newProject.CacheGC();

            // Update project title
            newProject.Prj4_UpdateTitle(newTitle);

            pr?.Report(new ProgressReporterCmd().SetProgress(total += exportSize));
            // The returned reference is built from the project's file path before Dispose releases
            // the project.
            new_prj_ref = new ProjectReference(newProject.GetProjectReference().FilePath);

            newProject.Dispose();

            Log.Write("TaskDublicate: end");
            return (resultInfo, new_prj_ref);
        }
        #endregion

    }
}
