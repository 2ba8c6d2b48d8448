using System;
using System.Collections.Generic;

namespace SQLite
{
	/// <summary>
	/// Describes how one mapped type is laid out as a table: its columns, primary key, and the
	/// prepared insert, update and delete commands.
	/// </summary>
	public interface ITableMapping
	{
		Type MappedType { get; }
		string TableName { get; }
		IColumn[] Columns { get; }
		IColumn PK { get; }

		string GetByPrimaryKeySql(string customTableName);

		Dictionary<string, StatementTableMapping> StatementMappings { get; }
		InstanceCreator MappedTypeConstructor { get; }
		bool HasAutoIncPK { get; }

		/// <summary>
		/// Writes the id that the database assigned back into an object whose primary key
		/// auto-increments.
		/// </summary>
		void SetAutoIncPK(object obj, long id);
		IColumn FindColumnWithPropertyName(string propertyName);
		IColumn FindColumn(string columnName);

		PreparedSqlLiteNonQueryCommand GetInsertCommand(SQLiteConnection conn, string extra, string customTableName);
		PreparedSqlLiteNonQueryCommand GetUpdateCommand(SQLiteConnection conn, string customTableName);
		PreparedSqlLiteNonQueryCommand GetDeleteCommand(SQLiteConnection conn, string customTableName);

		void Dispose();
	}

	public delegate object InstanceCreator();

	public enum NotifyTableChangedAction
	{
		Insert = 0,
		Update = 1,
		Delete = 2,
	}

	public delegate void ReadFunc(object instance, IntPtr statement, int index);

	// repeat of the sqlite-net-pcl package's SQLite.SQLiteOpenFlags (same values); the package's
	// SQLiteConnection takes its own enum, so this copy stays out of the build.
#if SQLITE_OWN_OPEN_FLAGS
	/// <summary>
	/// These values are bit flags that get combined with OR, so every new member must use a bit no
	/// other member uses.
	/// </summary>
	[Flags]
	public enum SQLiteOpenFlags
	{
		ReadOnly = 1,
		ReadWrite = 2,
		Create = 4,
		NoMutex = 0x8000,
		FullMutex = 0x10000,
		SharedCache = 0x20000,
		PrivateCache = 0x40000,
		/// <summary>
		/// The four protection values share two bits, and
		/// ProtectionCompleteUntilFirstUserAuthentication equals the OR of the first two, so test
		/// them by comparing against a mask and not by setting single bits.
		/// </summary>
		ProtectionComplete = 0x00100000,
		ProtectionCompleteUnlessOpen = 0x00200000,
		ProtectionCompleteUntilFirstUserAuthentication = 0x00300000,
		ProtectionNone = 0x00400000,
	}
#endif

	public delegate void WriteFunc(object instance, IntPtr statement, int index);
}
