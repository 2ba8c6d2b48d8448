/*
 * Relays export progress to the calling service and reports the final result through the answer
 * callback. The constructor registers a cancel listener and starts a throttle stopwatch.
 * PerformStep, SetInfo and updateCommitSceneMsg all go through Step, which limits how often
 * updates are written and polls for cancellation. End is meant to run once at finish: it sends the
 * serialized result, clears the owner's exportProgress, removes the listener and asks the owner to
 * exit.
 */
using amazon.lib;
using PellaTia;
using DorviLin;
using SelectionStorage;
using System;
using System.Diagnostics;
using System.Threading;
using ImportFBX;
using ralveto;
using vim;
using Router = vib.Router;

namespace Evvirel
{
    /// <summary>
    /// Progress bar interface that passes progress information to the export service.
    /// </summary>
    public class ProgressBar : IProgressBar
    {
        /// <summary>
        /// PerformStep advances the current element by one and divides it by this count to get a
        /// fraction.
        /// </summary>
        public int m_elements_count;
        public int m_current_element;

        private readonly Action<byte[]> _answer;
        private Action _listener;

        private readonly IProgressBarHolder _progressOwner;

        /// <summary>
        /// Minimum time between updates that are not forced.
        /// </summary>
        const long UpdateTimeoutMs = 200;

        /// <summary>
        /// The last info sent, compared in Step so that unchanged updates are skipped.
        /// </summary>
        private string _prevProgressInfo;
        /// <summary>
        /// The last suffix passed to updateCommitSceneMsg, reused when a later call passes null.
        /// </summary>
        private string _prevMsg;
        private string _commitScenesMsg;

        public bool isCanceled { get; set; }

        public ProgressAsyncInterface ProgressAsync { get; }

        /// <summary>
        /// ProgressAsync calls this when a cancel is requested, so isCanceled is set even between
        /// calls to Step.
        /// </summary>
        private void CancelListener()
        {
            isCanceled = ProgressAsync.isCancelRequest();
            if (isCanceled) Log.Write("Cancelling...");
        }

        #region IProgressBar
        public int Value { get => m_current_element; set => m_current_element = value; }
        public int Maximum { get => m_elements_count; set => m_elements_count = value; }
        public virtual bool PerformStep(string info)
        {
            m_current_element++;
            // For example, element 3 of 12 gives 0.25. A Maximum of zero or less reports 0 instead
            // of dividing by it.
            var progress = m_elements_count > 0 ? (float)m_current_element / m_elements_count : 0;
            return Step(progress, info);
        }
        #endregion IProgressBar

        private readonly Stopwatch _timeoutSw = new Stopwatch();
        /// <summary>
        /// The start value of -1 differs by at least 0.01 from any real progress, so the first
        /// allowed update is always sent.
        /// </summary>
        private float _prevProgress = -1;

        public ProgressBar(IProgressBarHolder owner, Action<byte[]> answer, ProgressAsyncInterface progressa)
        {
            _progressOwner = owner;
            _answer = answer;
            ProgressAsync = progressa;
            _listener = new Action(CancelListener);
            progressa.AddCancelRequestListener(_listener);
            // Starting the timer here means the first unforced Step sends nothing until 200 ms
            // have passed.
            _timeoutSw.Restart();
        }

        /// <summary>
        /// Get current progress value.
        /// </summary>
        public float Current => ProgressAsync.Get();

        #region Export
        /// <summary>
        /// Initialize progress.
        /// </summary>
        public void Begin(string initInfo)
        {
            ProgressAsync.set(0, initInfo);
        }
        #endregion

        public void StartIndeterminateExport() { ProgressAsync.setOperation(100, 0, 0); }
        public void StopIndeterminateExport() { ProgressAsync.setOperation(0, 0, 0); }

