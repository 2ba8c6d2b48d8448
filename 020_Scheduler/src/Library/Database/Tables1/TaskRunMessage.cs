/*
 * Table row for one message of a task run, copied field by field to and from the proto message.
 * The owning run's uuid is indexed. The time is stored as a long and read or written as a DateTime
 * through the shared converter.
 */
using SQLite;
using ralveto;

namespace Scheduler.Library.Database.Tables1
{
    public class TaskRunMessage
    {
        /// <summary>
        /// The database assigns the id on insert. The id-taking constructor sets it explicitly
        /// instead.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public long Id { get; set; }
        public string Uuid { get; set; }
        [Indexed]
        public string TaskRunUuid { get; set; }

        public long When { get; set; }

        [Ignore]
        public DateTime WhenDateTime
        {
            get => Constants.UnixToDateTimeConverterInstance.GetDateTime(When);
            set => When = Constants.UnixToDateTimeConverterInstance.GetTimestampUtc(value);
        }
        public MessageLevel Level { get; set; }
        public string Message { get; set; }
        public string Description { get; set; }

        public void Get(ref Scheduler.Proto.TaskRunMessage trm)
        {
            trm.Uuid = Uuid;
            trm.TaskRunUuid = TaskRunUuid;
            // A round trip passes the time through GetTimestampUtc and then GetDateTime. The proto
            // value therefore comes back in the converter's form, not necessarily the original
            // DateTime.
            trm.When = WhenDateTime;
            trm.Level = Level;
            trm.Message = Message;
            trm.Description = Description;
        }

        public TaskRunMessage() { }

        public TaskRunMessage(in Scheduler.Proto.TaskRunMessage trm)
            : this()
        {
            Uuid = trm.Uuid;
            TaskRunUuid = trm.TaskRunUuid;
            WhenDateTime = trm.When;
            Level = trm.Level;
            Message = trm.Message;
            Description = trm.Description;
        }

        /// <summary>
        /// Copies all fields first and only then sets the key.
        /// </summary>
        public TaskRunMessage(long id, in Scheduler.Proto.TaskRunMessage trm) : this(trm) => Id = id;
    }
}
