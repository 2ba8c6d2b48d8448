/*
 * A hot key action: a KeyCode, a Priority, and Invoke, which receives the event wrapper.
 */
using vim;
using UnityEngine;

namespace ui.common
{
    public interface IHotKeyAction
    {
        int Priority { get; }
        void Invoke(EventWrapper e);
        KeyCode keyDown { get; }
    }

}
