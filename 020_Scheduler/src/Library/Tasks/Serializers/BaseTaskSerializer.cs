/*
 * Converts a scheduler task to and from its TaskDefinition proto for one task type and settings
 * type. Serializing requires settings to be present and turns each part (settings, schedule,
 * notifications, custom actions, skip conditions) into its proto form. Deserializing creates the
 * task through its parameterless constructor and sets each property by name through TypeHelper.
 * Settings that fail to parse as TTaskSettings are wrapped in NotSupportedTaskSettings rather than
 * failing the whole task, so the raw proto survives a later save.
 */
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Library.Triggers;
using Scheduler.Proto;
using ralveto;
using ralveto.Utility;

namespace Scheduler.Library.Tasks.Serializers;

/// <summary>
/// Base class TaskSerializer
/// </summary>
/// <typeparam name="TSchedulerTask">Target scheduler task type</typeparam>
/// <typeparam name="TTaskSettings">Target task settings type</typeparam>
public abstract class BaseTaskSerializer<TSchedulerTask, TTaskSettings> : ITaskSerializer<TSchedulerTask>
	where TSchedulerTask : class, ISchedulerTask
	where TTaskSettings : class, ITaskSettings
{
	/// <summary>
	/// The cast throws InvalidCastException when the interface caller passes a task of another
	/// type.
	/// </summary>
	TaskDefinition ITaskSerializer.SerializeTask(ISchedulerTask schedulerTask) => SerializeTaskToProto((TSchedulerTask)schedulerTask);

	ISchedulerTask ITaskSerializer.DeserializeTask(TaskDefinition taskDefinition) => DeserializeTaskFromProto(taskDefinition);

	public virtual TaskDefinition SerializeTaskToProto(TSchedulerTask task)
	{
		// Checked first so that a task with no settings fails before any part is converted.
		if (task.Data.Value == null)
		{
			throw new InvalidOperationException("Task settings should not be empty, task type: " + task.GetType().Name);
		}

		TaskSettings settingsDto = task.Data.ToProto();
		TaskSchedule scheduleDto = task.Schedule.ToProto();
		TaskUsersNotify usersNotifyDto = task.UserNotifications.ToProto();
		TaskCustomActions customActionDto = task.CustomActions.ToProto();
		// Only skip conditions passing the SaveNewOnly filter are written.
		TaskScheduleSkipCondition skipConditionDto = task.SkipConditions.ToProto(TaskSkipConditionsConverter.SaveConditionsFilter.SaveNewOnly);

		return new TaskDefinition
		{
			Uuid = task.Uuid,
			Region = task.Region?.ToString(),
			Header = task.Header,
			Project = task.ProjectReference,
			DisplayName = task.DisplayName,
			Alias = task.Alias,
			AdditionalProperties = task.AdditionalProperties,
			Statistics = task.Statistics,
			Settings = settingsDto,
			Schedule = scheduleDto,
			SkipCondition = skipConditionDto,
			UsersNotify = usersNotifyDto,
			CustomActions = customActionDto
		};
	}

	public virtual TSchedulerTask DeserializeTaskFromProto(TaskDefinition taskDefinition)
	{
		// TSchedulerTask needs a public parameterless constructor; Activator throws for types that
		// lack one.
		if (Activator.CreateInstance(typeof(TSchedulerTask)) is not TSchedulerTask task)
		{
			throw new InvalidOperationException($"Failed to create instance of {typeof(TSchedulerTask)} as {nameof(ISchedulerTask)}");
		}

		TypeHelper.SetProperty(task, nameof(task.Uuid), taskDefinition.Uuid);
		TypeHelper.SetProperty(task, nameof(task.Region), RegionInfo.From(taskDefinition.Region));
		TypeHelper.SetProperty(task, nameof(task.Header), taskDefinition.Header);
		TypeHelper.SetProperty(task, nameof(task.ProjectReference), taskDefinition.Project);
		TypeHelper.SetProperty(task, nameof(task.DisplayName), taskDefinition.DisplayName);
		TypeHelper.SetProperty(task, nameof(task.Alias), taskDefinition.Alias);
		TypeHelper.SetProperty(task, nameof(task.AdditionalProperties), taskDefinition.AdditionalProperties);
		TypeHelper.SetProperty(task, nameof(task.Statistics), taskDefinition.Statistics);
		// Schedule and skip conditions go through ParseProtoAsProperty, while settings are parsed
		// separately below so that their failures can be caught.
		TypeHelper.SetProperty(task, nameof(task.Schedule), taskDefinition.Schedule.ParseProtoAsProperty());
		TypeHelper.SetProperty(task, nameof(task.SkipConditions), taskDefinition.SkipCondition.ParseProtoAsProperty());

		ITaskSettings settings;
		// On any parse error the raw settings proto is kept, and TaskSettingsConverter.ToProto
		// returns it unchanged on the next save.
		try
		{
			settings = taskDefinition.Settings.ParseProtoAs<TTaskSettings>();
		}
		catch (Exception e)
		{
			settings = new NotSupportedTaskSettings(taskDefinition.Settings)
			{
				FailureReason = e.Message,
			};
		}

		// The timestamp comes from Settings.ModifiedAt, so a round trip keeps the original
		// modification time.
		TypeHelper.SetProperty(
			task,
			nameof(task.Data),
			new PropertyWithTimestamp<ITaskSettings>
			{
				Value = settings,
				Timestamp = taskDefinition.Settings.ModifiedAt
			});

		TypeHelper.SetProperty(task, nameof(task.UserNotifications), taskDefinition.UsersNotify.ParseProtoAsProperty());
		TypeHelper.SetProperty(task, nameof(task.CustomActions), taskDefinition.CustomActions.ParseProtoAsProperty());

		return task;
	}
}
