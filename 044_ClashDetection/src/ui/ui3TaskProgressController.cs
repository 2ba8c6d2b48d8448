/*
 * Shows a long-running operation as a progress screen with a cancel button and user prompts.
 * OpenProgressStateAsync creates an OperationPresenter on the UI context and makes it current.
 * That switches the app to TASK_PROGRESS_SCREEN, un-minimizes the screen and subscribes to the
 * presenter's change and decision events. Each operation then calls InitializeOperation, directly
 * or through CreateMiddleProgress, to get a fresh cancellation token and the presenter to report
 * into. Presenter changes only set a dirty flag that Update turns into one repaint. Leaving the
 * progress screen for any state other than a message or modal box drops the presenter, which
 * disposes it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using application.logic;
using ui.common;
using UnityEngine;

using aux;
using iGUI;
using vim.AppOp;
using InterruptionViewParams = @async.InterruptionViewParams;
using IconTypeEnum = @async.IconTypeEnum;
using UserDecisionEnum = @async.UserDecisionEnum;

namespace ui
{
    public sealed class ui3TaskProgressController : ui.common.Screen, input2.IToggleConsumer
    {
        #region Private Members

        /// <summary>
        /// Mirrors !Minimized and is registered with iGUIHelper in Start.
        /// </summary>
        private readonly EventedProperty<bool> VisibleProp = new EventedProperty<bool>(false);

        // EventedProperty.SetFireRequestToRepaint() of serializable fields does not work when screen is disabled,
        // so we stores them into private fields and repaints it in Update(), if required
        private bool _doesNeedRepaint;

        /// <summary>
        /// Change this only through CurrentOperationPresenter, whose setter disposes the old
        /// presenter and wires up the new one.
        /// </summary>
        private OperationPresenter _currentOperationPresnter;

        /// <summary>
        /// Filled in Start from the interaction controller's hotkeys and used for both consuming
        /// input and logging.
        /// </summary>
        private IEnumerable<input2.TriggerData> hotkeys;

        #endregion Private Members

        #region Inspector fields

        [SerializeField]
        private Element cancelElement;

        [SerializeField]
        private ProgressIndicatorController indicatorController;

        [SerializeField]
        private UserInteractionController interactionController;

        #endregion Inspector fields

        #region Private Methods

        /// <summary>
        /// Several change notifications within one frame collapse into a single repaint in the next
        /// Update that runs while the screen is visible.
        /// </summary>
        private void FireRequestToRepaint() {
            _doesNeedRepaint = true;
        }

        /// <summary>
        /// Sleep mode is on exactly when no operation is being presented.
        /// </summary>
        private void UpdateSleepMode() {
            PlatformHelperShared.IsSleepModeActive = CurrentOperationPresenter == null;
        }

        #endregion Private Methods

        #region Unity Events

        protected override void Start() {
            base.Start();
            // With no current presenter the click does nothing.
            cancelElement.clickCallback += () => CurrentOperationPresenter?.Cancel();
            interactionController.Initialize();
            // A change of interruption type is passed to the indicator so it can show the matching
            // icon, and a repaint is scheduled.
            interactionController.InterruptionType.OnChanged += value => {
                indicatorController.InterruptionType = value;
                FireRequestToRepaint();
            };
            indicatorController.OnChanged += FireRequestToRepaint;
            // Minimizing resets pending interaction, and restoring the screen subscribes it again.
            OriginalStateChanged += minimized => {
                if (minimized) {
                    interactionController.Reset();
                    return;
                }
                interactionController.Subscribe();
            };
            hotkeys = InitializeHotkeys();
            // Sets the initial visibility before registering the property, so iGUI starts with the
            // current state.
            VisibleProp.Value = !Minimized;
            iGUIHelper.RegisterIGUIMsg(VisibleProp, false, this);
        }

        private void Update() {
            // While the screen is hidden the dirty flag stays set, so the repaint happens on the
            // first visible frame.
            if (!Visible) {
                return;
            }
            if (_doesNeedRepaint) {
                _doesNeedRepaint = false;
                Repaint();
            }
        }

        protected override void ViewWillAppear() {
            base.ViewWillAppear();
            Repaint();
        }

        /// <summary>
        /// Message and modal box screens are ignored, so an overlay does not end the operation.
        /// Leaving TASK_PROGRESS_SCREEN for any other state clears and disposes the presenter, and
        /// any target other than TASK_PROGRESS_SCREEN minimizes the screen.
        /// </summary>
        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
            if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX) {
                return;
            }
            if (from == ScreensEnum.TASK_PROGRESS_SCREEN) {
                CurrentOperationPresenter = null;
            }
            if (to != ScreensEnum.TASK_PROGRESS_SCREEN) {
                Minimized = true;
            }
        }

        #endregion Unity Events

        #region Painting

        /// <summary>
        /// With no presenter, this shows an empty name and information, zero progress and a
        /// disabled cancel button.
        /// </summary>
        private void Repaint() {
            bool isCancellable = CurrentOperationPresenter?.IsAbortable ?? false;
            cancelElement.enabled = isCancellable;
            float progress = CurrentOperationPresenter?.Progress ?? 0;
            string operationName = CurrentOperationPresenter?.LocalizedOperationName ?? string.Empty;
            string information = CurrentOperationPresenter?.LocalizedInformation ?? string.Empty;
            IconTypeEnum? iconType = interactionController.InterruptionType.Value;

            indicatorController.RefreshModel(operationName, information, progress, iconType);

            indicatorController.Repaint();
            interactionController.Repaint();
        }

        #endregion Painting

        #region Visibility

        /// <summary>
        /// Every change of Minimized also updates VisibleProp, which keeps the iGUI visibility in
        /// step.
        /// </summary>
        public override bool Minimized {
            get => base.Minimized;
            set {
                base.Minimized = value;
                VisibleProp.Value = !Minimized;
            }
        }

        #endregion Visibility

        #region Data Model

        private OperationPresenter CurrentOperationPresenter {
            get {
                return _currentOperationPresnter;
            }
            set {
                // Assigning the same instance again is a no-op, so a live presenter is not
                // disposed and its handlers are not subscribed twice.
                if (ReferenceEquals(_currentOperationPresnter, value)) {
                    return;
                }
                var from = _currentOperationPresnter;
                _currentOperationPresnter = value;
                CurrentOperationPresenterChanged(from, _currentOperationPresnter);
            }
        }

        /// <summary>
        /// Sleep mode is updated first, then the old presenter is disposed, which also drops its
        /// subscribers. A non-null new presenter gets the repaint and decision handlers, the app is
        /// switched to TASK_PROGRESS_SCREEN, the screen is un-minimized and a repaint is scheduled.
        /// Setting null only disposes the old presenter and turns sleep mode on.
        /// </summary>
        private void CurrentOperationPresenterChanged(OperationPresenter from, OperationPresenter to) {
            UpdateSleepMode();

            from?.Dispose();

            if (to != null) {
                to.OnChanged += FireRequestToRepaint;
                to.OnRequestUserDecision += interactionController.ShowMessage;
                FeaturesController.Instance.CurrentState = ScreensEnum.TASK_PROGRESS_SCREEN;
                Minimized = false;
                FireRequestToRepaint();
            }
        }
        #endregion Data Model

        #region Public API

        /// <summary>
        /// Scene singleton used by the static API below.
        /// </summary>
        public static ui3TaskProgressController Instance => aux.Singleton<ui3TaskProgressController>.Instance;

        /// <summary>
        /// Returns true only when Exec.AppForeground succeeded and the callback installed a new
        /// presenter. The callback's context argument becomes the presenter's first context, which
        /// its initial cancellation token is linked to.
        /// </summary>
        public static async Task<bool> OpenProgressStateAsync(
            string localizedOperationName,
            string localizedInformation = "",
            float progress = 0,
            bool isAbortable = true
        ) {
            var (success, operationResult) = await Exec.AppForeground("RunProgress", async _ => {
                    // State and presenter must be read and changed on the UI context.
                    await AsyncUtil.SynchronizationContextUI;

                    // The call proceeds only when the screen state and the presenter agree: either
                    // on the progress screen with a presenter, which is then replaced and
                    // disposed, or off it with none. Either mismatch is logged and returns false.
                    if (!(FeaturesController.Instance.CurrentState == ScreensEnum.TASK_PROGRESS_SCREEN
                          && Instance.CurrentOperationPresenter != null)) {
                        if (FeaturesController.Instance.CurrentState == ScreensEnum.TASK_PROGRESS_SCREEN) {
                            UnityEngine.Debug.Log("RunProgressAsync aborted, CurrentState == TASK_PROGRESS_SCREEN, CurrentOperationPresenter == null");
                            return false;
                        }
                        if (Instance.CurrentOperationPresenter != null) {
                            UnityEngine.Debug.Log("RunProgressAsync aborted, CurrentState != TASK_PROGRESS_SCREEN, CurrentOperationPresenter != null");
                            return false;
                        }
                    }

                    Instance.CurrentOperationPresenter = new OperationPresenter(_, localizedOperationName, localizedInformation, progress, isAbortable);
                    return true;
                },
                _ => false
            );

            // Both the foreground run and the callback must report success.
            return success && operationResult;
        }

        /// <returns>
        /// Returns a cancelled token and null if the operation was aborted, otherwise returns
        /// the CancellationToken and the current OperationPresenter.
        /// </returns>
        public async Task<(CancellationToken, IInteractablePresenter)> InitializeOperation(Context context) {
            // Switches to the UI context before reading screen state and the presenter.
            await AsyncUtil.SynchronizationContextUI;

            // A pre-cancelled token with a null presenter tells the caller the screen was left or
            // reset while the operation was pending.
            if (FeaturesController.Instance.CurrentState != ScreensEnum.TASK_PROGRESS_SCREEN) {
                UnityEngine.Debug.Log($"Progress.InitializeOperation '{context.AppOpName}' aborted, CurrentState != TASK_PROGRESS_SCREEN");
                return (new CancellationToken(true), null);
            }
            if (CurrentOperationPresenter == null) {
                UnityEngine.Debug.Log($"Progress.InitializeOperation '{context.AppOpName}' aborted, CurrentOperationPresenter == null");
                return (new CancellationToken(true), null);   /* выходим, так как состояние приложения было изменено во время операции */
            }

            // Gives this operation its own token source linked to the context's token. The cancel
            // button therefore cancels only the current operation, while cancelling the context
            // still reaches it.
            CurrentOperationPresenter.NextOperation(context);

            var token = CurrentOperationPresenter.CancellationToken;
            // The token is read after NextOperation, so it belongs to the new source and not to
            // the previous one.
            return (token, CurrentOperationPresenter);
        }

        /// <summary>
        /// Wraps InitializeOperation and builds the caller's middle-layer reporter around the
        /// presenter. An aborted initialization yields a cancelled token and null. A null creator
        /// yields the live token with a null reporter.
        /// </summary>
        public static async Task<(CancellationToken, IProgressMiddle)> CreateMiddleProgress(Context context, Func<IInteractablePresenter, IProgressMiddle> progressMiddleCreator) {
            var (cancellationToken, progressPresenter) = await Instance.InitializeOperation(context);

            if (progressPresenter == null) {
                return (new CancellationToken(true), null);
            }

            var progressMiddle = progressMiddleCreator?.Invoke(progressPresenter);

            return (cancellationToken, progressMiddle);
        }

        /// <summary>
        /// Takes input only while the progress screen is visible.
        /// </summary>
        bool input2.IToggleConsumer.IsActive => Visible;

        /// <summary>
        /// Applies the screen's hotkeys, then marks all remaining input data as consumed.
        /// </summary>
        void input2.IConsumer.Consume(input2.IReusableData inputData) {
            input2.Strategy.Consume(inputData, hotkeys);
            inputData.ConsumeAllData();
        }

        /// <summary>
        /// Adds this screen and its hotkeys to the input log.
        /// </summary>
        void input2.IConsumer.Fill(input2.Input2Log log) {
            log.Add("Progress Screen");
            UIHelperShared.Fill(log, hotkeys, true);
        }

        /// <summary>
        /// Copies the interaction controller's hotkeys into a new list, so the stored sequence does
        /// not depend on that controller's collection later on.
        /// </summary>
        private IEnumerable<input2.TriggerData> InitializeHotkeys() {
            var result = new List<input2.TriggerData>();
            result.AddRange(interactionController.Hotkeys);

            return result;
        }

        /// <summary>
        /// The fixed seed 100 makes the example produce the same sequence of random values each
        /// run, given the same order of calls.
        /// </summary>
        private static System.Random Randomizer = new System.Random(100);
        #endregion

        #region Private classes

        /// <summary>
        /// Holds what the screen shows for the current operation. Each setter of name, information
        /// and progress raises OnChanged, and the cancellation source is replaced for each
        /// operation step.
        /// </summary>
        private class OperationPresenter : IInteractablePresenter, IProgressPresenter {
            private CancellationTokenSource cancellationTokenSource;

            public bool IsAbortable { get; set; }

            /// <summary>
            /// Always reflects the current source, which NextOperation replaces.
            /// </summary>
            public CancellationToken CancellationToken => cancellationTokenSource.Token;

            private string _localizedOperationName;
            public string LocalizedOperationName {
                get => _localizedOperationName;
                set {
                    _localizedOperationName = value;
                    OnChanged?.Invoke();
                }
            }

            private float _progress;
            public float Progress {
                get => _progress;
                set {
                    _progress = value;
                    OnChanged?.Invoke();
                }
            }

            private string _localizedInformation;
            public string LocalizedInformation {
                get => _localizedInformation;
                set {
                    _localizedInformation = value;
                    OnChanged?.Invoke();
                }
            }

            public event Action OnChanged;
            public event Action<string, InterruptionViewParams> OnRequestUserDecision;

            /// <summary>
            /// The controller wires OnRequestUserDecision to interactionController.ShowMessage, so
            /// reporters reach the dialog through this method.
            /// </summary>
            public void ShowMessage(string message, InterruptionViewParams parameters) {
                OnRequestUserDecision?.Invoke(message, parameters);
            }

            /// <summary>
            /// Checks first, so repeated clicks cancel the source at most once.
            /// </summary>
            public void Cancel() {
                if (!cancellationTokenSource.IsCancellationRequested) {
                    cancellationTokenSource.Cancel();
                }
            }

            public void NextOperation(Context ctx) {
                // Null on the first call from the constructor. On later calls the previous source
                // is disposed before it is replaced.
                cancellationTokenSource?.Dispose();
                cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ctx.CancellationToken);
            }

            /// <summary>
            /// The setters here raise OnChanged with no subscribers yet, because the controller
            /// subscribes only after the presenter has been assigned.
            /// </summary>
            public OperationPresenter(Context ctx, string localizedOperationName,
                string localizedInformation, float progress, bool isAbortable) {
                LocalizedOperationName = localizedOperationName;
                LocalizedInformation = localizedInformation;
                Progress = progress;
                IsAbortable = isAbortable;
                NextOperation(ctx);
            }

            /// <summary>
            /// Dropping every subscriber keeps a discarded presenter from triggering repaints or
            /// dialogs through the controller.
            /// </summary>
            public void Dispose() {
                cancellationTokenSource.Dispose();
                OnChanged = null;
                OnRequestUserDecision = null;
            }
        }

        #endregion

        #region Example

        /// <summary>
        /// Demo of the full flow: it opens the progress state through the platform-specific
        /// singleton, runs CloudSyncAsync in the foreground and then reverts the screen state
        /// unless the app token has been cancelled. Being async void, it gives the caller nothing
        /// to await.
        /// </summary>
        public static async void StartExampleAsyncOperation() {
            if (!await SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync("Test operation", "", 0, true)) {
                UnityEngine.Debug.Log("Instance.RunProgressAsync == false");
                return;
            }

            // The trailing arguments pass the progress creator, the operation name, the work
            // delegate, a lambda returning false and true.
            var (success, operationResult) = await Exec.AppForeground(ProgressHelperShared.ProgressCreator, "Test operation", CloudSyncAsync, _ => false, true);
            // Once the app token is cancelled, the screen state is left as it is and no result is
            // logged.
            if (ResourceGuard.App.Token.IsCancellationRequested) {
                return;
            }
            FeaturesController.Instance.RevertState(true);
            UnityEngine.Debug.Log($"async operation result: {operationResult}");
        }

        /// <summary>
        /// Simulates a two-phase sync on a worker thread, each phase weighted 0.5 of the parent
        /// progress. Each phase runs ten one-second steps and returns false as soon as the context
        /// is cancelled.
        /// </summary>
        private static async Task<bool> CloudSyncAsync(Context ctx, IInteractableProgressReporter reporter) {
            string syncProjectName = "Project Update and Commit";
            reporter.Report(new ProgressReporterCmd().OperationName(syncProjectName));

            return await Task.Run(async () => {
                var child = reporter.CreateChild(0.5f);
                child.Report(new ProgressReporterCmd().Information("Update").SetTotal(100));
                for (int k = 0; k < 10; k++) {
                    await Task.Delay(1000);
                    if (ctx.CancellationToken.IsCancellationRequested) {
                        return false;
                    }
                    // Adds 0.1 per step and sets completed out of a total of 100: k = 0 reports 1
                    // and k = 9 reports 91.
                    child.Report(new ProgressReporterCmd().IncProgress(0.1f).SetComplete((10 * k) + 1));
                }

                child = null;

                // The second phase uses an interactable child so it can stop and ask the user.
                var child2 = reporter.CreateInteractableChild(0.5f);
                child2.Report(new ProgressReporterCmd().Information("Commit"));
                for (int k = 0; k < 10; k++) {
                    await Task.Delay(1000);
                    if (ctx.CancellationToken.IsCancellationRequested) {
                        return false;
                    }

                    // Next(100) returns 0 to 99, so 49 of those 100 values trigger the prompt.
                    if (Randomizer.Next(100) > 50) {
                        var errProgressViewParams = new InterruptionViewParams {
                            iconType = IconTypeEnum.WARNING,
                            DecisionTitle1 = "Continue",
                            DecisionHotkey1 = KeyCode.Return
                        };
                        var errMessage = "Error happend";

                        try {
                            var resultDecision = await child2.RequestUserDecision(errMessage, errProgressViewParams);
                            // Any choice other than the first decision, or an exception while
                            // waiting for one, ends the sync with false.
                            if (resultDecision != UserDecisionEnum.FIRST_DECISION) {
                                return false;
                            }
                        } catch {
                            return false;
                        }
                    }
                    child2.Report(new ProgressReporterCmd().IncProgress(0.1f));
                }

                child2 = null;

                return true;
            });
        }
        #endregion
    }
}
