/*
 * An input field that lets an outside callback supply the keyboard and command events for each
 * selected-update step. When the callback returns events and the field is focused, those events
 * replace the base InputField handling. Otherwise the base handling runs as usual.
 */
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public sealed class ExtendableInputField : InputField
    {
        public Func<BaseEventData, IList<Event>> OnUpdateSelectedExternal;

        public override void OnUpdateSelected(BaseEventData eventData)
        {
            if (ProceedsUpdateEvent(eventData)) return;

            base.OnUpdateSelected(eventData);
        }

        /// <summary>
        /// Returns true only when it handled the external events, and then marks the event data
        /// used. A null callback, a null or empty list, or an unfocused field returns false, so the
        /// base handler runs instead.
        /// </summary>
        bool ProceedsUpdateEvent(BaseEventData eventData)
        {
            var events = OnUpdateSelectedExternal?.Invoke(eventData);
            if (events == null || events.Count == 0) return false;
            if (isFocused == false) return false;

            var updateLabel = false;
            for (var i = 0; i < events.Count; i++)
            {
                var evt = events[i];
                if (evt.type == EventType.Used) continue;

                if (evt.rawType == EventType.KeyDown)
                {
                    updateLabel = true;
                    var des = KeyPressed(evt);
                    // When KeyPressed reports Finish, the field is deactivated and the remaining
                    // events in the list are skipped.
                    if (des == EditState.Finish)
                    {
                        DeactivateInputField();
                        break;
                    }
                }
                if ((evt.type == EventType.ValidateCommand || evt.type == EventType.ExecuteCommand) && evt.commandName == "SelectAll")
                {
                    SelectAll();
                    updateLabel = true;
                }
            }

            if (updateLabel) UpdateLabel();
            eventData.Use();
            return true;
        }
    }
}
