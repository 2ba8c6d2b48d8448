/*
 * Reports export progress to an async progress channel and carries the export's final answer. The
 * constructor registers a cancel listener that mirrors cancel requests into isCanceled.
 * PerformStep and Step push progress throttled to one update per 200 ms, and only when the text
 * changes or progress moves by at least 0.01. End must be the last call: it sends the serialized
 * result, detaches from the owner, removes the listener and tells the owner to exit.
 */
using amazon.lib;
using Evvirel.LIILS.AUTOCAD;
using System;
using System.Diagnostics;
using System.Threading;
using vim;

namespace Evvirel
{
    public class ProgressBar : IProgressBar
    {
        public bool isCanceled { get; set; }
        public ralveto.ProgressAsyncInterface ProgressAsync { get; }

        /// <summary>
        /// Runs when the channel signals a cancel request and copies its state into isCanceled.
        /// </summary>
        private void CancelListener()
        {
            isCanceled = ProgressAsync.isCancelRequest();
            if ( isCanceled )
            {
                Log.Write("Cancelling...");
            }
        }

        /// <summary>
        /// Value and Maximum read and write the public counters used by PerformStep.
        /// </summary>
        public int Value { get { return m_current_element; } set { m_current_element = value; } }
        public int Maximum { get { return m_elements_count; } set { m_elements_count = value; } }
        public virtual bool PerformStep(string info)
        {
            m_current_element++;
            // Example: with Maximum 200, the 50th call gives 50 / 200 = 0.25. With Maximum 0,
            // progress stays 0.
            float progress = m_elements_count > 0 ? (float)m_current_element / m_elements_count : 0.0f;
            return Step(progress, info);
        }

        public int m_elements_count;
        public int m_current_element;
        private readonly Action<byte[]> _answer;

        /// <summary>
        /// Kept so End can remove the exact delegate registered in the constructor.
        /// </summary>
        private Action _listener;
        private readonly IProgressBarHolder _progressOwner;
        private readonly Stopwatch _timeoutSw = new Stopwatch();
        /// <summary>
        /// Minimum interval between non-forced progress pushes.
        /// </summary>
        private const long UpdateTimeoutMs = 200;
        /// <summary>
        /// Starting at -1 means the first eligible update always differs by at least 0.01 and is
        /// pushed.
        /// </summary>
        private float _prevProgress = -1;

        private string _prevProgressInfo;
        private string _prevMsg;
        private string _commitScenesMsg;

        public ProgressBar(IProgressBarHolder owner, Action<byte[]> answer, ralveto.ProgressAsyncInterface progressa)
        {
            _progressOwner = owner;
            _answer = answer;
            ProgressAsync = progressa;
            _listener = CancelListener;
            progressa.AddCancelRequestListener(_listener);
            // The timer starts here, so non-forced steps in the first 200 ms push nothing.
            _timeoutSw.Restart();
        }

        public float Current
        {
            get { return ProgressAsync.Get(); }
        }

        public void Begin(string initInfo)
        {
            ProgressAsync.set( 0.0f, initInfo );
        }

        public void StartIndeterminateExport()
        {
            ProgressAsync.setOperation( 100, 0, 0 );
        }

        public void StopIndeterminateExport()
        {
            ProgressAsync.setOperation( 0, 0, 0 );
        }

        /// <summary>
        /// Report progress and check cancellation
        /// </summary>
        public bool Step(float? progress, string progressInfo, bool forceUpdate = false)
        {
            // A missing or negative progress reuses the channel's current value and forces the
            // update, which is how SetInfo changes only the text.
            if (!progress.HasValue || progress < 0)
            {
                progress = Current;
                forceUpdate = true;
            }
            bool update = false;
            bool updateReady = _timeoutSw.ElapsedMilliseconds >= UpdateTimeoutMs;



            // The timer restarts only when the interval has elapsed, whether or not anything is
            // then pushed.
            if (updateReady)
            {
                _timeoutSw.Restart();
            }
            if (forceUpdate || updateReady)
            {
                // Example: after pushing 0.300 with "Exporting", a call 250 ms later with 0.305
                // and the same text differs by 0.005, so nothing is pushed.
                if (_prevProgressInfo != progressInfo || Math.Abs(_prevProgress - progress.Value) >= 0.01)
                {
                    update = true;
                }
            }

            if (update)
            {
                _prevProgress = progress.Value;
                _prevProgressInfo = progressInfo;
                ProgressAsync.set( progress.Value, progressInfo );
            }

            // Cancellation is polled on every call, even when the display is not updated.
            isCanceled = ProgressAsync.isCancelRequest();
            return isCanceled;
        }

        public void End(ResultInfo res, string cadNameForBugReport = null)
        {


            // End must be called once, after all progress calls, since it releases the listener
            // and exits the owner.
            Log.Write("OnExportEnd res:[{0}] canceled:[{1}]", res.ToString(), ProgressAsync.isCancelRequest());

            // A failure report is queued only when a CAD name is given, the result did not succeed
            // and no cancel was requested. Any error while sending it is swallowed on the pool
            // thread.
            if (cadNameForBugReport != null)
            {
                if (!res.IsSucceeded)
                    if (!ProgressAsync.isCancelRequest())
                    {
                        ThreadPool.QueueUserWorkItem(_ =>
                        {
                            try
                            {
                                var exceptions = Log.FullLog();
                                var deviceId = ralveto.Utils.GlobalConfig.DeviceId;
                                ralveto.ExceptionSubmit.Send(cadNameForBugReport + ": Export failed", exceptions, "", "", deviceId, false);
                            }
                            catch
                            {
                            }
                        });
                    }
            }

            // The reply code is 0 on success, 4 when a cancel was requested, and otherwise the
            // numeric result code.
            _answer(
                ExportArgs.SerializeToBytes(new ExportArgs
                {
                    res = 
                    res.IsOk ? 0 :
                    ( ProgressAsync.isCancelRequest() ? 4 : (int)res.res), //4 - cancel

                    error_message = res.info,
                    user_message = res.user_info,
                })
            );
            _progressOwner.exportProgress = null;

            // The null check keeps a repeated End from removing the listener twice.
            if (_listener != null)
            {
                ProgressAsync.RemCancelRequestListener(_listener);
                _listener = null;
            }


            // The answer has already been sent at this point, so exiting cannot drop the reply.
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
        /// The resource text is loaded on first use and then cached.
        /// </summary>
        private string CommitScenesMsg => _commitScenesMsg ?? (_commitScenesMsg = PellaTia.Resources.CommittingScenes);

        public void updateCommitSceneMsg(float inc, string str)
        {
            var commitText = CommitScenesMsg;
            // Progress advances from the channel's current value by inc. Example: current 0.40 and
            // inc 0.05 step to 0.45. A null str reuses the last non-null text.
            Step(Current + inc, str != null ? $"{commitText} {str}" : $"{commitText} {_prevMsg}");
            if (str != null)
            {
                _prevMsg = str;
            }
        }
    }
}
