/*
 * Reads and writes small messages in the protocol buffers wire format through the SilentOrbit
 * ProtocolParser helpers: a clock offset record, an editor code, a list of strings, and single
 * int, bool and float arguments. Every type uses the same pattern. Factory overloads create an
 * instance and pass it to an overload that fills a given instance. That overload runs one of three
 * read loops: until end of stream, until a varint length prefix has been consumed, or until a byte
 * count given by the caller has been consumed. Each loop matches the known single-byte field keys
 * directly and hands any other key to ProtocolParser to decode and skip. Serialize writes the
 * fields without a length prefix, and SerializeToBytes runs it over a stream from ProtocolParser's
 * stream manager and returns the bytes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace DorviLin
{	
	/// <summary>
	/// Holds a double (field 1, fixed 64-bit), a timestamp (field 2, varint) and a string (field 3,
	/// length-delimited). The key bytes 9, 16 and 26 used below are (field &lt;&lt; 3) | wire type
	/// for exactly these three fields.
	/// </summary>
	public class MsgClockOffset
	{
		public double offset { get; set; }

        /// <summary>
        /// Travels on the wire as raw Ticks. DateTime(long) rebuilds it with Kind Unspecified, so a
        /// Utc or Local marking does not survive a round trip.
        /// </summary>
        public DateTime updated { get; set; }

        /// <summary>
        /// Stays null on a fresh instance unless field 3 is read, and Serialize omits field 3
        /// entirely when it is null.
        /// </summary>
        public string ntp_host { get; set; }
		
		/// <summary>
		/// Reads up to the end of the stream, so the stream must hold this message and nothing
		/// after it.
		/// </summary>
		public static MsgClockOffset Deserialize(Stream stream)
		{
			var instance = new MsgClockOffset();
			Deserialize(stream, instance);
			return instance;
		}
        
        /// <summary>
        /// Expects a varint byte count in front of the body. Serialize on its own does not write
        /// that prefix, so its output fits the other overloads.
        /// </summary>
        public static MsgClockOffset DeserializeLengthDelimited(Stream stream)
        {
            MsgClockOffset instance = new MsgClockOffset();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads exactly length bytes from the current position, for a message whose size is
        /// already known from an enclosing record.
        /// </summary>
        public static MsgClockOffset DeserializeLength(Stream stream, int length)
        {
            MsgClockOffset instance = new MsgClockOffset();
            DeserializeLength(stream, length, instance);
            return instance;
        }
       
        /// <summary>
        /// The whole buffer is taken as one message, and the wrapping MemoryStream is disposed once
        /// reading ends.
        /// </summary>
        public static MsgClockOffset Deserialize(byte[] buffer)
        {
            MsgClockOffset instance = new MsgClockOffset();
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Fills the given instance rather than a new one, so fields that are absent from the
        /// buffer keep the values the instance already had.
        /// </summary>
        public static MsgClockOffset Deserialize(byte[] buffer, MsgClockOffset instance)
        {
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads key by key until ReadByte returns -1. End of stream between fields is the normal
        /// exit, and the instance is returned as filled so far.
        /// </summary>
        public static MsgClockOffset Deserialize(Stream stream, MsgClockOffset instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }
                // Only single-byte keys are matched here. A known field that arrives with a
                // different wire type produces a different key byte, so it falls to the default
                // branch and is skipped instead of read.
                switch (keyByte)
                {
                    // 9 = field 1, wire type 1: eight fixed bytes read as a double.
                    case 9:
                        instance.offset = ProtocolParser.ReadDouble(stream);
                        continue;
                    // 16 = field 2, wire type 0: a varint of ticks. The ulong is cast to long, and
                    // the DateTime constructor throws if the result lies outside the valid tick
                    // range.
                    case 16:
                        instance.updated = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                        continue;
                    // 26 = field 3, wire type 2: a length-prefixed string.
                    case 26:
                        instance.ntp_host = ProtocolParser.ReadString(stream);
                        continue;
                    // Any other key, including the multi-byte keys of field numbers above 15, is
                    // decoded in full by ReadKey from this first byte plus the bytes that follow
                    // it.
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        // Field number 0 is never valid in the wire format, so it means the reader
                        // is misaligned or the data is corrupt, and parsing stops with an
                        // exception.
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        // Skips the unknown field's payload according to its wire type, so the
                        // loop resumes at the next key.
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        
        /// <summary>
        /// The limit is absolute. Example: a prefix of 5 at position 10 leaves Position at 11 once
        /// the prefix is read, so the loop stops at 16. Position must be supported, so non-seekable
        /// streams cannot be used here.
        /// </summary>
        public static MsgClockOffset DeserializeLengthDelimited(Stream stream, MsgClockOffset instance)
        {
            long length = ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (stream.Position < length)
            {
                int keyByte = stream.ReadByte();
                // Unlike the unbounded loop, running out of data before the limit is an error
                // here.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 9:
                        instance.offset = ProtocolParser.ReadDouble(stream);
                        continue;
                    case 16:
                        instance.updated = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 26:
                        instance.ntp_host = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // A field whose payload crosses the limit leaves Position past it. This check turns
            // that case into an exception instead of returning a message that has swallowed bytes
            // belonging to whatever follows.
            if(stream.Position != length)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        /// <summary>
        /// Same loop with the limit taken from the argument. A length of 0 reads nothing. A
        /// negative length puts the limit behind Position, skips the loop and then fails the final
        /// check.
        /// </summary>
        public static MsgClockOffset DeserializeLength(Stream stream, int length, MsgClockOffset instance)
        {
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 9:
                        instance.offset = ProtocolParser.ReadDouble(stream);
                        continue;
                    case 16:
                        instance.updated = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 26:
                        instance.ntp_host = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
		
		/// <summary>
		/// Always writes offset and updated, even when they are zero, so a reader always receives
		/// fields 1 and 2. No length prefix is written.
		/// </summary>
		public static void Serialize(Stream stream, MsgClockOffset instance)
		{
            stream.WriteByte(9);
            ProtocolParser.WriteDouble(stream, instance.offset);
            stream.WriteByte(16);
            // Ticks is never negative for a DateTime, so the cast to ulong keeps the value
            // unchanged, and the readers reverse it with a cast to long.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.updated.Ticks);
            if (instance.ntp_host != null)
            {
                stream.WriteByte(26);
                ProtocolParser.WriteString(stream, instance.ntp_host);
            }
		}
		
		/// <summary>
		/// The array is taken inside the using block, before the stream from the manager is
		/// disposed.
		/// </summary>
		public static byte[] SerializeToBytes(MsgClockOffset instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	
	/// <summary>
	/// Carries a single enum code as varint field 1 under key byte 8.
	/// </summary>
	public class MsgEditor
	{
        public enum Code
        {
            Unknown = 0,
        }
		/// <summary>
		/// The readers cast any varint straight into this enum, so code can hold a number that has
		/// no named member.
		/// </summary>
		public Code code { get; set; }
		public enum Result
        {
            Unknown = 0,
        }
		
		public static MsgEditor Deserialize(Stream stream)
		{
			var instance = new MsgEditor();
			Deserialize(stream, instance);
			return instance;
		}
        
        public static MsgEditor DeserializeLengthDelimited(Stream stream)
        {
            MsgEditor instance = new MsgEditor();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static MsgEditor DeserializeLength(Stream stream, int length)
        {
            MsgEditor instance = new MsgEditor();
            DeserializeLength(stream, length, instance);
            return instance;
        }
       
        public static MsgEditor Deserialize(byte[] buffer)
        {
            MsgEditor instance = new MsgEditor();
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static MsgEditor Deserialize(byte[] buffer, MsgEditor instance)
        {
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Resets code to Unknown before reading. A reused instance whose data lacks field 1
        /// therefore reports Unknown instead of its previous code. The other types here do not
        /// reset their fields this way.
        /// </summary>
        public static MsgEditor Deserialize(Stream stream, MsgEditor instance)
        {
            instance.code = Code.Unknown;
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
                        // 8 = field 1, wire type 0: the varint is cast to the enum without any
                        // range check.
                        instance.code = (Code)ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        
        /// <summary>
        /// The reset happens before the prefix is read, so it applies even if reading the prefix
        /// throws.
        /// </summary>
        public static MsgEditor DeserializeLengthDelimited(Stream stream, MsgEditor instance)
        {
            instance.code = Code.Unknown;
            long length = ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (stream.Position < length)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.code = (Code)ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Rejects a field that overran the prefixed length, as in the other length-bounded
            // readers.
            if(stream.Position != length)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static MsgEditor DeserializeLength(Stream stream, int length, MsgEditor instance)
        {
            // Resets the code here as well, so all three readers treat a missing field 1 the same
            // way.
            instance.code = Code.Unknown;
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.code = (Code)ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
		
		/// <summary>
		/// The code is always written, even when it is Unknown: the default encodes as the two
		/// bytes 0x08 0x00.
		/// </summary>
		public static void Serialize(Stream stream, MsgEditor instance)
		{
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
		}
		
		/// <summary>
		/// Produces the unprefixed form, which pairs with Deserialize(byte[]) rather than the
		/// length-delimited reader.
		/// </summary>
		public static byte[] SerializeToBytes(MsgEditor instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	
	/// <summary>
	/// A repeated string field 1. Each element is its own occurrence of key byte 10 followed by a
	/// length-prefixed string.
	/// </summary>
	public class MsgStrings
	{
        /// <summary>
        /// The readers create the list when it is null, so after any read it is non-null even if
        /// the data held no elements.
        /// </summary>
        public List<string> list { get; set; }
		
		public static MsgStrings Deserialize(Stream stream)
		{
			var instance = new MsgStrings();
			Deserialize(stream, instance);
			return instance;
		}
        
        public static MsgStrings DeserializeLengthDelimited(Stream stream)
        {
            MsgStrings instance = new MsgStrings();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static MsgStrings DeserializeLength(Stream stream, int length)
        {
            MsgStrings instance = new MsgStrings();
            DeserializeLength(stream, length, instance);
            return instance;
        }
       
        public static MsgStrings Deserialize(byte[] buffer)
        {
            MsgStrings instance = new MsgStrings();
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static MsgStrings Deserialize(byte[] buffer, MsgStrings instance)
        {
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Appends to an existing list instead of replacing it, so filling a reused instance
        /// accumulates the elements of every read.
        /// </summary>
        public static MsgStrings Deserialize(Stream stream, MsgStrings instance)
        {
            if(instance.list == null)
                instance.list = new List<string>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }
                switch (keyByte)
                {
                    case 10:
                        // 10 = field 1, wire type 2. Each occurrence adds one element, in stream
                        // order, and duplicates are kept.
                        instance.list.Add(ProtocolParser.ReadString(stream));
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        
        public static MsgStrings DeserializeLengthDelimited(Stream stream, MsgStrings instance)
        {
            // Same creation rule as the unbounded reader, done before the prefix is read so the
            // list exists even if the prefix read throws.
            if(instance.list == null)
                instance.list = new List<string>();
            long length = ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (stream.Position < length)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.list.Add(ProtocolParser.ReadString(stream));
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if(stream.Position != length)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static MsgStrings DeserializeLength(Stream stream, int length, MsgStrings instance)
        {
            // An empty length still yields an empty, non-null list.
            if(instance.list == null)
                instance.list = new List<string>();
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.list.Add(ProtocolParser.ReadString(stream));
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
		
		/// <summary>
		/// A null list writes nothing, and an empty list also writes nothing. Either one reads back
		/// as an empty list, not null.
		/// </summary>
		public static void Serialize(Stream stream, MsgStrings instance)
		{
            if (instance.list != null)
            {
                foreach (var item in instance.list)
                {
                    // Example: a list of two strings writes key 10 and a string twice. The readers
                    // rebuild the same two elements in the same order.
                    stream.WriteByte(10);
                    ProtocolParser.WriteString(stream, item);
                    
                }
            }
		}
		
		public static byte[] SerializeToBytes(MsgStrings instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// Wraps one int as varint field 1. FromInt, the constructors and ToBytes are shortcuts over
	/// the static members.
	/// </summary>
	public class MsgArgInt
	{
        public static MsgArgInt FromInt(int value)
        {
            return new MsgArgInt() { val = value };
        }

		public int val { get; set; }
		public MsgArgInt() { }
		public MsgArgInt(int val) { this.val = val; }

        /// <summary>
        /// Gives the same bytes as SerializeToBytes(this), with no length prefix.
        /// </summary>
        public byte[] ToBytes()
        {
            return SerializeToBytes(this);
        }

        public static MsgArgInt Deserialize(Stream stream)
		{
			var instance = new MsgArgInt();
			Deserialize(stream, instance);
			return instance;
		}
        
        public static MsgArgInt DeserializeLengthDelimited(Stream stream)
        {
            MsgArgInt instance = new MsgArgInt();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static MsgArgInt DeserializeLength(Stream stream, int length)
        {
            MsgArgInt instance = new MsgArgInt();
            DeserializeLength(stream, length, instance);
            return instance;
        }
       
        public static MsgArgInt Deserialize(byte[] buffer)
        {
            MsgArgInt instance = new MsgArgInt();
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static MsgArgInt Deserialize(byte[] buffer, MsgArgInt instance)
        {
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// A missing field 1 leaves val as it was, which is 0 on a new instance.
        /// </summary>
        public static MsgArgInt Deserialize(Stream stream, MsgArgInt instance)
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
                        // Keeps only the low 32 bits of the 64-bit varint in the default unchecked
                        // context. This restores negative values that Serialize sign-extended.
                        instance.val = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        
        public static MsgArgInt DeserializeLengthDelimited(Stream stream, MsgArgInt instance)
        {
            // The prefix is read as an unsigned 32-bit varint and widened to long before the
            // current Position is added.
            long length = ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (stream.Position < length)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.val = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if(stream.Position != length)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static MsgArgInt DeserializeLength(Stream stream, int length, MsgArgInt instance)
        {
            // Same limit arithmetic as DeserializeLength on the other types; the final check below
            // rejects any overrun.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.val = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
		
		/// <summary>
		/// Always writes field 1, even for 0.
		/// </summary>
		public static void Serialize(Stream stream, MsgArgInt instance)
		{
            stream.WriteByte(8);
            // Negative values are sign-extended by the cast: -1 becomes 0xFFFFFFFFFFFFFFFF and
            // takes ten varint bytes. Reading it back truncates to 0xFFFFFFFF, which is -1 again.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.val);
		}
		
		public static byte[] SerializeToBytes(MsgArgInt instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// Wraps one bool as varint field 1. Serialize always writes it, so false is encoded explicitly
	/// rather than left out.
	/// </summary>
	public class MsgArgBool
	{
        public static MsgArgBool FromBool(bool value)
        {
            return new MsgArgBool() { val = value };
        }

        public bool val { get; set; }
        public MsgArgBool() { }
        public MsgArgBool(bool val) { this.val = val; }

        /// <summary>
        /// Gives the same bytes as SerializeToBytes(this), with no length prefix.
        /// </summary>
        public byte[] ToBytes()
        {
            return SerializeToBytes(this);
        }

        public static MsgArgBool Deserialize(Stream stream)
        {
            var instance = new MsgArgBool();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static MsgArgBool DeserializeLengthDelimited(Stream stream)
        {
            MsgArgBool instance = new MsgArgBool();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static MsgArgBool DeserializeLength(Stream stream, int length)
        {
            MsgArgBool instance = new MsgArgBool();
            DeserializeLength(stream, length, instance);
            return instance;
        }
       
        public static MsgArgBool Deserialize(byte[] buffer)
        {
            MsgArgBool instance = new MsgArgBool();
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static MsgArgBool Deserialize(byte[] buffer, MsgArgBool instance)
        {
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// As with the other types, a missing field leaves val unchanged, so a reused instance
        /// keeps its previous value.
        /// </summary>
        public static MsgArgBool Deserialize(Stream stream, MsgArgBool instance)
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
                        // 8 = field 1, wire type 0: ProtocolParser.ReadBool decodes the varint.
                        instance.val = ProtocolParser.ReadBool(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        
        public static MsgArgBool DeserializeLengthDelimited(Stream stream, MsgArgBool instance)
        {
            // Reads the varint length prefix; the loop then stops once Position reaches the start
            // of the body plus that count.
            long length = ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (stream.Position < length)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.val = ProtocolParser.ReadBool(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if(stream.Position != length)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static MsgArgBool DeserializeLength(Stream stream, int length, MsgArgBool instance)
        {
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 8:
                        instance.val = ProtocolParser.ReadBool(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
		
		/// <summary>
		/// Writes key byte 8 followed by the varint from WriteBool, with no length prefix.
		/// </summary>
		public static void Serialize(Stream stream, MsgArgBool instance)
		{
            stream.WriteByte(8);
            ProtocolParser.WriteBool(stream, instance.val);
		}
		
		public static byte[] SerializeToBytes(MsgArgBool instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// Wraps one float as field 1 with wire type 5, four fixed bytes. Key byte 13 = (1 &lt;&lt; 3)
	/// | 5.
	/// </summary>
	public class MsgArgFloat
	{
		public float val { get; set; }
		
		public static MsgArgFloat Deserialize(Stream stream)
		{
			var instance = new MsgArgFloat();
			Deserialize(stream, instance);
			return instance;
		}
        
        public static MsgArgFloat DeserializeLengthDelimited(Stream stream)
        {
            MsgArgFloat instance = new MsgArgFloat();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static MsgArgFloat DeserializeLength(Stream stream, int length)
        {
            MsgArgFloat instance = new MsgArgFloat();
            DeserializeLength(stream, length, instance);
            return instance;
        }
       
        public static MsgArgFloat Deserialize(byte[] buffer)
        {
            MsgArgFloat instance = new MsgArgFloat();
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static MsgArgFloat Deserialize(byte[] buffer, MsgArgFloat instance)
        {
            using(var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// A missing field leaves val unchanged, which is 0 on a new instance.
        /// </summary>
        public static MsgArgFloat Deserialize(Stream stream, MsgArgFloat instance)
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
                    case 13:
                        // 13 = field 1, wire type 5: four fixed bytes read as a float.
                        instance.val = ProtocolParser.ReadFloat(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            return instance;
        }
        
        public static MsgArgFloat DeserializeLengthDelimited(Stream stream, MsgArgFloat instance)
        {
            // As in the other types, the prefix is consumed before the limit is fixed, so the
            // limit counts only the body bytes.
            long length = ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while (stream.Position < length)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 13:
                        instance.val = ProtocolParser.ReadFloat(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if(stream.Position != length)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static MsgArgFloat DeserializeLength(Stream stream, int length, MsgArgFloat instance)
        {
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 13:
                        instance.val = ProtocolParser.ReadFloat(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Throws when the four-byte float read crossed the given limit, for example with a
            // length of 3 that cuts the value short.
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
		
		/// <summary>
		/// Writes the key and then four fixed bytes, so every value takes five bytes whatever it
		/// is.
		/// </summary>
		public static void Serialize(Stream stream, MsgArgFloat instance)
		{
            stream.WriteByte(13);
            ProtocolParser.WriteFloat(stream, instance.val);
		}
		
		/// <summary>
		/// Returns the unprefixed form. Deserialize(byte[]) reads it directly, and
		/// DeserializeLength needs a length of 5.
		/// </summary>
		public static byte[] SerializeToBytes(MsgArgFloat instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
