/*
 * Picks style state 1 while the input field has focus and 0 otherwise, polling focus every Update.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui6.styles
{
    public sealed class InputFieldStyleController6 : BaseMultiStateStyleController6
    {
        private bool _isFocused;
        private bool IsFocused
        {
            get => _isFocused;
            set
            {
                // Refreshes only on an actual focus change, so polling each frame does not repaint
                // each frame.
                if (_isFocused == value) return;
                _isFocused = value;
                Refresh();
            }
        }

        private InputField inputField;

        protected override int State => IsFocused ? 1 : 0;

        protected override void AdditionalInit()
        {
            inputField = thisButton as InputField;
        }

        protected override void Update()
        {
            // While the field is not visible, neither focus polling nor the base Update runs.
            if (!inputField.IsVisible()) return;
            IsFocused = inputField.isFocused;
            
            base.Update();
        }
    }
}
