/*
 * Key-value row of the backup's Param table; the keys are the format's major and minor version
 * numbers.
 */
using SQLite;

namespace Scheduler.Library.MigrateOldTask;

[Table("Param")]
public class IntParam
{
    public enum Key
    {
        MajorFormatVersion = 1,
        MinorFormatVersion = 2,
    }

    [PrimaryKey]
    public Key Id { get; set; }
    public int Value { get; set; }
}
