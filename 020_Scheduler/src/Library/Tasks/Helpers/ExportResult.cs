using amazon.lib;

namespace Scheduler.Library.Tasks.Helpers;

public class ExportResult
{
	/// <summary>
	/// Operation result
	/// </summary>
	public ResultInfo ResultInfo { get; init; }

	/// <summary>
	/// Scheduler Task
	/// </summary>
	public ISchedulerTask? Task { get; init; }

	/// <summary>
	/// Path of the created json file
	/// </summary>
	public string? ExportedFilePath { get; init; }

	/// <summary>
	/// Generate type string based on a proto type
	/// </summary>
	public string TaskTypeString
	{
		// A result with no task, such as one for invalid input, gives an empty type string.
		get
		{
			if (Task == null)
				return string.Empty;

			return BaseSchedulerTask.GetTaskTypeString(Task.Header.Type, Task.Data.Value);
		}
	}
}
