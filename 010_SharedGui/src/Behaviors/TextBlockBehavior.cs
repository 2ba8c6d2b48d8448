/*
 * Gives a TextBlock a tooltip with its full text only when that text does not fit its arranged
 * size, rechecked on Loaded and on each size change. The check measures the text with
 * FormattedText, using the block's font and width and a pixels-per-DIP value taken from the main
 * window, and compares the result to the block's actual size.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Xaml.Behaviors;
using vim.AppOp;

namespace SharedGui.Behaviors;

public sealed class TextBlockBehavior : Behavior<TextBlock>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.Loaded      += OnLoaded;
        AssociatedObject.SizeChanged += OnSizeChanged;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.Loaded      -= OnLoaded;
        AssociatedObject.SizeChanged -= OnSizeChanged;
        base.OnDetaching();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        AssociatedObject.ToolTip = (await IsTextTrimmed()) ? AssociatedObject.Text : null;
    }

    private async void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        AssociatedObject.ToolTip = (await IsTextTrimmed()) ? AssociatedObject.Text : null;
    }

    private async Task<bool> IsTextTrimmed()
    {
        // Awaits AsyncUtil's awaiter for SynchronizationContextUI before reading any element
        // properties.
        await AsyncUtil.GetAwaiter(AsyncUtil.SynchronizationContextUI);
        // Before arrange, ActualWidth and ActualHeight are not final, so the text is reported as
        // not trimmed.
        if (!AssociatedObject.IsArrangeValid)
        {
            return false;
        }

        var typeFace = new Typeface(
            AssociatedObject.FontFamily,
            AssociatedObject.FontStyle,
            AssociatedObject.FontWeight,
            AssociatedObject.FontStretch);

        var source = PresentationSource.FromDependencyObject(Application.Current.MainWindow);
        // Without a main window composition target, no DPI is available and the text is treated as
        // fitting.
        if (source?.CompositionTarget == null)
        {
            return false;
        }

        var pixelsPerDip = source.CompositionTarget.TransformToDevice.M11 / 96d;

        var formattedText = new FormattedText(
            AssociatedObject.Text,
            Thread.CurrentThread.CurrentCulture,
            AssociatedObject.FlowDirection,
            typeFace,
            AssociatedObject.FontSize,
            AssociatedObject.Foreground,
            pixelsPerDip)
        {
            MaxTextWidth = AssociatedObject.ActualWidth
        };

        // The text counts as trimmed if wrapping at the width makes it taller than the block, or
        // if its widest unbreakable run is wider than the block.
        return formattedText.Height > AssociatedObject.ActualHeight || formattedText.MinWidth > formattedText.MaxTextWidth;
    }
}
