/*
 * An editable command-line action row holding an action type and text. The text is validated
 * through an ErrorsViewModel, and its error changes are re-raised as this object's ErrorsChanged
 * for binding. Empty text is an error. A remove command is injected; the parameterless constructor
 * supplies one that does nothing. Actions can be compared by content with IsSameAs or sorted with
 * CompareTo.
 */
using System.Collections;
using System.ComponentModel;
using Scheduler.Proto;
using SharedGui.Commands;
using SharedGui.ViewModels;

namespace SharedGui.Scheduler.ViewModels;

public class CommandLineActionViewModel : BaseViewModel, INotifyDataErrorInfo, IComparable<CommandLineActionViewModel>
{
    private readonly ErrorsViewModel _errorsVm;
    private TaskActionType _actionType;
    private string _actionText = string.Empty;
    private bool _isReadOnly;

    public CommandLineActionViewModel() :
        this(new Command<CommandLineActionViewModel>(_ => { }))
    {
    }
    
    /// <summary>
    /// A new GUID per instance, used as the final tie-breaker in CompareTo.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    public CommandLineActionViewModel(Command<CommandLineActionViewModel> removeCommand)
    {
        RemoveCommand = removeCommand;
        _errorsVm = new ErrorsViewModel(this);
        _errorsVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;
    }

    #region INotifyDataErrorInfo

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    public bool HasErrors => _errorsVm.HasErrors;

    #endregion

    public TaskActionType ActionType
    {
        get => _actionType;
        set => SetField(ref _actionType, value);
    }

    public string ActionText
    {
        get => _actionText;
        set
        {
            // Errors are cleared and recomputed before the value is stored, so the ActionText
            // error always matches the new text. Null or empty text gets the enter-command
            // message, but whitespace-only text passes.
            _errorsVm.ClearErrors(nameof(ActionText));
            if (string.IsNullOrEmpty(value))
                _errorsVm.AddError(PellaTia.Resources.Scheduler_CommandLineActions_EnterCommandErrorMessage, nameof(ActionText));
            
            SetField(ref _actionText, value);
        }
    }

    public bool IsReadOnly
    {
        get => _isReadOnly;
        set => SetField(ref _isReadOnly, value);
    }

    public Command<CommandLineActionViewModel> RemoveCommand { get; }

    /// <summary>
    /// Assigning the current text to itself runs the setter's validation. This way an action whose
    /// text was never edited, and so is still empty, gets flagged before HasErrors is read.
    /// </summary>
    public bool IsValid()
    {
        ActionText = _actionText;

        return !HasErrors;
    }

    /// <summary>
    /// Content equality: the runtime type, text and action type must match. Id and IsReadOnly are
    /// ignored, so two separately created rows can count as the same.
    /// </summary>
    public bool IsSameAs(CommandLineActionViewModel? other)
    {
        if (other is null)
            return false;

        if (GetType() != other.GetType())
            return false;

        if (ReferenceEquals(this, other))
            return true;

        return ActionText.Equals(other.ActionText)
               && ActionType.Equals(other.ActionType);
    }

    #region IComparable<CommandLineActionViewModel>

    /// <summary>
    /// Sorts by text (ordinal), then by action type, then by Id. Because each Id is a fresh GUID,
    /// distinct instances with equal content still get a fixed order and practically never compare
    /// as 0.
    /// </summary>
    public int CompareTo(CommandLineActionViewModel? other)
    {
        if (ReferenceEquals(this, other)) return 0;
        if (other is null) return 1;
        var actionTextComparison = string.Compare(ActionText, other.ActionText, StringComparison.Ordinal);
        if (actionTextComparison != 0) return actionTextComparison;
        var actionTypeComparison = ActionType.CompareTo(other.ActionType);
        if (actionTypeComparison != 0) return actionTypeComparison;
        return Id.CompareTo(other.Id);
    }

    #endregion
    
    public void ClearErrors()
    {
        _errorsVm.Clear();
    }

    public IEnumerable GetErrors(string? propertyName)
    {
        return _errorsVm.GetErrors(propertyName);
    }

    /// <summary>
    /// Re-raises the event with this view model as sender, so bindings see the error as coming from
    /// this object.
    /// </summary>
    private void ErrorsVm_OnErrorsChanged(object? sender, DataErrorsChangedEventArgs e)
    {
        ErrorsChanged?.Invoke(this, e);
    }
}
