/*
 * Async counterpart of IDbMigration, running Do and UnDo on an SQLiteAsyncConnection.
 */
using System.Threading.Tasks;
using SQLite;

namespace Scheduler.Library.Database;

public interface IDbMigrationAsync
{
    int AddedInDbVersion { get; }
        
    Task Do(SQLiteAsyncConnection db);
    Task UnDo(SQLiteAsyncConnection db);

    string Serialize();
}
