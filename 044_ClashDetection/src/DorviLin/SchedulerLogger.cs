/*
 * Forwards each log message to a scheduler service as a task-run message tagged with the run id
 * given at construction, then passes it on to the base Unity logger.
 */
using System;
using Scheduler.Proto;
using UnityEngine;

namespace DorviLin
{
    internal sealed class SchedulerLogger : UnityLogger
    {
        private readonly ISchedulerService _client;
        private readonly string _taskRunUuid;

        public SchedulerLogger(string taskRunUuid)
        {
            _client = RPC.GetClient<ISchedulerService>();
            _taskRunUuid = taskRunUuid;
        }

        public override void Report(ralveto.MessageLevel level, string message, string description)
        {
            // Each report gets a new Guid as its own id and the local time, so repeated identical
            // messages stay distinct; the remote call is made before the base report.
            _client.ActionReportTaskMessage(ViewerMaster.Instance, new TaskRunMessage
            {
                Uuid = System.Guid.NewGuid().ToString(),
                TaskRunUuid = _taskRunUuid,
                Level = level,
                Message = message,
                Description = description,
                When = DateTime.Now
            });

            base.Report(level, message, description);
        }
    }
}
