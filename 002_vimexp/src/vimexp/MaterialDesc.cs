/*
 * Holds a material's colors, scalar surface values, texture ids and render settings, and converts
 * them to and from the protocol buffers wire format through the SilentOrbit ProtocolParser
 * helpers. The three readers share one field loop and differ only in where a message ends: at the
 * end of the stream, after a varint length prefix, or after a byte count the caller passes in. The
 * factory overloads create a fresh instance and hand it to the readers that fill a given instance.
 * The byte-array overloads wrap the buffer in a MemoryStream. Serialize writes the same field
 * numbers and key bytes that the readers match, so output from SerializeToBytes reads back through
 * Deserialize(byte[]).
 */
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS1591 // Missing XML Comment

namespace vimexp
{
	/// <summary>
	/// A plain data object with public fields and auto-properties. Nothing in the class checks
	/// ranges or required values, so a new instance has zero numbers and null strings until a
	/// reader fills it.
	/// </summary>
	public class MaterialDesc
	{
		/// <summary>
		/// This is a field, not a property, because the readers pass it by ref to
		/// Guid.DeserializeLengthDelimited, and C# allows that only for fields. The same holds for
		/// the colors, map ids, tint, offset and scale.
		/// </summary>
		public Guid id;

		/// <summary>
		/// Field 2 on the wire. Serialize writes it only when it is not null, so a null name is
		/// left out of the output, and a reader then leaves the target's earlier value unchanged.
		/// </summary>
		public string name {
			get;
			set;
		}

		/// <summary>
		/// Author name
		/// </summary>
		public string author_name {
			get;
			set;
		}

		/// <summary>
		/// Field 4, written as a length-prefixed nested vim.Vector3 message.
		/// </summary>
		public vim.Vector3 diffuse_color;

		public vim.Vector3 specular_color;

		/// <summary>
		/// Field 6, a fixed32 float whose key byte is 53 = 6 &lt;&lt; 3 | 5. It is written even
		/// when it is zero.
		/// </summary>
		public float glossness {
			get;
			set;
		}

		public float transparency {
			get;
			set;
		}

		/// <summary>
		/// Field 8, a varint bool whose key byte is 64 = 8 &lt;&lt; 3 | 0.
		/// </summary>
		public bool alpha_test {
			get;
			set;
		}

		public float alpha_test_value {
			get;
			set;
		}

		public float bumpamount {
			get;
			set;
		}

		public float roughness {
			get;
			set;
		}

		/// <summary>
		/// Fields 12 to 14 hold texture ids as nested Guid messages, with key bytes 98, 106 and 114
		/// (field &lt;&lt; 3 | 2).
		/// </summary>
		public Guid diffuse_map_id;

		public Guid bump_map_id;

		public Guid specular_map_id;

		/// <summary>
		/// Field 15 is the last field whose key fits in one byte (15 &lt;&lt; 3 | 0 = 120). The
		/// readers reset it to NMT_UNKNOWN before parsing, so a message without this field yields
		/// NMT_UNKNOWN even on a reused instance.
		/// </summary>
		public NormalMapType normalmap_type {
			get;
			set;
		}

		/// <summary>
		/// Several names share one value, so turning a value back into a name cannot tell which
		/// naming was meant. The value 3 is the only one with a single name.
		/// </summary>
		public enum NormalMapType
		{
			NMT_UNKNOWN = 0,
			NMT_HEIGHTMAP = 1,
			NMT_NORMALMAP = 2,
			// 024 (Navisworks) names; a DirectX normal map has its green channel flipped.
			NORMAL_MAP_NONE = NMT_UNKNOWN,
			NORMAL_MAP_OPENGL = NMT_NORMALMAP,
			NORMAL_MAP_DIRECTX = 3,
			// 025 (FBX) names: a normal map, or a bump (height) map.
			Common = NMT_NORMALMAP, Bump = NMT_HEIGHTMAP,
		}

