using amazon.lib;

namespace Scheduler.Library.Tasks.Helpers;

/// <summary>
/// Holds the outcome of importing one file, and FilePath is never null.
/// </summary>
public class ImportResult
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
	/// File path of import file
	/// </summary>
	public string FilePath { get; init; } = string.Empty;
}
