/*
 * Table row storing a task run's state as serialized bytes keyed by id. Get decodes the bytes into
 * a proto run and skips a null body. The constructors encode the state from a proto run.
 */
using SQLite;

namespace Scheduler.Library.Database.Tables1
{
    public class TaskRunState
    {
        [PrimaryKey]
        public long Id { get; set; }

        public byte[] Body { get; set; }


        public void Get(ref Scheduler.Proto.TaskRun tr)
        {
            if (Body != null)
                tr.State = Scheduler.Proto.TaskRunState.Deserialize(Body);
        }

        public TaskRunState() { }

        public TaskRunState(in Scheduler.Proto.TaskRun tr) => Body = Proto.TaskRunState.SerializeToBytes(tr.State);

        public TaskRunState(long id, in Scheduler.Proto.TaskRun tr) : this(tr) => Id = id;
    }
}
