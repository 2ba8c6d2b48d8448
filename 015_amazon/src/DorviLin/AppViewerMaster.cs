/*
 * Coordinates a viewer's access to a separate uploader app over RPC, and broadcasts viewer state
 * to connected apps. RequestUploaderStart is the gateway to that app. While one start handshake is
 * in flight it queues callers in uploader_wait. The handshake asks the master share for an app id,
 * then asks that app to start, and finally answers every queued caller with the result. The
 * upload, sync, clipboard and export methods all get the uploader through it before sending their
 * own RPCs. A stop request waits behind a pending start, and disableStart makes later starts
 * answer null until EnableUploaderStart clears it.
 */
using Evvirel;
using amazon.lib;
using Sentry;
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Threading;
using static ralveto.CollectionsExtensions;

namespace DorviLin {
  using vib = ralveto;

  /// <summary>
  /// Viewer-side master client, built with a Viewer AppConfig. Its constructor subscribes to
  /// project load and close events so they can be rebroadcast.
  /// </summary>
  public class AppViewerMaster : AppMasterClient {
    /// <summary>
    /// Typed RPC proxy for the upload, sync and export calls; each call is given the started
    /// uploader app as both of its first two arguments.
    /// </summary>
    public readonly IUploader Uploader = RPC.GetClient<IUploader>();

    /// <summary>
    /// Also the lock object for all uploader state. A non-empty list means a start handshake is
    /// running, so later start and stop requests are appended here instead of starting another
    /// handshake.
    /// </summary>
    private readonly List<Action<AppCommon>> uploader_wait = new List<Action<AppCommon>>();
    /// <summary>
    /// The app that last acknowledged a start. It is set to null on a refused start and by a stop,
    /// and is volatile so CurrentUploaderApp can read it without the lock.
    /// </summary>
    private volatile AppCommon uploader_app = null;
    /// <summary>
    /// When true, RequestUploaderStart answers null at once instead of sending any RPC.
    /// RequestUploaderStop sets it from disableStart and EnableUploaderStart clears it.
    /// </summary>
    private volatile bool uploader_disable_start = false; 
    /// <summary>
    /// Window handle value sent in the HWND broadcast when this client itself connects; defaults to
    /// 0.
    /// </summary>
    private readonly ulong hwnd;

