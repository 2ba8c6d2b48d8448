using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;

namespace prototype {
    // all our logic has several output points, such as an gui dialog, console, log,
    // this structure helps us to reduce number of parameters and simplify some calls
    // note, that it is value, not caller reuses it as he wants,
    // so use it as read-only
    public struct InterruptionViewParams {
        public IconTypeEnum       iconType;
        public string DecisionTitle1;
        public string DecisionTitle2;
        public string DecisionTitle3;

        // resets values to their clear state
        // effectful
        public void Reset() {
            iconType = IconTypeEnum.Information;
            DecisionTitle1 = string.Empty;
            DecisionTitle2 = string.Empty;
            DecisionTitle3 = string.Empty;
        }
    }
    // this class incapsulates a little bit offsets and scales of progresses
    // works as decorator
    public struct AppOpProgressReporter {
        public readonly IAppOpProgress Progress;
        public readonly IAppOpProgressReportExt ReporterExt;

        private float scale;
        private float reported;
        private float value;
    
        private string reportedStep;
    
        public bool IsExist => Progress != null;
        public bool SetStepName(string step, bool report = true) {
            if(reportedStep != step) {
                reportedStep = step;
                Progress?.SetStepName(step);
                if(report)
                    Progress?.Report();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Set turns an absolute value into a delta, so clamping and threshold rules work the same
        /// way for both calls.
        /// </summary>
        public bool Set(float newValue, bool report = true)       => value != newValue && Inc(newValue - value, report);
        public bool Inc(float delta, bool report = true) {
            if(delta != 0) {
                value += delta;
                // Value is clamped to the range 0..1 before scaling.
                if (value < 0)
                    value = 0;
                if (value > 1)
                    value = 1;
                // Changes below 0.01 of the scaled amount are held back to cut down on reports.
                // For example, with a scale of 0.5, value must move 0.02 past reported before
                // anything is sent.
                var reportInc = (value - reported) * scale;
                if (Math.Abs(reportInc) >= 1e-2f) {
                    reported = value;
                    Progress?.Inc(reportInc);
                    if(report)
                        Progress?.Report();

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Flushes any delta held back by the threshold, so the sink receives the exact total.
        /// </summary>
        public void Report() {
            if(reported != value) {
                var rawInc = (value - reported);
                var reportInc = rawInc * scale;
                reported = value;
                Progress?.Inc(reportInc);
            }
            Progress?.Report();
        }

        public void Finish() {
            // Set with report false, then Report, sends the leftover and the final report only
            // once.
            Set(1, false);
            Report();
        }

        public AppOpProgressReporter(IAppOpProgress Progress, IAppOpProgressReportExt ReporterExt = null) {
            this.Progress = Progress;
            this.ReporterExt = ReporterExt;
            this.scale = 1;
            this.reported = 0;
            this.value = 0;
            this.reportedStep = null;
        }
        /// <summary>
        /// Starts at 0 with its own scale and shares the parent's sinks. The parent's state is not
        /// advanced, because this is a struct copy.
        /// </summary>
        public AppOpProgressReporter(AppOpProgressReporter parent, float scale) {
            this.Progress = parent.Progress;
            this.ReporterExt = parent.ReporterExt;
            this.scale = scale;
            this.reported = 0;
            this.value = 0;
            this.reportedStep = null;
        }
    }
    /// <summary>
    /// Progress that only writes to the log.
    /// </summary>
    public class GUIProgress {
        string Title;
        string Step;
        Progress<bool> progress;
        float Value;

        CancellationTokenSource cancellationTokenSource;

        private object mutex = new object();
        private LinkedList<SemaphoreSlim> queue = new LinkedList<SemaphoreSlim>();

        public GUIProgress() {
            progress = new Progress<bool>(GUIDraw);
        }

        void GUIDraw(bool unused) {
            Log.Write($"GUIProgress: {Title}: {Step} {Value}");
        }

        public static GUIProgress Instance = new GUIProgress();

        public async Task<(CancellationToken cancellationToken, IAppOpProgress progress)> Start(CancellationToken waitCancellationToken, string Title) {
            // There are two lists of operations:
            // 1. One operation that is running and may be cancellable.
            // 2. An arbitrary number of operation threads waiting for their turn on the semaphore.
            // This can mean that one operation can be cancelled immediately before it starts running
            // and the next one started instead.

            SemaphoreSlim _event;
            lock (mutex) {
                // Only the first caller in an empty queue starts with a free permit. Later callers
                // are released by End.
                _event = new SemaphoreSlim(queue.Count == 0 ? 1 : 0);
                queue.AddLast(_event);
            }
            try {
                await _event.WaitAsync(waitCancellationToken);
            } catch (Exception e) {
                Log.Write(e.ToString());
                // A caller that cancels while waiting removes its own entry, so End never releases
                // a waiter that is gone.
                lock(mutex) {
                    bool wasHead = queue.First?.Value == _event;
                    queue.Remove(_event);
                    if (wasHead && queue.Count > 0) {
                        queue.First.Value.Release();
                    }
                }
                _event.Dispose();
                // Returns an already-cancelled token with no progress. The caller must check for
                // null before using it.
                return (new CancellationToken(true), null);
            }

            // The token source is replaced only once this caller holds its turn, so Cancel affects
            // the current operation alone.
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = new CancellationTokenSource();
            this.Title = Title;
            Step = null;
            Value = 0;
            return (cancellationTokenSource.Token, new AppOpProgress(this));
        }

        void End() {
            lock (mutex) {
                // The running operation is always the head of the queue, because later entries
                // cannot pass their wait until End releases them.
                var node = queue.First; // The assumption is that the first is the current thread.
                queue.RemoveFirst();
                node.Value.Dispose();
                if (queue.Count > 0) {
                    // Hands the turn to the next waiter in queue order.
                    queue.First.Value.Release();
                }
            }
        }

        public void Cancel() {
            cancellationTokenSource?.Cancel();
        }

        class AppOpProgress : IAppOpProgress, IDisposable {
            GUIProgress THIS;
            public void Inc(float inc) {
                if(THIS != null) 
                    lock(THIS) {
                        THIS.Value += inc;
                    }
            }

            public void SetStepName(string step) {
                if(THIS != null) 
                    THIS.Step = step;
            }
        
            void doReport(IProgress<bool> p) {
                if(p == null)
                    return;
                p.Report(true);
            }

            public void Report() {
                if(THIS != null)
                    doReport(THIS.progress);
            }

            /// <summary>
            /// Disposing releases the queue slot. Clearing THIS first makes a second Dispose, and
            /// any later Inc or Report calls, do nothing.
            /// </summary>
            public void Dispose() {
                var t = THIS;
                if (t != null) {
                    THIS = null;
                    t.End();
                }
            }

            public AppOpProgress(GUIProgress THIS) {
                this.THIS = THIS;
            }
        }
    }
}
