using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PellaTia;
using SharedGui.Commands;

namespace SharedGui.CustomControls;

/// <summary>
/// Represents a control for searching text.
/// </summary>
public class SearchBox : System.Windows.Controls.TextBox
{
  public SearchBox()
  {
    // Clearing sets Text, which raises TextChanged and so updates IsEmpty; the command can always
    // run.
    ClearSearchBoxCommand = new Command(_ => Text = string.Empty, _ => true);
    TextChanged += OnTextChanged;
  }

  public static readonly DependencyProperty ClearSearchBoxCommandProperty = DependencyProperty.Register
    (
     "ClearSearchBoxCommand",
     typeof(ICommand),
     typeof(SearchBox),
     new PropertyMetadata(null)
    );

  public static readonly DependencyProperty IsEmptyProperty = DependencyProperty.Register
    (
     "IsEmpty",
     typeof(bool),
     typeof(SearchBox),
     new PropertyMetadata(true)
    );

  /// <summary>
  /// The localized default is read once when the property is registered, so a later culture change
  /// does not update it.
  /// </summary>
  public static readonly DependencyProperty PlaceHolderProperty = DependencyProperty.Register
    (
     "PlaceHolder",
     typeof(string),
     typeof(SearchBox),
     new PropertyMetadata(PellaTia.Resources.Search)
    );

  static SearchBox()
  {
    FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SearchBox), new FrameworkPropertyMetadata(typeof(SearchBox)));
  }

  /// <summary>
  /// The command to trigger for clearing the search text.
  /// </summary>
  public ICommand ClearSearchBoxCommand
  {
    get => (ICommand)GetValue(ClearSearchBoxCommandProperty);
    private set => SetValue(ClearSearchBoxCommandProperty, value);
  }
    
  /// <summary>
  /// Whether the search box is empty or not.
  /// </summary>
  public bool IsEmpty
  {
    get => (bool)GetValue(IsEmptyProperty);
    private set => SetValue(IsEmptyProperty, value);
  }
    
  /// <summary>
  /// The placeholder text to show in the search box if empty.
  /// </summary>
  public string PlaceHolder
  {
    get => (string)GetValue(PlaceHolderProperty);
    set => SetValue(PlaceHolderProperty, value);
  }

  private void OnTextChanged(object sender, TextChangedEventArgs e)
  {
    // Only TextChanged updates this flag; it starts as true, which matches an empty box.
    IsEmpty = string.IsNullOrEmpty(Text);
  }
}
