// Project.CDEsCache.guarded_transaction_rollback as CDE/SharePoint.LibrariesAndSearch.cs calls it: a read in a
// rolled-back transaction (try_transaction_rollback) that hands back the value read, together with
// the result of the transaction.
using System;
using SQLite;
using amazon.lib;

namespace ralveto
{
	public partial class Project
	{
		public partial class CDEsCache
		{
			// threadId: the caller's managed thread id, written to the log when the read fails
			public (ResultInfo resInfo, T res) guarded_transaction_rollback<T>(Func<SQLiteConnection, T> func, int threadId)
			{
				T res = default;
				ResultInfo resInfo = try_transaction_rollback(dbc =>
				{
					res = func(dbc);
					return ResultInfo.Ok;
				});
				if (!resInfo.IsOk)
					Log.Write($"CDEsCache.guarded_transaction_rollback<{typeof(T).Name}> failed on thread {threadId}: {resInfo}");
				return (resInfo, res);
			}
		}
	}
}
