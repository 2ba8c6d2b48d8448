/*
 * Extension methods that attach named properties to a StatisticEventBuilder, so that an event is
 * built by chaining calls. Most store one argument under a fixed camel-case key. The key does not
 * always follow the method name, and some keys are written by more than one method.
 * WithTaskSchedule and WithAdditionActionAndUserNotifications inspect a schedule or a task, derive
 * several values from it, and delegate to WithDaysOfWeek and WithAddActions. Enum values whose
 * text holds several comma-separated names are split into string lists before they are stored.
 */
using amazon.lib.StatisticEvent;
using Scheduler.Proto;
using Scheduler.Library.Tasks;
using Scheduler.Library.Tasks.ClashDetection;
using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Triggers;

namespace Scheduler.Library.StatisticEvent;

public static class StatisticEventHelper
{
    public static StatisticEventBuilder WithSuccess(this StatisticEventBuilder builder, bool isSuccess)
    {
        return builder.WithProperty("success", isSuccess);
    }

    /// <summary>
    /// Both WithError overloads write the "error" key, one as a single string and one as a list, so
    /// that key can hold either shape.
    /// </summary>
    public static StatisticEventBuilder WithError(this StatisticEventBuilder builder, string error)
    {
        return builder.WithProperty("error", error);
    }

    public static StatisticEventBuilder WithError(this StatisticEventBuilder builder, List<string> errors)
    {
        return builder.WithProperty("error", errors);
    }

    /// <summary>
    /// Any enum type is accepted as a boxed Enum, whereas WithTaskSchedule writes the same
    /// "scheduleType" key with string values instead.
    /// </summary>
    public static StatisticEventBuilder WithScheduleType(this StatisticEventBuilder builder, Enum scheduleType)
    {
        return builder.WithProperty("scheduleType", scheduleType);
    }
    
    /// <summary>
    /// WithTaskSchedule also writes "endDateEnabled", but only for an enabled Schedule.
    /// </summary>
    public static StatisticEventBuilder WithEndDateEnabled(this StatisticEventBuilder builder, bool endDateEnabled)
    {
        return builder.WithProperty("endDateEnabled", endDateEnabled);
    }

    /// <summary>
    /// The value reaches WithProperty as an Enum, so how it is rendered is decided by the builder,
    /// as for the other Enum-typed methods here.
    /// </summary>
    public static StatisticEventBuilder WithSource(this StatisticEventBuilder builder, Enum source)
    {
        return builder.WithProperty("source", source);
    }

    /// <summary>
    /// WithCad, WithOldCad and WithNewCad store a name under three separate keys, so one event can
    /// carry an old and a new name side by side.
    /// </summary>
    public static StatisticEventBuilder WithCad(this StatisticEventBuilder builder, string cadName)
    {
        return builder.WithProperty("cad", cadName);
    }

    public static StatisticEventBuilder WithOldCad(this StatisticEventBuilder builder, string cadName)
    {
        return builder.WithProperty("oldCad", cadName);
    }

    public static StatisticEventBuilder WithNewCad(this StatisticEventBuilder builder, string cadName)
    {
        return builder.WithProperty("newCad", cadName);
    }

    public static StatisticEventBuilder WithTrigger(this StatisticEventBuilder builder, Enum trigger)
    {
        return builder.WithProperty("trigger", trigger);
    }

    /// <summary>
    /// The nullable parameter lets an unknown queue time be passed as null, unlike the non-nullable
    /// TimeSpan timings further down.
    /// </summary>
    public static StatisticEventBuilder WithTimeInQueue(this StatisticEventBuilder builder, TimeSpan? timeInQueue)
    {
        return builder.WithProperty("timeInQueue", timeInQueue);
    }

    public static StatisticEventBuilder WithStatus(this StatisticEventBuilder builder, Enum status)
    {
        return builder.WithProperty("status", status);
    }

