// Written from Project.RestoreRevision, their one caller: nothing in the tree held these pieces.
using System;
using System.Linq;
using amazon.lib;
using SQLite;

namespace amazon
{
    public static class MangoDbConst
    {
        /// <summary>Kinds of project data that can be dropped.</summary>
        public enum DataType { document, document_part }
    }
}

namespace ralveto
{
    public partial class Project
    {
        /// <summary>The one row that records the revision number the viewer branch was last rolled back to.</summary>
        [Table("UpdateInfo")]
        public class UpdateInfo
        {
            [PrimaryKey]
            public int id { get; set; }
            public int rollback { get; set; }
        }

        UpdateInfo? __updateInfo;
        UpdateInfo _updateInfo => __updateInfo ??= new UpdateInfo();

        static int Update(SQLiteConnection dbc, UpdateInfo info)
        {
            dbc.CreateTable<UpdateInfo>();
            return dbc.InsertOrReplace(info);
        }

        /// <summary>Creation time of the main-branch revision with this number; MaxValue when there is none.</summary>
        DateTime dateTime(int number)
        {
            DateTime result = DateTime.MaxValue;
            try_transaction_rollback(dbc =>
            {
                var rev = dbc.Table<db.ProjectRev>().Where(r => r.number == number && r.branch_type == db.ProjectBranchType.main).FirstOrDefault();
                if (rev != null) result = rev.created;
                return ResultInfo.Ok;
            });
            return result;
        }

        /// <summary>
        /// Drops the rows of the document (or document part) with this uuid created after the
        /// given time; with always, every row of it.
        /// </summary>
        void drop_after(DateTime after, string uuid, amazon.MangoDbConst.DataType type, bool always)
        {
            try_transaction_commit(dbc =>
            {
                if (type == amazon.MangoDbConst.DataType.document)
                    foreach (var row in dbc.Table<db.Document>().Where(r => r.uuid == uuid).ToList().Where(r => always || r.created > after))
                        dbc.Delete(row);
                else
                    foreach (var row in dbc.Table<db.DocumentPart>().Where(r => r.uuid == uuid).ToList().Where(r => always || r.created > after))
                        dbc.Delete(row);
                return ResultInfo.Ok;
            });
        }

        /// <summary>Writes the row count of each of the project's data tables to the log.</summary>
        void QueryDataDump(SQLiteConnection dbc)
        {
            foreach (var table in new[] { "ProjectRev", "Content", "Document", "DocumentContent", "DocumentPart", "DocumentPartContent" })
                Log.Write("{0}: {1} rows", table, dbc.ExecuteScalar<int>("SELECT COUNT(*) FROM " + table));
        }
    }
}