		/// <summary>
		/// Field 16 is the first field that needs a two-byte key. Its key is 16 &lt;&lt; 3 | 2 =
		/// 130, which becomes varint bytes 130, 1: the low seven bits (2) with the continuation bit
		/// set give 130, and 130 &gt;&gt; 7 gives 1.
		/// </summary>
		public vim.Vector3 tint_color;

		/// <summary>
		/// Field 17, a fixed32 float. Its key is 17 &lt;&lt; 3 | 5 = 141, which is written as the
		/// bytes 141, 1.
		/// </summary>
		public float angle {
			get;
			set;
		}

		/// <summary>
		/// Fields 18 and 19 are nested vim.Vector2 messages with the keys 146, 1 and 154, 1.
		/// </summary>
		public vim.Vector2 offset;

		public vim.Vector2 scale;

		/// <summary>
		/// Field 20, a varint kept as a plain int rather than an enum. A negative value is widened
		/// to ulong when written, so -1 becomes ten varint bytes. The (int) cast on reading keeps
		/// the low 32 bits, so -1 reads back as -1.
		/// </summary>
		public int material_type {
			get;
			set;
		}

		/// <summary>
		/// Members take implicit values from 0 (GENERIC) upward in declaration order. Inserting or
		/// reordering a member changes the number of every member after it.
		/// </summary>
		public enum MaterialType
		{
			GENERIC,
			CERAMIC,
			CONCRETE,
			DECAL,
			GLAZING,
			WOOD,
			MASONRYCMU,
			METAL,
			MIRROR,
			PLASTIC,
			GLASS,
			STONE,
			PAINT,
			WATER,
			UNKNOWN,
			GRASS_LOW,
			GRASS_MID,
			GRASS_HIGH,
			VERT_SPRITE,
			VERT_SPRITE16,
		}

		/// <summary>
		/// Field 22, a varint. Field 21 is neither written nor read, so a field 21 in incoming data
		/// is skipped. The readers reset this value to MD_CM_BACK before each parse.
		/// </summary>
		public CullMode cullMode {
			get;
			set;
		}

		/// <summary>
		/// CULLING_BACK is another name for MD_CM_BACK, which is the value the readers assume when
		/// the field is missing.
		/// </summary>
		public enum CullMode
		{
			MD_CM_BACK = 0,
			MD_CM_FRONT = 1,
			MD_CM_NONE = 2,
			CULLING_BACK = MD_CM_BACK,
		}

