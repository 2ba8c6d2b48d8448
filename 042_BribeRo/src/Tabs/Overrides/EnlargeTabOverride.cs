/*
 * Makes the tab's host window grow to a fixed size while the tab is visible, keeping the window
 * centred. ApplyTo hooks Loaded. On load, the host window is found and the tab's visibility
 * changes are watched. Becoming visible records the current size, applies the target size and
 * moves the window up and left by half the growth. Hiding shifts the window back using the
 * recorded size, and width and height are left unchanged.
 */
using System.Windows;

namespace BribeRo.Tabs.Overrides;

public class EnlargeTabOverride
{
    private Window parentWindow;
    private readonly FrameworkElement tab;
    private Size defaultSize;
    private readonly Size targetSize;

    private EnlargeTabOverride(FrameworkElement tab, Size targetSize)
    {
        this.tab = tab;
        this.targetSize = targetSize;
        // The host window can only be found once the tab is in the visual tree, so it is looked up
        // on Loaded.
        tab.Loaded += EnlargeTab_OnLoaded;
    }

    private void EnlargeTab_OnLoaded(object sender, RoutedEventArgs e)
    {
        parentWindow = Window.GetWindow(tab);
        tab.IsVisibleChanged += ActualizeTabResizability;
    }

    private void ActualizeTabResizability(object sender, DependencyPropertyChangedEventArgs args)
    {
        // Visibility changes before a host window is known are ignored.
        if (parentWindow == null)
        {
            return;
        }

        if ((bool)args.NewValue) // is visible
        {
            var oldSize = new Size(parentWindow.Width, parentWindow.Height);
            defaultSize = oldSize;
            parentWindow.Width = targetSize.Width;
            parentWindow.Height = targetSize.Height;
            // Example: a window 800 wide enlarged to 1000 gives Left -= (1000 - 800) / 2, moving
            // it 100 left so that its centre stays in place.
            parentWindow.Left -= (parentWindow.Width - oldSize.Width) / 2;
            parentWindow.Top -= (parentWindow.Height - oldSize.Height) / 2;
        }
        else
        {
            // Only the position is changed here: the window moves right and down by half the
            // difference between its current size and the size recorded when the tab appeared.
            parentWindow.Left += (parentWindow.Width - defaultSize.Width) / 2;
            parentWindow.Top += (parentWindow.Height - defaultSize.Height) / 2;
        }
    }

    public static EnlargeTabOverride ApplyTo(FrameworkElement tab, Size targetSize)
    {
        return new EnlargeTabOverride(tab, targetSize);
    }
}
