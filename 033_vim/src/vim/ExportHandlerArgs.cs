/*
 * Bundles cad_host_app_id, cad_id, cad_file_path, ModelName, TaskRunUuid and an embedded
 * ExportArgs into one protocol-buffers message, with the same hand-written read and write paths as
 * ExportArgs. The ExportArgs travels as field 4 behind a varint length prefix, so reading goes
 * through ExportArgs.DeserializeLengthDelimited and writing buffers ExportArgs.Serialize output to
 * measure it first. The three deserializers share one tag switch and differ only in how they find
 * the end of the message; reading into an existing instance overwrites the fields present and
 * merges a repeated exportArgs in place.
 */
using System;
using System.IO;
namespace vim
{
    /// <summary>
    /// Plain settable properties with no validation, filled and read directly by the static methods
    /// below.
    /// </summary>
    public class ExportHandlerArgs
    {

        #region Properties

        /// <summary>
        /// Field 1, tag 8 (1 &lt;&lt; 3 | 0, varint); written every time, even when zero.
        /// </summary>
        public int cad_host_app_id { get; set; }

        /// <summary>
        /// Field 2, tag 18 (2 &lt;&lt; 3 | 2); written only when not null.
        /// </summary>
        public string cad_id { get; set; }

        /// <summary>
        /// Field 3, tag 26; written only when not null.
        /// </summary>
        public string cad_file_path { get; set; }

        /// <summary>
        /// Field 4, tag 34 (4 &lt;&lt; 3 | 2); the nested ExportArgs, written behind a length
        /// prefix and only when set.
        /// </summary>
        public ExportArgs? exportArgs { get; set; }
        
        /// <summary>
        /// Field 5, tag 42; written only when not null.
        /// </summary>
        public string ModelName { get; set; }

        /// <summary>
        /// Field 6, tag 50 (6 &lt;&lt; 3 | 2), the last field Serialize writes when present.
        /// </summary>
        public string TaskRunUuid { get; set; }
        
        #endregion /Properties

        #region Static Methods

