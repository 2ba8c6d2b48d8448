/*
 * Converts a 128-bit identifier, held as two 64-bit halves, to and from protocol-buffer bytes, raw
 * 16-byte arrays and System.Guid. Decoding reads one tag at a time until the input ends or a
 * length limit is reached. The short Deserialize overloads start from a zeroed value and call the
 * ref overloads, which do the work. Byte conversion puts lo in bytes 0–7 and hi in bytes 8–15,
 * least significant byte first. Two static counters, shared by every instance, record how often
 * the code converts to and from System.Guid.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using System.Text.Json;

namespace vimexp
{	
		public struct Guid : IEquatable<Guid>
	{
		/// <summary>
		/// Bumped by each implicit conversion from System.Guid; num_converts_to is bumped by each
		/// ToGuid call, and ToString calls ToGuid.
		/// </summary>
		public static int num_converts = 0;
		public static int num_converts_to = 0;
		/// <summary>
		/// Both halves are zero, so Empty.IsEmpty() is true and Empty equals default(Guid).
		/// </summary>
		public static readonly Guid Empty = new Guid();
		public ulong lo { get; set; } // Field ID: 1
		public ulong hi { get; set; } // Field ID: 2
		/// <summary>
		/// Reads tags until ReadByte returns -1, so the stream must hold only this message. A field
		/// missing from the input keeps its default of zero.
		/// </summary>
		public static vimexp.Guid Deserialize(Stream stream)
		{vimexp.Guid instance = default(vimexp.Guid);
			Deserialize(stream, ref instance);
			return instance;
		}
		
		public static vimexp.Guid DeserializeLengthDelimited(Stream stream)
		{vimexp.Guid instance = default(vimexp.Guid);
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static vimexp.Guid DeserializeLength(Stream stream, int length)
		{vimexp.Guid instance = default(vimexp.Guid);
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static vimexp.Guid Deserialize(byte[] buffer)
		{vimexp.Guid instance = default(vimexp.Guid);
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		
		public static vimexp.Guid Deserialize(byte[] buffer, ref vimexp.Guid instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Fields missing from the input keep the values instance already holds. If a field appears
		/// twice, the last value read is the one kept.
		/// </summary>
		public static vimexp.Guid Deserialize(Stream stream, ref vimexp.Guid instance)
		{
			while(true)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					break;
				switch (keyByte)
				{
					// 9 is the one-byte key (1 << 3) | 1, meaning field 1 with the fixed64 wire
					// type. 17 is (2 << 3) | 1, field 2 with the same type.
					case 9:
						instance.lo = ProtocolParser.ReadFixed64(stream);
						continue;
					case 17:
						instance.hi = ProtocolParser.ReadFixed64(stream);
						continue;
					default: 
						// Any other first byte may begin a multi-byte varint key, so ReadKey
						// decodes the whole key. Field 0 is rejected as corrupt input, and any
						// other unknown field is skipped, so extra fields do not cause an error.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;		}
	

	
		public static vimexp.Guid DeserializeLengthDelimited(Stream stream, ref vimexp.Guid instance)
		{
			// The varint length prefix counts bytes after itself. Adding the current Position
			// turns it into an absolute end offset, so the stream must report Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
			{
				// Stopping exactly at limit is the normal end. A field whose value runs past limit
				// means the prefix and the content disagree.
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 9:
						instance.lo = ProtocolParser.ReadFixed64(stream);
						continue;
					case 17:
						instance.hi = ProtocolParser.ReadFixed64(stream);
						continue;
					default: 
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;		}


		public static vimexp.Guid DeserializeLength(Stream stream, int length, ref vimexp.Guid instance)
		{
			// Works like the length-delimited form, except the caller passes the byte count and no
			// prefix is read.
			long limit = stream.Position + length;
			while(true)
			{
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 9:
						instance.lo = ProtocolParser.ReadFixed64(stream);
						continue;
					case 17:
						instance.hi = ProtocolParser.ReadFixed64(stream);
						continue;
					default: 
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;		}

	
		/// <summary>
		/// Writes both fields even when they are zero, so the output is always 18 bytes: two keys
		/// of 1 byte and two values of 8 bytes.
		/// </summary>
		public static void Serialize(Stream stream, vimexp.Guid instance)
		{
			stream.WriteByte(9);
			ProtocolParser.WriteFixed64(stream, instance.lo);
			stream.WriteByte(17);
			ProtocolParser.WriteFixed64(stream, instance.hi);
		}
		
		public static byte[] SerializeToBytes(vimexp.Guid instance)
		{
			using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				vimexp.Guid.Serialize(ms, instance);
				// ToArray copies the bytes out before the using block disposes the stream, so the
				// returned array stays valid.
				return ms.ToArray();
			}
		}
		public Guid(ulong lo, ulong hi = 0) : this() {
			this.hi = hi;
			this.lo = lo;
		}
		/// <summary>
		/// Needs at least 16 bytes: bytes 0–7 become lo and bytes 8–15 become hi. BitConverter
		/// throws if the array is too short.
		/// </summary>
		public Guid(byte[] bytes) : this() {
			hi = BitConverter.ToUInt64(bytes,8);
			lo = BitConverter.ToUInt64(bytes,0);
		}
		/// <summary>
		/// Writes least significant byte first. For example, lo = 0x0102 gives result[0] = 0x02 and
		/// result[1] = 0x01.
		/// </summary>
		public byte[] ToByteArray() {
			var result = new byte[16];
			var v = hi;
			for (int i = 8; i < 16; ++i)
			{
				result[i] = (byte)v;
				v >>= 8;
			}
			v = lo;
			for (int i = 0; i < 8; ++i)
			{
				result[i] = (byte)v;
				v >>= 8;
			}
			return result;
		}

		public static Guid NewGuid() => new Guid(System.Guid.NewGuid().ToByteArray());

		public static implicit operator vimexp.Guid(System.Guid data) {
			num_converts++;
			return new vimexp.Guid(data.ToByteArray());
		}
		public static bool operator == (Guid a, Guid b) { return a.lo == b.lo && a.hi == b.hi; }
		public static bool operator != (Guid a, Guid b) { return a.lo != b.lo || a.hi != b.hi; }

		public override string ToString()
		{
			// The text is produced by System.Guid, so it matches the System.Guid formatting of the
			// same 16 bytes.
			return ToGuid().ToString();
		}

		public bool IsEmpty() {
			return lo == 0 && hi == 0;
		}
        public bool Equals(Guid other) {
			return other == this;
		}
        public override bool Equals(object other) {
			if (other is Guid it)
				return Equals(it);
			return false;
		}

		public override int GetHashCode() {
			unchecked {
				// Unchecked, so the multiply-and-add may wrap around without throwing. Equal
				// values hash the same because both halves go in, in a fixed order.
				var hash = 23;
				hash = (hash * 31) + hi.GetHashCode ();
				hash = (hash * 31) + lo.GetHashCode ();
				return hash;
			}
		}

		public System.Guid ToGuid() { 
			num_converts_to++;
			return new System.Guid(ToByteArray());
		}
	}
}
