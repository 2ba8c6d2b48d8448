/*
 * Result structs that pair a ResultInfo with the task definition, task run or event they describe.
 * It also holds two classes: a per-session set of uploading events and active event ids, and
 * upload statistics that sort task and task-run uuids into uploaded, skipped and failed sets and
 * render a summary string.
 */
using amazon.lib;
using Scheduler.Proto;
using Scheduler.Service.Workers.CacheWorker;
using SQLite;
using TaskDefinition = Scheduler.Proto.TaskDefinition;

namespace Scheduler.Service.Workers.CacheWorker
{
	public struct TaskDefinitionChangedResult 
	{
		public ResultInfo Result { get; set; }
		public TaskDefinition TaskDefinition { get; set; }

		public static TaskDefinitionChangedResult Ok(TaskDefinition taskDefinition) 
			=> new() { Result = ResultInfo.Ok, TaskDefinition = taskDefinition };

		public static TaskDefinitionChangedResult NoChanges(TaskDefinition taskDefinition) 
			=> new() { Result = ResultInfo.NoChanges, TaskDefinition = taskDefinition };
	}
	
	public struct TaskDefinitionEventChangedResult 
	{
		public ResultInfo Result { get; set; }
		public TaskDefinitionEventArgs TaskDefinitionEvent { get; set; }

		/// <summary>
		/// The result is NoChanges and the event is the default value of its type, so callers must
		/// not assume an event is attached.
		/// </summary>
		public static TaskDefinitionEventChangedResult Default => new() { Result = ResultInfo.NoChanges, TaskDefinitionEvent = default };

		public static TaskDefinitionEventChangedResult Ok(TaskDefinitionEventArgs eventArgsApplied) 
			=> new() { Result = ResultInfo.Ok, TaskDefinitionEvent = eventArgsApplied };

		public static TaskDefinitionEventChangedResult NoChanges(TaskDefinitionEventArgs eventArgsApplied) 
			=> new() { Result = ResultInfo.NoChanges, TaskDefinitionEvent = eventArgsApplied };

		/// <summary>
		/// Takes any ResultInfo, which covers outcomes other than Ok and NoChanges.
		/// </summary>
		public static TaskDefinitionEventChangedResult Create(ResultInfo result, TaskDefinitionEventArgs eventArgs) 
			=> new() { Result = result, TaskDefinitionEvent = eventArgs };
	}
	
	public struct TaskRunChangedResult 
	{
		public ResultInfo Result { get; set; }
		public TaskRun TaskRun { get; set; }

		public static TaskRunChangedResult Ok(TaskRun taskRun) 
			=> new() { Result = ResultInfo.Ok, TaskRun = taskRun };

		public static TaskRunChangedResult NoChanges(TaskRun taskRun) 
			=> new() { Result = ResultInfo.NoChanges, TaskRun = taskRun };
	}
	
	public struct TaskRunEventChangedResult 
	{
		public ResultInfo Result { get; set; }
		public TaskRunEventArgs TaskRunEvent { get; set; }

		/// <summary>
		/// This mirrors the task-definition Default: the result is NoChanges and the event is left
		/// at its default value.
		/// </summary>
		public static TaskRunEventChangedResult Default => new() { Result = ResultInfo.NoChanges, TaskRunEvent = default };

		public static TaskRunEventChangedResult Ok(TaskRunEventArgs eventArgsApplied) 
			=> new() { Result = ResultInfo.Ok, TaskRunEvent = eventArgsApplied };

		public static TaskRunEventChangedResult NoChanges(TaskRunEventArgs eventArgsApplied) 
			=> new() { Result = ResultInfo.NoChanges, TaskRunEvent = eventArgsApplied };

		public static TaskRunEventChangedResult Create(ResultInfo result, TaskRunEventArgs eventArgs) 
			=> new() { Result = result, TaskRunEvent = eventArgs };

	}

	/// <summary>
	/// The two dictionaries map a string key to a long. The two hash sets hold long event ids, so
	/// adding an id that is already present has no effect.
	/// </summary>
	public class TaskEventSessionSet
	{
		public Dictionary<string, long> UploadingTaskDefinitionEvents { get; } = new();
		public Dictionary<string, long> UploadingTaskRunEvents { get; } = new();
		public HashSet<long> ActiveTaskDefinitionEventIds { get; } = new();
		public HashSet<long> ActiveTaskRunEventIds { get; } = new();
	}

	/// <summary>
	/// Every counter except AttemptCounter is computed from set sizes, so a uuid recorded twice
	/// counts once. AttemptCounter is set by callers on its own. Example: two uploaded task uuids
	/// and one uploaded run uuid give UploadedCounter = 3.
	/// </summary>
	public class UploadStatistics
	{
		public int AttemptCounter { get; set; }
		public int UploadedCounter => UploadedTaskUuids.Count + UploadedTaskRunUuids.Count;
		public int UnProcessedCounter => SkippedCounter + FailedCounter;
		public int SkippedCounter => SkippedTaskUuids.Count + SkippedTaskRunUuids.Count;
		public int FailedCounter => FailedTaskUuids.Count + FailedTaskRunUuids.Count;
		
		/// <summary>
		/// Skipped uuids come before failed ones, and each is wrapped in single quotes, so abc
		/// becomes 'abc'. A uuid in both sets appears twice.
		/// </summary>
		public IEnumerable<string> UnProcessedTaskUuids => SkippedTaskUuids.Concat(FailedTaskUuids).Select(x => "'" + x + "'");
		public IEnumerable<string> UnProcessedTaskRunUuids => SkippedTaskRunUuids.Concat(FailedTaskRunUuids).Select(x => "'" + x + "'");
		
		/// <summary>
		/// The uploaded sets can be replaced wholesale. The skipped and failed sets can only be
		/// mutated.
		/// </summary>
		public HashSet<string> UploadedTaskUuids { get; set; } = new();
		public HashSet<string> UploadedTaskRunUuids { get; set; } = new(); 
		public HashSet<string> SkippedTaskUuids { get; } = new();
		public HashSet<string> SkippedTaskRunUuids { get; } = new();
		public HashSet<string> FailedTaskUuids { get; } = new();
		public HashSet<string> FailedTaskRunUuids { get; } = new();
		
		public override string ToString()
		{
			// A zero attempt count returns the fixed message even if the sets hold entries.
			if (AttemptCounter == 0)
				return "No events were uploaded";
			
			// Example: AttemptCounter = 3 with 2 uploaded tasks and 1 uploaded run, and nothing
			// skipped or failed, gives "Attempts: 3, Uploaded: [tasks: 2], [task runs: 1]".
			if (UnProcessedCounter == 0)
				return $"Attempts: {AttemptCounter}, Uploaded: {UploadedStatsMessage()}";

			return $"Attempts: {AttemptCounter}, Uploaded: {UploadedStatsMessage()}, Skipped: {SkippedStatsMessage()}, Failed: {FailedStatsMessage()}";
			
			// These local functions are declared after the returns but can still be called from
			// them.
			string UploadedStatsMessage() => $"[tasks: {UploadedTaskUuids.Count}], [task runs: {UploadedTaskRunUuids.Count}]";
			string SkippedStatsMessage() => $"[tasks: {SkippedTaskUuids.Count}], [task runs: {SkippedTaskRunUuids.Count}]";
			string FailedStatsMessage() => $"[tasks: {FailedTaskUuids.Count}], [task runs: {FailedTaskRunUuids.Count}]"; 
		}
	}
}
