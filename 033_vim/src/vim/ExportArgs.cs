/*
 * Carries the settings and the outcome of one export as a protocol-buffers message, and converts
 * it to and from the wire format by hand through the SilentOrbit ProtocolParser helpers. Each
 * field has a fixed tag byte equal to its field number shifted left three bits plus its wire type,
 * and the three deserializers share one tag switch, differing only in where they stop: at the end
 * of the stream, after a varint length prefix, or after a byte count from the caller. Nested
 * ExportParams, CadMergeData and SceneReferenceLocation messages are read through their own
 * DeserializeLengthDelimited and written behind a length prefix, which is also how
 * ExportHandlerArgs embeds this message. Deserializing into an existing instance merges: fields
 * present overwrite, absent ones keep their values, and nested messages are filled in place.
 */
using System;
using System.IO;

namespace vim
{
    /// <summary>
    /// Plain settable properties with no validation, read and written directly by the static
    /// serializers below.
    /// </summary>
    public class ExportArgs
    {
        /// <summary>Outcomes written to res besides amazon.lib.Result's own codes (037's export answer).</summary>
        public enum Result { Succeeded = 0, Canceled = 4 }

        #region Properties

        /// <summary>
        /// Field 1, tag 10 (1 &lt;&lt; 3 | 2, length-delimited); omitted from the output when null,
        /// and merged into the existing object when it occurs more than once on reading.
        /// </summary>
        public ExportParams export_params { get; set; }

        /// <summary>
        /// Field 2, tag 18 (2 &lt;&lt; 3 | 2); written only when not null.
        /// </summary>
        public string project_folder_name { get; set; }

        /// <summary>
        /// Unique revision Id that determines export revision
        /// </summary>
        public int project_revision_id { get; set; }

        /// <summary>
        /// Field 4, tag 32 (4 &lt;&lt; 3 | 0, varint); having no null state, it is written every
        /// time, so a zero id still appears on the wire.
        /// </summary>
        public int document_cad_id { get; set; }

        /// <summary>
        /// Field 5, tag 42; written only when not null.
        /// </summary>
        public string bucket_name { get; set; }

        /// <summary>
        /// Field 6, tag 48, a varint bool that Serialize writes even when false.
        /// </summary>
        public bool only_selected { get; set; }

        /// <summary>
        /// Field 7, tag 56; holds RES_OK, RES_ERROR or one of the Result codes, and is written
        /// every time, including the negative RES_ERROR.
        /// </summary>
        public int res { get; set; }
        public const int RES_OK = 0;
        public const int RES_ERROR = -1;

        /// <summary>
        /// Field 8, tag 66; written only when not null.
        /// </summary>
        public string error_message { get; set; }

        /// <summary>
        /// Field 9, tag 72, a bool written every time.
        /// </summary>
        public bool is_night { get; set; }

        /// <summary>
        /// Field 10, tag 82 (10 &lt;&lt; 3 | 2); written only when not null.
        /// </summary>
        public string user_message { get; set; }

        /// <summary>
        /// Field 11, tag 90; a nested message written behind its own length prefix, and only when
        /// set.
        /// </summary>
        public CadMergeData? scene_merge_params { get; set; }

        /// <summary>
        /// Field 12, tag 98; written only when not null.
        /// </summary>
        public string branch_folder { get; set; }

        /// <summary>
        /// Field 13, tag 106 (13 &lt;&lt; 3 | 2); a nested message merged in place when it occurs
        /// twice on reading.
        /// </summary>
        public SceneReferenceLocation? sceneReferenceLocation { get; set; }

        /// <summary>
        /// Field 14, tag 112 (14 &lt;&lt; 3 | 0), the last field Serialize writes and present in
        /// every output.
        /// </summary>
        public bool save_changes { get; set; }

        #endregion /Properties

        #region Static Methods

