using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace SharedGui.CustomControls;

/// <summary>
/// Radio button styled as a tab, so tabs sharing a GroupName stay mutually exclusive.
/// </summary>
public class TabButton : RadioButton
{
    #region DependencyProperties

    /// <summary>
    /// Provides an icon <see cref="Path"/> that should be displayed next to the text of
    /// <see cref="TabButton"/>. If configured to do so.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(Path), typeof(TabButton), new PropertyMetadata(default));

    /// <summary>
    /// Provides a text <see cref="string"/> that should be displayed next to the
    /// icon <see cref="Path"/> inside a <see cref="TabButton"/>, if configured to do so.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(TabButton), new PropertyMetadata(default));

    #endregion

    #region Members

    /// <summary>
    /// An icon <see cref="Path"/> that should be displayed next to the
    /// text of <see cref="TabButton"/>. If configured to do so.
    /// </summary>
    public Path Icon
    {
        get => (Path)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>
    /// A text that should be displayed next to the icon <see cref="Path"/>
    /// inside a <see cref="TabButton"/>, if configured to do so.
    /// </summary>
    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    #endregion

    #region Constructors

    static TabButton()
    {
        // Needed so the TabButton theme style replaces the standard RadioButton look.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TabButton), new FrameworkPropertyMetadata(typeof(TabButton)));
    }

    #endregion
}
