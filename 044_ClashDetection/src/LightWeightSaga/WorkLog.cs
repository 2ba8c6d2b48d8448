/*
 * Result record for one activity run. It holds the result, which can be changed later, the
 * activity's type and an optional error message.
 */
using System;

namespace LightWeightSaga
{
    public class WorkLog
    {
        private WorkResult result;
        private readonly Type activityType;

        public WorkLog(Activity activity, WorkResult result)
        {
            this.result = result;
            // Only the type is kept, not the activity. A null activity throws here.
            this.activityType = activity.GetType();
        }

        public WorkResult Result
        {
            get => result;
            set => result = value;
        }

        public Type ActivityType => activityType;

        public string ErrorMessage { get; set; }
    }
}
