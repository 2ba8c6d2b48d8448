/*
 * Code-behind for one command line action entry. It exposes the entry's id, action type, text,
 * remove command and read-only flag as dependency properties so that markup and parent views can
 * bind to them. The CLR wrappers below only read and write those registered values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Scheduler.Proto;

namespace SharedGui.Scheduler.Controls.Parts;

public partial class CommandLineAction
{
    /// <summary>
    /// Registering with nameof keeps each dependency property's name the same as its CLR wrapper,
    /// which binding by name relies on.
    /// </summary>
    public static readonly DependencyProperty IdProperty = DependencyProperty.Register(nameof(Id), typeof(Guid),
        typeof(CommandLineAction));

    public static readonly DependencyProperty ActionTypeProperty = DependencyProperty.Register(nameof(ActionType),
        typeof(TaskActionType), typeof(CommandLineAction));

    public static readonly DependencyProperty ActionTextProperty = DependencyProperty.Register(nameof(ActionText),
        typeof(string), typeof(CommandLineAction));

    public static readonly DependencyProperty RemoveCommandProperty = DependencyProperty.Register(
        nameof(RemoveCommand), typeof(ICommand), typeof(CommandLineAction));

    /// <summary>
    /// Only IsReadOnly declares a default (false). The others fall back to their type defaults,
    /// such as Guid.Empty for Id and null for ActionText and RemoveCommand.
    /// </summary>
    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly),
        typeof(bool), typeof(CommandLineAction), new PropertyMetadata(false));

    public CommandLineAction() => InitializeComponent();

    public Guid Id
    {
        get => (Guid)GetValue(IdProperty);

        set => SetValue(IdProperty, value);
    }

    public TaskActionType ActionType
    {
        get => (TaskActionType)GetValue(ActionTypeProperty);

        set => SetValue(ActionTypeProperty, value);
    }

    public string ActionText
    {
        get => (string)GetValue(ActionTextProperty);

        set => SetValue(ActionTextProperty, value);
    }

    public ICommand RemoveCommand
    {
        get => (ICommand)GetValue(RemoveCommandProperty);

        set => SetValue(RemoveCommandProperty, value);
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);

        set => SetValue(IsReadOnlyProperty, value);
    }
}
