/*
 * Runs a markers or clashes export as a state machine inside Exec. It restores the login or asks
 * for one, then reads the CAD's saved project link or lets the user create or pick a project. It
 * then checks the project's server region and database lock, updates the project, and finally
 * either opens the viewer with markers activated or exports clashes. Each case sets `state` for
 * the next pass, dialogs can send the flow back to project choice, and any failure or cancel
 * returns a ResultExport at once. The project fields carry data between states, and freeResources
 * releases them.
 */
using amazon.lib;
using PellaTia;
using Microsoft.Win32;
using DorviLin;
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using vim;
using Point = System.Windows.Point;

namespace BribeRo
{
    public partial class AppShareGUIMaster : DorviLin.AppMasterClient, vim.Rpc.IDirectImportSupporter, vim.ViewerRpc.IAsyncImportSupporter
    {
        /// <summary>
        /// Handles one export for one CAD client; ShowCurrentIssue is passed to the viewer when
        /// markers are activated.
        /// </summary>
        internal class ExportMarkersOrClashes : ExportBase
        {
            /// <summary>
            /// Current step of the loop in Exec; the loop stops only when this becomes End.
            /// </summary>
            private State state;

            /// <summary>
            /// Set from the saved link in ReadProjectLink or from the picked project in
            /// SelectProjectExist, then read by CheckRegion, CheckLock and UpdateProject.
            /// </summary>
            private ralveto.ProjectReference projectReference;
            /// <summary>
            /// Link record read from storage, or the one returned by updateCadLink after a project
            /// is created or updated.
            /// </summary>
            private ralveto.db.ProjectLink dbProjectLinkRec;
            /// <summary>
            /// Progress handle from tryUpdateAsync; its request is cancelled in freeResources and
            /// before UpdateProject is retried after re-authorisation.
            /// </summary>
            private ralveto.ProgressAsyncInterface lockDBProgress;
            /// <summary>
            /// Opened project from CreateProject or UpdateProject, used by Work; this object
            /// disposes it in freeResources.
            /// </summary>
            private ralveto.Project project;
            /// <summary>
            /// Sent as the bool argument of rpcActivateMarkers when the viewer is opened.
            /// </summary>
            public bool ShowCurrentIssue;

            /// <summary>
            /// Since project and lockDBProgress are set to null here, a second call does no more
            /// work; SelectProjectNewOrExist calls it with false so each new choice starts clean.
            /// </summary>
            public override void freeResources(bool keepBranch)
            {
                dbProjectLinkRec = null;
                if (project != null)
                {
                    // The branch is deleted while the project is still alive, because
                    // doDeleteBranch needs it before Dispose.
                    if (!keepBranch)
                        this.THIS.doDeleteBranch(project);
                    project.Dispose();
                    project = null;
                }

                if (lockDBProgress != null)
                {
                    // Any request still in flight is cancelled before the handle is dropped.
                    lockDBProgress.CancelRequest();
                    lockDBProgress = null;
                }
            }

            /// <summary>
            /// Outcome of Exec paired with the viewer's peer id; failures use the constructor,
            /// which sets the id to -1, while success paths set the id from the launched viewer or
            /// the clash export.
            /// </summary>
            internal struct ResultExport
            {
                public App.ResultExt resExt;
                public int viewer_peer_id;
                public bool IsOk => resExt.IsOk;

