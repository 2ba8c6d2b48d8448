/*
 * Classifies a task run state as completed: Success, Failure, PartialFailure and DeviceUnreachable
 * count as completed, and an unlisted value throws ArgumentOutOfRangeException.
 */
using System;
using Scheduler.Proto;

namespace Scheduler.Library.Extensions;

public static class ProtoHelper
{
    public static bool IsCompleted(this Scheduler.Library.Tasks.TaskRun taskRun) => taskRun.StateEnum switch
    {
        TaskRunStateEnum.Success => true,
        TaskRunStateEnum.Failure => true,
        TaskRunStateEnum.PartialFailure => true,
        TaskRunStateEnum.Queued => false,
        TaskRunStateEnum.Running => false,
        TaskRunStateEnum.Skipped => false,
        TaskRunStateEnum.UserCancel => false,
        TaskRunStateEnum.DeviceUnreachable => true,
        _ => throw new ArgumentOutOfRangeException()
    };
}
