// Written for the build: the task editor (034) reads a task's schedule, custom actions and user notifications
// as their concrete views this way; as SchedulerTaskHelpers.Cast, a value of another type throws.
using System;
using Scheduler.Library.Triggers;

namespace Scheduler.Library.Tasks.Helpers;

public static class PropertyWithTimestampCasts
{
	public static T Cast<T>(this PropertyWithTimestamp<ITaskSchedule> schedule) where T : class, ITaskSchedule =>
		CastValue<T>(schedule.Value, "schedule");

	public static T Cast<T>(this PropertyWithTimestamp<ITaskCustomActions> customActions) where T : class, ITaskCustomActions =>
		CastValue<T>(customActions.Value, "custom actions");

	public static T Cast<T>(this PropertyWithTimestamp<ITaskUserNotifications> userNotifications) where T : class, ITaskUserNotifications =>
		CastValue<T>(userNotifications.Value, "user notifications");

	private static T CastValue<T>(object value, string what) where T : class =>
		value as T ?? throw new NotSupportedException($"Unsupported task {what} type: " + value?.GetType().FullName);
}
