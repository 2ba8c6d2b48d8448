/*
 * A row for the v2 property layout: a long Id with GroupKeyId, KeyId and ValueId.
 */
using SQLite;
using System;

namespace ralveto.db
{
    public class PropertyKeysValues
    {
        public long Id { get; set; }
        public UInt32 GroupKeyId { get; set; }
        public UInt32 KeyId { get; set; }
        public UInt32 ValueId { get; set; }
    }
}