    /// <summary>
    /// Several options here are stored as free strings rather than bools (worksets, point clouds,
    /// lines mode, group by, coordinates only, publish method, missing links), so their values are
    /// whatever text the caller passes.
    /// </summary>
    public static StatisticEventBuilder WithWorksetsOption(this StatisticEventBuilder builder, string worksetsOption)
    {
        return builder.WithProperty("worksetsOption", worksetsOption);
    }

    /// <summary>
    /// Each publish option is recorded as one flag per call, and no check is made here that related
    /// flags, such as textures and feHiTextures, agree.
    /// </summary>
    public static StatisticEventBuilder WithPublish3DModel(this StatisticEventBuilder builder, bool publish3DModel)
    {
        return builder.WithProperty("publish3DModel", publish3DModel);
    }

    public static StatisticEventBuilder WithViewpoints(this StatisticEventBuilder builder, bool viewpoints)
    {
        return builder.WithProperty("viewpoints", viewpoints);
    }

    public static StatisticEventBuilder WithTextures(this StatisticEventBuilder builder, bool textures)
    {
        return builder.WithProperty("textures", textures);
    }

    public static StatisticEventBuilder WithFeHiTextures(this StatisticEventBuilder builder, bool feHiTextures)
    {
        return builder.WithProperty("feHiTextures", feHiTextures);
    }

    public static StatisticEventBuilder WithGrids(this StatisticEventBuilder builder, bool grids)
    {
        return builder.WithProperty("grids", grids);
    }

    public static StatisticEventBuilder WithRooms(this StatisticEventBuilder builder, bool rooms)
    {
        return builder.WithProperty("rooms", rooms);
    }

    public static StatisticEventBuilder WithAreas(this StatisticEventBuilder builder, bool areas)
    {
        return builder.WithProperty("areas", areas);
    }

    public static StatisticEventBuilder WithPointClouds(this StatisticEventBuilder builder, string pointClouds)
    {
        return builder.WithProperty("pointClouds", pointClouds);
    }

    public static StatisticEventBuilder WithLines(this StatisticEventBuilder builder, bool lines)
    {
        return builder.WithProperty("lines", lines);
    }

    public static StatisticEventBuilder WithLinesMode(this StatisticEventBuilder builder, string linesMode)
    {
        return builder.WithProperty("linesMode", linesMode);
    }

    public static StatisticEventBuilder WithPublishSheets(this StatisticEventBuilder builder, bool publishSheets)
    {
        return builder.WithProperty("publishSheets", publishSheets);
    }

    /// <summary>
    /// Nullable, so a third state with no value can be recorded, whereas the neighbouring publish
    /// flags are plain bools.
    /// </summary>
    public static StatisticEventBuilder WithSheetSet(this StatisticEventBuilder builder, bool? sheetSet)
    {
        return builder.WithProperty("sheetSet", sheetSet);
    }

    public static StatisticEventBuilder WithGroupBy(this StatisticEventBuilder builder, string groupBy)
    {
        return builder.WithProperty("groupBy", groupBy);
    }

    public static StatisticEventBuilder WithLinkedFiles(this StatisticEventBuilder builder, bool linkedFiles)
    {
        return builder.WithProperty("linkedFiles", linkedFiles);
    }

    public static StatisticEventBuilder WithParallelPublish(this StatisticEventBuilder builder, bool parallelPublish)
    {
        return builder.WithProperty("parallelPublish", parallelPublish);
    }

    public static StatisticEventBuilder WithCoordinatesOnly(this StatisticEventBuilder builder, string coordinatesOnly)
    {
        return builder.WithProperty("coordinatesOnly", coordinatesOnly);
    }

    public static StatisticEventBuilder WithPublishMethod(this StatisticEventBuilder builder, string publishMethod)
    {
        return builder.WithProperty("publishMethod", publishMethod);
    }

    public static StatisticEventBuilder WithMatchingBy(this StatisticEventBuilder builder, Enum matchingBy)
    {
        return builder.WithProperty("matchingBy", matchingBy);
    }

