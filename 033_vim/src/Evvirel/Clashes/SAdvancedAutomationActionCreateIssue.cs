/*
 * Encodes and decodes the protocol-buffer payload of a create-issue automation action, covering
 * nine fields. These are numeric fields, optional strings, a nested date-offset message, two
 * repeated string lists and a GUID carried as bytes. As in the other message types here, every
 * Deserialize overload ends in one of three loops: end of stream, varint length prefix, or
 * caller-given length. Each loop first makes sure both lists exist and then dispatches on the
 * one-byte key. Reads merge into the given instance: scalars and strings take the last value seen,
 * lists are appended to, and an existing Deadline is filled in place. Serialize always emits the
 * two numeric fields and emits the others only when they are non-null.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006, CA1069, RCS1085

namespace Evvirel.Clashes
{
    /// <summary>
    /// A class rather than a struct, so the in-place Deserialize overloads take the instance
    /// without ref and the caller's object itself is changed.
    /// </summary>
    public class SAdvancedAutomationActionCreateIssue
    {
        /// <summary>
        /// Field 1, a varint; it is always serialized, even when zero.
        /// </summary>
        public int Fields { get; set; }
        public string? Stamp { get; set; }
        public string? Assignee { get; set; }
        /// <summary>
        /// Field 4, a varint; like Fields it is always written, even when zero.
        /// </summary>
        public int Prority { get; set; }
        public SDateOffset? Deadline { get; set; }
        /// <summary>
        /// Fields 6 and 7 are repeated strings; each element is written with its own key and read
        /// back by appending, so order is kept.
        /// </summary>
        public System.Collections.Generic.List<string> Wathers { get; set; }
        public System.Collections.Generic.List<string> Tags { get; set; }
        /// <summary>
        /// The GUID lives in this field; the Stampguid property below converts it to and from the
        /// bytes stored as field 8.
        /// </summary>
        public System.Guid StampGUID;
        /// <summary>
        /// Assigning the property overwrites StampGUID with whatever Utils.fromBytes produces from
        /// the read bytes.
        /// </summary>
        public byte[]? Stampguid
        {
            get { return Utils.toBytes(StampGUID); }
            set { StampGUID = Utils.fromBytes(value); }
        }
        public string? CustomType { get; set; }

        /// <summary>
        /// A new instance starts with both lists null; they are created as empty lists before the
        /// first field is read.
        /// </summary>
        public static Evvirel.Clashes.SAdvancedAutomationActionCreateIssue Deserialize(System.IO.Stream stream)
        {
            var instance = new Evvirel.Clashes.SAdvancedAutomationActionCreateIssue();
            Deserialize(stream, instance);
            return instance;
        }

        public static Evvirel.Clashes.SAdvancedAutomationActionCreateIssue DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new Evvirel.Clashes.SAdvancedAutomationActionCreateIssue();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static Evvirel.Clashes.SAdvancedAutomationActionCreateIssue DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new Evvirel.Clashes.SAdvancedAutomationActionCreateIssue();
            DeserializeLength(stream, length, instance);
            return instance;
        }



        public static Evvirel.Clashes.SAdvancedAutomationActionCreateIssue Deserialize(byte[] buffer)
        {
            var instance = new Evvirel.Clashes.SAdvancedAutomationActionCreateIssue();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static Evvirel.Clashes.SAdvancedAutomationActionCreateIssue Deserialize(byte[] buffer, Evvirel.Clashes.SAdvancedAutomationActionCreateIssue instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        /// <summary>
        /// Reads until the end of the stream, so everything left in the stream is treated as this
        /// one message.
        /// </summary>
        public static Evvirel.Clashes.SAdvancedAutomationActionCreateIssue Deserialize(System.IO.Stream stream, Evvirel.Clashes.SAdvancedAutomationActionCreateIssue instance)
        {
            // Existing lists are kept, so deserializing into a reused instance appends to what it
            // already holds instead of replacing it.
            if (instance.Wathers == null)
                instance.Wathers = new System.Collections.Generic.List<string>();
            if (instance.Tags == null)
                instance.Tags = new System.Collections.Generic.List<string>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    // Keys are field number times 8 plus wire type: 8, 32 are varints (fields 1,
                    // 4), and 18, 26, 42, 50, 58, 66, 74 are length-delimited (fields 2, 3, 5, 6,
                    // 7, 8, 9).
                    case 8:
                        // The varint is read as 64 bits and cast to int, which is how negative
                        // values round-trip: -1 is written as 18446744073709551615 and cast back
                        // to -1.
                        instance.Fields = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.Stamp = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.Assignee = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 32:
                        instance.Prority = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 42:
                        // An existing Deadline object is filled in place, so values it already
                        // held survive unless the new bytes set them.
                        if (instance.Deadline == null)
                            instance.Deadline = Evvirel.Clashes.SDateOffset.DeserializeLengthDelimited(stream);
                        else
                            Evvirel.Clashes.SDateOffset.DeserializeLengthDelimited(stream, instance.Deadline);
                        continue;
                    case 50:
                        // Each occurrence of key 50 adds one element; a list with three entries
                        // arrives as three separate keyed strings.
                        instance.Wathers.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                        continue;
                    case 58:
                        instance.Tags.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                        continue;
                    case 66:
                        // Goes through the Stampguid setter, so the bytes are converted straight
                        // into StampGUID.
                        instance.Stampguid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                        continue;
                    case 74:
                        instance.CustomType = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            // Field 0 is invalid in protobuf, so reading stops with an exception
                            // instead of skipping it.
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                // Fields this class does not know are skipped by wire type, so
                                // older code can read newer data.
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            return instance;
        }

        public static Evvirel.Clashes.SAdvancedAutomationActionCreateIssue DeserializeLengthDelimited(System.IO.Stream stream, Evvirel.Clashes.SAdvancedAutomationActionCreateIssue instance)
        {
            if (instance.Wathers == null)
                instance.Wathers = new System.Collections.Generic.List<string>();
            if (instance.Tags == null)
                instance.Tags = new System.Collections.Generic.List<string>();
            // The varint prefix gives the byte count of the message body; the loop ends only when
            // Position lands exactly on that end.
            long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            long limit = stream.Position + length;
            while (true)
            {
                if(stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();

                    switch (keyByte)
                    {
                        case 8:
                            instance.Fields = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            instance.Stamp = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 26:
                            instance.Assignee = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 32:
                            instance.Prority = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 42:
                            if (instance.Deadline == null)
                                instance.Deadline = Evvirel.Clashes.SDateOffset.DeserializeLengthDelimited(stream);
                            else
                                Evvirel.Clashes.SDateOffset.DeserializeLengthDelimited(stream, instance.Deadline);
                            continue;
                        case 50:
                            instance.Wathers.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                            continue;
                        case 58:
                            instance.Tags.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                            continue;
                        case 66:
                            instance.Stampguid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            continue;
                        case 74:
                            instance.CustomType = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                default:
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                else if(stream.Position == limit)
                {
                    return instance;
                }
                else
                {
                    // Thrown when a field decoded inside the body ran past its declared end,
                    // meaning the prefix is smaller than the data it covers.
                    throw new System.InvalidOperationException("Read past max limit");
                }

            }
        }
        /// <summary>
        /// Like the length-delimited reader, but the caller supplies the byte count and the stream
        /// holds no prefix.
        /// </summary>
        public static Evvirel.Clashes.SAdvancedAutomationActionCreateIssue DeserializeLength(System.IO.Stream stream, int length, Evvirel.Clashes.SAdvancedAutomationActionCreateIssue instance)
        {
            if (instance.Wathers == null)
                instance.Wathers = new System.Collections.Generic.List<string>();
            if (instance.Tags == null)
                instance.Tags = new System.Collections.Generic.List<string>();
            long limit = stream.Position + length;
            while (true)
            {
                if(stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();

                    switch (keyByte)
                    {
                        case 8:
                            instance.Fields = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 18:
                            instance.Stamp = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 26:
                            instance.Assignee = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 32:
                            instance.Prority = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 42:
                            if (instance.Deadline == null)
                                instance.Deadline = Evvirel.Clashes.SDateOffset.DeserializeLengthDelimited(stream);
                            else
                                Evvirel.Clashes.SDateOffset.DeserializeLengthDelimited(stream, instance.Deadline);
                            continue;
                        case 50:
                            instance.Wathers.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                            continue;
                        case 58:
                            instance.Tags.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
                            continue;
                        case 66:
                            instance.Stampguid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                            continue;
                        case 74:
                            instance.CustomType = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                default:
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                            }
                    }
                }
                else if(stream.Position == limit)
                {
                    return instance;
                }
                else
                {
                    throw new System.InvalidOperationException("Read past max limit");
                }

            }
        }

        /// <summary>
        /// Writes fields in number order; unlike the readers, it neither clears nor creates
        /// anything on the instance.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, Evvirel.Clashes.SAdvancedAutomationActionCreateIssue instance)
        {
            stream.WriteByte(8);
            // Casting an int to ulong sign-extends it, so any negative value takes the full
            // ten-byte varint.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.Fields));
            // A null string is left out entirely, while an empty string is still written with a
            // zero length.
            if (instance.Stamp != null)
            {
                stream.WriteByte(18);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (instance.Stamp));
            }
            if (instance.Assignee != null)
            {
                stream.WriteByte(26);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (instance.Assignee));
            }
            stream.WriteByte(32);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.Prority));
            if (instance.Deadline != null)
            {
                stream.WriteByte(42);
                // Serializes Deadline into a pooled buffer first, because its length prefix must
                // come before its bytes.
                using (var msDeadline = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Evvirel.Clashes.SDateOffset.Serialize(msDeadline, instance.Deadline);
                    var lengthDeadline = (uint)msDeadline.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthDeadline);
                    msDeadline.WriteTo(stream);
                }
            }
            // Null lists are skipped, and so are empty ones, because the loop writes nothing for
            // them; both read back as empty lists.
            if (instance.Wathers != null)
            {
                foreach (var element in instance.Wathers)
                {
                    stream.WriteByte(50);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, element);
                }
            }
            if (instance.Tags != null)
            {
                foreach (var element in instance.Tags)
                {
                    stream.WriteByte(58);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, element);
                }
            }
            // Written whenever the property getter returns non-null for the current StampGUID.
            if (instance.Stampguid != null)
            {
                stream.WriteByte(66);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, (instance.Stampguid));
            }
            if (instance.CustomType != null)
            {
                stream.WriteByte(74);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (instance.CustomType));
            }
        }


        /// <summary>
        /// Serializes into a pooled stream and takes a byte array with ToArray before the stream is
        /// disposed.
        /// </summary>
        public static byte[] SerializeToBytes(Evvirel.Clashes.SAdvancedAutomationActionCreateIssue instance)
        {
           using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        Serialize(ms, instance);
                        return ms.ToArray();
                    }

        }
    }
}
