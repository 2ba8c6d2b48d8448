/*
 * Builds the full details view model for a clash detection task by combining a header, clash
 * settings, schedule and additional-actions view model. CreateEmpty produces an editable blank
 * set, while CreateFromTaskData maps a stored task and opens it in view mode. In both paths a
 * handler on the header copies each new EvvirelProjectItem into the clash view model, keeping the
 * two in step. The schedule and additional-actions parts come from the two helper factories held
 * in fields.
 */
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using DorviLin;
using SharedGui.Scheduler.Args;
using SharedGui.Scheduler.Data.Type;
using SharedGui.Scheduler.Helpers;
using SharedGui.Scheduler.ViewModels;
using Evvirel.Clashes;
using Scheduler.Library.Tasks.ClashDetection;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Library.Wrappers;
using Scheduler.Proto;
using vim;
using Library = Scheduler.Library;

namespace SharedGui.Scheduler.Factories;

public class ClashDetectionTaskDetailsViewModelFactory : BaseViewModelFactory<TaskDetailsViewModel, TaskDetailsViewModelArgs>
{
  /// <summary>
  /// Each factory instance creates its own helper factories when it is constructed.
  /// </summary>
  private readonly ScheduleViewModelFactory _scheduleViewModelFactory = new();
  private readonly AdditionalActionsViewModelFactory _additionalActionsViewModelFactory = new();

  public override TaskDetailsViewModel CreateEmpty(TaskDetailsViewModelArgs args)
  {
    var taskHeaderVm = new TaskHeaderViewModel {
      CadId = new HostApp.Id(),
      TaskType = TaskType.ClashDetection
    };
    var taskScheduleVm = _scheduleViewModelFactory.CreateEmpty(null);
    // CreateEmpty on the helper reads only the type, so a null task is passed.
    var taskAdditionalActionsVm = _additionalActionsViewModelFactory.CreateEmpty((null, TaskType.ClashDetection));

    // A blank task starts with all tests selected and no test nodes.
    var clashDetectionVm = new ClashDetectionViewModel(ClashDetectionTestsType.All, Enumerable.Empty<ClashTestTreeNodeViewModel>());
    // No initial copy is made here, so the clash view model gets a project item only after the
    // header raises a change for it.
    taskHeaderVm.PropertyChanged += (_, e) => {
      // Forward project item to update in dependent vm
      if (e.PropertyName == nameof(TaskHeaderViewModel.EvvirelProjectItem)) {
        clashDetectionVm.EvvirelProjectItem = taskHeaderVm.EvvirelProjectItem;
      }
    };

    return GetViewModel(taskHeaderVm, clashDetectionVm, taskScheduleVm, taskAdditionalActionsVm, null, DetailsMode.Modify);
  }

