/*
 * Waits for "timeout" seconds, then logs "message" as a warning. Both arguments are optional.
 */
using System;
using System.Collections;
using UnityEngine;

namespace LightWeightSaga
{
    public class TestStringToLogActivityWithTimeout : Activity
    {
        public override IEnumerator DoWork(WorkItem item)
        {
            WorkLog = new WorkLog(this, WorkResult.Ok);
            WorkItemArguments arguments = item.Arguments;

            // Without a timeout the wait is zero seconds. The value is converted with
            // Convert.ToInt32, so 5 or "5" both give 5.
            var waitFor = 0;

            if (arguments.TryGetValue("timeout", out object timeout))
            {
                waitFor = Convert.ToInt32(timeout);
            }

            Debug.Log($"Activity: {GetType()} WaitFor: {waitFor}");
            yield return new WaitForSeconds(waitFor);

            // A missing message logs an empty warning.
            string messageToLog = string.Empty;
            if (arguments.TryGetValue("message", out object message))
            {
                messageToLog = Convert.ToString(message);
            }

            Debug.LogWarning(messageToLog);
        }
    }
}
