// Written for the build: vim.LinkState, the protobuf record of one linked model chosen for an
// export (Name = field 1, the model's source file name).
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public class LinkState
    {
        public string Name { get; set; }

        public LinkState() { }
        public LinkState(LinkState other) { Name = other?.Name; }

        public static void Serialize(Stream stream, LinkState instance)
        {
            if (instance.Name != null)
            {
                stream.WriteByte(10);
                ProtocolParser.WriteString(stream, instance.Name);
            }
        }
        public static LinkState Deserialize(Stream stream) => Read(stream, -1, new LinkState());
        public static LinkState DeserializeLengthDelimited(Stream stream)
        {
            long length = ProtocolParser.ReadUInt32(stream);
            return Read(stream, stream.Position + length, new LinkState());
        }
        static LinkState Read(Stream stream, long limit, LinkState instance)
        {
            while (true)
            {
                if (limit >= 0)
                {
                    if (stream.Position == limit) break;
                    if (stream.Position > limit) throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    if (limit < 0) break;
                    throw new EndOfStreamException();
                }
                if (keyByte == 10) { instance.Name = ProtocolParser.ReadString(stream); continue; }
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0) throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }
    }
}
