using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using PellaTia;
using DorviLin;
using static DorviLin.RPC;
using amazon.lib;
using ralveto;
using vim;
using vim.AppOp;
using vim.Rpc;
using vim.ViewerRpc;
using static ralveto.Project;
using ResultStatus = vim.Rpc.ResultStatus;
using Result = DorviLin.RPC.Result;

namespace BribeRo;

public partial class AppShareGUIMaster : AppMasterClient, IDirectImportSupporter, IAsyncImportSupporter
{
    private async Task MultiImportAsync(MultiImportRequest request, Action<byte[]> answer)
    {
        var resp = await MultiImportAsync(request);
        answer(Response.SerializeToBytes(resp));

        // The process exits after answering, unless the markers window is showing an error the
        // user still has to see. The exit code is 0 on Ok and -1 otherwise.
        if (App.THIS.markersWindow?.error_show != true)
        {
            // OpAppExit must run on the UI thread, and the await above may have resumed somewhere
            // else.
            await AsyncUtil.SynchronizationContextUI;
            App.OpAppExit(resp.Status == ResultStatus.Ok ? 0 : -1);
        }
    }

    private async Task MultiSchedulingAsync(MultiSchedulingRequest request, Action<byte[]> answer)
    {
        var resp = await MultiSchedulingAsync(request);
        answer(Response.SerializeToBytes(resp));

        if (App.THIS.markersWindow?.error_show != true)
        {
            await AsyncUtil.SynchronizationContextUI;
            App.OpAppExit(resp.Status == ResultStatus.Ok ? 0 : -1);
        }
    }

