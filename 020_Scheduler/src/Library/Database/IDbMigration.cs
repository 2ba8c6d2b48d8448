/*
 * A reversible database migration step, tagged with the version that adds it.
 */
using SQLite;

namespace Scheduler.Library.Database;

public interface IDbMigration
{
    int AddedInDbVersion { get; }
        
    public void Do(SQLiteConnection db);
    public void UnDo(SQLiteConnection db);

    public string Serialize();
}
