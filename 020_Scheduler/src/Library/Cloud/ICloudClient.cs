/*
 * Cloud access for task data: readiness, project info lookup, fetching task definition and run
 * events since an optional time, and sending such events.
 */
using System;
using System.Threading.Tasks;
using Scheduler.Proto;
using vim.AppOp;
using amazon.lib;

namespace Scheduler.Library.Cloud;

public interface ICloudClient
{
    bool IsReady();
    Task<CloudProjectInfoResponse> GetProjectInfoAsync(Context ctx, string projectId);

    Task<TaskDefinitionEventsResponse> GetTaskDefinitionEventsAsync(Context ctx, DateTime? since);
    Task<TaskRunEventsResponse> GetTaskRunEventsAsync(Context ctx, DateTime? since);
    
    Task<ResultInfo> SendTaskDefinitionEventAsync(Context ctx, TaskDefinitionEventArgs taskDefinitionEventArgs);
    Task<ResultInfo> SendTaskRunEventAsync(Context ctx, TaskRunEventArgs taskRunEventArgs);
}
