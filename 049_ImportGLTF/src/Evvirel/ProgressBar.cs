/*
 * Reports export progress to a ralveto.ProgressAsyncInterface, throttling updates and polling for
 * cancellation. Step is the only path that writes throttled progress, and PerformStep, SetInfo and
 * updateCommitSceneMsg all go through it. Each Step call also refreshes isCanceled. The
 * constructor registers a cancel listener and End removes it. End also sends the serialized result
 * through the answer callback and asks the owner to exit, so it is meant as the last call on an
 * instance.
 */
using System;
using System.Threading;
using System.Diagnostics;
using ImportGLTF;
using PellaTia;
using amazon.lib;
using vib.Utils;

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

        public ralveto.ProgressAsyncInterface ProgressAsync { get; }

        private void CancelListener()
        {
            // Runs when a cancel request is signalled, so isCanceled is updated between Step calls
            // as well.
            isCanceled = ProgressAsync.isCancelRequest();
            
            if(isCanceled)
                Log.Write("Cancelling...");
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

        public virtual bool PerformStep(string info)
        {
            m_current_element++;
            // On the third step with Maximum 4 this gives 3/4 = 0.75, while a Maximum of 0 or less
            // reports 0.
            var progress = m_elements_count > 0 ? (float)m_current_element / (float)m_elements_count : 0;
            return Step(progress, info);
        }

        private const long UpdateTimeoutMs = 200;
        private readonly Stopwatch _timeoutSw = new Stopwatch();
        /// <summary>
        /// Starting at -1 means the first allowed update differs by at least 0.01 from any
        /// non-negative progress.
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

            // The stopwatch starts here, so a Step that is not forced sends nothing during the
            // first 200 ms.
            _timeoutSw.Restart();
        }

        public float Current => ProgressAsync.Get();
        
        public void Begin(string initInfo)
        {
            ProgressAsync.set(0, initInfo);
        }

        public void StartIndeterminateExport()
        {
            ProgressAsync.setOperation(vim.ProgressAsync_Operation.PROGRESS_OP_WRITING_CAD, 0, 0);
        }
        
        public void StopIndeterminateExport()
        {
            ProgressAsync.setOperation(vim.ProgressAsync_Operation.PROGRESS_OP_NONE, 0, 0);
        }

        public bool Step(float? progress, string progressInfo, bool forceUpdate = false)
        {
            // A null or negative progress keeps the current value and changes only the text, and
            // such calls always try to update.
            if (progress == null || progress < 0)
            {
                progress = Current;
                forceUpdate = true;
            }

            bool update = false;
            bool timeout = _timeoutSw.ElapsedMilliseconds >= UpdateTimeoutMs;
            if (timeout)
                _timeoutSw.Restart();

            if (forceUpdate || timeout)
            {
                // Even when an update is allowed, it is skipped if the text is unchanged and
                // progress moved less than 0.01, for example from 0.500 to 0.505.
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

        public void End(ResultInfo res, string cadNameForBugReport = null)
        {
            Log.Write("OnExportEnd res:[{0}] canceled:[{1}]", res.ToString(), ProgressAsync.isCancelRequest());

            // A failure report is sent only when a CAD name is given, the result failed and the
            // user did not cancel. It runs on the thread pool, and any exception there is
            // swallowed.
            if (cadNameForBugReport != null && !res.IsSucceeded &&
                // do not report FwUserCancel
                !ProgressAsync.isCancelRequest())
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        string log = amazon.lib.Log.FullLog();
                        string deviceId = ralveto.Utils.GlobalConfig.DeviceId;
                        ralveto.ExceptionSubmit.Send($"{cadNameForBugReport}: Export failed", log, "", "", deviceId);
                    }
                    catch { }
                });
            }

            // The result is Ok when res.IsOk. Otherwise it is FwUserCancel if cancellation was
            // requested, or else the original result code.
            _answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs()
                {
                    res = res.IsOk ? vim.exportResult.Ok :
                        ProgressAsync.isCancelRequest() ? vim.exportResult.FwUserCancel : res.res,
                    
                    error_message = res.info,
                    user_message = res.user_info
                }));

            _progressOwner.exportProgress = null;
            // The null check stops the listener from being removed twice if End runs again.
            if (_listener != null)
            {
                ProgressAsync.RemCancelRequestListener(_listener);
                _listener = null;
            }
            
            _progressOwner.ExitApp(res.IsOk);
        }

        public string GetInfo() => _prevProgressInfo;

        public void SetInfo(string info, bool forceUpdate)
        {
            Step(null, info, forceUpdate);
        }

        private string CommitScenesMsg => _commitScenesMsg ?? (_commitScenesMsg = Resources.CommittingScenes);

        public void updateCommitSceneMsg(float inc, string str)
        {
            string msg = CommitScenesMsg;
            // Progress advances by inc from the current value. When str is null the last non-null
            // suffix is reused, so after "a" the message is still shown followed by "a".
            Step(Current + inc, str != null ? $"{msg} {str}" : $"{msg} {_prevMsg}");
            if (str != null)
                _prevMsg = str;
        }
    }
}