    /// <summary>
    /// Read without taking the lock, so the value may be a connected app, a disconnected one or
    /// null.
    /// </summary>
    public AppCommon CurrentUploaderApp {
      get {
        return uploader_app;
      }
    }
    /// <summary>
    /// Must run with the uploader_wait lock held. The queue is copied and cleared before any
    /// callback runs, so a callback that calls RequestUploaderStart again sees an empty queue and
    /// starts a fresh handshake instead of adding to the list being walked. The lock is reentrant
    /// on the same thread. Each callback's exception is logged so the remaining callbacks still
    /// run.
    /// </summary>
    private void uploader_load_answer() {
      var list = new List<Action<AppCommon>>(uploader_wait.Count);
      list.AddRange(uploader_wait);
      uploader_wait.Clear();
      foreach (var i in list) {
        try {
          i(uploader_app);
        } catch (Exception _e) {
          Log.Write(_e.ToString());
        }
      }
    }
    public void EnableUploaderStart() {
      lock (uploader_wait) {
        uploader_disable_start = false;
      }
    }
    /// <summary>
    /// Checks in order: a handshake already pending, an already connected uploader, starting
    /// disabled, and only then a new handshake. All checks run under the lock, so two callers
    /// cannot both start a handshake.
    /// </summary>
    public void RequestUploaderStart(Action<AppCommon> answer) {
      lock (uploader_wait) {
        // This caller is answered together with the first one when the running handshake finishes.
        if (uploader_wait.Count > 0) {
          uploader_wait.Add(answer);
          return;
        }
        if (uploader_app != null && uploader_app.IsConnected) {
          // Fast path with no RPC; the callback runs while the lock is still held.
          answer(uploader_app);
          return;
        }
        if (uploader_disable_start) {
          try {
            answer(null);
          } catch (Exception _e) {
            Log.Write(_e.ToString());
          }
          return;
        }
        // Queued before the request is sent, so calls arriving before the reply take the waiting
        // branch above.
        uploader_wait.Add(answer);

        // First step asks the master share which app is the uploader. A non-ok result drains the
        // queue with uploader_app left unchanged.
        rpc.request(appShare, "rpcRequestUploaderStart", null, (RPC.Result rpcRes, byte[] data) => {
          lock (uploader_wait) {
            if (rpcRes != RPC.Result.ok) {
              uploader_load_answer();
              return;
            }
            {
              // The reply is an int app id, resolved through the ServiceClient registry. An
              // unknown id falls through to the drain below, again with uploader_app unchanged.
              var appId = MsgArg.Deserialize(data).asInt.val;
              var _uploader_app = ServiceClient.Singleton.GetApp(appId);
              if (_uploader_app != null) {
                _uploader_app.rpc.request(_uploader_app, "rpcRequestUploaderStart", null, (RPC.Result _rpcRes, byte[] _data) => {
                  lock (uploader_wait) {
                    // Second step: only an ok reply from the uploader itself makes it current; any
                    // other status clears it, so the waiters receive null.
                    uploader_app = _rpcRes == RPC.Result.ok ? _uploader_app : null;
                    uploader_load_answer();
                  }
                });
                return;
              }
            }
            uploader_load_answer();
          }
        });
      }
    }
    /// <summary>
    /// Completes with whatever RequestUploaderStart answers; callers in this class treat null as
    /// FailedApp.
    /// </summary>
    public Task<AppCommon> UploaderStartAsync() {
      TaskCompletionSource<AppCommon> tcs = new TaskCompletionSource<AppCommon>();
      RequestUploaderStart((app) => {
        tcs.SetResult(app);
      });
      return tcs.Task;
    }
    /// <summary>
    /// Re-checks every 0.1 s through MainThreadActions until the app disconnects or the time budget
    /// is spent, then calls answer. With timeout_sec 3 that is roughly 30 re-checks. A null or
    /// already disconnected app is answered at once.
    /// </summary>
    void waitAppStop(AppCommon app, double timeout_sec, Action answer) {
      if (app != null && app.IsConnected && timeout_sec > 0) {
        vim.MainThreadActions.Add(0.1, () => {
          waitAppStop(app, timeout_sec - 0.1, answer);
        });
        return;
      }
      answer();
    }
    [Obsolete("Use UploaderStopAsync")]
    public void RequestUploaderStop(bool disableStart, Action answer) {
      Action<AppCommon> stop = (AppCommon _app) => {
        lock (uploader_wait) {
          var app = uploader_app;
          uploader_app = null;
          // Set inside the lock, so any start request that takes the lock after this point answers
          // null when disableStart is true.
          uploader_disable_start = disableStart;
          if (app != null && app.IsConnected) {
            app.rpc.request(app, "rpcRequestUploaderStop", null, (RPC.Result rpcRes, byte[] data) => {
              waitAppStop(app, 3, answer);
            });
            return;
          }
          answer();
        }
      };
      lock (uploader_wait) {
        // Queueing keeps the stop from running in the middle of a start handshake; the drain in
        // uploader_load_answer calls it.
        if (uploader_wait.Count > 0) {
          uploader_wait.Add(stop);
          return;
        }
        stop(null);
      }
    }
    /// <summary>
    /// The task always completes with true once the stop sequence finishes, including when no
    /// uploader was running.
    /// </summary>
    public Task<bool> UploaderStopAsync(bool disableStart = false) {
      TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
      RequestUploaderStop(disableStart, () => {
        tcs.SetResult(true);
      });
      return tcs.Task;
    }
    /// <summary>
    /// Builds UploadArgs from the project's folder, prms.name and the license fields, and sends
    /// them to the uploader. On success the local project is disposed and reopened from the
    /// uploaded bucket, and the license values are copied into its in-memory Params. On an
    /// upload-level failure the original project is returned undisposed.
    /// </summary>
    public async Task<(ResultInfo res, vib.Project prj)> UploadProjectAsync(vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr, RevisionControl.CreateProjectParams prms, vib.Project project) {
      var uploader = await UploaderStartAsync().ConfigureAwait(false);
      if (uploader == null) {
        return (new ResultInfo(Result.FailedApp), project);
      }
      var args = new UploadArgs();
      args.folder = project.GetProjectReference().FolderName;
      args.name = prms.name;
      args.lic_id = prms.license.id;
      args.lic_name = prms.license.name;
      args.lic_role = (int)prms.license.role;
      args.lic_region = prms.license.region;
      args.lic_frozen = prms.license.frozen;
      args.is_cloud = prms.is_cloud;
      args.shared_location_path = prms.shared_location_path;
      args.lic_clashAutomation = prms.license.clashAutomation;
      args.lic_allowClashBCFExport = prms.license.allowClashBCFExport;
      args.lic_isWorkflowEnabled = prms.license.isWorkflowEnabled;
      args.lic_isSeparatedProcoreStatuses = prms.license.isSeparatedProcoreStatuses;
      // The uploader is passed twice: as the proxy's target and as its second argument.
      var (rpcRes, res) = await Uploader.UploadAsync(uploader, uploader, ctx, pr, args).ConfigureAwait(false);
      // A transport failure is reported as FailedApp with the RPC status in the message, separate
      // from an upload failure carried in res.
      if (rpcRes != RPC.Result.ok) {
        var msg = string.Format("DorviLin rpc.error {0}", rpcRes.ToString());
        return (new ResultInfo(Result.FailedApp, msg), project);
      }
      if (res.IsOk) {
        // The new reference takes its bucket from the uploadedBucketName parameter and keeps the
        // old file path; both are read before the project is disposed.
        var r = new vib.ProjectReference(project.ParamAsString(vib.db.ProjectParamType.uploadedBucketName), project.GetProjectReference().FilePath, null);
        project.Dispose();
        // From here on, a failure to reopen leaves project null, and the caller receives null
        // together with the exception's result.
        project = null;
        try {
          project = RevisionControl.OpenProject(r, false);
          project.Prj4_selectViewerRevision();
          project.Params.license_id = prms.license.id;
          project.Params.license_role = prms.license.role;
          project.Params.clashAutomation = prms.license.clashAutomation;
          project.Params.allowClashBCFExport = prms.license.allowClashBCFExport;
          project.Params.isWorkflowEnabled = prms.license.isWorkflowEnabled;
          project.Params.isSeparatedProcoreStatuses = prms.license.isSeparatedProcoreStatuses;
        } catch (Exception ex) {
          Log.Write(ex.ToString());
          res = ResultInfo.FromException(ex);
        }
        return (res, project);
      }

      return (res, project);
    }
    /// <summary>
    /// Unless alreadyLocked, the host DB lock for the project folder is first requested through the
    /// master share. With the lock held, SyncArgs go to the uploader, and on ok or AlreadyCommited
    /// a missing project is opened from the reply. Without a locker and with no project given, the
    /// project is opened locally instead. The third tuple element is false on every return.
    /// </summary>
    public async Task<(ResultInfo res, vib.Project prj, bool already_commited)> SyncAsync(vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr, vib.Project project, vib.ProjectReference projectReference, int revision, bool commit, bool alreadyLocked = false) {
      var uploader = await UploaderStartAsync().ConfigureAwait(false);
      if (uploader == null) {
        return (new ResultInfo(Result.FailedApp), project, false);
      }

      RPC.Locker lockHostDB = null;
      // With alreadyLocked true, lockHostDB stays null, so the sync RPC branch is skipped and only
      // the local-open branch can run.
      if (!alreadyLocked) {
        var folderName = vib.ProjectReference.GetFolderName(projectReference.FilePath);
        var r = await ServiceClient.Singleton.appMaster.appShare.rpc.TryLockAsync("rpcLockHostDB", folderName);
        // A null locker sends control to the fallback branches below.
        lockHostDB = r.locker;
        
        // Cancellation is checked after the lock attempt, and any lock obtained is released before
        // UserCancel is returned.
        if (ctx.CancellationToken.IsCancellationRequested) {
          lockHostDB?.Dispose();
          return (ResultInfo.UserCancel, project, false);
        }
      }
      if (lockHostDB != null) {
        try {
          Log.Write("BEGIN LOCK Sync");

          var args = new SyncArgs();
          args.bucket = projectReference.BucketName;
          args.folder = projectReference.FolderName;
          args.shared_location_path = projectReference.LocalStoragePath;
          args.revision = revision;
          args.commit = commit;

          var (rpcRes, res) = await Uploader.SyncAsync(uploader, uploader, ctx, pr, args).ConfigureAwait(false);

          if (rpcRes != RPC.Result.ok) {
            var msg = string.Format("DorviLin rpc.error {0}", rpcRes.ToString());
            return (new ResultInfo(Result.FailedApp, msg), project, false);
          }

          // AlreadyCommited is handled like ok: the project is opened and res.resInfo is returned
          // unchanged.
          if (res.resInfo.res == Result.ok || res.resInfo.res == Result.AlreadyCommited) {
            // A project supplied by the caller is returned as is; only a missing one is opened
            // from the bucket, folder and shared path in the reply.
            if (project == null) {
              project = RevisionControl.TryOpenProject(
                new vib.ProjectReference(res.bucket, vib.ProjectReference.MakeFilePath(res.folder), res.shared_location_path), false, false);
              if (project != null) {
                // A cleared project skips the parameter copies but still gets its license id and
                // role from the reply.
                if (!project.IsCleared) {
                  project.Prj4_selectViewerRevision();
                  project.Params.RegularIssuesCreationDisabled = project.ParamAsBool(vib.db.ProjectParamType.RegularIssuesCreationDisabled);
                  project.Params.ownerFullName = project.ParamAsString(vib.db.ProjectParamType.ownerFullName);
                  project.Params.clashAutomation = project.ParamAsBool(vib.db.ProjectParamType.clashAutomation);
                  project.Params.allowClashBCFExport = project.ParamAsBool(vib.db.ProjectParamType.allowClashBCFExport);
                  project.Params.isWorkflowEnabled = project.ParamAsBool(vib.db.ProjectParamType.isWorkflowEnabled);
                  project.Params.isSeparatedProcoreStatuses = project.ParamAsBool(vib.db.ProjectParamType.isSeparatedProcoreStatuses);
                }
                project.Params.license_id = res.license_id;
                project.Params.license_role = (vim.UserInfo.UserRole)res.license_role;
              }
            }
          }

          return (res.resInfo, project, false);
        }
        catch (Exception ex) {
          Log.Write(ex.ToString());
          // Any exception yields FailedFilesystem with a null project; the finally block below
          // still releases the lock.
          return (new ResultInfo(Result.FailedFilesystem, ex.ToString()), null, false);
        }
        finally {
          Log.Write("END LOCK Sync");
          // Runs on every exit from the locked branch, including the early return on an RPC
          // failure.
          lockHostDB.Dispose();
        }
      }
      else if (project == null) {
        try {
          // A non-cloud reference is opened straight from its file path. A cloud reference with a
          // path goes through RevisionControl.UpdateAsync. A cloud reference with an empty path
          // leaves project null and yields FailedOpen.
          if (!projectReference.IsCloudProject()) {
            project = vib.Project.TryOpen(projectReference.FilePath, null, readOnly: false);
          }
          else if (!string.IsNullOrEmpty(projectReference.FilePath)) {
            // project may be temporary moved to another folder
            var (r, prj, _) = await RevisionControl.UpdateAsync(ctx, pr, null, projectReference, revision, true).ConfigureAwait(false);
            project = prj;
          }
          if (project != null) {
            // Culture-aware string comparison; for example, a stored version "1.9" against a class
            // version "2.0" compares below zero, so the project is disposed and FailedOpen is
            // returned.
            if (string.Compare(project.Params.version, vib.ProjectParams.ClassVersion) < 0) {
              // not supported version
              project.Dispose();
              project = null;
            } else {
              project.Prj4_selectViewerRevision();
            }
          }
          return (new ResultInfo(project != null ? Result.ok : Result.FailedOpen), project, false);
        }
        catch (Exception ex) {
          Log.Write(ex.ToString());
          // The project is returned as last assigned, which may be null.
          return (new ResultInfo(Result.FailedOpen), project, false);
        }
      }
      // Reached when no lock was obtained but the caller passed a project: FailedOpen comes back
      // with that project untouched.
      return (new ResultInfo(Result.FailedOpen), project, false);
    }


