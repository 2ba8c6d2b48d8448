// Written for the build: vim.ModelProperty, one persistent property of a model inside
// ModelPersistentData (protobuf message, field 3 of it): the attribute's static definition id and
// its value as number, text or bytes. Fields: 1 EntityAttributeDefinitionId (fixed64),
// 2 NumericValue (varint), 3 StringValue, 4 BlobValue, 5 DoubleValue (double).
#pragma warning disable 1591
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public partial class ModelProperty
    {
        public ulong EntityAttributeDefinitionId { get; set; }
        public long NumericValue { get; set; }
        public string StringValue { get; set; }
        public byte[] BlobValue { get; set; }
        public double DoubleValue { get; set; }

        public static void Serialize(Stream stream, ModelProperty instance)
        {
            stream.WriteByte(0x9);
            ProtocolParser.WriteFixed64(stream, instance.EntityAttributeDefinitionId);
            stream.WriteByte(0x10);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.NumericValue);
            if (instance.StringValue != null)
            {
                stream.WriteByte(0x1a);
                ProtocolParser.WriteString(stream, instance.StringValue);
            }
            if (instance.BlobValue != null)
            {
                stream.WriteByte(0x22);
                ProtocolParser.WriteBytes(stream, instance.BlobValue);
            }
            stream.WriteByte(0x29);
            ProtocolParser.WriteDouble(stream, instance.DoubleValue);
        }

        public static ModelProperty DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ModelProperty();
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 0x9: instance.EntityAttributeDefinitionId = ProtocolParser.ReadFixed64(stream); break;
                    case 0x10: instance.NumericValue = (long)ProtocolParser.ReadUInt64(stream); break;
                    case 0x1a: instance.StringValue = ProtocolParser.ReadString(stream); break;
                    case 0x22: instance.BlobValue = ProtocolParser.ReadBytes(stream); break;
                    case 0x29: instance.DoubleValue = ProtocolParser.ReadDouble(stream); break;
                    default:
                        ProtocolParser.SkipKey(stream, ProtocolParser.ReadKey((byte)keyByte, stream));
                        break;
                }
            }
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
    }
}
