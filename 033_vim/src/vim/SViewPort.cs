/*
 * Describes one viewport and converts it to and from Protocol Buffers through
 * SilentOrbit.ProtocolBuffers.ProtocolParser. The data covers how the viewport was created, its
 * id, min and max box corners, an optional crop box with a scale, a detail number, sheet links,
 * view range, far clipping, active phase and user view range. Each Deserialize variant first sets
 * creationType to Unknown and makes sure links is a list. It then dispatches on single key bytes
 * until the stream, a varint length prefix or a caller-given length is used up. Nested messages
 * are refilled in place when the instance already holds one, and links gain one entry per
 * occurrence. Serialize writes the fields in ascending key order and frames each nested message
 * with a length measured in a pooled scratch stream.
 */
namespace vim
{
    public class SViewPort
    {
        /// <summary>
        /// Stored on the wire as the enum's integer value under field 1, so the numbers assigned
        /// below are part of the data format.
        /// </summary>
        public CreationType creationType { get; set; }

        /// <summary>
        /// Because Cut is given the value of Manual, a value read as 2 compares equal to both
        /// names.
        /// </summary>
        public enum CreationType : int
        {
            /// <summary>
            /// Unknown is what every deserializer assigns before reading, and it stays when the
            /// data has no key 8.
            /// </summary>
            Unknown = 0,
            Export = 1,
            Manual = 2,
            MANUAL_UPDATE = 3,
            Cut = Manual, // the viewer's (047) name: a viewport the viewer cuts from the model (SheetsHelper.SetPortFromTransform)
        }

        public string Id { get; set; }
        /// <summary>
        /// boxMin and boxMax are fields rather than properties so the deserializers can pass them
        /// by ref to Vector3.DeserializeLengthDelimited.
        /// </summary>
        public vim.Vector3 boxMin;
        public vim.Vector3 boxMax;
        /// <summary>
        /// cropBox stays null unless the data contains field 5, and Serialize leaves it out while
        /// null; viewRange, farClipping and userViewRange behave the same way with their own
        /// fields.
        /// </summary>
        public vim.BoundingBoxXYZ cropBox { get; set; }
        public float cropBoxScale { get; set; }
        public string detailNumber { get; set; }
        /// <summary>
        /// Carried as repeated field 8: each link is its own length-delimited entry in the stream,
        /// in list order.
        /// </summary>
        public global::System.Collections.Generic.List<vim.SheetLink> links { get; set; }

        public vim.ViewRange viewRange { get; set; }

        public FarClipping farClipping { get; set; }

        public string ActivePhaseName { get; set; }
        public int ActivePhaseFilter { get; set; }
        public vim.UserViewRange userViewRange { get; set; }

        #region orbit
        /// <summary>
        /// Reads up to the end of the stream as one message, so nothing may follow this message in
        /// the stream.
        /// </summary>
        public static SViewPort Deserialize(global::System.IO.Stream stream)
        {
            var instance = new SViewPort();
            Deserialize(stream, instance);
            return instance;
        }

