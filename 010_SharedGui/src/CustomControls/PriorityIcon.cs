/*
 * A control that only carries a PriorityLevel value, defaulting to the enum's default, for a style
 * or template to bind to.
 */
using System.Windows;
using System.Windows.Controls;
using vim;
using static vim.SMarker;

namespace SharedGui.CustomControls;

public class PriorityIcon : Control
{
  public static readonly DependencyProperty PriorityLevelProperty = DependencyProperty.Register
    (
      "PriorityLevel",
      typeof(PriorityEnum),
      typeof(PriorityIcon),
      new PropertyMetadata(default(PriorityEnum))
    );

  public PriorityEnum PriorityLevel
  {
    get => (PriorityEnum)GetValue(PriorityLevelProperty);
    set => SetValue(PriorityLevelProperty, value);
  }
}
