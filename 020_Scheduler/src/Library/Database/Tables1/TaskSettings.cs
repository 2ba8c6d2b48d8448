/*
 * Table row storing a task definition's settings as serialized bytes keyed by id. Get decodes it
 * into the definition only when the body is not null. The constructors encode it from a
 * definition.
 */
using SQLite;

namespace Scheduler.Library.Database.Tables1
{
    public class TaskSettings
    {
        [PrimaryKey]
        public long Id { get; set; }

        public byte[] Body { get; set; }

        public void Get(ref Scheduler.Proto.TaskDefinition td)
        {
            if (Body != null)
                td.Settings = Scheduler.Proto.TaskSettings.Deserialize(Body);
        }

        public TaskSettings()
        {
        }

        public TaskSettings(in Scheduler.Proto.TaskDefinition td) : this()
        {
            Body = Proto.TaskSettings.SerializeToBytes(td.Settings);
        }

        public TaskSettings(long id, in Scheduler.Proto.TaskDefinition td) : this(td) => Id = id;
    }
}