    private void StartSchedulerIfNeeded(byte[] data, Action<byte[]> answer)
    {
        // The scheduler reports completion from any thread. The answer and the exit are queued to
        // the main thread, and importSheduler is cleared first.
        void SetResult(byte[] responce)
        {
            void SetCB()
            {
                importSheduler = null;
                answer(responce);
                App.OpAppExit(0);
            }
            MainThreadActions.Add(SetCB);
        }

        try
        {
            // The host is marked active and started in scheduler mode before the request argument
            // is read.
            active = true;
            App.THIS.HostStartup("gui_shedule", true, true);
            Log.Write($"Start ImportSheduler, workingFolder: '{ralveto.Utils.GlobalConfig.WorkingFolder}'");

            bool activateGUI = MsgArg.Deserialize(data).asBool.val;

            importSheduler = new ImportSheduler(this, SetResult);

            // The scheduler begins only after the online request state has been settled.
            webShareOnlineRequestState(() => { importSheduler.Begin(activateGUI); });
        }
        catch (Exception ex)
        {
            Log.Write(ex.ToString());
            // A startup failure still answers, with null, and exits through the same path, so the
            // caller is never left waiting.
            SetResult(null);
        }
    }

#if false // written for another web layer (a request wrapper with Open/SetResponseType/SendAsync, MsgWebRequest's URL and streams); nothing calls it
    private async Task PerformWebRequest(string answer_id, byte[] data, Action<byte[]> answer)
    {
        IWebRequestWrap ask_req = Web.NewRequestWrap("Agent");

        var reqMsg = MsgWebRequest.Deserialize(data);

        Web.Method req_method = (Web.Method)reqMsg.Method;
        string req_url = reqMsg.URL;
        string req_request_type = reqMsg.RequestType;

        // The URL is rewritten only when the request type asks for encoding and the URL itself
        // needs it.
        if (req_request_type == Web.RequestTypeEncoded &&
            Web.Encrypted.IsEncodedRequestRequired(req_url))
            req_url = Web.Encrypted.MakeRequestURL(req_url);

        ask_req.Open(req_method, req_url, false);
        // Binary response types are read as a stream. Text responses also send a text/plain
        // content type.
        if (Web.EqualResponseTypes.IsBinary(req_request_type))
        {
            ask_req.SetResponseType(Web.ResponseType.Stream);
        }
        else
        {
            ask_req.SetResponseType(Web.ResponseType.Text);
            ask_req.SetRequestHeader("Content-Type", "text/plain");
        }

        ask_req.SetRequestHeader("Connection", "keep-alive");
        ask_req.SetRequestHeader("Provider", reqMsg.ProviderID);

        // Caller headers are applied after the defaults, so they can override Connection or
        // Provider.
        if (reqMsg.RequestMetadata != null)
            foreach (var header in reqMsg.RequestMetadata)
                ask_req.SetRequestHeader(header.name, header.value);

        if (req_method == Web.Method.PUT)
        {
            // A PUT with a missing or empty body goes out with an empty string instead of a
            // zero-length stream.
            var len = reqMsg.RequestStream != null ? reqMsg.RequestStream.Length : 0;
            if (len == 0)
                await ask_req.SendAsync("");
            else
                await ask_req.SendAsync(req_url, reqMsg.RequestStream, 0, len);
        }
        else
            await ask_req.SendAsync();

        // Cancellation is checked only after the send finishes. The request is still aborted and
        // the caller gets Aborted instead of the response.
        if (Token.IsCanceled)
        {
            ask_req.Abort();
            Log.Write($"Canceled web request: {answer_id}");

            var res = new MsgWebRequest() { Error = (int)Result.Aborted, ErrorMessage = "Canceled by user." };
            answer(MsgWebRequest.SerializeToBytes(res));

            return;
        }

        void rTypetoBytes(IWebRequestWrap ask_req) {
            var res = new MsgWebRequest()
            {
                ResponseStatusCode = (int)ask_req.ResponseStatusCode,
                ResponseType = ask_req.ResponseType,
                Response = ask_req.Response,
                Error = (int)ask_req.Error,
                ErrorMessage = ask_req.ErrorMessage,
                ErrorInfo = ask_req.ErrorInfo
            };
            if (ask_req.ResponseStream != null) {
                res.ResponseStream = new byte[ask_req.ResponseStream.Length];
                // The stream is rewound before copying, because the request may have left it at
                // the end. A single Read is relied on to fill the buffer.
                ask_req.ResponseStream.Position = 0;
                ask_req.ResponseStream.Read(res.ResponseStream, 0, res.ResponseStream.Length);
            }

            // Response headers are copied in order by index, and duplicate names are kept.
            if (ask_req.ResponseMetadata?.Count > 0) {
                int count = ask_req.ResponseMetadata.Count;
                res.ResponseMetadata = new List<MsgNameValue>(count);
                for (int i = 0; i < count; i += 1)
                    res.ResponseMetadata.Add(new MsgNameValue
                        { name = ask_req.ResponseMetadata.GetKey(i), value = ask_req.ResponseMetadata.Get(i)});
            }

            answer(MsgWebRequest.SerializeToBytes(res));
        }

        rTypetoBytes(ask_req);
    }
#endif

