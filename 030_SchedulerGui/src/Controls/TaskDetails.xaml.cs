/*
 * Code-behind for a task details view that exposes eight command dependency properties for the
 * host to bind: save, edit, cancel editing, close, run, remove, export and duplicate. The view
 * model is read from DataContext as a TaskDetailsViewModel. Every change in visibility scrolls the
 * first ScrollViewer found back to the top. Clicking save asks TaskDetailsControl to bring its
 * errors into view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SharedGui.Commands;
using SharedGui.CustomControls;
using SharedGui.Extensions;
using SharedGui.Scheduler.ViewModels;
using Scheduler.Gui.Views;

namespace Scheduler.Gui.Controls;

public partial class TaskDetails
{
    /// <summary>
    /// Save Command Property
    /// </summary>
    public static readonly DependencyProperty SaveCommandProperty =
        DependencyProperty.Register(nameof(SaveCommand), typeof(ICommand), typeof(TaskDetails), new PropertyMetadata(null));
    
    /// <summary>
    /// Edit Command Property
    /// </summary>
    public static readonly DependencyProperty EditCommandProperty =
        DependencyProperty.Register(nameof(EditCommand), typeof(Command), typeof(TaskDetails), new PropertyMetadata(null));
    
    /// <summary>
    /// Cancel Editing Command Property
    /// </summary>
    public static readonly DependencyProperty CancelEditingCommandProperty =
        DependencyProperty.Register(nameof(CancelEditingCommand), typeof(ICommand), typeof(TaskDetails), new PropertyMetadata(null));
    
    /// <summary>
    /// Close Command Property
    /// </summary>
    public static readonly DependencyProperty CloseCommandProperty =
        DependencyProperty.Register(nameof(CloseCommand), typeof(ICommand), typeof(TaskDetails), new PropertyMetadata(null));
    
    /// <summary>
    /// Run Command Property
    /// </summary>
    public static readonly DependencyProperty RunCommandProperty =
        DependencyProperty.Register(nameof(RunCommand), typeof(ICommand), typeof(TaskDetails), new PropertyMetadata(null));
    
    /// <summary>
    /// Remove Command Property
    /// </summary>
    public static readonly DependencyProperty RemoveCommandProperty =
        DependencyProperty.Register(nameof(RemoveCommand), typeof(ICommand), typeof(TaskDetails), new PropertyMetadata(null));
    
    /// <summary>
    /// Export Command property
    /// </summary>
    public static readonly DependencyProperty ExportCommandProperty =
        DependencyProperty.Register(nameof(ExportCommand), typeof(ICommand), typeof(TaskDetails), new PropertyMetadata(null));
    
    /// <summary>
    /// Duplicate Command property
    /// </summary>
    public static readonly DependencyProperty DuplicateCommandProperty =
        DependencyProperty.Register(nameof(DuplicateCommand), typeof(ICommand), typeof(TaskDetails), new PropertyMetadata(null));

    /// <summary>
    /// Constructor
    /// </summary>
    public TaskDetails()
    {
        InitializeComponent();
        // IsVisibleChanged fires when the view is shown and when it is hidden, so the scroll is
        // reset in both cases and a reopened panel starts at the top.
        IsVisibleChanged += OnIsVisibleChanged;
    }

    /// <summary>
    /// View model property
    /// </summary>
    public TaskDetailsViewModel? ViewModel => DataContext as TaskDetailsViewModel;

    /// <summary>
    /// Save Command
    /// </summary>
    public ICommand SaveCommand
    {
        get => (ICommand) GetValue(SaveCommandProperty);
        set => SetValue(SaveCommandProperty, value);
    }

    /// <summary>
    /// Edit Command
    /// </summary>
    public Command EditCommand
    {
        // Unlike the other seven commands, EditCommand is registered as the concrete Command type,
        // so setting any other ICommand implementation fails the dependency property's type check.
        get => (Command) GetValue(EditCommandProperty);
        set => SetValue(EditCommandProperty, value);
    }

    /// <summary>
    /// Cancel Editing Command
    /// </summary>
    public ICommand CancelEditingCommand
    {
        get => (ICommand) GetValue(CancelEditingCommandProperty);
        set => SetValue(CancelEditingCommandProperty, value);
    }

    /// <summary>
    /// Close Command
    /// </summary>
    public ICommand CloseCommand
    {
        get => (ICommand) GetValue(CloseCommandProperty);
        set => SetValue(CloseCommandProperty, value);
    }

    /// <summary>
    /// Run Command
    /// </summary>
    public ICommand RunCommand
    {
        get => (ICommand) GetValue(RunCommandProperty);
        set => SetValue(RunCommandProperty, value);
    }

    /// <summary>
    /// Remove Command
    /// </summary>
    public ICommand RemoveCommand
    {
        get => (ICommand)GetValue(RemoveCommandProperty);
        set => SetValue(RemoveCommandProperty, value);
    }

    /// <summary>
    /// Export Commmand
    /// </summary>
    public ICommand ExportCommand
    {
        get => (ICommand)GetValue(ExportCommandProperty);
        set => SetValue(ExportCommandProperty, value);
    }

    /// <summary>
    /// Duplicate Command
    /// </summary>
    public ICommand DuplicateCommand
    {
        get => (ICommand)GetValue(DuplicateCommandProperty);
        set => SetValue(DuplicateCommandProperty, value);
    }   
    
    /// <summary>
    /// Scroll view to top
    /// </summary>
    public void ResetScroll()
    {
        // The null-conditional call skips scrolling when the search finds no ScrollViewer.
        this.FindVisualChild<ScrollViewer>()?.ScrollToTop();
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The event arguments are not checked, so becoming visible and becoming hidden both reset
        // the scroll.
        ResetScroll();
    }

    private void SaveButton_OnClick(object sender, RoutedEventArgs e)
    {
        // This handler does not execute SaveCommand itself; it only asks TaskDetailsControl to
        // scroll any validation errors into view.
        TaskDetailsControl.BringErrorsIntoView();
    }
}