        /// <summary>
        /// Reads a top-level message up to the end of the stream, so nothing may follow it there.
        /// </summary>
        public static ExportHandlerArgs Deserialize(Stream stream)
        {
            var instance = new ExportHandlerArgs();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads one message preceded by its varint byte length.
        /// </summary>
        public static ExportHandlerArgs DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ExportHandlerArgs();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes as one message, with no prefix.
        /// </summary>
        public static ExportHandlerArgs DeserializeLength(Stream stream, int length)
        {
            var instance = new ExportHandlerArgs();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The whole array is taken as one unprefixed message.
        /// </summary>
        public static ExportHandlerArgs Deserialize(byte[] buffer)
        {
            var instance = new ExportHandlerArgs();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges the buffer's fields into the given instance and returns that same object.
        /// </summary>
        public static ExportHandlerArgs Deserialize(byte[] buffer, ExportHandlerArgs instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Walks the stream tag by tag until it ends, decoding each known field straight into the
        /// instance.
        /// </summary>
        public static ExportHandlerArgs Deserialize(Stream stream, ExportHandlerArgs instance)
        {
            while (true)
            {
                var nextByte = stream.ReadByte();

                // End of stream is accepted only between fields, as the normal finish.
                if (nextByte == -1)
                    break;

                switch (nextByte)
                {
                    case 8:
                        // The int cast keeps the low 32 bits of the 64-bit varint, so a negative
                        // id written sign-extended comes back negative.
                        instance.cad_host_app_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.cad_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.cad_file_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        // The embedded ExportArgs is bounded by its own length prefix, so its
                        // fields cannot swallow the ones that follow; an existing exportArgs is
                        // merged into rather than replaced.
                        if (instance.exportArgs == null)
                            instance.exportArgs = ExportArgs.DeserializeLengthDelimited(stream);
                        else
                            ExportArgs.DeserializeLengthDelimited(stream, instance.exportArgs);
                        continue;
                    case 42:
                        instance.ModelName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.TaskRunUuid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    // Bytes matching no known tag, such as 10 (field 1 with wire type 2), are
                    // decoded as a full key and their value skipped.
                    default:
                        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)nextByte, stream);
                        switch (key.Field)
                        {
                            default:
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                            // Field number 0 is not allowed by the protobuf format, so it is
                            // treated as a corrupted stream.
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                }
            }
            return instance;
        }

        public static ExportHandlerArgs DeserializeLengthDelimited(Stream stream, ExportHandlerArgs instance)
        {
            // The varint prefix plus the current Position gives an absolute end, so the stream
            // must support Position.
            var length = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (true)
            {
                if (stream.Position >= length)
                {
                    if (stream.Position == length)
                        break;
                    // Landing past the end means a value ran over the declared length.
                    throw new InvalidOperationException("Read past max limit");
                }
                var nextByte = stream.ReadByte();
                if (nextByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (nextByte)
                {
                    case 8:
                        instance.cad_host_app_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.cad_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.cad_file_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        if (instance.exportArgs == null)
                            instance.exportArgs = ExportArgs.DeserializeLengthDelimited(stream);
                        else
                            ExportArgs.DeserializeLengthDelimited(stream, instance.exportArgs);
                        continue;
                    case 42:
                        instance.ModelName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.TaskRunUuid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)nextByte, stream);
                        switch (key.Field)
                        {
                            default:
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                }
            }
            return instance;
        }

        public static ExportHandlerArgs DeserializeLength(Stream stream, int length, ExportHandlerArgs instance)
        {
            // Example: Position 0 with length 20 gives an end of 20; a length of 0 returns the
            // instance unchanged.
            var endPosition = stream.Position + length;
            while (true)
            {
                if (stream.Position >= endPosition)
                {
                    if (stream.Position == endPosition)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                var nextByte = stream.ReadByte();
                if (nextByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (nextByte)
                {
                    case 8:
                        instance.cad_host_app_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.cad_id = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.cad_file_path = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        if (instance.exportArgs == null)
                            instance.exportArgs = ExportArgs.DeserializeLengthDelimited(stream);
                        else
                            ExportArgs.DeserializeLengthDelimited(stream, instance.exportArgs);
                        continue;
                    case 42:
                        instance.ModelName = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.TaskRunUuid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)nextByte, stream);
                        switch (key.Field)
                        {
                            default:
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                }
            }
            return instance;
        }

        /// <summary>
        /// Writes fields in field-number order; cad_host_app_id is written every time, the strings
        /// and exportArgs only when not null.
        /// </summary>
        public static void Serialize(Stream stream, ExportHandlerArgs instance)
        {
            stream.WriteByte(8);
            // Casting to ulong sign-extends a negative id into a ten-byte varint.
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.cad_host_app_id);
            if (instance.cad_id != null)
            {
                stream.WriteByte(18);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.cad_id);
            }
            if (instance.cad_file_path != null)
            {
                stream.WriteByte(26);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.cad_file_path);
            }
            if (instance.exportArgs != null)
            {
                stream.WriteByte(34);
                // ExportArgs is serialized into a pooled temporary stream first, because its
                // length must be written before its body.
                using (var msTemp = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    ExportArgs.Serialize(msTemp, instance.exportArgs);
                    // This length is the prefix that ExportArgs.DeserializeLengthDelimited reads
                    // to bound the nested message.
                    var len = (uint)msTemp.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, len);
                    msTemp.WriteTo(stream);
                }
            }
            if (instance.ModelName != null)
            {
                stream.WriteByte(42);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ModelName);
            }
            if (instance.TaskRunUuid != null)
            {
                stream.WriteByte(50);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.TaskRunUuid);
            }
        }

        /// <summary>
        /// Serializes into a pooled stream and copies the result to a new array that
        /// Deserialize(byte[]) can read.
        /// </summary>
        public static byte[] SerializeToBytes(ExportHandlerArgs instance)
        {
            using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                // ToArray copies the bytes out before the pooled stream is disposed at the end of
                // the using block.
                return ms.ToArray();
            }
        }
        #endregion /Static Methods
    }
}
