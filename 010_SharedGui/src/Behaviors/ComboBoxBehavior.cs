/*
 * Attaches to a ComboBox so that a mouse wheel over its closed drop-down scrolls the ScrollViewer
 * returned by FindVisualParent instead. It also makes a Button named PART_InfoButton in its
 * template, if there is one, call ShowHelpDialog when clicked. The wheel handler is added in
 * OnAttached and removed in OnDetaching, while the button is hooked on the first Loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;
using SharedGui.Extensions;

namespace SharedGui.Behaviors
{
    public sealed class ComboBoxBehavior : Behavior<ComboBox>
    {
        protected override void OnAttached()
        {
            base.OnAttached();

            AssociatedObject.PreviewMouseWheel += OnPreviewMouseWheel;

            AssociatedObject.Loaded += AssociatedObject_OnLoaded;
        }

        protected override void OnDetaching()
        {
            AssociatedObject.PreviewMouseWheel -= OnPreviewMouseWheel;

            base.OnDetaching();
        }

        private void AssociatedObject_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unhooks itself first so the Click handler is added only once, even if the ComboBox
            // is loaded again later.
            AssociatedObject.Loaded -= AssociatedObject_OnLoaded;

            if (!(AssociatedObject.Template.FindName("PART_InfoButton", AssociatedObject) is Button button))
            {
                return;
            }

            button.Click += InfoButton_OnClick;
        }

        private void InfoButton_OnClick(object o, RoutedEventArgs routedEventArgs)
        {
            AssociatedObject.ShowHelpDialog();
        }

        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!(sender is ComboBox comboBox))
            {
                return;
            }

            if (comboBox.IsDropDownOpen)
            {
                return;
            }

            var parent = AssociatedObject.FindVisualParent<ScrollViewer>();

            var scrollArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = parent
            };

            parent?.RaiseEvent(scrollArg);

            // Marking the original event handled keeps the closed ComboBox from reacting to the
            // wheel, and this happens even when no ScrollViewer was found.
            e.Handled = true;
        }
    }
}
