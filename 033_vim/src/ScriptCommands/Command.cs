// Written from its callers (042's AppShareGUIMaster.OverlaySheet sends it to the viewer as
// rpcScriptCommand; 044's ScriptCommandExtensions prints it): a script command for the viewer, in
// the form of OverlaySheet beside it.
namespace ScriptCommands {
    /// <summary>
    /// Message with two fields: field 1 type (varint), field 2 overlaySheet (length-delimited
    /// OverlaySheet), written only when set.
    /// </summary>
    public class Command {
        public enum CommandType {
            OverlaySheet = 0,
        }

        public CommandType type { get; set; }
        public OverlaySheet overlaySheet { get; set; }

        public static void Serialize(System.IO.Stream stream, Command instance) {
            stream.WriteByte(0x8);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.type);
            if(instance.overlaySheet != null) {
                stream.WriteByte(0x12);
                var body = OverlaySheet.SerializeToBytes(instance.overlaySheet);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, body);
            }
        }

        public static byte[] SerializeToBytes(Command instance) {
            using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
