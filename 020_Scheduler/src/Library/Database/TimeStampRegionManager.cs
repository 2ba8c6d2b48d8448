/*
 * Extension methods on TasksDatabase that find, create and update TimeStampRegion rows matched by
 * their Region value. Lookups run in a transaction that is rolled back, and writes run in one that
 * is committed when the result is OK.
 */
using amazon.lib;
using Scheduler.Library.Database.Tables1;
using SQLite;
using System.Linq;
using vim.AppOp;

namespace Scheduler.Library.Database
{
    public static class TimeStampRegionManager
    {
        public static TimeStampRegion FindTimeStampRegion(this TasksDatabase db, Context a, string regionId)
        {
            TimeStampRegion regionTimeStamp = null;
            // A failed read returns null just like a missing row, so callers cannot tell the two
            // apart.
            var res = db.TryTransactionRollback(dbc =>
            {
                regionTimeStamp = dbc.Table<TimeStampRegion>().FirstOrDefault(r => r.Region == regionId);
                return ResultInfo.Ok;
            });
            if (!res.IsOk)
            {
                return null;
            }

            return regionTimeStamp;
        }

        public static ResultInfo EnsureTimeStampRegion(this TasksDatabase db, Context a, string regionId, out TimeStampRegion stampRegion)
        {
            TimeStampRegion stampRegionTemp = null;
            // Returning Exists for a found row makes TryTransactionCommit roll back instead of
            // commit, which changes nothing here, and the found row is still handed out through
            // stampRegion.
            var res = db.TryTransactionCommit(dbc =>
            {
                stampRegionTemp = dbc.Table<TimeStampRegion>().FirstOrDefault(row => row.Region == regionId);
                if (stampRegionTemp == null)
                {
                    stampRegionTemp = new TimeStampRegion() {Region = regionId};
                    dbc.Insert(stampRegionTemp);
                    return ResultInfo.Ok;
                }

                return new ResultInfo(Result.Exists);
            });
            stampRegion = stampRegionTemp;

            return res;
        }

        public static ResultInfo UpdateTimeStampRegion(this TasksDatabase db, Context a, TimeStampRegion stampRegion)
        {
            var res = db.TryTransactionCommit(dbc =>
            {
                dbc.Update(stampRegion);
                return ResultInfo.Ok;
            });
            return res;
        }
    }
}
