/*
 * Table row storing a task definition's schedule as serialized bytes keyed by id. Get decodes it
 * into the definition only when the body is not null. The constructors encode it from a
 * definition.
 */
using SQLite;

namespace Scheduler.Library.Database.Tables1
{
    public class TaskSchedule
    {
        [PrimaryKey]
        public long Id { get; set; }

        public byte[] Body { get; set; }

        public void Get(ref Scheduler.Proto.TaskDefinition td)
        {
            if (Body != null)
                td.Schedule = Scheduler.Proto.TaskSchedule.Deserialize(Body);
        }

        public TaskSchedule()
        {
        }

        public TaskSchedule(in Scheduler.Proto.TaskDefinition td) : this()
        {
            Body = Proto.TaskSchedule.SerializeToBytes(td.Schedule);
        }

        public TaskSchedule(long id, in Scheduler.Proto.TaskDefinition td) : this(td) => Id = id;
    }
}
