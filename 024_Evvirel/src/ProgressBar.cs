/*
 * Tracks an export's progress and cancellation through ProgressAsync, then reports the result. The
 * constructor subscribes a cancel listener and starts the throttling stopwatch. Begin,
 * PerformStep, Step and SetInfo push updates and store the current cancel request. End sends the
 * serialized result through the answer callback, detaches the listener, clears the owner's
 * exportProgress and asks the owner to exit.
 */
using System;
using System.Diagnostics;
using System.Threading;
using amazon.lib;
using ralveto;
using vim;

namespace Evvirel
{
	public class ProgressBar : IProgressBar
	{
		public int m_elements_count;
		public int m_current_element;
		readonly Action<byte[]> _answer;
		readonly Stopwatch _timeoutSw = new Stopwatch();

		private Action _listener;
		private readonly IProgressBarHolder _progressOwner;
		private const long UpdateTimeoutMs = 200;
		/// <summary>
		/// Starts at -1 so that the first timed update differs by at least 0.01 from any progress
		/// in 0..1, and is therefore sent.
		/// </summary>
		private float _prevProgress = -1;
		private string _prevProgressInfo;
		private string _prevMsg;
		private string _commitScenesMsg;

		public bool isCanceled
		{
			get;
			set;
		}

		public ProgressAsyncInterface ProgressAsync { get; }

		private void CancelListener()
		{
			isCanceled = ProgressAsync.isCancelRequest();
			if (isCanceled)
				Log.Write("Cancelling...");
		}

		public int Value { get { return m_current_element; } set { m_current_element = value; } }
		public int Maximum { get { return m_elements_count; } set { m_elements_count = value; } }

		/// <summary>
		/// Advances the counter and turns it into a fraction. With Maximum 4, the third call sends
		/// 0.75; with Maximum 0 it sends 0.
		/// </summary>
		public virtual bool PerformStep(string info)
		{
			m_current_element++;
			var r = m_elements_count > 0 ? (float)m_current_element / m_elements_count : 0;
			return Step(r, info);
		}

		public float Current { get { return ProgressAsync.Get(); } }

		public ProgressBar(IProgressBarHolder owner, Action<byte[]> answer, ProgressAsyncInterface progressa)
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
			ProgressAsync.set(0, initInfo);
		}

		public void StartIndeterminateExport()
		{
			ProgressAsync.setOperation(100, 0, 0);
		}

		public void StopIndeterminateExport()
		{
			ProgressAsync.setOperation(0, 0, 0); 
		}

		/// <summary>
		/// A null or negative progress resends Current with a forced update, which lets SetInfo
		/// change only the text. Otherwise an update goes out only once 200 ms have passed since
		/// the last restart, and then only if the text changed or the progress moved by at least
		/// 0.01. Skipped values are dropped, not queued.
		/// </summary>
		public bool Step(float? progress, string progressInfo, bool forceUpdate = false)
		{
			if (progress is null || (float)progress < 0)
			{
				progress = Current;
				forceUpdate = true;
			}

			bool doUpdate = false;
			bool timeoutExceeded = _timeoutSw.ElapsedMilliseconds >= UpdateTimeoutMs;
			if (timeoutExceeded)
				_timeoutSw.Restart();
			if (forceUpdate || timeoutExceeded)
			{
				if (!string.Equals(_prevProgressInfo, progressInfo) || Math.Abs(_prevProgress - (float)progress) >= 0.01)
					doUpdate = true;
			}

			if (doUpdate)
			{
				_prevProgress = (float)progress;
				_prevProgressInfo = progressInfo;
				ProgressAsync.set((float)progress, progressInfo);
			}

			isCanceled = ProgressAsync.isCancelRequest();

			return isCanceled;
		}

		public void End(ResultInfo res, string cadNameForBugReport = null)
		{
            Log.Write("OnExportEnd res:[{0}] canceled:[{1}]", res.ToString(), ProgressAsync.isCancelRequest());
            // The failure report runs on a thread-pool item, so End does not wait for it, and any
            // exception inside it is swallowed.
            if (cadNameForBugReport != null && !res.IsSucceeded && !ProgressAsync.isCancelRequest())
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        var log = Log.FullLog(0);
                        var deviceId = ralveto.Utils.GlobalConfig.DeviceId;
                        ExceptionSubmit.Send(cadNameForBugReport + ": Export failed", log, "", "", deviceId, false);
                    }
                    catch { }
                });
            }
            // The result code is 0 on success, 4 when cancellation was requested, and otherwise
            // the numeric code taken from res.
            _answer(ExportArgs.SerializeToBytes(new ExportArgs { res = res.IsOk ? 0 : ProgressAsync.isCancelRequest() ? 4 : (int)res.res, error_message = res.info, user_message = res.user_info }));
            _progressOwner.exportProgress = null;
            // The null check keeps a second End from removing the listener again.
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

		private string CommitScenesMsg => _commitScenesMsg ?? (_commitScenesMsg = PellaTia.Resources.CommittingScenes);

		public void updateCommitSceneMsg(float inc, string str)
		{
			var comString = CommitScenesMsg;
			// A null str reuses the last non-null message, so the text stays the same while only
			// the progress grows by inc.
			Step(Current + inc, str != null ? comString + " " + str : comString + " " + _prevMsg, false);
			if (str != null) _prevMsg = str;
		}
	}
}