		/// <summary>
		/// Reads until the stream ends. The stream must therefore hold exactly one message, with no
		/// length prefix and nothing after it.
		/// </summary>
		public static MaterialDesc Deserialize(System.IO.Stream stream)
		{
			MaterialDesc instance = new MaterialDesc();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Expects a varint byte length before the message and stops right after that many bytes,
		/// leaving the stream at the next item.
		/// </summary>
		public static MaterialDesc DeserializeLengthDelimited(System.IO.Stream stream)
		{
			MaterialDesc instance = new MaterialDesc();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// For a message whose byte length the caller already knows and passes in, instead of a
		/// prefix stored in the stream.
		/// </summary>
		public static MaterialDesc DeserializeLength(System.IO.Stream stream, int length)
		{
			MaterialDesc instance = new MaterialDesc();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Treats the whole buffer as one unprefixed message. The MemoryStream is disposed once
		/// parsing ends.
		/// </summary>
		public static MaterialDesc Deserialize(byte[] buffer)
		{
			MaterialDesc instance = new MaterialDesc();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills an existing instance. Only normalmap_type and cullMode are reset, so any other
		/// field missing from the buffer keeps its earlier value.
		/// </summary>
		public static MaterialDesc Deserialize(byte[] buffer, MaterialDesc instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// The reader for an unbounded message. A fast path matches whole one-byte keys, and every
		/// other key goes through ReadKey and a switch on the field number.
		/// </summary>
		public static MaterialDesc Deserialize(System.IO.Stream stream, MaterialDesc instance)
		{
			// Only these two members get defaults. Every other member keeps whatever the instance
			// already held, which matters when an instance is reused.
			instance.normalmap_type = NormalMapType.NMT_UNKNOWN;
			instance.cullMode = CullMode.MD_CM_BACK;
			while (true)
			{
				// Here -1 means a clean end between fields, and this is the only normal way out of
				// the loop.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				// Matches the raw key byte (field << 3 | wire type) for fields 1 to 15. If one of
				// these fields arrives with a different wire type, its byte differs, so it falls
				// through and is skipped below, because fields 1 to 15 have no case in the field
				// switch.
				switch (keyByte)
				{
					case 10:
						Guid.DeserializeLengthDelimited(stream, ref instance.id);
						continue;
					case 18:
						instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.author_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 34:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.diffuse_color);
						continue;
					case 42:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.specular_color);
						continue;
					case 53:
						instance.glossness = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 61:
						instance.transparency = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 64:
						instance.alpha_test = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 77:
						instance.alpha_test_value = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 85:
						instance.bumpamount = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 93:
						instance.roughness = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 98:
						Guid.DeserializeLengthDelimited(stream, ref instance.diffuse_map_id);
						continue;
					case 106:
						Guid.DeserializeLengthDelimited(stream, ref instance.bump_map_id);
						continue;
					case 114:
						Guid.DeserializeLengthDelimited(stream, ref instance.specular_map_id);
						continue;
					case 120:
						// The varint is cast to int and then to the enum without a membership
						// check, so an unlisted number such as 7 is stored as (NormalMapType)7.
						instance.normalmap_type = (NormalMapType)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
				}

				// ReadKey reads the rest of a multi-byte key. For the bytes 130, 1 it yields field
				// 16 with wire type LengthDelimited.
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				// Here the case labels are field numbers, not key bytes. That is why case 18
				// (offset) does not clash with key byte 18 (name) in the switch above.
				switch (key.Field)
				{
					default:
						// Skips the value according to its wire type. The break then ends the
						// switch, and the loop reads the next key.
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
					case 0:
						// Field number 0 is not valid in protocol buffers, so it signals corrupt
						// or misaligned input.
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

					#region Extensions

					#endregion

					case 16:
						// A wrong wire type jumps to default, so the value is skipped rather than
						// read as the wrong type.
						if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							goto default;

						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.tint_color);
						continue;
					case 17:
						if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed32)
							goto default;

						instance.angle = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 18:
						if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							goto default;

						vim.Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
						continue;
					case 19:
						if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							goto default;

						vim.Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
						continue;
					case 20:
						if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
							goto default;

						instance.material_type = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 22:
						if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
							goto default;

						instance.cullMode = (CullMode)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
				}
			}

			return instance;
		}

		/// <summary>
		/// Reads a varint length and then parses until the stream position reaches that end. The
		/// stream must report Position.
		/// </summary>
		public static MaterialDesc DeserializeLengthDelimited(System.IO.Stream stream, MaterialDesc instance)
		{
			instance.normalmap_type = NormalMapType.NMT_UNKNOWN;
			instance.cullMode = CullMode.MD_CM_BACK;
			// The length is turned into an absolute end position. For example, a length of 20 with
			// Position at 100 after the prefix means parsing ends at 120.
			long limit = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					// Landing exactly on the limit ends the message. Passing it means a value ran
					// across the boundary, and that throws.
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}

				int keyByte = stream.ReadByte();
				// Unlike the unbounded reader, running out of data before the limit is an error
				// here.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						Guid.DeserializeLengthDelimited(stream, ref instance.id);
						continue;
					case 18:
						instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.author_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 34:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.diffuse_color);
						continue;
					case 42:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.specular_color);
						continue;
					case 53:
						instance.glossness = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 61:
						instance.transparency = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 64:
						instance.alpha_test = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 77:
						instance.alpha_test_value = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 85:
						instance.bumpamount = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 93:
						instance.roughness = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 98:
						Guid.DeserializeLengthDelimited(stream, ref instance.diffuse_map_id);
						continue;
					case 106:
						Guid.DeserializeLengthDelimited(stream, ref instance.bump_map_id);
						continue;
					case 114:
						Guid.DeserializeLengthDelimited(stream, ref instance.specular_map_id);
						continue;
					case 120:
						instance.normalmap_type = (NormalMapType)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
				}

				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				// This is the same field-number dispatch as in Deserialize, so any change to how a
				// field is handled has to be repeated in all three readers.
				switch (key.Field)
				{
					default:
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
					case 0:
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

					#region Extensions

					#endregion

					case 16:
						if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							goto default;

						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.tint_color);
						continue;
					case 17:
						if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed32)
							goto default;

						instance.angle = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 18:
						if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							goto default;

						vim.Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
						continue;
					case 19:
						if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							goto default;

						vim.Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
						continue;
					case 20:
						if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
							goto default;

						instance.material_type = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 22:
						if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
							goto default;

						instance.cullMode = (CullMode)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
				}
			}

			return instance;
		}

		/// <summary>
		/// Works like DeserializeLengthDelimited, except that the length comes from the caller
		/// instead of a prefix in the stream.
		/// </summary>
		public static MaterialDesc DeserializeLength(System.IO.Stream stream, int length, MaterialDesc instance)
		{
			instance.normalmap_type = NormalMapType.NMT_UNKNOWN;
			instance.cullMode = CullMode.MD_CM_BACK;
			// A length of 0 ends at once and sets only the two defaults. A negative length puts
			// the limit behind the current position, so the first check throws.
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
						Guid.DeserializeLengthDelimited(stream, ref instance.id);
						continue;
					case 18:
						instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.author_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 34:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.diffuse_color);
						continue;
					case 42:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.specular_color);
						continue;
					case 53:
						instance.glossness = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 61:
						instance.transparency = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 64:
						instance.alpha_test = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 77:
						instance.alpha_test_value = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 85:
						instance.bumpamount = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 93:
						instance.roughness = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 98:
						Guid.DeserializeLengthDelimited(stream, ref instance.diffuse_map_id);
						continue;
					case 106:
						Guid.DeserializeLengthDelimited(stream, ref instance.bump_map_id);
						continue;
					case 114:
						Guid.DeserializeLengthDelimited(stream, ref instance.specular_map_id);
						continue;
					case 120:
						instance.normalmap_type = (NormalMapType)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
				}

				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					default:
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
					case 0:
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

					#region Extensions

					#endregion

					case 16:
						if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							goto default;

						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.tint_color);
						continue;
					case 17:
						if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Fixed32)
							goto default;

						instance.angle = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
						continue;
					case 18:
						if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							goto default;

						vim.Vector2.DeserializeLengthDelimited(stream, ref instance.offset);
						continue;
					case 19:
						if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
							goto default;

						vim.Vector2.DeserializeLengthDelimited(stream, ref instance.scale);
						continue;
					case 20:
						if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
							goto default;

						instance.material_type = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 22:
						if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
							goto default;

						instance.cullMode = (CullMode)(int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
				}
			}

			return instance;
		}

		/// <summary>
		/// Writes fields in ascending field order and skips only name and author_name when they are
		/// null. Numbers are written even when they are zero, so default values still take space.
		/// No length prefix is written for the message as a whole.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, MaterialDesc instance)
		{
			// Key byte 10 is field 1 with the LengthDelimited wire type.
			stream.WriteByte(10);
			// The nested message is first serialized into a pooled stream so that its byte length
			// is known. That length is written as a varint, and then the buffered bytes are copied
			// after it.
			using (var msInstanceMessageSize = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Guid.Serialize(msInstanceMessageSize, instance.id);
				uint size = (uint)msInstanceMessageSize.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
				msInstanceMessageSize.WriteTo(stream);
			}
			if (instance.name != null)
			{
				stream.WriteByte(18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.name);
			}
			if (instance.author_name != null)
			{
				stream.WriteByte(26);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.author_name);
			}
			stream.WriteByte(34);
			using (var msInstanceMessageSize = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				vim.Vector3.Serialize(msInstanceMessageSize, instance.diffuse_color);
				uint size = (uint)msInstanceMessageSize.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
				msInstanceMessageSize.WriteTo(stream);
			}
			stream.WriteByte(42);
			using (var msInstanceMessageSize = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				vim.Vector3.Serialize(msInstanceMessageSize, instance.specular_color);
				uint size = (uint)msInstanceMessageSize.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
				msInstanceMessageSize.WriteTo(stream);
			}
			stream.WriteByte(53);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.glossness);
			stream.WriteByte(61);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.transparency);
			stream.WriteByte(64);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.alpha_test);
			stream.WriteByte(77);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.alpha_test_value);
			stream.WriteByte(85);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.bumpamount);
			stream.WriteByte(93);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.roughness);
			stream.WriteByte(98);
			using (var msInstanceMessageSize = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Guid.Serialize(msInstanceMessageSize, instance.diffuse_map_id);
				uint size = (uint)msInstanceMessageSize.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
				msInstanceMessageSize.WriteTo(stream);
			}
			stream.WriteByte(106);
			using (var msInstanceMessageSize = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Guid.Serialize(msInstanceMessageSize, instance.bump_map_id);
				uint size = (uint)msInstanceMessageSize.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
				msInstanceMessageSize.WriteTo(stream);
			}
			stream.WriteByte(114);
			using (var msInstanceMessageSize = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Guid.Serialize(msInstanceMessageSize, instance.specular_map_id);
				uint size = (uint)msInstanceMessageSize.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
				msInstanceMessageSize.WriteTo(stream);
			}
			stream.WriteByte(120);
			// The enum is widened to ulong and written as a varint.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.normalmap_type);
			{
				// Fields 16 and above need two key bytes. These literal pairs must stay in step
				// with the field cases 16 to 22 in the readers.
				stream.Write(new byte[] { 130, 1 }, 0, 2);
				using (var msInstanceMessageSize = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					vim.Vector3.Serialize(msInstanceMessageSize, instance.tint_color);
					uint size = (uint)msInstanceMessageSize.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
					msInstanceMessageSize.WriteTo(stream);
				}
			}
			// Field 17, written as fixed32.
			stream.Write(new byte[] { 141, 1 }, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.angle);
			stream.Write(new byte[] { 146, 1 }, 0, 2);
			using (var msInstanceMessageSize = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				vim.Vector2.Serialize(msInstanceMessageSize, instance.offset);
				uint size = (uint)msInstanceMessageSize.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
				msInstanceMessageSize.WriteTo(stream);
			}
			stream.Write(new byte[] { 154, 1 }, 0, 2);
			using (var msInstanceMessageSize = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				vim.Vector2.Serialize(msInstanceMessageSize, instance.scale);
				uint size = (uint)msInstanceMessageSize.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
				msInstanceMessageSize.WriteTo(stream);
			}
			// Fields 20 and 22 are varints, with keys 160 = 20 << 3 and 176 = 22 << 3, each
			// written as two bytes ending in 1.
			stream.Write(new byte[] { 160, 1 }, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.material_type);
			stream.Write(new byte[] { 176, 1 }, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.cullMode);
		}

		/// <summary>
		/// Serializes into a pooled stream and returns its bytes as a new array without a length
		/// prefix, which matches what Deserialize(byte[]) expects.
		/// </summary>
		public static byte[] SerializeToBytes(MaterialDesc instance)
		{
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				// ToArray runs before the using block disposes the pooled stream, so the copy is
				// taken while the data is still there.
				return ms.ToArray();
			}
		}
	}
}
