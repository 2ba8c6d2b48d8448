/*
 * Declares record and key types for the SQLite-mapped storage of the connection. DbLinkLog carries
 * one value column per kind (number, text, bytes) with an insert-or-delete operation.
 * DbStorageProp maps the StorageProp table. UserValue and UserValueString tie an evvirel_id to a
 * value id or to text. Attributes from the SQLite library choose the table name, the keys and the
 * rowid layout.
 */
using System;

using ralveto.db;

namespace ralveto
{
  public partial class Project
  {
    public partial class Props5
    {
      public partial class DBConnection : IEntitiesFactory, IDisposable
      {
        public partial class DbLinkLog
        {
          public double value_double { get; set; }

          public string value_string { get; set; }

          public byte[] value_blob { get; set; }

          /// <summary>
          /// InsertOrUpdate is 0 and Delete is 1, by declaration order.
          /// </summary>
          public enum Op
          {
            InsertOrUpdate,
            Delete
          }
        }

        [SQLite.Table("StorageProp")]
        public class DbStorageProp
        {
          [SQLite.PrimaryKey]
          public long id { get; set; }    // StoragePropId

          public string prop { get; set; }
        }

        /// <summary>
        /// Declared without a SQLite rowid, so evvirel_id alone is the key and each id holds at
        /// most one value_id.
        /// </summary>
        [SQLite.NoRowId]
        public class UserValue
        {
          [SQLite.PrimaryKey, SQLite.Unique]
          public long evvirel_id { get; set; }

          public long value_id { get; set; }
        }
        public class UserValueString
        {
          public long evvirel_id { get; set; }

          public string value { get; set; }
        }

        public enum Scheme { edit, content }

        /// <summary>
        /// Values start at 1, so the default 0 of an id is never a defined property key.
        /// </summary>
        public enum StoragePropId
        {
          CommitUUID = 1,
          UpdateUUID = 2
        }
      }
    }
  }
}
