/*
 * Reads and writes a protocol-buffers message and several nested messages with the SilentOrbit
 * ProtocolParser helpers. Each type offers the same family of entry points. The whole-stream and
 * byte-array overloads read tags until the stream ends. The length-prefixed and fixed-length
 * overloads compute an absolute end position and hand off to a private ReadUntil loop, which must
 * stop exactly on that position. Serialize writes fields in ascending field-number order, and
 * nested messages are first written into a pooled memory stream so their byte length can be
 * written ahead of the body. ShareClashes holds ClashV50 entries, while ClashesV70, ClashV70 and
 * ClashV70Item form a separate chain that ShareClashes' own fields do not reference.
 */
using System.IO;

namespace Notifier.protocol
{
	public class ShareClashes
	{
		/// <summary>
		/// Repeated field 4. Every deserialize path creates the list when it is null and then
		/// appends to it, so reading into an existing instance adds to the entries it already
		/// holds.
		/// </summary>
		public System.Collections.Generic.List<ClashV50> clashesV50;

		/// <summary>
		/// Field 1, carried as a varint. Serialize casts it to ulong, so a negative value is
		/// sign-extended to ten bytes, and the (int) cast on reading truncates it back: -1 becomes
		/// 0xFFFFFFFFFFFFFFFF on the wire and returns as -1.
		/// </summary>
		public int format { get; set; }

		/// <summary>
		/// Field 2, also a varint. The long-to-ulong cast and the cast back keep all 64 bits, so
		/// any value round-trips unchanged.
		/// </summary>
		public long hash { get; set; }

		/// <summary>
		/// Field 3, length-prefixed bytes. It stays null when absent on input, and a null value is
		/// not written at all.
		/// </summary>
		public byte[] storage { get; set; }

		/// <summary>
		/// Field 5, a varint with the same int/ulong cast pair as format, so negative values also
		/// survive a round trip.
		/// </summary>
		public int clashIndex { get; set; }

		public bool refIsOpague { get; set; }

