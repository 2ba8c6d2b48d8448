/*
 * Wraps a Proto.TaskRun for one execution of a scheduled task, exposing header data read-only and
 * run state read-write. Every state setter writes through a ref to the stored proto, stamps
 * State.ModifiedAt with UTC time plus the local clock offset, and sets IsChanged. Nothing in the
 * class clears IsChanged. Settings are parsed lazily from the embedded task definition and cached.
 * ToProto returns the stored proto with all edits applied.
 */
using System;
using Scheduler.Library.Tasks.Helpers;
using Scheduler.Proto;
using ralveto;
using vim;

namespace Scheduler.Library.Tasks;

public class TaskRun
{
    private Proto.TaskRun _proto;

    /// <summary>
    /// Set by any state setter and never reset in this class; exposed through IsChanged.
    /// </summary>
    private bool _changedState;

    private ITaskSettings? _settings;

    /// <summary>
    /// Setters assign through this ref so nested State members are written into the stored _proto
    /// field itself.
    /// </summary>
    private ref Proto.TaskRun _refProto => ref _proto;

    public bool IsChanged => _changedState;

    public string Uuid => _proto.Uuid;

    public string? Region => _proto.Region;
    
    public string InitiatorEmail => _proto.Header.InitiatorEmail;

    public string TaskUuid => _proto.Header.Definition.Uuid;
    public TaskType TaskType => _proto.Header.Definition.Header.Type;
    public string TaskClassTypeName => _proto.Header.Definition.Header.TaskClassTypeName;
    public string TaskName => _proto.Header.Definition.DisplayName.Value;

    public string DeviceUuid => _proto.Header.Definition.Header.OwnerDeviceUuid;

    public ProjectReferenceV2 ProjectReference => _proto.Header.Definition.Project;

    public ProjectReferenceSchema ProjectReferenceSchema => _proto.Header.Definition.Project.Schema;

    public string ProjectReferenceValue => _proto.Header.Definition.Project.Value;

    public Proto.Version SettingsFormat => _proto.Header.Definition.Settings.BodyVersion;
    public bool SyncProject => _proto.Header.SyncProject;

    public string EmailsNotifyJson => _proto.Header.Definition.UsersNotify.UsersNotifyListJson;

    public string Actions => _proto.Header.Definition.CustomActions.ActionsJson;

    public TaskRunTriggerKind TriggerKind => _proto.Header.TriggerKind;

    public DateTime ScheduledTime => _proto.Header.ScheduledTime;

    public DateTime CreatedAt => _proto.Header.CreatedAt;

    /// <summary>
    /// A run with a null or empty region counts as local.
    /// </summary>
    public bool IsLocalTask => string.IsNullOrEmpty(Region);

    /// <summary>
    /// The definition is parsed on first access and cached. If parsing fails, TryParseProto returns
    /// null, and because ??= treats null as unset, the next access tries again.
    /// </summary>
    public ITaskSettings? Settings => _settings ??= (TaskConverter.TryParseProto(_proto.Header.Definition)?.Data.Value);

    public string WorkerEmail
    {
        get => _proto.State.WorkerEmail;
        set
        {
            _refProto.State.WorkerEmail = value;
            // Every setter stamps ModifiedAt the same way: UTC now shifted by
            // Utils.LocalClockOffset seconds.
            _refProto.State.ModifiedAt = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset);
            _changedState = true;
        }
    }

    public TaskRunStateEnum StateEnum
    {
        get => _proto.State.State;
        set
        {
            _refProto.State.State = value;
            _refProto.State.ModifiedAt = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset);
            _changedState = true;
        }
    }

    public DateTime StartTime
    {
        get => _proto.State.StartTime;
        set
        {
            _refProto.State.StartTime = value;
            _refProto.State.ModifiedAt = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset);
            _changedState = true;
        }
    }

    public DateTime EndTime
    {
        get => _proto.State.EndTime;
        set
        {
            _refProto.State.EndTime = value;
            _refProto.State.ModifiedAt = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset);
            _changedState = true;
        }
    }

    /// <summary>
    /// DateTime.MinValue marks a start time that was never set, so an unstarted run reports
    /// ScheduledTime.
    /// </summary>
    public DateTime StartOrScheduledTime => StartTime != DateTime.MinValue ? StartTime : ScheduledTime;

    /// <summary>
    /// Example: scheduled at 10:00:00 and started at 10:00:30 gives 30 seconds. The value is null
    /// before the start and negative if the run began early.
    /// </summary>
    public TimeSpan? ActualDelay => StartTime != DateTime.MinValue ? StartOrScheduledTime - ScheduledTime : null;

    /// <summary>
    /// Null until both start and end times have been set.
    /// </summary>
    public TimeSpan? Duration => StartTime != DateTime.MinValue && EndTime != DateTime.MinValue
        ? EndTime - StartTime
        : null;

    public string ErrorMessage
    {
        get => _proto.State.ErrorMessage;
        set
        {
            _refProto.State.ErrorMessage = value;
            _refProto.State.ModifiedAt = DateTime.UtcNow.AddSeconds(Utils.LocalClockOffset);
            _changedState = true;
        }
    }

    public DateTime ModifiedAt
    {
        get => _proto.State.ModifiedAt;
    }

    public TaskRun(Proto.TaskRun proto)
    {
        _proto = proto;
    }

    /// <summary>
    /// A new run gets a fresh Guid and the definition's region, while its state is left at default
    /// values.
    /// </summary>
    public TaskRun(TaskRunHeader header)
    {
        _proto = new Proto.TaskRun
        {
            Uuid = Guid.NewGuid().ToString(),
            Header = header,
            Region = header.Definition.Region,
        };
    }

    /// <summary>
    /// Returns the stored proto with every setter's edits, and leaves IsChanged as it is.
    /// </summary>
    public Proto.TaskRun ToProto() => _proto;
}