    private async Task updateProject(ProjectReference projectReference, bool skipRevisionUpdate, bool isClashesOrMarkers,
        Action<Result, ResultInfo, ProgressAsyncInterface, Project> answer)
    {
        int answered = 0;
        var answerFirst = answer;
        answer = (r, info, progress, prj) =>
        {
            if (Interlocked.Exchange(ref answered, 1) == 0)
                answerFirst(r, info, progress, prj);
        };

        // This refreshes an open viewer to the latest revision, or updates the viewer branch
        // directly when no viewer is open. A failed refresh over RPC is logged and then handled by
        // the direct update.
        void SetResult(ProgressAsyncInterface lockProgress, Project project)
        {
            App.THIS.markersWindow?.show_wait(() => {}, MarkersWindow.WaitMessageId.UpdateViewer);

            var taskData =
                new DorviLin.RPC.ProgressAsync(_ =>
                {
                    App.THIS.markersWindow?.show_warning(string.Empty, Resources.Status_ProjectIsBlockedByApp, true);
                    App.THIS.nightWindow?.show_warning(Resources.Status_ProjectIsBlockedByApp);
                }, true);
            // When the block is cancelled, both windows go back to showing progress.
            taskData.AddCancelRequestListener(() =>
            {
                App.THIS.markersWindow?.show_wait(() => {}, MarkersWindow.WaitMessageId.UpdateViewer);
                App.THIS.nightWindow?.continue_progress();
            });

            requestFindViewer(project.GetProjectReference(), viewer =>
            {
                void rpcResult(Result res, byte[] data)
                {
                    // RPC results arrive on another thread, so the handling moves back to the main
                    // thread.
                    MainThreadActions.Add(() =>
                    {
                        App.THIS.nightWindow?.continue_progress();

                        if (res != Result.Ok)
                        {
                            Log.Write($"rpcRequestUpdateViewerRevizionBranch rpc.error {res} -  ignore");
                        }
                        else
                        {
                            var rpcAnswer = MsgArg.Deserialize(data);
                            var rpcopInfo = new ResultInfo((amazon.lib.Result)rpcAnswer.asInt.val, rpcAnswer.asString);
                            if (rpcopInfo.IsOkOrNoChanges)
                            {
                                answer(Result.Ok, ResultInfo.Ok, lockProgress, project);
                                return;
                            }

                            Log.Write($"rpcRequestUpdateViewerRevizionBranch error {rpcopInfo} -  ignore");
                        }

                        // The direct branch update runs both after an RPC error and after a result
                        // that is neither Ok nor no changes.
                        if (!project.UpdateViewerRevizionBranch().IsOkOrNoChanges)
                        {
                            var errorInfo = new ResultInfo(amazon.lib.Result.ErrNoViewerRevision, "can't update viewer revision");
                            Log.Write($"UpdateViewerRevizionBranch error {errorInfo}");
                            answer(Result.Ok, errorInfo, lockProgress, null);
                            return;
                        }

                        answer(Result.Ok, ResultInfo.Ok, lockProgress, project);
                    });
                }

                if (viewer != null)
                {
                    // With an open viewer and skipRevisionUpdate set, the answer is Ok without
                    // telling the viewer anything.
                    if (skipRevisionUpdate)
                    {
                        answer(Result.Ok, ResultInfo.Ok, lockProgress, project);
                        return;
                    }

                    viewer.rpc.task("rpcRequestUpdateViewerRevizionBranch", null, rpcResult,
                        taskData, null);
                }
                else
                {
                    if (project.UpdateViewerRevizionBranch().IsOkOrNoChanges)
                        answer(Result.Ok, ResultInfo.Ok, lockProgress, project);
                    else
                        answer(Result.Ok,
                            new ResultInfo(amazon.lib.Result.ErrNoViewerRevision, "can't update viewer revision"),
                            lockProgress,
                            null);
                }
            });
        }

        void LockEnded(Result rpcRes, ProgressAsyncInterface lockProgress)
        {
            MainThreadActions.Add(() =>
            {
                // A lock failure is returned as is, with neither progress nor project.
                if (rpcRes != Result.Ok)
                {
                    answer(rpcRes, ResultInfo.Ok, null, null);
                    return;
                }

                Project project = null;
                try
                {
                    if (!projectReference.IsCloudProject())
                    {
                        project = Project.TryOpen(projectReference.FilePath);
                        if (project == null)
                        {
                            answer(Result.Ok, new ResultInfo(amazon.lib.Result.NotFound, "Local evvirel project not found"), lockProgress,
                                null);
                            return;
                        }

                        // Unlike the cloud and offline paths, an old local project is still handed
                        // back with NotSupported. This lets the caller decide what to do with it.
                        if (string.Compare(project.Params.version, ProjectParams.ClassVersion) >= 0)
                            answer(Result.Ok, ResultInfo.Ok, lockProgress, project);
                        else
                            answer(Result.Ok,
                                new ResultInfo(amazon.lib.Result.NotSupported,
                                    "Not supported project version: " + project.Params.version), lockProgress,
                                project);
                        return;
                    }

                    // Offline, a clash or marker request may use the project already on disk, as
                    // long as a file path is known. If it was cleared it needs an online update
                    // first.
                    if (!amazon.lib.Web.IsConnected.GetValueOrDefault() && isClashesOrMarkers &&
                        !string.IsNullOrEmpty(projectReference.FilePath))
                    {
                        project = RevisionControl.TryOpenProject(projectReference);
                        if (project == null)
                        {
                            answer(Result.Ok, new ResultInfo(amazon.lib.Result.NotFound, "Local evvirel project not found"), lockProgress,
                                null);
                            return;
                        }

                        if (project.IsCleared)
                        {
                            var errorInfo = new ResultInfo(amazon.lib.Result.Error, "Project cleared. Needs Update");
                            Log.Write($"BribeRo: UpdateProject error {errorInfo}");

                            answer(Result.Ok, errorInfo, lockProgress, null);
                            return;
                        }

                        if (string.Compare(project.Params.version, ProjectParams.ClassVersion) >= 0)
                            answer(Result.Ok, ResultInfo.Ok, lockProgress, project);
                        else
                        {
                            var errorInfo = new ResultInfo(amazon.lib.Result.NotSupported, "Not supported project version: ");
                            Log.Write($"BribeRo: UpdateProject error {errorInfo}");

                            answer(Result.Ok, errorInfo, lockProgress, null);
                        }

                        return;
                    }

                    // The wait callback answers Ok with a null project. If the wait is dismissed,
                    // the caller can get a first answer before the worker below sends its own; only
                    // the first answer is passed on.
                    App.THIS.markersWindow?.show_wait(() => answer(Result.Ok, ResultInfo.Ok, lockProgress, null),
                        MarkersWindow.WaitMessageId.UpdateProject, true);

                    // Access checks, revision sync and the update block on the network, so they
                    // run on a pool thread. Anything that touches windows or projectReference goes
                    // back through MainThreadActions.
                    ThreadPool.QueueUserWorkItem(_state2 =>
                    {
                        try
                        {
                            // The connection is checked again on the worker, because it can drop
                            // between queuing and running.
                            if (!amazon.lib.Web.IsConnected.GetValueOrDefault())
                            {
                                var errorInfo = new ResultInfo(amazon.lib.Result.NotConnected);
                                Log.Write($"BribeRo: UpdateProject error {errorInfo}");

                                answer(Result.Ok, errorInfo, lockProgress, null);
                                return;
                            }

                            var prjRef = new ProjectReference(projectReference.BucketName, projectReference.FilePath,
                                projectReference.LocalStoragePath);
                            // A cloud reference without a file path gets one made from the bucket
                            // name. Only the copy is changed, and the caller's reference gets back
                            // just LocalStoragePath.
                            if (string.IsNullOrEmpty(projectReference.FilePath))
                                prjRef.FilePath = ProjectReference.MakeFilePath(projectReference.BucketName);

                            var resInfoSync = RevisionControl.WaitUpdateUserCapsInfo();
                            if (!resInfoSync.IsOk)
                            {
                                Log.Write($"BribeRo: WaitUpdateUserCapsInfo error {resInfoSync}");
                                answer(Result.Ok, resInfoSync, lockProgress, null);
                                return;
                            }

                            bool suspended = false;
                            bool archived = false;
                            // GuestRestricted is the starting value and stays if GetAccessLevel
                            // throws inside Try. Try then reports the error, and the check below
                            // returns before access is read.
                            ProjectAccess access = ProjectAccess.GuestRestricted;
                            resInfoSync = RevisionControl.Try(() =>
                            {
                                access = ClouderProjectInfo.GetAccessLevel(prjRef, out suspended, out archived);

                                return ResultInfo.Ok;
                            }, "BribeRo:GetAccessLevel", -1, false);

                            if (!resInfoSync.IsOk)
                            {
                                Log.Write($"BribeRo: GetAccessLevel error {resInfoSync}");
                                answer(Result.Ok, resInfoSync, lockProgress, null); // error on server
                                return;
                            }

                            // A guest-restricted answer clears the project info cache, so the next
                            // lookup asks the server again rather than reusing what was cached.
                            if (access == ProjectAccess.GuestRestricted)
                            {
                                RevisionControl.CloudProjectClient.ClearProjectInfoCache();
                            }
                            // Suspended is checked before archived. A project that is both is
                            // reported as suspended.
                            if (suspended || archived)
                            {
                                var errMsg = suspended
                                    ? Resources.SchedulerErrorProjectIsSuspended
                                    : Resources.SchedulerErrorProjectIsArchived;
                                resInfoSync = new ResultInfo(amazon.lib.Result.NoAccess, errMsg);
                                Log.Write($"BribeRo: UpdateProject error {resInfoSync}");
                                answer(Result.Ok, resInfoSync, lockProgress, null);
                                return;
                            }

                            var cancelListener = new ProgressAsyncCancelListener();
                            // The cancel listener is parented to the lock progress only while the
                            // update runs. It is detached afterwards so later progress does not
                            // report into it.
                            cancelListener.SetParent(lockProgress, 0, 1);
                            bool changes = false;
                            project = RevisionControl.Update(prjRef, out resInfoSync, out changes, -1, cancelListener);
                            cancelListener.SetParent(null, 0, 1);

                            MainThreadActions.Add(() =>
                            {
                                // The update may have picked or created the local storage folder.
                                // Copying it back lets later requests for the same reference reuse
                                // it.
                                projectReference.LocalStoragePath = prjRef.LocalStoragePath;

                                if (resInfoSync.IsOkOrNoChanges)
                                {
                                    // Version strings are compared ordinally, not numerically. For
                                    // example, "10" sorts before "9", so the check holds only
                                    // while versions keep a fixed-width form.
                                    if (string.Compare(project.Params.version, ProjectParams.ClassVersion) >= 0)
                                    {
                                        // Passing -1 selects the newest revision before checking
                                        // for a scene.
                                        project.SelectRevisonByNumber(-1);
                                        // With no scene to fetch, the viewer is refreshed at once
                                        // and the download step is skipped.
                                        if (!project.IsExistScene())
                                        {
                                            SetResult(lockProgress, project);
                                            return;
                                        }

                                        // The listener is parented again for the download, so a
                                        // cancel on the lock progress also reaches
                                        // RequestHeadScene. It is detached when the download calls
                                        // back.
                                        cancelListener.SetParent(lockProgress, 0, 1);

                                        RevisionControl.RequestHeadScene(project, resInfoDownload =>
                                        {
                                            cancelListener.SetParent(null, 0, 1);

                                            if (resInfoDownload.IsOk)
                                            {
                                                SetResult(lockProgress, project);
                                            }
                                            else
                                            {
                                                Log.Write($"BribeRo: RequestHeadScene error {resInfoDownload}");

                                                answer(Result.Ok, resInfoDownload, lockProgress, null);
                                            }
                                        }, cancelListener);
                                    }
                                    else
                                    {
                                        var errorInfo = new ResultInfo(amazon.lib.Result.NotSupported,
                                            "Not supported project version: " + project.Params.version);
                                        Log.Write($"BribeRo: UpdateProject error {errorInfo}");

                                        answer(Result.Ok, errorInfo, lockProgress, null);
                                    }
                                }
                                else
                                {
                                    // NotFound from the update is shown to the user as a deleted
                                    // project.
                                    if (resInfoSync.res == amazon.lib.Result.NotFound)
                                        resInfoSync.user_info = Resources.SchedulerErrorProjectIsDeleted;

                                    Log.Write($"BribeRo: UpdateProject error {resInfoSync}");
                                    answer(Result.Ok, resInfoSync, lockProgress, null);
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex.ToString());
                            answer(Result.Ok, new ResultInfo(amazon.lib.Result.Exception, ex.Message), lockProgress, null);
                        }
                    });
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    answer(Result.Ok, new ResultInfo(amazon.lib.Result.Exception, ex.Message), lockProgress, null);
                }
            });
        }

        // Cloud projects skip the local database lock and go straight to LockEnded with a null
        // lock progress. Every answer on that path then carries a null lockProgress, so callers
        // must not assume one.
        if (projectReference.IsCloudProject())
            LockEnded(Result.Ok, null);
        else
            lockDB(projectReference, LockEnded);
    }
}
