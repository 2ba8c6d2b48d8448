using System;
using UnityEngine;

#if REPEAT_OF_047_ICHANGEEVENTHOLDER // repeat of IChangeEventHolder in 047_cde/src/IChangeEventHolder.cs
public interface IChangeEventHolder
{
    public event Action OnChanged;
}
#endif

/// <summary>
/// Merges a burst of OnChanged events into one event that fires once no event has arrived for more
/// than the given number of seconds. Tick must be called to deliver it.
/// </summary>
public class EventStackDelayer : IChangeEventHolder
{
    float eventsDeltaSeconds;
    IChangeEventHolder eventHolder;
    DateTime? lastEventDate;
    public event Action OnChanged;
    public EventStackDelayer(float stackEventsForXSeconds, IChangeEventHolder eventHolder)
    {
        eventsDeltaSeconds = stackEventsForXSeconds;
        this.eventHolder = eventHolder;
        eventHolder.OnChanged += EventHolder_OnChanged;
    }

    private void EventHolder_OnChanged()
    {
        // Every event restarts the quiet period, so a constant stream of events keeps delaying
        // delivery.
        lastEventDate = DateTime.Now;
    }

    public void Tick()
    {
        if (lastEventDate != null)
        {
            if ((DateTime.Now - lastEventDate.Value).TotalSeconds > eventsDeltaSeconds)
            {
                lastEventDate = null;
                OnChanged?.Invoke();
            }
        }
    }
}
