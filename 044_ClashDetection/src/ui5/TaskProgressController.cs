/*
 * Shows one long-running operation at a time on a progress screen and feeds the user's choices
 * back to it. OpenProgressStateAsync runs on the UI context inside a foreground app operation,
 * installs an OperationPresenter and switches the app state to TASK_PROGRESS_SCREEN. Then
 * InitializeOperation or CreateMiddleProgress links a fresh cancellation source to the operation's
 * context and hands the presenter out as the reporter. Presenter changes only set a dirty flag,
 * and Update repaints at most once per frame while the screen is visible. Leaving
 * TASK_PROGRESS_SCREEN for anything other than a message or modal box clears and disposes the
 * presenter.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ui5;
using async;
using aux;
using application.logic;
using vim.AppOp;
using InterruptionViewParams = async.InterruptionViewParams;
using IconTypeEnum = async.IconTypeEnum;

namespace ui5 {
	public sealed class TaskProgressController : Screen5, input2.IToggleConsumer, input2.IConsumer {
		
		/// <summary>
		/// Seeded with 100, so each process start produces the same sequence of simulated errors in
		/// CloudSyncAsync.
		/// </summary>
		static System.Random Randomizer = new System.Random(100);
		[SerializeField] private UnityEngine.UI.Button cancelElement;
		[SerializeField] private ProgressIndicatorController indicatorController;
		[SerializeField] private UserInteractionController interactionController;
		
		#region Lifecycle of screen

		/// <summary>
		/// Any change event sets this flag and Update clears it, so several changes within one
		/// frame cost a single Repaint.
		/// </summary>
		bool _doesNeedRepaint = false;
		OperationPresenter _currentOperationPresnter = null;
		
		protected override void ViewWillAppear() {
			base.ViewWillAppear();
			Repaint();
		}

		private void FireRequestToRepaint() {
			_doesNeedRepaint = true;
		}

		private void Repaint() {
			// With no presenter, Repaint draws an empty state: cancel button hidden, progress 0
			// and empty texts.
			bool isAbortableTask = CurrentOperationPresenter?.IsAbortable ?? false;
			cancelElement.gameObject.SetActive(isAbortableTask);

			float progress = CurrentOperationPresenter?.Progress ?? 0;
			string title = CurrentOperationPresenter?.LocalizedOperationName ?? string.Empty;
			string description = CurrentOperationPresenter?.LocalizedInformation ?? string.Empty;
			// The interruption icon comes from the interaction controller, not from the presenter.
			IconTypeEnum? interruptionType = interactionController.InterruptionType.Value;

			indicatorController.RefreshModel(title,
			                               description,
			                               progress: progress,
			                               interruptionType: interruptionType);
			indicatorController.Repaint();
			interactionController.Repaint();
		}
		
		// Ресурсы задействованные при выполнении Task-а
		OperationPresenter CurrentOperationPresenter {
			get {
				return _currentOperationPresnter;
			}
			set {
				// Assigning the presenter that is already set is ignored, so it is neither
				// disposed nor subscribed a second time.
				if (_currentOperationPresnter == value) {
					return;
				}
				
				OperationPresenter oldOne = _currentOperationPresnter;
				_currentOperationPresnter = value;
				// Сигналим о том что текущая операция сменилась
				CurrentOperationPresenterChanged(oldOne, _currentOperationPresnter);
			}
		}

		private void CurrentOperationPresenterChanged(OperationPresenter from, OperationPresenter to) {
			// The field already holds the new value here, so sleep mode follows the presenter
			// being set or cleared.
			UpdateSleepMode();
			// Обработку команд из from-модели отрписали
			// Освободили ресурсы привязанные к ней
			from?.Dispose();

			// По сути это переключение экрана в состояние TASK_PROGRESS_SCREEN
			if (to != null) {
				to.OnChanged += FireRequestToRepaint;
				to.OnRequestUserDecision += interactionController.ShowMessage;
				Singleton<FeaturesController>.Instance.CurrentState = application.logic.ScreensEnum.TASK_PROGRESS_SCREEN;
				// При переходе в режим TASK_PROGRESS_SCREEN состояние minimized для UI должно быть снято
				IsMinimized = false;
				// Forces a first repaint with the presenter's initial name, text and progress.
				FireRequestToRepaint();
			}
		}

		#endregion

		// Эту операцию нужно выполнить первой в рамках async-запроса
		// По факту переключает экран в режим отображения прогресса
		public static async Task<bool> OpenProgressStateAsync(string localizedOperationName, 
		                                                      string localizedInformation = "",
		                                                      float progress = 0,
		                                                      bool isAbortable = true) {

			(bool switchStatus, bool execStatus) = await vim.AppOp.Exec.AppForeground("RunProgress", async ctx => {
				await AsyncUtil.GetAwaiter(AsyncUtil.SynchronizationContextUI);
				// The two guards refuse a mismatched state. Example: a fresh start (other screen,
				// no presenter) goes through. A call while an operation is already shown (progress
				// screen, presenter set) also goes through, and the setter disposes the old
				// presenter.
				if (FeaturesController.Instance.CurrentState != application.logic.ScreensEnum.TASK_PROGRESS_SCREEN &&
				    Instance.CurrentOperationPresenter != null) {
					Debug.Log("RunProgressAsync aborted, CurrentState != TASK_PROGRESS_SCREEN, CurrentOperationPresenter != null");
					return false;
				}

				if (FeaturesController.Instance.CurrentState == application.logic.ScreensEnum.TASK_PROGRESS_SCREEN &&
				    Instance.CurrentOperationPresenter == null) {
					Debug.Log("RunProgressAsync aborted, CurrentState == TASK_PROGRESS_SCREEN, CurrentOperationPresenter == null");
					return false;
				}
				
				Instance.CurrentOperationPresenter = new OperationPresenter(ctx, localizedOperationName, localizedInformation, progress, isAbortable);
				return true;
			}, _ => {
				return false;
			});
				
			// Succeeds only when both the foreground switch and the body report true.
			return switchStatus && execStatus;
		}
		// Эту операцию нужно выполнить в рамках async-запроса после OpenProgressStateAsync
		// CancellationToken используется для отмены выполнения
		// Предполагается потом закинуть полученную реализацию интерфейса в IProgressReporter
		public async Task<(CancellationToken, IInteractablePresenter)> InitializeOperation(Context context) {
			await AsyncUtil.GetAwaiter(AsyncUtil.SynchronizationContextUI);
			// An already-cancelled token with a null reporter lets callers stop at once by
			// checking either value.
			if (FeaturesController.Instance.CurrentState != application.logic.ScreensEnum.TASK_PROGRESS_SCREEN) {
				Debug.Log($"Progress.InitializeOperation '{context.AppOpName}' aborted, CurrentState != TASK_PROGRESS_SCREEN"); 
				return (new CancellationToken(true), null);
			}
				
			if (CurrentOperationPresenter == null) {
				Debug.Log($"Progress.InitializeOperation '{context.AppOpName}' aborted, CurrentOperationPresenter == null"); 
				return (new CancellationToken(true), null);
			}
				
			// Swaps in a new source linked to this context. Tokens handed out earlier are no
			// longer cancelled by the cancel button.
			CurrentOperationPresenter.NextOperation(context);
				
			CancellationToken backOperationGuard = CurrentOperationPresenter.CancellationToken;
			return (backOperationGuard, CurrentOperationPresenter);
		}

		// Обёртка для создания middle объекта с уже инициализированным интерфейсом для рапортов о прогрессе
		// Пользователь сам выбирает, какой именно он хочет создать ProgressMiddle
		public static async Task<(CancellationToken, IProgressMiddle)> CreateMiddleProgress(Context context,
		                                                                                    Func<IInteractablePresenter, IProgressMiddle> progressMiddleCreator) {
			(CancellationToken backOperationGuard, IInteractablePresenter reporter) = await Instance.InitializeOperation(context);
			// A null reporter means InitializeOperation refused, so the creator is not invoked.
			if (reporter == null) {
				return (new CancellationToken(true), null);
			}

			// A null creator yields a null middle object but still returns the live token.
			IProgressMiddle progressMiddle = progressMiddleCreator?.Invoke(reporter);
			return (backOperationGuard, progressMiddle);
		}

		#region IConsumer implementation

		// Данный интерфейс требуется для того, чтобы Input2Controller назначал хоткеи приоритетом над экранами
		bool input2.IToggleConsumer.IsActive {
			get {
				// The screen counts as active exactly while visible, which is when its hotkeys
				// take priority.
				return this.IsVisible;
			}
		}

		void input2.IConsumer.Consume(input2.IReusableData inputData) {
			input2.Strategy.Consume(inputData, hotkeys);
			// All remaining input is consumed after the hotkeys, so nothing reaches screens
			// underneath while progress is shown.
			inputData.ConsumeAllData();
		}

		void input2.IConsumer.Fill(input2.Input2Log log) {
			log.Add($"Progress Screen");
			UIHelperShared.Fill(log, hotkeys, true);
		}
		
		private IEnumerable<input2.TriggerData> hotkeys;

		/// <summary>
		/// AddRange copies the controller's hotkeys into a new list. Later changes to that
		/// collection are not reflected.
		/// </summary>
		private IEnumerable<input2.TriggerData> InitializeHotkeys() {
			List<input2.TriggerData> result = new List<input2.TriggerData>();
			result.AddRange(interactionController.Hotkeys);
			
			return result;
		}
		
		#endregion

		#region Relative Singleton

		public static TaskProgressController Instance {
			get {
				return Singleton<TaskProgressController>.Instance;
			}
		}

		#endregion

		protected override void Start() {
			base.Start();

			// При нажатии крестика закрываем
			cancelElement.onClick.AddListener(() => {
				// Cancels only the current linked source. The button is hidden when the operation
				// is not abortable.
				CurrentOperationPresenter?.Cancel();
			});

			interactionController.Initialize();
			// An interruption change is pushed into the indicator before the repaint is requested.
			interactionController.InterruptionType.OnChanged += (IconTypeEnum? interruptionType) => {
				indicatorController.InterruptionType = interruptionType;
				FireRequestToRepaint();
			};
			indicatorController.OnChanged += FireRequestToRepaint;

			// Minimizing resets the interaction controller, and restoring subscribes it again.
			MinimizedWasChanged += (bool minimized) => {
				if (minimized) {
					interactionController.Reset();
				} else {
					interactionController.Subscribe();
				}
			};

			// Collected once, after interactionController.Initialize() has run.
			hotkeys = InitializeHotkeys();

			UIHelper.InitializeGestureSystemOnPanel3d(Canvas);
		}

		void Update() {
			// While hidden the flag stays set, so a pending repaint happens on the first visible
			// frame.
			if (!this.IsVisible) {
				return;
			}
				
			if (_doesNeedRepaint) {
				_doesNeedRepaint = false;
				Repaint();
			}
		}

		protected override void ProcessStateChanging(application.logic.ScreensEnum from, application.logic.ScreensEnum to) {
			// Message and modal boxes shown over the progress screen leave the presenter and the
			// minimized state untouched.
			if (to == application.logic.ScreensEnum.MEASSAGE_BOX || to == application.logic.ScreensEnum.MODAL_BOX) {
				return;
			}

			// В случае перехода ИЗ режима TASK_PROGRESS_SCREEN - освобождаем занятые ресурсы
			if (from == application.logic.ScreensEnum.TASK_PROGRESS_SCREEN) {
				// Goes through the setter, so the presenter is disposed and sleep mode is updated.
				CurrentOperationPresenter = null;
			}
			// В случае перехода ВНЕ режима TASK_PROGRESS_SCREEN - считаем, что пользователь свернул 
			// вызванное окно
			if (to != application.logic.ScreensEnum.TASK_PROGRESS_SCREEN) {
				// Any non-progress destination marks the window minimized, including the switch
				// away from progress handled above.
				IsMinimized = true;
			}
		}

		void UpdateSleepMode() {
			// Sleep mode is active exactly when no presenter is set.
			PlatformHelperShared.IsSleepModeActive = !(CurrentOperationPresenter != null);
		}
		
		/// <summary>
		/// Holds one operation's texts, progress and cancellation source. Each setter raises
		/// OnChanged even when the value is unchanged.
		/// </summary>
		private class OperationPresenter : IInteractablePresenter, IProgressPresenter, IDisposable {
			
			CancellationTokenSource cancellationTokenSource;
				
			string _localizedOperationName;
			float _progress;
			string _localizedInformation;
			
			public bool IsAbortable {
				get; set;
			}

			public CancellationToken CancellationToken {
				get {
					return cancellationTokenSource.Token;
				}
			}

			public string LocalizedOperationName {
				get {
					return _localizedOperationName;
				}
				set {
					_localizedOperationName = value;
					OnChanged?.Invoke();
				}
			}

			public float Progress {
				get {
					return _progress;
				}
				set {
					_progress = value;
					OnChanged?.Invoke();
				}
			}

			public string LocalizedInformation {
				get {
					return _localizedInformation;
				}
				set {
					_localizedInformation = value;
					OnChanged?.Invoke();
				}
			}
			
			public event Action OnChanged;
			public event Action<string, InterruptionViewParams> OnRequestUserDecision;

			public void ShowMessage(string message, InterruptionViewParams parameters) {
				OnRequestUserDecision?.Invoke(message, parameters);
			}

			// Сигнал из UI-Task-а о желании отменить операцию
			public void Cancel() {
				// After the first request, further clicks do nothing.
				if (!cancellationTokenSource.IsCancellationRequested) {
					cancellationTokenSource.Cancel();
				}
			}

			// Новая операция
			public void NextOperation(Context ctx) {
				// The null check covers the first call from the constructor, before any source
				// exists.
				cancellationTokenSource?.Dispose();
				// The linked source is cancelled either when the context's token is cancelled or
				// when Cancel is called.
				cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ctx.CancellationToken);
			}

			public OperationPresenter(Context ctx, string localizedOperationName, string localizedInformation, float progress, bool isAbortable) {
				// These setters raise OnChanged before anyone has subscribed, so construction
				// emits no events.
				LocalizedOperationName = localizedOperationName;
				LocalizedInformation = localizedInformation;
				Progress = progress;
				IsAbortable = isAbortable;
				NextOperation(ctx);
			}

			public void Dispose() {
				// Dropping the subscribers, the screen's repaint and ShowMessage handlers, keeps a
				// disposed presenter from touching the UI.
				cancellationTokenSource.Dispose();
				OnChanged = null;
				OnRequestUserDecision = null;
			}
		}

		/// <summary>
		/// Example flow: open the progress state, run CloudSyncAsync as a foreground operation,
		/// then revert the screen state and log the result.
		/// </summary>
		public static async void StartExampleAsyncOperation() {
			if (!await SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync("Test operation")) {
				Debug.Log("Instance.RunProgressAsync == false");
				return;
			}

			bool status = (await vim.AppOp.Exec.AppForeground(ProgressHelperShared.ProgressCreator,
			                                                  $"Test operation",
			                                                  CloudSyncAsync,
			                                                  _ => { return false; })).Item2;

			// If the app-wide token was cancelled, the state is left as it is and nothing is
			// logged.
			if (vim.AppOp.ResourceGuard.App.Token.IsCancellationRequested) {
				return;
			}

			application.logic.FeaturesController.Instance.RevertState(true);
			Debug.Log($"async operation result: {status}");
		}

		/// <summary>
		/// Two child reporters each take a 0.5 share of the whole, and each is filled by ten 0.1
		/// steps.
		/// </summary>
		static async Task<bool> CloudSyncAsync(Context ctx, IInteractableProgressReporter reporter) {
			const string operationName = "Project Update and Commit";

			reporter.Report(new ProgressReporterCmd().OperationName(operationName));

			return await Task.Run(async () => {
				IProgressReporter temp = reporter.CreateChild(0.5f);
				// Total 100 pairs with SetComplete below: i = 0 gives 1 and i = 9 gives 91.
				temp.Report(new ProgressReporterCmd().Information($"Update").SetTotal(100));
				for (int i = 0; i < 10; i++) {
					await Task.Delay(TimeSpan.FromMilliseconds(1000f));

					// Checked after each one-second delay, so a cancellation takes effect within
					// about a second.
					if (ctx.CancellationToken.IsCancellationRequested) {
						return false;
					}
					temp.Report(new ProgressReporterCmd().IncProgress(0.1f).SetComplete(10 * i + 1));
				}
						
				temp = null;
						
				IInteractableProgressReporter commit = reporter.CreateInteractableChild(0.5f);
				commit.Report(new ProgressReporterCmd().Information($"Commit"));

				for (int i = 0; i < 10; i++) {
					await Task.Delay(TimeSpan.FromMilliseconds(1000f));

					if (ctx.CancellationToken.IsCancellationRequested) {
						return false;
					}

					// Next(100) yields 0 to 99, so values 51 to 99 trigger an error, 49 chances in
					// 100.
					if (Randomizer.Next(100) > 50) {
						var parameters = new InterruptionViewParams() {
						                                              	iconType = IconTypeEnum.Warning,
						                                              	DecisionTitle1 = "Continue",
						                                              	DecisionHotkey1 = KeyCode.Return,
						                                              };
						string message = "Error happend";
						try {
							// если UI запущен в SilentMode - будет возвращено подготовленное Decision
							// если не в SilentMode - интерфейс будет отображен
							UserDecisionEnum? result = await commit.RequestUserDecision(message, parameters);
							// Only the first decision ends the run. Any other result, including
							// null, continues the loop.
							if (result == UserDecisionEnum.DECISION_1) {
								// принять решение означает завершить выполнение
								return false;
							}
						} catch {
							// A failed decision request ends the operation with false.
							return false;
						}
					}

					// Progress still advances on a step where the user chose to continue.
					commit.Report(new ProgressReporterCmd().IncProgress(0.1f));
				}
			
				return true;
			});
		}
	}
}
