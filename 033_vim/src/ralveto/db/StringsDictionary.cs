/*
 * A row storing a string Value under a uint Id key, marked NoRowId; it is indexed on Id by
 * CreateIndexes.
 */
using SQLite;
using System;
namespace ralveto.db
{
    [NoRowId]
    public class StringsDictionary
    {
        [PrimaryKey]
        public UInt32 Id { get; set; }
        public string Value { get; set; }
    }
}
