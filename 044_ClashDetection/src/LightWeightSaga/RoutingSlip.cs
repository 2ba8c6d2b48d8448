// Written from its callers: a routing slip runs its work items' activities one after another as coroutines on
// the host; it stops at the first failed step and hands the host the logs of the steps that ran.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LightWeightSaga
{
    public class RoutingSlip
    {
        private readonly Queue<WorkItem> pending;
        private readonly List<WorkLog> logs = new List<WorkLog>();

        public RoutingSlip(IEnumerable<WorkItem> workItems)
        {
            pending = new Queue<WorkItem>();
            foreach (var item in workItems)
            {
                item.RoutingSlip = this;
                pending.Enqueue(item);
            }
        }

        public bool IsCompleted { get; private set; }

        public IEnumerable<WorkLog> Logs => logs;

        public IEnumerator Process(MonoBehaviour host, Action<IEnumerable<WorkLog>> onFinished)
        {
            while (pending.Count > 0)
            {
                var item = pending.Dequeue();
                yield return host.StartCoroutine(item.Activity.DoWork(item));
                var log = item.Activity.WorkLog ?? new WorkLog(item.Activity, WorkResult.Failed) { ErrorMessage = "The activity left no work log." };
                logs.Add(log);
                if (log.Result == WorkResult.Failed)
                {
                    pending.Clear();
                }
            }
            IsCompleted = true;
            onFinished?.Invoke(logs);
        }
    }
}
