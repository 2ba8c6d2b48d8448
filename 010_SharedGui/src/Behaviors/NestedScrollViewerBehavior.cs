/*
 * Lets the mouse wheel scroll an inner ScrollViewer until it reaches its top or bottom, then hands
 * the wheel to the enclosing ScrollViewer. On each preview wheel event, if the vertical bar is
 * shown and can move in the wheel direction, a MouseWheel event is raised on the viewer itself and
 * the preview is marked handled. Otherwise, a MouseWheel event is raised on the nearest
 * ScrollViewer ancestor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;
using SharedGui.Extensions;

namespace SharedGui.Behaviors;

public sealed class NestedScrollViewerBehavior : Behavior<ScrollViewer>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject.PreviewMouseWheel += OnPreviewMouseWheel;
    }

    protected override void OnDetaching()
    {
        AssociatedObject.PreviewMouseWheel -= OnPreviewMouseWheel;
        base.OnDetaching();
    }

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // A negative Delta means scrolling down and needs room below the offset. A positive Delta
        // means scrolling up and needs an offset above 0.
        if (AssociatedObject.ComputedVerticalScrollBarVisibility != Visibility.Collapsed) {
            // Scrolling down or up
            if (e.Delta < 0 && AssociatedObject.VerticalOffset < AssociatedObject.ScrollableHeight ||
                e.Delta > 0 && AssociatedObject.VerticalOffset > 0) {
                {
                    var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) {
                        RoutedEvent = UIElement.MouseWheelEvent,
                        Source = AssociatedObject
                    };
                    AssociatedObject.RaiseEvent(eventArg);
                }

                e.Handled = true;
                return;
            }
        }
        // If there is no ancestor ScrollViewer, nothing is raised. The preview is not marked
        // handled on this path, so the normal wheel event still proceeds.
        var nestedScrollViewer = AssociatedObject.FindVisualParent<ScrollViewer>();
        var eventArgs = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = nestedScrollViewer
        };
        nestedScrollViewer?.RaiseEvent(eventArgs);
    }
}
