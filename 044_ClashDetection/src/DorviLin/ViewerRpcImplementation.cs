/*
 * Exposes viewer operations to a remote client over RPC. These cover waiting for start-up,
 * whitelist checks, opening a project, listing clash tests, confirming and running a silent clash
 * detection, and quitting. Register creates one shared instance and binds each numeric request id
 * to a byte-level handler. Each handler deserializes its argument, calls the matching typed method
 * on that instance and serializes the typed answer back. The typed methods move to the Unity UI
 * thread before touching scene or UI state, and they catch exceptions, returning
 * RPC.Result.Exception with an error response. RequestRunClashDetection treats the first 0.2 of
 * progress as already used by opening the project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using amazon.lib;
using Evvirel.Clashes;
using UnityEngine;
using vim.AppOp;
using vim.ViewerRpc;
using ralveto;

namespace DorviLin
{
    /// <summary>
    /// Instances come only from Register, since the constructor is private; each public typed
    /// method has a byte-level wrapper further down that the RPC layer calls.
    /// </summary>
    public class ViewerRpcImplementation : RpcService, amazon.lib.IViewer
    {
        // vim.ViewerRpc.IViewer

        private const float OPEN_PROJECT_CHUNK_DURATION = 0.2f;

        /// <summary>
        /// Shared instance set once by Register; the byte handlers reach the typed methods through
        /// _nninstance rather than through this.
        /// </summary>
        private static ViewerRpcImplementation _instance;

        /// <summary>
        /// Registers the object's RPC Implemetation functions
        /// into Client/Server programs.
        /// </summary>
        public static void Register()
        {
            // If already registered, just return.
            if (_instance != null)
            {
                // A call made after registration has completed leaves the existing instance and
                // its bindings as they are.
                return;
            }

            // The instance is created and every binding is made while holding the static
            // RpcService.Mutex.
            lock (RpcService.Mutex)
            {
                // Each numeric id is bound to the handler method carrying the same number; the id
                // a client sends selects the handler, so ids and method names must be changed
                // together.
                _instance = new ViewerRpcImplementation();
                // Do NOT remove this comment. It's used to locate this line of code after serialization.

                // +vim.ViewerRpc
                RPC.RegisterRequestService(18194138033505529427ul, _instance.Request18194138033505529427);
                RPC.RegisterRequestService(8180578319744632073ul, _instance.Request8180578319744632073);
                RPC.RegisterRequestService(641020061237596417ul, _instance.Request641020061237596417);

                // + amazon.lib
                RPC.RegisterRequestService(10008776745009946575ul, _instance.Request10008776745009946575);

                // + vim.ViewerRpc
                RPC.RegisterRequestService(17612108773406426831ul, _instance.Request17612108773406426831);
                // These two lines bind the silent-run confirmation and the clash detection run;
                // the run handler forwards the progress reporter, while the confirmation handler
                // does not.
                RPC.RegisterRequestService(3304065140972230979ul, _instance.Request3304065140972230979);
                RPC.RegisterRequestService(1885308302797094787ul, _instance.Request1885308302797094787);
            }
        }

        // original implementation details:

        private static ViewerRpcImplementation _nninstance
        {
            // Throws NullReferenceException when Register has not run yet, so a handler invoked
            // too early fails at this lookup rather than later on a null field.
            get { return _instance ?? throw new NullReferenceException(); }
        }

        /// <summary>
        /// Private, so that Register is the only place an instance is made.
        /// </summary>
        private ViewerRpcImplementation()
        {
        }

        /// <summary>
        /// Polls every 300 ms until the features controller leaves the INITIALIZATiON state, then
        /// answers Success or Failed from the whitelist check, with its reason. Cancelling the
        /// context during a wait returns Ok with Aborted, not an exception result.
        /// </summary>
        public async Task<(RPC.Result, vim.ViewerRpc.ViewerResponse)> WaitInitialization(
            AppCommon a, AppCommon b,
            vim.AppOp.Context context,
            amazon.lib.Void blank)
        {
            try
            {
                await AsyncUtil.SynchronizationContextUI; // switch to unity thread
                                                          // user will be able to call RequestOpenProject only when viewer is in whitelist and initialization finished
                // Wait for viewer initialization
                while (application.logic.FeaturesController.Instance.CurrentState ==
                       application.logic.ScreensEnum.INITIALIZATiON)
                {
                    try
                    {
                        // The delay yields the UI thread, so initialization can move forward
                        // between polls; cancellation is observed only while waiting here.
                        await Task.Delay(300, context.CancellationToken);
                    }
                    catch (TaskCanceledException)
                    {
                        return (RPC.Result.Ok, new vim.ViewerRpc.ViewerResponse()
                        {
                            Result = ViewerResult.Aborted
                        });
                    }
                }

                var (whiteListed, reason) = ui.screens.SceneScreenLogic.IsWhiteListStateWithReason();
                return (RPC.Result.Ok, new vim.ViewerRpc.ViewerResponse()
                {
                    Result = whiteListed
                        ? ViewerResult.Success
                        : ViewerResult.Failed,
                    Reason = reason
                });
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                // Any other failure is logged and turned into a ViewerResponse built from the
                // exception, with the RPC result set to Exception.
                return (RPC.Result.Exception, global::RPCHelper.ConvertToViewerResponse(e));
            }
        }

        /// <summary>
        /// Refuses to load unless the viewer is whitelisted. Otherwise it opens the project
        /// described by the input and converts the opener's result, along with a failure reason
        /// derived from it, into a ViewerResponse.
        /// </summary>
        public async Task<(RPC.Result, vim.ViewerRpc.ViewerResponse)> RequestOpenProject(AppCommon a, AppCommon b,
            vim.AppOp.Context context,
            vim.AppOp.IProgressReporter progressReporter,
            vim.ViewerRpc.OpenProjectArgs input)
        {
            try
            {
                await AsyncUtil.SynchronizationContextUI; // switch to unity thread
                // prevent loading project before whitelist validation
                var (whiteListed, reason) = ui.screens.SceneScreenLogic.IsWhiteListStateWithReason();
                if (!whiteListed)
                {
                    return (RPC.Result.Ok, global::RPCHelper.ConvertToNonWhiteListStateResponse(reason));
                }

                // Switched to Silent before the open starts; this method does not switch it back.
                config.StartupSettings.InteractivityMode = config.StartupSettings.InteractivityModeEnum.Silent;

                // With an empty or missing task run id, messages go to the Unity log; with an id,
                // they go to a SchedulerLogger tagged with it.
                ILogger logger = string.IsNullOrEmpty(input.TaskRunUuid)
                    ? new UnityLogger()
                    : new SchedulerLogger(input.TaskRunUuid);
                // The open gets a child reporter spanning 0.2 of the caller's progress, the same
                // share RequestRunClashDetection treats as done; it is null when no reporter was
                // supplied.
                var silentProgressReporter = progressReporter?.CreateChild(OPEN_PROJECT_CHUNK_DURATION);
                // The context's cancellation token is passed as externalToken so the client can
                // cancel the open.
                var openProjectResult = await global::ProjectOpener.Instance.OpenAsync(input.ProjectDescriptor.title,
                    global::RPCHelper.ConvertToProjectReference(input.ProjectDescriptor),
                    revision: -1,
                    silentReporter: new SilentReporter(logger, silentProgressReporter),
                    externalToken: context.CancellationToken);
                ProgressHelperShared.ReportInformation(silentProgressReporter, string.Empty);
                return (RPC.Result.Ok, global::RPCHelper.ConvertToViewerResponse(openProjectResult,
                    global::RPCHelper.ProjectFailedToOpenReason(openProjectResult)));
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                return (RPC.Result.Exception, global::RPCHelper.ConvertToViewerResponse(e));
            }
        }

        /// <summary>
        /// Answers InWhiteList or NotInWhiteList from the same whitelist check the other methods
        /// use; Reason is filled only in the negative case.
        /// </summary>
        public async Task<(RPC.Result, vim.ViewerRpc.IsInWhiteListResponse)> RequestIsViewerInWhiteList(
            AppCommon a, AppCommon b,
            vim.AppOp.Context context,
            amazon.lib.Void blank)
        {
            try
            {
                await AsyncUtil.SynchronizationContextUI; // switch to unity thread
                var (whiteListed, reason) = ui.screens.SceneScreenLogic.IsWhiteListStateWithReason();
                if (!whiteListed)
                {
                    return (RPC.Result.Ok, new vim.ViewerRpc.IsInWhiteListResponse()
                        {  State = IsInWhiteListState.NotInWhiteList, Reason = reason });
                }

                return (RPC.Result.Ok, new vim.ViewerRpc.IsInWhiteListResponse()
                    { State = IsInWhiteListState.InWhiteList });
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                return (RPC.Result.Exception, global::RPCHelper.ConvertToWhiteListResponse(e));
            }
        }

        /// <summary>
        /// Has the manager initialize its API and load the tests first, then reads its ClashTests
        /// list and maps each test to its serializable form.
        /// </summary>
        public async Task<(RPC.Result, GetClashTestsResponse)> RequestClashDetectionTests(AppCommon a, AppCommon b,
            vim.AppOp.Context context, amazon.lib.Void c)
        {
            try
            {
                await AsyncUtil.SynchronizationContextUI;

                await ClashDetection.ClashTestsManager.Instance.InitializeAPIAndLoadClashTestsAsync(context.CancellationToken);
                var tests = ClashDetection.ClashTestsManager.Instance.ClashTests;
                var answer = new GetClashTestsResponse()
                {
                    Tests = tests.Select(t => t.GetSerializable()).ToList()
                };
                return (RPC.Result.Ok, answer);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                // On failure the response is null, so the byte handler sends no payload, only the
                // Exception result.
                return (RPC.Result.Exception, null);
            }
        }

        /// <summary>
        /// After the whitelist check, this brings the viewer window to the front and shows a
        /// countdown message box asking the local user to run or cancel. It converts the user's
        /// decision into the response.
        /// </summary>
        public async Task<(RPC.Result, Evvirel.Clashes.ApproveRunClashDetectionInSilentModeResponse)> RequestApproveRunClashDetectionInSilentMode(AppCommon a, AppCommon b,
            vim.AppOp.Context context, amazon.lib.Void c)
        {
            try
            {
                await AsyncUtil.SynchronizationContextUI;
                var (whiteListed, reason) = ui.screens.SceneScreenLogic.IsWhiteListStateWithReason();
                if (!whiteListed)
                {
                    return (RPC.Result.Ok, global::RPCHelper.ConvertToNotWhiteListState(reason));
                }

                // MainWindowHandle is zero when the process has no main window, and the foreground
                // call is then skipped.
                var currentProcess = System.Diagnostics.Process.GetCurrentProcess()?.MainWindowHandle ?? IntPtr.Zero;
                if (currentProcess != IntPtr.Zero)
                {
                    AppCommon.Windows_SetForegroundWindow((ulong)currentProcess.ToInt64());
                }

                // The box is given a countdown value of 120.0 and two choices: Return selects the
                // run button and Escape the cancel button; the context is passed in as well.
                var decision = await aux.SingletonShared<IMessageBoxWithCountDown>.Instance.ShowAsync(context, "Scheduler.ClashAutomation.TaskConfirmationPopup.ConfirmationText".LocalizeString(), "Scheduler.ClashAutomation.TaskConfirmationPopup.CountDownTimer.Title".LocalizeString(), 120.0f, new InterruptionViewParams()
                {
                    iconType = IconTypeEnum.Confirmation,
                    WindowTitle = "Scheduler.ClashAutomation.TaskConfirmationPopup.Window.Title".LocalizeString(),
                    DecisionTitle1 = "Scheduler.ClashAutomation.TaskConfirmationPopup.RunButton.Title".LocalizeString(),
                    DecisionHotkey1 = KeyCodeEnum.Return,
                    DecisionTitle2 = "Scheduler.ClashAutomation.TaskConfirmationPopup.CancelButton.Title".LocalizeString(),
                    DecisionHotkey2 = KeyCodeEnum.Escape
                });

                return (RPC.Result.Ok, global::RPCHelper.ConvertToApproveRunClashDetectionInSilentModeResponse(decision));
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                // Exceptions reuse the not-whitelisted response builder, with the exception text
                // as the reason.
                return (RPC.Result.Exception, global::RPCHelper.ConvertToNotWhiteListState(e.ToString()));
            }
        }
        
        /// <summary>
        /// Runs clash detection on the project that is already open. It validates the operation
        /// type, loads the clash tests and the 3D scene, selects tests from the settings and runs
        /// the operation, then maps a cancel, a load failure or an exception to the matching
        /// response.
        /// </summary>
        public async Task<(RPC.Result, ScheduledClashDetectionResponse)> RequestRunClashDetection(
            AppCommon a,
            AppCommon b,
            vim.AppOp.Context context,
            vim.AppOp.IProgressReporter progressReporter,
            ClashDetectionRunArgs input)
        {
            // Every step logs to a SchedulerLogger keyed by the input's task run id, including the
            // exception path.
            SchedulerLogger logger = new SchedulerLogger(input.TaskRunUuid);

            // 1: Project Open (0.20% already opened the project)

            ProgressHelperShared.ReportProgress(progressReporter, OPEN_PROJECT_CHUNK_DURATION);

            // The remaining 0.8 is split through child reporters: 0.25 of it (0.2 overall) for the
            // scene load and 0.75 (0.6 overall) for the clash run, so 0.2 + 0.2 + 0.6 = 1. A null
            // reporter gives null children.
            IProgressReporter chunk1 = progressReporter?.CreateChild(0.80f);
            try
            {
                // 2: Load 3D (20%)
                var settings = input.Settings;
                var clashTestsManagerOperation = global::RPCHelper.ConvertToClashTestsManagerOperation(settings.OperationType);
                // An operation type with no manager equivalent ends the run before any loading,
                // returning Ok with a failure response that names the type.
                if (!clashTestsManagerOperation.HasValue)
                {
                    logger.Report(MessageLevel.Info, $"Unsupported CD Operation Type: {settings.OperationType}", string.Empty);
                    return (RPC.Result.Ok, global::RPCHelper.ConvertToFailureResponse($"Unsupported CD Operation Type: {settings.OperationType}"));
                }
                
                // Logs the open project's name, or the text "null" when LoadedProject.Instance is
                // null.
                logger.Report(MessageLevel.Info, "Loaded project", LoadedProject.Instance?.Name ?? "null");
                
                await AsyncUtil.SynchronizationContextUI;
                await ClashDetection.ClashTestsManager.Instance.InitializeAPIAndLoadClashTestsAsync(context.CancellationToken);
                var (sceneState, load3dResult) = await global::Scene3DHelper.Load3dAsync(context.CancellationToken, new SilentReporter(logger, chunk1?.CreateChild(0.25f)));
                
                logger.Report(MessageLevel.Info, "Finish the scene loading", $"Result: {load3dResult}, Scene state: {sceneState}");
                
                // Checked before the scene state, so a load the user cancelled returns Cancelled
                // even though the scene is not Loaded.
                if (load3dResult.res == Result.USERCANCELED)
                {
                    return (RPC.Result.Ok, global::RPCHelper.ConvertToResponse(ClashDetectionRunStatus.Cancelled));
                }
                // Any state other than Loaded is logged as an error with a localized title and
                // returned as a failure with no message text.
                if (sceneState != SceneLoader.StateEnum.Loaded)
                {
                    logger.Report(MessageLevel.Error, "ClashDetection.Notification.Scheduler.Errors.CantLoad3dScene.Title".LocalizeString(), string.Empty);        
                    return (RPC.Result.Ok, global::RPCHelper.ConvertToFailureResponse(string.Empty));
                }
                // Marks the scene-load share of chunk1, 0.25, as reached.
                ProgressHelperShared.ReportProgress(chunk1, 0.25f);

                // 3: CDTests (60%)
                logger.Report(MessageLevel.Info, "Clash detection starts", $"Operation type: {clashTestsManagerOperation}");
                // Tests are chosen by GetAllClashTests; the ReviewedOnly setting is passed
                // straight to the silent run.
                var tests = GetAllClashTests(settings);
                var runCDStatus = await ClashHelper.RunCDOperationInSilentModeAsync(clashTestsManagerOperation.Value, input.Settings.ReviewedOnly, tests, new SilentReporter(logger, chunk1?.CreateChild(0.75f)), context.CancellationToken);

                ProgressHelperShared.ReportProgress(chunk1, 1f);
                
                return (RPC.Result.Ok, global::RPCHelper.ConvertToResponse(runCDStatus));
            }
            catch (Exception e)
            {
                // Exceptions are logged at Info level and returned as an Exception result, with
                // the full exception text as the failure message.
                logger.Report(MessageLevel.Info, "Exception", e.ToString());
                return (RPC.Result.Exception, global::RPCHelper.ConvertToFailureResponse(e.ToString()));
            }
        }

        /// <summary>
        /// Labels take precedence over explicit tests. For example, one label plus two test entries
        /// matches by label only and ignores the Tests list. With no labels, tests are matched by
        /// the Guid of each entry; with neither, a copy of all visible tests is returned, or null
        /// when ClashHelper.VisibleClashTests is null.
        /// </summary>
        internal static List<ClashesAPI.IClashesTest> GetAllClashTests(ClashDetectionTaskSettings settings)
        {
            var allTests = ClashHelper.VisibleClashTests;
            if (settings.Labels.Count > 0)
            {
                return ClashHelper.FindClashTests(allTests, new HashSet<string>(settings.Labels));
            }
            else if (settings.Tests.Count > 0)
            {
                return ClashHelper.FindClashTests(allTests, settings.Tests.Select(t => new Guid(t.Guid)).ToList());
            }
            else
            {
                // A new list is returned, so callers can change it without altering
                // ClashHelper.VisibleClashTests.
                return allTests == null ? null : new List<ClashesAPI.IClashesTest>(allTests) ;
            }
        }

        /// <summary>
        /// Sets the quitter's silentQuit flag, asks Unity to quit and replies Ok right after the
        /// call, without waiting for the application to exit.
        /// </summary>
        public async Task<(RPC.Result, amazon.lib.ResultInfo)> RequestForceClose(AppCommon a, AppCommon b,
            vim.AppOp.Context context, amazon.lib.Void c)
        {
            try
            {
                await AsyncUtil.SynchronizationContextUI; // switch to unity thread
                ApplicationQuitter.Instance.silentQuit = true;
                Application.Quit();
                return (RPC.Result.Ok, amazon.lib.ResultInfo.Ok);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                return (RPC.Result.Exception, new amazon.lib.ResultInfo(amazon.lib.Result.local_failure, null, e));
            }
        }

        // vim.ViewerRpc.IViewer

        /// <summary>
        /// This rpc method is sent by Viewer to notify Viewer was initialized and in project is loading now
        /// </summary>
        public async Task<(RPC.Result, byte[])> Request18194138033505529427(
            AppCommon app, AppCommon source,
            vim.AppOp.Context ctx,
            vim.AppOp.IProgressReporter pr,
            byte[] bytes_arg,
            System.Collections.Generic.IAsyncEnumerable<byte[]> bytes_enumerable
        )
        {
            // A null payload keeps the default Void instance, so the typed method gets a non-null
            // argument.
            var deser_arg = new amazon.lib.Void();
            deser_arg = null == bytes_arg ? deser_arg : amazon.lib.Void.Deserialize(bytes_arg);
            // ConfigureAwait(false) lets serialization run on whatever thread the typed method
            // finished on; the typed method moves to the UI thread itself.
            var (rpc, answer) = await _nninstance.WaitInitialization(app, source, ctx, deser_arg).ConfigureAwait(false);
            // A null answer is sent as a null byte array rather than being serialized.
            var bytes_answer = null == answer ? (byte[])null : vim.ViewerRpc.ViewerResponse.SerializeToBytes(answer);
            return (rpc, bytes_answer);
        }

        /// <summary>
        /// This rpc method is sent when evvirel user from custom script opens locally existing project
        /// </summary>
        public async Task<(RPC.Result, byte[])> Request8180578319744632073(
            AppCommon app, AppCommon source,
            vim.AppOp.Context ctx,
            vim.AppOp.IProgressReporter pr,
            byte[] bytes_arg,
            System.Collections.Generic.IAsyncEnumerable<byte[]> bytes_enumerable
        )
        {
            // A missing payload leaves the argument null here rather than a default object, and
            // the progress reporter is forwarded for the open.
            vim.ViewerRpc.OpenProjectArgs deser_arg = null;
            deser_arg = null == bytes_arg ? deser_arg : vim.ViewerRpc.OpenProjectArgs.Deserialize(bytes_arg);
            var (rpc, answer) = await _nninstance.RequestOpenProject(app, source, ctx, pr, deser_arg).ConfigureAwait(false);
            var bytes_answer = null == answer ? (byte[])null : vim.ViewerRpc.ViewerResponse.SerializeToBytes(answer);
            return (rpc, bytes_answer);
        }

        /// <summary>
        /// Wrapper for the whitelist query, with the same shape as the initialization handler.
        /// </summary>
        public async Task<(RPC.Result, byte[])> Request641020061237596417(
            AppCommon app, AppCommon source,
            vim.AppOp.Context ctx,
            vim.AppOp.IProgressReporter pr,
            byte[] bytes_arg,
            System.Collections.Generic.IAsyncEnumerable<byte[]> bytes_enumerable
        )
        {
            var deser_arg = new amazon.lib.Void();
            deser_arg = null == bytes_arg ? deser_arg : amazon.lib.Void.Deserialize(bytes_arg);
            var (rpc, answer) = await _nninstance.RequestIsViewerInWhiteList(app, source, ctx, deser_arg).ConfigureAwait(false);
            var bytes_answer = null == answer ? (byte[])null : vim.ViewerRpc.IsInWhiteListResponse.SerializeToBytes(answer);
            return (rpc, bytes_answer);
        }

        public async Task<(RPC.Result, byte[])> Request10008776745009946575(
            AppCommon app, AppCommon source,
            vim.AppOp.Context ctx,
            vim.AppOp.IProgressReporter pr,
            byte[] bytes_arg,
            System.Collections.Generic.IAsyncEnumerable<byte[]> bytes_enumerable
        )
        {
            var deser_arg = new amazon.lib.Void();
            deser_arg = null == bytes_arg ? deser_arg : amazon.lib.Void.Deserialize(bytes_arg);
            var (rpc, answer) = await _nninstance.RequestForceClose(app, source, ctx, deser_arg).ConfigureAwait(false);
            // Serialized without a null check; RequestForceClose returns a ResultInfo on both of
            // its paths.
            var bytes_answer = amazon.lib.ResultInfo.SerializeToBytes(answer);
            return (rpc, bytes_answer);
        }

        /// <summary>
        /// Wrapper for listing clash tests; the null answer from its failure path becomes a null
        /// payload.
        /// </summary>
        public async Task<(RPC.Result, byte[])> Request17612108773406426831(
            AppCommon app, AppCommon source,
            vim.AppOp.Context ctx,
            vim.AppOp.IProgressReporter pr,
            byte[] bytes_arg,
            System.Collections.Generic.IAsyncEnumerable<byte[]> bytes_enumerable
        )
        {
            var deser_arg = new amazon.lib.Void();
            deser_arg = null == bytes_arg ? deser_arg : amazon.lib.Void.Deserialize(bytes_arg);
            var (rpc, answer) = await _nninstance.RequestClashDetectionTests(app, source, ctx, deser_arg).ConfigureAwait(false);
            var bytes_answer = null == answer ? (byte[])null : Evvirel.Clashes.GetClashTestsResponse.SerializeToBytes(answer);
            return (rpc, bytes_answer);
        }

        /// <summary>
        /// Wrapper for the silent-run confirmation; its argument is Void and the progress reporter
        /// is not passed on.
        /// </summary>
        public async Task<(RPC.Result, byte[])> Request3304065140972230979(
            AppCommon app, AppCommon source,
            vim.AppOp.Context ctx,
            vim.AppOp.IProgressReporter pr,
            byte[] bytes_arg,
            System.Collections.Generic.IAsyncEnumerable<byte[]> bytes_enumerable
        )
        {
            var deser_arg = new amazon.lib.Void();
            deser_arg = null == bytes_arg ? deser_arg : amazon.lib.Void.Deserialize(bytes_arg);
            var (rpc, answer) = await _nninstance.RequestApproveRunClashDetectionInSilentMode(app, source, ctx, deser_arg).ConfigureAwait(false);
            var bytes_answer = null == answer ? (byte[])null : Evvirel.Clashes.ApproveRunClashDetectionInSilentModeResponse.SerializeToBytes(answer);
            return (rpc, bytes_answer);
        }

        public async Task<(RPC.Result, byte[])> Request1885308302797094787(
            AppCommon app, AppCommon source,
            vim.AppOp.Context ctx,
            vim.AppOp.IProgressReporter pr,
            byte[] bytes_arg,
            System.Collections.Generic.IAsyncEnumerable<byte[]> bytes_enumerable
        )
        {
            // Run arguments stay null when no payload is sent; the reporter is passed on so the
            // run can report its 0.2, 0.2 and 0.6 progress shares.
            Evvirel.Clashes.ClashDetectionRunArgs deser_arg = null;
            deser_arg = null == bytes_arg ? deser_arg : Evvirel.Clashes.ClashDetectionRunArgs.Deserialize(bytes_arg);
            var (rpc, answer) = await _nninstance.RequestRunClashDetection(app, source, ctx, pr, deser_arg).ConfigureAwait(false);
            var bytes_answer = null == answer ? (byte[])null : Evvirel.Clashes.ScheduledClashDetectionResponse.SerializeToBytes(answer);
            return (rpc, bytes_answer);
        }
    }
}
