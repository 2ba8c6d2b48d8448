/*
 * Reads and writes the protocol-buffer form of an automation condition, made of two integer codes
 * and a repeated list of search-set references. Every Deserialize overload fills a fresh or by-ref
 * struct through one of three loops, which differ only in where reading stops: end of stream,
 * varint length prefix, or caller-given length. Each loop first makes sure the SearchSets list
 * exists and then appends one reference per field-3 entry. Serialize always writes both integers
 * and writes each list element as a length-prefixed nested message. SerializeToBytes wraps
 * Serialize to return a byte array.
 */
#pragma warning disable CS1591, CS0612, CS3021, IDE1006, CA1069, RCS1085

namespace Evvirel.Clashes
{
    /// <summary>
    /// A struct, so a copy is only updated by the overloads that take it by ref; the list field is
    /// still a reference shared between copies.
    /// </summary>
    public struct SAdvancedAutomationCondition
    {
        /// <summary>
        /// The backing fields are hidden from the debugger so that only the properties show up; the
        /// getters are readonly and do not change the struct.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        int _LogicalOP;
        /// <summary>
        /// Field 1, a varint, written on every call to Serialize.
        /// </summary>
        public int LogicalOP
        {
            readonly get => _LogicalOP;
            set => _LogicalOP = value;
        }
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        int _AdvancedAutomationCondition;
        /// <summary>
        /// Field 2, a varint, also written every time, even when zero.
        /// </summary>
        public int AdvancedAutomationCondition
        {
            readonly get => _AdvancedAutomationCondition;
            set => _AdvancedAutomationCondition = value;
        }
        /// <summary>
        /// Field 3, repeated nested messages. It is null on a default struct until a Deserialize
        /// call creates it.
        /// </summary>
        public System.Collections.Generic.List<Evvirel.Clashes.SSearchSetRef> SearchSets;

        public static Evvirel.Clashes.SAdvancedAutomationCondition Deserialize(System.IO.Stream stream)
        {
            var instance = new Evvirel.Clashes.SAdvancedAutomationCondition();
            Deserialize(stream, ref instance);
            return instance;
        }

        public static Evvirel.Clashes.SAdvancedAutomationCondition DeserializeLengthDelimited(System.IO.Stream stream)
        {
            var instance = new Evvirel.Clashes.SAdvancedAutomationCondition();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        public static Evvirel.Clashes.SAdvancedAutomationCondition DeserializeLength(System.IO.Stream stream, int length)
        {
            var instance = new Evvirel.Clashes.SAdvancedAutomationCondition();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }



        public static Evvirel.Clashes.SAdvancedAutomationCondition Deserialize(byte[] buffer)
        {
            var instance = new Evvirel.Clashes.SAdvancedAutomationCondition();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        public static Evvirel.Clashes.SAdvancedAutomationCondition Deserialize(byte[] buffer, ref Evvirel.Clashes.SAdvancedAutomationCondition instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }
        /// <summary>
        /// Reads to the end of the stream, so the stream must hold only this message.
        /// </summary>
        public static Evvirel.Clashes.SAdvancedAutomationCondition Deserialize(System.IO.Stream stream, ref Evvirel.Clashes.SAdvancedAutomationCondition instance)
        {
            // Creating the list only when it is null means a reused instance keeps its earlier
            // references and gains new ones.
            if (instance.SearchSets == null)
                instance.SearchSets = new System.Collections.Generic.List<Evvirel.Clashes.SSearchSetRef>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    // Key 8 is field 1 varint and key 16 is field 2 varint; each later occurrence
                    // overwrites the earlier value.
                    case 8:
                        // The 64-bit varint is cast to int, which brings back negative values
                        // written by Serialize's sign-extending cast.
                        instance.LogicalOP = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.AdvancedAutomationCondition = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
                    // Key 26 is field 3 length-delimited; each occurrence decodes one reference
                    // with its own length prefix and appends it.
                    case 26:
                        instance.SearchSets.Add(Evvirel.Clashes.SSearchSetRef.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                // Field number 0 is never valid, so the stream is treated as
                                // corrupt.
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                // Unknown fields are skipped according to their wire type rather
                                // than rejected.
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            return instance;
        }

        /// <summary>
        /// The message body is bounded by a varint length that comes before it; the loop must end
        /// exactly on that boundary.
        /// </summary>
        public static Evvirel.Clashes.SAdvancedAutomationCondition DeserializeLengthDelimited(System.IO.Stream stream, ref Evvirel.Clashes.SAdvancedAutomationCondition instance)
        {
            if (instance.SearchSets == null)
                instance.SearchSets = new System.Collections.Generic.List<Evvirel.Clashes.SSearchSetRef>();
            long length = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            // Example: a prefix of 9 with Position 3 afterwards gives limit 12; a field that ends
            // at 13 triggers the past-limit exception.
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
                            instance.LogicalOP = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 16:
                            instance.AdvancedAutomationCondition = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 26:
                            instance.SearchSets.Add(Evvirel.Clashes.SSearchSetRef.DeserializeLengthDelimited(stream));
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
        /// Same bounded loop, with the byte count supplied by the caller instead of read from the
        /// stream.
        /// </summary>
        public static Evvirel.Clashes.SAdvancedAutomationCondition DeserializeLength(System.IO.Stream stream, int length, ref Evvirel.Clashes.SAdvancedAutomationCondition instance)
        {
            if (instance.SearchSets == null)
                instance.SearchSets = new System.Collections.Generic.List<Evvirel.Clashes.SSearchSetRef>();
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
                            instance.LogicalOP = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 16:
                            instance.AdvancedAutomationCondition = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;
                        case 26:
                            instance.SearchSets.Add(Evvirel.Clashes.SSearchSetRef.DeserializeLengthDelimited(stream));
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
        /// Writes fields in number order; the two integers go out unconditionally, so even a
        /// default struct produces four bytes.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, Evvirel.Clashes.SAdvancedAutomationCondition instance)
        {
            stream.WriteByte(8);
            // A negative int is sign-extended by the ulong cast and therefore encoded as a
            // ten-byte varint.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.LogicalOP));
            stream.WriteByte(16);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, ((ulong)instance.AdvancedAutomationCondition));
            // A null list writes nothing, and so does an empty one; either reads back as an empty
            // list.
            if (instance.SearchSets != null)
            {
                foreach (var element in instance.SearchSets)
                {
                    stream.WriteByte(26);
                    // Each reference is serialized into its own pooled buffer, so that its byte
                    // length can be written before its contents.
                    using (var msSearchSets = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        Evvirel.Clashes.SSearchSetRef.Serialize(msSearchSets, element);
                        var lengthSearchSets = (uint)msSearchSets.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, lengthSearchSets);
                        msSearchSets.WriteTo(stream);
                    }
                }
            }
        }


        /// <summary>
        /// Serializes into a pooled stream and returns the bytes read out with ToArray before that
        /// stream is disposed.
        /// </summary>
        public static byte[] SerializeToBytes(Evvirel.Clashes.SAdvancedAutomationCondition instance)
        {
           using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        Serialize(ms, instance);
                        return ms.ToArray();
                    }

        }
    }
}
