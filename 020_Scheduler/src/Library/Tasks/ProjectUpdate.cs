/*
 * Opens a scheduler project after asking the connected host app, over RPC, to lock its database
 * for the project's folder. TryUpdate awaits TryUpdateImplementation, which first awaits
 * LockDbAsync and then takes one of three routes: open a local project, open a cloud project from
 * disk when offline and forced, or run a cloud update on a thread pool thread. The cloud route
 * finishes on the main thread through MainThreadActions, may download the head scene, and then
 * updates the viewer revision branch in RequestViewerUpdateBranch. Every route reports back
 * through a TaskCompletionSource as an Answer carrying the RPC state, the result info, the lock
 * progress handle and the project, which is null on failure. On success the caller gets a
 * ProjectGuard that owns both the project and the lock handle.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;
using static System.Diagnostics.Debug;
using vim;
using ralveto;
using DorviLin;
using PellaTia;
using amazon.lib;
using Result = amazon.lib.Result;
using ResultInfo = amazon.lib.ResultInfo;
using RpcResult = DorviLin.RPC.Result;


namespace Scheduler.Library.Tasks
{
    public static class ProjectUpdate
    {
        /// <summary>
        /// The implementation's ResultInfo is returned unchanged on failure, while success always
        /// yields ResultInfo.Ok together with a guard.
        /// </summary>
        public static async Task<(ProjectGuard?, ResultInfo)> TryUpdate(RunContext.IEvvirelConnector evvirelConnector, ProjectReference projectReference, bool forceWhenNoConnection = false)
        {
            (RpcResult rpcLockState, ResultInfo info, ProgressAsyncInterface? lockProgress, Project? project) = await TryUpdateImplementation(evvirelConnector, projectReference, forceWhenNoConnection);

            if (project == null)
            {
                // No guard takes over the lock request on this path, so it is cancelled here.
                // lockProgress is null when locking failed, which is why the call is
                // null-conditional.
                lockProgress?.CancelRequest();
                return (null, info);
            }

            // These two steps run only for a returned project, in this order, before the guard
            // takes ownership of the project and the lock handle.
            project.Prj4_selectViewerRevision();

            project.UserProps.Open(project);

            return (new ProjectGuard(project, lockProgress), ResultInfo.Ok);
        }

        /// <summary>
        /// Turns the callback-based requestLock into an awaitable task. The progress handle is kept
        /// only when the callback reports ok. For example, ok gives (ok, handle), and any other
        /// result gives (that result, null).
        /// </summary>
        private static async Task<(RpcResult, ProgressAsyncInterface? LockProgress)> LockDbAsync(RunContext.IEvvirelConnector connector, ProjectReference projectReference)
        {
            // The method resumes at the await below only after the lock callback has called
            // SetResult, so callers never see a lock state that is still pending.
            TaskCompletionSource<(RpcResult rpcLockState, bool lockResult)> tcs = new();

            // inform android to lock host db, so other user wouldnot see relation when android app perform database reading
            // call it without waiting
            var lockProgress = connector.AppShare.rpc.requestLock("rpcLockHostDB", MsgArg.SerializeToBytes(new MsgArg() { asString = RunContext.EvvirelConnector.GetProjectFolder(projectReference)}), res =>
            {
                if (res != RpcResult.ok)
                {
                    Log.Write($"BribeRo: Lock DB rpc.error {res}"); // just msg
                    tcs.SetResult((res, false));
                    return;
                }

                tcs.SetResult((res, true));
            });

            var rpcAndLock =  await tcs.Task;
            return (rpcAndLock.rpcLockState, rpcAndLock.lockResult ? lockProgress : null);
        }

        /// <summary>
        /// LockProgress travels on every path so the caller can either cancel it or hand it to the
        /// guard. A non-null Project is the only sign of success.
        /// </summary>
        private record Answer(RpcResult RpcResult, ResultInfo ResultInfo, ProgressAsyncInterface? LockProgress, Project? Project);

        /// <summary>
        /// skipRevisionUpdate is only passed on to RequestViewerUpdateBranch. TryUpdate never sets
        /// it, so from there it is always false.
        /// </summary>
        private static async Task<Answer> TryUpdateImplementation(RunContext.IEvvirelConnector connector, ProjectReference projectReference, bool forceWhenNoConnection, bool skipRevisionUpdate = false)
        {
            (RpcResult rpcLockState, ProgressAsyncInterface? lockProgress) = await LockDbAsync(connector, projectReference);
            // A failed lock returns the RPC state with ResultInfo.Ok and no project, and
            // lockProgress is null here.
            if (rpcLockState != RpcResult.ok)
                return new(rpcLockState, ResultInfo.Ok, lockProgress, null);

            try
            {
                // Non-cloud projects are opened straight from FilePath, with no network checks,
                // access checks or revision update.
                if (projectReference.IsCloudProject() == false)
                {
                    var project = Project.TryOpen(projectReference.FilePath);
                    if (project is null)
                    {
                        return new(RpcResult.ok, new ResultInfo(Result.ERROR_FILE_NOT_FOUND, "Local evvirel project not found"), lockProgress, null);
                    }

                    // CompareOrdinal compares character codes, so a version string equal to or
                    // sorting after ClassVersion is accepted. For example, "2.1" against "2.0"
                    // compares positive and is accepted, while "1.9" against "2.0" is refused.
                    if (string.CompareOrdinal(project.Params.version, ProjectParams.ClassVersion) >= 0)
                    {
                        return new(RpcResult.ok, ResultInfo.Ok, lockProgress, project);
                    }

                    var unsupported = new ResultInfo(Result.ERROR_UNKNOWN_FORMAT, "Not supported project version: " + project.Params.version);
                    // No guard will own the refused project, so it is closed here.
                    project.Dispose();
                    return new(RpcResult.ok, unsupported, lockProgress, null);
                }

                // This offline route needs three conditions: IsConnected is false or unknown
                // (GetValueOrDefault turns null into false), the caller forced it, and FilePath is
                // set. Otherwise control falls through to the online route, which reports
                // CONNECTION_ERROR when offline.
                if (! amazon.lib.Web.IsConnected.GetValueOrDefault() && forceWhenNoConnection && ! string.IsNullOrEmpty(projectReference.FilePath))
                {
                    var project = RevisionControl.TryOpenProject(projectReference, false, false);
                    if (project == null)
                    {
                        return new(RpcResult.ok, new ResultInfo(Result.ERROR_FILE_NOT_FOUND, "Local evvirel project not found"), lockProgress, null);
                    }
                    if(project.IsCleared) // project file cleared, all changes will be lost
                    {
                        ResultInfo result = new ResultInfo(Result.ERROR_NEED_TO_UPDATE, "Project cleared. Needs Update");
                        Log.Write($"BribeRo: UpdateProject error {result}");
                        return new(RpcResult.ok, result, lockProgress, null);
                    }
                    // The same ordinal version rule as the local branch applies to a project
                    // opened from disk.
                    if (string.CompareOrdinal(project.Params.version, ProjectParams.ClassVersion) >= 0)
                    {
                        return new(RpcResult.ok, ResultInfo.Ok, lockProgress, project);
                    }
                    ResultInfo resultNotSupported = new ResultInfo(Result.ERROR_UNKNOWN_FORMAT, "Not supported project version: ");
                    Log.Write($"BribeRo: UpdateProject error {resultNotSupported}");
                    return new(RpcResult.ok, resultNotSupported, lockProgress, null);
                }


                // Completed by whichever step finishes the work: the worker thread on early
                // errors, the main thread action, or the scene and viewer callbacks.
                var tcs = new TaskCompletionSource<Answer>();

                // do not run sync function directly and detach it from dispatcher
                ThreadPool.QueueUserWorkItem(state2 =>
                {
                    // Exceptions thrown while this worker body runs become an ERROR answer instead
                    // of leaving the awaited task unfinished.
                    try
                    {
                        // An unknown connection state (null) counts as disconnected.
                        bool isWebConnected = amazon.lib.Web.IsConnected ?? false;
                        if (!isWebConnected)
                        {
                            ResultInfo result = new ResultInfo(Result.CONNECTION_ERROR);
                            Log.Write($"BribeRo: UpdateProject error {result}");
                            tcs.TrySetResult(new(RpcResult.ok, result, lockProgress, null));
                            return;
                        }

                        // The copy lets FilePath be filled in without changing the caller's
                        // reference. Only LocalStoragePath is copied back later, on the main
                        // thread.
                        var prjRef = new ProjectReference(projectReference.BucketName, 
                            projectReference.FilePath,
                            projectReference.LocalStoragePath);
                        if(string.IsNullOrEmpty(projectReference.FilePath))
                            prjRef.FilePath = ProjectReference.MakeFilePath(projectReference.BucketName);                          

                        // User capability info must sync successfully before the access level is
                        // queried, and any failure result is passed straight back.
                        var resInfoSync = RevisionControl.WaitUpdateUserCapsInfo();
                        if (!resInfoSync.IsOk)
                        {
                            Log.Write($"BribeRo: WaitUpdateUserCapsInfo error {resInfoSync}");
                            tcs.TrySetResult(new(RpcResult.ok, resInfoSync, lockProgress, null));
                            return;
                        }

                        var suspended = false;
                        var archived = false;
                        var access = ProjectAccess.NONE;
                        // The lambda assigns access, suspended and archived through captured
                        // locals, so their values are only meaningful when Try returns Ok.
                        resInfoSync = RevisionControl.Try(() =>
                        {
                            access = ClouderProjectInfo.GetAccessLevel(prjRef, out suspended, out archived);
                            return ResultInfo.Ok;
                        }, "BribeRo:GetAccessLevel");
                        if (!resInfoSync.IsOk)
                        {
                            Log.Write($"BribeRo: GetAccessLevel error {resInfoSync}");
                            tcs.TrySetResult(new(RpcResult.ok, resInfoSync, lockProgress, null));
                            return;
                        }

                        // Clearing the cache does not stop the flow: the suspended and archived
                        // checks and the update still run afterwards.
                        if (access == ProjectAccess.NONE) // no access, clear info
                            RevisionControl.CloudProjectClient.ClearProjectInfoCache();

                        if (suspended || archived)
                        {
                            // When the project is both suspended and archived, the suspended
                            // message wins.
                            string error = suspended ? Resources.SchedulerErrorProjectIsSuspended : Resources.SchedulerErrorProjectIsArchived;
                            resInfoSync = new ResultInfo(Result.ERROR_ACCESS_IS_NOT_GRANTED, error);
                            Log.Write($"BribeRo: UpdateProject error {resInfoSync}");
                            tcs.TrySetResult(new(RpcResult.ok, resInfoSync, lockProgress, null));
                            return;
                        }

                        // The listener is parented to the lock progress only while Update runs and
                        // is detached right after. It is reattached around RequestHeadScene.
                        var cancelListener = new ProgressAsyncCancelListener();
                        cancelListener.SetParent(lockProgress);

                        bool outIsProjectUpdated = false;
                        var project = 
                            RevisionControl.Update(prjRef,
                                out resInfoSync, out outIsProjectUpdated, -1, progress: cancelListener, onlyOpen: false); // latest revision (-1), as RevisionControl.Update takes it

                        cancelListener.SetParent(null);

                        // Everything after the update runs as a main thread action that captures
                        // resInfoSync, project and cancelListener from this worker.
                        MainThreadActions.Add(() =>
                        {
                            // assign project with applied source file
                            projectReference.LocalStoragePath = prjRef.LocalStoragePath;


                            // Both OK and no-changes count as success. A deleted project has its
                            // user message replaced before the error is returned.
                            if(!resInfoSync.IsOkOrNoChanges)
                            {
                                if(resInfoSync.res == Result.ERROR_PROJECT_DELETED)
                                    resInfoSync.user_info = Resources.SchedulerErrorProjectIsDeleted;
                                Log.Write($"BribeRo: UpdateProject error {resInfoSync}");
                                tcs.SetResult(new(RpcResult.ok, resInfoSync, lockProgress, null));
                                return;
                            }


                            if (string.CompareOrdinal(project.Params.version,ProjectParams.ClassVersion) >= 0)
                            {
                                // Selects the latest revision (-1) before checking for the scene,
                                // so the scene check applies to that revision.
                                project.SelectRevisonByNumber(-1,true);

                                // When no scene exists, the head scene download is skipped and
                                // control goes straight to the viewer update.
                                if(!project.IsExistScene())
                                {
                                    RequestViewerUpdateBranch(connector, tcs, skipRevisionUpdate, lockProgress, project);
                                    return;
                                }

                                cancelListener.SetParent(lockProgress);

                                // The download completes asynchronously, and the callback either
                                // continues to the viewer update or returns the download error.
                                RevisionControl.RequestHeadScene(project,resInfoDownload =>
                                {
                                    cancelListener.SetParent(null);

                                    if(resInfoDownload.IsOk)
                                    {
                                        RequestViewerUpdateBranch(connector, tcs, skipRevisionUpdate, lockProgress, project);
                                        return;
                                    }
                                    
                                    Log.Write($"BribeRo: RequestHeadScene error {resInfoDownload}");
                                    tcs.TrySetResult(new(RpcResult.ok, resInfoDownload, lockProgress, null));
                                    return;
                                    
                                }, cancelListener);



                                // Returning here leaves tcs pending until the head scene callback
                                // completes it.
                                return;
                            }

                            ResultInfo resultNotSupported = new ResultInfo(Result.ERROR_UNKNOWN_FORMAT, "Not supported project version: " + project.Params.version);
                            Log.Write($"BribeRo: UpdateProject error {resultNotSupported}");
                            tcs.TrySetResult(new(RpcResult.ok, resultNotSupported, lockProgress, null));
                            return;
                        });



                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                        tcs.TrySetResult(new(RpcResult.ok, new ResultInfo(Result.ERROR, e.Message), lockProgress, null));
                    }
                });

                return await tcs.Task;
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
                return new(RpcResult.ok, new ResultInfo(Result.ERROR, e.Message), lockProgress, null);
            }
        }

        /// <summary>
        /// Finds the viewer for the project and then completes tcs on every path inside its
        /// callbacks. The project is returned only when the viewer revision branch was updated, or
        /// when the update was skipped.
        /// </summary>
        static void RequestViewerUpdateBranch(RunContext.IEvvirelConnector connector, TaskCompletionSource<Answer> tcs, bool skipRevisionUpdate, ProgressAsyncInterface? lockProgress, Project project)
        {
            // update viewer head
            // NB this function do not throw exception on viewer missed
            connector.RequestFindViewer(project.GetProjectReference(), viewer =>
            {
                if (viewer is not null)
                {
                    // skipRevisionUpdate applies only when a viewer is found. With no viewer, the
                    // local branch update below still runs.
                    if (skipRevisionUpdate)
                    {
                        tcs.TrySetResult(new(RpcResult.ok, ResultInfo.Ok, lockProgress, project));
                        return;
                    }

                    viewer.rpc.task("rpcRequestUpdateViewerRevizionBranch", null, (res, data) =>
                    {
                        // The RPC reply is handled on the main thread, where both the result check
                        // and the local fallback update run.
                        MainThreadActions.Add(() =>
                        {
                            // checking cmd
                            if (res != RpcResult.ok)
                            {
                                // A failed RPC is logged but not returned. Control drops to the
                                // local UpdateViewerRevizionBranch call below.
                                Log.Write("rpcRequestUpdateViewerRevizionBranch rpc.error {0} -  ignore", res.ToString());
                                // continue bc we still may perform project.UpdateViewerRevizionBranch
                            }
                            else
                            {
                                MsgArg arg = MsgArg.Deserialize(data);
                                // The reply payload carries a Result code as an int and a message
                                // as a string, which together form the viewer's own ResultInfo.
                                var ri = new ResultInfo((Result)arg.asInt.val, arg.asString);
                                if (ri.IsOkOrNoChanges)
                                {
                                    tcs.TrySetResult(new(RpcResult.ok, ResultInfo.Ok, lockProgress, project));
                                    return;
                                }
                                Log.Write("rpcRequestUpdateViewerRevizionBranch error {0} -  ignore", ri.ToString());
                                // continue bc we still may perform project.UpdateViewerRevizionBranch
                            }

                            // master app has empty result
                            var updateViewerRri = project.UpdateViewerRevizionBranch(false, true);
                            // This fallback runs when the RPC failed or the viewer reported an
                            // error. If it also fails, the answer carries ERROR_WITH_VIEWER and a
                            // null project, even though the project was opened.
                            if (updateViewerRri.IsOkOrNoChanges is false)
                            {
                                var resultInfo = new ResultInfo(Result.ERROR_WITH_VIEWER, "can't update viewer revision");
                                Log.Write("UpdateViewerRevizionBranch error {0}", resultInfo.ToString());
                                tcs.TrySetResult(new Answer(RpcResult.ok, resultInfo, lockProgress, null));
                                return;
                            }
                            tcs.TrySetResult(new(RpcResult.ok, ResultInfo.Ok,  lockProgress, project));
                        });
                    });
                    return;
                }

                // master app has empty result
                // still need to perfom sample files downloading

                var updateViewerRri = project.UpdateViewerRevizionBranch(false, true);
                // With no viewer found, the revision branch is still updated locally. Any result
                // other than OK or no-changes gives ERROR_WITH_VIEWER and no project.
                if (updateViewerRri.IsOkOrNoChanges is false)
                {
                    tcs.TrySetResult(new Answer(RpcResult.ok,
                        new ResultInfo(Result.ERROR_WITH_VIEWER, "can't update viewer revision"),
                        lockProgress, null));
                    return;
                }

                tcs.TrySetResult(new (RpcResult.ok, ResultInfo.Ok, lockProgress, project));
                return;
            });
        }
    }
}
