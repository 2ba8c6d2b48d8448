using SQLite;
using System;

namespace ralveto.db
{
    /// <summary>
    /// Hierarchy rows; EvvirelId and ParentObject are indexed in Utils.CreateIndexes.
    /// </summary>
    public class ObjectsInSceneHierarchy
    {
        public long EvvirelId { get; set; }
        public string Guid { get; set; }
        public long ParentObject { get; set; }
        public long Properties { get; set; }
        public string AuthoringToolId { get; set; }
        public UInt32 BlobId { get; set; }
    }
}
