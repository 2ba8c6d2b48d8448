/*
 * Defines the JSON form of a task schedule and converts a Schedule into it. The constructor folds
 * the schedule's trigger objects into one JsonTriggers. It appends all one-time RunAt lists and
 * all NWeekly entries, but keeps only the first Weekly and the first BiWeekly trigger. Properties
 * left null or default are omitted when writing, and IsEmpty reports whether any run time is
 * configured.
 */
using System.Data;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;

using Scheduler.Library.Tasks.Extensions;
using Scheduler.Proto;

namespace Scheduler.Library.Triggers;

public record JsonTaskSchedule
{
    [JsonPropertyName("$schema")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? Schema { get; init; }

    [JsonPropertyName("version")]
    public int Version { get; init; } = Constants.LastScheduleVersion.Value;

    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }

    [JsonPropertyName("endDate")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public DateTime? EndDate { get; init; }

    [JsonPropertyName("triggers")]
    public JsonTriggers Triggers { get; init; } = new();

    [JsonIgnore]
    public bool IsEmpty => Triggers.IsEmpty;

    public JsonTaskSchedule()
    {
    }

    public JsonTaskSchedule(Schedule schedule)
    {
        Enabled = schedule.Enabled;
        EndDate = schedule.EndDate;
        // These loops mutate the shared Triggers instance instead of replacing it, so every kind
        // collected lands in the same object.
        foreach (var eo in schedule.Triggers.OfType<Triggers.OneTime>().Select(t => t.TriggerData))
        {
            Triggers.OneTime ??= [];
            Triggers.OneTime.AddRange(eo.RunAt);
        }
        foreach (var w in schedule.Triggers.OfType<Triggers.Weekly>().Select(t => t.TriggerData))
        {
            // ??= keeps the first Weekly trigger's data, and later Weekly triggers are skipped.
            Triggers.Weekly ??= w;
        }
        foreach (var w in schedule.Triggers.OfType<Triggers.BiWeekly>().Select(t => t.TriggerData))
        {
            Triggers.BiWeekly ??= w;
        }
        foreach (var n in schedule.Triggers.OfType<Triggers.NWeekly>().Select(t => t.TriggerData))
        {
            Triggers.NWeekly ??= [];
            Triggers.NWeekly.Add(n);
        }
    }

    /// <summary>
    /// Conditional removes calls to this method unless DEBUG is defined. The method throws when
    /// OneTime, Weekly or BiWeekly is set together with any other trigger kind.
    /// </summary>
    [Conditional("DEBUG")]
    private void ValidateConditions()
    {
        if (Triggers.OneTime != null)
        {
            if (Triggers.Weekly != null) throw new ConstraintException("Expected only one trigger type");
            if (Triggers.BiWeekly != null) throw new ConstraintException("Expected only one trigger type");
            if (Triggers.NWeekly != null) throw new ConstraintException("Expected only one trigger type");
        }

        if (Triggers.Weekly != null)
        {
            if (Triggers.OneTime != null) throw new ConstraintException("Expected only one trigger type");
            if (Triggers.BiWeekly != null) throw new ConstraintException("Expected only one trigger type");
            if (Triggers.NWeekly != null) throw new ConstraintException("Expected only one trigger type");
        }

        if (Triggers.BiWeekly != null)
        {
            if (Triggers.Weekly != null) throw new ConstraintException("Expected only one trigger type");
            if (Triggers.NWeekly != null) throw new ConstraintException("Expected only one trigger type");
            if (Triggers.OneTime != null) throw new ConstraintException("Expected only one trigger type");
        }
    }
};

public record JsonTriggers
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("oneTime")]
    public List<DateTime>? OneTime { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("weekly")]
    public WeeklyData? Weekly { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("biWeekly")]
    public BiWeeklyData? BiWeekly { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("nWeekly")]
    [Obsolete("Was used before weekly/biWeekly")]
    public List<NWeeklyData>? NWeekly { get; set; }

    /// <summary>
    /// Read-only, so it is written as isEmpty: true only when it is true and is never read back.
    /// NWeekly entries do not count toward it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [JsonPropertyName("isEmpty")]
    public bool IsEmpty =>
        (OneTime == null || !OneTime.Any())
        && (Weekly == null || !Weekly.Times.Any())
        && (BiWeekly == null || !BiWeekly.Times.Any());
};
