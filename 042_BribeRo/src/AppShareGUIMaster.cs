using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using amazon.lib;
using static amazon.lib.RevisionControl;
using PellaTia;
using DorviLin;
using static DorviLin.RPC;
using static BribeRo.App;
using Scheduler.Library.Wrappers;
using ralveto;
using vim;
using vim.Rpc;
using vim.ViewerRpc;
using MainThreadActions = vim.MainThreadActions;
using Result = DorviLin.RPC.Result;
using db = ralveto.db;
using Rpc = vim.Rpc;
using Web = amazon.lib.Web;



namespace BribeRo
{
    public partial class AppShareGUIMaster : AppMasterClient, IDirectImportSupporter, IAsyncImportSupporter
    {
        #region App to App

        #region lockHostDB

        /// <summary>
        /// Accumulates clash results that CAD pushes in chunks through rpcAnswerClashes before the
        /// final reply arrives; each Op* request resets it to null first, and addClashesParts takes
        /// it and clears it.
        /// </summary>
        SMarkerApi answerClashesParts;

        public void lockDB(ProjectReference projectReference, Action<RPC.Result, ProgressAsyncInterface> answer)
        {
            // Fails fast with Disconnected when no service link exists, so callers always get
            // exactly one answer.
            if (!IsConnected || appShare == null)
            {
                Log.Write("Evvirel Service: Not connected");
                answer(Result.Disconnected, null);
                return;
            }
            ProgressAsyncInterface lockProgress = null;
            string prj_folder = projectFolder(projectReference);

            // lockProgress is assigned from the return value, yet the callback reads it; this only
            // works if the callback runs after requestLock returns. A synchronous callback would
            // hand null to answer.
            lockProgress = appShare?.rpc.requestLock("rpcLockHostDB", MsgArg.SerializeToBytes(
                  new MsgArg { asString = prj_folder }),
                res =>
                {
                    if (res != Result.OK)
                    {
                        Log.Write($"BribeRo: Lock DB rpc.error {res}");
                        answer(res, null);
                        return;
                    }
                    answer(res, lockProgress);
                });
        }

        public Task<ResultLockDB> lockDBAsync(CancellationToken cancellationToken, ProjectReference projectReference)
        {
            var tcs = new TaskCompletionSource<ResultLockDB>();
            // Cancellation completes the task with UserCancel, but the lock request keeps running;
            // if it later succeeds, the lock progress it returns is dropped because TrySetResult
            // has already been used.
            cancellationToken.Register(() => { tcs.TrySetResult(new ResultLockDB { resExt = ResultExt.UserCancel }); });
            this.lockDB(projectReference, (res, progress) => { tcs.TrySetResult(new ResultLockDB { resExt = new ResultExt(res), progress = progress }); });
            return tcs.Task;
        }

        #endregion //lockHostDB


        #region moveImportToViewer

        /// <summary>
        /// Prefers a running viewer for the project, so that the viewer itself moves the import
        /// revision. With no viewer, or when the viewer's rpc or its result fails, it falls back to
        /// moving locally. The viewer that was used, if any, is still returned.
        /// </summary>
        void moveImportToViewer(Project project, MoveImportToViewerArgs moveImportToViewerArgs, Action<ResultInfo, AppViewerMirrorClient> answer)
        {
            requestFindViewer(project.GetProjectReference(), viewer =>
            {
                if (viewer == null)
                {
                    answer(project.MoveImportToViewer(moveImportToViewerArgs, true), null);
                    return;
                }

                // While the viewer holds the project, the progress callback shows a "blocked by
                // app" warning in whichever windows are open.
                var progress = new RPC.ProgressAsync(_ => {
                    App.THIS.markersWindow?.show_warning(string.Empty, Resources.Status_ProjectIsBlockedByApp);
                    App.THIS.nightWindow?.show_warning(Resources.Status_ProjectIsBlockedByApp);
                }, true);


                if (App.THIS.markersWindow != null)
                {
                    // The current markers tab is captured now, so that cancelling can restore it
                    // after the warning has replaced it.
                    var (tab, onClose, closing) = App.THIS.markersWindow.GetCurrentTab();
                    progress.AddCancelRequestListener(() => { App.THIS.markersWindow.showTab(tab, onClose, closing); });
                }
                if (App.THIS.nightWindow != null)
                    progress.AddCancelRequestListener(() => { App.THIS.nightWindow?.continue_progress(); });

                viewer.rpc.task("rpcRequestMoveImportToViewer", MoveImportToViewerArgs.SerializeToBytes(moveImportToViewerArgs),
                   (res, data) =>
                   {
                       // The rpc reply arrives off the UI thread. The window calls and the answer
                       // must run on the main thread.
                       vim.MainThreadActions.Add(() =>
                       {
                           App.THIS.nightWindow?.continue_progress();

                           if (res != Result.OK)
                           {
                               Log.Write($"MoveImportToViewer rpc.error {res} - try move local");
                           }
                           else
                           {
                               var msgArg = MsgArg.Deserialize(data);
                               // The reply carries a library result code in asInt and a message in
                               // asString. Only a successful result skips the local fallback.
                               var result = new ResultInfo((amazon.lib.Result)msgArg.asInt.val, msgArg.asString);
                               if (result.IsOk)
                               {
                                   answer(result, viewer);
                                   return;
                               }
                               Log.Write($"MoveImportToViewer error {result} - try move local");
                           }

                           // Reached on rpc failure or on a non-OK result from the viewer. The
                           // local move runs even though a viewer exists, so callers should not
                           // assume the viewer did the move.
                           answer(project.MoveImportToViewer(moveImportToViewerArgs, true), viewer);
                       });
                   },
                   progress);
            });
        }

