/*
 * A multi-line text field where Enter or keypad Enter ends editing: it consumes the event, drops
 * focus, raises enterKeyCallback and returns false. Shift or Ctrl with Enter returns true and is
 * left to normal handling. The visible text is refreshed whenever the field's rect refreshes.
 */
namespace ui.text
{
    using ui.common;
    using UnityEngine;

    public class MultilineField : TextControl
    {
        protected override void Awake()
        {
            base.Awake();
            this.multiline = true;
        }

        protected override void Start()
        {
            base.Start();
            OnRectDidRefresh += RefreshVisibleText;
        }

        protected override bool ProcessKeyDown(EventWrapper currentEvent)
        {
            // When the base returns false, the key is not examined further.
            if (!base.ProcessKeyDown(currentEvent))
            {
                return false;
            }

            if (currentEvent.KeyCode == KeyCode.Return
                || currentEvent.KeyCode == KeyCode.KeypadEnter)
            {
                var e = currentEvent.Modifiers;
                // Either modifier lets Enter through, so it can insert a line break instead of
                // ending editing.
                if (e.HasInt(EventModifiers.Shift) || e.HasInt(EventModifiers.Control))
                {
                    return true;
                }

                currentEvent.Raw.Use();
                this.unFocus();
                this.enterKeyCallback?.Invoke(this);
                return false;
            }

            return true;
        }
    }
}