    public static StatisticEventBuilder WithObjectParts(this StatisticEventBuilder builder, bool objectParts)
    {
        return builder.WithProperty("objectParts", objectParts);
    }

    public static StatisticEventBuilder WithCompatibilityMode(this StatisticEventBuilder builder, bool compatibilityMode)
    {
        return builder.WithProperty("compatibilityMode", compatibilityMode);
    }

    public static StatisticEventBuilder WithDuplicateNestedLinks(this StatisticEventBuilder builder, bool duplicateNestedLinks)
    {
        return builder.WithProperty("duplicateNestedLinks", duplicateNestedLinks);
    }

    public static StatisticEventBuilder WithErrorsSuppression(this StatisticEventBuilder builder, bool errorsSuppression)
    {
        return builder.WithProperty("errorsSuppression", errorsSuppression);
    }

    public static StatisticEventBuilder WithMissingLinks(this StatisticEventBuilder builder, string missingLinks)
    {
        return builder.WithProperty("missingLinks", missingLinks);
    }

    public static StatisticEventBuilder WithRevitLanguage(this StatisticEventBuilder builder, string revitLanguage)
    {
        return builder.WithProperty("revitLanguage", revitLanguage);
    }

    public static StatisticEventBuilder WithNoChanges(this StatisticEventBuilder builder, bool noChanges)
    {
        return builder.WithProperty("noChanges", noChanges);
    }

    public static StatisticEventBuilder WithIfcGuid(this StatisticEventBuilder builder, bool ifcGuid)
    {
        return builder.WithProperty("ifcGuid", ifcGuid);
    }

    public static StatisticEventBuilder WithNavisLicense(this StatisticEventBuilder builder, Enum navisLicense)
    {
        return builder.WithProperty("navisLicense", navisLicense);
    }

    public static StatisticEventBuilder WithBlockReference(this StatisticEventBuilder builder, bool blockReference)
    {
        return builder.WithProperty("blockReference", blockReference);
    }

    /// <summary>
    /// Counts are plain ints and no range check is made here.
    /// </summary>
    public static StatisticEventBuilder WithNumberOfSheets(this StatisticEventBuilder builder, int numberOfSheets)
    {
        return builder.WithProperty("numberOfSheets", numberOfSheets);
    }

    public static StatisticEventBuilder WithNumberOfModels(this StatisticEventBuilder builder, int numberOfModels)
    {
        return builder.WithProperty("numberOfModels", numberOfModels);
    }

    public static StatisticEventBuilder WithNumberOfLinks(this StatisticEventBuilder builder, int numberOfLinks)
    {
        return builder.WithProperty("numberOfLinks", numberOfLinks);
    }

    /// <summary>
    /// Each timing method stores one TimeSpan under its own key and does no measuring itself.
    /// </summary>
    public static StatisticEventBuilder WithCadLoadingTime(this StatisticEventBuilder builder, TimeSpan cadLoadingTime)
    {
        return builder.WithProperty("cadLoadingTime", cadLoadingTime);
    }

    public static StatisticEventBuilder WithCommitTime(this StatisticEventBuilder builder, TimeSpan commitTime)
    {
        return builder.WithProperty("commitTime", commitTime);
    }

    public static StatisticEventBuilder WithExportTime(this StatisticEventBuilder builder, TimeSpan exportTime)
    {
        return builder.WithProperty("exportTime", exportTime);
    }

    public static StatisticEventBuilder WithImportTime(this StatisticEventBuilder builder, TimeSpan importTime)
    {
        return builder.WithProperty("importTime", importTime);
    }

    public static StatisticEventBuilder WithLaunchSceneProcessorTime(this StatisticEventBuilder builder, TimeSpan launchSceneProcessorTime)
    {
        return builder.WithProperty("launchSceneProcessorTime", launchSceneProcessorTime);
    }