    /// <summary>
    /// The RPC status is ignored, so answer receives whatever data the reply carries; it receives
    /// null only when no uploader could be started.
    /// </summary>
    public void RequestClipboardGetImage(Action<byte[]> answer) {
      RequestUploaderStart((AppCommon uploader) => {
        if (uploader == null) {
          answer(null);
          return;
        }
        uploader.rpc.request(uploader, "rpcRequestClipboardGetImage", null, (RPC.Result _, byte[] data) => {
          answer(data);
        });
      });
    }

    public async Task<ResultInfo> ExportModelsToExcelAsync(vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr, ExportModelsToExcelPayload payload, IEnumerable<ExportModelData> modelData) {
      // start sending models to excel (WARNING: it's all should be done ASAP)
      var uploader = await UploaderStartAsync().ConfigureAwait(false);
      if (uploader == null) {
        return new ResultInfo(Result.FailedApp);
      }
      // modelData goes through SelectEachN with 10, and each pack it produces is wrapped in an
      // ExportModelsDataPack. A non-ok transport status becomes FailedApp; otherwise the
      // uploader's own result is returned.
      var (rpcRes, res) = await Uploader.RequestExportModelsToExcelAsync(
        uploader, uploader, ctx, pr, payload,
        modelData.SelectEachN(10, pack => new ExportModelsDataPack { ModelsData = pack })).ConfigureAwait(false);
      if (rpcRes != RPC.Result.ok) {
        return new ResultInfo(Result.FailedApp, rpcRes.ToString());
      }
      return res;
    }

