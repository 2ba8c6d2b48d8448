/*
 * Progress object for one export request. It sends progress and text to ProgressAsyncInterface,
 * throttled by time and by size of change, and tracks cancellation through a listener registered
 * in the constructor and a check on every Step. End sends the serialized ExportArgs answer,
 * detaches itself from its owner, removes the listener and asks the owner to exit. PerformStep
 * derives progress from the step counters.
 */
using PellaTia;
using System;
using amazon.lib;
using System.Diagnostics;
using System.Threading;
using ralveto;
using vim;
using static ralveto.Utils;

namespace Evvirel
{
    /// <summary>
    /// ProgressBar class
    /// </summary>
    public class ProgressBar : IProgressBar
    {
        /// <summary>
        /// Step counters used by PerformStep; Maximum and Value expose them.
        /// </summary>
        public int m_elements_count;
        public int m_current_element;
		readonly Action<byte[]> _answer;
        Action _listener;
        readonly IProgressBarHolder _progressOwner;
        readonly Stopwatch _timeoutSw = new Stopwatch();
        /// <summary>
        /// Starts at -1 so that the first allowed update always differs by at least 0.01 from any
        /// progress in 0..1.
        /// </summary>
        float _prevProgress = -1;
        string _prevProgressInfo;
        /// <summary>
        /// Minimum gap between updates that are not forced.
        /// </summary>
        const long UpdateTimeoutMs = 200;
        string _prevMsg;
        
        public bool isCanceled{ get; set; } = false;
        public ProgressAsyncInterface  ProgressAsync { get; }
        /// <summary>
        /// Called by ProgressAsync when a cancel is requested; refreshes isCanceled from the
        /// request state.
        /// </summary>
        void CancelListener()
        {
	        isCanceled = ProgressAsync.isCancelRequest();
	        if (isCanceled)
	        {
		        Log.Write("Cancelling...");
	        }
        }
        
        #region interfaces
        
        public int Value
        {
            get
            {
                return m_current_element;
            }
            set
            {
                m_current_element = value;
            }
        }

        public int Maximum
        {
            get
            {
                return m_elements_count;
            }
            set
            {
                m_elements_count = value;
            }
        }

        
        /// <summary>
        /// Example: with Maximum 50, the 10th call sends 10 / 50 = 0.2; with Maximum 0 the progress
        /// stays at 0. It returns true when cancelled, and the update may be skipped by Step's
        /// throttling.
        /// </summary>
        public virtual bool PerformStep(string info)
        {
            m_current_element += 1;

            float progress = m_elements_count > 0 ? (float)m_current_element / m_elements_count : 0.0f;
            return Step(progress, info);
        }
        #endregion 
        
        /// <summary>
        /// The cancel listener registered here is removed only in End, so every instance needs End
        /// to detach.
        /// </summary>
        public ProgressBar(IProgressBarHolder owner, Action<byte[]> answer, ProgressAsyncInterface progressa)
        {
            _progressOwner = owner;
            _answer = answer;
            ProgressAsync = progressa;
            _listener = CancelListener;
            progressa.AddCancelRequestListener(_listener);
            _timeoutSw.Restart();
        }

        /// <summary>
        /// Get current progress.
        /// </summary>
        public float Current
        {
            get { return ProgressAsync.Get(); }
        }

        /// <summary>
        /// Inits the progress.
        /// </summary>
        /// <param name="initInfo">The initial info text.</param>
        public void Begin(string initInfo)
        {
            ProgressAsync.set(0, initInfo);
        }

        /// <summary>
        /// Enters indeterminate progress state.
        /// </summary>
        public void StartIndeterminateExport()
        {
            ProgressAsync.setOperation(100, 0, 0);
        }


        /// <summary>
        /// Exits indeterminate progress state.
        /// </summary>
        public void StopIndeterminateExport()
        {
            ProgressAsync.setOperation(0, 0, 0);
        }


