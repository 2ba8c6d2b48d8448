using System;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
using System.IO;

namespace Notifier.protocol
{
    /// <summary>
    /// Holds one repeated field, number 1, whose entries are ObjItem messages, each written as its
    /// own length-delimited sub-message.
    /// </summary>
    public class ObjItemList
    {
        /// <summary>
        /// Entries keep wire order. Each instance-taking Deserialize overload replaces a null list
        /// with an empty one before reading, so a deserialized instance never has null items.
        /// Serialize writes nothing for a null or empty list.
        /// </summary>
        public List<ObjItem> items { get; set; }

        /// <summary>
        /// Merges ObjItemList object to Dictionary or null if original object is null
        /// </summary>
        public Dictionary<int, Obj> toDictionary()
        {
            // A null list yields null rather than an empty dictionary, so callers must tell the
            // two apart; an empty list gives an empty dictionary.
            if (items == null)
            {
                return null;
            }
            // Capacity is preset to the item count. Dictionary.Add throws ArgumentException when
            // two items share a key, so items with keys 3, 7, 3 fail on the third entry instead of
            // keeping the last value.
            var res = new Dictionary<int, Obj>(items.Count);
            foreach (var item in items)
            {
                res.Add(item.key, item.obj);
            }
            return res;
        }

        /// <summary>
        /// Starts with an empty list, whereas the parameterless constructor leaves items null until
        /// a Deserialize call fills it.
        /// </summary>
        public static ObjItemList New()
        {
            return new ObjItemList { items = new List<ObjItem>() };
        }