    public async Task<ResultInfo> ExportSheetsToExcelAsync(vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr, ExportSheetsToExcelPayload payload, IEnumerable<ExportSheetData> sheetsData) {
      // start sending sheets to excel (WARNING: it's all should be done ASAP)
      var uploader = await UploaderStartAsync().ConfigureAwait(false);
      if (uploader == null) {
        return new ResultInfo(Result.FailedApp);
      }
      // Same batching and result mapping as the model export, using ExportSheetsDataPack.
      var (rpcRes, res) = await Uploader.RequestExportSheetsToExcelAsync(
        uploader, uploader, ctx, pr, payload,
        sheetsData.SelectEachN(10, pack => new ExportSheetsDataPack { SheetsData = pack })).ConfigureAwait(false);
      if (rpcRes != RPC.Result.ok) {
        return new ResultInfo(Result.FailedApp, rpcRes.ToString());
      }
      return res;
    }
    
    public async Task<ResultInfo> ExportToExcelAsync(vim.AppOp.Context ctx, vim.AppOp.IProgressReporter pr, vib.ProjectReference projectReference, string projectTitle, List<vim.Marker> markers, string path) {
      var uploader = await UploaderStartAsync().ConfigureAwait(false);
      if (uploader == null) {
        return new ResultInfo(Result.FailedApp);
      }
      var args = new ExportToExcelArgs {
        bucket = projectReference.BucketName,
        folder = projectReference.FolderName,
        path = path,
        title = projectTitle
      };
      // With null markers, marker_guids is left unset; otherwise the GUIDs are added as strings in
      // list order.
      if (markers != null) {
        args.marker_guids = new List<string>(markers.Count);
        foreach (var m in markers) {
          args.marker_guids.Add(m.GUID.ToString());
        }
      }
      var (rpcRes, res) = await Uploader.ExportToExcelAsync(uploader, uploader, ctx, pr, args).ConfigureAwait(false);
      if (rpcRes != RPC.Result.ok) {
        return new ResultInfo(Result.FailedApp, rpcRes.ToString());
      }
      return res;
    }
    
