/*
 * Takes the text field from its own game object and also pushes the label color into the field's
 * DefaultTextColor before the base color handling.
 */
namespace ui.text
{
    using UnityEngine;

    [RequireComponent(typeof(TextControl))]
    public sealed class InputFieldStyleController : FocusedStyleController
    {
        protected override void Initialize()
        {
            // Must come before base.Initialize, which subscribes to focus only when inputField is
            // non-null.
            inputField = GetComponent<TextControl>();
            base.Initialize();
        }
    
        protected override void SetColor(Color labelColor, Color backgroundColor)
        {
            if (inputField != null)
            {
                inputField.DefaultTextColor = labelColor;
            }
    
            base.SetColor(labelColor, backgroundColor);
        }
    }
}
