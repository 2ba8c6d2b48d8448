using SQLite;

namespace ralveto.db
{
    public static class Utils
    {
        /// <summary>Exchanges the two values (V50.ObjectsTree swaps its level buffers with it).</summary>
        public static void Swap<T>(ref T a, ref T b)
        {
            var t = a;
            a = b;
            b = t;
        }

        /// <summary>
        /// The layout is chosen by whether the table PropertyKeysValues3 exists. GetTableInfo
        /// returns its columns, and that list is empty when the table is absent, so a database
        /// without that table, including an empty one, reports v2.
        /// </summary>
        public static PropVer GetPropVer(SQLiteConnection db)
        {
            var ti = db.GetTableInfo("PropertyKeysValues3");
            if (ti != null && ti.Count > 0)
            {
                return PropVer.v3;
            }
            return PropVer.v2;
        }

        public static void TuneAndStart(SQLiteConnection dbProps)
        {
            // SQLite applies page_size only before the database has content or on VACUUM, so on an
            // existing file this line has no effect.
            dbProps.Execute("PRAGMA page_size=4096");
            // With synchronous off, SQLite stops waiting for writes to reach disk, which speeds up
            // bulk inserts.
            dbProps.Execute("PRAGMA synchronous=OFF");
            dbProps.Execute("PRAGMA temp_store=MEMORY");
            // The transaction stays open until a later Commit, such as the one at the end of
            // CreateIndexes.
            dbProps.BeginTransaction();
        }

        public static void InitTables(SQLiteConnection dbc, PropVer prop_ver = PropVer.v3)
        {
            // Each table is dropped and created again, so any existing rows are discarded.
            dbc.RecreateTable<ObjectsInSceneHierarchy>();
            dbc.RecreateTable<ObjectPropertiesHierarchy>();
            dbc.RecreateTable<ObjectData>();
            dbc.RecreateTable<StringsDictionary>();
            // Tables of the other layout are left untouched. Calling this with v2 on a v3 database
            // therefore leaves PropertyKeysValues3 in place, and GetPropVer still reports v3.
            if (prop_ver == PropVer.v3)
            {
                dbc.RecreateTable<PropertyKeysValues3>();
                dbc.RecreateTable<Properties>();
            }
            else
            {
                dbc.RecreateTable<PropertyKeysValues>();
            }
        }

        public static void CreateIndexes(SQLiteConnection dbc, PropVer prop_ver = PropVer.v3)
        {
            // CREATE INDEX without IF NOT EXISTS throws when the name is already taken. Indexes
            // are dropped along with their tables, so this only works after InitTables has
            // recreated the tables.
            dbc.ExecuteScalar<string>("CREATE INDEX StringsIndx on StringsDictionary (Id)");
            if (prop_ver == PropVer.v3)
            {
                dbc.ExecuteScalar<string>("CREATE INDEX PropertyIndx on PropertyKeysValues3 (Id)");
                dbc.ExecuteScalar<string>("CREATE INDEX PropertyPropIdIndx on Properties (PropId)");
            }
            else
            {
                dbc.ExecuteScalar<string>("CREATE INDEX PropertyIndx on PropertyKeysValues (Id)");
            }
            dbc.ExecuteScalar<string>("CREATE INDEX ObjectPropertiesIndx on ObjectPropertiesHierarchy (Id)");

            dbc.ExecuteScalar<string>("CREATE INDEX ObjectsInSceneIndx on ObjectsInSceneHierarchy (EvvirelId)");
            dbc.ExecuteScalar<string>("CREATE INDEX ObjectsInSceneParentIndx on ObjectsInSceneHierarchy (ParentObject)");
            // This ends the transaction opened by TuneAndStart, writing all rows inserted since
            // then together with the new indexes.
            dbc.Commit();
        }

        /// <summary>
        /// The table is dropped before it is created, so the current schema of T is always used and
        /// old rows do not survive.
        /// </summary>
        static void RecreateTable<T>(this SQLiteConnection dbc) where T : new()
        {
            dbc.DropTable<T>();
            dbc.CreateTable<T>();
        }
    }
}
