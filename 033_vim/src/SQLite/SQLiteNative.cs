// Written for the build: the project's changed sqlite-net worked on raw statement handles
// (IntPtr) and ran custom statements through ExecuteCustom. The served sqlite-net-pcl package
// wraps handles in SQLitePCL.sqlite3_stmt, so these pieces give the IntPtr forms of the SQLite3
// calls the project makes (straight to the e_sqlite3 library the package loads), ExecuteCustom,
// the prepared statement behind QueryProxy.StatementMapping, and the generic and table-name forms
// of the connection's table calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Sqlite3DatabaseHandle = SQLitePCL.sqlite3;

namespace SQLite
{
    /// <summary>Runs over the prepared statement of ExecuteCustom; it steps the rows itself.</summary>
    public delegate void ExecuteCustomAction(object userData, IntPtr statementHandle);

    static class SQLite3Native
    {
        const string Lib = "e_sqlite3";
        [DllImport(Lib, EntryPoint = "sqlite3_step", CallingConvention = CallingConvention.Cdecl)]
        public static extern SQLite3.Result Step(IntPtr stmt);
        [DllImport(Lib, EntryPoint = "sqlite3_reset", CallingConvention = CallingConvention.Cdecl)]
        public static extern SQLite3.Result Reset(IntPtr stmt);
        [DllImport(Lib, EntryPoint = "sqlite3_clear_bindings", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ClearBindings(IntPtr stmt);
        [DllImport(Lib, EntryPoint = "sqlite3_column_int", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ColumnInt(IntPtr stmt, int index);
        [DllImport(Lib, EntryPoint = "sqlite3_bind_int", CallingConvention = CallingConvention.Cdecl)]
        public static extern int BindInt(IntPtr stmt, int index, int val);
        [DllImport(Lib, EntryPoint = "sqlite3_bind_pointer", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe int BindPointer(IntPtr stmt, int index, void* ptr, IntPtr type, IntPtr destructor);

        // sqlite keeps the type name of a bound pointer, so each name lives in unmanaged memory
        // for the life of the process.
        static readonly Dictionary<string, IntPtr> pointerTypeNames = new Dictionary<string, IntPtr>();
        public static IntPtr PointerTypeName(string name)
        {
            lock (pointerTypeNames)
            {
                if (!pointerTypeNames.TryGetValue(name, out var p))
                    pointerTypeNames[name] = p = Marshal.StringToHGlobalAnsi(name);
                return p;
            }
        }
    }

    public static class SQLite3IntPtrExtensions
    {
        extension(SQLite3)
        {
            /// <summary>Pointer type name of the carray table-valued function's array argument.</summary>
            public static string CARRAY => "carray";

            public static SQLite3.Result Step(IntPtr stmt) => SQLite3Native.Step(stmt);
            public static int ColumnInt(IntPtr stmt, int index) => SQLite3Native.ColumnInt(stmt, index);
            public static SQLite3.Result BindInt(IntPtr stmt, int index, int val) => (SQLite3.Result)SQLite3Native.BindInt(stmt, index, val);
            /// <summary>Binds ptr, tagged with the type name (e.g. CARRAY); the memory must stay valid until the statement is stepped.</summary>
            public static unsafe SQLite3.Result BindPointer(IntPtr stmt, int index, void* ptr, string type, IntPtr destructor) =>
                (SQLite3.Result)SQLite3Native.BindPointer(stmt, index, ptr, SQLite3Native.PointerTypeName(type), destructor);
            /// <summary>Makes the statements running on the connection stop at their next step.</summary>
            public static void Interrupt(Sqlite3DatabaseHandle db) => SQLitePCL.raw.sqlite3_interrupt(db);
        }
    }

    /// <summary>A statement prepared once for a QueryProxy and run again by binding new values.</summary>
    public class PreparedStatementMapping : IDisposable
    {
        readonly SQLiteConnection connection;
        readonly string commandText;
        SQLitePCL.sqlite3_stmt statement;

        public PreparedStatementMapping(SQLiteConnection connection, string commandText)
        {
            this.connection = connection;
            this.commandText = commandText;
        }

        /// <summary>The prepared statement, made on first use.</summary>
        public IntPtr StatementHandle
        {
            get
            {
                if (statement == null)
                    statement = SQLite3.Prepare2(connection.Handle, commandText);
                return statement.DangerousGetHandle();
            }
        }

        /// <summary>Ends a run: resets the statement and clears its bound values for the next one.</summary>
        public void Finished()
        {
            if (statement == null)
                return;
            var handle = statement.DangerousGetHandle();
            SQLite3Native.Reset(handle);
            SQLite3Native.ClearBindings(handle);
        }

        public void Dispose()
        {
            if (statement != null)
                SQLite3.Finalize(statement);
            statement = null;
        }
    }

    public static class SQLiteConnectionAddedExtensions
    {
        /// <summary>
        /// Prepares query, binds args to its ? parameters and hands the statement to action, which
        /// steps the rows; the statement is finalized afterwards.
        /// </summary>
        public static void ExecuteCustom(this SQLiteConnection conn, object userData, ExecuteCustomAction action, string query, params object[] args)
        {
            var stmt = SQLite3.Prepare2(conn.Handle, query);
            try
            {
                var index = 1;
                foreach (var arg in args ?? new object[0])
                    Bind(conn, stmt, index++, arg);
                action(userData, stmt.DangerousGetHandle());
            }
            finally
            {
                SQLite3.Finalize(stmt);
            }
        }

        static void Bind(SQLiteConnection conn, SQLitePCL.sqlite3_stmt stmt, int index, object value)
        {
            var transient = new IntPtr(-1);
            switch (value)
            {
                case null: SQLite3.BindNull(stmt, index); break;
                case string s: SQLite3.BindText(stmt, index, s, -1, transient); break;
                case bool b: SQLite3.BindInt(stmt, index, b ? 1 : 0); break;
                case byte[] bytes: SQLite3.BindBlob(stmt, index, bytes, bytes.Length, transient); break;
                case long l: SQLite3.BindInt64(stmt, index, l); break;
                case ulong ul: SQLite3.BindInt64(stmt, index, (long)ul); break;
                case uint ui: SQLite3.BindInt64(stmt, index, ui); break;
                case float f: SQLite3.BindDouble(stmt, index, f); break;
                case double d: SQLite3.BindDouble(stmt, index, d); break;
                case decimal m: SQLite3.BindDouble(stmt, index, (double)m); break;
                case TimeSpan ts: SQLite3.BindInt64(stmt, index, ts.Ticks); break;
                case DateTime dt:
                    if (conn.StoreDateTimeAsTicks) SQLite3.BindInt64(stmt, index, dt.Ticks);
                    else SQLite3.BindText(stmt, index, dt.ToString(conn.DateTimeStringFormat, System.Globalization.CultureInfo.InvariantCulture), -1, transient);
                    break;
                case Guid g: SQLite3.BindText(stmt, index, g.ToString(), -1, transient); break;
                case Enum e: SQLite3.BindInt64(stmt, index, Convert.ToInt64(e)); break;
                default: SQLite3.BindInt64(stmt, index, Convert.ToInt64(value)); break;
            }
        }

        public static bool IsTableExist<T>(this SQLiteConnection conn) => conn.GetTableInfo<T>().Count > 0;

        /// <summary>The columns of T's table as the database has them (empty when there is no table).</summary>
        public static List<SQLiteConnection.ColumnInfo> GetTableInfo<T>(this SQLiteConnection conn) =>
            conn.GetTableInfo(conn.GetMapping(typeof(T)).TableName);

        public static int Update<T>(this SQLiteConnection conn, T obj) => conn.Update(obj, typeof(T));

        // a table in an attached database ("edit.RV1") is quoted part by part
        static string Quote(string name) => string.Join(".", name.Split('.').Select(n => "\"" + n.Replace("\"", "\"\"") + "\""));

        /// <summary>Finds the row of T with this primary key in the table named tableName.</summary>
        public static T Find<T>(this SQLiteConnection conn, object pk, string tableName) where T : new()
        {
            var map = conn.GetMapping(typeof(T));
            return conn.Query<T>($"SELECT * FROM {Quote(tableName)} WHERE {Quote(map.PK.Name)} = ?", pk).FirstOrDefault();
        }

        /// <summary>Inserts obj into the table named tableName (laid out like obj's type).</summary>
        public static int Insert(this SQLiteConnection conn, object obj, string extra = "", string tableName = null)
        {
            if (obj == null)
                return 0;
            var map = conn.GetMapping(obj.GetType());
            if (tableName == null)
                return conn.Insert(obj, extra);
            var cols = map.Columns.Where(c => !c.IsAutoInc).ToArray();
            var sql = $"INSERT {extra} INTO {Quote(tableName)}({string.Join(",", cols.Select(c => Quote(c.Name)))}) VALUES ({string.Join(",", cols.Select(c => "?"))})";
            var count = conn.Execute(sql, cols.Select(c => c.GetValue(obj)).ToArray());
            if (map.HasAutoIncPK)
                map.SetAutoIncPK(obj, SQLite3.LastInsertRowid(conn.Handle));
            return count;
        }

        public static int InsertOrReplace(this SQLiteConnection conn, object obj, string tableName) =>
            conn.Insert(obj, "OR REPLACE", tableName);

        /// <summary>Updates the row of obj, found by its primary key, in the table named tableName.</summary>
        public static int Update(this SQLiteConnection conn, object obj, string tableName)
        {
            if (obj == null)
                return 0;
            var map = conn.GetMapping(obj.GetType());
            var cols = map.Columns.Where(c => !c.IsPK).ToArray();
            var sql = $"UPDATE {Quote(tableName)} SET {string.Join(",", cols.Select(c => Quote(c.Name) + " = ?"))} WHERE {Quote(map.PK.Name)} = ?";
            return conn.Execute(sql, cols.Select(c => c.GetValue(obj)).Concat(new[] { map.PK.GetValue(obj) }).ToArray());
        }

        /// <summary>Deletes the row of obj, found by its primary key, from the table named tableName.</summary>
        public static int Delete(this SQLiteConnection conn, object obj, string tableName)
        {
            var map = conn.GetMapping(obj.GetType());
            return conn.Execute($"DELETE FROM {Quote(tableName)} WHERE {Quote(map.PK.Name)} = ?", map.PK.GetValue(obj));
        }

        /// <summary>Deletes the row of T with this primary key from the table named tableName.</summary>
        public static int Delete<T>(this SQLiteConnection conn, object pk, string tableName)
        {
            var map = conn.GetMapping(typeof(T));
            return conn.Execute($"DELETE FROM {Quote(tableName)} WHERE {Quote(map.PK.Name)} = ?", pk);
        }
    }
}
