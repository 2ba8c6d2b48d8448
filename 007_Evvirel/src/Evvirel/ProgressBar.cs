/*
 * Reports export progress to a ProgressAsyncInterface and watches it for cancel requests. The
 * constructor registers a cancel listener and starts a stopwatch. Step pushes an update only when
 * forced or when at least 200 ms have passed, and then only if the text changed or the value moved
 * by at least 0.01; PerformStep, SetInfo and updateCommitSceneMsg all go through Step. End must
 * come last: it sends the serialized result through the answer callback, clears the owner's
 * progress reference, removes the listener and asks the owner to exit.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using amazon.lib;
using ralveto;
using Action = System.Action;
using vim;
using Evvirel.PellaTia;

namespace Evvirel
{
	public class ProgressBar : IProgressBar
	{
		public int m_elements_count;

		public int m_current_element;

		private readonly System.Action<byte[]> _answer;

		private Action _listener;

		private readonly IProgressBarHolder _progressOwner;

		private const long UpdateTimeoutMs = 200L;

		private string _prevProgressInfo;

		private string _prevMsg;

		private string _commitScenesMsg;

		public bool isCanceled { get; set; }

		public ProgressAsyncInterface ProgressAsync { get; }

		/// <summary>
		/// Registered in the constructor and removed in End; refreshes isCanceled when the async
		/// interface raises a cancel request.
		/// </summary>
		private void CancelListener()
		{
			isCanceled = ProgressAsync.isCancelRequest();
			if (isCanceled)
			{
				Log.Write("Cancelling...");
			}
		}

        public int Value
        {
            get => m_current_element;
            set => m_current_element = value;
        }

        public int Maximum
        {
            get => m_elements_count;
            set => m_elements_count = value;
        }

        /// <summary>
        /// Counts one element and derives the fraction, e.g. Maximum 10 and Value 3 become Value 4
        /// and progress 0.4; with Maximum 0 the progress is 0 instead of a division by zero.
        /// Returns the cancel state from Step.
        /// </summary>
        public virtual bool PerformStep(string info)
		{
			m_current_element++;
			float progress = ((m_elements_count > 0) ? ((float)m_current_element / (float)m_elements_count) : 0f);
			return Step(progress, info);
		}

        private readonly Stopwatch _timeoutSw = new Stopwatch();
		/// <summary>
		/// Starts at -1 so the first accepted update differs by at least 0.01 from any valid
		/// progress.
		/// </summary>
		private float _prevProgress = -1f;
        public float Current
        {
            get => ProgressAsync.Get();
        }

        public ProgressBar(IProgressBarHolder owner, Action<byte[]> answer, ralveto.ProgressAsyncInterface progressa)
		{
			_progressOwner = owner;
			_answer = answer;
			ProgressAsync = progressa;
			_listener = CancelListener;
			progressa.AddCancelRequestListener(_listener);
			_timeoutSw.Restart();
		}

		public void Begin(string initInfo)
		{
			ProgressAsync.set(0f, initInfo);
		}

		public void StartIndeterminateExport()
		{
			ProgressAsync.setOperation(100, 0L, 0L);
		}

		public void StopIndeterminateExport()
		{
			ProgressAsync.setOperation(0, 0L, 0L);
		}

		public bool Step(float? progress, string progressInfo, bool forceUpdate = false)
		{
			// Null or negative progress keeps the currently reported value and forces the push, so
			// a text-only change (SetInfo) is not held back by the timer.
			if (progress == null || progress < 0f)
			{
				progress = Current;
				forceUpdate = true;
			}
			bool result = false;
			// The stopwatch restarts whenever the 200 ms window has passed, even if nothing ends
			// up pushed, so the next unforced update waits a full new window.
			bool flag = _timeoutSw.ElapsedMilliseconds >= UpdateTimeoutMs;
			if (flag)
			{
				_timeoutSw.Restart();
			}
			bool flag2 = forceUpdate || flag;
			// Example: after 250 ms with the same text, a move from 0.50 to 0.505 is dropped
			// (0.005 < 0.01) while a move to 0.51 is pushed.
			if (flag2 && (_prevProgressInfo != progressInfo || Math.Abs(_prevProgress - progress.Value) >= 0.01))
			{
				result = true;
			}
			if (result)
			{
				_prevProgress = progress.Value;
				_prevProgressInfo = progressInfo;
				ProgressAsync.set(progress.Value, progressInfo);
			}
			// Cancel is polled on every call, whether or not an update was pushed.
			isCanceled = ProgressAsync.isCancelRequest();
			return isCanceled;
		}

		public void End(ResultInfo res, string cadNameForBugReport = null)
		{
			Log.Write("OnExportEnd res:[{0}] canceled:[{1}]", res.ToString(), ProgressAsync.isCancelRequest());
			if (cadNameForBugReport != null)
			{
				// A bug report goes out only when a CAD name is given and the export failed
				// without being canceled.
				if (!res.IsSucceeded && !ProgressAsync.isCancelRequest())
				{
					// Fire-and-forget: any failure while sending the report is swallowed so it
					// cannot disturb End.
					Task.Run(delegate {
						try
						{
							string text = Log.FullLog();
							string deviceId = ralveto.Utils.GlobalConfig.DeviceId;
							ExceptionSubmit.Send(cadNameForBugReport + ": Export failed", text, "", "", deviceId);
						}
						catch
						{
						}
					});
				}
			}
			// Result code: success when IsOk, otherwise canceled if a cancel was requested,
			// otherwise the raw code from res.
			_answer(ExportArgs.SerializeToBytes(new ExportArgs
			{
				res = (res.IsOk ? ((int)ExportResult.ER_SUCCESS) : (ProgressAsync.isCancelRequest() ? ((int)ExportResult.ER_CANCELED) : ((int)res.res))),
				error_message = res.info,
				user_message = res.user_info
			}));
			_progressOwner.exportProgress = null;
			// The listener is nulled after removal, so a second End skips the unregistration.
			if (_listener != null)
			{
				ProgressAsync.RemCancelRequestListener(_listener);
				_listener = null;
			}
			_progressOwner.ExitApp(res.IsOk);
		}

		public string GetInfo()
		{
			return _prevProgressInfo;
		}

		public void SetInfo(string info, bool forceUpdate)
		{
			Step(null, info, forceUpdate);
		}

		/// <summary>
		/// Loads the resource text once and caches it.
		/// </summary>
		private string CommitScenesMsg => _commitScenesMsg ?? (_commitScenesMsg = Resources.CommittingScenes);

        /// <summary>
        /// Advances the reported progress by inc from its current value, e.g. current 0.30 and inc
        /// 0.05 give Step(0.35, ...). A null str reuses the last non-null detail; Step may still
        /// throttle the update.
        /// </summary>
        public void updateCommitSceneMsg(float inc, string str)
		{
			string commitScenesMsg = CommitScenesMsg;
			Step(Current + inc, (str != null) ? (commitScenesMsg + " " + str) : (commitScenesMsg + " " + _prevMsg));
			if (str != null) _prevMsg = str;
		}
	}
}