        public static SViewPort DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            var instance = new SViewPort();
        	DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SViewPort DeserializeLength(global::System.IO.Stream stream, int length)
        {
            var instance = new SViewPort();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SViewPort Deserialize(byte[] buffer)
        {
            var instance = new SViewPort();
        	using(var ms = new global::System.IO.MemoryStream(buffer))
        		Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Refills the given instance; apart from creationType and links, fields absent from the
        /// buffer keep their current values.
        /// </summary>
        public static SViewPort Deserialize(byte[] buffer, SViewPort instance)
        {
            using(var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reading stops only at end of stream, where -1 from ReadByte is the normal exit; each
        /// case label is a full one-byte key, (field &lt;&lt; 3) | wire type.
        /// </summary>
        public static SViewPort Deserialize(global::System.IO.Stream stream, SViewPort instance)
        {
            // creationType is reset first because field 1 may be missing from the data; other
            // scalar fields are not reset, so a reused instance keeps them.
            instance.creationType = CreationType.Unknown;
            // links is created only when null, so links read here are appended to any the instance
            // already holds; data with no key 66 still yields an empty list, not null.
            if(instance.links == null)
                instance.links = new System.Collections.Generic.List<SheetLink>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 8:
                        // 8 is field 1 as a varint. The cast does not check the range, so 7 would
                        // be kept as (CreationType)7 and written back as 7 by Serialize.
                        instance.creationType = (CreationType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.Id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        // 26 is field 3 with wire type 2; the corner is parsed in place through
                        // the ref field, bounded by its own prefix. 34 below does the same for
                        // boxMax as field 4.
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.boxMin);
                        continue;
                    case 34:
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.boxMax);
                        continue;
                    case 42:
                        // 42 is field 5 with wire type 2. An existing crop box is refilled in
                        // place, so any of its fields missing from this entry keep their values; a
                        // null one is replaced with a fresh instance.
                        if(instance.cropBox == null)
                            instance.cropBox = vim.BoundingBoxXYZ.DeserializeLengthDelimited(stream);
                        else
                            vim.BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.cropBox);
                        continue;
                    case 53:
                        // 53 is field 6 with wire type 5, a four-byte fixed float.
                        instance.cropBoxScale = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    case 58:
                        instance.detailNumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        // 66 is field 8 with wire type 2; every occurrence adds one new SheetLink,
                        // which is how a repeated field is carried.
                        instance.links.Add(vim.SheetLink.DeserializeLengthDelimited(stream));
                        continue;
                    case 74:
                        // 74 is field 9; viewRange follows the same reuse-or-create rule as
                        // cropBox, as do farClipping (82, field 10) and userViewRange (106, field
                        // 13).
                        if(instance.viewRange == null)
                            instance.viewRange = vim.ViewRange.DeserializeLengthDelimited(stream);
                        else
                            vim.ViewRange.DeserializeLengthDelimited(stream, instance.viewRange);
                        continue;
                    case 82:
                        if(instance.farClipping == null)
                            instance.farClipping = FarClipping.DeserializeLengthDelimited(stream);
                        else
                            FarClipping.DeserializeLengthDelimited(stream, instance.farClipping);
                        continue;
                    case 90:
                        instance.ActivePhaseName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 96:
                        // 96 is field 12 as a varint; casting the ulong back to int restores
                        // negative values that Serialize sign-extended.
                        instance.ActivePhaseFilter = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 106:
                        if(instance.userViewRange == null)
                            instance.userViewRange = vim.UserViewRange.DeserializeLengthDelimited(stream);
                        else
                            vim.UserViewRange.DeserializeLengthDelimited(stream, instance.userViewRange);
                        continue;
                    default:
                        // A one-byte key only covers field numbers 1 to 15, so any higher or
                        // unlisted field reaches this branch and has its full key decoded. Field 0
                        // marks misaligned data and aborts parsing.
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        // Unknown fields are skipped by wire type so extra data still loads, but
                        // they are not kept and Serialize will not write them.
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Applies the same resets as Deserialize, then limits reading to the byte count in the
        /// varint prefix. The stream must report Position for the limit check.
        /// </summary>
        public static SViewPort DeserializeLengthDelimited(global::System.IO.Stream stream, SViewPort instance)
        {
            instance.creationType = CreationType.Unknown;
            if(instance.links == null)
                instance.links = new System.Collections.Generic.List<SheetLink>();
            // The limit becomes absolute: a prefix of 40 that leaves the stream at position 200
            // stops reading at 240.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Landing exactly on limit ends the message; passing it means a field claimed more
                // bytes than the outer length allowed, and an exception is thrown.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // End of stream before the limit means the data was cut short, so this is an error
                // rather than a normal end.
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.creationType = (CreationType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.Id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.boxMin);
                        continue;
                    case 34:
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.boxMax);
                        continue;
                    case 42:
                        if(instance.cropBox == null)
                            instance.cropBox = vim.BoundingBoxXYZ.DeserializeLengthDelimited(stream);
                        else
                            vim.BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.cropBox);
                        continue;
                    case 53:
                        instance.cropBoxScale = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    case 58:
                        instance.detailNumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        instance.links.Add(vim.SheetLink.DeserializeLengthDelimited(stream));
                        continue;
                    case 74:
                        if(instance.viewRange == null)
                            instance.viewRange = vim.ViewRange.DeserializeLengthDelimited(stream);
                        else
                            vim.ViewRange.DeserializeLengthDelimited(stream, instance.viewRange);
                        continue;
                    case 82:
                        if (instance.farClipping == null)
                            instance.farClipping = FarClipping.DeserializeLengthDelimited(stream);
                        else
                            FarClipping.DeserializeLengthDelimited(stream, instance.farClipping);
                        continue;
                    case 90:
                        instance.ActivePhaseName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 96:
                        instance.ActivePhaseFilter = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 106:
                        if(instance.userViewRange == null)
                            instance.userViewRange = vim.UserViewRange.DeserializeLengthDelimited(stream);
                        else
                            vim.UserViewRange.DeserializeLengthDelimited(stream, instance.userViewRange);
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// The caller supplies the byte count. The resets of creationType and links still happen
        /// when length is 0, and in that case nothing is read.
        /// </summary>
        public static SViewPort DeserializeLength(global::System.IO.Stream stream, int length, SViewPort instance)
        {
            instance.creationType = CreationType.Unknown;
            if(instance.links == null)
                instance.links = new System.Collections.Generic.List<SheetLink>();
            // Unlike the prefixed variant, the length is not read from the stream, so the stream
            // must already stand at the first key byte.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new global::System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.creationType = (CreationType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.Id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.boxMin);
                        continue;
                    case 34:
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.boxMax);
                        continue;
                    case 42:
                        if(instance.cropBox == null)
                            instance.cropBox = vim.BoundingBoxXYZ.DeserializeLengthDelimited(stream);
                        else
                            vim.BoundingBoxXYZ.DeserializeLengthDelimited(stream, instance.cropBox);
                        continue;
                    case 53:
                        instance.cropBoxScale = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
                    case 58:
                        instance.detailNumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 66:
                        instance.links.Add(vim.SheetLink.DeserializeLengthDelimited(stream));
                        continue;
                    case 74:
                        if(instance.viewRange == null)
                            instance.viewRange = vim.ViewRange.DeserializeLengthDelimited(stream);
                        else
                            vim.ViewRange.DeserializeLengthDelimited(stream, instance.viewRange);
                        continue;
                    case 82:
                        if (instance.farClipping == null)
                            instance.farClipping = FarClipping.DeserializeLengthDelimited(stream);
                        else
                            FarClipping.DeserializeLengthDelimited(stream, instance.farClipping);
                        continue;
                    case 90:
                        instance.ActivePhaseName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 96:
                        instance.ActivePhaseFilter = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 106:
                        if(instance.userViewRange == null)
                            instance.userViewRange = vim.UserViewRange.DeserializeLengthDelimited(stream);
                        else
                            vim.UserViewRange.DeserializeLengthDelimited(stream, instance.userViewRange);
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }

        /// <summary>
        /// Writes in ascending key order. creationType, both box corners, cropBoxScale and
        /// ActivePhaseFilter are always written; the string, list and nested-object fields are
        /// written only when non-null.
        /// </summary>
        public static void Serialize(global::System.IO.Stream stream, SViewPort instance)
        {
            // creationType is written even when Unknown, as the varint of its integer value.
            stream.WriteByte(8);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.creationType);
            // A null Id is left out, so reading the output leaves Id as the target instance had
            // it.
            if(instance.Id != null)
            {
                stream.WriteByte(18);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Id);
            }
            stream.WriteByte(26);
            uint objBoxMinSize;
            // Each nested message is encoded into a pooled scratch stream first, so its byte
            // length can be written as the prefix before the bytes are copied into stream;
            // disposing the scratch stream returns it to the pool.
            using (var objBoxMinStream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
              vim.Vector3.Serialize(objBoxMinStream, instance.boxMin);
              objBoxMinSize = (uint)objBoxMinStream.Length;
              SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objBoxMinSize);
              objBoxMinStream.WriteTo(stream);
            }
            stream.WriteByte(34);
            uint objBoxMaxSize;
            using (var objBoxMaxStream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
              vim.Vector3.Serialize(objBoxMaxStream, instance.boxMax);
              objBoxMaxSize = (uint)objBoxMaxStream.Length;
              SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objBoxMaxSize);
              objBoxMaxStream.WriteTo(stream);
            }
            // The crop box is written only when present, and the reader then leaves cropBox null
            // on a fresh instance.
            if(instance.cropBox != null)
            {
                stream.WriteByte(42);
              uint objcropBoxSize;
              using (var objcropBoxStream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
              {
                vim.BoundingBoxXYZ.Serialize(objcropBoxStream, instance.cropBox);
                objcropBoxSize = (uint)objcropBoxStream.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objcropBoxSize);
                objcropBoxStream.WriteTo(stream);
              }
            }
            // cropBoxScale is written as four fixed bytes whether or not a crop box was written.
            stream.WriteByte(53);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.cropBoxScale);
            if(instance.detailNumber != null)
            {
                stream.WriteByte(58);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.detailNumber);
            }
            // A null list and an empty list both write nothing, and either reads back as an empty
            // list.
            if(instance.links != null)
            {
                foreach (var listItem in instance.links)
                {
                    // The key byte is repeated for every item because each link is a separate
                    // field-8 entry with its own length prefix.
                    stream.WriteByte(66);
                    uint objlinksSize;
                    using (var objlinksStream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                      vim.SheetLink.Serialize(objlinksStream, listItem);
                      objlinksSize = (uint)objlinksStream.Length;
                      SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objlinksSize);
                      objlinksStream.WriteTo(stream);
                    }
                }
            }
            // viewRange, farClipping and userViewRange below each follow the same pattern: the key
            // is written only when the object exists, and the object is framed by its measured
            // length.
            if(instance.viewRange != null)
            {
                stream.WriteByte(74);
              uint objviewRangeSize;
              using (var objviewRangeStream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
              {
                vim.ViewRange.Serialize(objviewRangeStream, instance.viewRange);
                objviewRangeSize = (uint)objviewRangeStream.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objviewRangeSize);
                objviewRangeStream.WriteTo(stream);
              }
            }
            if (instance.farClipping != null)
            {
                stream.WriteByte(82);
                uint objfarClippingSize;
                using (var objfarClippingStream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    FarClipping.Serialize(objfarClippingStream, instance.farClipping);
                    objfarClippingSize = (uint)objfarClippingStream.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objfarClippingSize);
                    objfarClippingStream.WriteTo(stream);
                }
            }
            if(instance.ActivePhaseName != null)
            {
                stream.WriteByte(90);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ActivePhaseName);
            }
            // ActivePhaseFilter goes out as a varint through ulong, so a negative value takes ten
            // bytes and the readers cast it back to int.
            stream.WriteByte(96);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.ActivePhaseFilter);
            if(instance.userViewRange != null)
            {
                stream.WriteByte(106);
              uint objuserViewRangeSize;
              using (var objuserViewRangeStream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
              {
                vim.UserViewRange.Serialize(objuserViewRangeStream, instance.userViewRange);
                objuserViewRangeSize = (uint)objuserViewRangeStream.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, objuserViewRangeSize);
                objuserViewRangeStream.WriteTo(stream);
              }
            }
        }

        /// <summary>
        /// The array is copied out of the pooled stream before the using block disposes it, so the
        /// result stays valid after the stream is reused.
        /// </summary>
        public static byte[] SerializeToBytes(SViewPort instance)
        {
            using (var stream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(stream, instance);
                return stream.ToArray();
            }
        }
        #endregion
    }    
}
