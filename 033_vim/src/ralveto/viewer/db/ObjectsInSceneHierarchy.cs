/*
 * Holds one row pairing an object's EvvirelId with its parent object, two IFC GUID longs and an
 * optional tool id.
 */
using System.Text.Json.Serialization;

namespace ralveto.viewer.db
{
    public class ObjectsInSceneHierarchy
    {
        public long EvvirelId { get; set; }
        public long ParentObject { get; set; }
        public long IfcGuid1 { get; set; }
        public long IfcGuid2 { get; set; }

        public string? AuthoringToolId { get; set; }
    }
}