    public static StatisticEventBuilder WithMergeScenesTime(this StatisticEventBuilder builder, TimeSpan mergeScenesTime)
    {
        return builder.WithProperty("mergeScenesTime", mergeScenesTime);
    }

    public static StatisticEventBuilder WithMoveImportToViewerTime(this StatisticEventBuilder builder, TimeSpan moveImportToViewerTime)
    {
        return builder.WithProperty("moveImportToViewerTime", moveImportToViewerTime);
    }

    public static StatisticEventBuilder WithUpdateTime(this StatisticEventBuilder builder, TimeSpan updateTime)
    {
        return builder.WithProperty("updateTime", updateTime);
    }

    public static StatisticEventBuilder WithFileType(this StatisticEventBuilder builder, Enum fileType)
    {
        return builder.WithProperty("fileType", fileType);
    }

    public static StatisticEventBuilder WithClashOption(this StatisticEventBuilder builder, string clashOption)
    {
        return builder.WithProperty("clashOption", clashOption);
    }

    public static StatisticEventBuilder WithClashAction(this StatisticEventBuilder builder, Enum clashAction)
    {
        return builder.WithProperty("clashAction", clashAction);
    }

    public static StatisticEventBuilder WithNumberOfClashTests(this StatisticEventBuilder builder, int numberOfClashTests)
    {
        return builder.WithProperty("numberOfClashTests", numberOfClashTests);
    }

    public static StatisticEventBuilder WithNumberOfLabels(this StatisticEventBuilder builder, int numberOfLabels)
    {
        return builder.WithProperty("numberOfLabels", numberOfLabels);
    }

    public static StatisticEventBuilder WithTaskType(this StatisticEventBuilder builder, Enum taskType)
    {
        return builder.WithProperty("taskType", taskType);
    }

    /// <summary>
    /// The key is "actionType" rather than a name derived from the method, and it differs from the
    /// "taskType" key of WithTaskType.
    /// </summary>
    public static StatisticEventBuilder WithCmdActionType(this StatisticEventBuilder builder, Enum actionType)
    {
        return builder.WithProperty("actionType", actionType);
    }

    /// <summary>
    /// The enum's text is split at commas and trimmed, so a value whose ToString gives "A, B"
    /// becomes ["A", "B"], and a single name gives a one-entry list.
    /// </summary>
    public static StatisticEventBuilder WithEditedFields(this StatisticEventBuilder builder, TaskDefinitionFields fields)
    {
        var editedFieldsList = fields.ToString().Split(',')
                                     .Select(s => s.Trim())
									 .ToList();
        return builder.WithProperty("editedFields", editedFieldsList);
    }

    public static StatisticEventBuilder WithTaskSchedule(this StatisticEventBuilder builder, ITaskSchedule taskSchedule)
    {
        // Any other ITaskSchedule implementation adds nothing, and the builder comes back
        // unchanged.
        if (taskSchedule is not Schedule schedule)
        {
            return builder;
        }

        // A disabled schedule is reported only as "OnDemand", without endDateEnabled or days.
        if (!schedule.Enabled)
        {
            // The result of WithProperty is not used, and the method returns the builder instance
            // it was given.
            builder.WithProperty("scheduleType", "OnDemand");
            return builder;
        }

        // Only the first trigger is described. A missing trigger or any other trigger type is
        // recorded by its type name, or null when there is no trigger.
        var trigger = schedule.Triggers.FirstOrDefault();
        // Example: a first trigger of type Weekly gives "EveryWeek", BiWeekly gives
        // "EveryTwoWeeks" and OneTime gives "CustomDates".
        var scheduleType = trigger?.Type switch
        {
            TriggerType.OneTime => "CustomDates",
            TriggerType.Weekly => "EveryWeek",
            TriggerType.BiWeekly => "EveryTwoWeeks",
            _ => trigger?.Type.ToString(),
        };

        builder.WithProperty("scheduleType", scheduleType);
        // Days are recorded only for Weekly and BiWeekly triggers, and both carry DaysOfTheWeek in
        // TriggerData, so the value is read through whichever cast succeeds.
        if (trigger?.Type is TriggerType.Weekly or TriggerType.BiWeekly)
        {
            var daysOfTheWeek = (trigger as Weekly)?.TriggerData.DaysOfTheWeek ?? (trigger as BiWeekly)?.TriggerData.DaysOfTheWeek;
            WithDaysOfWeek(builder, daysOfTheWeek.Value);
        }
        
        // True whenever the schedule has an end date, and it is written only after the schedule
        // has passed the enabled check.
        builder.WithProperty("endDateEnabled", schedule.EndDate.HasValue);
        return builder;
    }

