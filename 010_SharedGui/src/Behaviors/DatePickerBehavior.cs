/*
 * Shows a DatePicker's selected date in its text box in the long format "dddd, dd MMMM yyyy" in
 * the current UI culture, rewritten on each date change and on focus loss. A mouse release on the
 * text box opens the calendar drop-down. That mouse hook needs the template's text box, so it is
 * attached once after Loaded, or on the first visibility change if the picker is hidden when
 * loaded.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Xaml.Behaviors;
using SharedGui.Extensions;

namespace SharedGui.Behaviors;

public sealed class DatePickerBehavior : Behavior<DatePicker>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.SelectedDateChanged += OnSelectedDateChanged;
        AssociatedObject.LostFocus           += OnLostFocus;
        AssociatedObject.Loaded              += OnLoaded;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.SelectedDateChanged -= OnSelectedDateChanged;
        AssociatedObject.LostFocus           -= OnLostFocus;
        // The mouse handler sits on the template's text box, not the picker, so the box is located
        // again to remove it.
        var textBox = AssociatedObject.FindVisualChild<DatePickerTextBox>();
        if (textBox != null)
        {
            textBox.PreviewMouseUp -= OnMouseLeftButtonUp;
        }
        base.OnDetaching();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing makes the setup run only once per attachment.
        AssociatedObject.Loaded -= OnLoaded;
        if (!AssociatedObject.IsVisible)
        {
            AssociatedObject.IsVisibleChanged += OnIsVisibleChanged;
        }
        else
        {
            SubscribeOnMouseEvent();
        }
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        AssociatedObject.IsVisibleChanged -= OnIsVisibleChanged;
        SubscribeOnMouseEvent();
    }

    private void OnMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        AssociatedObject.IsDropDownOpen = true;
    }

    private void OnLostFocus(object sender, RoutedEventArgs e)
    {
        SetLongFormatDate();
    }

    private void OnSelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        SetLongFormatDate();
    }

    private void SubscribeOnMouseEvent()
    {
        // Forcing layout applies the template so the text box exists in the visual tree before it
        // is searched for.
        AssociatedObject.UpdateLayout();
        var textBox = AssociatedObject.FindVisualChild<DatePickerTextBox>();
        if (textBox != null)
        {
            textBox.PreviewMouseUp += OnMouseLeftButtonUp;
        }
    }

    private void SetLongFormatDate()
    {
        var textBox = AssociatedObject.FindVisualChild<DatePickerTextBox>();
        if (textBox == null)
        {
            return;
        }

        // With no selected date, the box is cleared to an empty string.
        textBox.Text = AssociatedObject.SelectedDate?.ToString("dddd, dd MMMM yyyy", CultureInfo.CurrentUICulture) ?? string.Empty;
    }
}
