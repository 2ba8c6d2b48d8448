/*
 * A password field that shows one MaskCharacter per character, so "abc" shows as "***". Masking
 * applies only during Repaint and MouseDown events; other events get the real text.
 */
namespace ui.text
{
    using UnityEngine;

    public class OnelinePasswordField : OnelineField
    {
        public override string VisibleText
        {
            get => PasswordFieldGetStrToShow(_visibleText, MaskCharacter);
            protected set => base.VisibleText = value;
        }

        public char MaskCharacter = '*';

        private static string PasswordFieldGetStrToShow(string password, char maskChar)
        {
            if (string.IsNullOrEmpty(password))
                return password;

            // Reads Event.current, so this getter expects to run during IMGUI event processing.
            // Null or empty text is returned as is.
            if (Event.current.type == EventType.Repaint
                || Event.current.type == EventType.MouseDown)
                return string.Empty.PadRight(password.Length, maskChar);

            return password;
        }
    }
}
