/*
 * Screen that runs queued IEnumerableProcess instances one at a time and shows their progress. On
 * every frame, Update calls CheckQueue. CheckQueue promotes the next queued process once the
 * current one is missing or completed. The CurrentProcess setter switches event subscriptions,
 * starts a runner for the new process and moves the app to the progress screen. When it becomes
 * null, it restores the previous screen. Change notifications from the indicator and the
 * interaction controller only set a flag, and Update turns that flag into a single repaint while
 * the screen is visible.
 */
using System.Collections.Generic;
using application.logic;
using aux;
using @async;
using iGUI;
using ui.common;
using UnityEngine;

namespace ui.screens
{
	public sealed class ProgressScreenController : ui.common.Screen, input2.IToggleConsumer {
		[SerializeField]
		private Area cancelElement;
		[SerializeField]
		private ProgressIndicatorController indicatorController;
		[SerializeField]
		private UserInteractionController interactionController;
		/// <summary>
		/// Registered as an iGUI message in Start and kept equal to !Minimized by
		/// ProcessStateChanging.
		/// </summary>
		private readonly EventedProperty<bool> VisibleProp = new EventedProperty<bool>(false);
        /// <summary>
        /// Set by FireRequestToRepaint and cleared by Update, so several notifications in one frame
        /// cause only one Repaint.
        /// </summary>
        private bool _doesNeedRepaint = false;
		
		private void FireRequestToRepaint()
        {
            _doesNeedRepaint = true;
        }

		private void Repaint() {
			// Nothing is drawn while the holder is disabled; the enableCallback set in Start
			// repaints as soon as it is enabled again.
			if (!Holder.enabled)
				return;

			// With no current process, the cancel element is disabled and the indicator shows 0
			// progress and empty texts.
			var panelIsAbortable = CurrentProcess?.IsAbortable ?? false;
			cancelElement.setEnabled(panelIsAbortable);

			var progress = CurrentProcess?.Progress ?? 0F;
			var operation = CurrentProcess?.Operation ?? string.Empty;
			var details = CurrentProcess?.Details ?? string.Empty;
			var iconType = interactionController.InterruptionType.Value;
			
			indicatorController.RefreshModel(operation, details, progress, iconType);
			indicatorController.Repaint();

			interactionController.Repaint();
		}

		#region	processes

		private Queue<IEnumerableProcess> processes = new Queue<IEnumerableProcess>();
		private ProcessStateResolver runner;

		private IEnumerableProcess _currentProcess;
		public IEnumerableProcess CurrentProcess
		{
			get => _currentProcess;
			private set
			{
				// Assigning the same process again must not dispose and restart its runner.
				if (ReferenceEquals(_currentProcess, value)) return;

				// clean up
				runner?.Dispose();
				runner = null;
				            
				if(_currentProcess != null)
					Unsubscribe(_currentProcess);

				_currentProcess = value;

				if (_currentProcess != null)
				{
					Subscribe(_currentProcess);

					// stay on the same place until the process is completed
					Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROGRESS_SCREEN;
					runner = new UnityProcessRuner(this, _currentProcess);
					runner.Run();

					Repaint();
				}
				else if (Singleton<FeaturesController>.Instance.CurrentState == ScreensEnum.PROGRESS_SCREEN)
					// operation was completed back to where we were
					FeaturesController.Instance.RevertState();
			}
		}

		private void Subscribe(IEnumerableProcess process)
        {
	        if (process == null)
				return;
	        
	        // Process changes repaint right away instead of going through the deferred flag, and
	        // they also refresh the sleep mode.
	        process.OnChanged += Repaint;
	        process.OnChanged += UpdateSleepMode;
	        
	        // Only the subscribed process receives decisions; Unsubscribe removes it so that a
	        // replaced process gets nothing more.
	        interactionController.OnUserMadeDicision += process.ProvideUserDecision;
        }
				
		private void Unsubscribe(IEnumerableProcess process)
        {
	        if (process == null)
				return;
	        
            process.OnChanged -= Repaint;
            process.OnChanged -= UpdateSleepMode;
            
            interactionController.OnUserMadeDicision -= process.ProvideUserDecision;
        }

        private void AbortCurrentProcess()
		{
			// Cancel clicks are ignored when there is no process, when it has finished or when it
			// cannot be aborted.
			if (CurrentProcess == null || CurrentProcess.IsCompleted || !CurrentProcess.IsAbortable)
				return;

			CurrentProcess.Terminate();
		}

		private void UpdateErrorInformation(IconTypeEnum? interruptionType)
        {
            if (CurrentProcess != null)
                CurrentProcess.ExecutionState = interruptionType.HasValue ? ExecutionStateEnum.Suspended : ExecutionStateEnum.InProgress;

            indicatorController.InterruptionType = interruptionType;
            
            FireRequestToRepaint();
        }

