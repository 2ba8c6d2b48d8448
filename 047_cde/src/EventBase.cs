/*
 * Typed event dispatch: each class declared as EventBase of itself gets its own static subscriber
 * delegate and lock count, because statics of a generic class are separate per closed type.
 * CallSync runs the subscribers of an event object immediately, one at a time through reflection,
 * logging and skipping any that throw.
 */
using System;
using UnityEngine;

/// <summary>
/// Base class for EventBase class
/// </summary>
public abstract class EventBaseParent
{
    public abstract void CallSync();

    /// <summary>
    /// One-element argument array shared by all event types; MakeCall refills it before each
    /// invocation because a handler may dispatch another event that overwrites it.
    /// </summary>
    protected static object[] objectArrayForOptimization = new object[1];
}

/// <summary>
/// Event must be inherted from this class: "public class TestEvent : EventBase<TestEvent> {  }"
/// </summary>
/// <typeparam name="T">Varian of event</typeparam>
public class EventBase<T> : EventBaseParent where T : EventBase<T>
{
    private static Events.EventDelegate<T> events = null;
    private static int LockCount = 0;

    public override void CallSync()
    {
        if (events == null) return;
        // While this event type is dispatching, nested calls for the same type are dropped rather
        // than run.
        if (LockCount > 0) return;

        MakeCall();
    }

    public static void Subscribe(Events.EventDelegate<T> del)
    {
        if (events != null && events.Equals(del))
            return; //already subscribed
        events += del;
    }

    public static void Unsubscribe(Events.EventDelegate<T> del)
    {
        events -= del;
    }

    private void MakeCall()
    {
        LockCount++;
        // A snapshot of the subscribers, so handlers that subscribe or unsubscribe during dispatch
        // do not change this pass.
        var ev = events.GetInvocationList();
        for (int i = 0; i < ev.Length; i++)
        {
            objectArrayForOptimization[0] = this;
            try
            {
                ev[i].Method.Invoke(ev[i].Target, objectArrayForOptimization);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                Debug.Log("EventSystem. Exception \"" + e.InnerException.Message + "\" occurs in invocation event \""
                    + ev[i].Method.Name + "\" for \"" + (ev[i].Target != null ? ev[i].Target.GetType().Name : ev[i].Method.DeclaringType.Name)
                    + "\". Exception occurs in function \"" + e.InnerException.TargetSite.Name
                    + "\" in \"" + e.InnerException.TargetSite.DeclaringType + "\".");
            }
            catch (Exception e)
            {
                Debug.Log("EventSystem. Exception in subscriber invoke: " + e.Message + Environment.NewLine + e.StackTrace);
            }
        }
        LockCount--;
    }
}
