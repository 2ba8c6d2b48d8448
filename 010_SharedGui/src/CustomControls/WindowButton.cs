/*
 * Button subclass that keys its default style to its own type and exposes a Path-typed Icon
 * dependency property, which defaults to null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace SharedGui.CustomControls;

public class WindowButton : Button
{
    static WindowButton()
    {
        // With this override, WPF looks for an implicit style that targets WindowButton, not the
        // plain Button style.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(WindowButton),
            new FrameworkPropertyMetadata(typeof(WindowButton)));
    }

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(Path), typeof(WindowButton), new PropertyMetadata(null));

    public Path Icon
    {
        get => (Path)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }
}
