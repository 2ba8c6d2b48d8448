/*
 * Table row storing a task definition's skip condition as serialized bytes keyed by id. Get
 * decodes it into the definition only when the body is not null, leaving the existing value
 * otherwise. The constructors encode it from a definition.
 */
using SQLite;

namespace Scheduler.Library.Database.Tables1
{
    public class TaskScheduleSkipCondition
    {
        [PrimaryKey]
        public long Id { get; set; }

        public byte[] Body { get; set; }

        public void Get(ref Scheduler.Proto.TaskDefinition td)
        {
            if (Body != null)
                td.SkipCondition = Scheduler.Proto.TaskScheduleSkipCondition.Deserialize(Body);
        }

        public TaskScheduleSkipCondition()
        {
        }

        public TaskScheduleSkipCondition(in Scheduler.Proto.TaskDefinition td) : this()
        {
            Body = Proto.TaskScheduleSkipCondition.SerializeToBytes(td.SkipCondition);
        }

        public TaskScheduleSkipCondition(long id, in Scheduler.Proto.TaskDefinition td) : this(td) => Id = id;
    }
}