                public ResultExport(App.ResultExt resExt)
                {
                    this.resExt = resExt;
                    this.viewer_peer_id = -1;
                }
            }
            /// <summary>
            /// Fails early if InitializeServiceGUI fails; every await in the loop uses
            /// cancelSource.Token, so the wait window's cancel callback can stop any step.
            /// </summary>
            internal async Task<ResultExport> Exec(ExportType exportType)
            {
                App.ResultExt resParam = this.InitializeServiceGUI(exportType, null);
                if (!resParam.IsOk)
                    return new ResultExport(resParam);

                // Starts at RestoreLogin; every pass logs the stage name, so a log shows the path
                // the user took.
                for (state = State.RestoreLogin; state != State.End;)
                {
                    SLog.Write($"Exec{exportType}.Stage: {state}");
                    switch (state)
                    {
                        case State.RestoreLogin:
                            // The wait window's cancel action cancels cancelSource, which ends the
                            // awaited RestoreLogin.
                            App.THIS.markersWindow.show_wait(() => cancelSource.Cancel(), MarkersWindow.WaitMessageId.RestoreLogin, true);

                            ResultRestoreLogin resRestoreLogin = await RestoreLogin(cancelSource.Token);
                            if (!resRestoreLogin.resExt.IsOk)
                                return new ResultExport(resRestoreLogin.resExt);
                            // Full login goes on to the project link; a temporary login opens the
                            // viewer with an empty project reference and ends the export as
                            // UserCancel; no login goes to the Login dialog.
                            if (vim.UserInfo.IsLogin)
                                state = State.ReadProjectLink;
                            else if (vim.UserInfo.IsLoginTemporaty)
                            {
                                await THIS.launchViewerAsync(cancelSource.Token, new ralveto.ProjectReference(string.Empty));
                                return new ResultExport(App.ResultExt.UserCancel);
                            }
                            else
                                state = State.Login;
                            break;

                        case State.Login:
                            var resLogin = await App.THIS.markersWindow.show_loginAsync(cancelSource.Token);
                            if (resLogin.resExt.IsOk)
                                state = State.ReadProjectLink;
                            else
                            {
                                // A failed login due to LoginTemporaryByLimit is handled like a
                                // temporary login: the viewer opens with no project and the export
                                // ends as UserCancel.
                                if (resLogin.resExt.resInfo.res == amazon.lib.Result.LoginTemporaryByLimit)
                                {
                                    await THIS.launchViewerAsync(cancelSource.Token, new ralveto.ProjectReference(string.Empty));
                                    return new ResultExport(App.ResultExt.UserCancel);
                                }
                                return new ResultExport(resLogin.resExt);
                            }

                            break;

                        case State.ReadProjectLink:
                            App.THIS.markersWindow.updateSignControl();
                            
                            // A null record means this CAD has no linked project yet, so the user
                            // is asked to create or choose one.
                            var rec = this.getProjectLink();
                            if (rec == null)
                                state = State.SelectProjectNewOrExist;
                            else
                            {
                                // A saved link skips project selection and goes straight to the
                                // region check, with the folder turned into a file path by
                                // MakeFilePath.
                                projectReference = new ralveto.ProjectReference(rec.bucketName, ralveto.ProjectReference.MakeFilePath(rec.folderName), null);
                                dbProjectLinkRec = rec;
                                state = State.CheckRegion;
                            }
                            break;

                        case State.SelectProjectNewOrExist:
                            // Reached again from later states (back buttons, renew dialogs), so
                            // any project opened before is disposed and its branch deleted.
                            freeResources(false);
                            var resNew = await App.THIS.markersWindow.show_new_or_existAsync(cancelSource.Token);
                            if (!resNew.resExt.IsOk)
                                return new ResultExport(resNew.resExt);
                            // Only New and Exist go on; any other answer ends as UserCancel.
                            switch (resNew.answer)
                            {
                                case MarkersWindow.ResultNewOrExist.Answer.New: state = State.CreateProject; break;
                                case MarkersWindow.ResultNewOrExist.Answer.Exist: state = State.SelectProjectExist; break;
                                default: return new ResultExport(App.ResultExt.UserCancel);
                            }
                            break;

                        case State.CreateProject:
                            // Falls back to "New Project" if reading the model name throws; a
                            // ModelName of "C:\\models\\Tower.rvt" gives "Tower".
                            string name = "New Project";
                            try { name = System.IO.Path.GetFileNameWithoutExtension(appCad.ModelName); } catch { }
                            var resCreateProject = await this.THIS.CreateProjectAsync(cancelSource.Token, name);
                            if (!resCreateProject.resExt.IsOk)
                                return new ResultExport(resCreateProject.resExt);

                            // back returns to the new-or-existing choice; a null project without
                            // back means the dialog was cancelled.
                            if (resCreateProject.back)
                            {
                                state = State.SelectProjectNewOrExist;
                            }
                            else if (resCreateProject.project == null)
                            {
                                SLog.Write("CreateNewProject cancel");
                                return new ResultExport(App.ResultExt.UserCancel);
                            }
                            else
                            {
                                this.project = resCreateProject.project;
                                bool? jbStat;
                                // jbStat null records no statistics; true records linkProject3d
                                // and linkProject; false records only linkProject.
                                dbProjectLinkRec = this.THIS.updateCadLink(this.project.GetProjectReference().BucketName, this.project.GetProjectReference().FolderName, appCad, out jbStat);
                                if (jbStat != null)
                                {
                                    if (jbStat.Value)
                                        amazon.lib.Statistic.Add(vim.StatActionType.linkProject3d);
                                    amazon.lib.Statistic.Add(vim.StatActionType.linkProject);
                                }
                                // A new project goes straight to Work, skipping the region, lock
                                // and update steps.
                                state = State.Work;
                            }
                            break;

                        case State.SelectProjectExist:
                            var resSelect = await this.THIS.SelectProjectAsync(cancelSource.Token);
                            if (!resSelect.resExt.IsOk)
                                return new ResultExport(resSelect.resExt);
                            switch (resSelect.answer)
                            {
                                case ResultSelectProject.Answer.Ok:
                                    // The picked project still goes through the region and lock
                                    // checks before it is updated.
                                    projectReference = resSelect.projectItem.Reference;
                                    state = State.CheckRegion;
                                    break;
                                case ResultSelectProject.Answer.Back: state = State.SelectProjectNewOrExist; break;
                                default: return new ResultExport(App.ResultExt.UserCancel);
                            }
                            break;

                        case State.CheckRegion:
                            // The pattern needs a non-null, non-empty region id; a project with no
                            // region skips the check and goes to CheckLock.
                            if (AppShareGUIMaster.projectRegion(projectReference) is string regionId && regionId.Length > 0)
                            {
                                // No check is done if the user has no server region; otherwise any
                                // difference in the ids (for example project "eu" and user "us")
                                // shows the region dialog.
                                if (vim.UserInfo.CurrentUser?.ServerRegion?.id != null &&
                                    string.Compare(regionId, vim.UserInfo.CurrentUser.ServerRegion.id) != 0)
                                {
                                    var resShowRegion = await App.THIS.markersWindow.show_regionAsync(cancelSource.Token, regionId, vim.UserInfo.CurrentUser.ServerRegion.id);
                                    if (!resShowRegion.resExt.IsOk)
                                        return new ResultExport(resShowRegion.resExt);
                                    // renew returns to project choice, and the break skips the
                                    // CheckLock assignment below.
                                    if (resShowRegion.renew) state = State.SelectProjectNewOrExist;
                                    else return new ResultExport(App.ResultExt.UserCancel);
                                    break;
                                }
                            }
                            state = State.CheckLock;
                            break;

                        case State.CheckLock:
                            // If the folder's LockHostDB lock is held, the user may go on to the
                            // update (next) or cancel.
                            if (this.THIS.appShare.IsLockHost("LockHostDB", this.THIS.projectFolder(projectReference)))
                            {
                                var resShowLock = await App.THIS.markersWindow.show_lockAsync(cancelSource.Token, projectReference, "LockHostDB");
                                if (!resShowLock.resExt.IsOk)
                                    return new ResultExport(resShowLock.resExt);
                                if (resShowLock.next)
                                    state = State.UpdateProject;
                                else return new ResultExport(App.ResultExt.UserCancel);
                            }
                            else
                                state = State.UpdateProject;
                            break;

                        case State.UpdateProject:
                            // True for both types that Work handles; it is passed on to
                            // tryUpdateAsync.
                            bool skipDeleteBranch = exportType == ExportType.Clashes || exportType == ExportType.Markers;
                            var res = await this.THIS.tryUpdateAsync(cancelSource.Token, projectReference, skipDeleteBranch);
                            // Stored whatever the outcome, so freeResources or the re-auth retry
                            // can cancel the request.
                            lockDBProgress = res.progress;
                            // Three outcomes: a project opens and goes to Work, an error goes to
                            // the renew dialogs, and no project with an OK result is treated as a
                            // cancel.
                            if (res.project != null)
                            {
                                this.project = res.project;
                                bool? jbStat;
                                dbProjectLinkRec = this.THIS.updateCadLink(projectReference.BucketName, projectReference.FolderName, appCad, out jbStat);
                                if (jbStat != null)
                                {
                                    if (jbStat.Value)
                                        amazon.lib.Statistic.Add(vim.StatActionType.linkProject3d);
                                    amazon.lib.Statistic.Add(vim.StatActionType.linkProject);
                                }
                                state = State.Work;
                            }
                            else if (!res.resExt.IsOk)
                            {
                                string info = $"rpc: {res.resExt.rpcRes.ToString()}, result: {res.resExt.resInfo}";
                                SLog.Write("RequestExport.tryUpdate: error: {0}", info);
                                if (App.THIS.markersWindow != null)
                                {
                                    // A false return ends as UserCancel; on true the flags pick
                                    // the dialog shown, with exclusiveInvalid checked first, then
                                    // conflict, then error.
                                    if (doUpdateProjectErrorRenew(projectReference, res.resExt, out var msg, out bool error, out bool conflict, out bool exclusiveInvalid))
                                    {
                                        if (exclusiveInvalid) // права юзера протухли
                                        {
                                            // If this or the auth dialog fails, the original
                                            // update result res.resExt is returned, not the
                                            // dialog's.
                                            var resShowReauth = await App.THIS.markersWindow.show_reauthAsync(cancelSource.Token);
                                            if (!resShowReauth.resExt.IsOk)
                                                return new ResultExport(res.resExt);
                                            switch (resShowReauth.next)
                                            {
                                                case MarkersWindow.ResultShowReauth.Code.Auth:
                                                    var resShowAuth = await App.THIS.markersWindow.show_authAsync(cancelSource.Token);
                                                    if (!resShowAuth.resExt.IsOk)
                                                        return new ResultExport(res.resExt);
                                                    if (resShowAuth.next)
                                                    {
                                                        // The old progress request is cancelled first, so
                                                        // the retried update stores a fresh handle.
                                                        if (lockDBProgress != null)
                                                        {
                                                            lockDBProgress.CancelRequest();
                                                            lockDBProgress = null;
                                                        }
                                                        state = State.UpdateProject;
                                                    }
                                                    else
                                                        return new ResultExport(App.ResultExt.UserCancel);
                                                    break;
                                                case MarkersWindow.ResultShowReauth.Code.ReNew:
                                                    state = State.SelectProjectNewOrExist;
                                                    break;
                                                case MarkersWindow.ResultShowReauth.Code.Cancel:
                                                    return new ResultExport(App.ResultExt.UserCancel);
                                            }
                                        }
                                        else
                                        {
                                            if (conflict)
                                            {
                                                // On conflict, next returns to project choice and
                                                // anything else ends as UserCancel.
                                                var resShowRenew = await App.THIS.markersWindow.show_renewAsync(cancelSource.Token, msg);
                                                if (!resShowRenew.resExt.IsOk)
                                                    return new ResultExport(res.resExt);
                                                if (resShowRenew.next)
                                                    state = State.SelectProjectNewOrExist;
                                                else
                                                    return new ResultExport(App.ResultExt.UserCancel);
                                            }
                                            else if (error)
                                            {
                                                var resShowRenew = await App.THIS.markersWindow.show_error_renewAsync(cancelSource.Token, msg);
                                                if (!resShowRenew.resExt.IsOk)
                                                    return new ResultExport(res.resExt);
                                                if (resShowRenew.next)
                                                    state = State.SelectProjectNewOrExist;
                                                else
                                                    return new ResultExport(App.ResultExt.UserCancel);
                                            }
                                            else
                                            {
                                                // Neither conflict nor error: the message is shown
                                                // and the export ends.
                                                App.THIS.markersWindow.show_error(msg, false);
                                                return new ResultExport(App.ResultExt.UserCancel);
                                            }
                                        }
                                    }
                                    else return new ResultExport(App.ResultExt.UserCancel);
                                }
                                else
                                    return new ResultExport(App.ResultExt.UserCancel);
                            }
                            else
                            {
                                SLog.Write("RequestExport.Stage: updateProject cancel");
                                return new ResultExport(App.ResultExt.UserCancel);
                            }
                            // Reached only when a branch above has set a new state.
                            break;
                        
                        case State.Work:
                            switch (exportType)
                            {
                                case ExportType.Markers:
                                    {
                                        // The markers window is closed before the viewer is
                                        // launched on the project.
                                        App.THIS.markersWindow?.close();

                                        var launchViewerTask = await THIS.launchViewerAsync(cancelSource.Token, project.GetProjectReference());
                                        if (!launchViewerTask.resExt.IsOk)
                                            return new ResultExport(launchViewerTask.resExt);
                                        if (launchViewerTask.client != null)
                                        {
                                            // The MsgArg carries the CAD's peer id as the int and
                                            // ShowCurrentIssue as the bool; the launched viewer's
                                            // peer id is returned.
                                            launchViewerTask.client.rpc.action("rpcActivateMarkers",
                                                MsgArg.SerializeToBytes(new MsgArg()
                                                {
                                                    asInt = new MsgArgInt() { val = this.appCad.PeerID },
                                                    asBool = new MsgArgBool() { val = ShowCurrentIssue },
                                                }),
                                                launchViewerTask.client, false);
                                            SLog.Write($"Exec{exportType}.Stage: End");
                                            // resExt keeps its default value here.
                                            return new ResultExport() { viewer_peer_id = launchViewerTask.client.PeerID };
                                        }
                                        else
                                            return new ResultExport(App.ResultExt.UserCancel);
                                    }
                                case ExportType.Clashes:
                                    {
                                        // Clash sync needs the clash sync right; without it the
                                        // user may pick another project or cancel.
                                        if (!project.IsEnable(vim.Marker.OP.AllowClashSync))
                                        {
                                            // The message is built from the resource text with the
                                            // project title filled in.
                                            string msg = string.Format(Resources.Info_NotEnoughRightsSyncClashes, project.Title);
                                            var resShowRenew = await App.THIS.markersWindow.show_renewAsync(cancelSource.Token, msg);
                                            if (!resShowRenew.resExt.IsOk)
                                                return new ResultExport(resShowRenew.resExt);
                                            if (resShowRenew.next)
                                                state = State.SelectProjectNewOrExist;
                                            else
                                                return new ResultExport(App.ResultExt.UserCancel);
                                        }
                                        else
                                        {
                                            // The clash export's result and viewer peer id are
                                            // returned as they are, whether or not it succeeded.
                                            var resExport = await THIS.doExportClashesAsync(cancelSource.Token, appCad, project);
                                            SLog.Write($"Exec{exportType}.Stage: End");
                                            return new ResultExport()
                                            {
                                                resExt = resExport.resExt,
                                                viewer_peer_id = resExport.viewer_peerid,
                                            };
                                        }
                                    }
                                // Reached only after the rights dialog set
                                // SelectProjectNewOrExist; it skips the unsupported-type path
                                // below.
                                continue;
                            }

                            // Any exportType other than Markers or Clashes ends here as
                            // UserCancel.
                            SLog.Write($"ExportMarkersOrClashes: unsupported type: {exportType}");
                            return new ResultExport(App.ResultExt.UserCancel);
                            
                        // Every named state except End has a case, and End stops the loop, so only
                        // a value outside the enum gets here.
                        default:
                            SLog.Write($"Exec{exportType}: unsupported state: {state}");
                            break;
                    }
                }
                // Reached only when state is End, giving a ResultExport with default fields.
                return new ResultExport();
            }


            /// <summary>
            /// showCurrentIssue defaults to true when callers omit it.
            /// </summary>
            internal ExportMarkersOrClashes(AppShareGUIMaster THIS, DorviLin.AppCadMirrorClient appCad, bool showCurrentIssue = true) : base(THIS, appCad) 
            {
                ShowCurrentIssue = showCurrentIssue;
            }
            /// <summary>
            /// Exec starts at RestoreLogin and the loop exits at End; the comment on CreateProject
            /// sits in the enum itself.
            /// </summary>
            private enum State
            {
                RestoreLogin,
                Login,
                ReadProjectLink,
                SelectProjectNewOrExist,
                CreateProject, // call LaunchViewer in create callback
                SelectProjectExist,
                CheckRegion,
                CheckLock,
                UpdateProject,
                Work,
                End
            }        
        }
    }
}
