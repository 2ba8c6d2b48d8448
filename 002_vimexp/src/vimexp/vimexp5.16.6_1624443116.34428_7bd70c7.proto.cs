/*
 * Reads and writes three Protocol Buffers messages by hand: a camera and date/time description, a
 * typed offset entry, and a list of those entries. Each class has Deserialize variants that read
 * to the end of the stream, read a varint length prefix first, or stop after a byte count the
 * caller gives. All the other stream and byte-array overloads forward to one of those three loops.
 * Each loop switches on the raw first key byte for known fields and passes any other key to
 * ProtocolParser.ReadKey and SkipKey. Serialize writes fields in field-number order, buffering
 * embedded messages in a pooled memory stream so their length can be written before their bytes.
 */
namespace vimexp {
	/// <summary>
	/// Camera settings
	/// </summary>
	public class SceneDesc {

		/// <summary>
		/// id, cam_pos, cam_dir and cam_up are fields, not properties, because the Deserialize
		/// loops pass them by ref to the nested DeserializeLengthDelimited calls, which C# does not
		/// allow for properties.
		/// </summary>
		public Guid id;
		public vim.Vector3 cam_pos;
		public vim.Vector3 cam_dir;
		public vim.Vector3 cam_up;
		public int month { get; set; }
		public int day { get; set; }
		public int hour { get; set; }
		public int minutes { get; set; }
		/// <summary>
		/// Every Deserialize variant sets this to Metric before reading, and Serialize leaves field
		/// 6 out when it is Metric, so an absent field 6 and Metric mean the same thing.
		/// </summary>
		public vim.Units units { get; set; }
		/// <summary>
		/// Optional: Serialize writes field 7 only when this is non-null, and reading into an
		/// instance that already has a location fills that object in place instead of replacing it.
		/// </summary>
		public ProjectLocation location { get; set; }

		/// <summary>
		/// Still read as field 11 and written on every Serialize, so removing it changes the byte
		/// output.
		/// </summary>
		[System.Obsolete("for compatibility")]
		public int obsolete_latitude { get; set; }

		[System.Obsolete("for compatibility")]
		public int obsolete_rotation { get; set; }
		public int year { get; set; }
		public bool fixFarScene { get; set; }

		/// <summary>
		/// Reads fields until the stream ends, so any bytes after the message are parsed as more
		/// SceneDesc fields; a new instance starts with Metric units and default values.
		/// </summary>
		public static SceneDesc Deserialize(System.IO.Stream stream) {
			var instance = new SceneDesc();
			Deserialize(stream, instance);
			return instance;
		}

