/*
 * Turns queued hotkey requests into actions once per input pass. Callers queue an IHotKeyAction
 * with a snapshot EventWrapper through QueueAction, and the queue is a SortedList ordered by
 * descending Priority. When the input system calls Consume, ProcessEvents logs the queue, invokes
 * each queued action whose key is down in the supplied input data, and then empties the queue, so
 * a request lasts for a single Consume call. HotKeyDescriptor separately checks whether an exact
 * key combination is held, using Unity's Input.
 */
using System;
using UnityEngine;
using input2;
using System.Collections.Generic;
using UI;
using aux;

namespace ui.common
{
    public class EventWrapper
    {
        public Event Raw { get; private set; }
        public EventType Type { get; private set; }
        public Vector2 Position { get; private set; }
        public KeyCode KeyCode { get; private set; }
        public EventModifiers Modifiers { get; private set; }
        public int ClickCount { get; private set; }
        public char Character { get; private set; }

        public EventWrapper(Event raw)
        {
            // Unity's Event copy constructor makes a snapshot, so the wrapper keeps these values
            // even after the source event is reused or changed.
            Raw = new Event(raw);
            Type = raw.type;
            Position = raw.mousePosition;
            KeyCode = raw.keyCode;
            Modifiers = raw.modifiers;
            ClickCount = raw.clickCount;
            Character = raw.character;
        }

        public override string ToString()
        {
            return $"EventWrapper:" +
                   $"\n  Type: {Type}" +
                   $"\n  KeyCode: {KeyCode}" +
                   $"\n  Position: {Position}" +
                   $"\n  Modifiers: {Modifiers}" +
                   $"\n  ClickCount: {ClickCount}" +
                   $"\n  Character: {Character}";
        }
    }

    public sealed class ActionHotKeyWrapper : IHotKeyAction
    {
        public int Priority { get; }
        public KeyCode keyDown { get; }
        private readonly string name;
        private readonly Action action;

        public ActionHotKeyWrapper(string name, KeyCode keyDown, int priority, Action action)
        {
            this.name = name;
            this.Priority = priority;
            this.keyDown = keyDown;
            this.action = action;
        }

        /// <summary>
        /// The event data is ignored; only the stored delegate runs, and a null delegate does
        /// nothing.
        /// </summary>
        public void Invoke(EventWrapper e)
        {
            action?.Invoke();
        }

        public override string ToString()
        {
            return string.Format($"name: {name}, priority: {Priority}");
        }
    }

    [System.Serializable]
    public sealed class HotKeyDescriptor
    {
        public KeyCode key;
        public KeyCode modifier1;
        public KeyCode modifier2;
        public bool IsAssign => key != KeyCode.None;
        /// <summary>
        /// Counts the assigned slots, e.g. key S with modifier1 LeftControl and modifier2 None
        /// gives 2.
        /// </summary>
        public int NumberOfKeys
        {
            get
            {
                int output = 0;
                if (key != KeyCode.None) output++;
                if (modifier1 != KeyCode.None) output++;
                if (modifier2 != KeyCode.None) output++;
                return output;
            }
        }

        public static bool CheckIfIsActivated(HotKeyDescriptor descriptor)
        {
            if (!descriptor.IsAssign) return false;
            // KeysCounter.count must equal the slot count exactly, so for the example above only a
            // count of 2 passes.
            if (KeysCounter.count != descriptor.NumberOfKeys) return false;
            if (!Input.GetKey(descriptor.key)) return false;
            // Empty modifier slots are skipped rather than passed to Input.GetKey.
            if (descriptor.modifier1 != KeyCode.None && !Input.GetKey(descriptor.modifier1)) return false;
            if (descriptor.modifier2 != KeyCode.None && !Input.GetKey(descriptor.modifier2)) return false;
            return true;
        }
    }

    public sealed class HotkeysController : MonoBehaviour, IToggleConsumer, IConsumer
    {
        public void QueueAction(IHotKeyAction action, EventWrapper eventWrapper)
        {
            // The comparer decides membership, so any action with the same Priority as one already
            // queued counts as present, and this request is dropped.
            if (actions.ContainsKey(action))
            {
                return;
            }
            
            actions.Add(action, eventWrapper);
        }

        private SortedList<IHotKeyAction, EventWrapper> actions = new(new HotKeyActionComparer());

        private class HotKeyActionComparer : IComparer<IHotKeyAction>
        {
            /// <summary>
            /// The arguments are swapped so a higher Priority sorts first: a priority 10 action
            /// comes before a priority 5 one, and index 0 holds the highest.
            /// </summary>
            public int Compare(IHotKeyAction x, IHotKeyAction y) => CompareImpl(y, x);
            
            private int CompareImpl(IHotKeyAction x, IHotKeyAction y)
            {
                if (x == null && y == null) return 0;
                if (x == null) return -1;
                if (y == null) return 1;
                return x.Priority.CompareTo(y.Priority);
            }
        }

        public static HotkeysController Instance => Singleton<HotkeysController>.Instance;
        public static HotkeysController Initialize()
        {
            return Instance;
        }
        
        bool IToggleConsumer.IsActive => true;

        void IConsumer.Consume(IReusableData inputData)
        {
            ProcessEvents(inputData);
        }

        void IConsumer.Fill(Input2Log log)
        {
        }

        private void ProcessEvents(IReusableData inputData)
        {
            // With nothing queued there is no log and no work.
            if(actions.Count == 0) return;
            
            var log = $"hotkeys controller, frame: {Time.frameCount}" +
                      $", activated elements: {actions.Count}" +
                      $", {Event.current?.ToString()}";
            for (int i = 0; i < actions.Count; i++)
            {
                var action = actions.Keys[i];
                log += $"\n    {(i == 0 ? " - IS ACTIVE" : " - will ignored")}: {action}";
            }
            Debug.Log(log);
            
            for (int i = 0; i < actions.Keys.Count; i++)
            {
                var action = actions.Keys[i];
                // Actions are tried from highest to lowest priority, and every one whose key
                // reports down in this input data runs; the input data is consumed before each
                // such call.
                if (inputData.IsKeyDown(action.keyDown))
                {
                    inputData.ConsumeAllData();
                    var eventData = actions[action];

                    action.Invoke(eventData);
                }
            }
            
            // Clearing drops requests whose key was not down, so they must be queued again before
            // the next Consume.
            actions.Clear();
        }
    }
}
