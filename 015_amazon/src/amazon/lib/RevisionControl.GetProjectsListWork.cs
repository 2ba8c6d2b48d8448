/*
 * Builds the project list step by step as a polled worker. update() acts on a state field: it
 * scans local project folders in time-sliced batches, then pages through the cloud project list,
 * then reconciles what it saw. Both scans match each found project against the shared projectsList
 * by reference or by bucket name. They add new items under _listLocker and report each batch
 * through postAdded and postChanged. Items whose stamp or cloud_stamp still points at this work
 * when the scans finish are treated as gone, either entirely or from the cloud, and a cancel
 * during the cloud phase waits for the pending request to return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Text.Json.Serialization;
using System.ComponentModel;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Sentry;
using vim;
using vim.AppOp;
using static vim.MarkerAPI;
using static vim.WorkersQueue;
using amazon.lib.WebStorage;
using ralveto;
using ralveto.db;
using ralveto.Utility;
using AppOp = vim.AppOp;

namespace amazon.lib
{
    public static partial class RevisionControl
    {        
        private partial class Work_GetProjectsList : Work
        {
            /// <summary>
            /// Phases in order. update() only acts on Init, Dirs, BeginCloud and Ended, so in any
            /// other phase, Cloud included, a poll does nothing and keeps the work alive.
            /// </summary>
            private enum State
            {
                Init,
                LicensesUpdate,
                Dirs,
                Files,
                BeginCloud,
                Cloud,
                Ended
            };
            /// <summary>
            /// Maps a license id to its license and is used to drop projects whose license is not
            /// valid for auth. While the map is empty, no project is dropped for its license.
            /// </summary>
            private readonly Dictionary<int, vim.UserInfo.License> licensesMap = new();
            /// <summary>
            /// Number of projects per cloud request; updateCloud asks for page number page at this
            /// size.
            /// </summary>
            private int pageSize = 24;
            
            /// <summary>
            /// Its token is handed to ctx before each cloud request.
            /// </summary>
            private readonly CancellationTokenSource cancellationTokenSource = new ();
            /// <summary>
            /// One request context, reused for every cloud page request.
            /// </summary>
            private AppOp.Context ctx = AppOp.ResourceGuard.App.NewContext("GetProjectsList");

            /// <summary>
            /// Walks dirs from iDir, turning each published, usable local project into a
            /// ProjectItem and merging it into projectsList. It stops after a directory once more
            /// than 100 ticks have passed since the call began, leaving iDir at the next entry so
            /// the next poll resumes there. When dirs is null or exhausted, the state moves to
            /// BeginCloud.
            /// </summary>
            private void updateDirs()
            {
                if (dirs != null && iDir < dirs.Length)
                {
                    int timeStart = Environment.TickCount;
                    List<ProjectItem> listAdd = new List<ProjectItem>();
                    List<ProjectItem> listChanged = new List<ProjectItem>();

                    while (iDir < dirs.Length)
                    {
                        DirectoryInfo info = dirs[iDir];
                        // A failure on one directory is logged and skipped; iDir still advances
                        // below, so the same entry is not retried on every poll.
                        try
                        {
                            if (Project.SkipFolder(info.Name))
                            {
                                iDir++;
                                continue;
                            }

                            ProjectItem projectItem = null;
                            string path = info.FullName;
                            path = path.TrimEnd(Path.PathSeparator);
                            // Each folder is paired with a file of the same path plus .vimproj,
                            // opened read-only; when TryOpen returns null the folder is passed
                            // over.
                            Project prj = Project.TryOpen(path + ".vimproj", readOnly: true);
                            if (prj != null)
                            {
                                using (prj)
                                {
                                    bool param = prj.ParamAsBool(ProjectParamType.ProjectPublished);
                                    if (param)
                                    {
                                        bool skip = false;
                                        bool invalidLicense = false;
                                        // A bucket name marks a cloud project. It is kept only if
                                        // the current user has a server region whose id equals the
                                        // project's bucket region, and its license, when found in
                                        // licensesMap, is valid for auth. Projects without a
                                        // bucket skip these checks.
                                        if (!string.IsNullOrEmpty(prj.Params.bucketName))
                                        {
                                            if (UserInfo.CurrentUser?.ServerRegion == null)
                                            {
                                                skip = true;
                                            }
                                            else
                                            {
                                                string region = prj.ParamAsString(ProjectParamType.BucketRegion);
                                                skip = !string.Equals(UserInfo.CurrentUser.ServerRegion.id, region);
                                            }

                                            if (skip)
                                            {
                                                invalidLicense = true;
                                            }
                                            else
                                            {
                                                int licenseId = prj.ParamAsInt(ProjectParamType.LicenseId);
                                                if (licenseId != 0 && licensesMap.Count > 0 &&
                                                    licensesMap.TryGetValue(licenseId, out var l))
                                                {
                                                    invalidLicense = !l.isValidAuth;
                                                }
                                            }
                                        }

                                        if (!skip && !invalidLicense)
                                        {
                                            bool viewerBranchChanged = false;
                                            // The viewer revision and branch-change check run only
                                            // for projects that are not cleared; otherwise the
                                            // flag stays false.
                                            if (!prj.IsCleared)
                                            {
                                                prj.Prj4_selectViewerRevision();
                                                viewerBranchChanged = prj.is_viewer_branch_changed();
                                            }

                                            projectItem = new ProjectItem(info, prj);
                                            projectItem.IsCachesViewerBranchChanged = viewerBranchChanged;
                                        }
                                    }
                                }

                                if (projectItem != null)
                                {
                                    bool just = false;
                                    ProjectItem item = GetProjectsListItem(projectItem.Reference);
                                    // With no match by reference, the bucket name is tried. A
                                    // bucket match that already has a cache counts as just created
                                    // and is left untouched.
                                    if (item == null && projectItem.Reference.BucketName.HasValue())
                                    {
                                        item = findProject(projectItem.Reference.BucketName);
                                        just = (item != null && item.HasCache); //justCreated
                                    }

                                    if (!just)
                                    {
                                        // A cloud project is listed only if the cached team
                                        // includes the current user's email, or if no team is
                                        // cached, since a null team counts as membership.
                                        bool teamContains = false;
                                        //do not download teams for personal projects
                                        if (string.IsNullOrEmpty(prj.Params.bucketName))
                                        {
                                            teamContains = true;
                                        }
                                        else
                                        {
                                            List<Project.TeamUser> team =
                                                Cache.TeamLoad(projectItem.Reference);
                                            if (team != null)
                                            {
                                                foreach (Project.TeamUser one in team)
                                                {
                                                    if (UserInfo.IsUserEmailSameAsCurrent(one.EMail))
                                                    {
                                                        teamContains = true;
                                                        break;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                teamContains = true;
                                            }
                                        }

                                        if (teamContains)
                                        {
                                            if (item != null)
                                            {
                                                if (item.changeFromCache(projectItem))
                                                {
                                                    listChanged.Add(item);
                                                }

                                                // Clearing the stamp marks the item as still
                                                // present, so updateEnded will not delete it.
                                                if (item.stamp == (object)this)
                                                {
                                                    item.stamp = null;
                                                }
                                            }
                                            else
                                            {
                                                // projectsList is shared, so additions happen under
                                                // _listLocker; the batch lists are local to this
                                                // call.
                                                lock (_listLocker)
                                                {
                                                    projectsList.Add(projectItem);
                                                }

                                                listAdd.Add(projectItem);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write("Work_GetProjectsList.updateDirs exception: {0}", ex.ToString());
                        }

                        iDir++;
                        // Comparing the current TickCount with the start bounds one call to
                        // roughly 100 ms of directories.
                        if (DeltaTicks(Environment.TickCount, timeStart) > 100)
                        {
                            break;
                        }
                    }

                    // Batches are posted on every call, including partial ones cut short by the
                    // time limit.
                    postAdded(listAdd);
                    postChanged(listChanged);

                    if (iDir >= dirs.Length)
                    {
                        state = State.BeginCloud;
                    }
                }
                else
                {
                    state = State.BeginCloud;
                }
            }
            /// <summary>
            /// Cloud listing starts only when the last web connection succeeded, a user is logged
            /// in and that user's server region has a non-empty id; otherwise the work goes
            /// straight to Ended. Each run restarts at page 0.
            /// </summary>
            private void updateBeginCloud()
            {
                if (Web.LastConnected && UserInfo.IsLogin &&
                    UserInfo.CurrentUser.ServerRegion is {id.Length: > 0})
                {
                    page = 0;
                    state = State.Cloud;
                    // updateCloud is async void, so this returns at its first await and the state
                    // stays Cloud until the page loop ends.
                    updateCloud();
                }
                else
                {
                    state = State.Ended;
                }
            }

            /// <summary>
            /// Fetches one page of cloud projects and merges it into projectsList the way
            /// updateDirs does. It then calls itself for the next page until the count the server
            /// reported is covered. A cancel or a failed result sets Ended, and failures are also
            /// raised through OnProjectsListCloudError.
            /// </summary>
            private async void updateCloud()
            {
                ctx.CancellationToken = cancellationTokenSource.Token;
                (ResultInfo result, ICollection<ProjectInfo> list, int count) = await CloudProjectClient.GetProjectListAsync(ctx, page, pageSize);

                // Checked after the await, so a cancel made through end() stops the loop before
                // the list is touched.
                if (requestCancel)
                {
                    state = State.Ended;
                    return;
                }
                
                if (!result.IsOk)
                {
                    OnProjectsListCloudError?.Invoke(result);
                    state = State.Ended;
                    return;
                }

                total = count;
                List<ProjectItem> listAdd = new List<ProjectItem>();
                List<ProjectItem> listChanged = new List<ProjectItem>();

                foreach (var project in list)
                {
                    // The comparison is ordinal, character by character, not numeric.
                    if (string.CompareOrdinal(project.version, ProjectParams.ClassVersion) < 0)
                    {
                        // Project version must be >= current version, if not ignore project
                        continue;
                    }

                    var licenseId = project.licenseId;
                    // Same license rule as the local scan: drop only when the id is non-zero, the
                    // map is non-empty and the mapped license is not valid for auth.
                    if (licenseId != 0 && licensesMap.Count > 0 && licensesMap.TryGetValue(licenseId, out var l) && l.isValidAuth == false)
                        continue;

                    ProjectItem projectItem = new ProjectItem(project);
                    ProjectItem item = GetProjectsListItem(projectItem.Reference);
                    if (item == null)
                    {
                        item = findProject(projectItem.Reference.BucketName);
                    }

                    if (item != null)
                    {
                        if (item.changeFromCloud(projectItem))
                        {
                            listChanged.Add(item);
                        }

                        // Both stamps are cleared for a matched item, so updateEnded neither
                        // deletes it nor marks it as missing from the cloud.
                        if (item.stamp == (object)this)
                        {
                            item.stamp = null;
                        }

                        if (item.cloud_stamp == (object)this)
                        {
                            item.cloud_stamp = null;
                        }
                    }
                    else
                    {
                        lock (_listLocker)
                        {
                            projectsList.Add(projectItem);
                        }

                        listAdd.Add(projectItem);
                    }
                }

                postAdded(listAdd);
                postChanged(listChanged);

                page++;
                // With pageSize 24 and total 50, page becomes 1, 2, then 3; 72 > 50 ends the loop,
                // so three requests cover the 50 projects.
                if (page * pageSize > total)
                {
                    state = State.Ended;
                }
                else
                {
                    updateCloud();
                }
            }

            /// <summary>
            /// Reconciles after both scans, entirely under _listLocker, and raises events while the
            /// lock is held. An item still stamped by this work was not found anywhere and is
            /// removed. An item whose stamp was cleared but whose cloud_stamp was not was seen
            /// locally but not in the cloud, so its cloud revision is cleared and it is reported as
            /// changed.
            /// </summary>
            private void updateEnded()
            {
                List<ProjectItem> listDeleted = new List<ProjectItem>();
                List<ProjectItem> listChanged = new List<ProjectItem>();
                lock (_listLocker)
                {
                    foreach (var it in projectsList)
                    {
                        if (it.stamp == (object)this)
                        {
                            listDeleted.Add(it);
                        }
                        else if (it.cloud_stamp == (object)this)
                        {
                            it.CloudUpdated = true;
                            it.CloudRevizion = null;
                            listChanged.Add(it);
                        }
                    }

                    if (listDeleted.Count > 0)
                    {
                        foreach (var one in listDeleted)
                        {
                            projectsList.Remove(one);
                        }

                        OnProjectsListDeleted?.Invoke(listDeleted);
                    }

                    if (listChanged.Count > 0)
                    {
                        OnProjectsListChanged?.Invoke(listChanged);
                    }

                    // When online and logged in, each remaining item not yet flagged CloudUpdated
                    // is flagged and reported, so every item ends with its cloud status marked as
                    // updated.
                    if (Web.LastConnected && UserInfo.IsLogin)
                    {
                        listChanged = new List<ProjectItem>();
                        foreach (var it in projectsList)
                        {
                            if (!it.CloudUpdated)
                            {
                                it.CloudUpdated = true;
                                listChanged.Add(it);
                            }
                        }

                        if (listChanged.Count > 0)
                        {
                            OnProjectsListChanged?.Invoke(listChanged);
                        }
                    }
                }
            }

            /// <summary>
            /// Polled repeatedly. Returns false only from Ended, after running updateEnded;
            /// progress is always reported as 0.
            /// </summary>
            public override bool update(out float progress)
            {
                progress = 0;
                switch (state)
                {
                    case State.Init:
                        updateInit();
                        break;
                    case State.Dirs:
                        updateDirs();
                        break;
                    case State.BeginCloud:
                        updateBeginCloud();
                        break;
                    case State.Ended:
                        updateEnded();
                        return false;
                }

                return true;
            }

            /// <summary>
            /// A cancel only needs handling while a cloud request is pending. requestCancel makes
            /// updateCloud stop after its await, and AddWaitCancel registers this work to be waited
            /// on.
            /// </summary>
            public override void end(bool canceled)
            {
                if (canceled && state == State.Cloud)
                {
                    requestCancel = true;
                    AddWaitCancel(this);
                }
            }

            /// <summary>
            /// True while the cloud loop is still running, that is, until updateCloud sets Ended.
            /// </summary>
            public override bool endWaitCancel()
            {
                return state == State.Cloud;
            }
        }

        /// <summary>
        /// Shape of a project list in JSON. Property names are the JSON keys as written, since
        /// System.Text.Json matches names case-sensitively by default.
        /// </summary>
        internal class JListProjects
        {
            public class Revision
            {
                public int number { get; set; }
                public string project_version { get; set; }
            }

            public class Owner
            {
                public string fullname { get; set; }
            }

            public class Item
            {
                public int id { get; set; }
                public string uuid { get; set; }
                public string title { get; set; }
                public string created { get; set; }
                public string updated { get; set; }
                public bool archived { get; set; }
                public bool frozen { get; set; }
                public int accessLevel { get; set; }
                public Revision revision { get; set; }
                public Owner owner { get; set; }
                public string preview { get; set; }
                public string smallPreview { get; set; }
                public bool isLocal { get; set; }
                public string localPath { get; set; }
                public int deleteProject { get; set; }
                public int archiveProject { get; set; }
                public int shareProject { get; set; }
                public int license_id { get; set; }
                public int licenseRole { get; set; }
            }

            public int count { get; set; }
            public int pages { get; set; }
            public int limit { get; set; }
            public string synchronized { get; set; }
            public List<Item> data { get; set; }
        }

        [JsonSerializable(typeof(JListProjects), GenerationMode = JsonSourceGenerationMode.Metadata)]        
        internal partial class JListProjectsContext : JsonSerializerContext
        {
        }
    }
}
