/*
 * Describes one mapped table column: its names, type, collation, key, auto-value and null rules,
 * string length limit, indexes, and the read and write delegates.
 */
namespace SQLite {
    using System;
    using System.Collections.Generic;
    using System.Linq.Expressions;

    public interface IColumn
    {
        string Name { get; }
        string PropertyName { get; }
        Type ColumnType { get; }
        string Collation { get; }

        bool IsAutoInc { get; }
        bool IsAutoGuid { get; }

        bool IsPK { get; }

        bool IsNullable { get; }

        int? MaxStringLength { get; }

        IEnumerable<IndexedAttribute> Indices { get; }

        /// <summary>
        /// Takes an object of the mapped type and returns this column's value from it.
        /// </summary>
        object GetValue (object instance);

        ReadFunc Read { get; }
        WriteFunc Write { get; }
    }
}
