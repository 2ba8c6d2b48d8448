// Written for the build: the pieces of the project's changed sqlite-net that the served
// sqlite-net-pcl package lacks, built on the package's SQLiteConnection: prepared-query proxies
// (QueryProxy, QueryProxy<T>, SimpleTypeQueryProxy<T>, CommandProxy, QueryWith) and the table
// attributes NoRowId and SerializedToBytes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SQLite
{
    /// <summary>A query text kept for one connection, run again with new arguments by With.</summary>
    public class QueryProxy : IDisposable
    {
        public SQLiteConnection Connection { get; }
        public string CommandText { get; }
        public bool UseStatementsCache { get; }

        public QueryProxy(SQLiteConnection connection, string commandText, bool useStatementsCache = false)
        {
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            CommandText = commandText;
            UseStatementsCache = useStatementsCache;
        }

        /// <summary>The same query read as rows of T.</summary>
        public QueryProxy<T> As<T>() where T : new() =>
            this as QueryProxy<T> ?? new QueryProxy<T>(Connection, CommandText, UseStatementsCache);

        PreparedStatementMapping statementMapping;
        /// <summary>The query's statement, prepared once and kept; bind, step, then call Finished.</summary>
        public PreparedStatementMapping StatementMapping =>
            statementMapping ??= new PreparedStatementMapping(Connection, CommandText);

        public virtual void Dispose() { statementMapping?.Dispose(); statementMapping = null; }
    }

    public class QueryProxy<T> : QueryProxy where T : new()
    {
        public QueryProxy(SQLiteConnection connection, string commandText, bool useStatementsCache = false)
            : base(connection, commandText, useStatementsCache) { }

        /// <summary>Runs the query with these arguments bound to its ? parameters.</summary>
        public List<T> With(params object[] args) => Connection.Query<T>(CommandText, args);
    }

    /// <summary>A query returning one column of a simple type (string, number).</summary>
    public class SimpleTypeQueryProxy<T> : IDisposable
    {
        readonly SQLiteConnection connection;
        readonly string commandText;
        public SimpleTypeQueryProxy(SQLiteConnection connection, string commandText)
        {
            this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
            this.commandText = commandText;
        }
        public IEnumerable<T> With(params object[] args) => connection.QueryScalars<T>(commandText, args);
        public void Dispose() { }
    }

    /// <summary>A non-query command (insert/update/delete) run again with new arguments.</summary>
    public class CommandProxy : IDisposable
    {
        readonly SQLiteConnection connection;
        readonly string commandText;
        public CommandProxy(SQLiteConnection connection, string commandText)
        {
            this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
            this.commandText = commandText;
        }
        /// <summary>Runs the command; returns the number of rows changed.</summary>
        public int With(params object[] args) => connection.Execute(commandText, args);
        public void Dispose() { }
    }

    /// <summary>An insert/update/delete text of a table mapping, run with the row's values.</summary>
    public class PreparedSqlLiteNonQueryCommand : IDisposable
    {
        public SQLiteConnection Connection { get; }
        public string CommandText { get; }
        public PreparedSqlLiteNonQueryCommand(SQLiteConnection connection, string commandText)
        {
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            CommandText = commandText;
        }
        /// <summary>Runs the command with args bound to its ? parameters; returns the rows changed.</summary>
        public int ExecuteNonQuery(object[] args) => Connection.Execute(CommandText, args ?? new object[0]);
        public void Dispose() { }
    }

    /// <summary>A statement kept for a mapped table: its text and the columns its parameters bind.</summary>
    public class StatementTableMapping
    {
        public string CommandText { get; set; }
        public IColumn[] Columns { get; set; }
    }

    public static class SQLiteConnectionQueryProxyExtensions
    {
        public static QueryProxy<T> QueryWith<T>(this SQLiteConnection connection, string commandText, bool useStatementsCache = false)
            where T : new() => new QueryProxy<T>(connection, commandText, useStatementsCache);

        /// <summary>Execute whose changed-row count comes back as T (vimexp's property separator calls Execute&lt;int&gt;).</summary>
        public static T Execute<T>(this SQLiteConnection connection, string query, params object[] args)
            => (T)Convert.ChangeType(connection.Execute(query, args), typeof(T));
    }

    /// <summary>The table is made WITHOUT ROWID (its primary key is the only key).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NoRowIdAttribute : Attribute
    {
    }

    /// <summary>The property is stored as a blob through the named static converters of ConverterType.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SerializedToBytesAttribute : Attribute
    {
        public SerializedToBytesAttribute(Type converterType, string serializeMethod, string deserializeMethod)
        {
            ConverterType = converterType;
            SerializeMethod = serializeMethod;
            DeserializeMethod = deserializeMethod;
        }
        public Type ConverterType { get; }
        public string SerializeMethod { get; }
        public string DeserializeMethod { get; }
    }
}
