/*
 * Reads scheduler run details from a string dictionary or from the process environment, and
 * exposes the task name, run id and before/after action type as typed properties over the prefixed
 * keys.
 */
using ralveto.Utility;

namespace Scheduler.Tests.Common.CustomActions
{
	/// <summary>
	/// Run details are held as flat keys made of the prefix, an underscore and the property name,
	/// for example EVVIREL_SCHEDULER_TaskName.
	/// </summary>
	public class TaskRuntime : Dictionary<string, string>
    {
        public const string EvvirelSchedulerKeyPrefix = "EVVIREL_SCHEDULER";
		public TaskRuntime() : base()
		{

		}
		public TaskRuntime(IReadOnlyDictionary<string,string> dictionary) : base(dictionary.ToDictionary(p => p.Key, p => p.Value)) // net48 has no Dictionary(IEnumerable<KeyValuePair>)
		{

		}
		public string TaskName
		{
			// A missing key gives null.
			get => this.GetValueOrDefault($"{EvvirelSchedulerKeyPrefix}_{nameof(TaskName)}");
			init => this[$"{EvvirelSchedulerKeyPrefix}_{nameof(TaskName)}"] = value;
		}
		public string TaskRunUuid
		{
			get => this.GetValueOrDefault($"{EvvirelSchedulerKeyPrefix}_{nameof(TaskRunUuid)}");
			init => this[$"{EvvirelSchedulerKeyPrefix}_{nameof(TaskRunUuid)}"] = value;
		}
		public enum ActionType
		{
			Before = 1,
			After = 2
		}
		public ActionType TaskActionType
		{
			// Only the exact string "Before" maps to Before. Any other text, including a missing
			// key, reads as After.
			get => this.GetValueOrDefault($"{EvvirelSchedulerKeyPrefix}_{nameof(TaskActionType)}") switch
			{
				"Before" => ActionType.Before,
				"After" => ActionType.After,
				_ => ActionType.After,
			};
			// The value is stored as the enum name, such as "Before". A value outside the enum
			// would be written as its number and read back as After.
			init => this[$"{EvvirelSchedulerKeyPrefix}_{nameof(TaskActionType)}"] = value.ToString();
		}
		public static TaskRuntime TryGetFromDictionary(IReadOnlyDictionary<string, string> dictionary)
		{
			TaskRuntime runtime = new(dictionary);
			// Returns null unless both the task name and the run id pass the NullOrEmpty check.
			if (runtime.TaskName.NullOrEmpty() || runtime.TaskRunUuid.NullOrEmpty())
				return null;
			return runtime;
		}
		public static TaskRuntime TryGetFromEnvironment()
		{
			// Environment values that come back null become empty strings. Key lookup afterwards
			// is case-sensitive, so variable names must match the prefix casing exactly.
			var environmenVariables = Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Process);
			return TryGetFromDictionary(
				environmenVariables
				.Keys
				.Cast<string>()
				.ToDictionary(i => i, key => environmenVariables[key]?.ToString() ?? "")
					);

		}
	}
}