        public Task<ResultMoveImportToViewer> moveImportToViewerAsync(CancellationToken cancellationToken, Project project, MoveImportToViewerArgs moveImportToViewerArgs)
        {
            var tcs = new TaskCompletionSource<ResultMoveImportToViewer>();
            cancellationToken.Register(() => { tcs.TrySetResult(new ResultMoveImportToViewer { resExt = ResultExt.UserCancel }); });
            this.moveImportToViewer(project, moveImportToViewerArgs, (res, client) => { tcs.TrySetResult(new ResultMoveImportToViewer { resExt = new ResultExt(res), client = client }); });
            return tcs.Task;
        }

        static ResultInfo saveSchedulerSettings(Project project, MoveImportToViewerArgs moveImportToViewerArgs)
        {
            return project.SaveSchedulerSettings(moveImportToViewerArgs);
        }

        #endregion //moveImportToViewer


        #region launchViewer

        public void launchViewer(ProjectReference reference, string viewer_arg, Action<ResultInfo, AppViewerMirrorClient> onViewerLaunched)
        {
            // A viewer already attached to this project is reused rather than launching a second
            // one.
            requestFindViewer(reference, viewer =>
            {
                if (viewer != null)
                {
                    // Posted to the main thread so this path matches the launch path, which also
                    // calls back on the main thread.
                    vim.MainThreadActions.Add(() => { onViewerLaunched(ResultInfo.Ok, viewer); });
                    return;
                }

                // The optional viewer_arg is appended after the reference arguments. If it is null
                // or empty, only the reference arguments are sent.
                var argument = ViewerHelper.ToCmdArguments(reference);
                if (!string.IsNullOrEmpty(viewer_arg))
                    argument.Add(viewer_arg);

                MsgStrings msg = new MsgStrings()
                {
                    list = argument
                };

                rpc.request(appShare, "rpcRequestLaunchViewer", MsgStrings.SerializeToBytes(msg),
                 (res_launch, data_launch) =>
                 {
                     vim.MainThreadActions.Add(() =>
                     {
                         if (res_launch != Result.OK)
                         {
                             ResultInfo result = new ResultInfo(amazon.lib.Result.Error, res_launch.ToString());
                             Log.Write($"launchViewer: rpc.error: {res_launch}");
                             onViewerLaunched(result, null);
                             return;
                         }

                         // The service replies with the new app id. A negative value means the
                         // launch failed. A non-negative id can still map to no viewer client, in
                         // which case null is passed along with Ok.
                         var ret = MsgArgInt.Deserialize(data_launch);
                         if (ret.val < 0)
                         {
                             ResultInfo result = new ResultInfo(amazon.lib.Result.Error, "Error launch viewer");
                             Log.Write($"launchViewer: error: {result}");
                             onViewerLaunched(result, null);
                             return;
                         }

                         onViewerLaunched(ResultInfo.Ok, ServiceClient.Singleton.GetApp(ret.val) as AppViewerMirrorClient);
                     });
                 });
            });
        }


