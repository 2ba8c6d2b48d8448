/*
 * A single-line text field where Enter or keypad Enter always consumes the event, drops focus,
 * raises enterKeyCallback and returns false. Other keys return true whenever the base accepts
 * them.
 */
namespace ui.text
{
    using ui.common;
    using UnityEngine;

    public class OnelineField : TextControl
    {
        protected override void Awake()
        {
            base.Awake();
            this.multiline = false;
        }

        protected override bool ProcessKeyDown(EventWrapper currentEvent)
        {
            if (!base.ProcessKeyDown(currentEvent))
            {
                return false;
            }

            if (currentEvent.KeyCode == KeyCode.Return
                || currentEvent.KeyCode == KeyCode.KeypadEnter)
            {
                currentEvent.Raw.Use();
                this.unFocus();
                this.enterKeyCallback?.Invoke(this);
                return false;
            }

            return true;
        }
    }
}
