/*
 * Slides panels open and shut, fades a disabling overlay in and out, and animates any double
 * dependency property from its current value, each over 0.2 seconds. ShowPanel animates Width
 * between 0 and 256 and ShowDisable animates Opacity between 0 and 0.7. Each one sets Visible
 * before the animation starts and Collapsed when a hide ends. The Completed handlers write the end
 * value as the local value. That value then stays after a CancelAnimation call removes the
 * animation.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace BribeRo
{
    public static class AnimationHelper
    {
        /// <summary>
        /// Length in seconds shared by all three animations.
        /// </summary>
        private const double Duration = 0.2;

        public static void ShowPanel(FrameworkElement panel, bool show, EventHandler completedEvent = null)
        {
            // Removes any running Width animation first, so that an interrupted show or hide
            // starts over from its own From value.
            CancelAnimationPanel(panel);
            var animatableProperty = FrameworkElement.WidthProperty;

            var animation = new DoubleAnimation()
            {
                From = show ? 0 : 256, 
                To = show ? 256 : 0,
                Duration = TimeSpan.FromSeconds(Duration),
            };

            animation.Completed += (sender, e) =>
                                   {
                                       // By default the animation keeps holding To after it ends.
                                       // Storing To locally as well keeps the width if the
                                       // animation is later removed.
                                       panel.SetValue(animatableProperty, animation.To);
                                       if (!show)
                                       {
                                           panel.Visibility = Visibility.Collapsed;
                                       }

                                       completedEvent?.Invoke(sender, e);
                                   };
            
            // Setting From before making the panel visible stops a shown panel from flashing at
            // its old width before the first frame.
            panel.SetValue(animatableProperty, animation.From);

            if (show)
            {
                panel.Visibility = Visibility.Visible;
            }

            animation.Freeze();
            panel.BeginAnimation(animatableProperty, animation);
        }

        public static void CancelAnimationPanel(FrameworkElement panel)
        {
            var animatableProperty = FrameworkElement.WidthProperty;
            panel.BeginAnimation(animatableProperty, null);
        }

        /// <summary>
        /// Disabling fades the element up to 0.7 opacity. Enabling fades it to 0 and then collapses
        /// it, so it stops covering the content beneath.
        /// </summary>
        public static void ShowDisable(FrameworkElement panel, bool disable)
        {
            var animatableProperty = UIElement.OpacityProperty;

            var animation = new DoubleAnimation()
            {
                From = disable ? 0 : 0.7,
                To = disable ? 0.7 : 0,
                Duration = TimeSpan.FromSeconds(Duration)
            };

            animation.Completed += (_, _) =>
                                   {
                                       panel.SetValue(animatableProperty, animation.To);
                                       if (!disable)
                                       {
                                           panel.Visibility = Visibility.Collapsed;
                                       }
                                   };
            
            panel.SetValue(animatableProperty, animation.From);

            if (disable)
            {
                panel.Visibility = Visibility.Visible;
            }

            animation.Freeze();
            panel.BeginAnimation(animatableProperty, animation);
        }

        public static void StartAnimation(UIElement animatableElement, DependencyProperty dependencyProperty, double toValue, EventHandler completedEvent)
        {
            // The start value is read from the element, so a new call continues from wherever an
            // interrupted animation left the property.
            var fromValue = (double)animatableElement.GetValue(dependencyProperty);
            var animation = new DoubleAnimation()
            {
                From = fromValue, 
                To = toValue,
                Duration = TimeSpan.FromSeconds(Duration)
            };

            animation.Completed += (sender, e) =>
            {
                // The value read here is the held animated end value. Writing it locally keeps it
                // after the animation is cleared.
                animatableElement.SetValue(dependencyProperty, animatableElement.GetValue(dependencyProperty));
                completedEvent?.Invoke(sender, e);
            };

            animation.Freeze();
            animatableElement.BeginAnimation(dependencyProperty, animation);
        }

        public static void CancelAnimation(UIElement animatableElement, DependencyProperty dependencyProperty)
        {
            // Passing null removes the animation, and the property goes back to its local or base
            // value.
            animatableElement.BeginAnimation(dependencyProperty, null);
        }
    }
}
