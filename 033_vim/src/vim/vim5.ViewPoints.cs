/*
 * Defines protocol-buffer messages for saved viewpoints, viewpoint lists and a project descriptor,
 * and moves a viewpoint by a transform. Each message class has a Serialize writer, a
 * SerializeToBytes helper and three kinds of reader, all built on SilentOrbit's ProtocolParser.
 * The first kind reads to the end of the stream, the second reads a varint length prefix first,
 * and the third takes the length from the caller. The convenience overloads create or wrap a
 * stream or instance and delegate to these. Nested messages are written to a pooled memory stream
 * first so that their length can be written before their bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

// Define a VIM 5 specification

namespace vim
{
    /// <summary>
    /// A viewpoint message with fields 1 to 12: camera, clip planes, walk settings, sheet
    /// references, model ids, a relative transform and visual operations. ApplyTransform moves its
    /// geometric parts in place.
    /// </summary>
    public class SViewPoint5
    {
        /// <summary>
        /// Field 1, length-delimited. It is omitted from output when null. On read, a repeated
        /// occurrence merges into the camera already held rather than replacing it.
        /// </summary>
        public CameraTransform5 camera { get; set; }

        /// <summary>
        /// Position of sheet in 'sheetGuid'. So see ViewPoint
        /// </summary>
        public Vector3d sheetPosition;

        /// <summary>
        /// Clip planes
        /// </summary>
        public List<SPlane5> sections { get; set; }

        /// <summary>
        /// If true, scene will be shown in human scale and jump mode will be turned off in viewer
        /// </summary>
        public bool walkMode { get; set; }

        /// <summary>
        /// Eye Elevation, used in walk mode to avoid the camera to go below the computed surface
        ///</summary>
        public float cameraHeight { get; set; }
        /// <summary>
        /// Point to a specific sheet... (drawingsheet or parts etc)
        /// </summary>
        public string sheetGuid { get; set; }

        /// <summary>
        /// If set to a viewport, reduce camera to only show contained elements. So see ViewPoint
        /// </summary>
        public string sheetViewPortId { get; set; }

        /// <summary>
        /// Scene in relation to this
        /// </summary>
        public long sceneBindUniqueId { get; set; }

        /// <summary>
        /// Src model declared in scenebinding
        /// </summary>
        public int cad_id { get; set; }

        /// <summary>
        /// specific part of the model targeted
        /// </summary>
        public int instance_cad_part_id { get; set; }

        /// <summary>
        /// For each visual operation, this contains the relationship between the model of the viewpoint (the main revit one) and
        /// the model containing the visual operation. To know where to apply VisualOperation.absXXX
        /// </summary>
        public Transform_d rel_to_abs { get; set; }

        /// <summary>
        /// Field 12, repeated and length-delimited; each read appends one entry. ApplyTransform
        /// leaves these untouched, and rel_to_abs is what relates them to this viewpoint's model.
        /// </summary>
        public List<SearchProto.VisualOperation> visualOperations { get; set; }

        /// <summary>
        /// Moves the camera, the clip planes and, when a sheet is set, the sheet position by the given transform
        /// </summary>
        public void ApplyTransform(Transform_d transform)
        {
            // A null camera is skipped, so a viewpoint without a camera can still have its
            // sections and sheet moved.
            if (camera != null)
            {
                // The position goes through TransformPoint, while the up and forward vectors go
                // through TransformNormal, because they are directions rather than locations.
                camera.position = transform.TransformPoint( camera.position );
                camera.up  = transform.TransformNormal( camera.up );
                camera.forward = transform.TransformNormal( camera.forward );
            }
            if (sections != null)
            {
                // An indexed loop is used because TransformPlane returns a new plane that must be
                // stored back in the list; a foreach variable cannot be assigned.
                for (int i = 0; i < sections.Count; i++)
                    sections[i] = transform.TransformPlane(sections[i]);
            }
            // An empty sheetGuid counts the same as null here, so sheetPosition stays untouched
            // when no sheet is referenced. rel_to_abs is not changed by the transform.
            if(!String.IsNullOrEmpty(sheetGuid))
            {
                sheetPosition = transform.TransformPoint(sheetPosition);
            }
        }

        /// <summary>
        /// Reads until ReadByte reports end of stream, so the stream must contain this one message
        /// and nothing after it.
        /// </summary>
        public static SViewPoint5 Deserialize(Stream stream)
        {
            var instance = new SViewPoint5();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint length before the body, as written for nested messages by a parent's
        /// Serialize.
        /// </summary>
        public static SViewPoint5 DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SViewPoint5();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes starting at the current position; no prefix is read from the
        /// stream.
        /// </summary>
        public static SViewPoint5 DeserializeLength(Stream stream, int length)
        {
            var instance = new SViewPoint5();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The whole buffer is treated as one message with no length prefix.
        /// </summary>
        public static SViewPoint5 Deserialize(byte[] buffer)
        {
            var instance = new SViewPoint5();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges into the given instance: lists already present are appended to, and scalars are
        /// overwritten only by fields found in the buffer.
        /// </summary>
        public static SViewPoint5 Deserialize(byte[] buffer, SViewPoint5 instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// The core unbounded reader; the other two readers repeat its field handling and differ
        /// only in how the end of the message is found.
        /// </summary>
        public static SViewPoint5 Deserialize(Stream stream, SViewPoint5 instance)
        {
            // Creating the lists here means callers can rely on both being non-null after any
            // read, even when the data holds no entries. Lists that already exist are kept and
            // appended to.
            if (instance.sections == null)
                instance.sections = new List<SPlane5>();
            if (instance.visualOperations == null)
                instance.visualOperations = new List<SearchProto.VisualOperation>();
            while (true)
            {
                // A return of -1 is the normal end of a top-level message here, not an error.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                // Each case is a one-byte protobuf key computed as field << 3 | wire type, which
                // fits in one byte for fields 1 to 15. For example, 37 = 4 << 3 | 5 means field 4
                // as a fixed 32-bit float, and 24 = 3 << 3 | 0 means field 3 as a varint.
                switch (keyByte)
                {
                    case 10:
                        // The merge-or-create choice keeps an existing camera object, so its other
                        // references see the merged values.
                        if (instance.camera == null)
                            instance.camera = CameraTransform5.DeserializeLengthDelimited(stream);
                        else
                            CameraTransform5.DeserializeLengthDelimited(stream, instance.camera);
                        break;
                    case 18:
                        // Each key-18 occurrence is one plane, read with its own length prefix and
                        // appended in stream order.
                        instance.sections.Add(SPlane5.DeserializeLengthDelimited(stream));
                        break;
                    case 24:
                        instance.walkMode = ProtocolParser.ReadBool(stream);
                        break;
                    case 37:
                        instance.cameraHeight = ProtocolParser.ReadFloat(stream);
                        break;
                    case 42:
                        instance.sheetGuid = ProtocolParser.ReadString(stream);
                        break;
                    case 50:
                        instance.sheetViewPortId = ProtocolParser.ReadString(stream);
                        break;
                    case 58:
                        // Reads straight into the field through ref; a second occurrence is read
                        // into the same field.
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.sheetPosition);
                        break;
                    case 64:
                        // The unchecked cast reinterprets the bits, so a negative id round-trips:
                        // -1 is written as ulong 0xFFFFFFFFFFFFFFFF and cast back to -1.
                        instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 72:
                        // Casting to int keeps the low 32 bits, which matches the sign-extended
                        // value the writer produces. For example, -2 is written as
                        // 0xFFFFFFFFFFFFFFFE and read back as -2.
                        instance.cad_id = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 80:
                        instance.instance_cad_part_id = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 90:
                        // Same merge-or-create rule as the camera: a repeated field 11 merges into
                        // the existing transform.
                        if (instance.rel_to_abs == null)
                            instance.rel_to_abs = Transform_d.DeserializeLengthDelimited(stream);
                        else
                            Transform_d.DeserializeLengthDelimited(stream, instance.rel_to_abs);
                        break;
                    case 98:
                        instance.visualOperations.Add(SearchProto.VisualOperation.DeserializeLengthDelimited(stream));
                        break;
                    default:
                        // Any other first byte is taken as the start of a key. ReadKey finishes
                        // decoding it, reading more varint bytes for field numbers above 15. A
                        // known field number arriving with a different wire type also lands here
                        // and is skipped.
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        // Field number 0 is not valid in protobuf; it usually means the reader has
                        // lost its place in the data.
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        // Skips the value according to its wire type, so unrecognized fields are
                        // ignored instead of stopping the read.
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }

        /// <summary>
        /// Bounded reader for a nested occurrence. It consumes its own varint length and stops
        /// exactly at the end of that many bytes, leaving the stream positioned at the parent's
        /// next key.
        /// </summary>
        public static SViewPoint5 DeserializeLengthDelimited(Stream stream, SViewPoint5 instance)
        {
            if (instance.sections == null)
                instance.sections = new List<SPlane5>();
            if (instance.visualOperations == null)
                instance.visualOperations = new List<SearchProto.VisualOperation>();
            // The length is converted to an absolute end position, which requires a stream that
            // reports Position. For example, if Position is 100 after reading a length of 20,
            // reading stops at 120.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Landing exactly on the limit ends the message. Being past it means a nested
                // reader consumed bytes belonging to the parent, so the data is rejected.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // Here, end of stream before the limit is an error, unlike the unbounded reader
                // where it ends the message.
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    // The field handling from here on is identical to the unbounded reader,
                    // including the merging of repeated message fields.
                    case 10:
                        if (instance.camera == null)
                            instance.camera = CameraTransform5.DeserializeLengthDelimited(stream);
                        else
                            CameraTransform5.DeserializeLengthDelimited(stream, instance.camera);
                        break;
                    case 18:
                        instance.sections.Add(SPlane5.DeserializeLengthDelimited(stream));
                        break;
                    case 24:
                        instance.walkMode = ProtocolParser.ReadBool(stream);
                        break;
                    case 37:
                        instance.cameraHeight = ProtocolParser.ReadFloat(stream);
                        break;
                    case 42:
                        instance.sheetGuid = ProtocolParser.ReadString(stream);
                        break;
                    case 50:
                        instance.sheetViewPortId = ProtocolParser.ReadString(stream);
                        break;
                    case 58:
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.sheetPosition);
                        break;
                    case 64:
                        instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 72:
                        instance.cad_id = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 80:
                        instance.instance_cad_part_id = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 90:
                        if (instance.rel_to_abs == null)
                            instance.rel_to_abs = Transform_d.DeserializeLengthDelimited(stream);
                        else
                            Transform_d.DeserializeLengthDelimited(stream, instance.rel_to_abs);
                        break;
                    case 98:
                        instance.visualOperations.Add(SearchProto.VisualOperation.DeserializeLengthDelimited(stream));
                        break;
                    default:
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }

        /// <summary>
        /// Same as the length-delimited reader, except that the caller supplies the byte count
        /// instead of a prefix.
        /// </summary>
        public static SViewPoint5 DeserializeLength(Stream stream, int length, SViewPoint5 instance)
        {
            if (instance.sections == null)
                instance.sections = new List<SPlane5>();
            if (instance.visualOperations == null)
                instance.visualOperations = new List<SearchProto.VisualOperation>();
            // For example, Position 0 and a length of 5 give a limit of 5. A length of 0 returns
            // at once with only the lists initialized.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        if (instance.camera == null)
                            instance.camera = CameraTransform5.DeserializeLengthDelimited(stream);
                        else
                            CameraTransform5.DeserializeLengthDelimited(stream, instance.camera);
                        break;
                    case 18:
                        instance.sections.Add(SPlane5.DeserializeLengthDelimited(stream));
                        break;
                    case 24:
                        instance.walkMode = ProtocolParser.ReadBool(stream);
                        break;
                    case 37:
                        instance.cameraHeight = ProtocolParser.ReadFloat(stream);
                        break;
                    case 42:
                        instance.sheetGuid = ProtocolParser.ReadString(stream);
                        break;
                    case 50:
                        instance.sheetViewPortId = ProtocolParser.ReadString(stream);
                        break;
                    case 58:
                        Vector3d.DeserializeLengthDelimited(stream, ref instance.sheetPosition);
                        break;
                    case 64:
                        instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 72:
                        instance.cad_id = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 80:
                        instance.instance_cad_part_id = (int)ProtocolParser.ReadUInt64(stream);
                        break;
                    case 90:
                        if (instance.rel_to_abs == null)
                            instance.rel_to_abs = Transform_d.DeserializeLengthDelimited(stream);
                        else
                            Transform_d.DeserializeLengthDelimited(stream, instance.rel_to_abs);
                        break;
                    case 98:
                        instance.visualOperations.Add(SearchProto.VisualOperation.DeserializeLengthDelimited(stream));
                        break;
                    default:
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }

        /// <summary>
        /// Writes fields in ascending field order. Reference-type members are skipped when null,
        /// but walkMode, cameraHeight, sheetPosition and the three ids are always written, even
        /// when they hold default values.
        /// </summary>
        public static void Serialize(Stream stream, SViewPoint5 instance)
        {
            if (instance.camera != null)
            {
                stream.WriteByte(10);
                // A nested message is serialized into a pooled stream first because its length
                // prefix must come before its bytes, and that length is not known until it has
                // been written.
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    CameraTransform5.Serialize(ms, instance.camera);
                    // The length is written as a varint, and then the buffered bytes are copied
                    // after it.
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    ms.WriteTo(stream);
                }
            }
            if (instance.sections != null)
            {
                // Each plane gets its own key and length, so the field is not packed. An empty or
                // null list writes nothing, and both read back as an empty list.
                foreach (var section in instance.sections)
                {
                    stream.WriteByte(18);
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        SPlane5.Serialize(ms, section);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        ms.WriteTo(stream);
                    }
                }
            }
            // Because these are always present, a reader always sets walkMode and cameraHeight
            // explicitly, for example to false or 0.
            stream.WriteByte(24);
            ProtocolParser.WriteBool(stream, instance.walkMode);
            stream.WriteByte(37);
            ProtocolParser.WriteFloat(stream, instance.cameraHeight);
            // Null strings are omitted, but an empty string is still written and reads back as
            // empty, which ApplyTransform treats the same as no sheet.
            if (instance.sheetGuid != null)
            {
                stream.WriteByte(42);
                ProtocolParser.WriteString(stream, instance.sheetGuid);
            }
            if (instance.sheetViewPortId != null)
            {
                stream.WriteByte(50);
                ProtocolParser.WriteString(stream, instance.sheetViewPortId);
            }
            // Written even when sheetGuid is null or empty, so the sheet position survives a round
            // trip either way.
            stream.WriteByte(58);
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Vector3d.Serialize(ms, instance.sheetPosition);
                ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                ms.WriteTo(stream);
            }
            stream.WriteByte(64);
            // A negative value cast to ulong becomes a large varint of up to ten bytes; the
            // reader's cast restores the original value.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneBindUniqueId);
            stream.WriteByte(72);
            // Casting a negative int to ulong sign-extends it, so -1 is written as ten varint
            // bytes. The reader's (int) cast then recovers -1.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.cad_id);
            stream.WriteByte(80);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.instance_cad_part_id);
            // Only written when set; a missing field 11 leaves rel_to_abs null on a new instance.
            if (instance.rel_to_abs != null)
            {
                stream.WriteByte(90);
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Transform_d.Serialize(ms, instance.rel_to_abs);
                    ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                    ms.WriteTo(stream);
                }
            }
            // Each operation is written as its own key-98 entry in list order, which is the order
            // the readers append them in.
            if (instance.visualOperations != null)
            {
                foreach (var operation in instance.visualOperations)
                {
                    stream.WriteByte(98);
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        SearchProto.VisualOperation.Serialize(ms, operation);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        ms.WriteTo(stream);
                    }
                }
            }
        }

        /// <summary>
        /// ToArray copies the bytes out before the using block disposes the pooled stream.
        /// </summary>
        public static byte[] SerializeToBytes(SViewPoint5 instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

    }

    /// <summary>
    /// Adds identification and ordering data to a viewpoint. The inherited Serialize takes an
    /// SViewPoint5 and writes only the base fields, so guid, name, path, itemPosition and
    /// owningSourceId are not part of that wire format.
    /// </summary>
    public class SViewPoint5Import : SViewPoint5
    {
        public string guid;
        public string name;
        public List<string> path;
        public int itemPosition;
        public string owningSourceId;
    }

    /// <summary>
    /// Groups import viewpoints with the guid of the home viewpoint; it has no serialization code
    /// of its own.
    /// </summary>
    public class SViewPoints5Import
    {
        public List<SViewPoint5Import> viewpoints { get; set; }
        public string homeGuid { get; set; }
    }

    /// <summary>
    /// A message holding a list of SViewPoint entries as field 1 (key 10) and a home guid as field
    /// 3 (key 26). Keys it does not recognize are skipped when reading.
    /// </summary>
    public class SViewPoints
    {
        public List<SViewPoint> viewpoints { get; set; }
        public string homeGuid { get; set; }

        /// <summary>
        /// Reads to end of stream; the stream must contain only this message.
        /// </summary>
        public static SViewPoints Deserialize(Stream stream)
        {
            var instance = new SViewPoints();
            Deserialize(stream, instance);
            return instance;
        }

        public static SViewPoints DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SViewPoints();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SViewPoints DeserializeLength(Stream stream, int length)
        {
            var instance = new SViewPoints();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SViewPoints Deserialize(byte[] buffer)
        {
            var instance = new SViewPoints();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SViewPoints Deserialize(byte[] buffer, SViewPoints instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static SViewPoints Deserialize(Stream stream, SViewPoints instance)
        {
            // The list is created up front, so it is non-null after a read even when there are no
            // entries. An existing list is appended to.
            if (instance.viewpoints == null)
                instance.viewpoints = new List<SViewPoint>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        // Each entry carries its own length prefix, and SViewPoint's bounded
                        // reader consumes exactly that many bytes.
                        instance.viewpoints.Add(SViewPoint.DeserializeLengthDelimited(stream));
                        break;
                    // 26 = 3 << 3 | 2, meaning field 3 is length-delimited, here read as a string.
                    case 26:
                        instance.homeGuid = ProtocolParser.ReadString(stream);
                        break;
                    default:
                        // Unrecognized keys are decoded in full and skipped, and field 0 is
                        // rejected, exactly as in SViewPoint5.
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }

        public static SViewPoints DeserializeLengthDelimited(Stream stream, SViewPoints instance)
        {
            if (instance.viewpoints == null)
                instance.viewpoints = new List<SViewPoint>();
            // The varint length becomes an absolute stop position; the loop must land on it
            // exactly or it throws.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.viewpoints.Add(SViewPoint.DeserializeLengthDelimited(stream));
                        break;
                    case 26:
                        instance.homeGuid = ProtocolParser.ReadString(stream);
                        break;
                    default:
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }

        public static SViewPoints DeserializeLength(Stream stream, int length, SViewPoints instance)
        {
            if (instance.viewpoints == null)
                instance.viewpoints = new List<SViewPoint>();
            // The limit comes from the caller's length rather than a prefix; for example, a
            // Position of 10 and a length of 30 give 40.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.viewpoints.Add(SViewPoint.DeserializeLengthDelimited(stream));
                        break;
                    case 26:
                        instance.homeGuid = ProtocolParser.ReadString(stream);
                        break;
                    default:
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }

        /// <summary>
        /// A null or empty list writes no entries, and a null homeGuid writes nothing, so an empty
        /// instance serializes to zero bytes.
        /// </summary>
        public static void Serialize(Stream stream, SViewPoints instance)
        {
            if (instance.viewpoints != null)
            {
                foreach (var viewpoint in instance.viewpoints)
                {
                    // Each viewpoint is written as key 10, then its varint length, then its bytes,
                    // buffered in a pooled stream so the length is known first.
                    stream.WriteByte(10);
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        SViewPoint.Serialize(ms, viewpoint);
                        ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        ms.WriteTo(stream);
                    }
                }
            }
            if (instance.homeGuid != null)
            {
                stream.WriteByte(26);
                ProtocolParser.WriteString(stream, instance.homeGuid);
            }
        }

        /// <summary>
        /// Copies the serialized bytes out of the pooled stream before it is disposed.
        /// </summary>
        public static byte[] SerializeToBytes(SViewPoints instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

}

namespace vim.ViewerRpc
{
    /// <summary>
    /// A message with three optional strings: title as field 1, bucketName as field 2 and filePath
    /// as field 3. All are length-delimited, with keys 10, 18 and 26.
    /// </summary>
    public class ProjectDescriptor
    {
        public string title { get; set; }
        public string bucketName { get; set; }
        public string filePath { get; set; }

        public static ProjectDescriptor Deserialize(Stream stream)
        {
            var instance = new ProjectDescriptor();
            Deserialize(stream, instance);
            return instance;
        }

        public static ProjectDescriptor DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ProjectDescriptor();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static ProjectDescriptor DeserializeLength(Stream stream, int length)
        {
            var instance = new ProjectDescriptor();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ProjectDescriptor Deserialize(byte[] buffer)
        {
            var instance = new ProjectDescriptor();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static ProjectDescriptor Deserialize(byte[] buffer, ProjectDescriptor instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// There are no lists to prepare. Fields absent from the data keep their current values,
        /// which are null on a fresh instance or the prior values on a reused one.
        /// </summary>
        public static ProjectDescriptor Deserialize(Stream stream, ProjectDescriptor instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                // End of stream is the normal stop for this top-level reader.
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        instance.title = ProtocolParser.ReadString(stream);
                        break;
                    case 18:
                        instance.bucketName = ProtocolParser.ReadString(stream);
                        break;
                    case 26:
                        instance.filePath = ProtocolParser.ReadString(stream);
                        break;
                    default:
                        // Unknown keys are fully decoded and skipped, and field 0 is rejected as a
                        // sign of misaligned data.
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }

        public static ProjectDescriptor DeserializeLengthDelimited(Stream stream, ProjectDescriptor instance)
        {
            // The varint length is turned into an absolute end position. For example, Position 4
            // with a length of 12 stops at 16, and overshooting throws.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // Running out of data before the limit is an error in the bounded readers.
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.title = ProtocolParser.ReadString(stream);
                        break;
                    case 18:
                        instance.bucketName = ProtocolParser.ReadString(stream);
                        break;
                    case 26:
                        instance.filePath = ProtocolParser.ReadString(stream);
                        break;
                    default:
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }

        public static ProjectDescriptor DeserializeLength(Stream stream, int length, ProjectDescriptor instance)
        {
            // The caller-supplied length sets the limit; no prefix is consumed.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    throw new InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.title = ProtocolParser.ReadString(stream);
                        break;
                    case 18:
                        instance.bucketName = ProtocolParser.ReadString(stream);
                        break;
                    case 26:
                        instance.filePath = ProtocolParser.ReadString(stream);
                        break;
                    default:
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            return instance;
        }

        /// <summary>
        /// Each string is written only when non-null, so the field order is 1, 2, 3 with gaps for
        /// nulls. With all three null the output is empty, and the unbounded reader turns it back
        /// into an all-null instance.
        /// </summary>
        public static void Serialize(Stream stream, ProjectDescriptor instance)
        {
            if (instance.title != null)
            {
                stream.WriteByte(10);
                ProtocolParser.WriteString(stream, instance.title);
            }
            if (instance.bucketName != null)
            {
                stream.WriteByte(18);
                ProtocolParser.WriteString(stream, instance.bucketName);
            }
            if (instance.filePath != null)
            {
                stream.WriteByte(26);
                ProtocolParser.WriteString(stream, instance.filePath);
            }
        }

        /// <summary>
        /// Serializes into a pooled stream and returns a copy of its bytes.
        /// </summary>
        public static byte[] SerializeToBytes(ProjectDescriptor instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
