using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SharedGui.CustomControls;

/// <summary>
/// Coloured text stamp. It has no default style key override, so its look must come from a style
/// set by the consumer.
/// </summary>
public class Stamp : Control
{
    #region DependencyProperties

    /// <summary>
    /// Provides a text <see cref="string"/> that should be displayed
    /// inside the control if configured to do so.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(Stamp), new PropertyMetadata(default));

    /// <summary>
    /// Provides a color <see cref="Brush"/> that should be displayed
    /// inside the control if configured to do so.
    /// </summary>
    public static readonly DependencyProperty ColorProperty =
        DependencyProperty.Register(nameof(Color), typeof(Brush), typeof(Stamp), new PropertyMetadata(default));

    #endregion

    #region Members

    /// <summary>
    /// A text that should be displayed inside the control if configured to do so.
    /// </summary>
    public string Text
    {
        // Empty or null text is allowed; the template decides how to show it.
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>
    /// A color brush that should be displayed inside the control
    /// if configured to do so.
    /// </summary>
    public Brush Color
    {
        // The brush is not copied or frozen here; whatever instance is bound is what the template
        // paints with.
        get => (Brush)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    #endregion
}
