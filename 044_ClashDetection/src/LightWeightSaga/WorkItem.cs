/*
 * One step of a routing slip: the arguments and the activity that will run with them. RoutingSlip
 * stays null until something assigns it.
 */
namespace LightWeightSaga
{
    public class WorkItem
    {
        public WorkItem(WorkItemArguments arguments, Activity activity)
        {
            Arguments = arguments;
            Activity = activity;
        }

        public Activity Activity { get; private set; }
        public RoutingSlip RoutingSlip { get; set; }
        public WorkItemArguments Arguments { get; set; }
    }
}
