/*
 * A row attaching GroupKeyId, KeyId and ValueId to a Guid string; it declares no key.
 */
using SQLite;
using System;

namespace ralveto.db
{
    public class UserPropertyKeysValues
    {
        public string Guid { get; set; }
        public UInt32 GroupKeyId { get; set; }
        public UInt32 KeyId { get; set; }
        public UInt32 ValueId { get; set; }
    }
}
