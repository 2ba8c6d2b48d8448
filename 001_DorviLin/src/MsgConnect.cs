// Written from its callers: no file of the tree holds DorviLin.MsgConnect. It is the payload of
// router messages of type Router.Msg.TYPE_CONNECT (63): an app asks the hub to connect
// (master = true), the hub answers with its router id, and tells every app about the others
// (master = false, connect = true/false).
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{
    public class MsgConnect
    {
        /// <summary>
        /// The router (peer) id of the app the message is about.
        /// </summary>
        public int router_id { get; set; }
        public bool connect { get; set; }
        /// <summary>
        /// True in the request of an app and in the hub's answer to that app itself.
        /// </summary>
        public bool master { get; set; }
        public AppConfig config { get; set; }
        /// <summary>
        /// The app's BELDELIN_CLIENT environment value, for the hub's automation runs.
        /// </summary>
        public string environment { get; set; }

        public static MsgConnect Deserialize(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer ?? new byte[0]))
                return Deserialize(ms);
        }

        /// <summary>
        /// Reads to the end of the stream.
        /// </summary>
        public static MsgConnect Deserialize(Stream stream)
        {
            var instance = new MsgConnect();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 8: instance.router_id = (int)ProtocolParser.ReadUInt64(stream); continue;
                    case 16: instance.connect = ProtocolParser.ReadBool(stream); continue;
                    case 24: instance.master = ProtocolParser.ReadBool(stream); continue;
                    case 34: instance.config = AppConfig.DeserializeLengthDelimited(stream); continue;
                    case 42: instance.environment = ProtocolParser.ReadString(stream); continue;
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static void Serialize(Stream stream, MsgConnect instance)
        {
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)(long)instance.router_id);
            stream.WriteByte(16);
            ProtocolParser.WriteBool(stream, instance.connect);
            stream.WriteByte(24);
            ProtocolParser.WriteBool(stream, instance.master);
            if (instance.config != null)
            {
                stream.WriteByte(34);
                ProtocolParser.WriteBytes(stream, AppConfig.SerializeToBytes(instance.config));
            }
            if (instance.environment != null)
            {
                stream.WriteByte(42);
                ProtocolParser.WriteString(stream, instance.environment);
            }
        }

        public static byte[] SerializeToBytes(MsgConnect instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
