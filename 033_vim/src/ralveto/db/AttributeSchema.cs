// Written for the build: ralveto.db.AttributeSchema, the value kinds EntityAttributes gives its
// static attributes (Attrib.value_type), as the numbers of AttribBase.ValueType they are stored as:
// text, integer, flag, timestamp, hashed/binary data (paths, positioning) and a scene-node link.
namespace ralveto.db
{
    public static class AttributeSchema
    {
        public const int VALUE_INT = 1; // AttribBase.ValueType.Int64
        public const int VALUE_BOOL = 3; // AttribBase.ValueType.Bool
        public const int VALUE_STRING = 5; // AttribBase.ValueType.DisplayString
        public const int VALUE_TIMESTAMP = 6; // AttribBase.ValueType.DateTime
        public const int VALUE_LINK = 14; // AttribBase.ValueType.SceneNode
        public const int VALUE_HASH = 15; // AttribBase.ValueType.Binary
    }
}
