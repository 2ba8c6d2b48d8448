using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SharedGui.Data;

namespace SharedGui.CustomControls;

/// <summary>
/// Label showing a status, with an optional remove icon whose visibility follows IsRemovable.
/// </summary>
public class StatusBox : Label
{
    #region DependencyProperties

    /// <summary>
    /// Indicates if a remove icon can be displayed and provides a reference
    /// to the method that should be executed if removal is requested.
    /// </summary>
    public static readonly DependencyProperty RemoveCommandProperty =
        DependencyProperty.Register(nameof(RemoveCommand), typeof(ICommand), typeof(StatusBox), new PropertyMetadata(default, RemoveCommandChanged));

    /// <summary>
    /// Indicates if the remove icon should be shown.
    /// </summary>
    public static readonly DependencyProperty IsRemovableProperty =
        DependencyProperty.Register(nameof(IsRemovable), typeof(bool), typeof(StatusBox), new PropertyMetadata(false));

    /// <summary>
    /// Provides status, according to which <see cref="StatusBox"/> should be styled.
    /// </summary>
    public static readonly DependencyProperty StatusProperty =
        DependencyProperty.Register(nameof(Status), typeof(Status), typeof(StatusBox), new PropertyMetadata(Status.None));

    /// <summary>
    /// Indicates if a <see cref="StatusBox"/> is read-only and should be shown disabled.
    /// </summary>
    public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(StatusBox), new PropertyMetadata(false, IsReadOnlyChanged));

    #endregion

    #region Members

    /// <summary>
    /// Indicates if remove icon can be displayed and provides a reference
    /// to the method that should be executed if removal is requested.
    /// </summary>
    public ICommand RemoveCommand
    {
        get => (ICommand)GetValue(RemoveCommandProperty);
        set => SetValue(RemoveCommandProperty, value);
    }

    /// <summary>
    /// Indicates if remove icon should be shown.
    /// </summary>
    public bool IsRemovable
    {
        get => (bool)GetValue(IsRemovableProperty);
        set => SetValue(IsRemovableProperty, value);
    }

    /// <summary>
    /// Provides status, according to which status should be styled.
    /// </summary>
    public Status Status
    {
        get => (Status)GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    /// <summary>
    /// Indicates if a status box is read-only and should be shown disabled.
    /// </summary>
    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    #endregion
    
    #region Constructors

    /// <summary>
    /// Makes the theme style for StatusBox apply instead of the inherited Label style.
    /// </summary>
    static StatusBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(StatusBox), new FrameworkPropertyMetadata(typeof(StatusBox)));
    }

    #endregion

    #region DependencyPropertyChangedHandling

    /// <summary>
    /// Assigning a command makes the box removable unless it is read-only, and clearing it to null hides the icon again.
    /// </summary>
    private static void RemoveCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not StatusBox box) return;

        // This sets a local value, which replaces any binding placed on IsRemovable.
        box.IsRemovable = e.NewValue is ICommand && !box.IsReadOnly;
    }

    /// <summary>
    /// IsRemovable is overwritten from the read-only flag alone; a later RemoveCommand change
    /// cannot make a read-only box removable.
    /// </summary>
    private static void IsReadOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not StatusBox box) return;

        box.IsRemovable = !box.IsReadOnly;
    }

    #endregion
}