		/// <summary>
		/// Expects a varint byte count before the message and reads exactly that many bytes after
		/// it.
		/// </summary>
		public static SceneDesc DeserializeLengthDelimited(System.IO.Stream stream) {
			var instance = new SceneDesc();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		/// <summary>
		/// For callers that already know the message size; reads exactly length bytes from the
		/// current position.
		/// </summary>
		public static SceneDesc DeserializeLength(System.IO.Stream stream, int length) {
			var instance = new SceneDesc();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Wraps the buffer in a MemoryStream and reads it to its end, so the whole array must be
		/// one unframed message.
		/// </summary>
		public static SceneDesc Deserialize(byte[] buffer) {
			var instance = new SceneDesc();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Merges the buffer into an existing instance: fields present in the buffer overwrite,
		/// absent ones keep their current values, except units, which is reset to Metric first.
		/// </summary>
		public static SceneDesc Deserialize(byte[] buffer, SceneDesc instance) {
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SceneDesc Deserialize(System.IO.Stream stream, SceneDesc instance) {
			// Reset before reading because Serialize omits field 6 for Metric; without this, a
			// reused instance would keep a stale unit when the data means Metric.
			instance.units = vim.Units.Metric;
			while(true)
			{
				// The key byte is read raw because every known key here fits in one byte as (field
				// << 3) | wire type, e.g. field 7 with wire type 2 gives 7*8+2 = 58.
				int keyByte = stream.ReadByte();
				// Running out of data between fields is the normal end of an unframed message.
				if (keyByte == -1)
				{
					break;
				}
				
				switch (keyByte)
				{
					// Key 10 is field 1 with wire type 2: an embedded message filled in place
					// through the ref field.
					case 10:
						Guid.DeserializeLengthDelimited(stream, ref instance.id);
						continue;
					case 16:
						// The ulong is cast down to int; a negative int written as (ulong) comes
						// back unchanged, e.g. -1 is written as 0xFFFFFFFFFFFFFFFF in ten varint
						// bytes and truncates back to -1.
						instance.month = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.day = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.hour = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.minutes = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 48:
						// Any varint becomes a Units value even if no enum member has that number;
						// the cast does not check it.
						instance.units = (vim.Units)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 58:
						// A second field 7 in the data, or a reused instance, is merged into the
						// same object, as protobuf specifies for repeated occurrences of a
						// singular message field.
						if (instance.location == null)
							instance.location = ProjectLocation.DeserializeLengthDelimited(stream);
						else
							ProjectLocation.DeserializeLengthDelimited(stream, instance.location);
						continue;
					case 66:
						// Fields 8, 9 and 10 (keys 66, 74, 82) each carry a nested vim.Vector3
						// with its own length prefix.
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.cam_pos);
						continue;
					case 74:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.cam_dir);
						continue;
					case 82:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.cam_up);
						continue;
					case 88:
						instance.obsolete_latitude = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 96:
						instance.obsolete_rotation = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 104:
						instance.year = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 112:
						// Key 112 is field 14 with wire type 0, read as a bool.
						instance.fixFarScene = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
				}
				
				// Any other key byte, including the first byte of multi-byte keys for field
				// numbers above 15, is decoded in full here and its value skipped, so unknown
				// fields do not stop the read.
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				// Field number 0 is not valid in protobuf, so reaching it means the reader is no
				// longer at a key boundary.
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		/// <summary>
		/// Same field handling as the unframed Deserialize, but bounded by a uint32 varint length
		/// read first.
		/// </summary>
		public static SceneDesc DeserializeLengthDelimited(System.IO.Stream stream, SceneDesc instance) {
			instance.units = vim.Units.Metric;
			// The prefix becomes an absolute end position, e.g. a prefix of 20 read when Position
			// is then 5 gives limit 25; the stream must support Position.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
			{
				// Stopping exactly at the limit is success; going past it means a field's encoded
				// length crossed the message boundary, and this is reported instead of reading
				// into whatever follows.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					// Inside a framed message, running out of data before the limit is an error,
					// unlike the unframed loop.
					throw new System.IO.EndOfStreamException();
				}
				
				switch (keyByte)
				{
					case 10:
						Guid.DeserializeLengthDelimited(stream, ref instance.id);
						continue;
					case 16:
						instance.month = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.day = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.hour = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.minutes = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 48:
						instance.units = (vim.Units)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 58:
						if (instance.location == null)
							instance.location = ProjectLocation.DeserializeLengthDelimited(stream);
						else
							ProjectLocation.DeserializeLengthDelimited(stream, instance.location);
						continue;
					case 66:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.cam_pos);
						continue;
					case 74:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.cam_dir);
						continue;
					case 82:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.cam_up);
						continue;
					case 88:
						instance.obsolete_latitude = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 96:
						instance.obsolete_rotation = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 104:
						instance.year = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 112:
						instance.fixFarScene = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
				}
				
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		/// <summary>
		/// Like DeserializeLengthDelimited, but the caller supplies the length; a length of 0
		/// returns at once with only units reset.
		/// </summary>
		public static SceneDesc DeserializeLength(System.IO.Stream stream, int length, SceneDesc instance) {
			instance.units = vim.Units.Metric;
			// The limit is taken before any read, so length counts bytes from the current
			// position.
			long limit = stream.Position + length;
			while(true)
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
				{
					throw new System.IO.EndOfStreamException();
				}
				
				switch (keyByte)
				{
					case 10:
						Guid.DeserializeLengthDelimited(stream, ref instance.id);
						continue;
					case 16:
						instance.month = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.day = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.hour = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.minutes = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 48:
						instance.units = (vim.Units)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 58:
						if (instance.location == null)
							instance.location = ProjectLocation.DeserializeLengthDelimited(stream);
						else
							ProjectLocation.DeserializeLengthDelimited(stream, instance.location);
						continue;
					case 66:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.cam_pos);
						continue;
					case 74:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.cam_dir);
						continue;
					case 82:
						vim.Vector3.DeserializeLengthDelimited(stream, ref instance.cam_up);
						continue;
					case 88:
						instance.obsolete_latitude = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 96:
						instance.obsolete_rotation = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 104:
						instance.year = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 112:
						instance.fixFarScene = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
				}
				
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		/// <summary>
		/// Plain int fields are written even when zero, so default values still take space in the
		/// output; only units and location are conditional.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SceneDesc instance) {
			stream.WriteByte(10);
			// The Guid is serialized into a pooled memory stream first because its byte count must
			// be written before its bytes.
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Guid.Serialize(ms, instance.id);
				// The size is written as a uint32 varint, matching the ReadUInt32 that the
				// length-delimited readers use for the prefix.
				uint id_size = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, id_size);
				ms.WriteTo(stream);
			}
			/*
			Key = 1, WireType = length_delimited
			*/
			
			stream.WriteByte(16);
			/*
			Key = 2, WireType = varint
			*/
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.month);
			
			stream.WriteByte(24);
			/*
			Key = 3, WireType = varint
			*/
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.day);
			
			stream.WriteByte(32);
			/*
			Key = 4, WireType = varint
			*/
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.hour);
			
			stream.WriteByte(40);
			/*
			Key = 5, WireType = varint
			*/
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.minutes);
			
			// Metric is skipped because every Deserialize variant restores it as the default.
			if (instance.units != vim.Units.Metric)
			{
				stream.WriteByte(48);
				/*
				Key = 6, WireType = varint
				*/

				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.units);
			}
			
			// A local copy, so the null check and the write use the same reference.
			ProjectLocation location = instance.location;
			if (location != null)
			{
				stream.WriteByte(58);
				/*
				Key = 7, WireType = length_delimited
				*/
				
				
				using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					ProjectLocation.Serialize(ms, location);
					uint size = (uint)ms.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
					ms.WriteTo(stream);
				}
			}
			
			// Unlike location, the three camera vectors are written on every call.
			stream.WriteByte(66);
			/*
			Key = 8, WireType = length_delimited
			Embedded Message: vim.Vector3
			*/
			
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				vim.Vector3.Serialize(ms, instance.cam_pos);
				uint cam_pos_size = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, cam_pos_size);
				ms.WriteTo(stream);
			}
			/*
			Key = 9, WireType = length_delimited
			Embedded Message: vim.Vector3
			*/
			
			stream.WriteByte(74);
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				vim.Vector3.Serialize(ms, instance.cam_dir);
				uint cam_dir_size = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, cam_dir_size);
				ms.WriteTo(stream);
			}
			/*
			Key = 10, WireType = length_delimited
			Embedded Message: vim.Vector3
			*/
			
			stream.WriteByte(82);
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				vim.Vector3.Serialize(ms, instance.cam_up);
				uint cam_up_size = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, cam_up_size);
				ms.WriteTo(stream);
			}
			
			// The obsolete fields are still written, so readers that expect fields 11 and 12 keep
			// receiving them.
			stream.WriteByte(88);
			/*
			Key = 11, WireType = varint
			*/
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.obsolete_latitude);
			
			stream.WriteByte(96);
			/*
			Key = 12, WireType = varint
			*/
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.obsolete_rotation);
			
			stream.WriteByte(104);
			/*
			Key = 13, WireType = varint
			*/
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.year);
			
			// The bool goes out as a varint under key 112, which the readers take back with
			// ReadBool.
			stream.WriteByte(112);
			/*
			Key = 14, WireType = varint
			*/
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.fixFarScene);
		}

		/// <summary>
		/// Serializes into a pooled stream and returns ToArray, which copies the bytes out of that
		/// stream.
		/// </summary>
		public static byte[] SerializeToBytes(SceneDesc instance) {
			using (System.IO.MemoryStream ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// Pairs a ChunkType with a long offset; SceneDesc2 holds a list of these as its only field.
	/// </summary>
	public class Chunk {

		/// <summary>
		/// The numbers are the wire values for field 1; HEADER = 0 is also the default set before
		/// every read, so changing it changes what an absent field 1 means.
		/// </summary>
		public enum ChunkType { HEADER = 0, SCENE_DESCRIPTOR = 1, TEXTURE = 2, MATERIAL = 3, MESH = 4, LEVEL = 5, OBJECT_DESCRIPTOR = 6, MESH_OBJECT = 7, GRID = 8, POS_COMPONENT = 9, PROP_COMPONENT = 10, STRING_DICTIONARY = 11, LIGHT_COMPONENT = 12, MATERIALS_COMPONENT = 13, PHASES = 14 }
		public ChunkType type { get; set; }
		/// <summary>
		/// Written with a (ulong) cast and read back with (long), so negative offsets survive a
		/// round trip at a cost of ten varint bytes.
		/// </summary>
		public long offset { get; set; }

		public static Chunk Deserialize(System.IO.Stream stream) {
			var instance = new Chunk();
			Deserialize(stream, instance);
			return instance;
		}

		public static Chunk DeserializeLengthDelimited(System.IO.Stream stream) {
			var instance = new Chunk();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static Chunk DeserializeLength(System.IO.Stream stream, int length) {
			var instance = new Chunk();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static Chunk Deserialize(byte[] buffer) {
			var instance = new Chunk();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static Chunk Deserialize(byte[] buffer, Chunk instance) {
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static Chunk Deserialize(System.IO.Stream stream, Chunk instance) {
			// Reset so a reused instance reads as HEADER when field 1 is absent; offset is not
			// reset and keeps its old value if field 2 is absent.
			instance.type = vimexp.Chunk.ChunkType.HEADER;
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					break;
				}
				
				switch (keyByte)
				{
					// Key 8 is field 1 and key 16 is field 2, both with wire type 0.
					case 8:
						instance.type = (Chunk.ChunkType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.offset = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
				}
				
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		public static Chunk DeserializeLengthDelimited(System.IO.Stream stream, Chunk instance) {
			instance.type = vimexp.Chunk.ChunkType.HEADER;
			// The prefix becomes an absolute limit; SceneDesc2 calls this for every entry, so each
			// Chunk read stops at its own boundary.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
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
				{
					throw new System.IO.EndOfStreamException();
				}
				
				switch (keyByte)
				{
					case 8:
						instance.type = (Chunk.ChunkType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.offset = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
				}
				
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		/// <summary>
		/// Same as the framed reader, but with the length passed in instead of read from the
		/// stream.
		/// </summary>
		public static Chunk DeserializeLength(System.IO.Stream stream, int length, Chunk instance) {
			instance.type = vimexp.Chunk.ChunkType.HEADER;
			long limit = stream.Position + length;
			while(true)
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
				{
					throw new System.IO.EndOfStreamException();
				}
				
				switch (keyByte)
				{
					case 8:
						instance.type = (Chunk.ChunkType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.offset = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
				}
				
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		/// <summary>
		/// Both fields are written on every call, so even a HEADER chunk at offset 0 takes four
		/// bytes: 8, 0, 16, 0.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, Chunk instance) {
			stream.WriteByte(8);
			/*
			Key = 1, WireType = varint
			*/
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.type);
			
			stream.WriteByte(16);
			/*
			Key = 2, WireType = varint
			*/
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.offset);
		}

		/// <summary>
		/// Gives the unframed form; no length prefix is added, so the result suits
		/// Deserialize(byte[]), not DeserializeLengthDelimited.
		/// </summary>
		public static byte[] SerializeToBytes(Chunk instance) {
			using (System.IO.MemoryStream ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// Sequence of chunk
	/// </summary>
	public class SceneDesc2 {

		/// <summary>
		/// Field 1, repeated: each Chunk is its own length-delimited entry under key byte 10.
		/// </summary>
		public System.Collections.Generic.List<Chunk> chunks { get; set; }

		public static SceneDesc2 Deserialize(System.IO.Stream stream) {
			var instance = new SceneDesc2();
			Deserialize(stream, instance);
			return instance;
		}

		public static SceneDesc2 DeserializeLengthDelimited(System.IO.Stream stream) {
			var instance = new SceneDesc2();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SceneDesc2 DeserializeLength(System.IO.Stream stream, int length) {
			var instance = new SceneDesc2();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SceneDesc2 Deserialize(byte[] buffer) {
			var instance = new SceneDesc2();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SceneDesc2 Deserialize(byte[] buffer, SceneDesc2 instance) {
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Creates the list only when it is null, so deserializing into an existing instance
		/// appends to its chunks instead of replacing them.
		/// </summary>
		public static SceneDesc2 Deserialize(System.IO.Stream stream, SceneDesc2 instance) {
			if (instance.chunks == null)
				instance.chunks = new System.Collections.Generic.List<Chunk>();
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					break;
				}
				
				if (keyByte == 10) {
					// Each entry is parsed with Chunk's framed reader, which consumes the entry's
					// length prefix and exactly that many bytes.
					instance.chunks.Add(vimexp.Chunk.DeserializeLengthDelimited(stream));
					continue;
				}
				
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		public static SceneDesc2 DeserializeLengthDelimited(System.IO.Stream stream, SceneDesc2 instance) {
			if (instance.chunks == null)
				instance.chunks = new System.Collections.Generic.List<Chunk>();
			// The outer limit bounds the whole list; each inner Chunk read must end inside it, or
			// the check below throws.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(true)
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
				{
					throw new System.IO.EndOfStreamException();
				}
				
				if (keyByte == 10) {
					instance.chunks.Add(vimexp.Chunk.DeserializeLengthDelimited(stream));
					continue;
				}
				
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		public static SceneDesc2 DeserializeLength(System.IO.Stream stream, int length, SceneDesc2 instance) {
			if (instance.chunks == null)
				instance.chunks = new System.Collections.Generic.List<Chunk>();
			// The caller's length covers all entries together, not a single Chunk.
			long limit = stream.Position + length;
			while(true)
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
				{
					throw new System.IO.EndOfStreamException();
				}
				
				if (keyByte == 10) {
					instance.chunks.Add(vimexp.Chunk.DeserializeLengthDelimited(stream));
					continue;
				}
				
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				if (key.Field == 0)
					throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
			}
			return instance;
		}

		/// <summary>
		/// A null list writes nothing, and so does an empty one; both read back as an empty,
		/// non-null list.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SceneDesc2 instance) {
			if (instance.chunks != null)
			{
				foreach(var kvp in instance.chunks)
				{
					stream.WriteByte(10);
					// Each chunk gets its own pooled buffer so its size is known before the
					// prefix, e.g. type 4 at offset 300 serializes to 8, 4, 16 and the two varint
					// bytes for 300, so the entry is written as 10, 5 and those five bytes.
					using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						vimexp.Chunk.Serialize(ms, kvp);
						uint size = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
						ms.WriteTo(stream);
					}
				}
			}
		}

		/// <summary>
		/// The bytes have no outer length prefix; they are just the repeated entries in list order.
		/// </summary>
		public static byte[] SerializeToBytes(SceneDesc2 instance) {
			using (System.IO.MemoryStream ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}
