/*
 * Provides extension helpers: null-safe tag and watcher lists for Marker, a depth-first search of
 * the visual tree for the first descendant of a type, and a measure of how much of an element's
 * height lies inside a container.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using vim;

namespace BribeRo
{
    // this file contains dependency on other visual elements, 
    // so it must be linked in each executable in a different way
    public static class TypeHelper
    {
        /// <summary>
        /// Returns the marker's own list when present, so changes affect the marker. Otherwise it
        /// returns a new, detached empty list.
        /// </summary>
        public static List<string> notNullTags(this Marker m)
        {
            if (m.Tags != null)
                return m.Tags;
            return new List<string>();
        }

        public static List<string> notNullWatchers(this Marker m)
        {
            if (m.Watchers != null)
                return m.Watchers;
            return new List<string>();
        }

        // note: it works only within scope of a user control
        public static T? GetVisualChild<T>(this DependencyObject referenceVisual) where T : DependencyObject
        {
            // Searches depth-first in pre-order and returns the first match, or null when no
            // descendant has type T.
            DependencyObject? child = null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(referenceVisual); i++)
            {
                child = VisualTreeHelper.GetChild(referenceVisual, i);
                if (child != null && child is T)
                    break;

                else if (child != null)
                {
                    child = GetVisualChild<T>(child);
                    if (child != null && child is T)
                        break;
                }
            }
            return child as T;
        }


        /// <summary>
        /// Returns -1 when the element is null, not visible, or outside the container. Otherwise it
        /// returns the overlapping height, truncated: an element 100 tall whose top sits at y = -30
        /// yields 70. TransformToAncestor throws if container is not an ancestor of the element.
        /// </summary>
        public static int UserVisible(this UIElement element, FrameworkElement container)
        {
            if (element == null || !element.IsVisible)
                return -1;

            Rect bounds = element.TransformToAncestor(container).TransformBounds(new Rect(0.0, 0.0, element.RenderSize.Width, element.RenderSize.Height));
            Rect rect = new Rect(0.0, 0.0, container.ActualWidth, container.ActualHeight);
            Rect rectangle = Rect.Intersect(bounds, rect);
            if (rectangle == Rect.Empty)
                return -1;

            return (int)rectangle.Height;
        }

    }
}
