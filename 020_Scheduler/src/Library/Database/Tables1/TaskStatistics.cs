/*
 * Table row storing a task definition's statistics as serialized bytes keyed by id. Get decodes it
 * into the definition only when the body is not null. The constructors encode it from a
 * definition, setting the key last.
 */
using SQLite;

namespace Scheduler.Library.Database.Tables1
{
    public class TaskStatistics
    {
        [PrimaryKey]
        public long Id { get; set; }

        public byte[] Body { get; set; }

        public void Get(ref Scheduler.Proto.TaskDefinition td)
        {
            if (Body != null)
                td.Statistics = Scheduler.Proto.TaskStatistics.Deserialize(Body);
        }

        public TaskStatistics()
        {
        }

        public TaskStatistics(in Scheduler.Proto.TaskDefinition td) : this()
        {
            Body = Proto.TaskStatistics.SerializeToBytes(td.Statistics);
        }

        public TaskStatistics(long id, in Scheduler.Proto.TaskDefinition td) : this(td) => Id = id;
    }
}
