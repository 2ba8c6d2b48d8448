/*
 * Collects IGestureHandler instances, each tagged with a Priority, and returns them as an ordered
 * list. TryAddHandler appends a handler and marks the set dirty. ToList sorts only when the set is
 * dirty, by descending priority value, so HoverNoneHandler (4) comes first and AboveMenu (-1)
 * last. Subscribers to OnHandlerChanged hear of each addition unless the caller or
 * CanCallOnChanged suppresses the event. Dispose clears the handlers but keeps the event's
 * subscribers.
 */
using System;
using System.Collections.Generic;

public class GestureHandlersBuilder : IDisposable
{
    public enum Priority
    {
        Blocker = 0,
        PanelBlocker = 1,
        Layout = 2,
        Panel = 3,
        HoverNoneHandler = 4,

        // A popup over a menu: checked before the menus' blockers.
        AboveMenu = -1,

        // The names the panels and popups use: the gesture system asks the last handler of the
        // list first, so Highest is Blocker and Lowest is HoverNoneHandler.
        Highest = Blocker, TOP_LEVEL = Blocker,
        High = PanelBlocker, MouseOverAreasTransparrentOrHigher = PanelBlocker,
        MIDDLE = Layout, NotSelectedAreOrHigher = Layout,
        Default = Panel, SelectedAreasOrHigher = Panel,
        Lowest = HoverNoneHandler, INFINITELY_LOW = HoverNoneHandler,
    }

    /// <summary>
    /// Global switch: while it is false, no change event fires, even for additions that ask for
    /// one.
    /// </summary>
    public bool CanCallOnChanged = true;

    private List<Wrapper> wrappers = new List<Wrapper>();
    bool isDirty;
    public event Action OnHandlerChanged;

    public void TryAddHandler(IGestureHandler handler, Priority priority = Priority.Panel, bool callOnChanged = true)
    {
        // A null handler is ignored: the set is not marked dirty and no change event fires.
        if (handler != null)
        {
            var wrap = new Wrapper { handler = handler, priority = priority };
            wrappers.Add(wrap);
            isDirty = true;
            if (callOnChanged)
            {
                CallOnChange();
            }
        }
    }

    void CallOnChange()
    {
        if (CanCallOnChanged)
        {
            OnHandlerChanged?.Invoke();
        }
    }

    public List<IGestureHandler> ToList()
    {
        if (isDirty)
        {
            isDirty = false;
            // List.Sort is not stable, so handlers that share a priority have no guaranteed order
            // relative to each other. For example, a Panel (3) handler and a Blocker (0) handler
            // come out with the Panel handler first. Each call returns a new list.
            wrappers.Sort((a, b) => b.priority.CompareTo(a.priority));
        }
        var list = new List<IGestureHandler>();
        foreach (var item in wrappers)
        {
            list.Add(item.handler);
        }

        return list;
    }

    public void Dispose()
    {
        wrappers.Clear();
    }

    struct Wrapper
    {
        public IGestureHandler handler;
        public Priority priority;
    }
}
