/*
 * Extension methods for scheduler tasks that answer yes/no questions, turn a schedule into display
 * text and start a run record. Each unsupported-property check is a type test for a NotSupported
 * placeholder value. The schedule text methods share one path: reject an unsupported schedule,
 * cast it to Schedule, treat a disabled schedule as on-demand, then read only the first trigger.
 * GetScheduleFullString joins the output of GetScheduleTypeString and GetScheduleDetailsString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using amazon.lib;
using PellaTia;
using Scheduler.Library.Tasks.Extensions;
using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Tasks.Serializers;
using Scheduler.Library.Triggers;
using Scheduler.Proto;
using ralveto.DataModels;
using ralveto.Utility;

namespace Scheduler.Library.Tasks.Helpers;

public static class SchedulerTaskHelpers
{
	/// <summary>
	/// Compares the entry count with the distinct count, so a one-time list of 9:00, 9:00, 10:00
	/// gives 2 &lt; 3 and returns true. Only the first trigger is examined. Unsupported or disabled
	/// schedules return false.
	/// </summary>
	public static bool ContainsDuplicatedScheduleData(this ISchedulerTask task)
	{
		if (task.Schedule.Value.IsUnsupported())
			return false;

		// Throws NotSupportedException when the schedule is supported but is not a Schedule.
		var schedule = task.Schedule.Value.Cast<Schedule>();
		if (!schedule.Enabled)
			return false;

		switch (schedule.Triggers.FirstOrDefault())
		{
			case OneTime oneTime:
				{
					var runAt = oneTime.TriggerData.RunAt;
					return runAt.Distinct().ToList().Count < runAt.Count;
				}
			case Weekly weekly:
				{
					var times = weekly.TriggerData.Times;
					return times.Distinct().ToList().Count < times.Count;
				}
			case BiWeekly biWeekly:
				{
					var times = biWeekly.TriggerData.Times;
					return times.Distinct().ToList().Count < times.Count;
				}
			default:
				return false;
		}
	}

	/// <summary>
	/// True when any model in export task data reports Exists() as false. Tasks with other data
	/// types always return false.
	/// </summary>
	public static bool ContainsMissingModels(this ISchedulerTask task)
	{
		if (task.Data.Value is ExportTaskData exportTaskData)
		{
			return exportTaskData.Models.Any(m => !m.Exists());
		}

		return false;
	}

	/// <summary>
	/// Tasks that are not ExportTask count as linked. An export task with null data, or with data
	/// listing no models, counts as unlinked.
	/// </summary>
	public static bool IsLinkedToModel(this ISchedulerTask task)
	{
		if (task is not ExportTask exportTask)
			return true;

		var data = exportTask.ExportData;
		if (data == null)
			return false;

		return data.Models.Any();
	}

	public static bool IsUnknown(this vim.ProjectReferenceV2 projectReference)
	{
		return projectReference.Schema == vim.ProjectReferenceSchema.ProjectReferenceSchemaUnknown
				|| projectReference.Value.NullOrWhiteSpace();
	}

	/// <summary>
	/// Adds skip conditions to the checks made by HasNotSupportedConfiguration.
	/// </summary>
	public static bool HasNotSupportedProperties(this ISchedulerTask task)
	{
		return task.HasNotSupportedConfiguration()
			|| task.SkipConditions.IsUnsupported();
	}

	public static bool HasNotSupportedConfiguration(this ISchedulerTask task)
	{
		return task.Data.Value.IsUnsupported()
			|| task.Schedule.Value.IsUnsupported()
			|| task.CustomActions.IsUnsupported()
			|| task.UserNotifications.IsUnsupported();
	}

	/// <summary>
	/// The list is always created, even when empty. Names are added in a fixed order: Data,
	/// Schedule, CustomActions, UserNotifications, SkipConditions.
	/// </summary>
	public static bool HasNotSupportedPropertyNames(this ISchedulerTask task, out List<string> propertyNames)
	{
		propertyNames = new List<string>();
		if (task.Data.Value.IsUnsupported())
			propertyNames.Add("Data");
		if (task.Schedule.Value.IsUnsupported())
			propertyNames.Add("Schedule");
		if (task.CustomActions.IsUnsupported())
			propertyNames.Add("CustomActions");
		if (task.UserNotifications.IsUnsupported())
			propertyNames.Add("UserNotifications");
		if (task.SkipConditions.IsUnsupported())
			propertyNames.Add("SkipConditions");

		return propertyNames.Any();
	}

	/// <summary>
	/// A type test, so a null value counts as supported.
	/// </summary>
	public static bool IsUnsupported(this ITaskSettings taskSettings) => taskSettings is NotSupportedTaskSettings;

	public static bool IsUnsupported(this ITaskSchedule taskSchedule) => taskSchedule is NotSupportedTaskSchedule;

	public static bool IsUnsupported(this PropertyWithTimestamp<ITaskUserNotifications> propertyUserNotifications)
	{
		return propertyUserNotifications.Value is NotSupportedTaskUserNotifications;
	}

	public static bool IsUnsupported(this PropertyWithTimestamp<ITaskCustomActions> propertyCustomActions)
	{
		return propertyCustomActions.Value is NotSupportedTaskCustomActions;
	}

	public static bool IsUnsupported(this PropertyWithTimestamp<ITaskSkipConditions> propertySkipConditions)
	{
		return propertySkipConditions.Value is NotSupportedTaskSkipConditions;
	}

	public static T Cast<T>(this ITaskSchedule taskSchedule) where T : class, ITaskSchedule
	{
		if (taskSchedule is not T t)
			throw new NotSupportedException("Unsupported task schedule type: " + taskSchedule.GetType().FullName);
		return t;
	}

	// Written for the build (QueuedTaskExtensions reads the skip conditions this way): as Cast above, for skip conditions.
	public static T Cast<T>(this PropertyWithTimestamp<ITaskSkipConditions> skipConditions) where T : class, ITaskSkipConditions
	{
		if (skipConditions.Value is not T t)
			throw new NotSupportedException("Unsupported task skip conditions type: " + skipConditions.Value?.GetType().FullName);
		return t;
	}

	/// <summary>
	/// Throws NotSupportedException when the task data is not of type T.
	/// </summary>
	public static T Settings<T>(this ISchedulerTask task) where T : class, ITaskSettings
	{
		if (task.Data.Value is not T settings)
			throw new NotSupportedException("Unsupported task settings type: " + (task.Data.Value.GetType().FullName));
		return settings;
	}

	/// <summary>
	/// GetScheduleTypeString always puts a colon before the weekly and bi-weekly day list. When the
	/// type string already contains the colon, only a newline is added before the details. An empty
	/// details string gives just the type text.
	/// </summary>
	public static string GetScheduleFullString(this ITaskSchedule taskSchedule)
	{
		if (taskSchedule.IsUnsupported())
			return Resources.Scheduler_ScheduleIsUnavailable;

		var scheduleTypeString = taskSchedule.GetScheduleTypeString();
		var scheduleDetails = taskSchedule.GetScheduleDetailsString();

		if (string.IsNullOrWhiteSpace(scheduleDetails))
			return scheduleTypeString;
		else
			return !scheduleTypeString.Contains(Resources.Colon)
				? scheduleTypeString + Resources.Colon + '\n' + scheduleDetails
				: scheduleTypeString + '\n' + scheduleDetails;
	}

	public static string GetScheduleTypeString(this ITaskSchedule taskSchedule)
	{
		if (taskSchedule.IsUnsupported())
			return Resources.Scheduler_ScheduleIsUnavailable;

		// Throws when a supported schedule is not a Schedule.
		var schedule = taskSchedule.Cast<Schedule>();
		if (!schedule.Enabled)
			return Resources.Scheduler_TasksTable_OnDemandTask;

		// Only the first trigger decides the type. An enabled schedule with no triggers is logged
		// and shown as on-demand.
		var trigger = schedule.Triggers.FirstOrDefault();
		if (schedule.Enabled && trigger == null)
		{
			Log.Warning("Unable to get schedule type string: the schedule is empty while it was enabled.");
			return Resources.Scheduler_TasksTable_OnDemandTask;
		}

		switch (trigger)
		{
			case OneTime:
				return Resources.Scheduler_Schedule_CustomDatesScheduleName;
			case Weekly or BiWeekly:
				{
					var scheduleName = trigger switch
					{
						Weekly => Resources.Scheduler_Schedule_WeeklyScheduleName,
						BiWeekly => Resources.Scheduler_Schedule_BiWeeklyScheduleName,
						_ => string.Empty
					};

					var daysOfTheWeek = trigger switch
					{
						Weekly weeklySchedule => weeklySchedule.TriggerData.DaysOfTheWeek,
						BiWeekly biweeklySchedule => biweeklySchedule.TriggerData.DaysOfTheWeek,
						_ => DaysOfTheWeek.Invalid
					};

					// Days are added Monday to Sunday, whatever the flag order. For example,
					// Monday|Friday gives the weekly name, a colon, then Mon, comma, Fri.
					var dayNames = new List<string>();
					if (daysOfTheWeek.HasFlag(DaysOfTheWeek.Monday))
						dayNames.Add(Resources.Weekday_Mon);
					if (daysOfTheWeek.HasFlag(DaysOfTheWeek.Tuesday))
						dayNames.Add(Resources.Weekday_Tue);
					if (daysOfTheWeek.HasFlag(DaysOfTheWeek.Wednesday))
						dayNames.Add(Resources.Weekday_Wed);
					if (daysOfTheWeek.HasFlag(DaysOfTheWeek.Thursday))
						dayNames.Add(Resources.Weekday_Thu);
					if (daysOfTheWeek.HasFlag(DaysOfTheWeek.Friday))
						dayNames.Add(Resources.Weekday_Fri);
					if (daysOfTheWeek.HasFlag(DaysOfTheWeek.Saturday))
						dayNames.Add(Resources.Weekday_Sat);
					if (daysOfTheWeek.HasFlag(DaysOfTheWeek.Sunday))
						dayNames.Add(Resources.Weekday_Sun);

					return scheduleName + Resources.Colon + string.Join(Resources.Comma, dayNames);
				}
			// Unknown trigger types produce an empty string.
			default:
				return string.Empty;
		}
	}

	public static string GetScheduleDetailsString(this ITaskSchedule taskSchedule)
	{
		if (taskSchedule.IsUnsupported())
			return null;

		var schedule = taskSchedule.Cast<Schedule>();
		if (!schedule.Enabled)
			return null;

		var trigger = schedule.Triggers.FirstOrDefault();
		if (schedule.Enabled && trigger == null)
		{
			Log.Warning("Unable to get schedule details: the schedule is empty while it was enabled.");
			return null;
		}

		// Read once so every weekly time uses the current culture's short time pattern.
		var currentCultureTimeFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;

		// One-time entries are formatted with the "g" pattern (short date and time). Weekly
		// entries are TimeSpans, so each is added to a date to be formatted as a time of day. A
		// trigger of any other type gives null.
		var timesList = trigger switch
		{
			OneTime oneTime => oneTime.TriggerData.RunAt.Select(t => t.ToString("g")),
			Weekly weekly => weekly.TriggerData.Times.Select(t => (DateTime.MinValue.Date + t).ToString(currentCultureTimeFormat)),
			BiWeekly biWeekly => biWeekly.TriggerData.Times.Select(t => (DateTime.MinValue.Date + t).ToString(currentCultureTimeFormat)),
			_ => null
		};

		if (timesList == null)
			return null;

		// Puts the Comma resource between items, with none before the first. An empty list gives
		// an empty string, which GetScheduleFullString treats as no details.
		var resultString = timesList.Aggregate(string.Empty, (sum, curr) => (!string.IsNullOrEmpty(sum) ? sum + Resources.Comma : "") + curr);
		return resultString;
	}

	public static TaskRun CreateNewTaskRun(this ISchedulerTask task,
											DateTime scheduledTime,
											TaskRunTriggerKind triggerKind)
	{
		// When the skip conditions are unsupported, they are replaced in the run definition by the
		// default conditions, saved with the SaveNewOnly filter.
		var taskDefinition = TaskConverter.ToProto(task);

		if (task.SkipConditions.IsUnsupported())
		{
			taskDefinition.SkipCondition = SkipConditionsView.Default
				.ToProto(TaskSkipConditionsConverter.SaveConditionsFilter.SaveNewOnly);
		}

		// CreatedAt uses local time, and the initiator is the current user's e-mail.
		return new TaskRun(new TaskRunHeader
		{
			Definition = taskDefinition,
			TriggerKind = triggerKind,
			ScheduledTime = scheduledTime,
			InitiatorEmail = vim.UserInfo.CurrentUserEMail,
			CreatedAt = DateTime.Now
		});
	}
}
