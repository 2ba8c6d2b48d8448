/*
 * Tracks the known project items and at most one open Project for the console commands.
 * FillProjects collects items from the revision-control project list, and FindProject picks one by
 * bucket or file path. OpenProject closes any current project, takes an RPC lock on the project
 * folder, opens the cloud or local project and then opens it in the marker API. Failures on that
 * path go through OnOpenProjectError, which disposes the partly opened project, releases the lock
 * and sets the exit code. CloseProject undoes a successful open in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using PellaTia;
using BelteRel.Common;
using DorviLin;
using ralveto;
using vim.AppOp;
using static vim.MarkerAPI;
using static amazon.lib.RevisionControl;

namespace BelteRel.CommandPrompt
{
    public class ProjectManager
    {
        /// <summary>
        /// Holds the folder lock from a successful TryLockProjectAsync until UnlockProject disposes
        /// it.
        /// </summary>
        private DorviLin.RPC.Locker _projectLocker;

        public List<ProjectItem> ProjectItems { get; } = new List<ProjectItem>();
        public Project Project { get; private set; }

        public Task FillProjects(CancellationToken token = default)
        {
            Log.Write("Reading Evvirel projects...");
            // The handler appends whatever list the event delivers and logs the running total.
            // ProjectItems is never cleared here, so each call adds another handler and later
            // lists accumulate.
            OnProjectsListAdded += projects =>
            {
                ProjectItems.AddRange(projects);
                Log.Write($"Read {ProjectItems.Count} projects");
            };
            return LoadProjectsListAsync(token);
        }

        public ProjectItem FindProject(string bucketOrFolder)
        {
            Log.Write("Searching for project (" + bucketOrFolder + ")...");
            // The ".vimproj" suffix check is case-sensitive. Any other argument is treated as a
            // bucket or folder name and turned into a file path by MakeFilePath.
            string filePath = bucketOrFolder.EndsWith(".vimproj") 
                ? bucketOrFolder 
                : ProjectReference.MakeFilePath(bucketOrFolder);
            ProjectReference projectReference = new ProjectReference(bucketOrFolder, filePath);

            // The first search uses the bucket-plus-path reference, so a cloud project with that
            // bucket can match.
            ProjectItem projectItem = ProjectItems.FirstOrDefault(p => p.Reference.EqualsCloudOrLocal(projectReference));
            if (projectItem != null)
            {
                Log.Write(PellaTia.Resources.ConsoleCommandProjectFound);
                return projectItem;
            }
            // The fallback search matches on the file path alone; null is returned only after both
            // searches miss.
            projectReference = new ProjectReference(filePath);

            projectItem = ProjectItems.FirstOrDefault(p => p.Reference.EqualsCloudOrLocal(projectReference));
            if (projectItem != null)
            {
                Log.Write(PellaTia.Resources.ConsoleCommandProjectFound);
                return projectItem;
            }
            Log.Write(PellaTia.Resources.ConsoleCommandsMessageProjectNotFoundError, bucketOrFolder);
            return null;
        }

        /// <summary>
        /// Turns any exception from OpenProject, such as the lock and open exceptions thrown there,
        /// into a logged false.
        /// </summary>
        public async Task<bool> TryOpenProject(ProjectItem projectItem, CancellationToken token = default)
        {
            try
            {
                await OpenProject(projectItem, token);
            }
            catch (Exception e)
            {
                Log.Write(PellaTia.Resources.ConsoleCommandsMessageOpenProjectException, e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Steps run in a fixed order: close any open project, refuse a folder already reported as
        /// lock host, take the RPC lock, open the project, then open it in the marker API. The lock
        /// is held before the project is touched, and each failure after it releases the lock
        /// through OnOpenProjectError.
        /// </summary>
        public async Task OpenProject(ProjectItem projectItem, CancellationToken token = default)
        {
            Log.Write(PellaTia.Resources.ConsoleCommandProjectOpening, projectItem.Title);
            if (Project != null)
            {
                CloseProject();
            }
            string folder = GetProjectFolder(projectItem.Reference);
            // This check throws before any lock is taken, so nothing needs releasing.
            if (ServiceClient.Singleton.appMaster.appShare.IsLockHost("LockHostDB", folder))
            {
                Log.Write(string.Format(PellaTia.Resources.ConsoleCommandsMessageProjectLockedError, projectItem.Title));
                throw new ProjectLockedException(projectItem.Title);
            }
            // TryLockProjectAsync has already logged and cleaned up on failure; this line adds the
            // locked message and the exception.
            if (!await TryLockProjectAsync(folder, token))
            {
                Log.Write(string.Format(PellaTia.Resources.ConsoleCommandsMessageProjectLockedError, projectItem.Title));
                throw new ProjectLockedException(projectItem.Title);
            }
            if (!await TryOpenProjectAsync(projectItem, token))
            {
                string error = string.Format(PellaTia.Resources.ConsoleCommandsMessageProjectOpenError, projectItem.Title);
                Log.Write(error);
                throw new ProjectOpenException(projectItem.Title, error);
            }
            await OpenProjectMarkerApi(token);
        }

        public void CloseProject()
        {
            // Returns at once when nothing is open, so calling it twice is harmless.
            if (Project == null) return;

            Log.Write(PellaTia.Resources.ConsoleCommandProjectClosing, Project.Title);
            // The marker API is closed before the project is disposed, the reverse of the opening
            // order.
            vim.Marker.api.CloseProject();
            Project.Dispose();
            Project = null;
            UnlockProject();
        }

        private async Task OpenProjectMarkerApi(CancellationToken token)
        {
            OpenProjectArgs openProjectArgs = new OpenProjectArgs { project = Project };
            ResultInfo resultInfo = vim.Marker.api.OpenProject(openProjectArgs);

            // NeedsUpdate is not treated as failure; the project is updated and opened in one
            // call, and only that call's result is judged.
            if (resultInfo.res == Result.NeedsUpdate)
            {
                Context ctx = ResourceGuard.App.NewContext("UpdateAndOpenProject", token);
                resultInfo = await vim.Marker.api.UpdateAndOpenProject(ctx, openProjectArgs);
            }
            if (resultInfo.IsOk)
            {
                Log.Write(PellaTia.Resources.ConsoleCommandProjectOpened);
                return;
            }
            string message = string.Format(PellaTia.Resources.ConsoleCommandsMessageMarkerApiError, resultInfo.ToString());
            // Disposes the project and releases the lock before throwing, so the caller receives
            // no half-opened project.
            OnOpenProjectError(message);
            throw new ProjectOpenException(message);
        }

        private async Task<bool> TryOpenProjectAsync(ProjectItem projectItem, CancellationToken token)
        {
            try
            {
                bool isOpen;
                if (projectItem.Reference.IsCloudProject())
                {
                    isOpen = await TryOpenCloudProjectAsync(projectItem, token);
                }
                else
                {
                    isOpen = TryOpenLocalProject(projectItem, token);
                }
                return isOpen;
            }
            catch (Exception e)
            {
                // Any exception from either open path becomes a false return after the project and
                // lock are cleaned up.
                OnOpenProjectError(string.Format(PellaTia.Resources.ConsoleCommandsMessageOpenProjectException, e));
            }
            return false;
        }

        private async Task<bool> TryOpenCloudProjectAsync(ProjectItem projectItem, CancellationToken token)
        {
            Context ctx = ResourceGuard.App.NewContext("OpenCloudProject", token);

            // Comparing with true also treats an unknown (null) connection state as offline.
            if (amazon.lib.Web.IsConnected != true)
            {
                OnOpenProjectError(PellaTia.Resources.ConsoleCommandsMessageProjectOfflineError);
                return false;
            }
            ProjectReference prjRef = new ProjectReference(projectItem.Reference.BucketName, projectItem.Reference.FilePath, projectItem.Reference.LocalStoragePath);
            // A copy of the reference gets a file path derived from the bucket when the item has
            // none; the item's own FilePath is left as is.
            if (string.IsNullOrEmpty(projectItem.Reference.FilePath))
            {
                prjRef.FilePath = ProjectReference.MakeFilePath(projectItem.Reference.BucketName);
            }
            ResultInfo updateResult = await WaitUpdateUserCapsInfoAsync(ctx);
            if (!updateResult.IsOk)
            {
                OnOpenProjectError(string.Format(PellaTia.Resources.ConsoleCommandsMessageWaitUpdateUserCapsError, updateResult.ToString()));
                return false;
            }
            (ResultInfo accessResult, ClouderProjectInfo prjInfo) = await CloudProjectClient.GetProjectInfoAsync(ctx, prjRef);
            if (!accessResult.IsOk)
            {
                OnOpenProjectError(string.Format(PellaTia.Resources.ConsoleCommandsMessageAccessLevelError, accessResult.ToString()));
                return false;
            }
            // Suspended and archived projects are both refused with the same archive message.
            if (prjInfo.suspended || prjInfo.archived)
            {
                OnOpenProjectError(string.Format(PellaTia.Resources.ConsoleCommandsMessageSyncError, PellaTia.Resources.ConsoleCommandsMessageProjectArchive));
                return false;
            }
            (ResultInfo syncResult, Project prj, _) = await UpdateAsync(ctx, null, null, prjRef, -1);
            // Project is assigned before the sync result is checked, so OnOpenProjectError can
            // dispose it if the checks below fail.
            Project = prj;
            projectItem.Reference.LocalStoragePath = prjRef.LocalStoragePath;
            // && binds tighter than ||: any negative result fails, and a non-negative result fails
            // unless it is OK or LowIsSameData. LowIsSameData is therefore accepted only when its
            // value is non-negative.
            if (syncResult.res < 0 || syncResult.res != Result.LowIsSameData && !syncResult.IsOk)
            {
                OnOpenProjectError(string.Format(PellaTia.Resources.ConsoleCommandsMessageSyncError, syncResult.ToString()));
                return false;
            }
            // Versions are compared as strings, ordinally and ignoring case; a project version
            // that sorts before ProjectParams.ClassVersion is refused.
            if (string.Compare(Project.Params.version, ProjectParams.ClassVersion, StringComparison.OrdinalIgnoreCase) < 0)
            {
                OnOpenProjectError(string.Format(PellaTia.Resources.ConsoleCommandsMessageCloudLowerVersionError, ProjectParams.ClassVersion));
                return false;
            }
            Project.UpdateViewerRevizionBranch(false, true);
            // A revision ID of 0 means the viewer branch has no revision yet, so one is created;
            // otherwise the latest one is selected.
            int revisionId = Project.Prj4_QueryLastRevision(ralveto.db.ProjectBranchType.Viewer);
            if (revisionId != 0)
            {
                Project.Prj4_SelectRevisonById(revisionId);
            }
            else
            {
                Project.Prj4_CreateViewerRevision();
            }
            return true;
        }

        private bool TryOpenLocalProject(ProjectItem projectItem, CancellationToken token)
        {
            // A null result from TryOpen means the file could not be opened as a project.
            Project = Project.TryOpen(projectItem.Reference.FilePath);
            if (Project == null)
            {
                OnOpenProjectError(PellaTia.Resources.ConsoleCommandsMessageLocalProjectNotFoundError);
                return false;
            }
            if (string.Compare(Project.Params.version, ProjectParams.ClassVersion, StringComparison.OrdinalIgnoreCase) < 0)
            {
                OnOpenProjectError(string.Format(PellaTia.Resources.ConsoleCommandsMessageLocalLowerVersionError, ProjectParams.ClassVersion));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Shared by every failure on the open path: it disposes any partly opened project,
        /// releases the folder lock, logs the message and sets OpenProjectException as the exit
        /// code.
        /// </summary>
        private void OnOpenProjectError(string message)
        {
            if (Project != null)
            {
                Project.Dispose();
                Project = null;
            }
            UnlockProject();
            Log.Write(message);
            Environment.ExitCode = (int)ExitCode.OpenProjectException;
        }

        private static string GetProjectFolder(ProjectReference projectReference)
        {
            // Picks the lock folder. With no bucket, or with both bucket and path, it is the
            // folder of FilePath; only a bucket with an empty FilePath uses the bucket name
            // itself.
            if (string.IsNullOrEmpty(projectReference.BucketName))
            {
                return ProjectReference.GetFolderName(projectReference.FilePath);
            }
            if (string.IsNullOrEmpty(projectReference.FilePath))
            {
                return projectReference.BucketName;
            }
            return ProjectReference.GetFolderName(projectReference.FilePath);
        }

        private async Task<bool> TryLockProjectAsync(string folder, CancellationToken token)
        {
            DorviLin.RPC.Locker rpcLocker = ServiceClient.Singleton.appMaster.appShare.rpc.NewLocker("rpcLockHostProject", folder);
            DorviLin.RPC.Result lockRes = await rpcLocker.LockAsync(token);
            // On failure the new locker is disposed here, and _projectLocker keeps its previous
            // value.
            if (lockRes != DorviLin.RPC.Result.Ok)
            {
                string message = string.Format(PellaTia.Resources.ConsoleCommandsRPCError, lockRes.ToString());
                OnOpenProjectError(message);
                rpcLocker.Dispose();
                return false;
            }
            _projectLocker = rpcLocker;
            return true;
        }

        private void UnlockProject()
        {
            // Does nothing when no lock was ever stored.
            _projectLocker?.Dispose();
        }
    }
}