		/// <summary>
		/// Reads until the stream reports end of stream, so the stream must contain this one
		/// message and nothing after it.
		/// </summary>
		public static ShareClashes Deserialize(System.IO.Stream stream)
		{
			var instance = new ShareClashes();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Expects a varint byte count before the message body, which bounds the read and leaves
		/// the stream positioned after this message.
		/// </summary>
		public static ShareClashes DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new ShareClashes();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// Reads exactly length bytes from the current position, so the stream must support
		/// Position.
		/// </summary>
		public static ShareClashes DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new ShareClashes();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ShareClashes Deserialize(byte[] buffer)
		{
			var instance = new ShareClashes();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills the given instance instead of a fresh one: scalar fields present in the buffer
		/// overwrite existing values, and clashesV50 entries are appended.
		/// </summary>
		public static ShareClashes Deserialize(byte[] buffer, ShareClashes instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ShareClashes Deserialize(System.IO.Stream stream, ShareClashes instance)
		{
			// The list is created even when the input holds no field 4, so a parsed instance never
			// has a null clashesV50.
			if (instance.clashesV50 == null)
				instance.clashesV50 = new System.Collections.Generic.List<ClashV50>();
			while (true)
			{
				// Each loop turn starts at a tag byte. End of stream is treated as the normal exit
				// only here, between fields.
				int b = stream.ReadByte();
				if (b == -1)
					break;
				// Cases match whole single-byte tags, computed as field number times eight plus
				// wire type. 8, 16, 40 and 48 are varint fields 1, 2, 5 and 6; 26 and 34 are
				// length-delimited fields 3 and 4.
				switch (b)
				{
					case 8:
						instance.format = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.hash = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						instance.storage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
						continue;
					case 34:
						// Each entry carries its own length prefix, which the nested reader turns
						// into a bound, so entries can't run into each other.
						instance.clashesV50.Add(ClashV50.DeserializeLengthDelimited(stream));
						continue;
					case 40:
						instance.clashIndex = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 48:
						instance.refIsOpague = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					default:
						{
							// Any other byte, including the first byte of a multi-byte tag, is
							// decoded as a full key and its value is skipped, so unknown fields
							// are passed over instead of failing the read.
							SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
							// Field number 0 is never valid in the wire format, so it signals
							// corrupt or misaligned input.
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
						}
				}
			}
			return instance;
		}

		public static ShareClashes DeserializeLengthDelimited(System.IO.Stream stream, ShareClashes instance)
		{
			// The prefix counts the bytes after itself. If it reads 12 and the stream is then at
			// position 40, the message ends at 52.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			return ReadUntil(stream, limit, instance);
		}

		public static ShareClashes DeserializeLength(System.IO.Stream stream, int length, ShareClashes instance)
		{
			long limit = stream.Position + length;
			return ReadUntil(stream, limit, instance);
		}

		/// <summary>
		/// Shared loop for the bounded reads. The limit is an absolute stream position, not a count
		/// of bytes left.
		/// </summary>
		static ShareClashes ReadUntil(System.IO.Stream stream, long limit, ShareClashes instance)
		{
			if (instance.clashesV50 == null)
				instance.clashesV50 = new System.Collections.Generic.List<ClashV50>();
			while (true)
			{
				// Landing exactly on the limit ends the message. Being past it means a field's
				// value ran across the boundary, which is reported as an error instead of being
				// accepted.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}
				int b = stream.ReadByte();
				// Unlike the unbounded reader, end of stream before the limit is an error, because
				// the declared length promised more bytes.
				if (b == -1)
					throw new System.IO.EndOfStreamException();
				switch (b)
				{
					case 8:
						instance.format = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.hash = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						instance.storage = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
						continue;
					case 34:
						instance.clashesV50.Add(ClashV50.DeserializeLengthDelimited(stream));
						continue;
					case 40:
						instance.clashIndex = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 48:
						instance.refIsOpague = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					default:
						{
							SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
							if (key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
						}
				}
			}
			return instance;
		}

		/// <summary>
		/// Writes format and hash even when they are zero, then storage, each clash, clashIndex and
		/// refIsOpague, in field order 1 to 6.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, ShareClashes instance)
		{
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.format);
			stream.WriteByte(16);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.hash);
			var storageVar = instance.storage;
			if (storageVar != null)
			{
				stream.WriteByte(26);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, storageVar);
			}
			if (instance.clashesV50 != null)
			{
				foreach (var i in instance.clashesV50)
				{
					stream.WriteByte(34);
					// Each entry is serialized into a pooled buffer first, because its length must
					// be written before its bytes. Disposing the buffer returns it to the pool.
					using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						ClashV50.Serialize(ms, i);
						// The length is written with WriteUInt32 to match the ReadUInt32 used when
						// reading it back.
						uint length = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						ms.WriteTo(stream);
					}
				}
			}
			stream.WriteByte(40);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.clashIndex);
			stream.WriteByte(48);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.refIsOpague);
		}

		/// <summary>
		/// Returns an array copy of the pooled stream's contents, so the result stays valid after
		/// the stream is disposed.
		/// </summary>
		public static byte[] SerializeToBytes(ShareClashes instance)
		{
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Named values 0 to 3. Nothing in this file converts the int format field to or from this
		/// enum.
		/// </summary>
		public enum Format
		{
			None = 0,
			Clashes = 1,
			RClashes = 2,
			RClashesCompressed = 3
		}

		/// <summary>
		/// A value type, so the nested Deserialize overloads take it by ref to fill the caller's
		/// variable, and each returned value is a separate copy.
		/// </summary>
		public struct ClashV50
		{
			public bool IsRedFirst { get; set; }

			public bool IsRedSecond { get; set; }

			/// <summary>
			/// Both booleans start false from default and stay false unless their tags appear.
			/// </summary>
			public static ClashV50 Deserialize(System.IO.Stream stream)
			{
				var instance = default(ClashV50);
				Deserialize(stream, ref instance);
				return instance;
			}

			public static ClashV50 DeserializeLengthDelimited(System.IO.Stream stream)
			{
				var instance = default(ClashV50);
				DeserializeLengthDelimited(stream, ref instance);
				return instance;
			}

			public static ClashV50 DeserializeLength(System.IO.Stream stream, int length)
			{
				var instance = default(ClashV50);
				DeserializeLength(stream, length, ref instance);
				return instance;
			}

			public static ClashV50 Deserialize(byte[] buffer)
			{
				var instance = default(ClashV50);
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}

			public static ClashV50 Deserialize(byte[] buffer, ref ClashV50 instance)
			{
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}

			public static ClashV50 Deserialize(System.IO.Stream stream, ref ClashV50 instance)
			{
				while (true)
				{
					int b = stream.ReadByte();
					if (b == -1)
						break;
					switch (b)
					{
						// Tag 8 is field 1 and tag 16 is field 2, both varint booleans. Anything
						// else is skipped by the default branch.
						case 8:
							instance.IsRedFirst = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						case 16:
							instance.IsRedSecond = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						default:
							{
								SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
								if (key.Field == 0)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
							}
					}
				}
				return instance;
			}

			public static ClashV50 DeserializeLengthDelimited(System.IO.Stream stream, ref ClashV50 instance)
			{
				// Same bound as the outer message: the prefix value plus the position after the
				// prefix gives the absolute end.
				long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				return ReadUntil(stream, limit, ref instance);
			}

			public static ClashV50 DeserializeLength(System.IO.Stream stream, int length, ref ClashV50 instance)
			{
				long limit = stream.Position + length;
				return ReadUntil(stream, limit, ref instance);
			}

			static ClashV50 ReadUntil(System.IO.Stream stream, long limit, ref ClashV50 instance)
			{
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						throw new System.InvalidOperationException("Read past max limit");
					}
					int b = stream.ReadByte();
					if (b == -1)
						throw new System.IO.EndOfStreamException();
					switch (b)
					{
						case 8:
							instance.IsRedFirst = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						case 16:
							instance.IsRedSecond = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						default:
							{
								SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
								if (key.Field == 0)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
							}
					}
				}
				return instance;
			}

			/// <summary>
			/// Both booleans are always written, false included, so each serialized entry is four
			/// bytes: two tag bytes and two one-byte values.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, ClashV50 instance)
			{
				stream.WriteByte(8);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.IsRedFirst);
				stream.WriteByte(16);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.IsRedSecond);
			}

			public static byte[] SerializeToBytes(ClashV50 instance)
			{
				using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}

		/// <summary>
		/// A value type holding two unsigned ids and a packed float list. Copying it copies the
		/// reference to center, so both copies share one list.
		/// </summary>
		public struct ClashV70Item
		{
			/// <summary>
			/// Field 1 as an unsigned varint, read and written without any cast.
			/// </summary>
			public ulong sceneBindUniqueId { get; set; }

			public ulong evvirelId { get; set; }

			/// <summary>
			/// Field 3, packed: one length-prefixed run of 4-byte floats instead of one tag per
			/// element.
			/// </summary>
			public System.Collections.Generic.List<float> center { get; set; }

			public static ClashV70Item Deserialize(System.IO.Stream stream)
			{
				var instance = default(ClashV70Item);
				Deserialize(stream, ref instance);
				return instance;
			}

			public static ClashV70Item DeserializeLengthDelimited(System.IO.Stream stream)
			{
				var instance = default(ClashV70Item);
				DeserializeLengthDelimited(stream, ref instance);
				return instance;
			}

			public static ClashV70Item DeserializeLength(System.IO.Stream stream, int length)
			{
				var instance = default(ClashV70Item);
				DeserializeLength(stream, length, ref instance);
				return instance;
			}

			public static ClashV70Item Deserialize(byte[] buffer)
			{
				var instance = default(ClashV70Item);
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}

			public static ClashV70Item Deserialize(byte[] buffer, ref ClashV70Item instance)
			{
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}

			public static ClashV70Item Deserialize(System.IO.Stream stream, ref ClashV70Item instance)
			{
				// The list is created before reading because the packed case appends to it
				// directly.
				if (instance.center == null)
					instance.center = new System.Collections.Generic.List<float>();
				while (true)
				{
					int b = stream.ReadByte();
					if (b == -1)
						break;
					switch (b)
					{
						case 8:
							instance.sceneBindUniqueId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 16:
							instance.evvirelId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 26:
							{
								// The whole packed run is read as one byte block, then floats are
								// taken from it until it is used up. A second field 3 on input
								// appends further values after the first run.
								using (var ms = new System.IO.MemoryStream(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream)))
								{
									while (ms.Position < ms.Length)
									{
										instance.center.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(ms));
									}
								}
								continue;
							}
						default:
							{
								SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
								if (key.Field == 0)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
							}
					}
				}
				return instance;
			}

			public static ClashV70Item DeserializeLengthDelimited(System.IO.Stream stream, ref ClashV70Item instance)
			{
				// The list is created here because ReadUntil assumes it already exists.
				if (instance.center == null)
					instance.center = new System.Collections.Generic.List<float>();
				long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				return ReadUntil(stream, limit, ref instance);
			}

			public static ClashV70Item DeserializeLength(System.IO.Stream stream, int length, ref ClashV70Item instance)
			{
				if (instance.center == null)
					instance.center = new System.Collections.Generic.List<float>();
				long limit = stream.Position + length;
				return ReadUntil(stream, limit, ref instance);
			}

			static ClashV70Item ReadUntil(System.IO.Stream stream, long limit, ref ClashV70Item instance)
			{
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						throw new System.InvalidOperationException("Read past max limit");
					}
					int b = stream.ReadByte();
					if (b == -1)
						throw new System.IO.EndOfStreamException();
					switch (b)
					{
						case 8:
							instance.sceneBindUniqueId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 16:
							instance.evvirelId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 26:
							{
								using (var ms = new System.IO.MemoryStream(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream)))
								{
									while (ms.Position < ms.Length)
									{
										instance.center.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(ms));
									}
								}
								continue;
							}
						default:
							{
								SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
								if (key.Field == 0)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
							}
					}
				}
				return instance;
			}

			public static void Serialize(System.IO.Stream stream, ClashV70Item instance)
			{
				stream.WriteByte(8);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, instance.sceneBindUniqueId);
				stream.WriteByte(16);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, instance.evvirelId);
				var centerVar = instance.center;
				// A null list writes nothing, while an empty list writes tag 26 with length 0,
				// which reads back as an empty list.
				if (centerVar != null)
				{
					stream.WriteByte(26);
					// The length is four bytes per float, matching how the reader consumes the
					// block: three values give a prefix of 12 followed by 12 bytes.
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, 4u * (uint)centerVar.Count);
					foreach (var i in centerVar)
					{
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, i);
					}
				}
			}

			public static byte[] SerializeToBytes(ClashV70Item instance)
			{
				using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}

		/// <summary>
		/// A value type whose items list is a reference, so copies of one ClashV70 share the same
		/// list.
		/// </summary>
		public struct ClashV70
		{
			/// <summary>
			/// Repeated field 3 of length-prefixed ClashV70Item entries. It is created by each
			/// deserialize path and appended to.
			/// </summary>
			public System.Collections.Generic.List<ClashV70Item> items;

			/// <summary>
			/// Field 1 as a varint with the int/ulong cast pair, so negative values round-trip.
			/// </summary>
			public int color { get; set; }

			public bool isOpaque { get; set; }

			public static ClashV70 Deserialize(System.IO.Stream stream)
			{
				var instance = default(ClashV70);
				Deserialize(stream, ref instance);
				return instance;
			}

			public static ClashV70 DeserializeLengthDelimited(System.IO.Stream stream)
			{
				var instance = default(ClashV70);
				DeserializeLengthDelimited(stream, ref instance);
				return instance;
			}

			public static ClashV70 DeserializeLength(System.IO.Stream stream, int length)
			{
				var instance = default(ClashV70);
				DeserializeLength(stream, length, ref instance);
				return instance;
			}

			public static ClashV70 Deserialize(byte[] buffer)
			{
				var instance = default(ClashV70);
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}

			public static ClashV70 Deserialize(byte[] buffer, ref ClashV70 instance)
			{
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, ref instance);
				return instance;
			}

			public static ClashV70 Deserialize(System.IO.Stream stream, ref ClashV70 instance)
			{
				if (instance.items == null)
					instance.items = new System.Collections.Generic.List<ClashV70Item>();
				while (true)
				{
					int b = stream.ReadByte();
					if (b == -1)
						break;
					switch (b)
					{
						case 8:
							instance.color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 16:
							instance.isOpaque = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						case 26:
							// Each item is bounded by its own length prefix, so a malformed item
							// raises an error instead of consuming the following fields.
							instance.items.Add(ClashV70Item.DeserializeLengthDelimited(stream));
							continue;
						default:
							{
								SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
								if (key.Field == 0)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
							}
					}
				}
				return instance;
			}

			public static ClashV70 DeserializeLengthDelimited(System.IO.Stream stream, ref ClashV70 instance)
			{
				// The list is created before ReadUntil runs, because that loop appends without
				// checking for null.
				if (instance.items == null)
					instance.items = new System.Collections.Generic.List<ClashV70Item>();
				long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				return ReadUntil(stream, limit, ref instance);
			}

			public static ClashV70 DeserializeLength(System.IO.Stream stream, int length, ref ClashV70 instance)
			{
				if (instance.items == null)
					instance.items = new System.Collections.Generic.List<ClashV70Item>();
				long limit = stream.Position + length;
				return ReadUntil(stream, limit, ref instance);
			}

			static ClashV70 ReadUntil(System.IO.Stream stream, long limit, ref ClashV70 instance)
			{
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						throw new System.InvalidOperationException("Read past max limit");
					}
					int b = stream.ReadByte();
					if (b == -1)
						throw new System.IO.EndOfStreamException();
					switch (b)
					{
						case 8:
							instance.color = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 16:
							instance.isOpaque = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
							continue;
						case 26:
							instance.items.Add(ClashV70Item.DeserializeLengthDelimited(stream));
							continue;
						default:
							{
								SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
								if (key.Field == 0)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
							}
					}
				}
				return instance;
			}

			/// <summary>
			/// Writes color and isOpaque unconditionally, then each item with a length prefix. With
			/// a null items list, only the two scalars are written.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, ClashV70 instance)
			{
				stream.WriteByte(8);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.color);
				stream.WriteByte(16);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.isOpaque);
				if (instance.items != null)
				{
					foreach (var i in instance.items)
					{
						stream.WriteByte(26);
						// The item is buffered so its byte count is known before it is copied out
						// after the prefix.
						using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
						{
							ClashV70Item.Serialize(ms, i);
							uint length = (uint)ms.Length;
							SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
							ms.WriteTo(stream);
						}
					}
				}
			}

			public static byte[] SerializeToBytes(ClashV70 instance)
			{
				using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}

		/// <summary>
		/// A reference type wrapping a single repeated field 1 of ClashV70 messages.
		/// </summary>
		public class ClashesV70
		{
			public System.Collections.Generic.List<ClashV70> items;

			public static ClashesV70 Deserialize(System.IO.Stream stream)
			{
				var instance = new ClashesV70();
				Deserialize(stream, instance);
				return instance;
			}

			public static ClashesV70 DeserializeLengthDelimited(System.IO.Stream stream)
			{
				var instance = new ClashesV70();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static ClashesV70 DeserializeLength(System.IO.Stream stream, int length)
			{
				var instance = new ClashesV70();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static ClashesV70 Deserialize(byte[] buffer)
			{
				var instance = new ClashesV70();
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static ClashesV70 Deserialize(byte[] buffer, ClashesV70 instance)
			{
				using (var ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static ClashesV70 Deserialize(System.IO.Stream stream, ClashesV70 instance)
			{
				if (instance.items == null)
					instance.items = new System.Collections.Generic.List<ClashV70>();
				while (true)
				{
					int b = stream.ReadByte();
					if (b == -1)
						break;
					// Tag 10 is field 1 with wire type 2. With only one known field, a single
					// comparison takes the place of a switch.
					if (b == 10)
					{
						instance.items.Add(ClashV70.DeserializeLengthDelimited(stream));
						continue;
					}
					// Every other tag is skipped as an unknown field, and field 0 is rejected.
					SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
					if (key.Field == 0)
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
				}
				return instance;
			}

			public static ClashesV70 DeserializeLengthDelimited(System.IO.Stream stream, ClashesV70 instance)
			{
				if (instance.items == null)
					instance.items = new System.Collections.Generic.List<ClashV70>();
				// The prefix value plus the position after the prefix gives the absolute end, as
				// in the other bounded readers.
				long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				return ReadUntil(stream, limit, instance);
			}

			public static ClashesV70 DeserializeLength(System.IO.Stream stream, int length, ClashesV70 instance)
			{
				if (instance.items == null)
					instance.items = new System.Collections.Generic.List<ClashV70>();
				long limit = stream.Position + length;
				return ReadUntil(stream, limit, instance);
			}

			static ClashesV70 ReadUntil(System.IO.Stream stream, long limit, ClashesV70 instance)
			{
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						throw new System.InvalidOperationException("Read past max limit");
					}
					int b = stream.ReadByte();
					if (b == -1)
						throw new System.IO.EndOfStreamException();
					if (b == 10)
					{
						instance.items.Add(ClashV70.DeserializeLengthDelimited(stream));
						continue;
					}
					SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)b, stream);
					if (key.Field == 0)
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
				}
				return instance;
			}

			/// <summary>
			/// A null or empty items list writes zero bytes, which deserializes back to an instance
			/// with an empty list.
			/// </summary>
			public static void Serialize(System.IO.Stream stream, ClashesV70 instance)
			{
				if (instance.items != null)
				{
					foreach (var i in instance.items)
					{
						stream.WriteByte(10);
						using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
						{
							ClashV70.Serialize(ms, i);
							// The length prefix is taken from the buffered bytes, so it always
							// matches what WriteTo copies out.
							uint length = (uint)ms.Length;
							SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
							ms.WriteTo(stream);
						}
					}
				}
			}

			public static byte[] SerializeToBytes(ClashesV70 instance)
			{
				using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}
	}
}
