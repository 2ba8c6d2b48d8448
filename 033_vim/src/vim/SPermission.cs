/*
 * Holds three yes/no grants, one each for a marker's author, its assignee and any user, and maps
 * them to protobuf fields 1 to 3, each a varint boolean. Because this is a struct it is copied by
 * value, so the stream deserializers take the target by ref to fill the caller's copy and also
 * return it. Values can also be built from a bit mask with From. Default grants author and
 * assigned but not user.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.IO;
using ralveto.scene;

namespace vim
{
	[Serializable]
	public struct SPermission
	{ 
		[Hidden, System.Text.Json.Serialization.JsonIgnore]
		public static SPermission Default { get => new SPermission() { author = true, assigned = true, user = false }; }

		public bool author { get; set; }

		public bool assigned { get; set; }

		public bool user { get; set; }

		/// <summary>
		/// Bit 0 grants author, bit 1 assigned and bit 2 user, and higher bits are ignored. For
		/// example, From(5) gives author and user true and assigned false, and From(0) denies all
		/// three.
		/// </summary>
		public static SPermission From(int value) => new SPermission()
		{
			author = (value & 1) != 0,
			assigned = (value & 2) != 0,
			user = (value & 4) != 0
		};

		public static SPermission Deserialize(System.IO.Stream stream)
		{
			var instance = new SPermission();
			Deserialize(stream, ref instance);
			return instance;
		}

		public static SPermission DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new SPermission();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static SPermission DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new SPermission();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static SPermission Deserialize(byte[] buffer)
		{
			var instance = new SPermission();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		public static SPermission Deserialize(byte[] buffer, ref SPermission instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Reads to the end of the stream. A field that appears twice keeps its last value, and a
		/// field that is absent leaves the instance's current value untouched.
		/// </summary>
		public static SPermission Deserialize(System.IO.Stream stream, ref SPermission instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Key bytes 8, 16 and 24 are fields 1, 2 and 3 with wire type 0 (varint), each
					// being field << 3.
					case 8:
						instance.author = ProtocolParser.ReadBool(stream);
						continue;
					case 16:
						instance.assigned = ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.user = ProtocolParser.ReadBool(stream);
						continue;
					default:
						{
							// Unknown fields are skipped whole, so data carrying extra fields
							// still loads. A key with field number 0 can only come from corrupt or
							// misaligned bytes.
							var key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									ProtocolParser.SkipKey(stream, key);
									break;
							}
							break;
						}
				}
			}

			return instance;
		}

		public static SPermission DeserializeLengthDelimited(System.IO.Stream stream, ref SPermission instance)
		{
			// The end offset is the prefix value plus Position after the prefix. For example, a
			// prefix of 6 that leaves Position at 10 stops at 16, exactly three key-plus-bool
			// pairs.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.author = ProtocolParser.ReadBool(stream);
						continue;
					case 16:
						instance.assigned = ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.user = ProtocolParser.ReadBool(stream);
						continue;
					default:
						{
							var key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									ProtocolParser.SkipKey(stream, key);
									break;
							}
							break;
						}
				}
			}
			// Fails when the last field read crossed the end instead of landing on it.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		public static SPermission DeserializeLength(System.IO.Stream stream, int length, ref SPermission instance)
		{
			// The caller has already consumed any prefix, and length bytes from the current
			// Position belong to this value.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.author = ProtocolParser.ReadBool(stream);
						continue;
					case 16:
						instance.assigned = ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.user = ProtocolParser.ReadBool(stream);
						continue;
					default:
						{
							var key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									ProtocolParser.SkipKey(stream, key);
									break;
							}
							break;
						}
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// All three fields are written even when false, so a decoded value never depends on what
		/// the reader's starting flags were.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SPermission instance)
		{
			stream.WriteByte((byte)8);
			ProtocolParser.WriteBool(stream, instance.author);
			stream.WriteByte((byte)16);
			ProtocolParser.WriteBool(stream, instance.assigned);
			stream.WriteByte((byte)24);
			ProtocolParser.WriteBool(stream, instance.user);
		}

		public static byte[] SerializeToBytes(SPermission instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
