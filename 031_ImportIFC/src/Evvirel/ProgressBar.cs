/*
 * Relays an export job's progress to a ProgressAsyncInterface and tracks cancellation. The
 * constructor registers a cancel listener that refreshes isCanceled. Step sends a value only when
 * 200 ms have passed or the update is forced, and only if the text changed or the fraction moved
 * by at least 0.01. Each Step call returns the current cancel state. End finishes the job once: it
 * may queue a failure report, sends the ExportArgs answer, detaches from the owner and the
 * listener, and asks the owner to exit.
 */
using amazon.lib;
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Media.Animation;
using ralveto;
using vim;

namespace Evvirel
{
    public class ProgressBar : IProgressBar
    {
        public int m_elements_count;
        public int m_current_element;
        private readonly Action<byte[]> _answer;
        private Action _listener;
        private readonly IProgressBarHolder _progressOwner;
        public bool isCanceled { get; set; }
        public ProgressAsyncInterface ProgressAsync { get; }
        private void CancelListener()
        {
            isCanceled = ProgressAsync.isCancelRequest();
            if (isCanceled)
            {
                Log.Write("Cancelling...");
            }
        }
        private const long UpdateTimeoutMs = 200;
        private readonly Stopwatch _timeoutSw = new Stopwatch();
        /// <summary>
        /// Starting at -1 makes the first real progress value always differ by at least 0.01.
        /// </summary>
        private float _prevProgress = -1;
        private string _prevProgressInfo;
        private string _prevMsg;
        public int Value { get => m_current_element; set => m_current_element = value; }
        public int Maximum { get => m_elements_count; set => m_elements_count = value; }

        public virtual bool PerformStep(string info)
        {
            m_current_element++;
            // For example, step 3 of 10 gives 0.3. With Maximum 0 the result is 0, avoiding a
            // division by zero.
            var new_progress = m_elements_count > 0 ? ((float)m_current_element) / m_elements_count : 0;
            return Step(new_progress, info, false);
        }
        public ProgressBar(IProgressBarHolder owner, Action<byte[]> answer, ProgressAsyncInterface progressa)
        {
            _progressOwner = owner;
            _answer = answer;
            ProgressAsync = progressa;
            _listener = CancelListener;
            progressa.AddCancelRequestListener(_listener);
            // The timer starts at construction, so the first unforced update is sent no earlier
            // than 200 ms later.
            _timeoutSw.Restart();
        }
        public float Current => ProgressAsync.Get();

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
        public bool Step(float? progress, string progressInfo,
            bool forceUpdate = false)
        {
            // A null or negative progress keeps the current value and forces the send. SetInfo
            // relies on this to change only the text.
            if (progress == null || progress < 0)
            {
                progress = Current;
                forceUpdate = true;
            }
            var updated = false;
            // The timer restarts whenever it expires, even when nothing ends up being sent.
            var timeExpired = _timeoutSw.ElapsedMilliseconds >= UpdateTimeoutMs;
            if (timeExpired)
            {
                _timeoutSw.Restart();
            }
            if (forceUpdate || timeExpired)
            {
                // With the same text, a move from 0.30 to 0.305 is skipped, while 0.31 is sent.
                if (_prevProgressInfo != progressInfo ||
                    Math.Abs(_prevProgress - progress.Value) >= 0.01)
                {
                    updated = true;
                }
            }
            if (updated)
            {
                _prevProgress = progress.Value;
                _prevProgressInfo = progressInfo;
                ProgressAsync.set(progress.Value, progressInfo);
            }
            // Cancellation is polled on every call, whether or not an update was sent.
            isCanceled = ProgressAsync.isCancelRequest();
            return isCanceled;
        }
        public void End(ResultInfo res, string cadNameForBugReport = null)
        {
            Log.Write("OnExportEnd res:[{0}] canceled:[{1}]", res.ToString(), ProgressAsync.isCancelRequest());
            // A report is sent only for a failure that was not cancelled and has a name. It runs
            // on the thread pool, so End does not wait for it.
            if (cadNameForBugReport != null
                && !res.IsSucceeded
                && !ProgressAsync.isCancelRequest())
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        var logs = Log.FullLog();
                        var deviceId = Utils.GlobalConfig.DeviceId;
                        ExceptionSubmit.Send($"{cadNameForBugReport}: Export failed", logs, "", "", deviceId, isInternal: false);
                    }
                    catch
                    {
                    }
                });
            }
            _answer(ExportArgs.SerializeToBytes(new ExportArgs
            {
                res = res.IsOk ? 0 :
                    ProgressAsync.isCancelRequest() ? 4 : (int)res.res,
                error_message = res.info,
                user_message = res.user_info
            }));
            _progressOwner.exportProgress = null;
            // Nulling the field after removal ensures the listener is removed only once, even if
            // End runs again.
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

        private string _commitScenesMsg;
        /// <summary>
        /// The resource string is looked up on first use and then cached.
        /// </summary>
        private string CommitScenesMsg => _commitScenesMsg ?? (_commitScenesMsg = PellaTia.Resources.CommittingScenes);

        public void updateCommitSceneMsg(float inc, string str)
        {
            var cm = CommitScenesMsg;
            // When str is null, the previous message is reused. For example, Current 0.5 with inc
            // 0.1 steps to 0.6.
            Step(Current + inc, str != null ? $"{cm} {str}" : $"{cm} {_prevMsg}", false);
            if (str != null)
            {
                _prevMsg = str;
            }
        }
    }
}
