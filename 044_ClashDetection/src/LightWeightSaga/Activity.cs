/*
 * Base for a step in a routing slip. DoWork runs as a coroutine and sets WorkLog to report its
 * result.
 */
using System.Collections;

namespace LightWeightSaga
{
    public abstract class Activity
    {
        public WorkLog WorkLog { get; protected set; }
        public abstract IEnumerator DoWork(WorkItem item);
    }
}
