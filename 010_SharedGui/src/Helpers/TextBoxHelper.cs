/*
 * Attached TripleClickSelectAll flag that, set to true on a TextBox, selects all of its text on a
 * triple left click; setting it back to false removes the handler, and other element types are
 * ignored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SharedGui.Helpers
{
    public class TextBoxHelper
    {
        public static readonly DependencyProperty TripleClickSelectAllProperty = DependencyProperty.RegisterAttached(
            "TripleClickSelectAll", typeof(bool),
            typeof(TextBoxHelper), new PropertyMetadata(false, TripleClickSelectAll_OnChanged));

        public static void SetTripleClickSelectAll(DependencyObject element, bool value)
        {
            element.SetValue(TripleClickSelectAllProperty, value);
        }

        public static bool GetTripleClickSelectAll(DependencyObject element)
        {
            return (bool) element.GetValue(TripleClickSelectAllProperty);
        }

        private static void TripleClickSelectAll_OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is TextBox target)) {return;}

            // The callback runs only when the value changes, so each false-to-true change adds the
            // handler once.
            if (e.NewValue is bool v && v)
                target.PreviewMouseLeftButtonDown += TextBox_OnMouseDown;
            else
                target.PreviewMouseLeftButtonDown -= TextBox_OnMouseDown;
        }

        private static void TextBox_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is TextBox tb)) {return;}

            // ClickCount counts rapid successive clicks, so 3 marks the third one.
            if (e.ClickCount == 3)
                tb.SelectAll();
        }
    }
}