    /// <summary>
    /// The same split as WithEditedFields is used, so a text like "A, B" yields ["A", "B"] under
    /// "daysOfWeek".
    /// </summary>
    public static StatisticEventBuilder WithDaysOfWeek(this StatisticEventBuilder builder, DaysOfTheWeek daysOfWeek)
    {
        var daysOfTheWeek = daysOfWeek.ToString().Split(',')
                                      .Select(s => s.Trim())
                                      .ToList();
        return builder.WithProperty("daysOfWeek", daysOfTheWeek);
    }

    /// <summary>
    /// Gathers the task's custom actions and notification switches and hands them to
    /// WithAddActions, which stores them together as a single "addActions" list.
    /// </summary>
    public static StatisticEventBuilder WithAdditionActionAndUserNotifications(this StatisticEventBuilder builder, ISchedulerTask task)
    {
        List<TaskAction>? actions = null;
        // When CustomActions.Value is not a CustomActionsView, actions stay null and
        // WithAddActions lists no action types.
        if (task.CustomActions.Value is CustomActionsView view)
        {
            actions = view.Actions;
        }

        var failNotification = false;
        var skipNotification = false;
        var completeNotification = false;
        // Each notification switch stays false unless UserNotifications.Value is a
        // UserNotificationsView.
        if (task.UserNotifications.Value is UserNotificationsView userNotificationsView)
        {
            failNotification = userNotificationsView.FailNotificationEnabled;
            skipNotification = userNotificationsView.SkipNotificationEnabled;
            completeNotification = userNotificationsView.CompleteNotificationEnabled;
        }
        // && binds tighter than ||, so sync is true only for an ExportTask or a ClashDetectionTask
        // whose SyncProject is set, and other task types never add "Sync".
        builder.WithAddActions(actions,
            task is ExportTask exportTask && exportTask.SyncProject || 
            task is ClashDetectionTask clashDetectionTask && clashDetectionTask.SyncProject,
            failNotification,
            skipNotification, 
            completeNotification);
        return builder;
    }

    /// <summary>
    /// Builds the list in a fixed order: action type names as given, then "Sync", "FailNotify",
    /// "CancelNotify", "SuccessNotify". Example: one action of type X with sync and skipNotify set
    /// gives ["X", "Sync", "CancelNotify"].
    /// </summary>
    public static StatisticEventBuilder WithAddActions(this StatisticEventBuilder builder, IEnumerable<TaskAction>? actions, bool sync, bool failNotify, bool skipNotify, bool completeNotify)
    {
        var actionsFields = new List<string>();
        if (actions is not null)
        {
            actionsFields.AddRange(actions.Select(a => a.Type.ToString()));
        }
        if(sync)
        {
            actionsFields.Add("Sync");
        }
        if (failNotify)
        {
            actionsFields.Add("FailNotify");
        }
        // The skip switch is recorded as "CancelNotify" and the complete switch as
        // "SuccessNotify", not under their parameter names.
        if (skipNotify)
        {
            actionsFields.Add("CancelNotify");
        }
        if (completeNotify)
        {
            actionsFields.Add("SuccessNotify");
        }

        // The key is written even when nothing applies, and it then holds an empty list.
        return builder.WithProperty("addActions", actionsFields);
    }
}
