/*
 * Reports export progress to a ProgressAsyncInterface and tracks cancellation. The constructor
 * registers a cancel listener and starts a throttle stopwatch. PerformStep, SetInfo and
 * updateCommitSceneMsg all pass through Step, which sends an update only when forced or after 200
 * ms, and only if the text changed or the fraction moved by at least 0.01. End is called once per
 * export. It replies through the answer callback, may queue a bug report on a background thread,
 * clears the owner's exportProgress, removes the listener and calls the owner's ExitApp.
 */
using System;
using System.Threading;
using DorviLin;
using System.Diagnostics;
using amazon;
using amazon.lib;
using ralveto;
using vimexp;
using PellaTia;
using vim;

namespace Evvirel {
    public class ProgressBar : IProgressBar {
        /// <summary>
        /// Total step count, exposed as Maximum; PerformStep divides by it.
        /// </summary>
        public int m_elements_count = 0;
        /// <summary>
        /// Steps done so far, exposed as Value; PerformStep increments it before computing the
        /// fraction.
        /// </summary>
        public int m_current_element = 0;
        public bool isCanceled { get; set; }
        public ProgressAsyncInterface ProgressAsync { get; }

        private readonly Action<byte[]> _answer;
        private Action _listener = null;
        private readonly IProgressBarHolder _progressOwner;
        private readonly Stopwatch _timeoutSw = new Stopwatch();
        /// <summary>
        /// Minimum gap between unforced updates sent to ProgressAsync.
        /// </summary>
        private const long UpdateTimeoutMs = 200;

        /// <summary>
        /// Registered in the constructor and removed in End, so isCanceled follows cancel requests
        /// even between Step calls.
        /// </summary>
        private void CancelListener() {
            isCanceled = ProgressAsync.isCancelRequest();
            if (isCanceled) {
                Log.Write("Cancelling...");
            }
        }

        public int Value {
            get => m_current_element;
            set => m_current_element = value;
        }

        public int Maximum {
            get => m_elements_count;
            set => m_elements_count = value;
        }

        /// <summary>
        /// Counts one step and converts it to a fraction. With 10 elements and 2 done, the third
        /// call sends 3 / 10 = 0.3. A zero or negative Maximum sends 0. Returns true when
        /// cancellation was requested.
        /// </summary>
        public virtual bool PerformStep(string info) {
            m_current_element++;
            float progress = m_elements_count > 0 ? (float)m_current_element / (float)m_elements_count : 0f;
            return Step(progress, info);
        }

        public float Current => ProgressAsync.Get();

        public ProgressBar(IProgressBarHolder owner, Action<byte[]> answer, ralveto.ProgressAsyncInterface progressa) {
            this._progressOwner = owner;
            this._answer = answer;
            this.ProgressAsync = progressa;
            this._listener = CancelListener;
            progressa.AddCancelRequestListener(_listener);
            _timeoutSw.Restart();
        }

        public void Begin(string initInfo) {
            ProgressAsync.set(0f, initInfo);
        }

        /// <summary>
        /// Starts at -1, so the first update that reaches the change test passes it for any
        /// progress of zero or more.
        /// </summary>
        private float _prevProgress = -1;
        private string _prevProgressInfo = null;
        public void StartIndeterminateExport() {
            ProgressAsync.setOperation(100, 0, 0);
        }

