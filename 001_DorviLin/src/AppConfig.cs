// Written from its callers: no file of the tree holds DorviLin.AppConfig. Apps fill it in
// (`new AppConfig("Viewer") { type = AppType.Viewer, major_version = 1, minor_version = 0 }`) and
// send it to the hub inside MsgConnect, in the protobuf form of the other Msg* classes.
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    /// <summary>
    /// Who an app connected to the router is: its type, name, custom id (a CAD host's document id
    /// for CAD apps) and version.
    /// </summary>
    public class AppConfig
    {
        public AppType type { get; set; } = AppType.Unknown;
        public string appname { get; set; }
        public string custom_id { get; set; }
        public int major_version { get; set; }
        public int minor_version { get; set; }

        public AppConfig() { }

        /// <summary>
        /// The name is also the custom id until the caller sets another one.
        /// </summary>
        public AppConfig(string appname)
        {
            this.appname = appname;
            custom_id = appname;
        }

        public static AppConfig Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms);
        }

        public static AppConfig Deserialize(Stream stream) => read(stream, long.MaxValue);

        public static AppConfig DeserializeLengthDelimited(Stream stream)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            return read(stream, stream.Position + limit);
        }

        private static AppConfig read(Stream stream, long limit)
        {
            var instance = new AppConfig();
            while (limit == long.MaxValue || stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    if (limit == long.MaxValue) break;
                    throw new EndOfStreamException();
                }
                switch (keyByte)
                {
                    case 8: instance.type = (AppType)(int)ProtocolParser.ReadUInt64(stream); continue;
                    case 18: instance.appname = ProtocolParser.ReadString(stream); continue;
                    case 26: instance.custom_id = ProtocolParser.ReadString(stream); continue;
                    case 32: instance.major_version = (int)ProtocolParser.ReadUInt64(stream); continue;
                    case 40: instance.minor_version = (int)ProtocolParser.ReadUInt64(stream); continue;
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static void Serialize(Stream stream, AppConfig instance)
        {
            // A negative type (Unknown) goes as a 64-bit varint, as protobuf writes negative int32.
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)(long)instance.type);
            if (instance.appname != null)
            {
                stream.WriteByte(18);
                ProtocolParser.WriteString(stream, instance.appname);
            }
            if (instance.custom_id != null)
            {
                stream.WriteByte(26);
                ProtocolParser.WriteString(stream, instance.custom_id);
            }
            stream.WriteByte(32);
            ProtocolParser.WriteUInt64(stream, (ulong)(long)instance.major_version);
            stream.WriteByte(40);
            ProtocolParser.WriteUInt64(stream, (ulong)(long)instance.minor_version);
        }

        public static byte[] SerializeToBytes(AppConfig instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