        public Task<ResultLaunchViewer> launchViewerAsync(CancellationToken cancellationToken, ProjectReference reference, string viewer_arg = null)
        {
            var tcs = new TaskCompletionSource<ResultLaunchViewer>();
            cancellationToken.Register(() => { tcs.TrySetResult(new ResultLaunchViewer { resExt = ResultExt.UserCancel }); });
            this.launchViewer(reference, viewer_arg, (res, client) => { tcs.TrySetResult(new ResultLaunchViewer { resExt = new ResultExt(res), client = client }); });
            return tcs.Task;
        }

        #endregion //launchViewer


        #region GetProjectTitleAndPreview

        /// <summary>
        /// answer is called exactly once per path, with null when no title is known. preview may be
        /// called later, asynchronously, or not at all.
        /// </summary>
        void GetProjectTitleAndPreview(ProjectReference projectReference, Action<string> answer, Action<System.Windows.Media.Imaging.BitmapImage> preview)
        {
            if (projectReference == null)
            {
                answer(null);
                return;
            }

            if (!String.IsNullOrEmpty(projectReference.FilePath))
            {
                string title = null;
                try
                {
                    string td_file_path = null;
                    // The project is disposed before any download starts, so the thumbnail path or
                    // url must be read inside the using block.
                    using(var project = Project.Open(projectReference.FilePath))
                    {
                        title = project.Title;
                        if (!project.IsCleared)
                        {
                            td_file_path = project.Prj4_GetTrumbUrlOrFilePath();
                        }
                    }

                    answer(title);
                    if (String.IsNullOrEmpty(td_file_path))
                        return;

                    // A "://" after the first character marks a url, which goes through the
                    // download cache. Anything else is read as a local file.
                    if (td_file_path.IndexOf("://") > 0)
                    {
                        Web.RequestCachedDowloadUrl(td_file_path, (res, path) =>
                        {
                            if (res == amazon.lib.Result.OK && !String.IsNullOrEmpty(path))
                            {
                                System.Windows.Media.Imaging.BitmapImage bitmp = App.BitmapImageFromFile(path);
                                preview(bitmp);
                            }
                        });
                    }
                    else
                    {
                        var bytesArr = System.IO.File.ReadAllBytes(td_file_path);
                        System.Windows.Media.Imaging.BitmapImage bitmp = App.BitmapImageFromByteArray((bytesArr));
                        if (bitmp != null) preview(bitmp);
                    }
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    answer(title);
                    return;
                }
            }
            else if (projectReference.IsCloudProject())
            {
                // Cloud projects without a local file take their title and preview link from the
                // cloud project info instead.
                CloudProjectClient.GetProjectInfo(projectReference, out var projectInfo);
                if (projectInfo == null)
                {
                    answer(null);
                    return;
                }

                answer(projectInfo.Name);

                if (!String.IsNullOrEmpty(projectInfo.SmallPreviewLink))
                    Web.RequestCachedDowloadUrl(projectInfo.SmallPreviewLink, (res, path) =>
                    {
                        if (res == amazon.lib.Result.OK && !string.IsNullOrEmpty(path))
                        {
                            System.Windows.Media.Imaging.BitmapImage bitmp = App.BitmapImageFromFile(path);
                            preview(bitmp);
                        }
                    });
                return;
            }
            else
            {
                answer(null);
                return;
            }
        }

        Task<ResultGetProjectTitleAndPreview> GetProjectTitleAndPreviewAsync(CancellationToken cancellationToken, ProjectReference projectReference, Action<System.Windows.Media.Imaging.BitmapImage> preview)
        {
            var tcs = new TaskCompletionSource<ResultGetProjectTitleAndPreview>();
            // The preview callback is passed straight through and may still fire after the task
            // has completed or been cancelled.
            cancellationToken.Register(() => { tcs.TrySetResult(new ResultGetProjectTitleAndPreview { resExt = ResultExt.UserCancel }); });
            this.GetProjectTitleAndPreview(projectReference,
                                           (title) => { tcs.TrySetResult(new ResultGetProjectTitleAndPreview { title = title }); },
                                           (bitmp) => preview(bitmp));
            return tcs.Task;
        }

        #endregion //GetProjectTitleAndPreview


        #region tryUpdate

