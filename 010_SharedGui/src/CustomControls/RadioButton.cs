/*
 * A radio button whose template may hold an info button; clicking it opens a help dialog for this
 * radio button through the ShowHelpDialog extension.
 */
using System.Windows;
using System.Windows.Controls;
using SharedGui.Extensions;

namespace SharedGui.CustomControls
{
  public class RadioButton : System.Windows.Controls.RadioButton
  {
    static RadioButton()
    {
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(RadioButton), new FrameworkPropertyMetadata(typeof(RadioButton)));
    }

    public override void OnApplyTemplate()
    {
      // Optional part: templates without PART_InfoButton show no help.
      if (GetTemplateChild("PART_InfoButton") is Button infoButton)
      {
        infoButton.Click += (_, _) => { ShowHelpDialog(this); };
      }

      base.OnApplyTemplate();
    }

    private static void ShowHelpDialog(DependencyObject dependencyObject)
    {
      dependencyObject.ShowHelpDialog();
    }
  }
}