    /// <summary>
    /// Runs a three-phase protocol on the uploader: start with the target path, append tests,
    /// groups and clashes in chunks, then finalize. The first failing step answers FailedApp and
    /// ends the sequence. Every outcome goes through the local answer wrapper.
    /// </summary>
    public void RequestExportClashesToExcel(
      vib.ProjectReference projectReference, string projectTitle,
      List<Evvirel.Clashes.SClashesTestWrapper> tests,
      List<Evvirel.Clashes.SGroupWrapper> groups,
      List<Evvirel.Clashes.SClashWrapper> clashes,
      string path, 
      Action<ResultInfo> _answer) {
      RequestUploaderStart(async uploader => {
        // Posts the result to MainThreadActions, so _answer runs from the main-thread queue rather
        // than on the RPC continuation.
        void answer(ResultInfo res) =>
          vim.MainThreadActions.Add(() => _answer(res));

        if (uploader == null) {
          answer(new ResultInfo(Result.FailedApp));
          return;
        }

        Log.Write($"Start export clashes to {path}");
        
        // START
        {
          var startRequestData = await uploader.rpc.requestAsync(
            $"RpcRequest_Export_{nameof(Evvirel.Clashes.IExportSupporter.StartToExcel)}",
            Evvirel.Clashes.StartArgs.SerializeToBytes(new Evvirel.Clashes.StartArgs() {
              Path = path
            })
          ).ConfigureAwait(false);
          // Three checks in order: transport status, a non-null payload, then the protocol status
          // inside the deserialized response.
          if (startRequestData.status != RPC.Result.ok) {
            var msg = string.Format("DorviLin rpc.error {0}", startRequestData.status);
            answer(new ResultInfo(Result.FailedApp, msg));
            return;
          }
          if (startRequestData.data == null) {
            const string msg = "StartToExcel returned no data";
            answer(new ResultInfo(Result.FailedApp, msg));
            return;
          }

          var status = Evvirel.Clashes.ExportProtocolResponse.Deserialize(startRequestData.data);
          if (status.Status != Evvirel.Clashes.ExportProtocolStatus.Ok) {
            var msg = $"RpcRequest_Export_StartToExcel: {status.ErrorMessage}";
            answer(new ResultInfo(Result.FailedApp, msg));
            return;
          }
        }

        // SEND
        {
          Log.Write("Send data for clashes export");
          // Sends 50 items per request; for example, 120 tests send ranges starting at 0, 50 and
          // 100 with lengths 50, 50 and 20. Each request sets only one of Tests, Groups or
          // Clashes, and an empty list sends nothing.
          for (var index = 0; index < tests.Count; index += 50) {
            var readLength = Math.Min(50, tests.Count - index);
            var testRequestData = await uploader.rpc.requestAsync(
              "RpcRequest_Export_AppendData",
              Evvirel.Clashes.AppendDataToExportArgs.SerializeToBytes(new Evvirel.Clashes.AppendDataToExportArgs() {
                Tests = tests.GetRange(index, readLength)
              })
            ).ConfigureAwait(false);
            if (testRequestData.status != RPC.Result.ok) {
              var msg = $"DorviLin append data rpc.error {testRequestData.status}";
              answer(new ResultInfo(Result.FailedApp, msg));
              return;
            }
          }
          for (var index = 0; index < groups.Count; index += 50) {
            var readLength = Math.Min(50, groups.Count - index);
            var groupsReqData = await uploader.rpc.requestAsync(
              "RpcRequest_Export_AppendData",
              Evvirel.Clashes.AppendDataToExportArgs.SerializeToBytes(new Evvirel.Clashes.AppendDataToExportArgs() {
                Groups = groups.GetRange(index, readLength)
              })
            ).ConfigureAwait(false);
            if (groupsReqData.status != RPC.Result.ok) {
              var msg = $"DorviLin append data rpc.error {groupsReqData.status}";
              answer(new ResultInfo(Result.FailedApp, msg));
              return;
            }
          }
          for (var index = 0; index < clashes.Count; index += 50) {
            var readLength = Math.Min(50, clashes.Count - index);
            var clashesReqData = await uploader.rpc.requestAsync(
              "RpcRequest_Export_AppendData",
              Evvirel.Clashes.AppendDataToExportArgs.SerializeToBytes(new Evvirel.Clashes.AppendDataToExportArgs() {
                Clashes = clashes.GetRange(index, readLength)
              })
            ).ConfigureAwait(false);
            if (clashesReqData.status != RPC.Result.ok) {
              var msg = $"DorviLin append data rpc.error {clashesReqData.status}";
              answer(new ResultInfo(Result.FailedApp, msg));
              return;
            }
          }
        }
        // FINISH
        {
          Log.Write("Finalize export to Excel");
          // The finalize request carries no payload; its SimpleResponse result and error message
          // map directly into the returned ResultInfo.
          var finalizeResData = await uploader.rpc.requestAsync(
            $"RpcRequest_Export_{nameof(Evvirel.Clashes.IExportSupporter.FinalizeExport)}", 
            null
          ).ConfigureAwait(false);

          // The finalize status and data are checked before data is deserialized.
          if (finalizeResData.status != RPC.Result.ok) {
            var msg = string.Format("DorviLin rpc.error {0}", finalizeResData.status);
            answer(new ResultInfo(Result.FailedApp, msg));
            return;
          }
          if (finalizeResData.data == null) {
            const string msg = "FinalizeExport returned no data";
            answer(new ResultInfo(Result.FailedApp, msg));
            return;
          }
          var finalizeRes = SimpleResponse.Deserialize(finalizeResData.data);
          var result = new ResultInfo(finalizeRes.Result, finalizeRes.ErrorMessage);
          answer(result);
        }
      });
    }