        /// <summary>
        /// Returns null unless the project is a cloud project with a local file. Open failures are
        /// logged and also give null.
        /// </summary>
        static string projectRegion(ProjectReference projectReference)
        {
            if (!projectReference.IsCloudProject())
                return null;

            if (String.IsNullOrEmpty(projectReference.FilePath))
                return null;

            try
            {
                using (var project = Project.Open(projectReference.FilePath))
                {
                    return project.ParamAsString(db.ProjectParamType.region);
                }
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }
            return null;
        }

#if PULL_URL_LAYER // written for the pulled-project open of the url layer (inOpenUrlEnd, getProjectNameData, ProjectReference.region)
        /// <summary>
        /// Locks the pulled project on the service, then pulls and updates it on a worker thread.
        /// answer can be called twice: once with the update error from createUpdateProject, and
        /// once from the inOpenUrlEnd completion.
        /// </summary>
        void tryUpdate(ProjectReference projectReference, bool isClashesOrMarkers, System.Action<RPC.Result, ResultInfo, ProgressAsyncInterface, Project> answer, bool skipRevisionUpdate = false)
        {
            #region createUpdateProject
            Project createUpdateProject(string file_path_in)
            {
                try
                {
                    // autoModify and noThreadSafe are used because this project is opened and
                    // updated only from the worker handling this request.
                    var project = Project.Open(file_path_in, autoModify: true, noThreadSafe: true);
                    // The region is cached on the reference, so it is looked up only once per
                    // reference.
                    if (projectReference.region.isEmpty())
                        projectReference.region = projectRegion(projectReference);

                    var updateResult = project.Update(projectReference.region, skipRevisionUpdate, isClashesOrMarkers);
                    autoUpdateAfterPullingProject(updateResult, project);
                    if (updateResult.IsError)
                    {
                        Log.Write((string)$"BribeRo: inOpenUrl open project [2]: {updateResult}");
                        // A failed update still reports rpc OK. The error travels in ResultInfo,
                        // and the opened project is handed back with it.
                        answer(RPC.Result.Ok, updateResult, null, project);
                        return null;
                    }
                    return project;
                }
                catch (Exception e)
                {
                    answer(RPC.Result.Ok, new ResultInfo(amazon.lib.Result.Error, e.Message), null, null);
                    Log.Write((string)$"BribeRo: inOpenUrl open project [2]: ERROR");
                    return null;
                }
            }

            #endregion

            // Shows the locking wait. Dismissing the wait cancels the pending lock request on the
            // service.
            App.THIS.markersWindow?.show_wait(() => appShare?.rpc.cancelRequest(), MarkersWindow.WaitMessageId.LockingProject);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string title = null;
                // The lock key comes from the bucket name when the reference has no file,
                // otherwise from the project name data. With no bucket, title stays null.
                if (!string.IsNullOrEmpty(projectReference.BucketName))
                {
                    if (projectReference.FilePath.isEmpty())
                    {
                        title = projectReference.BucketName;
                    }
                    else
                    {
                        title = getProjectNameData(projectReference).Item3;
                    }
                }
                // received is set only after a successful lock, so the completion callback
                // finishes the progress itself instead of answering when no lock was taken.
                bool? received = null;
                var share = appShare;
                if (share == null)
                {
                    Log.Write("BribeRo: inOpenUrl lock error: not connected");
                    answer(RPC.Result.Disconnected, ResultInfo.Error, null, null);
                    return;
                }
                share.rpc.requestLock("rpcLockPulledProject", Project.ServerFolderNameFromFilePath(title), (res) =>
                {
                    if (res != Result.OK)
                    {
                        Log.Write($"BribeRo: inOpenUrl lock error {res}");
                        answer(res, ResultInfo.Error, null, null);
                        return;
                    }
                    received = true;
                    inOpenUrlEnd(projectReference.BucketName, projectReference.FilePath, createUpdateProject, (progressInfo) =>
                    {
                        if (received == true)
                            answer(res, ResultInfo.Ok, progressInfo, null);
                        else
                            progressInfo?.Done(res + "");
                    });
                });
            });

        }

#else
        // The tree's update of a local or pulled project is AppShareGUIMaster.11.cs's updateProject.
        void tryUpdate(ProjectReference projectReference, bool isClashesOrMarkers, System.Action<RPC.Result, ResultInfo, ProgressAsyncInterface, Project> answer, bool skipRevisionUpdate = false)
            => _ = updateProject(projectReference, skipRevisionUpdate, isClashesOrMarkers, answer);
