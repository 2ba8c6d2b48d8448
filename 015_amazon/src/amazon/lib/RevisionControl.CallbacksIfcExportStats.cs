/*
 * Starts revision-control requests without making callers await them, and hands each result to a
 * callback, usually after switching to the UI synchronization context. It also exports a project
 * to IFC by asking the app master to launch an external exporter process and then running an
 * export task on that process over RPC. It ends with a stats sender that makes sure a stats
 * session exists before forwarding a parsed JSON event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DorviLin;
using vim.AppOp;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>
        /// Callers can't await this async void method, so the result reaches them only through
        /// answer. ConfigureAwait(false) keeps the continuation off the caller's context until the
        /// explicit switch to the UI context.
        /// </summary>
        public static async void RequestUpdateUserLicenses(Action<ResultInfo> answer)
        {
            var ctx = ResourceGuard.App.NewContext("RequestUpdateUserLicenses");
            var result = await UpdateUserLicensesAsync(ctx).ConfigureAwait(false);
            if (answer != null)
            {
                // Switches to the UI context so the callback can touch UI state. The switch is
                // skipped entirely when answer is null.
                await AsyncUtil.SynchronizationContextUI;
                answer.Invoke(result);
            }
        }

        public static async void RequestUpdateActiveUserLicense(int licenseId, Action<ResultInfo> answer)
        {
            var ctx = ResourceGuard.App.NewContext("RequestLicenseUpdate");
            var result = await LicenseUpdateAsync(ctx, licenseId).ConfigureAwait(false);
            if (answer != null)
            {
                await AsyncUtil.SynchronizationContextUI;
                answer.Invoke(result);
            }
        }

        /// <summary>
        /// Only resultInfo.res is passed to the callback, so the info text of the ResultInfo never
        /// reaches it.
        /// </summary>
        public static async void RequestUserData(Action<Result, UserDataInfo> answer)
        {
            var ctx = ResourceGuard.App.NewContext("RequestUserData");
            var (resultInfo, userData) = await GetUserDataAsync(ctx).ConfigureAwait(false);
            if (answer != null)
            {
                await AsyncUtil.SynchronizationContextUI;
                answer.Invoke(resultInfo.res, userData);
            }
        }

        /// <summary>
        /// pb supplies both the context and a reporter with weight 1.0f. Unlike the license and
        /// user-data wrappers, answer is invoked without a null check.
        /// </summary>
        public static async void RequestContentByIndex(ProgressMiddleBridge pb, ralveto.Project.IContent content, int indx, Action<ResultInfo, string> answer)
        {
            var (resultInfo, answerMessageJson)
                = await RequestContentByIndexAsync(pb.ctx, pb.CreateReporter(null, 1.0f), content, indx).ConfigureAwait(false);
            // pb is disposed once the request completes and before the switch to the UI context,
            // so the callback receives a finished bridge.
            pb.Dispose();
            await AsyncUtil.SynchronizationContextUI;
            answer.Invoke(resultInfo, answerMessageJson);
        }

        public static async void RequestHeadScene(ProgressMiddleBridge pb, ralveto.Project prj, Action<ResultInfo> answer)
        {
            var resultInfo
                = await RequestHeadSceneAsync(pb.ctx, pb.CreateReporter(null, 1.0f), prj).ConfigureAwait(false);
            pb.Dispose();
            await AsyncUtil.SynchronizationContextUI;
            answer.Invoke(resultInfo);
        }

        /// <summary>
        /// When answerInMainThread is false, the callback runs on whichever thread the awaited task
        /// resumed on.
        /// </summary>
        public static async void RequestCreateProject(CreateProjectParams prms, Action<ResultInfo, ralveto.Project> answer, bool answerInMainThread)
        {
            var ctx = vim.AppOp.ResourceGuard.App.NewContext("RequestCreateProject");
            var (resultInfo, project) = await CreateProjectAsync(ctx, prms).ConfigureAwait(false);
            if (answer != null)
            {
                if (answerInMainThread)
                    await AsyncUtil.SynchronizationContextUI;
                answer.Invoke(resultInfo, project);
            }
        }

        /// <summary>
        /// Returns as soon as the launch request is sent, and completion arrives later in two RPC
        /// stages. The first stage launches the exporter and returns its pid, and the second runs
        /// rpcExport on that process. Every outcome, including a synchronous exception, goes
        /// through OnExportToIfcEnd, which releases the lock and calls onExportEnd.
        /// </summary>
        private static void ExportToIFC(
           ralveto.Project prj,
           ralveto.ProjectReference projectReference,
           ralveto.ProgressAsyncInterface lockProgress,
           ralveto.ProgressAsyncInterface progress,
           string ifc_file_path,
           string evvirel_data_path,
           string ifc_import_map_file_path,
           Action<ResultInfo> onExportEnd,
           bool? ignoreMeshWithSelfIntersect,
           bool? ignoreMeshWithInversedFaces)
        {
            // The exporter executable is resolved inside the folder for the current CPU
            // architecture.
            var exporterPath = Path.Combine(
                vim.CpuArchitectureProcessDetector.CurrentArchFolder,
                ralveto.Utils.GlobalConfig.ExporterFile);

            // project_path is not set here. It is filled in inside the launch callback, just
            // before the arguments are serialized.
            var exportArgs = new vim.ArgsExportIFC
            {
                ifc_file_path = ifc_file_path,
                evvirel_data_path = evvirel_data_path,
                ifc_import_map_file_path = ifc_import_map_file_path,
                project_id = prj.GetProjectReference().BucketName,
                ignore_mesh_with_self_intersections = ignoreMeshWithSelfIntersect,
                ignore_mesh_with_inversed_faces = ignoreMeshWithInversedFaces
            };

            // The try covers only the setup and the sending of the launch request. Exceptions
            // raised later inside the RPC callbacks run outside this block.
            try
            {
                Log.Write(lockProgress != null ? "BEGIN LOCK ExportIFC" : "BEGIN LOCK ExportIFC lockProgress == null");

                var launchArgs = new DorviLin.LaunchArgs
                {
                    FullName = exporterPath,
                    Args = new List<string> { "--wait" },
                    UseConsole = true
                };

                ServiceClient.Singleton.appMaster.rpc.request(
                    ServiceClient.Singleton.appMaster.appShare, "rpcRequestLaunchCadNew",
                    DorviLin.LaunchArgs.SerializeToBytes(launchArgs),
                    (res_launch, data_launch) =>
                    {
                        // Both RPC replies are queued onto the main-thread action list, so
                        // OnExportToIfcEnd and onExportEnd run on the main thread.
                        vim.MainThreadActions.Add(() =>
                        {
                            Log.Write("OnExportToIfcLaunchEnd");

                            if (res_launch != DorviLin.RPC.Result.Ok)
                            {
                                OnExportToIfcEnd(new ResultInfo(
                                    Result.APP_UNKNOWN, "Error launch " + exporterPath + " rpc"));
                                return;
                            }

                            // A negative pid marks a failed launch, and the error message includes
                            // that value.
                            var pid = DorviLin.MsgArgInt.Deserialize(data_launch).val;
                            if (pid < 0)
                            {
                                var error = string.Format("Error launch {0}: {1}", exporterPath, pid);
                                OnExportToIfcEnd(new ResultInfo(Result.APP_UNKNOWN, error));
                                return;
                            }

                            var appExporter = DorviLin.ServiceClient.Singleton.GetApp(pid);

                            exportArgs.project_path = projectReference.FilePath;

                            var data_args = vim.ArgsExportIFC.SerializeToBytes(exportArgs);

                            // progress is given to the RPC task and is checked for cancellation
                            // again when the reply arrives.
                            appExporter.rpc.task("rpcExport", data_args, (res, data) =>
                            {
                                vim.MainThreadActions.Add(() =>
                                {
                                    if (res != DorviLin.RPC.Result.Ok)
                                    {
                                        OnExportToIfcEnd(new ResultInfo(Result.RPC_ERROR,
                                            string.Format("RPC Error {0}", res)));
                                        return;
                                    }

                                    if (data == null)
                                    {
                                        OnExportToIfcEnd(new ResultInfo(Result.EMPTY_DATA,
                                            "exporter return data == null"));
                                        return;
                                    }

                                    // Cancellation is checked only after a non-null reply. An
                                    // export that completed but was cancelled in the meantime
                                    // therefore reports RPC_CANCEL instead of the exporter's own
                                    // result.
                                    if (progress.isCancelRequest())
                                    {
                                        OnExportToIfcEnd(new ResultInfo(
                                            Result.RPC_CANCEL, "export has been cancelled"));
                                        return;
                                    }

                                    var args = vim.ArgsExportIFC.Deserialize(data);
                                    // A res of 0 means success. Any other value is cast straight
                                    // to the Result enum, together with the exporter's
                                    // error_message. For example, a res of 5 becomes (Result)5.
                                    if (args.res == 0)
                                    {
                                        OnExportToIfcEnd(ResultInfo.Ok);
                                    }
                                    else
                                    {
                                        OnExportToIfcEnd(new ResultInfo((Result)args.res, args.error_message));
                                    }
                                });
                            }, progress);
                        });
                    });
            }
            catch (Exception e)
            {
                var error = e.ToString();
                Log.Write(error);
                OnExportToIfcEnd(new ResultInfo(Result.APP_UNKNOWN, error));
            }

            // This local function captures lockProgress and onExportEnd. Calling CancelRequest on
            // the lock progress is what ends the project lock.
            void OnExportToIfcEnd(ResultInfo resultInfo)
            {
                Log.Write(string.Format(
                    "OnExportToIfcEnd: {0} -- {1}",
                    resultInfo.res, resultInfo.info));

                if (lockProgress != null)
                {
                    lockProgress.CancelRequest(); // Unlock project
                    Log.Write("END LOCK ExportIFC");
                }
                else
                {
                    Log.Write("END LOCK ExportIFC: lockProgress == null");
                }

                // onExportEnd is invoked on every path without a null check, so callers must pass
                // a non-null delegate.
                onExportEnd.Invoke(resultInfo);
            }
        }

        #region Stats Api

        /// <summary>
        /// Ensures a stats session exists, optionally logs the raw value, parses it as JSON and
        /// tracks it as an event. timeoutMs, which defaults to 0, is passed straight to TrackEvent.
        /// </summary>
        public static ResultInfo SendStats
            (string value, int timeoutMs = 0)
        {
            // The lock makes the empty-session check and the session start one step, so concurrent
            // callers cannot both start a session. If the start fails, the failure is only logged
            // and sending still goes ahead.
            lock (v2.RevisionControl.sessionStartLock)
            {
                if (string.IsNullOrEmpty(v2.RevisionControl.SessionId))
                {
                    var resInfo = v2.RevisionControl.StatsSessionStart2(null);
                    if (!resInfo.IsOk)
                    {
                        Log.Write("StatsSessionStart2 returned '{0}'", resInfo);
                    }
                }
            }

            // The raw value is written to the log only when the Received_messages log flag is set.
            if (ralveto.Utils.GlobalConfig.LogFlags.HasFlag(ralveto.Utils.GlobalConfig.LogFlag.Received_messages))
            {
                Log.Write("value: " + value);
            }

            JsonNode valueNode = null;
            try
            {
                // Malformed text makes JsonNode.Parse throw JsonException. In that case
                // WRONG_PARAMETERS is returned and nothing is sent.
                valueNode = JsonNode.Parse(value);
            }
            catch (System.Text.Json.JsonException ex)
            {
                Log.Write("SendStats: can't parse value: '" + value + "' [" + ex.Message + "]");
                return new ResultInfo(Result.WRONG_PARAMETERS);
            }

            // The ResultInfo from TrackEvent is returned unchanged.
            var resultInfo = Web.Stats.TrackEvent(valueNode, timeoutMs);
            return resultInfo;
        }

        #endregion
    }
}