    /// <summary>
    /// The HWND broadcast is sent only when the connection event is for this client itself, not for
    /// other apps.
    /// </summary>
    public override void OnConnected(AppClient app) {
      base.OnConnected(app);
      webShareFullOnlineOnConnected();
      if (this == app) {
        PostBroadcast(MsgViewer.SerializeToBytes(new MsgViewer {
          code = MsgViewer.Code.HWND,
          hwnd = hwnd
        }));
      }
    }
    /// <summary>
    /// The reference comes from the current project reference. Title and positioning are added only
    /// when the current project exists, is not disposed and has scene data.
    /// </summary>
    protected virtual void OnProjectAfterLoad() {
      var m = new MsgViewer {
        code = MsgViewer.Code.ProjectOpened,
        projectRef = new ProjectRef {
          bucketName = vim.Marker.api.CurrentProjectReference().BucketName,
          filePath = vim.Marker.api.CurrentProjectReference().FilePath
        }
      };
      var project = vim.Marker.api.CurrentProject();
      if (project != null && !project.IsDisposed) {
        m.projectTitle = project.Title;
        var s = project.Prj4_GetSceneDesc();
        if (s != null && s.Data != null) {
          m.projectPositioning = (int)s.Data.positioning;
        }
      }
      PostBroadcast(MsgViewer.SerializeToBytes(m));
    }
    /// <summary>
    /// Carries only the ProjectClosed code, with no project details.
    /// </summary>
    protected virtual void OnProjectBeforeClose() {
      var m = new MsgViewer {
        code = MsgViewer.Code.ProjectClosed,
      };
      PostBroadcast(MsgViewer.SerializeToBytes(m));
    }

