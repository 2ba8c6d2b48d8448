using System.Windows;
using System.Windows.Shapes;
using SharedGui.Commands;

namespace SharedGui.CustomControls
{
  /// <summary>
  /// Represents a button with a single icon inside.
  /// </summary>
  /// <remarks>
  /// This control doesn't by default preserve aspect ratio of the provided icon.
  /// </remarks>
  public class SingleIconButton : System.Windows.Controls.Button
  {
    /// <summary>
    /// The default of 0 is passed to the template unchanged; the template decides what a zero width
    /// or height means.
    /// </summary>
    public static readonly DependencyProperty IconWidthProperty = DependencyProperty.Register
      (
        "IconWidth",
        typeof(double),
        typeof(SingleIconButton),
        new PropertyMetadata(0.0)
      );

    public static readonly DependencyProperty IconHeightProperty = DependencyProperty.Register
      (
        "IconHeight",
        typeof(double),
        typeof(SingleIconButton),
        new PropertyMetadata(0.0)
      );

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register
      (
        "Icon",
        typeof(Path),
        typeof(SingleIconButton),
        new PropertyMetadata(null)
      );

    /// <summary>
    /// The default CornerRadius is 0 on every corner, which gives square corners.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register
      (
        "CornerRadius",
        typeof(CornerRadius),
        typeof(SingleIconButton),
        new PropertyMetadata(new CornerRadius())
      );

    static SingleIconButton()
    {
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SingleIconButton), new FrameworkPropertyMetadata(typeof(SingleIconButton)));
    }

    /// <summary>
    /// The width of the icon path object.
    /// </summary>
    public double IconWidth
    {
      get => (double)GetValue(IconWidthProperty);
      set => SetValue(IconWidthProperty, value);
    }

    /// <summary>
    /// The height of the icon path object.
    /// </summary>
    public double IconHeight
    {
      get => (double)GetValue(IconHeightProperty);
      set => SetValue(IconHeightProperty, value);
    }

    /// <summary>
    /// The icon to be shown on the button.
    /// </summary>
    public Path Icon
    {
      get => (Path)GetValue(IconProperty);
      set => SetValue(IconProperty, value);
    }

    /// <summary>
    /// The corner radius of the background image.
    /// </summary>
    public CornerRadius CornerRadius
    {
      get => (CornerRadius)GetValue(CornerRadiusProperty);
      set => SetValue(CornerRadiusProperty, value);
    }
  }

  /// <summary>
  /// A plain button that adds only a corner radius, with no icon properties.
  /// </summary>
  public class SimpleButton : System.Windows.Controls.Button
  {
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register
      (
        "CornerRadius",
        typeof(CornerRadius),
        typeof(SimpleButton),
        new PropertyMetadata(new CornerRadius())
      );

    static SimpleButton()
    {
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SimpleButton), new FrameworkPropertyMetadata(typeof(SimpleButton)));
    }
    
    /// <summary>
    /// The corner radius of the background image.
    /// </summary>
    public CornerRadius CornerRadius
    {
      get => (CornerRadius)GetValue(CornerRadiusProperty);
      set => SetValue(CornerRadiusProperty, value);
    }
  }
}
