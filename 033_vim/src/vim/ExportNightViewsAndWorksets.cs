/*
 * Reads and writes, in the protocol buffers wire format, a message made of two repeated lists of
 * ExportWorkset and one optional ExportWorkset, using SilentOrbit's ProtocolParser for varints,
 * keys and skipping. Each read path creates or accepts an instance and makes sure both lists
 * exist. It then loops over keys: field 1 appends to views, field 2 appends to worksets, field 3
 * builds or refills current_view, and any other field is skipped. The three read loops differ only
 * in where they stop: at end of stream, at a varint length prefix, or at a length given by the
 * caller. Serialize writes the fields back in the order 1, 2, 3, with each nested message prefixed
 * by its byte length.
 */
namespace vim {
    public class ExportNightViewsAndWorksets {
        /// <summary>
        /// Reads until the stream ends, so the stream must hold only this message from its current
        /// position onward.
        /// </summary>
        public static ExportNightViewsAndWorksets Deserialize(System.IO.Stream stream)
        {
            ExportNightViewsAndWorksets instance = new ExportNightViewsAndWorksets();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Use this when the message is preceded by a varint byte length, as it is when embedded
        /// inside a parent message.
        /// </summary>
        public static ExportNightViewsAndWorksets DeserializeLengthDelimited(System.IO.Stream stream)
        {
            ExportNightViewsAndWorksets instance = new ExportNightViewsAndWorksets();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// length counts bytes from the stream's current Position, so the stream must support
        /// Position.
        /// </summary>
        public static ExportNightViewsAndWorksets DeserializeLength(System.IO.Stream stream, int length)
        {
            ExportNightViewsAndWorksets instance = new ExportNightViewsAndWorksets();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static ExportNightViewsAndWorksets Deserialize(byte[] buffer)
        {
            ExportNightViewsAndWorksets instance = new ExportNightViewsAndWorksets();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Fields read from buffer go into the given instance without clearing it first: list
        /// entries are appended to any already present, and an existing current_view is filled
        /// again rather than replaced.
        /// </summary>
        public static ExportNightViewsAndWorksets Deserialize(byte[] buffer, ExportNightViewsAndWorksets instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static ExportNightViewsAndWorksets Deserialize(System.IO.Stream stream, ExportNightViewsAndWorksets instance)
        {
            // Both lists are created up front, so after any read they are non-null even when the
            // input has no entry for them.
            if(instance.views == null)
                instance.views = new System.Collections.Generic.List<vim.ExportWorkset>();
            if(instance.worksets == null)
                instance.worksets = new System.Collections.Generic.List<vim.ExportWorkset>();
            while (true)
            {
                // ReadByte returns -1 only at end of stream, which is the normal end of an
                // unbounded top-level read.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                // Each single-byte key is the field number times 8 plus wire type 2
                // (length-delimited): 10 is field 1, 18 is field 2, 26 is field 3. Fields up to 15
                // fit a one-byte key, so they are matched before a full key is decoded.
                switch (keyByte)
                {
                    case 10:
                        instance.views.Add(vim.ExportWorkset.DeserializeLengthDelimited(stream));
                        continue;
                    case 18:
                        instance.worksets.Add(vim.ExportWorkset.DeserializeLengthDelimited(stream));
                        continue;
                    // When field 3 occurs more than once, later occurrences are read into the
                    // existing current_view instead of creating a new object.
                    case 26:
                        if (instance.current_view == null)
                            instance.current_view = vim.ExportWorkset.DeserializeLengthDelimited(stream);
                        else
                            vim.ExportWorkset.DeserializeLengthDelimited(stream, instance.current_view);
                        continue;
                    default:
                        // Any other byte may be the start of a multi-byte varint key, so ReadKey
                        // decodes the rest before the field number is checked.
                        SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                // Field number 0 is never valid in the wire format, so it signals
                                // corrupt or misaligned input.
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                // Unknown fields are skipped according to their wire type, so
                                // input carrying extra fields still reads.
                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            return instance;
        }
        
        public static ExportNightViewsAndWorksets DeserializeLengthDelimited(System.IO.Stream stream, ExportNightViewsAndWorksets instance)
        {
            if(instance.views == null)
                instance.views = new System.Collections.Generic.List<vim.ExportWorkset>();
            if(instance.worksets == null)
                instance.worksets = new System.Collections.Generic.List<vim.ExportWorkset>();
            // The prefix gives the body length, and adding the current position turns it into an
            // absolute end offset. For example, a prefix of 12 that leaves Position at 40 gives a
            // limit of 52.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while(true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    // Running out of bytes before reaching limit means the input was cut short.
                    // Here this is an error, unlike in the unbounded Deserialize.
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.views.Add(vim.ExportWorkset.DeserializeLengthDelimited(stream));
                            continue;
                        case 18:
                            instance.worksets.Add(vim.ExportWorkset.DeserializeLengthDelimited(stream));
                            continue;
                        case 26:
                            if (instance.current_view == null)
                                instance.current_view = vim.ExportWorkset.DeserializeLengthDelimited(stream);
                            else
                                vim.ExportWorkset.DeserializeLengthDelimited(stream, instance.current_view);
                            continue;
                        default:
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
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
                else
                {
                    // Landing exactly on limit is the only clean stop. Ending past it means a
                    // nested read crossed the declared length.
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
            }
            return instance;
        }
        
        public static ExportNightViewsAndWorksets DeserializeLength(System.IO.Stream stream, int length, ExportNightViewsAndWorksets instance)
        {
            if(instance.views == null)
                instance.views = new System.Collections.Generic.List<vim.ExportWorkset>();
            if(instance.worksets == null)
                instance.worksets = new System.Collections.Generic.List<vim.ExportWorkset>();
            // This is the same bounded loop as DeserializeLengthDelimited, except that the caller
            // supplies the length instead of a prefix being read.
            long limit = stream.Position + length;
            while(true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.views.Add(vim.ExportWorkset.DeserializeLengthDelimited(stream));
                            continue;
                        case 18:
                            instance.worksets.Add(vim.ExportWorkset.DeserializeLengthDelimited(stream));
                            continue;
                        case 26:
                            if (instance.current_view == null)
                                instance.current_view = vim.ExportWorkset.DeserializeLengthDelimited(stream);
                            else
                                vim.ExportWorkset.DeserializeLengthDelimited(stream, instance.current_view);
                            continue;
                        default:
                            SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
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
                else
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
            }
            return instance;
        }
        
        /// <summary>
        /// Null lists, empty lists and a null current_view all write nothing. A reader using a
        /// fresh instance then gets empty lists and a null current_view.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, ExportNightViewsAndWorksets instance)
        {
            if(instance.views != null)
            {
                foreach (vim.ExportWorkset item in instance.views)
                {
                    stream.WriteByte(10);
                    // Each item is first serialized into a pooled memory stream, because its byte
                    // length must be written before its bytes.
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        vim.ExportWorkset.Serialize(ms, item);
                        uint size = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
                        ms.WriteTo(stream);
                    }
                }
            }
            if(instance.worksets != null)
            {
                foreach (vim.ExportWorkset item in instance.worksets)
                {
                    // Field 2 uses the same length-prefixed layout under key 18.
                    stream.WriteByte(18);
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        vim.ExportWorkset.Serialize(ms, item);
                        uint size = (uint)ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
                        ms.WriteTo(stream);
                    }
                }
            }
            if(instance.current_view != null)
            {
                // Key 26 marks field 3, which is written at most once.
                stream.WriteByte(26);
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    vim.ExportWorkset.Serialize(ms, instance.current_view);
                    uint size = (uint)ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
                    ms.WriteTo(stream);
                }
            }
        }
        
        /// <summary>
        /// Serializes into a pooled stream and copies its contents out with ToArray, so the
        /// returned array stays usable after the stream is disposed.
        /// </summary>
        public static byte[] SerializeToBytes(vim.ExportNightViewsAndWorksets instance)
        {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                vim.ExportNightViewsAndWorksets.Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        
        /// <summary>
        /// Field 1. The read methods append to this list and never clear it.
        /// </summary>
        public System.Collections.Generic.List<vim.ExportWorkset> views { get; set; }
        
        /// <summary>
        /// Field 2. It has the same append-only read behaviour as views.
        /// </summary>
        public System.Collections.Generic.List<vim.ExportWorkset> worksets { get; set; }
        
        /// <summary>
        /// Field 3. It stays null when the input lacks it, and Serialize skips it while it is null.
        /// </summary>
        public vim.ExportWorkset current_view { get; set; }
    }
    
}
