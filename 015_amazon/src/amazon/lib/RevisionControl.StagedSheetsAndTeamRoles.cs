using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using vim.AppOp;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
#if STAGED_SHEETS_LAYER // out of the build: needs a job spooler and a staged-sheet upload the tree does not hold (Spooler.PlanJob, the inner RequestStagedSheetsAsync); nothing calls them
        /// <summary>
        /// Asynchronous request sync (upload) Documents for specified Project.
        /// </summary>
        /// <param name="currentContext">Execution context for session validation. Please crate it via <code>ResourceGuard.App.NewContext()</code></param>
        /// <param name="prj">[In] Project for document operation</param>
        /// <param name="answer">[Out] Invoked after background operation completes carrying
        /// <code>ResultInfo</code></param>
        /// <returns>Task of async metadata request operation (without ResultInfo)</returns>
        public static Task RequestStagedSheetsAsync(vim.AppOp.Context currentContext,
            ralveto.Project prj, Action<ResultInfo> answer = null)
        {
            // Plans a single job with weight 1, so the reporter created from this bridge covers
            // the whole upload as one unit of progress.
            var pb = new ProgressMiddleBridge(currentContext,
                new Spooler()
                    .PlanJob("Uploading Sheets", 1f)
            );
            // Task.Run moves the request off the caller's thread; the returned task completes only
            // after the callback has run on the UI thread.
            return Task.Run(async () =>
            {
                // ConfigureAwait(false) keeps the continuation on the pool thread, so disposal
                // runs off the UI thread and the switch to the UI context happens only at the
                // explicit await below.
                ResultInfo r = await RequestStagedSheetsAsync(pb.ctx, pb.CreateReporter(), prj).ConfigureAwait(false);
                // The bridge is disposed once the inner request has returned its ResultInfo and
                // before control moves to the UI thread, so its context and reporter are no longer
                // used by the time the callback runs.
                pb.Dispose();
                // Resumes on the UI synchronization context so the callback can touch UI state;
                // every step after this await runs on the UI thread, not the pool thread.
                await AsyncUtil.SynchronizationContextUI; 
                answer?.Invoke(r);
            });
        }
        
        /// <summary>
        /// Asynchronous request metadata for Documents of supplied Project
        /// </summary>
        /// <param name="currentContext">Execution context for session validation. Please crate it via <code>ResourceGuard.App.NewContext()</code></param>
        /// <param name="prj">[In] Project for document operation</param>
        /// <param name="sheets">[in] List of documents to be operated on.</param>
        /// <param name="answer">[Out] Invoked after background operation completes carrying
        /// <code>ResultInfo</code></param>
        /// <returns>Task of async metadata request operation (without ResultInfo)</returns>
        public static Task RequestSheetsMetaAsync(vim.AppOp.Context currentContext,
            ralveto.Project prj, IEnumerable<ralveto.Project.IDocument> sheets,
            Action<ResultInfo> answer = null)
        {
            var pb = new ProgressMiddleBridge(currentContext,
                new Spooler()
                    .PlanJob("synchronizing sheet revisions", 1.0f)
            );
            return Task.Run(async () =>
            {
                // The reporter is created with a null argument and a weight of 1, matching the
                // single job planned above, so this request fills the whole progress range.
                ResultInfo r = await RequestSheetsMetaAsync(pb.ctx, pb.CreateReporter(null, 1f), prj, sheets).ConfigureAwait(false);
                pb.Dispose();
                await AsyncUtil.SynchronizationContextUI; 
                answer?.Invoke(r);
            });
        }
#endif

        public static Task ProjectTeamRoleEditAsync(ralveto.ProjectReference projectReference, string uid, int role_id, Action<ResultInfo> answer = null)
        {
            return Task.Run(async () =>
            {
                // Each team call opens its own context named after the request, rather than taking
                // one from the caller as the sheet methods do.
                ResultInfo result = await ProjectTeamRoleEditAsync(ResourceGuard.App.NewContext("Request_ProjectTeamRoleEdit"), projectReference, uid, role_id).ConfigureAwait(false);
                // With no callback, the result is dropped and the switch to the UI thread is
                // skipped entirely.
                if (answer != null)
                {
                    await AsyncUtil.SynchronizationContextUI;
                    answer(result);
                }
            });
        }

        public static Task ProjectTeamRoleDeleteAsync(ralveto.ProjectReference projectReference, string uid, Action<ResultInfo> answer = null)
        {
            return Task.Run(async () =>
            {
                ResultInfo result = await ProjectTeamRoleDeleteAsync(ResourceGuard.App.NewContext("Request_ProjectTeamRoleDelete"), projectReference, uid).ConfigureAwait(false);
                if (answer != null)
                {
                    await AsyncUtil.SynchronizationContextUI;
                    answer(result);
                }
            });
        }

        public static Task GetProjectTeamAsync(ralveto.ProjectReference projectReference, bool IsFullTeam, Action<ResultInfo, ralveto.ProjectReference, List<ralveto.Project.TeamUser>> answer)
        {
            return Task.Run(async () =>
            {
                // The overload returns the result together with the team list, and the callback
                // also gets the project reference so one handler can tell which project's team
                // arrived.
                var (resultInfo, list) = await GetProjectTeamAsync(ResourceGuard.App.NewContext("Request_ProjectTeam"), projectReference, IsFullTeam).ConfigureAwait(false);
                if (answer != null)
                {
                    await AsyncUtil.SynchronizationContextUI;
                    answer(resultInfo, projectReference, list);
                }
            });
        }

        public static Task ProjectTeamRoleInviteAsync(ralveto.ProjectReference projectReference, IList<string> emails, int role_id, Action<ResultInfo, ProjectTeamRoleInviteResult> answer = null)
        {
            return Task.Run(async () =>
            {
                // The second element carries the per-invite outcome alongside the overall
                // ResultInfo.
                var (resultInfo, tuple) = await ProjectTeamRoleInviteAsync(ResourceGuard.App.NewContext("Request_ProjectTeamRoleInvite"), projectReference, emails, role_id).ConfigureAwait(false);
                if (answer != null)
                {
                    await AsyncUtil.SynchronizationContextUI;
                    answer(resultInfo, tuple);
                }
            });
        }

        public static Task ProjectChangeOwnerAsync(ralveto.ProjectReference projectReference, string uid, int role_id, Action<ResultInfo> answer = null)
        {
            return Task.Run(async () =>
            {
                ResultInfo result = await ProjectChangeOwnerAsync(ResourceGuard.App.NewContext("Request_ProjectChangeOwner"), projectReference, uid, role_id).ConfigureAwait(false);
                if (answer != null)
                {
                    await AsyncUtil.SynchronizationContextUI;
                    answer(result);
                }
            });
        }

        /// <summary>
        /// migrate_id is nullable; null is passed on as 0, which the inner request sends without a migrateId.
        /// </summary>
        public static Task LicenseRoleDeleteAsync(int licenseId, int role_id, int? migrate_id, Action<ResultInfo> answer = null)
        {
            return Task.Run(async () =>
            {
                ResultInfo result = await LicenseRoleDeleteAsync(ResourceGuard.App.NewContext("Request_LicenseRoleDelete"), licenseId, role_id, migrate_id ?? 0).ConfigureAwait(false);
                if (answer != null)
                {
                    await AsyncUtil.SynchronizationContextUI;
                    answer(result);
                }
            });
        }
    }
}
