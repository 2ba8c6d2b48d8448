/*
 * Confirmation content for deleting one or more tasks. The constructor takes the tasks and stores
 * both their count and a copy of the list in dependency properties before the markup loads, so
 * bindings see them from the start. SingleTaskMessage has no default value and is not set by this
 * class.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SharedGui.Scheduler.ViewModels;

namespace SharedGui.Scheduler.Controls;

public partial class TasksDeleteConfirmationControl : UserControl
{
    public TasksDeleteConfirmationControl(IList<TaskViewModel> taskVms)
    {
        // Count is taken from the caller's list once and does not follow later changes to it.
        Count = taskVms.Count;
        // A new List copies the references, so adding or removing items in the caller's list
        // afterwards does not affect this control.
        TaskVms = new List<TaskViewModel>(taskVms);
        InitializeComponent();
    }

    public static readonly DependencyProperty SingleTaskMessageProperty = DependencyProperty.Register(nameof(SingleTaskMessage),
        typeof(string), typeof(TasksDeleteConfirmationControl), new PropertyMetadata());

    public string SingleTaskMessage
    {
        get => (string)GetValue(SingleTaskMessageProperty);
        set => SetValue(SingleTaskMessageProperty, value);
    }

    public static readonly DependencyProperty CountProperty = DependencyProperty.Register(nameof(Count),
        typeof(int), typeof(TasksDeleteConfirmationControl), new PropertyMetadata(0));

    public int Count
    {
        get => (int)GetValue(CountProperty);
        set => SetValue(CountProperty, value);
    }

    public static readonly DependencyProperty TaskVmsProperty = DependencyProperty.Register(nameof(TaskVms),
        typeof(IList<TaskViewModel>), typeof(TasksDeleteConfirmationControl), new PropertyMetadata());

    public IList<TaskViewModel> TaskVms
    {
        get => (IList<TaskViewModel>)GetValue(TaskVmsProperty);
        set => SetValue(TaskVmsProperty, value);
    }
}
