/*
 * Table row pairing a local task run uuid with a cloud one, plus each side's header bytes. Both
 * uuid columns are unique, so each run appears in at most one pairing.
 */
using SQLite;

namespace Scheduler.Library.Database.Tables1
{
    public class TaskRunSyncMap
    {
        [PrimaryKey, AutoIncrement]
        public long Id { get; set; }

        [Unique]
        public string LocalTaskRunUuid { get; set; }

        [Unique]
        public string CloudTaskRunUuid { get; set; }

        public byte[] LocalTaskRunHeader { get; set; }

        public byte[] CloudTaskRunHeader { get; set; }

        public TaskRunSyncMap() { }
    }
}
