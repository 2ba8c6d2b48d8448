using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace SharedGui.CustomControls;

/// <summary>
/// Window with its own title bar buttons; the close button and system menu can be removed through
/// CanClose.
/// </summary>
public class Window : System.Windows.Window
{
    static Window()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Window),
            new FrameworkPropertyMetadata(typeof(Window)));
    }

    public Window()
    {
        // Throws if the WindowStyle resource can't be found in the application resources.
        Style = FindResource("WindowStyle") as Style;
    }

    public static readonly DependencyProperty TitleIconProperty =
        DependencyProperty.Register(nameof(TitleIcon), typeof(Icon), typeof(Window), new PropertyMetadata(null));

    /// <summary>
    ///     Gets or sets the title icon.
    /// </summary>
    public Icon TitleIcon
    {
        get => (Icon)GetValue(TitleIconProperty);
        set => SetValue(TitleIconProperty, value);
    }

    public static readonly DependencyProperty TopBarPaddingProperty =
        DependencyProperty.Register(nameof(TopBarPadding), typeof(Thickness), typeof(Window),
            new PropertyMetadata(new Thickness()));

    /// <summary>
    ///     Gets or sets the padding of the top bar containing the window icon, title and buttons.
    /// </summary>
    public Thickness TopBarPadding
    {
        get => (Thickness)GetValue(TopBarPaddingProperty);
        set => SetValue(TopBarPaddingProperty, value);
    }

    public static readonly DependencyProperty TitleFontWeightProperty =
        DependencyProperty.Register(nameof(TitleFontWeight), typeof(FontWeight), typeof(Window),
            new PropertyMetadata(FontWeights.Regular));

    /// <summary>
    ///     Gets or sets the font weight of the window title text.
    /// </summary>
    public FontWeight TitleFontWeight
    {
        get => (FontWeight)GetValue(TitleFontWeightProperty);
        set => SetValue(TitleFontWeightProperty, value);
    }

    /// <summary>
    /// Defaults to true, so the minimize button is shown unless CanMinimize is set to false.
    /// </summary>
    public static readonly DependencyProperty CanMinimizeProperty =
        DependencyProperty.Register(nameof(CanMinimize), typeof(bool), typeof(Window), new PropertyMetadata(true));

    /// <summary>
    ///     Set to whether to show the minimize button or not.
    /// </summary>
    public bool CanMinimize
    {
        get => (bool)GetValue(CanMinimizeProperty);
        set => SetValue(CanMinimizeProperty, value);
    }


    /// <summary>
    /// Defaults to true, so the close button and system menu are kept unless CanClose is set to
    /// false.
    /// </summary>
    public static readonly DependencyProperty CanCloseProperty =
        DependencyProperty.Register(nameof(CanClose), typeof(bool), typeof(Window), new PropertyMetadata(true));

    /// <summary>
    ///     Set to whether to show the close button or not.
    /// </summary>
    public bool CanClose
    {
        get => (bool)GetValue(CanCloseProperty);
        set => SetValue(CanCloseProperty, value);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    private const int GWL_STYLE = -16;
    private const int WS_SYSMENU = 0x80000;

    public override void OnApplyTemplate()
    {
        if (GetTemplateChild("MinimizeButton") is Button minimizeButton)
        {
            minimizeButton.Click += MinimizeButton_OnClick;
        }

        if (GetTemplateChild("RestoreButton") is Button restoreButton)
        {
            restoreButton.Click += RestoreButton_OnClick;
        }

        if (GetTemplateChild("MaximizeButton") is Button maximizeButton)
        {
            maximizeButton.Click += MaximizeButton_OnClick;
        }

        if (GetTemplateChild("CloseButton") is Button closeButton)
        {
            closeButton.Click += CloseButton_OnClick;
        }

        base.OnApplyTemplate();
    }

    protected override void OnActivated(EventArgs e)
    {
        // Runs on every activation, after the native handle exists; clearing the system menu style
        // removes the native close button and menu.
        if (!CanClose)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // Clears only the WS_SYSMENU bit, keeping all other style bits as they are.
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
        }

        base.OnActivated(e);
    }

    private void MinimizeButton_OnClick(object sender, RoutedEventArgs e)
    {
        SystemCommands.MinimizeWindow(this);
    }

    private void RestoreButton_OnClick(object sender, RoutedEventArgs e)
    {
        SystemCommands.RestoreWindow(this);
    }

    private void MaximizeButton_OnClick(object sender, RoutedEventArgs e)
    {
        SystemCommands.MaximizeWindow(this);
    }

    private void CloseButton_OnClick(object sender, RoutedEventArgs e)
    {
        SystemCommands.CloseWindow(this);
    }
}
