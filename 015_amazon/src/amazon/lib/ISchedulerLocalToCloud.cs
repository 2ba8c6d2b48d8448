// Written from its callers: no file of the tree holds amazon.lib.ISchedulerLocalToCloud or
// vim.LocalToCloudArgs. RevisionControl asks the scheduler service through it (SchedulerLocalToCloudClient)
// to point its local tasks at a project moved to the cloud; 019's LocalToCloudImplementation serves it.
using System.IO;
using System.Threading.Tasks;
using SilentOrbit.ProtocolBuffers;
using vim;
using vim.AppOp;

namespace amazon.lib
{
    [DorviLin.RpcActor]
    public interface ISchedulerLocalToCloud
    {
        Task<(DorviLin.RPC.Result, ResultInfo)> RequestLocalToCloudAsync(DorviLin.AppCommon app, DorviLin.AppCommon target, Context ctx, LocalToCloudArgs arg);
    }
}

namespace vim
{
    /// <summary>
    /// The local project file that went to the cloud (field 1) and its cloud uuid (field 2), as a protocol-buffer message.
    /// </summary>
    public class LocalToCloudArgs
    {
        public string filePath { get; set; }
        public string uuid { get; set; }

        public static byte[] SerializeToBytes(LocalToCloudArgs instance)
        {
            using (var ms = new MemoryStream())
            {
                if (instance.filePath != null) { ms.WriteByte(10); ProtocolParser.WriteString(ms, instance.filePath); }
                if (instance.uuid != null) { ms.WriteByte(18); ProtocolParser.WriteString(ms, instance.uuid); }
                return ms.ToArray();
            }
        }

        public static LocalToCloudArgs Deserialize(byte[] buffer)
        {
            var instance = new LocalToCloudArgs();
            using (var stream = new MemoryStream(buffer))
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                        case 10: instance.filePath = ProtocolParser.ReadString(stream); break;
                        case 18: instance.uuid = ProtocolParser.ReadString(stream); break;
                        default: ProtocolParser.SkipKey(stream, ProtocolParser.ReadKey((byte)keyByte, stream)); break;
                    }
                }
            return instance;
        }
    }
}
