/*
 * Carries the result of a whitelist check, a state enum and an optional reason string, and reads
 * and writes it in the protocol-buffer wire format through SilentOrbit.ProtocolBuffers. The
 * Deserialize overloads create or take an instance and delegate to one of three loops. The loops
 * stop at end of stream, after a varint length prefix, or after a length given by the caller. Each
 * loop first resets State to InWhiteList, so a message without field 1 reads as that state.
 * Serialize always writes the state and writes the reason only when it is not null.
 */
#pragma warning disable CS0612, CS3021, IDE1006
namespace vim.ViewerRpc
{
    [global::SilentOrbit.ProtocolBuffers.ProtoContract()]
    public class IsInWhiteListResponse
    {
        /// <summary>
        /// Field 1 is a varint with key byte (1 &lt;&lt; 3) | 0 = 8; both the initializer and the
        /// readers default it to InWhiteList, numeric value 0.
        /// </summary>
        [global::SilentOrbit.ProtocolBuffers.ProtoMember(1, IsRequired = false, Name = @"state", DataFormat = global::SilentOrbit.ProtocolBuffers.DataFormat.TwosComplement)]
        [global::System.ComponentModel.DefaultValue(vim . ViewerRpc . IsInWhiteListState . InWhiteList)]
        public IsInWhiteListState State { get; set; } = IsInWhiteListState.InWhiteList;

        /// <summary>
        /// Field 2 is length-delimited, with key byte (2 &lt;&lt; 3) | 2 = 18.
        /// </summary>
        [global::SilentOrbit.ProtocolBuffers.ProtoMember(2, IsRequired = false, Name = @"reason", DataFormat = global::SilentOrbit.ProtocolBuffers.DataFormat.Default)]
        public string Reason { get; set; }

        /// <summary>
        /// Reads to end of stream, so the stream must contain only this message.
        /// </summary>
        public static IsInWhiteListResponse Deserialize(global::System.IO.Stream stream)
        {
            global::vim.ViewerRpc.IsInWhiteListResponse instance = new global::vim.ViewerRpc.IsInWhiteListResponse();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count ahead of the body.
        /// </summary>
        public static IsInWhiteListResponse DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            global::vim.ViewerRpc.IsInWhiteListResponse instance = new global::vim.ViewerRpc.IsInWhiteListResponse();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static IsInWhiteListResponse DeserializeLength(global::System.IO.Stream stream, int length)
        {
            global::vim.ViewerRpc.IsInWhiteListResponse instance = new global::vim.ViewerRpc.IsInWhiteListResponse();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the buffer in a MemoryStream, whose end marks the end of the message.
        /// </summary>
        public static IsInWhiteListResponse Deserialize(byte[] buffer)
        {
            global::vim.ViewerRpc.IsInWhiteListResponse instance = new global::vim.ViewerRpc.IsInWhiteListResponse();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
 
        /// <summary>
        /// Reads into the caller's instance: State is reset, but a Reason absent from the buffer
        /// keeps the instance's old Reason.
        /// </summary>
        public static global::vim.ViewerRpc.IsInWhiteListResponse Deserialize(byte[] buffer, global::vim.ViewerRpc.IsInWhiteListResponse instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        public static global::vim.ViewerRpc.IsInWhiteListResponse Deserialize(global::System.IO.Stream stream, global::vim.ViewerRpc.IsInWhiteListResponse instance)
        {
            // Resetting here makes an instance reused across reads start from the default state.
            instance.State = vim.ViewerRpc.IsInWhiteListState.InWhiteList;
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 8:
                        // ReadUInt64 yields the raw varint, and the cast accepts numbers outside
                        // the enum without checking; for example, 7 becomes an unnamed
                        // IsInWhiteListState value.
                        instance.State = (global::vim.ViewerRpc.IsInWhiteListState) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.Reason = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        // A first byte that matches no case starts a possibly multi-byte key,
                        // which ReadKey finishes reading.
                        global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            // Field 0 cannot occur in valid data, so the stream is taken to be
                            // misaligned.
                            case 0:
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        // Unknown fields are skipped by wire type rather than rejected.
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }
        public static global::vim.ViewerRpc.IsInWhiteListResponse DeserializeLengthDelimited(global::System.IO.Stream stream, global::vim.ViewerRpc.IsInWhiteListResponse instance)
        {
            instance.State = vim.ViewerRpc.IsInWhiteListState.InWhiteList;
            // Example: a prefix of 4, read with Position then at 20, gives a limit of 24.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Hitting end of data inside the declared length is an error.
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.State = (global::vim.ViewerRpc.IsInWhiteListState) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.Reason = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // A Position past the limit means a field overran the declared length.
            if (stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
        
            return instance;
        }
        public static global::vim.ViewerRpc.IsInWhiteListResponse DeserializeLength(global::System.IO.Stream stream, int length, global::vim.ViewerRpc.IsInWhiteListResponse instance)
        {
            instance.State = vim.ViewerRpc.IsInWhiteListState.InWhiteList;
            // The caller supplies the byte count instead of a prefix being read.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.State = (global::vim.ViewerRpc.IsInWhiteListState) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.Reason = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if (stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
        
            return instance;
        }
        public static void Serialize(global::System.IO.Stream stream, global::vim.ViewerRpc.IsInWhiteListResponse instance)
        {
            // State is written even at its default 0, as key 8 followed by varint 0.
            stream.WriteByte(8);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.State);
            // A null Reason is left out; an empty one is written with length 0.
            if(instance.Reason != null)
            {
                stream.WriteByte(18);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Reason);
            }
        }
        public static byte[] SerializeToBytes(IsInWhiteListResponse instance)
        {
            // ToArray copies the bytes before the pooled stream is disposed.
            using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
    
}
