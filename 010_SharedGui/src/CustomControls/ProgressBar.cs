/*
 * Extends the platform progress bar with a Message string and a CancelCommand, both null by
 * default, for its own default style to display and bind.
 */
using System.Windows;
using System.Windows.Input;

namespace SharedGui.CustomControls
{
  public class ProgressBar : System.Windows.Controls.ProgressBar
  {
    public static readonly DependencyProperty MessageProperty = DependencyProperty.Register
      (
        "Message",
        typeof(string),
        typeof(ProgressBar),
        new PropertyMetadata(null)
      );

    public static readonly DependencyProperty CancelCommandProperty = DependencyProperty.Register
      (
        "CancelCommand",
        typeof(ICommand),
        typeof(ProgressBar),
        new PropertyMetadata(null)
      );


    static ProgressBar()
    {
      // Without this override the control would keep the base ProgressBar style, which knows
      // nothing of Message or CancelCommand.
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressBar), new FrameworkPropertyMetadata(typeof(ProgressBar)));
    }

    /// <summary>
    /// The message to display in the progress bar
    /// </summary>
    public string Message
    {
      get => (string)GetValue(MessageProperty);
      set => SetValue(MessageProperty, value);
    }

    /// <summary>
    /// The command to cancel execution
    /// </summary>
    public ICommand CancelCommand
    {
      get => (ICommand)GetValue(CancelCommandProperty);
      set => SetValue(CancelCommandProperty, value);
    }
  }
}
