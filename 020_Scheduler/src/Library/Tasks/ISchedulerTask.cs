/*
 * Contract for a scheduled task. It holds identity (Uuid, region, header, project reference),
 * display name and alias as timestamped strings, and the next run time. Settings, schedule, skip
 * conditions, custom actions and user notifications are each wrapped with a timestamp, alongside
 * extra named properties and statistics. Tasks compare equal against any ISchedulerTask and can be
 * cloned or duplicated with an index.
 */
using System;
using System.Collections.Generic;
using Scheduler.Proto;
using vim;
using amazon.lib;
using ralveto;
using Scheduler.Library.Triggers;

namespace Scheduler.Library.Tasks;

public interface ISchedulerTask: IEquatable<ISchedulerTask>
{
    string Uuid { get; }
    RegionInfo? Region { get; }
    TaskHeader Header { get; }
    
    ProjectReferenceV2 ProjectReference { get; }
    
    StringWithTimestamp DisplayName { get; set; }
    StringWithTimestamp Alias { get; }
    
    DateTime? NextTime { get; }
    
    PropertyWithTimestamp<ITaskSettings> Data { get; }
    PropertyWithTimestamp<ITaskSchedule> Schedule { get; }
    PropertyWithTimestamp<ITaskSkipConditions> SkipConditions { get; }

    Dictionary<string, TaskProperty> AdditionalProperties { get; }

    PropertyWithTimestamp<ITaskCustomActions> CustomActions { get; }
    PropertyWithTimestamp<ITaskUserNotifications> UserNotifications { get; }

    TaskStatistics Statistics { get; }

    ISchedulerTask Duplicate(int index);
    
    ISchedulerTask Clone();
}
