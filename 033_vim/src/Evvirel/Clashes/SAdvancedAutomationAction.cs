/*
 * Reads and writes a protocol-buffer message whose only content is one optional nested
 * create-issue message, stored as field 1. The public Deserialize overloads for a stream or a byte
 * array fill a fresh or caller-supplied struct and funnel into one of three read loops. Those
 * loops differ only in where reading stops: at end of stream, after a varint length prefix, or
 * after a length the caller passes in. Each loop merges field 1 into any nested object already
 * present and skips unknown fields. Serialize writes field 1 only when it is set, and
 * SerializeToBytes wraps Serialize to produce a byte array.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006, CA1069, RCS1085

namespace Evvirel.Clashes
{
    /// <summary>
    /// Being a struct, a copy passed by value is not updated by reads, which is why the in-place
    /// overloads take the instance by ref.
    /// </summary>
    public struct SAdvancedAutomationAction
    {
        /// <summary>
        /// Field 1, encoded as a length-delimited nested message; a null value is simply left out
        /// when serializing.
        /// </summary>
        public Evvirel.Clashes.SAdvancedAutomationActionCreateIssue? CreateIssue { get; set; }

        /// <summary>
        /// Starts from a default struct, so CreateIssue is null unless the stream contains field 1;
        /// reads until the stream is exhausted.
        /// </summary>
        public static Evvirel.Clashes.SAdvancedAutomationAction Deserialize(System.IO.Stream stream)
        {
            var instance = new Evvirel.Clashes.SAdvancedAutomationAction();
            Deserialize(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count in front of the message and stops after exactly that many
        /// bytes.
        /// </summary>
        public static Evvirel.Clashes.SAdvancedAutomationAction DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new Evvirel.Clashes.SAdvancedAutomationAction();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes from the current position, with no prefix in the stream.
        /// </summary>
        public static Evvirel.Clashes.SAdvancedAutomationAction DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new Evvirel.Clashes.SAdvancedAutomationAction();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }



        /// <summary>
        /// The MemoryStream covers the whole buffer, so every byte of it is taken as part of this
        /// message.
        /// </summary>
        public static Evvirel.Clashes.SAdvancedAutomationAction Deserialize(byte[] buffer)
        {
            var instance = new Evvirel.Clashes.SAdvancedAutomationAction();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Merges the buffer into the caller's struct and also returns the updated copy.
        /// </summary>
        public static Evvirel.Clashes.SAdvancedAutomationAction Deserialize(byte[] buffer, ref Evvirel.Clashes.SAdvancedAutomationAction instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }
        /// <summary>
        /// Reads until ReadByte returns -1, so this fits a stream holding a single message and
        /// nothing after it.
        /// </summary>
        public static Evvirel.Clashes.SAdvancedAutomationAction Deserialize(System.IO.Stream stream, ref Evvirel.Clashes.SAdvancedAutomationAction instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    // Key byte 10 is field 1 with wire type 2 (1 << 3 | 2), so the one-byte fast
                    // path is enough here.
                    case 10:
                        // When the object already exists, the nested bytes are merged into it
                        // rather than replacing it, so a repeated field 1 adds to the earlier
                        // values.
                        if (instance.CreateIssue == null)
                            instance.CreateIssue = Evvirel.Clashes.SAdvancedAutomationActionCreateIssue.DeserializeLengthDelimited(stream);
                        else
                            Evvirel.Clashes.SAdvancedAutomationActionCreateIssue.DeserializeLengthDelimited(stream, instance.CreateIssue);
                        continue;
                    default:
                        // Any other first byte may start a multi-byte varint key, so ReadKey
                        // finishes decoding it before the field number is checked.
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            // Field number 0 cannot occur in valid protobuf data, so it is treated
                            // as corruption rather than skipped.
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                // Unknown fields are consumed according to their wire type and
                                // dropped, so data from a newer schema still parses.
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            return instance;
        }

        public static Evvirel.Clashes.SAdvancedAutomationAction DeserializeLengthDelimited(System.IO.Stream stream, ref Evvirel.Clashes.SAdvancedAutomationAction instance)
        {
            // The stream must support Position, because the end of the message is found by
            // comparing positions.
            long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            // Example: a prefix of 12 read so that Position is 5 gives limit 17, and the loop
            // returns when Position reaches exactly 17.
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
                        case 10:
                            if (instance.CreateIssue == null)
                                instance.CreateIssue = Evvirel.Clashes.SAdvancedAutomationActionCreateIssue.DeserializeLengthDelimited(stream);
                            else
                                Evvirel.Clashes.SAdvancedAutomationActionCreateIssue.DeserializeLengthDelimited(stream, instance.CreateIssue);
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
                    // Reached when a field decoded inside the message ran past its declared end,
                    // meaning the length prefix and the contents disagree.
                    throw new System.InvalidOperationException("Read past max limit");
                }

            }
        }
        /// <summary>
        /// Same loop as the length-delimited reader, but the caller has already read or knows the
        /// byte count.
        /// </summary>
        public static Evvirel.Clashes.SAdvancedAutomationAction DeserializeLength(System.IO.Stream stream, int length, ref Evvirel.Clashes.SAdvancedAutomationAction instance)
        {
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
                        case 10:
                            if (instance.CreateIssue == null)
                                instance.CreateIssue = Evvirel.Clashes.SAdvancedAutomationActionCreateIssue.DeserializeLengthDelimited(stream);
                            else
                                Evvirel.Clashes.SAdvancedAutomationActionCreateIssue.DeserializeLengthDelimited(stream, instance.CreateIssue);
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
        /// Nothing at all is written when CreateIssue is null, so an empty struct serializes to
        /// zero bytes.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, Evvirel.Clashes.SAdvancedAutomationAction instance)
        {
            var CreateIssue = instance.CreateIssue;
            if (CreateIssue != null)
            {
                stream.WriteByte(10);
                // The nested message is first written into a pooled buffer so that its length is
                // known before the length prefix has to be written.
                using (var msCreateIssue = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Evvirel.Clashes.SAdvancedAutomationActionCreateIssue.Serialize(msCreateIssue, CreateIssue);
                    var lengthCreateIssue = (uint)msCreateIssue.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthCreateIssue);
                    msCreateIssue.WriteTo(stream);
                }
            }
        }


        /// <summary>
        /// The bytes are taken with ToArray inside the using block, before the pooled stream is
        /// disposed.
        /// </summary>
        public static byte[] SerializeToBytes(Evvirel.Clashes.SAdvancedAutomationAction instance)
        {
           using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        Serialize(ms, instance);
                        return ms.ToArray();
                    }

        }
    }
}
