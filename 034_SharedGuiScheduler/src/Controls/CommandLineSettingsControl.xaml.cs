using SharedGui.CustomControls;
using SharedGui.Extensions;
using SharedGui.Scheduler.ViewModels;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Text;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using vim.AppOp;

#nullable enable
namespace SharedGui.Scheduler.Controls
{
  public partial class CommandLineSettingsControl : UserControl, IComponentConnector
  {
    private const string ConsoleCommandFormat = "\"{0}\" scheduler run {1}";
    public static readonly DependencyProperty CommandLineTextProperty = DependencyProperty.Register("CommandLineText", typeof (string), typeof (CommandLineSettingsControl), (PropertyMetadata) new FrameworkPropertyMetadata((object) null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    private const FrameworkPropertyMetadataOptions BindMode = FrameworkPropertyMetadataOptions.BindsTwoWayByDefault;
    private readonly string _consoleLocation = ralveto.Utils.RegGetConsoleLocation();
    internal IconButton CopyCmdAliasButton;
    internal IconButton CopiedCmdAliasButton;
    internal IconButton CopyCmdTextButton;
    internal IconButton CopiedCmdTextButton;
    private bool _contentLoaded;

    public CommandLineSettingsControl()
    {
      this.InitializeComponent();
      this.SetConsoleCommand();
    }

    public string CommandLineText
    {
      get => (string) this.GetValue(CommandLineSettingsControl.CommandLineTextProperty);
      set => this.SetValue(CommandLineSettingsControl.CommandLineTextProperty, (object) value);
    }

    private void SetConsoleCommand(string? alias = null)
    {
      this.CommandLineText = string.Format("\"{0}\" scheduler run {1}", (object) this._consoleLocation, (object) alias);
    }

    private void TaskNameTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
      if (!(sender is TextBox textBox))
        return;
      if (!textBox.Text.Contains(' '))
      {
        this.SetConsoleCommand(textBox.Text);
      }
      else
      {
        int caretIndex = textBox.CaretIndex;
        textBox.Text = CommandLineSettingsControl.ReplaceSpaces(textBox.Text);
        textBox.CaretIndex = caretIndex;
      }
    }

    private static string ReplaceSpaces(string taskName)
    {
      StringBuilder stringBuilder = new StringBuilder(taskName);
      stringBuilder.Replace(' ', '_');
      return stringBuilder.ToString();
    }

    private void TaskNameTextBox_OnLostFocus(object sender, RoutedEventArgs e)
    {
      if (!(sender is TextBox textBox) || !string.IsNullOrEmpty(textBox.Text) || !(this.DataContext is TaskHeaderViewModel dataContext))
        return;
      textBox.Text = dataContext.DefaultAlias;
    }

    private void CopyCmdTextButton_OnClick(object sender, RoutedEventArgs e)
    {
      Clipboard.SetText(this.CommandLineText);
      CommandLineSettingsControl.SwitchStates((Button) this.CopyCmdTextButton, (Button) this.CopiedCmdTextButton);
    }

    private void CopyCmdAliasButton_OnClick(object sender, RoutedEventArgs e)
    {
      if (!(this.DataContext is TaskHeaderViewModel dataContext))
        return;
      Clipboard.SetText(dataContext.TaskAlias);
      CommandLineSettingsControl.SwitchStates((Button) this.CopyCmdAliasButton, (Button) this.CopiedCmdAliasButton);
    }

    private static void SwitchStates(Button button, Button tmpButton, int milliseconds = 2500)
    {
      button.Visibility = Visibility.Collapsed;
      tmpButton.Visibility = Visibility.Visible;
      Timer timer = new Timer((double) milliseconds);
      ElapsedEventHandler? onElapsed = null;
      onElapsed = async (o, elapsedEventArgs) =>
      {
        timer.Stop();
        timer.Elapsed -= onElapsed;
        await AsyncUtil.SynchronizationContextUI;
        button.Visibility = Visibility.Visible;
        tmpButton.Visibility = Visibility.Collapsed;
      };
      timer.Elapsed += onElapsed;
      timer.Start();
    }

    private void InfoButton_OnClick(object sender, RoutedEventArgs e)
    {
      if (!(sender is Button button))
        return;
      button.ShowHelpDialog();
    }

    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "8.0.16.0")]
    public void InitializeComponent()
    {
      if (this._contentLoaded)
        return;
      this._contentLoaded = true;
      Application.LoadComponent((object) this, new Uri("/SharedGui.Scheduler;component/controls/commandlinesettingscontrol.xaml", UriKind.Relative));
    }

    // The generated connector part is not in the tree; the view (CommandLineSettingsControl.xaml) has no connected elements.
    void IComponentConnector.Connect(int connectionId, object target) => this._contentLoaded = true;
  }
}
