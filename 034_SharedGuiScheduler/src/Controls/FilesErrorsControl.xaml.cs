/*
 * Displays a collection of FilesErrorViewModel items supplied through the bindable ItemsSource
 * dependency property.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SharedGui.Scheduler.ViewModels;

namespace SharedGui.Scheduler.Controls;

public partial class FilesErrorsControl : UserControl
{
    public FilesErrorsControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Defaults to null, so the control shows nothing until a collection is bound.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(ICollection<FilesErrorViewModel>), typeof(FilesErrorsControl), new
        PropertyMetadata(null));
    
    public ICollection<FilesErrorViewModel> ItemsSource
    {
        get => (ICollection<FilesErrorViewModel>)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }
}
