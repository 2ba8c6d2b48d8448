/*
 * A row for the v3 property layout, with a uint primary-key Id plus GroupKeyId, KeyId and ValueId;
 * it is created alongside Properties.
 */
using SQLite;
using System;

namespace ralveto.db
{
    public class PropertyKeysValues3
    {
        [PrimaryKey]
        public UInt32 Id { get; set; }
        public UInt32 GroupKeyId { get; set; }
        public UInt32 KeyId { get; set; }
        public UInt32 ValueId { get; set; }
    }
}
