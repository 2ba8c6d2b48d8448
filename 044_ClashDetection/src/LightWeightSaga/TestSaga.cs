/*
 * Builds sample routing slips and queues them on ActivityHost. One slip chains a login step and
 * three timed log steps. OpenMarker chains a project step and a marker step, carrying the ids as
 * work item arguments.
 */
using UnityEngine;

namespace LightWeightSaga
{
    public class TestSaga : MonoBehaviour
    {

        public void TestSuccessfullLogin()
        {
            var loginActivity = new LoginActivity();

            // One activity instance is shared by three work items. Each DoWork replaces its
            // WorkLog, so only the last run's log stays on the object.
            var activity = new TestStringToLogActivityWithTimeout();

            var routingSlip = new RoutingSlip(new WorkItem[]
            {
                new WorkItem(new WorkItemArguments
                {
                    {"login", "pass"}
                }, loginActivity),
                
                new WorkItem(new WorkItemArguments
                {
                    {"timeout",5 },
                    {"message", "HelloWorld" }
                }, activity),
                new WorkItem(new WorkItemArguments
                {
                    {"timeout",3 },
                    {"message", "SweetDreams" }
                }, activity),
                new WorkItem(new WorkItemArguments
                {
                    {"timeout",10 },
                    {"message", "Are made of this" }
                }, activity),
            });

            ActivityHost.Instance.AddRoutingSlip(routingSlip);
        }

        /// <summary>
        /// The ids are passed as strings. OpenMarkerActivity turns markerid back into a string to
        /// compare it with the marker GUIDs.
        /// </summary>
        public void OpenMarker(string projectid, string markerid)
        {
            var routingSlip = new RoutingSlip(new WorkItem[]
            {
                new WorkItem(new WorkItemArguments
                {
                    {"projectid",projectid }
                }, new OpenProjectActivity()),

                new WorkItem(new WorkItemArguments
                {
                    {"markerid",markerid }
                }, new OpenMarkerActivity())
            });
            
            ActivityHost.Instance.AddRoutingSlip(routingSlip);
        }
    }
}