        public void StopIndeterminateExport() {
            ProgressAsync.setOperation(0, 0, 0);
        }
        /// <summary>
        /// A null or negative progress means keep the current value: it is replaced by Current and
        /// the update is forced, as SetInfo relies on. Returns the cancel state polled at the end.
        /// </summary>
        public bool Step(float? progress, string progressInfo, bool forceUpdate = false) {
            if (progress == null || progress < 0) {
                progress = Current;
                forceUpdate = true;
            }

            var doProgress = false;

            // The window restarts only once it has fully elapsed, so unforced calls within 200 ms
            // of the last restart are dropped.
            var toUpdateProgress = _timeoutSw.ElapsedMilliseconds >= UpdateTimeoutMs;
            if (toUpdateProgress) {
                _timeoutSw.Restart();
            }

            if (forceUpdate || toUpdateProgress) {
                // Same text at 0.30 then 0.305 is skipped. At 0.31 it is sent. Any change of text
                // is sent whatever the fraction.
                if (_prevProgressInfo != progressInfo || Math.Abs(_prevProgress - progress.Value) >= 0.01) {
                    doProgress = true;
                }
            }

            if (doProgress) {
                _prevProgress = progress.Value;
                _prevProgressInfo = progressInfo;
                ProgressAsync.set(progress.Value, progressInfo);
            }

            // Cancellation is polled on every call, even when the update itself was throttled
            // away.
            isCanceled = ProgressAsync.isCancelRequest();
            return isCanceled;
        }

        /// <summary>
        /// Finishes the export: logs, optionally reports a failure, answers the requester, releases
        /// this bar from its owner and unhooks the cancel listener.
        /// </summary>
        public void End(ResultInfo res, string cadNameForBugReport = null) {
            Log.Write("OnExportEnd res:[{0}] canceled:[{1}]", res.ToString(), ProgressAsync.isCancelRequest());

            // A report is only sent for a named, failed, non-canceled export; any exception from
            // building or sending it is swallowed on the pool thread.
            if (cadNameForBugReport != null && !res.IsSucceeded && !ProgressAsync.isCancelRequest()) {
                System.Threading.ThreadPool.QueueUserWorkItem(_ => {
                    try {
                        string report_content = Log.FullLog();
                        string user = ralveto.Utils.GlobalConfig.DeviceId;
                        ralveto.ExceptionSubmit.Send(cadNameForBugReport + ": Export failed", report_content, "", "", user, false);
                    } catch {
                        // ignore
                    }
                });
            }

            // Result code: OK when res.IsOk; otherwise Canceled if a cancel was requested;
            // otherwise res.res unchanged.
            _answer(vim.ExportArgs.SerializeToBytes(new ExportArgs() {
                res = res.IsOk ? (int)Result.OK : ProgressAsync.isCancelRequest()
                       ? (int)Result.Canceled
                       : (int)res.res,
                error_message = res.info,
                user_message = res.user_info,
            }));

            // Clearing this lets the owner accept a new export; VWBridge5.OnExport rejects
            // requests while it is set.
            _progressOwner.exportProgress = null;

            // Nulling the field makes a second End skip the removal.
            if (_listener != null) {
                ProgressAsync.RemCancelRequestListener(_listener);
                _listener = null;
            }

            _progressOwner.ExitApp(res.IsOk);
        }

        string _prevMsg = null;
        string _commitScenesMsg = null;

        /// <summary>
        /// Reads the resource string on first use and caches it.
        /// </summary>
        String CommitScenesMsg => _commitScenesMsg ?? (_commitScenesMsg = Resources.CommittingScenes);

        /// <summary>
        /// Returns the last text actually sent, not the last one passed to Step.
        /// </summary>
        public string GetInfo() {
            return _prevProgressInfo;
        }

        /// <summary>
        /// Keeps the current fraction and only changes the text, always forced because Step
        /// receives null progress.
        /// </summary>
        public void SetInfo(string info, bool forceUpdate) {
            Step(null, info, forceUpdate);
        }

        /// <summary>
        /// Advances the current fraction by inc under the committing prefix. A null str repeats the
        /// previous message. Before any message is stored, that yields the prefix followed by a
        /// space, because concatenating null adds nothing.
        /// </summary>
        public void updateCommitSceneMsg(float inc, string str) {
            var prefix = CommitScenesMsg;
            Step(Current + inc,
                str != null ? prefix + " " + str : prefix + " " + _prevMsg);
            if (str != null)
                _prevMsg = str;
        }

    }
}
