/*
 * Turns a list of legacy import records into one new scheduler task object. GetSchedulerTask takes
 * the first record as the source of the CAD host, export parameters, file path, commit flag and
 * timing. Every record becomes one Model in the task settings. GetSchedule and ConvertOldTime turn
 * the old week mask and tick count into a single weekly trigger. The remaining fields come from
 * the record's own properties, the current user and global configuration.
 */
using Scheduler.Library.Tasks.Export;
using Scheduler.Library.Triggers;
using Scheduler.Proto;
using ralveto;
using ralveto.DataModels;
using static ralveto.Utils;
using vim;
using vimexp;
using Project = ralveto.Project;
using Guid = System.Guid;

#pragma warning disable CA1801

namespace Scheduler.Library.Tasks.Helpers;

/// <summary>
/// Inputs for one migrated task. OldTaskData must contain at least one record, or no task is built.
/// </summary>
public record ArgsForCreateTask
{
    public TaskType Type { get; init; }
    public List<ImportLocalLocation> OldTaskData { get; init; }
    public ProjectReferenceV2 ProjectReference { get; init; }
    public List<CadModelMergeData> LinksMergeData { get; init; }
    public Dictionary<string, string> PathsToDocumentUuids { get; init; }
    public Project Project { get; init; }

    public ISchedulerTask? GetSchedulerTask()
    {
        // An empty OldTaskData yields null instead of a task. Later steps read only this first
        // record for shared values.
        var firstTask = OldTaskData.FirstOrDefault();
        if (firstTask == null) return null;
        // All models get the first record's host app id, even if other records carry a different
        // one.
        var cadId = (HostApp.Id) firstTask.cad_host_app_id;

        var models = OldTaskData.Select(td => new Model
                                {
                                    ModelName   = td.model_name,
                                    FilePath    = td.GetFilePath(cadId),
                                    CadFullId   = td.cad_id,
                                    CadPublicId = HostApp.GetPublicId(td.cad_id, cadId),
                                    CadId       = cadId
                                })
                                .ToList();
        
        // Without stored parameters, defaults are built from the first document uuid in
        // PathsToDocumentUuids. That uuid is null when the dictionary is empty.
        var exportParams = firstTask.export_params 
                           ?? DefaultExportParams.Create(cadId, Project, PathsToDocumentUuids.Values.FirstOrDefault(), true);
        // Missing persistent options are filled in, both for stored and for default parameters.
        exportParams.persistent_options ??= PersistentExportOptions.CreateDefault(Project);
        
        // Both words are matched case-insensitively anywhere in cad_id, so "advance steel 2020"
        // also matches.
        if (firstTask.cad_id.Contains("Advance", StringComparison.OrdinalIgnoreCase) &&
            firstTask.cad_id.Contains("Steel", StringComparison.OrdinalIgnoreCase))
        {
            exportParams.file_descrip.SetDesc("ACAD_TYPE", "/product ADVS");
        }

        var taskSettings = new ExportTaskData
        {
            Models             = models,
            ExportParams       = exportParams,
            CadId              = cadId,
            LinksMergeData     = LinksMergeData,
            PathsToDocumentUuids = PathsToDocumentUuids
        };

        var header = new TaskHeader
        {
            Type             = Type,
            OwnerDeviceUuid = GlobalConfig.DeviceId,                
            OwnerEmail      = UserInfo.CurrentUserEMail,
            CreatedAt        = DateTime.Now,
        };

        var uuid                          = Guid.NewGuid().ToString();
        // Export names use the first model's name. Import names append the first file's extension
        // in upper case: "C:\m\a.dwg" gives "DWG". Other types use the model name and the first 8
        // uuid characters, such as "Hall_1a2b3c4d".
        var name = Type switch
                   {
                       TaskType.Export => string.Format(PellaTia.Resources.Scheduler_Migration_PublishTask, taskSettings.Models.First().ModelName),
                       TaskType.Import => PellaTia.Resources.Scheduler_Migration_ImportTask + $" ({new FileInfo(firstTask.cad_file_path).Extension.Replace(".", "").ToUpper()})",
                       _ => $"{firstTask.model_name}_{uuid.Substring(0, 8)}"
                   };
        var schedule = GetSchedule(firstTask.days_of_week, firstTask.time_of_day);

        // The alias reuses the same 8-character uuid prefix as the default name. Region stays null
        // for Compact project references and otherwise comes from the current user's server
        // region.
        var result = new ExportTask
        {
            Uuid           = uuid,
            Data           = new PropertyWithTimestamp<ITaskSettings> { Value       = taskSettings },
            DisplayName    = new StringWithTimestamp { Value                        = name },
            Alias          = new StringWithTimestamp { Value                        = uuid.Substring(0, 8) },
            Statistics     = new TaskStatistics(),
            ProjectReference = ProjectReference,
            Header         = header,
            Schedule       = new PropertyWithTimestamp<ITaskSchedule> { Value = schedule },
            Region         = ProjectReference.Schema == ProjectReferenceSchema.Compact
                ? null
                : RegionInfo.From(UserInfo.CurrentUser.ServerRegion),
            CustomActions = new PropertyWithTimestamp<ITaskCustomActions>
            {
                Value = CustomActionsView.Default
            },
            UserNotifications = new PropertyWithTimestamp<ITaskUserNotifications>
            {
                Value = UserNotificationsView.Default
            },
            SkipConditions = new PropertyWithTimestamp<ITaskSkipConditions>()
            {
                Value = SkipConditionsView.Default
            },
            SyncProject = firstTask.commit
        };

        return result;
    }

    /// <summary>
    /// Builds an enabled, open-ended schedule with one weekly trigger that starts now.
    /// </summary>
    private static Schedule GetSchedule(int timeOfWeek, long timeOfDay)
    {
        var (time, dayOfWeek) = ConvertOldTime(timeOfWeek, timeOfDay);
        var triggers = new List<ITaskTrigger>
        {
            new Weekly(DateTime.Now, new List<TimeSpan> { time }, dayOfWeek)
        };
        var schedule = new Schedule
        {
            Enabled   = true,
            EndDate   = null,
            Triggers  = triggers
        };
        return schedule;
    }

    public static (TimeSpan Time, DaysOfTheWeek DaysOfTheWeek) ConvertOldTime(int timeOfWeek, long timeOfDay)
    {
        // timeOfDay is read as TimeSpan ticks: 360000000000 ticks is 10 hours. "& 127" keeps only
        // the low seven bits of the week mask, so 133 becomes 5.
        return (new TimeSpan(timeOfDay), (DaysOfTheWeek)(timeOfWeek & 127));
    }
}
