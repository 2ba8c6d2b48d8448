/*
 * A Button with no members of its own; only its default style key is redirected, so the theme can
 * give it a separate style.
 */
using System.Windows;
using System.Windows.Controls;

namespace SharedGui.CustomControls
{
    public class InlineTextButton : Button
    {
        static InlineTextButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(InlineTextButton),
                new FrameworkPropertyMetadata(typeof(InlineTextButton)));
        }   
    }
}
