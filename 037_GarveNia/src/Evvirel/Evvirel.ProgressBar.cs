/*
 * Wraps a ProgressAsyncInterface to report export progress, limit how often updates are sent and
 * track cancellation. The constructor subscribes a cancel listener and starts a stopwatch.
 * PerformStep, SetInfo and updateCommitSceneMsg all pass through Step, which pushes a value only
 * when forced or after 200 ms, and only if the text or the progress changed. End sends the
 * serialized ExportArgs through the answer callback, clears the owner's reference, removes the
 * listener and asks the owner to exit.
 */
using System;
using System.Diagnostics;
using System.Threading;
using amazon.lib;
using ralveto;
using vim;
using Utils = ralveto.Utils;

namespace Evvirel
{
    public class ProgressBar : IProgressBar
    {
        /// <summary>
        /// Step count and current step used by PerformStep to compute the fraction done.
        /// </summary>
        public int m_elements_count;
        public int m_current_element;

        private readonly Action<byte[]> _answer;
        private Action _listener;
        private readonly IProgressBarHolder _progressOwner;
        /// <summary>
        /// Minimum interval between updates that are not forced.
        /// </summary>
        private const long UpdateTimeoutMs = 200;
        private string _prevProgressInfo;
        private string _prevMsg;
        private string _commitScenesMsg;

        public bool isCanceled { get; set; }

        public ProgressAsyncInterface ProgressAsync { get; }

        /// <summary>
        /// Registered in the constructor and removed in End; it mirrors the cancel request into
        /// isCanceled.
        /// </summary>
        private void CancelListener()
        {
            isCanceled = ProgressAsync.isCancelRequest();
            if (isCanceled) Log.Write("Cancelling...");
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
        /// For example, with Maximum 4, the third call sends 0.75. With Maximum 0 it sends 0
        /// instead of dividing by zero.
        /// </summary>
        public virtual bool PerformStep(string info)
        {
            ++m_current_element;
            float p = (m_elements_count > 0) ? ((float)(m_current_element) / (float)(m_elements_count)) : 0;
            return Step(p, info);
        }

        private readonly Stopwatch _timeoutSw = new Stopwatch();
        /// <summary>
        /// Starts at -1 so the first progress value differs by at least 0.01 and is sent.
        /// </summary>
        private float _prevProgress = -1;

        public ProgressBar(IProgressBarHolder owner, Action<byte[]> answer, ProgressAsyncInterface progressa)
        {
            _progressOwner = owner;
            _answer = answer;
            ProgressAsync = progressa;
            _listener = CancelListener;
            progressa.AddCancelRequestListener(_listener);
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
        
        /// <summary>
        /// A null or negative progress reuses Current and forces the update. Either way, the result
        /// is the latest cancel request state, read after the update.
        /// </summary>
        public bool Step(float? progress, string progressInfo, bool forceUpdate = false)
        {
            if (progress == null || progress < 0)
            {
                progress = Current;
                forceUpdate = true;
            }

            bool update = false;
            // The stopwatch restarts only when the interval has passed, so calls in between do not
            // push the next update further away.
            bool timeoutElapsed = _timeoutSw.ElapsedMilliseconds >= UpdateTimeoutMs;
            if (timeoutElapsed)
                _timeoutSw.Restart();
            if (forceUpdate || timeoutElapsed)
            {
                // For example, after 0.500 was sent, 0.505 with the same text is skipped, but 0.51
                // is sent.
                if (_prevProgressInfo != progressInfo || Math.Abs(_prevProgress - progress.Value) >= 0.01)
                    update = true;
            }

            if (update)
            {
                _prevProgress = progress.Value;
                _prevProgressInfo = progressInfo;
                ProgressAsync.set(progress.Value, progressInfo);
            }
            isCanceled = ProgressAsync.isCancelRequest();
            return isCanceled;
        }

        /// <summary>
        /// Sends a bug report only when a CAD name is given, the result failed and no cancel was
        /// requested.
        /// </summary>
        public void End(ResultInfo res, string cadNameForBugReport = null)
        {
            Log.Write("OnExportEnd res:[{0}] canceled:[{1}]", res.ToString(), ProgressAsync.isCancelRequest());
            if (cadNameForBugReport != null && !res.IsSucceeded && !ProgressAsync.isCancelRequest())
            {
                // Runs on a pool thread and swallows its exceptions, so a failed report neither
                // delays nor breaks End.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        var log = Log.FullLog(0);
                        var cfgId = Utils.GlobalConfig.DeviceId;
                        ExceptionSubmit.Send($"{cadNameForBugReport}: Export failed", log, "", "", cfgId, false);
                    }
                    catch
                    {
                    }
                });
            }

            // Success maps to Succeeded. Otherwise a cancel request maps to Canceled, and anything
            // else casts res.res to the result enum.
            _answer.Invoke(ExportArgs.SerializeToBytes(new ExportArgs
            {
                res = (int)(res.IsOk ? ExportArgs.Result.Succeeded : (ProgressAsync.isCancelRequest() ? ExportArgs.Result.Canceled : (ExportArgs.Result)res.res)),
                error_message = res.info,
                user_message = res.user_info
            }));
            _progressOwner.exportProgress = null;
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
        /// Loaded from resources on first use and cached after that.
        /// </summary>
        private string CommitScenesMsg => _commitScenesMsg ?? (_commitScenesMsg = PellaTia.Resources.CommittingScenes);

        public void updateCommitSceneMsg(float inc, string str)
        {
            var commitScenesMsg = CommitScenesMsg;
            // A null str reuses the previous suffix; only a non-null str replaces it for later
            // calls.
            Step(Current + inc, str != null ? commitScenesMsg + " " + str : commitScenesMsg + " " +_prevMsg);
            if (str != null)
                _prevMsg = str;
        }
    }
}