		private void UpdateOperarionTitle(string operation)
		{
			indicatorController.OperationTitle = operation;
		}

		private void UpdateInformation(string information)
		{
			indicatorController.DetailInformation = information;
		}

		private void UpdateProgress(float progress)
		{
			indicatorController.Progress = progress;
		}

		/// <summary>
		/// Tries to start the specified process at the next appropriate moment (which could be immediately, later, or never).
		/// </summary>
		/// <param name="process">The process that needs to be started.</param>
		/// <returns>True, if the process was actualy stated, false othervise.</returns>
		public bool QueueProcess(IEnumerableProcess process) {
			// Only null or completed processes are rejected; all others are just enqueued, and
			// CheckQueue starts them on a later Update.
			if (process == null || process.IsCompleted) {
				return false;
			}

			Debug.LogFormat("======== {0} ========\nQueueProcess (#{1}): {2}\ncurrent: {3}", UnityHelpersShared.FullName(Holder), processes.Count, process, CurrentProcess);
			processes.Enqueue(process);
			return true;
		}
		
		/// <summary>
		/// Real time in seconds after which the running process is next logged: first after 60 s,
		/// then every 180 s.
		/// </summary>
		float checkInterval = 60;
		private void CheckQueue() {
			if (Time.realtimeSinceStartup > checkInterval) {
				if (CurrentProcess != null) {
					Debug.LogFormat("{0} _____ processes _____\nin progress: {1}", Time.realtimeSinceStartup, CurrentProcess);
				}
				checkInterval = Time.realtimeSinceStartup + 180;
			}

			// A process that is still running is never replaced.
			if ((CurrentProcess != null) && !CurrentProcess.IsCompleted)
				return;
			
			if ((CurrentProcess == null) && processes.Count == 0)
				return;
			
			// A finished process is replaced by the next one in the queue, or by null when the
			// queue is empty. The null case disposes the runner and reverts the screen.
			CurrentProcess = processes.Count != 0 ? (processes.Dequeue()) : null;
		}

		#endregion
		
		public static ProgressScreenController Instance => Singleton<ProgressScreenController>.Instance;

		#region	inputs

		public bool IsActive => Holder.enabled;
		private List<input2.TriggerData> hotkeys = new List<input2.TriggerData>();

		public void Consume(input2.IReusableData inputData) {
			input2.Strategy.Consume(inputData, hotkeys);
			// All input data is consumed after the hotkeys have been handled, whatever the hotkeys
			// took.
			inputData.ConsumeAllData();
		}

		public void Fill(input2.Input2Log log) {
			log.Add("Progress Screen");
			UIHelperShared.Fill(log, hotkeys);
		}
		
		private void InitializeHotkeys() {
			// Copied once from Start, so hotkeys added to the interaction controller later are not
			// picked up.
			hotkeys.AddRange(interactionController.Hotkeys);
		}

		#endregion

		#region	generic

		protected override void Awake() {
			base.Awake();
		}

		protected override void Start() {
			base.Start();

			cancelElement.clickCallback += AbortCurrentProcess;

			interactionController.Initialize();
			interactionController.InterruptionType.OnChanged += UpdateErrorInformation;
			indicatorController.OnChanged += FireRequestToRepaint;
			
			Holder.enableCallback += _ => Repaint();
			
			iGUIHelper.RegisterIGUIMsg(VisibleProp, false, this);
			
			// Minimizing resets the interaction controller and restoring subscribes it again.
			OriginalStateChanged += minimized => {
				if (minimized)
				{
					interactionController.Reset();
				}
				else
				{
					interactionController.Subscribe();
				}
			};

			InitializeHotkeys();
		}

		private void Update() {
			// Runs before the visibility check, so queued processes also start while the screen is
			// hidden.
			CheckQueue();

			if (!iGUIHelper.IsVisible(Holder)) {
				return;
			}

			if (_doesNeedRepaint) {
				_doesNeedRepaint = false;
				Repaint();
			}
		}

		#endregion

		#region	screens

		protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
			// Message and modal boxes open over this screen without changing whether it is
			// minimized.
			if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
				return;

			// Any target other than the progress screen minimizes it.
			Minimized = (to != ScreensEnum.PROGRESS_SCREEN);
			VisibleProp.Value = (!Minimized);
		}

		private void UpdateSleepMode()
		{
			var currentProcess = CurrentProcess;
			// Sleep mode is allowed only when no process is running or the current one is not
			// in progress.
			PlatformHelperShared.IsSleepModeActive = currentProcess == null || currentProcess.ExecutionState != ExecutionStateEnum.InProgress;
		}

		#endregion
	}
}
