/*
 * Converts a scene record to and from the protocol buffers wire format through the SilentOrbit
 * ProtocolParser helpers. The record holds two integer version fields, ten repeated message lists,
 * one optional nested PointCloudJS message and a repeated list of doubles. Three reading loops
 * share one key-to-field table: one reads to the end of the stream, one reads a varint length
 * prefix and then that many bytes, and one reads a length the caller gives. The static factory
 * overloads only create a fresh instance and pass it to those loops. Reading into an existing
 * instance appends to its lists and decodes into its point cloud. Serialize writes fields in
 * field-number order and buffers each nested message to learn its length first.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace vim
{

    /// <summary>
    /// Plain data holder with no constructor logic: the list members start as null until a
    /// Deserialize method creates them, and Serialize skips any list that is still null.
    /// </summary>
    public class Scene3Def
    {
        /// <summary>
        /// Field 4 on the wire (key 34 = 4 &lt;&lt; 3 | 2, length-delimited); each element is
        /// written and read as its own length-prefixed Storage3Def message.
        /// </summary>
        public global::System.Collections.Generic.List<Storage3Def> trees;
        /// <summary>
        /// Field 5, key 42 = 5 &lt;&lt; 3 | 2.
        /// </summary>
        public global::System.Collections.Generic.List<Storage3Def> objs;
        /// <summary>
        /// Field 6, key 50 = 6 &lt;&lt; 3 | 2.
        /// </summary>
        public global::System.Collections.Generic.List<Storage3Def> fragments;
        /// <summary>
        /// Field 7, key 58 = 7 &lt;&lt; 3 | 2.
        /// </summary>
        public global::System.Collections.Generic.List<Storage3Def> materials;
        /// <summary>
        /// Field 8, key 66 = 8 &lt;&lt; 3 | 2.
        /// </summary>
        public global::System.Collections.Generic.List<Storage3Def> textures;
        /// <summary>
        /// Field 9, key 74 = 9 &lt;&lt; 3 | 2.
        /// </summary>
        public global::System.Collections.Generic.List<Storage3Def> textures_dxt;
        /// <summary>
        /// Field 10, key 82 = 10 &lt;&lt; 3 | 2.
        /// </summary>
        public global::System.Collections.Generic.List<Storage3Def> textures_pvrtc;
        /// <summary>
        /// Field 13, key 106 = 13 &lt;&lt; 3 | 2; numbered after the point cloud and box fields, so
        /// it is written after them.
        /// </summary>
        public global::System.Collections.Generic.List<Storage3Def> textures_hires;
        /// <summary>
        /// Field 14, key 114 = 14 &lt;&lt; 3 | 2, the highest field number and the last one
        /// Serialize writes.
        /// </summary>
        public global::System.Collections.Generic.List<Storage3Def> textures_dxt_hires;
        /// <summary>
        /// Backing values for field 1 (key 8) and field 2 (key 16), both varints. Every Deserialize
        /// overload overwrites them with 1 and 0 before reading, so a message lacking these fields
        /// reports version 1.0.
        /// </summary>
        private int _major_version = default(int);
        private int _minor_version = default(int);
        public int major_version
        {
            get => _major_version;
            set => _major_version = value;
        }
        public int minor_version
        {
            get => _minor_version;
            set => _minor_version = value;
        }

        /// <summary>
        /// Field 3, key 26 = 3 &lt;&lt; 3 | 2; the only list holding Blob3Def messages.
        /// </summary>
        public global::System.Collections.Generic.List<Blob3Def> blobs { get; set; }
        /// <summary>
        /// Field 11, key 90: a single message rather than a list, so repeated occurrences on the
        /// wire decode into the same object.
        /// </summary>
        public PointCloudJS point_cloud_js { get; set; }
        /// <summary>
        /// Field 12, key 97 = 12 &lt;&lt; 3 | 1, wire type 1 (fixed 64-bit); each double travels
        /// under its own key as eight bytes.
        /// </summary>
        public global::System.Collections.Generic.List<double> scene_box { get; set; }

        /// <summary>
        /// Reads until the stream reports end of data, so the stream must contain exactly one bare
        /// Scene3Def and nothing after it.
        /// </summary>
        public static Scene3Def Deserialize(global::System.IO.Stream stream)
        {
            var instance = new Scene3Def();
            Deserialize(stream, instance);
            return instance;
        }
        /// <summary>
        /// Expects a varint byte count before the message and stops at that boundary, which lets
        /// several messages follow one another in one stream.
        /// </summary>
        public static Scene3Def DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new Scene3Def();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        /// <summary>
        /// The caller supplies the byte count instead of a prefix, and reading stops when the
        /// stream position reaches the start position plus length.
        /// </summary>
        public static Scene3Def DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new Scene3Def();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        /// <summary>
        /// The MemoryStream spans the whole array, so the buffer must hold one bare message with no
        /// length prefix.
        /// </summary>
        public static Scene3Def Deserialize(byte[] buffer)
        {
            var instance = new Scene3Def();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Decodes into the given instance: its lists keep their current items and gain the decoded
        /// ones, while its version numbers are reset to 1 and 0 before reading.
        /// </summary>
        public static Scene3Def Deserialize(byte[] buffer, Scene3Def instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static Scene3Def Deserialize(global::System.IO.Stream stream, Scene3Def instance)
        {
            // Defaults applied before the loop, which a later key 8 or 16 replaces. Because they
            // are set unconditionally, earlier values on a reused instance are lost even when the
            // data omits the version fields.
            instance.major_version = 1;
            instance.minor_version = 0;
            // Lists are created only when null, so decoding into an instance that already holds
            // items appends instead of replacing them; the Add calls in the loop rely on every
            // list being non-null.
            if (instance.blobs == null)
                instance.blobs = new global::System.Collections.Generic.List<Blob3Def>();
            if (instance.trees == null)
                instance.trees = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.objs == null)
                instance.objs = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.fragments == null)
                instance.fragments = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.materials == null)
                instance.materials = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.textures == null)
                instance.textures = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.textures_dxt == null)
                instance.textures_dxt = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.textures_pvrtc == null)
                instance.textures_pvrtc = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.scene_box == null)
                instance.scene_box = new global::System.Collections.Generic.List<double>();
            if (instance.textures_hires == null)
                instance.textures_hires = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.textures_dxt_hires == null)
                instance.textures_dxt_hires = new global::System.Collections.Generic.List<Storage3Def>();
            while (true)
            {
                // Each known key fits in one byte because every field number here is at most 14,
                // and (14 << 3) | 2 = 114 stays below 128, where a varint key would need a second
                // byte.
                var key = stream.ReadByte();
                // -1 here means end of stream at a key boundary, the only normal way out of this
                // loop.
                if (key == -1)
                    break;
                switch (key)
                {
                    case 8:
                        // The varint is read as 64 bits and cast to int, which keeps the low 32
                        // bits in an unchecked context. A -1 that Serialize wrote as
                        // 0xFFFFFFFFFFFFFFFF therefore reads back as -1.
                        instance.major_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 16:
                        instance.minor_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 26:
                        // Key 26 is field 3 with wire type 2; the nested reader consumes its own
                        // length prefix and leaves the stream just past that message.
                        instance.blobs.Add(Blob3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        instance.trees.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 42:
                        instance.objs.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 50:
                        instance.fragments.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 58:
                        instance.materials.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 66:
                        instance.textures.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 74:
                        instance.textures_dxt.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 82:
                        instance.textures_pvrtc.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 90:
                        // A second key 90 does not replace the point cloud; the new bytes are
                        // decoded into the existing object.
                        if (instance.point_cloud_js == null)
                            instance.point_cloud_js = PointCloudJS.DeserializeLengthDelimited(stream);
                        else
                            PointCloudJS.DeserializeLengthDelimited(stream, instance.point_cloud_js);
                        continue;
                    case 97:
                        // Key 97 carries wire type 1, so ReadDouble takes the next eight bytes,
                        // and each key yields exactly one list entry.
                        instance.scene_box.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream));
                        continue;
                    case 106:
                        instance.textures_hires.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 114:
                        instance.textures_dxt_hires.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        {

                            // For any other byte the key is decoded in full, including multi-byte
                            // varint keys whose first byte is already consumed. The field's value
                            // is then skipped, so unrecognized fields do not stop the read.
                            var field = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                            // Field number 0 cannot occur in valid protocol buffers data, so it is
                            // reported as a corrupt stream instead of being skipped.
                            if (field.Field == 0)
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, field);
                            continue;
                        }
                }
            }

            return instance;
        }

        /// <summary>
        /// Reads a varint byte count, then decodes fields until the stream position reaches the
        /// start of the body plus that count, so the stream must support Position.
        /// </summary>
        public static Scene3Def DeserializeLengthDelimited(global::System.IO.Stream stream, Scene3Def instance)
        {
            instance.major_version = 1;
            instance.minor_version = 0;
            if (instance.blobs == null)
                instance.blobs = new global::System.Collections.Generic.List<Blob3Def>();
            if (instance.trees == null)
                instance.trees = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.objs == null)
                instance.objs = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.fragments == null)
                instance.fragments = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.materials == null)
                instance.materials = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.textures == null)
                instance.textures = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.textures_dxt == null)
                instance.textures_dxt = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.textures_pvrtc == null)
                instance.textures_pvrtc = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.scene_box == null)
                instance.scene_box = new global::System.Collections.Generic.List<double>();
            if (instance.textures_hires == null)
                instance.textures_hires = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.textures_dxt_hires == null)
                instance.textures_dxt_hires = new global::System.Collections.Generic.List<Storage3Def>();
            // Example: if the prefix is 20 and reading it leaves the stream at Position 7, the
            // body ends at 27 and the loop must stop exactly there.
            var length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (true)
            {
                // Landing exactly on the end is success. Being past it means a field ran beyond
                // the declared length, and that is reported as an error instead of returning.
                if (stream.Position >= length)
                {
                    if (stream.Position == length)
                        break;
                    throw new global::System.InvalidOperationException("Read past max limit");
                }
                int key = stream.ReadByte();
                // Unlike the plain Deserialize loop, end of stream here is an error, because the
                // length prefix promised more bytes.
                if (key == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (key)
                {
                    // The default branch ends with break, which leaves the switch and goes back to
                    // the bounds check, the same flow the continue statements give the known keys.
                    default:
                        {

                            var field = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                            if (field.Field == 0)
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, field);
                            break;
                        }

                    case 8:
                        instance.major_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.minor_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        instance.blobs.Add(Blob3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        instance.trees.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 42:
                        instance.objs.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 50:
                        instance.fragments.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 58:
                        instance.materials.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 66:
                        instance.textures.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 74:
                        instance.textures_dxt.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 82:
                        instance.textures_pvrtc.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 90:
                        if (instance.point_cloud_js == null)
                            instance.point_cloud_js = PointCloudJS.DeserializeLengthDelimited(stream);
                        else
                            PointCloudJS.DeserializeLengthDelimited(stream, instance.point_cloud_js);
                        continue;
                    case 97:
                        instance.scene_box.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream));
                        continue;
                    case 106:
                        instance.textures_hires.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 114:
                        instance.textures_dxt_hires.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                }
            }

            return instance;
        }

        /// <summary>
        /// Same loop as the length-prefixed reader, but the caller passes length, so no prefix is
        /// read. A length of 0 returns at once with only the defaults and empty lists.
        /// </summary>
        public static Scene3Def DeserializeLength(global::System.IO.Stream stream, int length, Scene3Def instance)
        {
            instance.major_version = 1;
            instance.minor_version = 0;
            if (instance.blobs == null)
                instance.blobs = new global::System.Collections.Generic.List<Blob3Def>();
            if (instance.trees == null)
                instance.trees = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.objs == null)
                instance.objs = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.fragments == null)
                instance.fragments = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.materials == null)
                instance.materials = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.textures == null)
                instance.textures = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.textures_dxt == null)
                instance.textures_dxt = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.textures_pvrtc == null)
                instance.textures_pvrtc = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.scene_box == null)
                instance.scene_box = new global::System.Collections.Generic.List<double>();
            if (instance.textures_hires == null)
                instance.textures_hires = new global::System.Collections.Generic.List<Storage3Def>();
            if (instance.textures_dxt_hires == null)
                instance.textures_dxt_hires = new global::System.Collections.Generic.List<Storage3Def>();
            // Position is sampled once here; with a length of 50 at Position 100, the loop must
            // stop at exactly 150.
            var endPosition = stream.Position + length;
            while (true)
            {
                if (stream.Position >= endPosition)
                {
                    if (stream.Position == endPosition)
                        break;
                    throw new global::System.InvalidOperationException("Read past max limit");
                }
                // Running out of data before endPosition throws, since the caller promised length
                // bytes.
                int key = stream.ReadByte();
                if (key == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (key)
                {
                    default:
                        {

                            var field = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
                            if (field.Field == 0)
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, field);
                            break;
                        }

                    case 8:
                        instance.major_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.minor_version = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        instance.blobs.Add(Blob3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 34:
                        instance.trees.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 42:
                        instance.objs.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 50:
                        instance.fragments.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 58:
                        instance.materials.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 66:
                        instance.textures.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 74:
                        instance.textures_dxt.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 82:
                        instance.textures_pvrtc.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 90:
                        if (instance.point_cloud_js == null)
                            instance.point_cloud_js = PointCloudJS.DeserializeLengthDelimited(stream);
                        else
                            PointCloudJS.DeserializeLengthDelimited(stream, instance.point_cloud_js);
                        continue;
                    case 97:
                        instance.scene_box.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream));
                        continue;
                    case 106:
                        instance.textures_hires.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                    case 114:
                        instance.textures_dxt_hires.Add(Storage3Def.DeserializeLengthDelimited(stream));
                        continue;
                }
            }

            return instance;
        }


        /// <summary>
        /// Writes fields 1 and 2 every time, even when zero, then each non-null list in
        /// field-number order; null lists and a null point cloud produce no bytes.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, Scene3Def instance)
        {
            stream.WriteByte(8);
            // The int is sign-extended to ulong, so a negative version takes ten varint bytes,
            // while 1 takes the single byte 0x01.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.major_version);
            stream.WriteByte(16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.minor_version);
            if (instance.blobs != null)
                foreach (var i in instance.blobs)
                {
                    // Each nested message is first serialized into a pooled temporary stream,
                    // because its varint length prefix must come before its bytes and that length
                    // is known only after encoding.
                    stream.WriteByte(26);
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        Blob3Def.Serialize(ms, i);
                        // Example: a 300-byte Blob3Def gives n = 300, written as the two varint
                        // bytes 0xAC 0x02, followed by the 300 bytes copied by WriteTo.
                        var n = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n);
                        // WriteTo copies the whole buffer regardless of ms.Position, so no rewind
                        // is needed; disposing ms at the end of the using block hands it back to
                        // the pool.
                        ms.WriteTo(stream);
                    }
                }
            if (instance.trees != null)
                foreach (var i in instance.trees)
                {
                    stream.WriteByte(34);
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        Storage3Def.Serialize(ms, i);
                        var n = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n);
                        ms.WriteTo(stream);
                    }
                }
            if (instance.objs != null)
                foreach (var i in instance.objs)
                {
                    stream.WriteByte(42);
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        Storage3Def.Serialize(ms, i);
                        var n = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n);
                        ms.WriteTo(stream);
                    }
                }
            if (instance.fragments != null)
                foreach (var i in instance.fragments)
                {
                    stream.WriteByte(50);
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        Storage3Def.Serialize(ms, i);
                        var n = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n);
                        ms.WriteTo(stream);
                    }
                }
            if (instance.materials != null)
                foreach (var i in instance.materials)
                {
                    stream.WriteByte(58);
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        Storage3Def.Serialize(ms, i);
                        var n = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n);
                        ms.WriteTo(stream);
                    }
                }
            if (instance.textures != null)
                foreach (var i in instance.textures)
                {
                    stream.WriteByte(66);
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        Storage3Def.Serialize(ms, i);
                        var n = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n);
                        ms.WriteTo(stream);
                    }
                }
            if (instance.textures_dxt != null)
                foreach (var i in instance.textures_dxt)
                {
                    stream.WriteByte(74);
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        Storage3Def.Serialize(ms, i);
                        var n = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n);
                        ms.WriteTo(stream);
                    }
                }
            if (instance.textures_pvrtc != null)
                foreach (var i in instance.textures_pvrtc)
                {
                    stream.WriteByte(82);
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        Storage3Def.Serialize(ms, i);
                        var n = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n);
                        ms.WriteTo(stream);
                    }
                }
            // Written at most once, as field 11; the readers decode any repeated key 90 into the
            // same object.
            if (instance.point_cloud_js != null)
            {
                stream.WriteByte(90);
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    PointCloudJS.Serialize(ms, instance.point_cloud_js);
                    var n = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n);
                    ms.WriteTo(stream);
                }
            }
            if (instance.scene_box != null)
                foreach (var i in instance.scene_box)
                {
                    // Each double gets its own key 97 followed by eight bytes, so a box of six
                    // values takes 6 × 9 = 54 bytes.
                    stream.WriteByte(97);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, i);
                }
            // Output follows field number, so fields 13 and 14 come after the point cloud and box.
            // The readers accept fields in any order.
            if (instance.textures_hires != null)
                foreach (var i in instance.textures_hires)
                {
                    stream.WriteByte(106);
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        Storage3Def.Serialize(ms, i);
                        var n = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n);
                        ms.WriteTo(stream);
                    }
                }
            if (instance.textures_dxt_hires != null)
                foreach (var i in instance.textures_dxt_hires)
                {
                    stream.WriteByte(114);
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        Storage3Def.Serialize(ms, i);
                        var n = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n);
                        ms.WriteTo(stream);
                    }
                }
        }
        /// <summary>
        /// Serializes into a pooled stream and copies the result out with ToArray, so the returned
        /// array stays valid after the pooled stream is disposed. The bytes carry no length prefix
        /// and can be read back with Deserialize(byte[]).
        /// </summary>
        public static byte[] SerializeToBytes(Scene3Def instance)
        {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
    


}
#pragma warning restore CS1591, CS0612, CS3021, IDE1006
