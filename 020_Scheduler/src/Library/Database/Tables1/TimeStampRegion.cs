/*
 * Table row per region holding two long timestamps, one for task definitions and one for task
 * runs. Each has a nullable DateTime view computed through the shared converter, which
 * M3_StoreTimestampsInCache uses to rewrite stored values.
 */
using SQLite;

namespace Scheduler.Library.Database.Tables1
{
    /// <summary>
    ///  Stores timestamps of the last requests to cloud service for every store
    /// </summary>
    public class TimeStampRegion
    {
        [PrimaryKey, AutoIncrement]
        public long Id { get; set; }

        /// <summary>
        /// Indexed but not unique, so nothing in this table prevents two rows for the same region.
        /// </summary>
        [Indexed]
        public string Region { get; set; }

        public long TaskDefinitions { get; set; }

        [Ignore]
        public DateTime? TaskDefinitionsDateTime
        {
            // Reads through the converter's nullable variant, unlike the non-nullable time
            // properties on the run tables.
            get => Constants.UnixToDateTimeConverterInstance.GetDateTimeNullable(TaskDefinitions);
            set => TaskDefinitions = Constants.UnixToDateTimeConverterInstance.GetTimestampUtc(value);
        }

        public long TaskRuns { get; set; }

        [Ignore]
        public DateTime? TaskRunsDateTime
        {
            get => Constants.UnixToDateTimeConverterInstance.GetDateTimeNullable(TaskRuns);
            set => TaskRuns = Constants.UnixToDateTimeConverterInstance.GetTimestampUtc(value);
        }
    }
}