#endif

        Task<ResultTryUpdate> tryUpdateAsync(CancellationToken cancellationToken, ProjectReference projectReference, bool isClashesOrMarkers, bool skipRevisionUpdate = false)
        {
            var tcs = new TaskCompletionSource<ResultTryUpdate>();
            // Unlike the other wrappers, this one takes no cancellation; the token is never
            // registered.
            this.tryUpdate(projectReference, isClashesOrMarkers, (rpcRes, resInfo, progress, project) => { tcs.TrySetResult(new ResultTryUpdate { resExt = new ResultExt(rpcRes, resInfo, null), progress = progress, project = project }); }, skipRevisionUpdate);
            return tcs.Task;
        }

        #endregion //tryUpdate

        public string projectFolder(ProjectReference projectReference)
        {
            // A file path, when present, always decides the folder. The bucket name is used only
            // for cloud references with no local file.
            return string.IsNullOrEmpty(projectReference.BucketName) ?
                ProjectReference.GetFolderName(projectReference.FilePath) :
                String.IsNullOrEmpty(projectReference.FilePath) ? projectReference.BucketName : ProjectReference.GetFolderName(projectReference.FilePath);
        }

        #region S3 Task BCF, Validation

        #region Helpers

        static MoveImportToViewerArgs CreateNewImportBranch(Project project)
        {
            // Existing import branches are removed first, so at most one import branch exists. The
            // caller moves the revision it created by id.
            project.DeleteBranches(db.ProjectBranchType.Import);
            if (!project.CreateRevisionBranch(db.ProjectBranchType.Import, true, true))
                return null;
            return new MoveImportToViewerArgs
            {
                import_revision_id = project.currentProjectRev.id
            };
        }

        static ResultInfo TryCreateNewImportBranch(Project project, out MoveImportToViewerArgs mivArgs)
        {
            mivArgs = CreateNewImportBranch(project);
            if (mivArgs == null)
                return new ResultInfo(amazon.lib.Result.Error, "Can't create Import branch");

            return ResultInfo.Ok;
        }

        void doDeleteBranch(Project project)
        {
            // Only an import branch is deleted; any other current branch type is left untouched.
            db.ProjectRev rev = project.currentProjectRev;
            if (rev != null && rev.branch_type == db.ProjectBranchType.Import)
                project.DeleteBranch(rev);
        }

        #endregion //Helpers

        #region hostdb cad_link

        /// <summary>
        /// Database errors are logged and give null, the same result as no link being found.
        /// </summary>
        db.ProjectLink findCadLink(string cad_id, string cad_file_path)
        {
            db.ProjectLink res = null;
            try
            {
                using (var wFolder = new WorkingFolderDB())
                {
                    res = wFolder.FindCadLink(cad_id, cad_file_path);
                }
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }
            return res;
        }

        db.ProjectLink updateCadLink(string bucketName, string folderName, AppCadMirrorClient cad, out bool? relink)
        {
            string cad_id = cad.config.custom_id;
            string cad_file_path = cad.documentActive;

            var import = new db.ProjectLink
            {
                bucketName = bucketName,
                folderName = folderName,
                cad_id = cad_id,
                cad_file_path = cad_file_path,
            };

            import.Normalise();

            // relink is null when the database reports no update. The CAD plug-in is told to clear
            // its cached link whenever the link changed or was newly inserted.
            updateCadLink(import, out relink, out bool inserted);
            if (relink == true || inserted)
                cad.rpc.actionBroadcast("rpcActionClearLink", null);

            return import;
        }

        void updateCadLink(db.ProjectLink import, out bool? updated, out bool inserted)
        {
            updated = null;
            inserted = false;

            try
            {
                using (var wFolder = new WorkingFolderDB())
                {
                    wFolder.UpdateCadLink(import, out updated, out inserted);
                }
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }
        }

        void updateCadLink(db.ProjectLink import)
        {
            updateCadLink(import, out _, out _);
        }

        void deleteCadLink(db.ProjectLink import)
        {
            try
            {
                using (var wFolder = new WorkingFolderDB())
                {
                    wFolder.DeleteCadLink(import);
                }
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }
        }

        #endregion // hostdb cad_link

        #region Clashes

        /// <summary>
        /// Partial chunks pushed by CAD are merged on the main thread, the same thread
        /// addClashesParts reads them on, so no lock is needed. Lists are appended in arrival order
        /// with no de-duplication.
        /// </summary>
        public void rpcAnswerClashes(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            MainThreadActions.Add(() =>
            {
                var in_api = SMarkerApi.Deserialize(data);
                if (answerClashesParts == null)
                    answerClashesParts = in_api;
                else
                {
                    if (in_api.clash_tests != null)
                    {
                        if (answerClashesParts.clash_tests == null)
                            answerClashesParts.clash_tests = in_api.clash_tests;
                        else
                            answerClashesParts.clash_tests.AddRange(in_api.clash_tests);
                    }
                    if (in_api.markers != null)
                    {
                        if (answerClashesParts.markers == null)
                            answerClashesParts.markers = in_api.markers;
                        else
                            answerClashesParts.markers.AddRange(in_api.markers);

                    }
                }



                answer(null);
            });
        }


        /// <summary>
        /// Merges the chunks received so far with the final reply and clears the buffer for the
        /// next request. Stored parts come first and the final reply's items are appended after
        /// them.
        /// </summary>
        SMarkerApi addClashesParts(SMarkerApi In)
        {
            #region add parts
            var out_api = answerClashesParts;

            answerClashesParts = null;

            if (out_api == null)
                out_api = In;
            else
            {
                if (In.clash_tests != null)
                {
                    if (out_api.clash_tests == null)
                        out_api.clash_tests = In.clash_tests;
                    else
                        out_api.clash_tests.AddRange(In.clash_tests);
                }
                if (In.markers != null)
                {
                    if (out_api.markers == null)
                        out_api.markers = In.markers;
                    else
                        out_api.markers.AddRange(In.markers);
                }

            }
            #endregion

            return out_api;
        }



        public void OpClashesGetPreview(AppCadMirrorClient appCad, Action<bool, List<ClashTest>, List<SMarker>> opEnded)
        {
            // The reset must happen before the request, otherwise chunks left over from an earlier
            // operation would merge into this one.
            answerClashesParts = null;
            appCad.rpc.request("rpcRequestClashes", SMarkerApi.SerializeToBytes(new SMarkerApi
            {
                code = SMarkerApi.Code.ClashesGetPreview
            }),
                (rpcRes, data) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        if (rpcRes != Result.OK)
                        {
                            Log.Write((string)$"OpClashesGetPreview rpc error: {rpcRes}");
                            App.THIS.markersWindow?.close();
                            opEnded(false, null, null);
                            return;
                        }
                        if (data == null)
                        {
                            Log.Write("OpClashesGetPreview return null");
                            App.THIS.markersWindow?.close();
                            opEnded(false, null, null);
                            return;
                        }

                        var in_api = SMarkerApi.Deserialize(data);
                        var out_api = addClashesParts(in_api);

                        // A result code of 0 means success. The lists may be null if neither the
                        // chunks nor the reply carried them.
                        opEnded(out_api.result == 0, out_api.clash_tests, out_api.markers);
                    });
                });
        }

        public void OpClashesGet(AppCadMirrorClient appCad, List<SMarker> clashes, bool import_xml, bool box_height_as_level, int clash_box_scale, Action<bool, List<ClashTest>, List<SMarker>> opEnded)
        {
            answerClashesParts = null;
            appCad.rpc.request("rpcRequestClashes", SMarkerApi.SerializeToBytes(new SMarkerApi
            {
                code = SMarkerApi.Code.ClashesGet,
                markers = clashes,
                clash_import_xml = import_xml,
                clash_box_height_as_level = box_height_as_level,
                clash_box_scale = (float)clash_box_scale * 0.01f,
            }),
                (rpcRes, data) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        if (rpcRes != Result.OK)
                        {
                            Log.Write((string)$"OpClashesGet rpc error: {rpcRes}");
                            App.THIS.markersWindow?.close();
                            opEnded(false, null, null);
                            return;
                        }
                        if (data == null)
                        {
                            Log.Write("OpClashesGet return null");
                            App.THIS.markersWindow?.close();
                            opEnded(false, null, null);
                            return;
                        }

                        var in_api = SMarkerApi.Deserialize(data);
                        var out_api = addClashesParts(in_api);

                        opEnded(out_api.result == 0, out_api.clash_tests, out_api.markers);
                    });
                });
        }

        public void OpClashesUpdate(AppCadMirrorClient appCad, List<SMarker> clashes, List<ClashTest> tests, Action<bool, List<ClashTest>, List<SMarker>> opEnded)
        {
            answerClashesParts = null;
            appCad.rpc.request("rpcRequestClashes", SMarkerApi.SerializeToBytes(new SMarkerApi
            {
                code = SMarkerApi.Code.ClashesUpdate,
                markers = clashes,
                clash_tests = tests,
            }),
                (rpcRes, data) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        if (rpcRes != Result.OK)
                        {
                            Log.Write((string)$"OpClashesUpdate rpc error: {rpcRes}");
                            App.THIS.markersWindow?.close();
                            opEnded(false, null, null);
                            return;
                        }
                        if (data == null)
                        {
                            Log.Write("OpClashesUpdate return null");
                            App.THIS.markersWindow?.close();
                            opEnded(false, null, null);
                            return;
                        }

                        var in_api = SMarkerApi.Deserialize(data);
                        var out_api = addClashesParts(in_api);

                        opEnded(out_api.result == 0, out_api.clash_tests, out_api.markers);
                    });
                });
        }


        #endregion //Clashes


        public Usr usr = new Usr();

        public List<string> sessionLogFiles = new List<string>();
        #endregion //S3 Task

        public AppShareGUIMaster(AppConfig config) : base(config)
        {
            App.ShareGUI = this;
            this.SharedServiceDialogsImplementation = new ServiceDialogsImplementation(this);
        }

        private ServiceDialogsImplementation SharedServiceDialogsImplementation { get; }

        #endregion //App to App

        /// <summary>
        /// Plug-ins without link-merge support get a single empty model entry, so callers always
        /// see at least one model. On the rpc path, a failed or missing reply gives null.
        /// </summary>
        private static void GetMergeData(AppCadMirrorClient appCad, Action<CadMergeData> answer)
        {
            if (HostApp.IsPluginSupportLinksMerge(Converters.HostAppId(appCad.config.type)))
            {
                appCad.rpc.request("rpcRequestGetMergeData", null, (res, data) =>
                {
                    CadMergeData mergeData = null;
                    try
                    {
                        if (data != null)
                            mergeData = CadMergeData.Deserialize(data);
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                    }
                    MainThreadActions.Add(() => { answer(mergeData); });
                });
            }
            else
            {
                var mergeData = new CadMergeData { models = new List<CadModelMergeData> { new CadModelMergeData() } };
                answer(mergeData);
            }
        }

        #region DirectImports

        private DirectImportState DirectImportState { get; set; }

        public void RpcRequest_DirectImport_ImportModels(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            try
            {
                var request = Rpc.ImportModelsRequest.Deserialize(data);
                var response = ImportModels(request);
                answer(SimpleResponse.SerializeToBytes(response));
            }
            catch (Exception e)
            {
                Log.WriteError(nameof(RpcRequest_DirectImport_ImportModels), e);
                var response = new SimpleResponse { Result = amazon.lib.Result.Error, ErrorMessage = e.ToString() };
                answer(SimpleResponse.SerializeToBytes(response));
            }
        }

        private List<Rpc.Model> PathsToImport { get; set; } // Intermediate storage of all the paths for the currently handled direct import
        /// <summary>
        /// Accepted only while an export is in progress. Paths from repeated requests are appended
        /// to the same list in order, duplicates included. Clearing the list is left to the export
        /// flow.
        /// </summary>
        public SimpleResponse ImportModels(Rpc.ImportModelsRequest request)
        {
            if (DirectImportState == DirectImportState.Idle)
            {
                return new SimpleResponse { Result = amazon.lib.Result.Error, ErrorMessage = "DirectImport supposed to be used during regular or scheduled export procedure" };
            }

            Log.Write($"Direct import of these files was requested:\n{string.Join("\n", request.Models.Select(m => m.Path))}");

            if (PathsToImport == null)
            {
                PathsToImport = request.Models;
            }
            else
            {
                PathsToImport.AddRange(request.Models);
            }

            return new SimpleResponse { Result = amazon.lib.Result.OK };
        }

        #endregion //DirectImports
    }
}
