/*
 * Defines an attached property that puts one Inline object into a TextBlock in place of its
 * current inlines.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace BribeRo
{
    public static class TextBlockEx
    {
        /// <summary>
        /// Changes go to OnFormattedTextChanged, which is where the TextBlock is actually updated.
        /// </summary>
        public static readonly DependencyProperty FormattedTextProperty = DependencyProperty.RegisterAttached("FormattedText", typeof(Inline), typeof(TextBlockEx),new PropertyMetadata(null,OnFormattedTextChanged));

        public static Inline GetFormattedText(DependencyObject obj)
        {
            return (Inline) obj.GetValue(FormattedTextProperty);
        }

        public static void SetFormattedText(DependencyObject obj, Inline value)
        {
            obj.SetValue(FormattedTextProperty, value);
        }
        
        private static void OnFormattedTextChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // On any other kind of element, the value is stored but has no effect.
            if (o is not TextBlock textBlock)
            {
                return;
            }

            // A null value clears the block. A non-null value replaces the inlines
            // already present.
            if (e.NewValue == null)
            {
                textBlock.Inlines.Clear();
                return;
            }

            textBlock.Inlines.Clear();
            textBlock.Inlines.Add((Inline)e.NewValue);
        }
    }
}
