/*
 * Shortens a TextBlock's text in the middle with "…" when it exceeds an estimated width, and puts
 * the full text in the tooltip. Trimming runs when IsEnabled changes and on every size change
 * while it is enabled. The first text seen is kept in _originalText, so later trims always start
 * from the full text, not from an already shortened one.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;
using SharedGui.Extensions;

namespace SharedGui.Behaviors;

public sealed class MiddleTrimTextBehavior : Behavior<TextBlock>
{
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register(
        nameof(IsEnabled),
        typeof(bool),
        typeof(MiddleTrimTextBehavior),
        new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Captured once on the first trim and reused for all later trims.
    /// </summary>
    private string? _originalText;

    public bool IsEnabled
    {
        get => (bool)GetValue(IsEnabledProperty);
        set => SetValue(IsEnabledProperty, value);
    }

    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.SizeChanged += OnSizeChanged;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.SizeChanged -= OnSizeChanged;
        base.OnDetaching();
    }

    private void ApplyTextTrimming()
    {
        _originalText ??= AssociatedObject.Text;
        if (string.IsNullOrEmpty(_originalText))
        {
            return;
        }

        AssociatedObject.UpdateLayout();

        // Assumes each character is about half the font size wide, minus 5 as margin. Example:
        // width 200 and FontSize 14 give 200 / 7 − 5 = 23 characters.
        var maxLength = (int)GetMaxWidth() / (int)(0.5d * AssociatedObject.FontSize) - 5;
        // Text that fits, or a width allowing fewer than 2 characters, is left unchanged.
        if (_originalText.Length <= maxLength || maxLength < 2)
        {
            return;
        }

        var maxCharsPerRow = maxLength / 2;
        // With 23 allowed and a 40-character text, half is 11: the first 10 characters, "…" and
        // the last 11 give 22.
        var trimmedText    = _originalText[..(maxCharsPerRow - 1)] + "…" + _originalText[^maxCharsPerRow..];

        AssociatedObject.ToolTip = _originalText;
        AssociatedObject.Text    = trimmedText;
    }

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not MiddleTrimTextBehavior behavior || behavior.AssociatedObject == null)
        {
            return;
        }

        behavior.ApplyTextTrimming();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is TextBlock && IsEnabled)
        {
            ApplyTextTrimming();
        }
    }

    private double GetMaxWidth()
    {
        // Uses the nearest FrameworkElement ancestor. In a Grid with columns, it takes the width
        // of the TextBlock's own column, otherwise the parent's width. Without a parent, it falls
        // back to the TextBlock's own width.
        var parent = AssociatedObject.FindVisualParent<FrameworkElement>();
        switch (parent)
        {
            case Grid grid:
                return grid.ColumnDefinitions.Any()
                    ? grid.ColumnDefinitions[Grid.GetColumn(AssociatedObject)].ActualWidth
                    : grid.ActualWidth;
            default:
                return parent?.ActualWidth ?? AssociatedObject.ActualWidth;
        }
    }
}