        /// <summary>
        /// Updates the progress info at most every 200ms unless an update is forced,
        /// and only if the progress or info has changed.
        /// Returns true if cancellation was requested.
        /// </summary>
        public bool Step(float? progress, string progressInfo,
            bool forceUpdate = false)
        {
            // A null or negative progress keeps the current value and forces the update, so only a
            // changed info text can cause a write. SetInfo relies on this.
            if (progress == null || progress < 0)
            {
                progress = Current;
                forceUpdate = true;
            }

            var needUpdate = false;
            // The timer restarts whenever the interval has elapsed, even if the values then turn
            // out unchanged and nothing is sent.
            var progressChangedSignificantly = _timeoutSw.ElapsedMilliseconds >= UpdateTimeoutMs;
            if (progressChangedSignificantly)
                _timeoutSw.Restart();

            if (forceUpdate || progressChangedSignificantly)
            {
                // For example, a previous value of 0.50 and a new value of 0.505 differ by 0.005,
                // so the update is skipped unless the info text changed.
                if (_prevProgressInfo != progressInfo
                    || Math.Abs(_prevProgress - progress.Value) >= 0.01)
                {
                    needUpdate = true;
                }
            }

            if (needUpdate)
            {
                if (_prevProgress != progress)
                    _prevProgress = progress.Value;
                if (_prevProgressInfo != progressInfo)
                    _prevProgressInfo = progressInfo;
                ProgressAsync.set(progress.Value, progressInfo);
            }

            // Cancellation is polled on every call, including calls that send nothing.
            isCanceled = ProgressAsync.isCancelRequest();
            return isCanceled;
        }

        /// <summary>
        /// Called at the end of each export.
        /// </summary>
        /// <param name="res">result returned by the export</param>
        public void End(ResultInfo res, string cadNameForBugReport = null)
        {
            Log.Write("OnExportEnd res:[{0}] canceled:[{1}]", res.ToString(), ProgressAsync.isCancelRequest());
            // A failure report is sent only when a CAD name is supplied and the failure was not
            // caused by a cancel. It runs on the thread pool with every exception swallowed, so it
            // cannot delay or break the answer below.
            if (cadNameForBugReport != null && !res.IsSucceeded && !ProgressAsync.isCancelRequest())
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        var log = Log.FullLog();
                        var deviceId = Utils.GlobalConfig.DeviceId;
                        ExceptionSubmit.Send($"{cadNameForBugReport}: Export failed", log, "", "", deviceId,
                            false);
                    }
                    catch
                    {
                        // ignored
                    }
                });
            }

            _answer.Invoke(ExportArgs.SerializeToBytes(new ExportArgs
            {
                res = res.IsOk ? 0 : ProgressAsync.isCancelRequest() ? 4 : (int)res.res,
                error_message = res.info,
                user_message = res.user_info
            }));

            _progressOwner.exportProgress = null;

            // The null check ensures the listener is removed only once, even if End runs twice.
            if (_listener != null)
            { 
                ProgressAsync.RemCancelRequestListener(_listener);
                _listener = null;
            }

            _progressOwner.ExitApp(res.IsOk);
        }

        public string GetInfo() { return _prevProgressInfo; }
        public void SetInfo(string info, bool forceUpdate) { Step(null, info, forceUpdate); }

        /// <summary>
        /// The resource string is loaded on first use and then cached.
        /// </summary>
        string CommitScenesMsg => _commitScenesMsg ?? (_commitScenesMsg = Resources.CommittingScenes);

        public void updateCommitSceneMsg(float inc, string str)
        {
            var base_msg = CommitScenesMsg;
            // For example, with Current at 0.4 and inc at 0.1 this calls Step with 0.5. A null str
            // repeats the previous suffix; since _prevMsg starts as null, the first such call
            // sends only the base text and a space.
            Step(Current + inc, str != null ? base_msg + " " + str : base_msg + " " + _prevMsg);
            if (str != null)
                _prevMsg = str;
        }
    }
}