        /// <summary>
        /// Updates the progress information.
        /// </summary>
        /// <param name="progress">Current progress. If it is null or negative, the current progress is kept and the update is forced.</param>
        /// <param name="progressInfo">Information text to show</param>
        /// <param name="forceUpdate">Do not throttle frequent calls if true.</param>
        public bool Step(float? progress, string progressInfo, bool forceUpdate = false)
        {
            // A null or negative progress keeps the current value and forces the update, which is
            // how SetInfo changes only the text.
            if (progress == null || progress < 0)
            {
                progress = Current;
                forceUpdate = true;
            }
            bool needUpdate = false;
            // The timer restarts whenever 200 ms have passed, even if the change test below then
            // skips the update.
            bool timeoutElapsed = (_timeoutSw.ElapsedMilliseconds >= UpdateTimeoutMs);
            if (timeoutElapsed)
                _timeoutSw.Restart();
            // An update is sent only when it is forced or the interval has passed, and the text
            // changed or progress moved by at least 0.01. Example: from 0.50 to 0.505 with the
            // same text it is skipped; 0.52 is sent.
            if (forceUpdate || timeoutElapsed)
            {
                if (_prevProgressInfo != progressInfo 
                    || Math.Abs(_prevProgress-(float)progress) >= 0.01)
                {
                    needUpdate = true;
                }
            }

            if (needUpdate)
            {
                _prevProgress = (float)progress;
                _prevProgressInfo = progressInfo;
                
                // to Service
                ProgressAsync.set((float)progress, progressInfo);
            }

            // Cancellation is checked on every call, throttled or not, so the return value is
            // always current.
            isCanceled = ProgressAsync.isCancelRequest();
            return isCanceled;
        }

        /// <summary>
        /// End progressbar.
        /// </summary>
        public void End(ResultInfo res, string cadNameForBugReport = null)
        {
            Log.Write("OnExportEnd res:[{0}] canceled:[{1}]", res.ToString(), ProgressAsync.isCancelRequest());
            // A bug report is sent only when a CAD name is given, the result failed and no cancel
            // was requested. It runs on the thread pool, and any exception is swallowed so that
            // End continues.
            if (cadNameForBugReport != null && !res.IsSucceeded && !ProgressAsync.isCancelRequest())
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        var fullLog = Log.FullLog();
                        var deviceId = GlobalConfig.DeviceId;
                        ExceptionSubmit.Send(cadNameForBugReport + ": Export failed", fullLog, "", "", deviceId);
                    }
                    catch { }  
                });
            }

            // Result code: 0 on success; otherwise 4 when a cancel was requested, or the numeric
            // res value.
            _answer(ExportArgs.SerializeToBytes(new ExportArgs
            {
                res = res.IsOk ? 0 : (ProgressAsync.isCancelRequest() ? 4 : (int)res.res),
                error_message = res.info,
                user_message = res.user_info
            }));
            
            _progressOwner.exportProgress = null;
            // Setting the listener to null ensures it is removed only once.
            if (_listener != null)
            {
                ProgressAsync.RemCancelRequestListener(_listener);
                _listener = null;
            }
            // Runs last, after the answer has been sent and the owner's reference cleared.
            _progressOwner.ExitApp(res.IsOk);
        }
        public string GetInfo()
        {
            return _prevProgressInfo;
        }

        public void SetInfo(string info, bool forceUpdate = false)
        {
            Step(null, info, forceUpdate);
        }

        string _commitScenesMsg;
        /// <summary>
        /// The resource text is read on first use and cached.
        /// </summary>
        string CommitScenesMsg => _commitScenesMsg ?? (_commitScenesMsg = Resources.CommittingScenes);

        /// <summary>
        /// Advances from the current progress by inc. The text is the committing-scenes message
        /// plus str, or the last non-null str when str is null. Example: with Current 0.4 and inc
        /// 0.05, Step receives 0.45, subject to the usual throttling.
        /// </summary>
        public void updateCommitSceneMsg(float inc, string str)
        {
            var msg = CommitScenesMsg;
            if (str != null)
            {
                Step(Current + inc, msg + " " + str);
            }
            else
            {
                Step(Current + inc, msg + " " + _prevMsg);
            }
            
            if (str != null)
            {
                _prevMsg = str;
            }
        }
    }
}