  public override TaskDetailsViewModel CreateFromTaskData(TaskDetailsViewModelArgs args)
  {
    var clashDetectionTask = (ClashDetectionTask)args.Task;
    // An unsupported version or missing clash data falls back to an empty clash view model flagged
    // unsupported.
    var isSupportedVersion = !SchedulerTaskHelpers.IsUnsupported(clashDetectionTask.Data.Value);

    var projectItemProvider = RevisionControl.GetProjectItemProvider(clashDetectionTask.ProjectReference);
    var clashData = clashDetectionTask.CdData;
    ClashDetectionViewModel clashDetectionVm;

    if (isSupportedVersion && clashData is not null) {
      var testType = GetClashDetectionTestsType(clashData);
      var detectionTests = GetClashDetectionTestViewModels(testType, clashData);

      // AnalyzeSyncAndReport sets both RunClashDetection and SyncWithIssueTracker; AnalyzeClashes
      // sets only the first and Sync only the second.
      clashDetectionVm = new ClashDetectionViewModel(testType, detectionTests) {
        RunClashDetection = clashData.OperationType is ClashDetectionOperation.AnalyzeClashes or ClashDetectionOperation.AnalyzeSyncAndReport,
        SyncWithIssueTracker = clashData.OperationType is ClashDetectionOperation.Sync or ClashDetectionOperation.AnalyzeSyncAndReport,
        TestsSyncType = clashData.ReviewedOnly ? ClashDetectionTestsSyncType.ReviewedOnly : ClashDetectionTestsSyncType.AllTests
      };
    }
    else {
      clashDetectionVm = new ClashDetectionViewModel(ClashDetectionTestsType.All, Enumerable.Empty<ClashTestTreeNodeViewModel>()) {
        IsSupportedVersion = false
      };
    }
    
    var taskHeaderVm = new TaskHeaderViewModel {
      IsSupportedVersion = isSupportedVersion,
      EvvirelProjectItemProvider = projectItemProvider,
      TaskName = clashDetectionTask.DisplayName.Value,
      TaskUuid = clashDetectionTask.Uuid,
      TaskAlias = clashDetectionTask.Alias.Value,
      TaskType = TaskType.ClashDetection
    };
    
    // The current item is copied once before subscribing, because the handler reacts only to later
    // changes.
    clashDetectionVm.EvvirelProjectItem = taskHeaderVm.EvvirelProjectItem;
    taskHeaderVm.PropertyChanged += (_, e) => {
      // Forward project item to update in dependent vm
      if (e.PropertyName == nameof(TaskHeaderViewModel.EvvirelProjectItem)) {
        clashDetectionVm.EvvirelProjectItem = taskHeaderVm.EvvirelProjectItem;
      }
    };
    
    var taskScheduleVm = _scheduleViewModelFactory.CreateFromTaskData(clashDetectionTask.Schedule.Value);
    var taskAdditionalActionsVm = _additionalActionsViewModelFactory.CreateFromTaskData((clashDetectionTask, TaskType.ClashDetection));

    // Stored tasks open in View mode with the task kept as OriginalTask, whereas CreateEmpty
    // passes no task and Modify.
    return GetViewModel(taskHeaderVm, clashDetectionVm, taskScheduleVm, taskAdditionalActionsVm, clashDetectionTask, DetailsMode.View);
  }

  private static TaskDetailsViewModel GetViewModel(
    TaskHeaderViewModel taskHeaderVm,
    ClashDetectionViewModel clashDetectionVm,
    ScheduleViewModel scheduleVm,
    AdditionalActionsViewModel additionalActionsVm,
    Library.Tasks.ISchedulerTask task = null,
    DetailsMode mode = DetailsMode.View)
  {
    return new TaskDetailsViewModel {
      OriginalTask = task,
      ViewMode = mode,
      TaskHeaderVm = taskHeaderVm,
      ClashDetectionVm = clashDetectionVm,
      ScheduleVm = scheduleVm,
      AdditionalActionsVm = additionalActionsVm
    };
  }

  /// <summary>
  /// Labels win over tests: data with both labels and tests yields ByLabels, and null or empty
  /// lists fall through to All.
  /// </summary>
  private static ClashDetectionTestsType GetClashDetectionTestsType(ClashDetectionTaskData data)
  {
    if (data.Labels?.Any() ?? false) {
      return ClashDetectionTestsType.ByLabels;
    }
    if (data.Tests?.Any() ?? false) {
      return ClashDetectionTestsType.BySelection;
    }
    return ClashDetectionTestsType.All;
  }

  private static IEnumerable<ClashTestTreeNodeViewModel> GetClashDetectionTestViewModels(ClashDetectionTestsType type, ClashDetectionTaskData data)
  {
    // Label nodes use the label as both display name and id; selected tests use the test's display
    // name and Guid.
    var testViewModels = type switch {
      ClashDetectionTestsType.ByLabels => data.Labels?.Select(l => new ClashTestTreeNodeViewModel(l, l)),
      ClashDetectionTestsType.BySelection => data.Tests?.Select(t => new ClashTestTreeNodeViewModel(t.DisplayName, t.Guid)),
      ClashDetectionTestsType.All => null,
      _ => NotImplementedFeature.WithDefault<IEnumerable<ClashTestTreeNodeViewModel>>(null)
    };
    // A null result from any arm, such as All or a missing list, becomes an empty sequence.
    return testViewModels ?? Enumerable.Empty<ClashTestTreeNodeViewModel>();
  }
}
