/*
 * Reports whether a TextBlock's text is cut off. It measures the text with the block's font, size,
 * flow direction, the current thread culture and the block's DPI, wraps it to the block's current
 * width, and returns Visible only when the text overflows.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace SharedGui.Converters;
[Obsolete("Таких вещей не должно быть, это должен быть behavior")]
public class TrimmedTextBlockVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Anything other than a TextBlock counts as not trimmed.
        if (value is not TextBlock textBlock)
            return Visibility.Collapsed;

        var typeface = new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch);

        var formattedText = new FormattedText(
            textBlock.Text,
            Thread.CurrentThread.CurrentCulture,
            textBlock.FlowDirection,
            typeface,
            textBlock.FontSize,
            textBlock.Foreground,
            VisualTreeHelper.GetDpi(textBlock).PixelsPerDip);

        // Wrapping at ActualWidth turns extra lines into extra height. MinWidth above the wrap
        // width catches a single word too wide to fit.
        formattedText.MaxTextWidth = textBlock.ActualWidth;
        return formattedText.Height > textBlock.ActualHeight || formattedText.MinWidth > formattedText.MaxTextWidth
            ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