    /// <summary>
    /// The config fixes the type as Viewer with version 1.0; custom_id is passed through unchanged.
    /// </summary>
    public AppViewerMaster(string custom_id, ulong hwnd = 0) : base(new AppConfig("Viewer") {
      type = AppType.Viewer,
      major_version = 1, minor_version = 0, custom_id = custom_id
    }) {
      vim.Marker.api.OnProjectAfterLoad += OnProjectAfterLoad;
      vim.Marker.api.OnProjectBeforeClose += OnProjectBeforeClose;
      this.hwnd = hwnd;
    }
    /// <summary>
    /// Chooses AppCadMirror for the listed app types. Any other type, or a message with no config,
    /// is created by ServiceClient.NewAppMirror.
    /// </summary>
    public static AppMirrorClient newAppMirror(MsgConnect msgConnect) {
      if (msgConnect.config != null) {
        switch (msgConnect.config.type) {
          case AppType.ViewerCadMaster://5
          case AppType.ViewerCadMirror://6
          case AppType.ViewerCadHybrid://7
          case AppType.AminRevitHybrid://8
          case AppType.ViewerAutodeskConverter://9
          case AppType.AminFbx://10
          case AppType.AminObj://11
          case AppType.AminNavisworks://12
          case AppType.AminArchicad://13
          case AppType.AminVw://14
          case AppType.AminRevitUnload://15
          case AppType.ClashesArtist://17
          case AppType.AminRevitClashes://18
          case AppType.AminUpdater://19
          case AppType.AminRevitToolset://20
          case AppType.AminPublishSchedule://21
          case AppType.AminRevitMasterMaterials://22
          case AppType.AminRevitSharepointViews://23
          case AppType.AminRevitOpenSheets://25
          case AppType.AminRevitExportJpg://26
            return new AppCadMirror(msgConnect.router_id, msgConnect.config);
        }
      }
      return ServiceClient.NewAppMirror(msgConnect);
    }
  }
}