        /// <summary>
        /// Reads a whole top-level message: parsing runs until the stream reports its end, so the
        /// stream must hold this message and nothing after it.
        /// </summary>
        public static ExportArgs Deserialize(Stream stream)
        {
            var instance = new ExportArgs();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads one message preceded by its varint byte length, the form used when ExportArgs sits
        /// inside another message.
        /// </summary>
        public static ExportArgs DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ExportArgs();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes as one message, with no prefix, for callers that know the
        /// size from elsewhere.
        /// </summary>
        public static ExportArgs DeserializeLength(Stream stream, int length)
        {
            var instance = new ExportArgs();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The MemoryStream spans the whole array, so the buffer is taken as one unprefixed
        /// message.
        /// </summary>
        public static ExportArgs Deserialize(byte[] buffer)
        {
            var instance = new ExportArgs();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges the buffer's fields into the given instance and returns that same object; fields
        /// missing from the buffer keep their current values.
        /// </summary>
        public static ExportArgs Deserialize(byte[] buffer, ExportArgs instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Walks the stream tag by tag, decoding each known field straight into the instance; a
        /// field seen twice leaves the last value for scalars and a merge for nested messages.
        /// </summary>
        public static ExportArgs Deserialize(Stream stream, ExportArgs instance)
        {
            while (true)
            {
                // One byte is enough for every known tag, since all field numbers here are below
                // 16 and so fit a single varint byte.
                var nextByte = stream.ReadByte();

                // End of stream is accepted only here, between fields, as the normal finish of a
                // top-level message.
                if (nextByte == -1)
                    break;

                switch (nextByte)
                {
                    // Field 1 with wire type 2; an existing export_params is filled in place
                    // rather than replaced.
                    case 10:
                        if (instance.export_params == null)
                            instance.export_params = ExportParams.DeserializeLengthDelimited(stream);
                        else
                            ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
                        continue;
                    case 18:
                        instance.project_folder_name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        // The varint is read as 64 bits and the int cast keeps the low 32, which
                        // is how a negative int written as a ten-byte varint comes back negative.
                        instance.project_revision_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.document_cad_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 42:
                        instance.bucket_name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 48:
                        instance.only_selected = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 56:
                        // Example: RES_ERROR is written as (ulong)-1, 0xFFFFFFFFFFFFFFFF; it reads
                        // back as that value and the cast turns it into -1 again.
                        instance.res = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 66:
                        instance.error_message = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 72:
                        instance.is_night = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 82:
                        instance.user_message = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 90:
                        if (instance.scene_merge_params == null)
                            instance.scene_merge_params = CadMergeData.DeserializeLengthDelimited(stream);
                        else
                            CadMergeData.DeserializeLengthDelimited(stream, instance.scene_merge_params);
                        continue;
                    case 98:
                        instance.branch_folder = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 106:
                        if (instance.sceneReferenceLocation == null)
                            instance.sceneReferenceLocation = SceneReferenceLocation.DeserializeLengthDelimited(stream);
                        else
                            SceneReferenceLocation.DeserializeLengthDelimited(stream, instance.sceneReferenceLocation);
                        continue;
                    case 112:
                        instance.save_changes = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    // Any byte that matches no known tag, such as an unknown field number or a
                    // known number with another wire type (byte 8 would be field 1 as a varint),
                    // is decoded as a full key from that byte and its value skipped.
                    default:
                        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)nextByte, stream);
                        switch (key.Field)
                        {
                            default:
                                global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                            // Field number 0 is not allowed by the protobuf format, so a zero
                            // field id is treated as a corrupted stream.
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                }
            }
            // Reached only through the break at end of stream.
            return instance;
        }

        /// <summary>
        /// Turns the varint length prefix into an absolute end position, so the stream must support
        /// Position; fields are parsed until the position lands exactly on that end.
        /// </summary>
        public static ExportArgs DeserializeLengthDelimited(Stream stream, ExportArgs instance)
        {
            var length = (long)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            // Example: a prefix of 12 read leaving Position at 40 gives an end of 52.
            length += stream.Position;
            while (true)
            {
                // Landing past the end means a field's value ran over the declared length, which
                // fails instead of stopping silently.
                if (stream.Position >= length)
                {
                    if (stream.Position == length)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                var nextByte = stream.ReadByte();
                // Unlike the top-level Deserialize, running out of stream before the declared end
                // is an error here.
                if (nextByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (nextByte)
                {
                    case 10:
                        if (instance.export_params == null)
                            instance.export_params = ExportParams.DeserializeLengthDelimited(stream);
                        else
                            ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
                        continue;
                    case 18:
                        instance.project_folder_name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.project_revision_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.document_cad_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 42:
                        instance.bucket_name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 48:
                        instance.only_selected = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 56:
                        instance.res = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 66:
                        instance.error_message = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 72:
                        instance.is_night = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 82:
                        instance.user_message = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 90:
                        if (instance.scene_merge_params == null)
                            instance.scene_merge_params = CadMergeData.DeserializeLengthDelimited(stream);
                        else
                            CadMergeData.DeserializeLengthDelimited(stream, instance.scene_merge_params);
                        continue;
                    case 98:
                        instance.branch_folder = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 106:
                        if (instance.sceneReferenceLocation == null)
                            instance.sceneReferenceLocation = SceneReferenceLocation.DeserializeLengthDelimited(stream);
                        else
                            SceneReferenceLocation.DeserializeLengthDelimited(stream, instance.sceneReferenceLocation);
                        continue;
                    case 112:
                        instance.save_changes = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    default:
                        // Unknown or mismatched keys are skipped even inside the bounded region,
                        // and the position check above still catches a skipped value that crosses
                        // the end.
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
        /// Same bounded loop as DeserializeLengthDelimited, but the byte count comes from the
        /// caller and no prefix is read; a length of 0 returns the instance unchanged.
        /// </summary>
        public static ExportArgs DeserializeLength(Stream stream, int length, ExportArgs instance)
        {
            // Example: Position 100 with length 30 gives an end of 130; a field whose value ends
            // at 131 throws on the next check.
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
                    case 10:
                        if (instance.export_params == null)
                            instance.export_params = ExportParams.DeserializeLengthDelimited(stream);
                        else
                            ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
                        continue;
                    case 18:
                        instance.project_folder_name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 24:
                        instance.project_revision_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 32:
                        instance.document_cad_id = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 42:
                        instance.bucket_name = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 48:
                        instance.only_selected = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 56:
                        instance.res = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 66:
                        instance.error_message = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 72:
                        instance.is_night = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
                        continue;
                    case 82:
                        instance.user_message = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 90:
                        if (instance.scene_merge_params == null)
                            instance.scene_merge_params = CadMergeData.DeserializeLengthDelimited(stream);
                        else
                            CadMergeData.DeserializeLengthDelimited(stream, instance.scene_merge_params);
                        continue;
                    case 98:
                        instance.branch_folder = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 106:
                        if (instance.sceneReferenceLocation == null)
                            instance.sceneReferenceLocation = SceneReferenceLocation.DeserializeLengthDelimited(stream);
                        else
                            SceneReferenceLocation.DeserializeLengthDelimited(stream, instance.sceneReferenceLocation);
                        continue;
                    case 112:
                        instance.save_changes = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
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
        /// Writes fields in ascending field-number order; reference-typed fields are skipped when
        /// null, while the int and bool fields are written every time, even at zero or false.
        /// </summary>
        public static void Serialize(Stream stream, ExportArgs instance)
        {
            if (instance.export_params != null)
            {
                // A nested message is serialized into a pooled temporary stream first, because its
                // length prefix must precede the body and is only known once the body exists.
                stream.WriteByte(10);
                using (var msTemp = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    ExportParams.Serialize(msTemp, instance.export_params);
                    var len = (uint)msTemp.Length;
                    // The body length goes out as a varint before the body, which is what
                    // DeserializeLengthDelimited on the nested type reads first.
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, len);
                    // WriteTo copies the buffered body after the prefix; the temporary stream is
                    // disposed when the using block ends.
                    msTemp.WriteTo(stream);
                }
            }
            if (instance.project_folder_name != null)
            {
                stream.WriteByte(18);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.project_folder_name);
            }
            stream.WriteByte(24);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.project_revision_id);
            stream.WriteByte(32);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.document_cad_id);
            if (instance.bucket_name != null)
            {
                stream.WriteByte(42);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.bucket_name);
            }
            stream.WriteByte(48);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.only_selected);
            stream.WriteByte(56);
            // Casting to ulong sign-extends a negative res, so RES_ERROR takes the ten-byte varint
            // form.
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.res);
            if (instance.error_message != null)
            {
                stream.WriteByte(66);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.error_message);
            }
            stream.WriteByte(72);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.is_night);
            if (instance.user_message != null)
            {
                stream.WriteByte(82);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.user_message);
            }
            if (instance.scene_merge_params != null)
            {
                stream.WriteByte(90);
                using (var msTemp = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    // Same prefix-then-body pattern as export_params, with CadMergeData writing
                    // its own fields into the temporary stream.
                    CadMergeData.Serialize(msTemp, instance.scene_merge_params);
                    var len = (uint)msTemp.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, len);
                    msTemp.WriteTo(stream);
                }
            }
            if (instance.branch_folder != null)
            {
                stream.WriteByte(98);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.branch_folder);
            }
            if (instance.sceneReferenceLocation != null)
            {
                stream.WriteByte(106);
                using (var msTemp = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    SceneReferenceLocation.Serialize(msTemp, instance.sceneReferenceLocation);
                    var len = (uint)msTemp.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, len);
                    msTemp.WriteTo(stream);
                }
            }
            stream.WriteByte(112);
            // save_changes always closes the output, so a serialized ExportArgs is never empty.
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.save_changes);
        }

        /// <summary>
        /// Serializes into a pooled stream and copies its contents to a new array, giving bytes
        /// that Deserialize(byte[]) reads back.
        /// </summary>
        public static byte[] SerializeToBytes(ExportArgs instance)
        {
            using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                // ToArray copies the data out before the using block disposes the pooled stream.
                return ms.ToArray();
            }
        }
        #endregion /Static Methods
    }
}
