/*
 * While a tab is visible, switches its window to a given SizeToContent mode; when the tab is
 * hidden, restores the window's earlier mode and size. The window is found when the tab loads, and
 * visibility tracking starts only then, so visibility changes before loading are ignored.
 */
using System.Windows;

namespace BribeRo.Tabs.Overrides
{
    public class SizeToContentTabOverride
    {
        private Window parentWindow;
        private readonly FrameworkElement tab;
        private Size defaultSize;
        private SizeToContent defaultSizeToContent;
        private readonly SizeToContent targetSizeToContent;

        private SizeToContentTabOverride(FrameworkElement tab, SizeToContent targetSizeToContent)
        {
            this.tab = tab;
            this.targetSizeToContent = targetSizeToContent;
            tab.Loaded += EnlargeTab_OnLoaded;
        }

        private void EnlargeTab_OnLoaded(object sender, RoutedEventArgs e)
        {
            parentWindow = Window.GetWindow(tab);
            tab.IsVisibleChanged += ActualizeTabResizability;
        }

        private void ActualizeTabResizability(object sender, DependencyPropertyChangedEventArgs args)
        {
            // No window was found for the tab, so there is nothing to adjust.
            if (parentWindow == null)
            {
                return;
            }

            if ((bool)args.NewValue)
            {
                // Mode and size are saved before the target mode is applied, because applying
                // SizeToContent can resize the window.
                defaultSizeToContent = parentWindow.SizeToContent;
                defaultSize = new Size(parentWindow.Width, parentWindow.Height);
                parentWindow.SizeToContent = targetSizeToContent;
            }
            else
            {
                parentWindow.SizeToContent = defaultSizeToContent;
                parentWindow.Width = defaultSize.Width;
                parentWindow.Height = defaultSize.Height;
            }
        }

        public static SizeToContentTabOverride ApplyTo(FrameworkElement tab, SizeToContent targetSizeToContent)
        {
            return new SizeToContentTabOverride(tab, targetSizeToContent);
        }
    }
}
