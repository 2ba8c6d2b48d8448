using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Events work is pretty easy. First of all you need to declare an event class, like in <see cref="MouseMove"/> and <see cref="MouseWheel"/> classes, which must subclass from EventBase.
/// After that you may use MyEvent.Subscribe and MyEvent.Unsubscribe methods,  Events.Call and Events.CallSync.
/// </summary>
public class Events
{
    public delegate void EventDelegate<T>(T eventObject) where T : EventBase<T>;

    // objects required to process occured event
    private static List<EventBaseParent> execList = new List<EventBaseParent>();
    /// <summary>
    /// Two lists are swapped each Update, so events queued by handlers during dispatch go into the
    /// fresh list and run on the next Update.
    /// </summary>
    private static List<EventBaseParent> backList = new List<EventBaseParent>();

    public static void Subscribe<T>(EventDelegate<T> del) where T : EventBase<T>
    {
        EventBase<T>.Subscribe(del);
    }

    public static void Unsubscribe<T>(EventDelegate<T> del) where T : EventBase<T>
    {
        EventBase<T>.Unsubscribe(del);
    }

    /// <summary>
    /// Queued only; handlers run on the next Events.Update. Use CallSync to run them at once.
    /// </summary>
    public static void Call<T>(T eventObject) where T : EventBase<T>
    {
        execList.Add(eventObject);
    }

    public static void CallSync<T>(T eventObject) where T : EventBase<T>
    {
        eventObject.CallSync();
    }

    public static void Update()
    {
        // Swapping before the loop means nothing is added to backList while it is being
        // enumerated.
        var lst = execList;
        execList = backList;
        backList = lst;
        foreach (var item in backList)
        {
            item.CallSync();
        }
        backList.Clear();
    }
}
