/*
 * Lets any thread queue delegates or enumerators that then run on Unity's main thread inside
 * LateUpdate, so queued work runs only while a UnityDispatcher component is active. Producers add
 * to auxiliary queues under a lock. Each LateUpdate drains the other queue and swaps the two, so
 * an item usually runs on the LateUpdate after the one that swapped it in. Enumerators run as
 * coroutines that record completion in a shared map, which Invoke2 polls from the calling thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using aux;
using UnityEngine;

/// <summary>
/// Unity Dispatcher
/// Two methods for execution actions on the main thread
/// </summary>
public class UnityDispatcher : MonoBehaviour
{
    public static void BeginInvoke(Action action)
    {
        lock (actionsLocker)
        {
            actionsQueueAux.Enqueue(action);
        }
    }

    /// <summary>
    /// Blocks the caller until the action has run. Calling it from the main thread never returns;
    /// if the action throws, done is still set and the wait ends.
    /// </summary>
    public static void Invoke(Action action)
    {
        var done = false;
        BeginInvoke(
            () =>
            {
                try { action(); }
                finally { done = true; }
            });
        while (!done)
            Thread.Sleep(0);
    }

    public static void BeginInvoke(IEnumerator action)
    {
        lock (coroutineLocker)
        {
            coroutineQueueAux.Enqueue(action);
        }
    }

    private static object actionsLocker = new object();
    private static Queue<Action> actionsQueue = new Queue<Action>(8);
    private static Queue<Action> actionsQueueAux = new Queue<Action>(8);

    /// <summary>
    /// Actions run while the lock is held. Monitor locks are reentrant, so an action that calls
    /// BeginInvoke enqueues into the auxiliary queue, not the queue being drained.
    /// </summary>
    private void LateUpdate()
    {
        lock (actionsLocker)
        {
            while (actionsQueue.Count > 0)
                actionsQueue.Dequeue()?.Invoke();
            (actionsQueue, actionsQueueAux) = (actionsQueueAux, actionsQueue);
        }

        lock (coroutineLocker)
        {
            while (coroutineQueue.Count > 0)
            {
                var enumerator = coroutineQueue.Dequeue();
                if (enumerator != null)
                    StartCoroutine(Coroutine(enumerator));
            }
            (coroutineQueue, coroutineQueueAux) = (coroutineQueueAux, coroutineQueue);
        }
    }

    /// <summary>
    /// Maps each started enumerator to whether it has finished. Entries are set to false when the
    /// coroutine starts and true when it ends.
    /// </summary>
    private static readonly IDictionary<IEnumerator, bool> _actionsInProgreess = new Dictionary<IEnumerator, bool>();

    private static IDictionary<IEnumerator, bool> ActionsInProgreess {
        get {
            lock (coroutineLocker) return _actionsInProgreess;
        }
    }

    /// <summary>
    /// The enumerator is created on the calling thread, then polled until its coroutine has marked
    /// it finished. Before the coroutine starts, the lookup fails and the loop keeps waiting.
    /// </summary>
    public static void Invoke2(Func<IEnumerator> action)
    {
        var enumerator = action();
        BeginInvoke(enumerator);
        var done = false;
        while (true)
        {
            lock (coroutineLocker)
                if (ActionsInProgreess.TryGetValue(enumerator, out done) && done)
                    break;
            Thread.Sleep(0);
        }
    }

    private static object coroutineLocker = new object();
    private static Queue<IEnumerator> coroutineQueue = new Queue<IEnumerator>(8);
    private static Queue<IEnumerator> coroutineQueueAux = new Queue<IEnumerator>(8);

    /// <summary>
    /// Advances the wrapped enumerator one step per frame and ignores whatever it yields. The
    /// finally block marks it finished even if MoveNext throws or the coroutine is stopped.
    /// </summary>
    private IEnumerator Coroutine(IEnumerator enumerator)
    {
        lock (coroutineLocker)
        {
            ActionsInProgreess[enumerator] = false;
        }
        try
        {
            while (enumerator.MoveNext())
                yield return new WaitForEndOfFrame();
        }
        finally
        {
            lock (coroutineLocker)
            {
                ActionsInProgreess[enumerator] = true;
            }
        }
    }
}
