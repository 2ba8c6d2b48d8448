/*
 * Chains waits into one coroutine and then fires a callback. WaitNextFrame, WaitSeconds and
 * WaitUntilTrue each queue an enumerator. Start runs a coroutine on a host MonoBehaviour that
 * yields each queued enumerator in order, then marks the call Completed and invokes the callback.
 * Cancel stops that coroutine and drops the callback. When no host is given, the shared
 * DelayedCallHost singleton runs the coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using loader;

namespace aux
{
    /// <summary>
    /// Usage:
    ///     void Start()
    ///     {
    ///         delayedCall = new DelayedCall();
    ///         delayedCall.WaitSeconds( 4.0f ).Start( TestCallback );
    ///     }
    ///     
    ///     void Update()
    ///     {
    ///         if( Input.GetKeyDown( KeyCode.A ) )
    ///             delayedCall.Cancel();
    ///     }
    ///     
    ///     void TestCallback()
    ///     {
    ///         Debug.Log( "Callback call: " + Time.time );
    ///     }
    /// </summary>
    public class DelayedCall : ICancelable
    {
        public enum State
        {
            ReadyToStart,
            Running,
            Canceled,
            Completed
        };

        MonoBehaviour host;
        Coroutine coroutine;
        Action callback;

        /// <summary>
        /// Waits are dequeued as they run, so each queued wait serves only one Start. The loop
        /// rechecks Count each time, so waits added while it is still running are also picked up.
        /// </summary>
        Queue<IEnumerator> subroutines = new Queue<IEnumerator> ();
        
        public State state { get; private set; }

        public DelayedCall(MonoBehaviour coroutineHost = null)
        {
            // Unity overloads == for its objects, so a destroyed host also compares equal to null
            // here and the shared host is used instead.
            if (coroutineHost == null)
                host = DelayedCallHost.Instance;
            else
                host = coroutineHost;

            state = State.ReadyToStart;
        }

        public DelayedCall WaitNextFrame()
        {
            subroutines.Enqueue(GetNextFrameSubRoutine());
            return this;
        }

        public DelayedCall WaitSeconds(float seconds)
        {
            subroutines.Enqueue(GetSecondsSubRoutine(seconds));
            return this;
        }
        
        public DelayedCall WaitUntilTrue(Func<bool> predicate)
        {
            subroutines.Enqueue(GetConditionSubRoutine(predicate));
            return this;
        }
        
        /// <summary>
        /// With an empty queue there is nothing to yield, so the callback runs without any wait.
        /// </summary>
        public DelayedCall Start(Action callback)
        {
            this.callback = callback;
            state = State.Running;
            coroutine = host.StartCoroutine(GetRoutine());
            // StartCoroutine returns null when the host is inactive, and the state then goes back to
            // ReadyToStart.
            if (coroutine == null)
                state = State.ReadyToStart;
            return this;
        }

        public void Cancel()
        {
            if (coroutine != null)
                host.StopCoroutine(coroutine);
            // The state becomes Canceled even when Start was never called or the call had already
            // completed.
            state = State.Canceled;
            Clear();
        }
        
        private IEnumerator GetRoutine()
        {
            // Yielding an IEnumerator makes Unity run it as a nested coroutine and resume here
            // only when it finishes, which is what makes the queued waits run one after another.
            // Example: WaitSeconds(4).WaitNextFrame() waits four seconds and then one more frame.
            while (subroutines.Count > 0)
                yield return subroutines.Dequeue();

            // The state is set before the callback runs, so the callback already sees Completed.
            state = State.Completed;
            callback?.Invoke();
            Clear();
        }

        private void Clear()
        {
            callback = null;
            coroutine = null;
        }

        private IEnumerator GetNextFrameSubRoutine()
        {
            yield return null;
        }

        private IEnumerator GetSecondsSubRoutine(float seconds)
        {
            yield return new WaitForSeconds(seconds);
        }

        private IEnumerator GetConditionSubRoutine(Func<bool> predicate)
        {
            // The predicate is checked at once and then once per frame, so a predicate that is
            // already true adds no frame of delay.
            while (!predicate.Invoke())
            {
                yield return null;
            }
        }
    }
    
    public class DelayedCallHost : MonoBehaviour
    {
        /// <summary>
        /// The shared host comes from Singleton&lt;DelayedCallHost&gt;, and the static helpers
        /// start and stop coroutines on that same instance.
        /// </summary>
        public static DelayedCallHost Instance => Singleton<DelayedCallHost>.Instance;

        public static Coroutine RunCoroutine(IEnumerator coroutine)
        {
            return Instance.StartCoroutine(coroutine);
        }

        public static void CancelCoroutine(Coroutine coroutine)
        {
            Instance.StopCoroutine(coroutine);
        }
    }
}
