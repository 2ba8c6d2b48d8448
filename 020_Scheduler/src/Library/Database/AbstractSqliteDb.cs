/*
 * Wraps one SQLite connection and runs caller-supplied work inside a transaction, turning
 * exceptions into a ResultInfo or rethrowing them. The three named wrappers only fix the commit
 * and throw flags passed on to TryTransaction. A transaction is begun only when the connection is
 * not already in one, so a nested call joins the outer transaction and leaves commit or rollback
 * to it. Close, Dispose and DropConnection release the connection and null the field, after which
 * TryTransaction reports the database as closed.
 */
using System;
using amazon.lib;
using SQLite;

namespace Scheduler.Library.Database
{
    public abstract class AbstractSqliteDb : IDisposable
    {
        /// <summary>
        /// Null means closed; derived classes set it when they open a connection, and Close or
        /// DropConnection clear it.
        /// </summary>
        protected SQLiteConnection _sqlc;

        protected AbstractSqliteDb(SQLiteConnection sqlc = null)
        {
            _sqlc = sqlc;
        }

        public ResultInfo TryTransactionCommitAndThrow(Func<SQLiteConnection, ResultInfo> func)
        {
            return TryTransaction(func, isCommit: true, isThrow: true);
        }

        public ResultInfo TryTransactionCommit(Func<SQLiteConnection, ResultInfo> func)
        {
            return TryTransaction(func, isCommit: true, isThrow: false);
        }

        public ResultInfo TryTransactionRollback(Func<SQLiteConnection, ResultInfo> func, bool isThrow = false)
        {
            return TryTransaction(func, isCommit: false, isThrow: isThrow);
        }

        public ResultInfo TryTransaction(Func<SQLiteConnection, ResultInfo> func, bool isCommit = false, bool isThrow = false)
        {
            // Copied to a local so the null check, the lock and every call below use one reference
            // even if another thread nulls the field meanwhile.
            var db_c = _sqlc;
            if (db_c == null)
            {
                Log.Write($"TasksDatabase.{(isCommit ? "TryTransactionCommit" : "TryTransactionRollback")}: closed");
                Log.Write(Environment.StackTrace ?? "");
                if (!isThrow)
                {
                    return new ResultInfo(Result.ErrorArgument, "TasksDatabase is closed");
                }
            }

            // Locking on the connection serialises transactions run through this object from
            // different threads.
            lock (db_c)
            {
                // Read before beginning: when true, the work joins the caller's transaction and no
                // commit or rollback happens here.
                var isInTransaction = db_c.IsInTransaction;
                try
                {
                    if (!isInTransaction)
                        db_c.BeginTransaction();

                    var result = func.Invoke(db_c);
                    if (!isInTransaction)
                    {
                        // Commit needs both the commit flag and an OK result; a failed result, or
                        // any call through TryTransactionRollback, rolls back, so that mode runs
                        // work without keeping its changes.
                        if (isCommit && (result.IsOk))
                        {
                            db_c.Commit();
                        }
                        else
                        {
                            db_c.Rollback();
                        }
                    }

                    return result;
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    if (!isInTransaction)
                    {
                        // Rollback errors are swallowed so that the original exception is the one
                        // returned or rethrown.
                        try
                        {
                            db_c.Rollback();
                        }
                        catch
                        {
                            // ignored
                        }
                    }

                    if (isThrow)
                    {
                        throw;
                    }

                    return ResultInfo.FromException(e);
                }
            }
        }

        protected void DropConnection()
        {
            if (_sqlc == null)
                return;
            try
            {
                _sqlc.Dispose();
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }

            _sqlc = null;
        }

        public void Close()
        {
            if (_sqlc == null)
                return;
            try
            {
                _sqlc.Dispose();
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }

            _sqlc = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