        /// <summary>
        /// Reads fields until the stream reports end of data, so the stream must hold exactly this
        /// one message and nothing after it.
        /// </summary>
        public static ObjItemList Deserialize(Stream stream)
        {
            var instance = new ObjItemList();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count before the body and stops after that many bytes, leaving the
        /// stream positioned at whatever follows.
        /// </summary>
        public static ObjItemList DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ObjItemList();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes from the current position, for callers that already know the
        /// body size.
        /// </summary>
        public static ObjItemList DeserializeLength(Stream stream, int length)
        {
            var instance = new ObjItemList();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the buffer in a MemoryStream and reads to its end, so the whole array is treated
        /// as one message.
        /// </summary>
        public static ObjItemList Deserialize(byte[] buffer)
        {
            var instance = new ObjItemList();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges into the given instance: items already in its list are kept, and the decoded ones
        /// are appended after them.
        /// </summary>
        public static ObjItemList Deserialize(byte[] buffer, ObjItemList instance)
        {
            using (var ms = new MemoryStream(buffer))
            Deserialize(ms, instance);
            return instance;
        }

        public static ObjItemList Deserialize(Stream stream, ObjItemList instance)
        {
            // The list is created only when absent, so entries from an earlier read survive a
            // merge.
            if (instance.items == null)
                instance.items = new List<ObjItem>();
            while (true)
            {
                // ReadByte returns -1 only at end of stream. Here that is the normal finish,
                // whereas the bounded readers treat it as truncated input.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }
                // 10 is the one-byte key for field 1 with wire type 2 (1 << 3 | 2). Matching it
                // first keeps the common path out of the general key decoder, and each occurrence
                // adds one item.
                if (keyByte == 10)
                {
                    instance.items.Add(ObjItem.DeserializeLengthDelimited(stream));
                    continue;
                }
                // Any other byte begins a key that may span several bytes, so ProtocolParser
                // decodes the rest starting from this first byte.
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                // Field number 0 is never valid, so seeing it means the reader has lost step with
                // the data.
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                switch (key.Field)
                {
                    default:
                        // Unknown field numbers are skipped according to their wire type, so data
                        // with extra fields still decodes.
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            

            return instance;
        }

        public static ObjItemList DeserializeLengthDelimited(Stream stream, ObjItemList instance)
        {
            if (instance.items == null)
                instance.items = new List<ObjItem>();
            // The varint length is turned into an absolute end position by adding the position
            // just after the prefix, so the stream must support Position. A prefix byte 0x05 read
            // at offset 10 leaves Position at 11 and gives a limit of 16.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Landing exactly on limit is success. Being past it means a field ran over this
                // message's declared end, which throws rather than carrying on into the data that
                // follows.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // Inside a bounded body, reaching end of stream before limit means the input was
                // cut short.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                if (keyByte == 10)
                {
                    instance.items.Add(ObjItem.DeserializeLengthDelimited(stream));
                    continue;
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                switch (key.Field)
                {
                    default:
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            

            return instance;
        }     

        public static ObjItemList DeserializeLength(Stream stream, int length, ObjItemList instance)
        {
            if (instance.items == null)
                instance.items = new List<ObjItem>();
            // The body size comes from the caller instead of a prefix, so no bytes are consumed
            // before the loop.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                if (keyByte == 10)
                {
                    instance.items.Add(ObjItem.DeserializeLengthDelimited(stream));
                    continue;
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                switch (key.Field)
                {
                    default:
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            

            return instance;
        }

        /// <summary>
        /// Writes no bytes for a null or empty list, and both decode back as an empty list rather
        /// than null.
        /// </summary>
        public static void Serialize(Stream stream, ObjItemList instance)
        {
            if (instance.items != null)
            {
                foreach (var ix in instance.items)
                {
                    // Each item gets its own field 1 key, because protocol buffers encodes
                    // repeated messages as separate entries rather than one packed block.
                    stream.WriteByte(10);
                    // The item is encoded into a pooled scratch stream first, because its varint
                    // length must come before the body and is only known after encoding.
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        //Write the length and information about it
                        ObjItem.Serialize(ms, ix);
                        uint n = (uint)ms.Length;
                        // The length is a varint. A 300-byte item gives 0xAC 0x02: the low seven
                        // bits 0x2C with the continuation bit set, then 2. The 300 item bytes
                        // follow.
                        ProtocolParser.WriteUInt32(stream, n);
                        ms.WriteTo(stream);
                    }
                }
            }
        }
        
        public static byte[] SerializeToBytes(ObjItemList instance)
        {
            // ToArray copies the pooled buffer before the using block disposes the stream, so the
            // returned array stays valid after the stream is released.
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// An envelope of four optional nested wrapper messages in fields 1 to 4 and an opaque byte
    /// payload in field 5. Any field absent from the wire stays null.
    /// </summary>
    public class Msg
    {
        public ObjInt operation { get; set; }

        public ObjInt returnCode { get; set; }

        public ObjInt eventCode { get; set; }

        public ObjInt64 actorId64 { get; set; }

        /// <summary>
        /// Raw bytes stored as read. A later field 5 replaces the array, so only the last
        /// occurrence is kept.
        /// </summary>
        public byte[] args { get; set; }

        public static Msg Deserialize(Stream stream)
        {
            var instance = new Msg();
            Deserialize(stream, instance);
            return instance;
        }

        public static Msg DeserializeLengthDelimited(Stream stream)
        {
            var instance = new Msg();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static Msg DeserializeLength(Stream stream, int length)
        {
            var instance = new Msg();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static Msg Deserialize(byte[] buffer)
        {
            var instance = new Msg();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static Msg Deserialize(byte[] buffer, Msg instance)
        {
            using (var ms = new MemoryStream(buffer))
            Deserialize(ms, instance);
            return instance;
        }

        public static Msg Deserialize(Stream stream, Msg instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }
                // Keys 10, 18, 26, 34 and 42 are fields 1 to 5, all with wire type 2. Each case
                // continues the loop, so only unmatched bytes reach the general key decoder below.
                switch (keyByte)
                {
                    case 10:
                        // An existing wrapper is filled in place rather than replaced, following
                        // the protocol buffers rule that a repeated embedded message merges into
                        // the earlier one.
                        if (instance.operation == null)
                            instance.operation = ObjInt.DeserializeLengthDelimited(stream);
                        else
                            ObjInt.DeserializeLengthDelimited(stream, instance.operation);
                        continue;
                    case 18:
                        if (instance.returnCode == null)
                            instance.returnCode = ObjInt.DeserializeLengthDelimited(stream);
                        else
                            ObjInt.DeserializeLengthDelimited(stream, instance.returnCode);
                        continue;
                    case 26:
                        if (instance.eventCode == null)
                            instance.eventCode = ObjInt.DeserializeLengthDelimited(stream);
                        else
                            ObjInt.DeserializeLengthDelimited(stream, instance.eventCode);
                        continue;
                    case 34:
                        if (instance.actorId64 == null)
                            instance.actorId64 = ObjInt64.DeserializeLengthDelimited(stream);
                        else
                            ObjInt64.DeserializeLengthDelimited(stream, instance.actorId64);
                        continue;
                    case 42:
                        // The byte field is not merged; a later occurrence overwrites the earlier
                        // array.
                        instance.args = ProtocolParser.ReadBytes(stream);
                        continue;
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                switch (key.Field)
                {
                    default:
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            

            return instance;
        }

        public static Msg DeserializeLengthDelimited(Stream stream, Msg instance)
        {
            // Same field handling as Deserialize, but bounded by the length prefix so a Msg can
            // sit inside a larger message.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        if (instance.operation == null)
                            instance.operation = ObjInt.DeserializeLengthDelimited(stream);
                        else
                            ObjInt.DeserializeLengthDelimited(stream, instance.operation);
                        continue;
                    case 18:
                        if (instance.returnCode == null)
                            instance.returnCode = ObjInt.DeserializeLengthDelimited(stream);
                        else
                            ObjInt.DeserializeLengthDelimited(stream, instance.returnCode);
                        continue;
                    case 26:
                        if (instance.eventCode == null)
                            instance.eventCode = ObjInt.DeserializeLengthDelimited(stream);
                        else
                            ObjInt.DeserializeLengthDelimited(stream, instance.eventCode);
                        continue;
                    case 34:
                        if (instance.actorId64 == null)
                            instance.actorId64 = ObjInt64.DeserializeLengthDelimited(stream);
                        else
                            ObjInt64.DeserializeLengthDelimited(stream, instance.actorId64);
                        continue;
                    case 42:
                        instance.args = ProtocolParser.ReadBytes(stream);
                        continue;
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                switch (key.Field)
                {
                    default:
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            

            return instance;
        }     

        public static Msg DeserializeLength(Stream stream, int length, Msg instance)
        {
            // Bounded by the caller's length, with the same over-read and truncation checks as the
            // prefixed reader.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        if (instance.operation == null)
                            instance.operation = ObjInt.DeserializeLengthDelimited(stream);
                        else
                            ObjInt.DeserializeLengthDelimited(stream, instance.operation);
                        continue;
                    case 18:
                        if (instance.returnCode == null)
                            instance.returnCode = ObjInt.DeserializeLengthDelimited(stream);
                        else
                            ObjInt.DeserializeLengthDelimited(stream, instance.returnCode);
                        continue;
                    case 26:
                        if (instance.eventCode == null)
                            instance.eventCode = ObjInt.DeserializeLengthDelimited(stream);
                        else
                            ObjInt.DeserializeLengthDelimited(stream, instance.eventCode);
                        continue;
                    case 34:
                        if (instance.actorId64 == null)
                            instance.actorId64 = ObjInt64.DeserializeLengthDelimited(stream);
                        else
                            ObjInt64.DeserializeLengthDelimited(stream, instance.actorId64);
                        continue;
                    case 42:
                        instance.args = ProtocolParser.ReadBytes(stream);
                        continue;
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                switch (key.Field)
                {
                    default:
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            

            return instance;
        }

        /// <summary>
        /// Writes fields in number order and omits any that are null. A default Msg therefore
        /// serializes to zero bytes and decodes back with every field null.
        /// </summary>
        public static void Serialize(Stream stream, Msg instance)
        {
            if (instance.operation != null)
            {
                var __instance__ = instance.operation;
                stream.WriteByte(10);
                // Each nested wrapper is encoded into its own pooled scratch stream so its length
                // can be written before its bytes.
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    //Write the length and information about it
                    ObjInt.Serialize(ms, __instance__);
                    uint n = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, n);
                    ms.WriteTo(stream);
                }
            }
            if (instance.returnCode != null)
            {
                var __instance__ = instance.returnCode;
                stream.WriteByte(18);
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    //Write the length and information about it
                    ObjInt.Serialize(ms, __instance__);
                    uint n = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, n);
                    ms.WriteTo(stream);
                }
            }
            if (instance.eventCode != null)
            {
                var __instance__ = instance.eventCode;
                stream.WriteByte(26);
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    //Write the length and information about it
                    ObjInt.Serialize(ms, __instance__);
                    uint n = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, n);
                    ms.WriteTo(stream);
                }
            }
            if (instance.actorId64 != null)
            {
                var __instance__ = instance.actorId64;
                stream.WriteByte(34);
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    //Write the length and information about it
                    ObjInt64.Serialize(ms, __instance__);
                    uint n = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, n);
                    ms.WriteTo(stream);
                }
            }
            if (instance.args != null)
            {
                var __instance__ = instance.args;
                stream.WriteByte(42);
                // WriteBytes writes the length prefix itself, so the raw payload needs no scratch
                // stream.
                ProtocolParser.WriteBytes(stream, __instance__);
            }
            
        }
        
        public static byte[] SerializeToBytes(Msg instance)
        {
            // Encodes into a pooled stream and copies the result out with ToArray before the
            // stream is disposed.
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

	/// <summary>
	/// Carries a format code, a 64-bit hash and a byte payload as fields 1 to 3. The condition
	/// field beside them is not part of the wire encoding.
	/// </summary>
	public class ShareSelection
    {
        /// <summary>
        /// Names the values expected in format. The format property is a plain int, so decoding
        /// accepts any number without checking it against these two members.
        /// </summary>
        public enum Format
        {
            Uncompressed = 0,
            Compressed = 1,
        }
        /// <summary>
        /// No Serialize or Deserialize method here writes or reads this field; it lives only in
        /// memory and is copied by Set.
        /// </summary>
        public vim.SearchProto.SmartSelectionCondition smartSelectionCondition;

        public int format { get; set; }

        public long hash { get; set; }

        public byte[] storage { get; set; }

        /// <summary>
        /// Copies all four members. The storage array is assigned by reference, not cloned, so both
        /// instances then share the same bytes.
        /// </summary>
        public void Set(ShareSelection other)
        {
            this.format = other.format;
            this.hash = other.hash;
            this.storage = other.storage;
            this.smartSelectionCondition = other.smartSelectionCondition;
        }

        public static ShareSelection Deserialize(Stream stream)
        {
            var instance = new ShareSelection();
            Deserialize(stream, instance);
            return instance;
        }

        public static ShareSelection DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ShareSelection();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static ShareSelection DeserializeLength(Stream stream, int length)
        {
            var instance = new ShareSelection();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ShareSelection Deserialize(byte[] buffer)
        {
            var instance = new ShareSelection();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static ShareSelection Deserialize(byte[] buffer, ShareSelection instance)
        {
            using (var ms = new MemoryStream(buffer))
            Deserialize(ms, instance);
            return instance;
        }

        public static ShareSelection Deserialize(Stream stream, ShareSelection instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }
                switch (keyByte)
                {
                    case 8:
                        // Keys 8 and 16 are fields 1 and 2 with wire type 0 (varint). Truncating
                        // the 64-bit value to int reverses the sign extension done when format was
                        // written.
                        instance.format = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        // The hash is reinterpreted bit for bit, so a value written from a
                        // negative long comes back as the same negative long.
                        instance.hash = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        // Key 26 is field 3 with wire type 2; ReadBytes reads its length prefix
                        // and returns a new array that replaces any earlier storage.
                        instance.storage = ProtocolParser.ReadBytes(stream);
                        continue;
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                switch (key.Field)
                {
                    default:
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            

            return instance;
        }

        public static ShareSelection DeserializeLengthDelimited(Stream stream, ShareSelection instance)
        {
            // The prefixed form is what ShareVisualOperation uses to read its nested selection, so
            // this limit marks where the selection ends inside the outer message.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.format = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.hash = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        instance.storage = ProtocolParser.ReadBytes(stream);
                        continue;
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                switch (key.Field)
                {
                    default:
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            

            return instance;
        }     

        public static ShareSelection DeserializeLength(Stream stream, int length, ShareSelection instance)
        {
            // Bounded by a caller-supplied length instead of a prefix; the same limit checks
            // apply.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.format = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.hash = (long)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        instance.storage = ProtocolParser.ReadBytes(stream);
                        continue;
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                switch (key.Field)
                {
                    default:
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            

            return instance;
        }

        public static void Serialize(Stream stream, ShareSelection instance)
        {
            // format and hash are written even when zero, so every encoding has at least four
            // bytes: 8, 0, 16, 0 for a default instance. storage is written only when it is
            // non-null.
            stream.WriteByte(8);
            // Casting a negative int to ulong sign-extends it, so format -1 becomes
            // 0xFFFFFFFFFFFFFFFF and takes ten varint bytes. Reading it back and casting to int
            // restores -1.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
            stream.WriteByte(16);
            // The hash is cast bit for bit, so any negative hash also takes ten bytes on the wire.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.hash);
            if (instance.storage != null)
            {
                var __instance__ = instance.storage;
                stream.WriteByte(26);
                ProtocolParser.WriteBytes(stream, __instance__);
            }
            
        }
        
        public static byte[] SerializeToBytes(ShareSelection instance)
        {
            // The copy out of the pooled stream happens inside the using block, before the stream
            // is released.
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Pairs an op code and a color value, both varints in fields 1 and 2, with an optional nested
    /// selection in field 3.
    /// </summary>
    public class ShareVisualOperation
    {
        public int op { get; set; }

        public int color { get; set; }

        public ShareSelection selection { get; set; }

        public static ShareVisualOperation Deserialize(Stream stream)
        {
            var instance = new ShareVisualOperation();
            Deserialize(stream, instance);
            return instance;
        }

        public static ShareVisualOperation DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ShareVisualOperation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static ShareVisualOperation DeserializeLength(Stream stream, int length)
        {
            var instance = new ShareVisualOperation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static ShareVisualOperation Deserialize(byte[] buffer)
        {
            var instance = new ShareVisualOperation();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static ShareVisualOperation Deserialize(byte[] buffer, ShareVisualOperation instance)
        {
            using (var ms = new MemoryStream(buffer))
            Deserialize(ms, instance);
            return instance;
        }

        public static ShareVisualOperation Deserialize(Stream stream, ShareVisualOperation instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }
                switch (keyByte)
                {
                    case 8:
                        // op and color are read as 64-bit varints and truncated to int, which
                        // matches the sign extension done by Serialize.
                        instance.op = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.color = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        // An existing selection is merged in place. Its format, hash and storage
                        // are overwritten by whatever the new data carries, and its
                        // smartSelectionCondition is left as it was because the wire never
                        // includes it.
                        if (instance.selection == null)
                            instance.selection = ShareSelection.DeserializeLengthDelimited(stream);
                        else
                            ShareSelection.DeserializeLengthDelimited(stream, instance.selection);
                        continue;
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                switch (key.Field)
                {
                    default:
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            

            return instance;
        }

        public static ShareVisualOperation DeserializeLengthDelimited(Stream stream, ShareVisualOperation instance)
        {
            // The limit covers the whole operation, including the nested selection, which checks
            // its own inner limit first.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.op = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.color = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        if (instance.selection == null)
                            instance.selection = ShareSelection.DeserializeLengthDelimited(stream);
                        else
                            ShareSelection.DeserializeLengthDelimited(stream, instance.selection);
                        continue;
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                switch (key.Field)
                {
                    default:
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            

            return instance;
        }     

        public static ShareVisualOperation DeserializeLength(Stream stream, int length, ShareVisualOperation instance)
        {
            // Uses the caller's length as the bound, with the same limit and truncation checks.
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break;
                    else
                        throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.op = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.color = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        if (instance.selection == null)
                            instance.selection = ShareSelection.DeserializeLengthDelimited(stream);
                        else
                            ShareSelection.DeserializeLengthDelimited(stream, instance.selection);
                        continue;
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                switch (key.Field)
                {
                    default:
                        ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            

            return instance;
        }

        public static void Serialize(Stream stream, ShareVisualOperation instance)
        {
            // op and color are always written and selection only when set, so a null selection
            // decodes back as null.
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.op);
            stream.WriteByte(16);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.color);
            if (instance.selection != null)
            {
                var __instance__ = instance.selection;
                stream.WriteByte(26);
                // The selection is pre-encoded to learn its length. Because ShareSelection always
                // writes format and hash, even a default selection yields a four-byte body and a
                // length prefix of 4.
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    //Write the length and information about it
                    ShareSelection.Serialize(ms, __instance__);
                    uint n = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, n);
                    ms.WriteTo(stream);
                }
            }
            
        }
        
        public static byte[] SerializeToBytes(ShareVisualOperation instance)
        {
            // Returns a fresh array copied from the pooled stream, so callers may keep it after
            // the stream is released.
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
