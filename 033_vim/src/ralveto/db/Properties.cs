using SQLite;
using System;

namespace ralveto.db
{
    //Store sets of KeyValue Groups
    public class Properties
    {
        // Id of the object for whom these properties are
        public Int64 PropId { get; set; }
        // One of the values in the set of <g,k,v> in PropertyKeysValues
        public UInt32 gkvId { get; set; }
    }
}
