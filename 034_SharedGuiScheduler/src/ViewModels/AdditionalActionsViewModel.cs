/*
 * Holds the editable post-run settings of a scheduled task: sync after running, e-mail
 * notifications with their recipients and notification kinds, and a list of command line actions.
 * Property setters validate as values change and record messages in an ErrorsViewModel, while each
 * action view model keeps its own errors. Both error sources are forwarded through ErrorsChanged
 * along with a HasErrors change notice. IsValid re-runs the checks on demand. GetTaskActions and
 * GetNotifications turn the state into the objects handed on, and IsSameAs compares two instances
 * field by field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using PellaTia;
using Scheduler.Library.Tasks;
using Scheduler.Proto;
using SharedGui.Commands;
using SharedGui.Scheduler.Extensions;
using SharedGui.Scheduler.Helpers;
using SharedGui.ViewModels;

namespace SharedGui.Scheduler.ViewModels;

public class AdditionalActionsViewModel : BaseViewModel, INotifyDataErrorInfo
{
    /// <summary>
    /// Errors for this view model's own properties, keyed by property name; its ErrorsChanged is
    /// subscribed in the constructor so changes reach this class's ErrorsChanged.
    /// </summary>
    private readonly ErrorsViewModel _errorsVm;
    private bool _syncIsAllowed;
    private bool _notificationsAreAllowed;
    private bool _skipNotificationEnabled;
    private bool _completeNotificationEnabled;
    private bool _isReadOnly;

    public bool IsSupportedVersion { get; init; } = true;
    private string _notificationEmails = UserNotificationsView.EmailDefault;
    private bool _sendNotifications = UserNotificationsView.EnabledDefault;
    private bool _syncAfterTaskRunning = TaskDefinition.SyncProjectDefault;
    private bool _performCommandLineActions = CustomActionsView.Default.Enabled;
    private bool _failNotificationEnabled = UserNotificationsView.FailNotificationEnabledDefault;


    public AdditionalActionsViewModel()
    {
        // The command argument is ignored; each execution appends one blank action at the end of
        // the list.
        CreateActionCommand = new Command<CommandLineActionViewModel>(_ => CreateNewCommandLineAction());
        RemoveActionCommand = new Command<CommandLineActionViewModel>(RemoveCommandLineAction);
        // The list starts with one blank action, wired to the same remove command and error
        // handler as actions added later.
        var existingAction = new CommandLineActionViewModel(RemoveActionCommand);
        CommandLineActions = new ObservableCollection<CommandLineActionViewModel>
        {
            existingAction
        };
        existingAction.ErrorsChanged += ErrorsVm_OnErrorsChanged;

        _errorsVm = new ErrorsViewModel(this);
        _errorsVm.ErrorsChanged += ErrorsVm_OnErrorsChanged;
    }

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;
    public Command<CommandLineActionViewModel> CreateActionCommand { get; }
    public Command<CommandLineActionViewModel> RemoveActionCommand { get; }


    public ObservableCollection<CommandLineActionViewModel> CommandLineActions { get; }


    public bool HasErrors
    {
        get
        {
            // && binds tighter than ||, so action errors count only while command line actions are
            // enabled, and property errors only while notifications are sent; errors recorded
            // while a switch is off stay stored but are ignored here.
            if (PerformCommandLineActions && CommandLineActions.Any(a => a.HasErrors) ||
                SendNotifications && _errorsVm.HasErrors)
            {
                return true;
            }

            return false;
        }
    }

    public TaskType TaskType { get; init; }


    public bool SyncIsAllowed
    {
        get => _syncIsAllowed;
        set
        {
            // Disallowing sync also switches SyncAfterTaskRunning off, so a disallowed option
            // cannot stay set; allowing it again leaves SyncAfterTaskRunning off until it is set
            // explicitly.
            if (!value)
            {
                SyncAfterTaskRunning = value;
            }

            SetField(ref _syncIsAllowed, value);
        }
    }

    public bool NotificationsAreAllowed
    {
        get => _notificationsAreAllowed;
        set
        {
            // Disallowing notifications turns SendNotifications off, which also clears the email
            // errors.
            if (!value)
            {
                SendNotifications = value;
            }
            SetField(ref _notificationsAreAllowed, value);
        }
    }

    public string NotificationEmails
    {
        get => _notificationEmails;
        set
        {
            // Old email errors are removed first, so at most one email message is kept. An empty
            // value is an error only while notifications are sent; in every other case the format
            // check runs, whether or not sending is on.
            _errorsVm.ClearErrors(nameof(NotificationEmails));
            if (SendNotifications && string.IsNullOrEmpty(value))
            {
                _errorsVm.AddError(Resources.Scheduler_AdditionalActions_EnterEmailsErrorMessage, nameof(NotificationEmails));
            }
            else if(!value.AreValidEmails())
            {
                _errorsVm.AddError(Resources.Scheduler_AdditionalActions_EnterValidEmailsErrorMessage, nameof(NotificationEmails));
            }
            // Validation looks at the value as passed in, but the stored value is the one after
            // its separators are replaced, and that stored form is what GetNotifications splits.
            SetField(ref _notificationEmails, value.ReplaceEmailsSeparators());

        }
    }

    public bool SendNotifications
    {
        get => _sendNotifications;
        set
        {
            if (!value)
            {
                // Turning sending off drops the email errors. Turning it back on does not re-check
                // them until NotificationEmails is set again or IsValid runs.
                _errorsVm.ClearErrors(nameof(NotificationEmails));
            }
            SetField(ref _sendNotifications, value);
        }
    }

    public bool SyncAfterTaskRunning
    {
        get => _syncAfterTaskRunning;
        set => SetField(ref _syncAfterTaskRunning, value);
    }

    public bool PerformCommandLineActions
    {
        get => _performCommandLineActions;
        set => SetField(ref _performCommandLineActions, value);
    }


    public bool FailNotificationEnabled
    {
        get => _failNotificationEnabled;
        set
        {
            // Storing first matters because AnyTypeOfNotificationEnabled reads the new value. The
            // no-type error is recomputed on each change, and the computed property gets its own
            // change notice since it has no setter to raise one.
            SetField(ref _failNotificationEnabled, value);
            _errorsVm.ClearErrors(nameof(AnyTypeOfNotificationEnabled));
            if (!AnyTypeOfNotificationEnabled)
            {
                _errorsVm.AddError(Resources.Scheduler_AdditionalOptions_NoNotificationTypeSelectedErrorMessage, nameof(AnyTypeOfNotificationEnabled));
            }

            OnPropertyChanged(nameof(AnyTypeOfNotificationEnabled));
        }
    }

    public bool SkipNotificationEnabled
    {
        get => _skipNotificationEnabled;
        set
        {
            // Same recomputation of the no-type error as in FailNotificationEnabled.
            SetField(ref _skipNotificationEnabled, value);
            _errorsVm.ClearErrors(nameof(AnyTypeOfNotificationEnabled));
            if (!AnyTypeOfNotificationEnabled)
            {
                _errorsVm.AddError(Resources.Scheduler_AdditionalOptions_NoNotificationTypeSelectedErrorMessage, nameof(AnyTypeOfNotificationEnabled));
            }

            OnPropertyChanged(nameof(AnyTypeOfNotificationEnabled));
        }
    }

    public bool CompleteNotificationEnabled
    {
        get => _completeNotificationEnabled;
        set
        {
            // Same recomputation of the no-type error as in FailNotificationEnabled.
            SetField(ref _completeNotificationEnabled, value);
            _errorsVm.ClearErrors(nameof(AnyTypeOfNotificationEnabled));
            if (!AnyTypeOfNotificationEnabled)
            {
                _errorsVm.AddError(Resources.Scheduler_AdditionalOptions_NoNotificationTypeSelectedErrorMessage, nameof(AnyTypeOfNotificationEnabled));
            }

            OnPropertyChanged(nameof(AnyTypeOfNotificationEnabled));
        }
    }

    /// <summary>
    /// With all three kinds false the no-type error is recorded, but it only counts in HasErrors
    /// while SendNotifications is true.
    /// </summary>
    public bool AnyTypeOfNotificationEnabled => FailNotificationEnabled || SkipNotificationEnabled || CompleteNotificationEnabled;

    public bool IsReadOnly
    {
        get => _isReadOnly;
        set
        {
            SetField(ref _isReadOnly, value);
            // The flag is pushed down only to the actions in the list at the time it is set.
            foreach (var viewModel in CommandLineActions)
            {
                viewModel.IsReadOnly = value;
            }
        }
    }

    public bool IsValid()
    {
        _errorsVm.ClearErrors(nameof(NotificationEmails));
        if (SendNotifications)
        {
            // Assigning the stored value to itself re-runs the setter's email checks, so an empty
            // or invalid list is reported even if it was never edited.
            NotificationEmails = _notificationEmails;
        }
        _errorsVm.ClearErrors(nameof(AnyTypeOfNotificationEnabled));
        // Unlike the kind setters, this check adds the no-type error only while notifications are
        // sent.
        if (SendNotifications && !AnyTypeOfNotificationEnabled)
        {
            _errorsVm.AddError(Resources.Scheduler_AdditionalOptions_NoNotificationTypeSelectedErrorMessage, nameof(AnyTypeOfNotificationEnabled));
            OnPropertyChanged(nameof(AnyTypeOfNotificationEnabled));
        }
        // With command line actions off, the actions are neither validated here nor counted in
        // HasErrors.
        if (!PerformCommandLineActions)
        {
            return !HasErrors;
        }
        var commandsAreValid = true;
        // Every action is validated without stopping at the first failure, so each one records its
        // own errors; the non-short-circuit & below likewise evaluates both operands.
        foreach (var commandViewModel in CommandLineActions)
        {
            var isCommandValid = commandViewModel.IsValid();
            commandsAreValid &= isCommandValid;
        }

        return !HasErrors & commandsAreValid;
    }

    public IEnumerable<TaskAction> GetTaskActions()
    {
        // Actions are sorted by type, and OrderBy is stable, so order within a type is kept;
        // actions with empty text are dropped. The query is deferred and reads the collection when
        // enumerated, not when this method returns.
        return CommandLineActions.OrderBy(a => a.ActionType)
                                 .Where(a => !string.IsNullOrEmpty(a.ActionText))
                                 .Select(a => new TaskAction
                                              {
                                                  Action = a.ActionText,
                                                  Type = a.ActionType
                                              });
    }

    public void ClearErrors()
    {
        // Clears each action's errors as well as this view model's own store.
        foreach (var commandViewModel in CommandLineActions)
        {
            commandViewModel.ClearErrors();
        }

        _errorsVm.Clear();
    }

    public IEnumerable GetErrors(string? propertyName)
    {
        return _errorsVm.GetErrors(propertyName);
    }

    /// <summary>
    /// Compares only the notification, sync and action settings plus the actions themselves;
    /// SyncIsAllowed, NotificationsAreAllowed, IsReadOnly and TaskType are not compared. Null or a
    /// different runtime type gives false before the reference check.
    /// </summary>
    public bool IsSameAs(AdditionalActionsViewModel? other)
    {
        if (other is null)
        {
            return false;
        }

        if (GetType() != other.GetType())
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Actions are compared pairwise in list order, so the same actions in a different order do
        // not match.
        var equalityComparer = new CommandLineActionViewModelComparer();
        return _notificationEmails == other._notificationEmails
               && _sendNotifications == other._sendNotifications
               && _syncAfterTaskRunning == other._syncAfterTaskRunning
               && _performCommandLineActions == other._performCommandLineActions
               && _failNotificationEnabled == other._failNotificationEnabled
               && _skipNotificationEnabled == other._skipNotificationEnabled
               && _completeNotificationEnabled == other._completeNotificationEnabled
               && CommandLineActions.SequenceEqual(other.CommandLineActions, equalityComparer);
    }

    public UserNotificationsView GetNotifications()
    {
        // The value is split only on the exact separator comma-space, and each entry is trimmed; a
        // null, empty or whitespace value yields an empty list.
        var emails = string.IsNullOrWhiteSpace(NotificationEmails) ? new List<string>() : NotificationEmails.Split(new[] { ", " }, StringSplitOptions.None)
                                                                                   .Select(s => s.Trim())
                                                                                   .ToList();

        // Enabled requires both the permission and the user's choice, e.g. SendNotifications true
        // with NotificationsAreAllowed false gives false.
        return new UserNotificationsView
               {
                   Enabled = NotificationsAreAllowed && SendNotifications,
                   Emails = emails,
                   CompleteNotificationEnabled = CompleteNotificationEnabled,
                   SkipNotificationEnabled = SkipNotificationEnabled,
                   FailNotificationEnabled = FailNotificationEnabled
               };
    }

    private void CreateNewCommandLineAction()
    {
        var newCommandLineAction = new CommandLineActionViewModel(RemoveActionCommand);
        CommandLineActions.Add(newCommandLineAction);
        newCommandLineAction.ErrorsChanged += ErrorsVm_OnErrorsChanged;
    }


    private void RemoveCommandLineAction(CommandLineActionViewModel? action)
    {
        // Null, or an action not in the list, is ignored.
        if (action is null || !CommandLineActions.Contains(action))
        {
            return;
        }

        CommandLineActions.Remove(action);
        // HasErrors is re-announced because the removed action's errors no longer count.
        OnPropertyChanged(nameof(HasErrors));
        if (CommandLineActions.Any())
        {
            return;
        }

        // Removing the last action turns command line actions off and adds a fresh blank one, so
        // the list is never left empty.
        PerformCommandLineActions = false;
        var newCommandLineAction = new CommandLineActionViewModel(RemoveActionCommand);
        CommandLineActions.Add(newCommandLineAction);
        newCommandLineAction.ErrorsChanged += ErrorsVm_OnErrorsChanged;
    }

    private void ErrorsVm_OnErrorsChanged(object? sender, DataErrorsChangedEventArgs e)
    {
        // Listeners always see this view model as sender, whether the change came from an action
        // or from the own error store.
        ErrorsChanged?.Invoke(this, e);
        OnPropertyChanged(nameof(HasErrors));
    }
}
