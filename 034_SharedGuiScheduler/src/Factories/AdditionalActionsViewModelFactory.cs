/*
 * Builds the additional-actions view model for a scheduler task, either blank with only a task
 * type or filled from the task's custom actions, user notifications and sync flag. When either the
 * custom actions or the notifications are in an unsupported format, the result carries only the
 * type and an unsupported marker, and nothing else is read.
 */
using System.Linq;
using SharedGui.Scheduler.ViewModels;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Proto;
using Library = Scheduler.Library;

namespace SharedGui.Scheduler.Factories;

public class AdditionalActionsViewModelFactory : BaseViewModelFactory<AdditionalActionsViewModel, (Library.Tasks.BaseSchedulerTask Task, TaskType Type)>
{
  /// <summary>
  /// The task half of the tuple is not read here, so callers may pass null for it.
  /// </summary>
  public override AdditionalActionsViewModel CreateEmpty((Library.Tasks.BaseSchedulerTask Task, TaskType Type) data)
  {
    var taskType = data.Type;
    return new AdditionalActionsViewModel {
      TaskType = taskType,
    };
  }

  public override AdditionalActionsViewModel CreateFromTaskData((Library.Tasks.BaseSchedulerTask Task, TaskType Type) data)
  {
    var (baseTask, type) = data;
    
    var isUnsupported = SchedulerTaskHelpers.IsUnsupported(baseTask.CustomActions) || SchedulerTaskHelpers.IsUnsupported(baseTask.UserNotifications);
    if (isUnsupported) {
      return new AdditionalActionsViewModel {
        IsSupportedVersion = false,
        TaskType = type
      };
    }

    var customAction = baseTask.CustomActions.Cast<Library.Tasks.CustomActionsView>();
    var userNotifications = baseTask.UserNotifications.Cast<Library.Tasks.UserNotificationsView>();

    // In the supported path the type comes from the task header, not from the type passed in;
    // emails are joined with semicolons, so [a, b] becomes "a;b".
    var viewModel = new AdditionalActionsViewModel {
      TaskType = baseTask.Header.Type,
      PerformCommandLineActions = customAction.Enabled,
      SendNotifications = userNotifications.Enabled,
      NotificationEmails = string.Join(";", userNotifications.Emails),
      CompleteNotificationEnabled = userNotifications.CompleteNotificationEnabled,
      FailNotificationEnabled = userNotifications.FailNotificationEnabled,
      SkipNotificationEnabled = userNotifications.SkipNotificationEnabled,
      SyncAfterTaskRunning = baseTask.SyncProject,
    };

    // Clear collection if initial actions exist
    var actions = customAction.Actions;
    // With no actions, whatever CommandLineActions already holds is kept.
    if (actions.Any()) {
      viewModel.CommandLineActions.Clear();
    }

    foreach (var taskAction in actions) {
      var actionViewModel = new CommandLineActionViewModel(viewModel.RemoveActionCommand) {
        ActionText = taskAction.Action,
        ActionType = taskAction.Type
      };
      viewModel.CommandLineActions.Add(actionViewModel);
    }

    return viewModel;
  }
}
