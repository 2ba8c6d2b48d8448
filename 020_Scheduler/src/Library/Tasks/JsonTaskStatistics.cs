using System.Text.Json.Serialization;
using Scheduler.Proto;

namespace Scheduler.Library.Tasks;

/// <summary>
///     JSON wrapper for <see cref="TaskStatistics" />
/// </summary>
public record JsonTaskStatistics
{
    /// <summary>
    ///     Default constructor
    /// </summary>
    public JsonTaskStatistics()
    {
    }

    /// <summary>
    ///     Initializes a new instance of the <see cref="JsonTaskStatistics" /> class
    /// </summary>
    /// <param name="taskStatistics"> Task statistics </param>
    public JsonTaskStatistics(TaskStatistics taskStatistics)
    {
        // Version is fixed at 1 here; the parameterless constructor leaves it at 0, so a
        // deserialized record without "version" reads as 0.
        Version = 1;
        AverageDurationInSec = taskStatistics.AverageDurationInSec;
    }

    /// <summary>
    ///     Version of json statistics serialization. It might be used in a future.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; init; }

    /// <summary>
    ///     Average duration of task in seconds
    /// </summary>
    [JsonPropertyName("averageDuration")]
    public long AverageDurationInSec { get; set; }
}
