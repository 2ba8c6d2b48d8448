/*
 * Table row holding a task run's header as serialized bytes, keyed by id. The scheduled time and
 * the task uuid are also kept in their own columns. Get decodes the bytes back into a proto run,
 * and the constructors encode from one.
 */
using SQLite;

namespace Scheduler.Library.Database.Tables1
{
    public class TaskRunHeader
    {
        [PrimaryKey]
        public long Id { get; set; }

        public byte[] Body { get; set; }

        public long ScheduledTime { get; set; }

        /// <summary>
        /// Not stored. It converts the long column to and from DateTime through the shared
        /// converter, and the setter writes a UTC timestamp.
        /// </summary>
        [Ignore]
        public DateTime ScheduledTimeDateTime
        {
            get => Constants.UnixToDateTimeConverterInstance.GetDateTime(ScheduledTime);
            set => ScheduledTime = Constants.UnixToDateTimeConverterInstance.GetTimestampUtc(value);
        }

        public string TaskUuid { get; set; }

        public void Get(ref Scheduler.Proto.TaskRun tr)
        {
            // A row with a null body leaves the run's header as it was.
            if (Body != null)
                tr.Header = Scheduler.Proto.TaskRunHeader.Deserialize(Body);
        }

        public TaskRunHeader()
        {
        }

        public TaskRunHeader(in Scheduler.Proto.TaskRun tr)
        {
            // Setting the DateTime property stores the converted long, not the DateTime itself.
            ScheduledTimeDateTime = tr.Header.ScheduledTime;
            TaskUuid = tr.Header.Definition.Uuid;
            Body = Scheduler.Proto.TaskRunHeader.SerializeToBytes(tr.Header);
        }

        public TaskRunHeader(long id, in Scheduler.Proto.TaskRun tr) : this(tr) => Id = id;
    }
}
