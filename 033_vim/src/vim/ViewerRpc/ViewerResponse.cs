/*
 * Carries the outcome of a viewer call, a ViewerResult plus an optional reason string, in the
 * protocol-buffer wire format via SilentOrbit.ProtocolBuffers. Three reading loops share the same
 * field handling and differ only in how they find the end: end of stream, a varint length prefix,
 * or a length from the caller. The other Deserialize overloads just supply a new instance or a
 * MemoryStream. Result starts as Failed in the initializer and in every reader, so a message
 * without field 1 decodes as Failed. Serialize always writes Result and writes Reason only when it
 * is not null.
 */
#pragma warning disable CS0612, CS3021, IDE1006
namespace vim.ViewerRpc
{
    [global::SilentOrbit.ProtocolBuffers.ProtoContract()]
    public class ViewerResponse
    {
        /// <summary>
        /// Field 1 is a varint with key byte 8; Failed is value 0, so an explicit 0 and a missing
        /// field decode the same way.
        /// </summary>
        [global::SilentOrbit.ProtocolBuffers.ProtoMember(1, IsRequired = false, Name = @"result", DataFormat = global::SilentOrbit.ProtocolBuffers.DataFormat.TwosComplement)]
        [global::System.ComponentModel.DefaultValue(vim . ViewerRpc . ViewerResult . Failed)]
        public ViewerResult Result { get; set; } = ViewerResult.Failed;

        /// <summary>
        /// Field 2 is a length-delimited string with key byte 18.
        /// </summary>
        [global::SilentOrbit.ProtocolBuffers.ProtoMember(2, IsRequired = false, Name = @"reason", DataFormat = global::SilentOrbit.ProtocolBuffers.DataFormat.Default)]
        public string Reason { get; set; }

        /// <summary>
        /// Stops only at end of stream; an empty stream yields Result Failed and Reason null.
        /// </summary>
        public static ViewerResponse Deserialize(global::System.IO.Stream stream)
        {
            global::vim.ViewerRpc.ViewerResponse instance = new ViewerResponse();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads a varint byte count, then that many bytes of body.
        /// </summary>
        public static ViewerResponse DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            global::vim.ViewerRpc.ViewerResponse instance = new ViewerResponse();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes from the current Position.
        /// </summary>
        public static ViewerResponse DeserializeLength(global::System.IO.Stream stream, int length)
        {
            global::vim.ViewerRpc.ViewerResponse instance = new ViewerResponse();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ViewerResponse Deserialize(byte[] buffer)
        {
            global::vim.ViewerRpc.ViewerResponse instance = new ViewerResponse();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
 
        /// <summary>
        /// Merges into the given instance: Result is reset to Failed, but an absent Reason keeps
        /// its previous value.
        /// </summary>
        public static global::vim.ViewerRpc.ViewerResponse Deserialize(byte[] buffer, global::vim.ViewerRpc.ViewerResponse instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        public static global::vim.ViewerRpc.ViewerResponse Deserialize(global::System.IO.Stream stream, global::vim.ViewerRpc.ViewerResponse instance)
        {
            // Resetting here, rather than relying on the initializer, also covers instances passed
            // in for reuse.
            instance.Result = vim.ViewerRpc.ViewerResult.Failed;
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 8:
                        // Because Success equals Nominal, a wire value of 1 matches both names; an
                        // unlisted number such as 9 is kept as is by the cast.
                        instance.Result = (global::vim.ViewerRpc.ViewerResult) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.Reason = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        // Unknown keys are decoded in full; field 0 is rejected and every other
                        // field is skipped.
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

            return instance;
        }
        public static global::vim.ViewerRpc.ViewerResponse DeserializeLengthDelimited(global::System.IO.Stream stream, global::vim.ViewerRpc.ViewerResponse instance)
        {
            instance.Result = vim.ViewerRpc.ViewerResult.Failed;
            // Example: a prefix of 6, with Position then at 30, gives a limit of 36.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // End of data before the limit throws, because the prefix promised more bytes.
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.Result = (global::vim.ViewerRpc.ViewerResult) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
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
            // An overrun, for example Position 38 against a limit of 36, is rejected.
            if (stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
        
            return instance;
        }
        public static global::vim.ViewerRpc.ViewerResponse DeserializeLength(global::System.IO.Stream stream, int length, global::vim.ViewerRpc.ViewerResponse instance)
        {
            instance.Result = vim.ViewerRpc.ViewerResult.Failed;
            // The byte count comes from the caller, so no prefix is read here.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.Result = (global::vim.ViewerRpc.ViewerResult) global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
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
        public static void Serialize(global::System.IO.Stream stream, global::vim.ViewerRpc.ViewerResponse instance)
        {
            // Result is always written, even when it is Failed (0).
            stream.WriteByte(8);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.Result);
            // A null Reason is omitted; an empty string still goes out with length 0.
            if(instance.Reason != null)
            {
                stream.WriteByte(18);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Reason);
            }
        }
        public static byte[] SerializeToBytes(ViewerResponse instance)
        {
            // ToArray copies the bytes out before the pooled stream is disposed.
            using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
