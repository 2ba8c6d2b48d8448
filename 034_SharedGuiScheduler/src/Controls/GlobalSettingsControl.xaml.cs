/*
 * Edits two time limits of a GlobalSettingsViewModel taken from DataContext through text boxes.
 * When the data context changes, the boxes are filled from the view model and its changed settings
 * are loaded. Each edit then strips the text to digits, and the parsed number, or null when the
 * box is empty, is written back to the matching limit.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SharedGui.Scheduler.ViewModels;

namespace SharedGui.Scheduler.Controls;

public partial class GlobalSettingsControl : UserControl
{
    public GlobalSettingsControl()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object o, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
    {
        // The "0" fallback applies only when DataContext isn't a GlobalSettingsViewModel; setting
        // Text here also raises the TextChanged handlers, which write the parsed values back.
        TimeRunningTextBox.Text      = ViewModel?.RunTimeLimit.ToString()             ?? "0";
        TimeEnqueuedTextBox.Text     = ViewModel?.  EnqueuedTimeLimit.ToString()      ?? "0";
        ViewModel?.LoadChangedSettings();
    }

    private GlobalSettingsViewModel? ViewModel => DataContext as GlobalSettingsViewModel;

    /// <summary>
    /// Keeps only digits and drops one leading zero: "abc12" gives "12", "05" gives "5", "0" stays
    /// "0", and an empty string stays empty.
    /// </summary>
    private string GetValidText(string input)
    {
        string text = input.All(char.IsDigit) ? input : string.Join(string.Empty, input.Where(char.IsDigit));

        if (text.StartsWith("0"))
        {
            text = input.Length > 1 ? input.Remove(0, 1) : "0";
        }

        return text;
    }

    private void TimeEnqueuedLimitTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }
        
        textBox.Text = GetValidText(textBox.Text);
        // Replacing Text moves the caret, so it is put back at the end for continued typing.
        textBox.CaretIndex = textBox.Text.Length;

        if (ViewModel is null)
        {
            return;
        }
        
        if (int.TryParse(textBox.Text, out int limit))
        {
            ViewModel.EnqueuedTimeLimit = limit;
        }
        else
        {
            // An empty box can't be parsed, so the limit becomes null rather than zero.
            ViewModel.EnqueuedTimeLimit = null;
        }
    }

    private void TimeRunningLimitTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        textBox.Text = GetValidText(textBox.Text);
        textBox.CaretIndex = textBox.Text.Length;

        if (ViewModel is null)
        {
            return;
        }
    
        if (int.TryParse(textBox.Text, out int limit))
        {
            ViewModel.RunTimeLimit = limit;
        }
        else
        {
            ViewModel.RunTimeLimit = null;
        }
    }

    private void TimeLimitTextBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            textBox.SelectAll();
        }
    }
}
