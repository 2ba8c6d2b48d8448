/*
 * Restores a window's size when a resizable tab is hidden. Each override waits for its tab to
 * load, finds the tab's window and then tracks the tab's visibility. A static per-window counter
 * keeps count of the tabs shown, and the saved size is put back once that count drops to zero.
 */
using System.Collections.Generic;
using System.Windows;

namespace BribeRo.Tabs.Overrides
{
    public class ResizableTabOverride
    {
        /// <summary>
        /// Shared by all instances and keyed by window.
        /// </summary>
        private static readonly Dictionary<Window, int> Counter = new Dictionary<Window, int>();

        private Window parentWindow;
        private readonly FrameworkElement tab;
        private Size defaultSize;

        private ResizableTabOverride(FrameworkElement tab)
        {
            this.tab = tab;
            tab.Loaded += ResizableTab_OnLoaded;
        }

        private void ResizableTab_OnLoaded(object sender, RoutedEventArgs e)
        {
            parentWindow = Window.GetWindow(tab);
            tab.IsVisibleChanged += ActualizeTabResizability;
        }

        private void ActualizeTabResizability(object sender, DependencyPropertyChangedEventArgs args)
        {
            if (parentWindow == null)
            {
                return;
            }

            if (!Counter.ContainsKey(parentWindow))
            {
                Counter[parentWindow] = 0;
            }

            // Showing tab A on a fresh window raises the count to 1, and A saves the current size.
            // Hiding A brings the count back to 0 and restores that size.
            if ((bool)args.NewValue)
            {
                if (++Counter[parentWindow] >= 0)
                {
                    defaultSize = new Size(parentWindow.Width, parentWindow.Height);
                }
            } 
            else 
            {
                if (--Counter[parentWindow] <= 0)
                {
                    parentWindow.Width = defaultSize.Width;
                    parentWindow.Height = defaultSize.Height;
                }
            }
        }

        public static ResizableTabOverride ApplyTo(FrameworkElement tab)
        {
            return new ResizableTabOverride(tab);
        }
    }
}
