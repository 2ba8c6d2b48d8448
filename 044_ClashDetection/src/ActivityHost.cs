/*
 * Runs queued routing slips one at a time. AddRoutingSlip only enqueues. Update starts the next
 * slip's Process coroutine only when no slip is current. The completion callback logs every
 * WorkLog, adding the error message for failed ones, and then clears the current slip.
 */
using System.Collections.Generic;
using LightWeightSaga;
using UnityEngine;

public class ActivityHost : MonoBehaviour
{
    public static ActivityHost Instance => aux.Singleton<ActivityHost>.Instance;

    public void AddRoutingSlip(RoutingSlip newRoutingSlip)
    {
        Debug.Log($"Adding RoutingSlip to queue");
        routingSlips.Enqueue(newRoutingSlip);
    }

    private readonly Queue<RoutingSlip> routingSlips = new();

    private RoutingSlip currentRoutingSlip = null;

    private void Start()
    {
    }

    private void Update()
    {
        // The null check keeps slips strictly sequential: a started slip that never invokes its
        // callback leaves currentRoutingSlip set, and no later slip is dequeued.
        if (currentRoutingSlip == null && routingSlips.Count > 0)
        {
            currentRoutingSlip = routingSlips.Dequeue();

            Debug.Log($"Processing currentRoutingSlip ");
            // A slip that is already completed never calls the callback, so currentRoutingSlip is
            // cleared here directly to let the queue move on.
            if (currentRoutingSlip.IsCompleted == false)
                StartCoroutine(currentRoutingSlip.Process(this,
                    OnRoutingSlipFinishExecution));
            else
                currentRoutingSlip = null;
        }
    }

    void OnRoutingSlipFinishExecution(IEnumerable<WorkLog> logs)
    {
        Debug.Log($"RoutingSlip finished execution");

        foreach (var workLog in logs)
        {
            Debug.Log($"Activity Type: {workLog.ActivityType} Result: {workLog.Result}");

            if (workLog.Result == WorkResult.Failed)
                Debug.Log($"Error Message: {workLog.ErrorMessage}");
        }

        // Clearing this is what lets Update dequeue the next slip on a later frame.
        currentRoutingSlip = null;
        
    }
}
