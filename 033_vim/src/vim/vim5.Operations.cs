/*
 * Three message classes carry marker preset, marker search set and favorite attribute operations
 * in Protocol Buffers wire format, using the SilentOrbit ProtocolParser helpers. Each class holds
 * an operation code with request and response lists of nested messages. Three decoders differ only
 * in where a message ends: at end of stream, after a varint length prefix, or after a length the
 * caller gives. The convenience overloads create an instance or wrap a buffer, then pass it to
 * those decoders. Serialize writes fields in ascending field number, buffering each nested element
 * in a pooled stream so its length prefix can be written before it.
 */
namespace vim {
/// <summary>
/// Field layout is code in field 1, in_presets in field 2, out_presets in field 4 and exist_errors
/// in field 5; nothing here reads or writes field 3.
/// </summary>
public class MarkerPresetOperation
{

	public MarkerPresetOperation.Code code { get; set; }

	/// <summary>
	/// The upper-case and lower-case names are aliases that share the four numeric values, so GET
	/// equals GetAll and ToString on a value may print any of its names.
	/// </summary>
	public enum Code
	{
		GetAll = 0,
		Add = 1,
		Edit = 2,
		Delete = 3, ADD = Add, DELETE = Delete, EDIT = Edit, GET = GetAll, add = Add, edit = Edit, remove = Delete
	}


	/// <summary>
	/// Filled from field 2, one element per occurrence; Serialize writes nothing for it when it is
	/// null.
	/// </summary>
	public System.Collections.Generic.List<vim.MarkerPreset> in_presets { get; set; }

	public System.Collections.Generic.List<vim.MarkerPreset> out_presets { get; set; }

	/// <summary>
	/// Serialize writes this every time, even when false, so a decoded message normally carries it.
	/// </summary>
	public bool exist_errors { get; set; }

	/// <summary>
	/// db_request_id, sync_complete and projectReference are neither written by Serialize nor read
	/// by any Deserialize method here, so they do not survive a trip through bytes.
	/// </summary>
	public long db_request_id;
	public bool sync_complete;
	public ralveto.ProjectReference projectReference;
	/// <summary>
	/// Reads until the stream ends, so the message must be the last thing in the stream.
	/// </summary>
	public static vim.MarkerPresetOperation Deserialize(System.IO.Stream stream)
	{
		var instance = new vim.MarkerPresetOperation();
		Deserialize(stream, instance);
		return instance;
	}

	/// <summary>
	/// Expects a varint length prefix before the body, the same framing Serialize gives each nested
	/// element.
	/// </summary>
	public static vim.MarkerPresetOperation DeserializeLengthDelimited(System.IO.Stream stream)
	{
		var instance = new vim.MarkerPresetOperation();
		DeserializeLengthDelimited(stream, instance);
		return instance;
	}

	/// <summary>
	/// The caller gives the length instead of the stream, and the stream must support Position.
	/// </summary>
	public static vim.MarkerPresetOperation DeserializeLength(System.IO.Stream stream, int length)
	{
		var instance = new vim.MarkerPresetOperation();
		DeserializeLength(stream, length, instance);
		return instance;
	}

	/// <summary>
	/// The whole array is treated as one message, because Deserialize stops only at end of stream.
	/// </summary>
	public static vim.MarkerPresetOperation Deserialize(byte[] buffer)
	{
		var instance = new vim.MarkerPresetOperation();
		using var ms = new System.IO.MemoryStream(buffer);
		Deserialize(ms, instance);
		return instance;
	}

	/// <summary>
	/// Decodes into an existing instance, so lists already on it are kept and new elements are
	/// appended.
	/// </summary>
	public static vim.MarkerPresetOperation Deserialize(byte[] buffer, vim.MarkerPresetOperation instance)
	{
		using var ms = new System.IO.MemoryStream(buffer);
		Deserialize(ms, instance);
		return instance;
	}

	/// <summary>
	/// Decodes fields until the stream ends, taking known keys by their single key byte and
	/// skipping anything else.
	/// </summary>
	public static vim.MarkerPresetOperation Deserialize(System.IO.Stream stream, vim.MarkerPresetOperation instance)
	{
		// Only code is reset, to GetAll (0), which is what an absent field 1 means; exist_errors
		// and existing list contents stay, so a reused instance can keep old values.
		instance.code = vim.MarkerPresetOperation.Code.GetAll;
		if (instance.in_presets == null)
			instance.in_presets = new System.Collections.Generic.List<vim.MarkerPreset>();
		if (instance.out_presets == null)
			instance.out_presets = new System.Collections.Generic.List<vim.MarkerPreset>();
		while (true)
		{
			// A result of -1 means end of stream, the only normal way out of this loop.
			var keyByte = stream.ReadByte();
			if (keyByte == -1)
				break;
			switch (keyByte)
			{
				// 8 is field 1 with wire type 0 (varint): 1 << 3 | 0 = 8.
				case 8:
					// The cast does not check for a named member, so code can hold a number
					// outside the four defined values.
					instance.code = (vim.MarkerPresetOperation.Code) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
				// 18 is field 2 with wire type 2 (length-delimited): 2 << 3 | 2 = 18. Each
				// occurrence adds one element, which is how a repeated field arrives.
				case 18:
					instance.in_presets.Add(vim.MarkerPreset.DeserializeLengthDelimited(stream));
					continue;
				// 34 is field 4 with wire type 2: 4 << 3 | 2 = 34.
				case 34:
					instance.out_presets.Add(vim.MarkerPreset.DeserializeLengthDelimited(stream));
					continue;
				// 40 is field 5 with wire type 0: 5 << 3 | 0 = 40. A later occurrence overwrites
				// an earlier one.
				case 40:
					instance.exist_errors = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					continue;
				default:
					// Any other byte is decoded as a full varint key. This covers multi-byte keys
					// for field numbers above 15, and a known field number sent with a different
					// wire type.
					var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
					switch (key.Field)
					{
						default:
							// Field 0 never appears in valid protobuf data, so it points to a
							// misaligned or corrupt stream rather than an unknown field.
							if(key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

							// Unknown fields are skipped according to their wire type and
							// discarded, so a later Serialize does not write them back.
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
			}
		}
		return instance;
	}

	/// <summary>
	/// Reads a varint byte count, then decodes fields until Position reaches that many bytes past
	/// the prefix.
	/// </summary>
	public static vim.MarkerPresetOperation DeserializeLengthDelimited(System.IO.Stream stream, vim.MarkerPresetOperation instance)
	{
		instance.code = vim.MarkerPresetOperation.Code.GetAll;
		if (instance.in_presets == null)
			instance.in_presets = new System.Collections.Generic.List<vim.MarkerPreset>();
		if (instance.out_presets == null)
			instance.out_presets = new System.Collections.Generic.List<vim.MarkerPreset>();
		// The prefix is read first, then Position is added to make the limit absolute. For
		// example, prefix 5 read at position 0 leaves Position at 1, so limit is 6.
		long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
		limit += stream.Position;
		while (true)
		{
			// Landing exactly on limit ends the message. Going past it means a field's contents
			// ran beyond the declared length, and that throws.
			if (stream.Position >= limit)
			{
				if (stream.Position == limit)
					break;
				else
					throw new System.InvalidOperationException("Read past max limit");
			}
			var keyByte = stream.ReadByte();
			// Unlike Deserialize, running out of data before limit is an error, because the prefix
			// promised more bytes.
			if (keyByte == -1)
				throw new System.IO.EndOfStreamException();
			switch (keyByte)
			{
				case 8:
					instance.code = (vim.MarkerPresetOperation.Code) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
				case 18:
					instance.in_presets.Add(vim.MarkerPreset.DeserializeLengthDelimited(stream));
					continue;
				case 34:
					instance.out_presets.Add(vim.MarkerPreset.DeserializeLengthDelimited(stream));
					continue;
				case 40:
					instance.exist_errors = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					continue;
				default:
					var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
					switch (key.Field)
					{
						default:
							if(key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
			}
		}
		return instance;
	}

	/// <summary>
	/// Works like DeserializeLengthDelimited except that the caller gives the length, so the stream
	/// must already be at the first key byte.
	/// </summary>
	public static vim.MarkerPresetOperation DeserializeLength(System.IO.Stream stream, int length, vim.MarkerPresetOperation instance)
	{
		instance.code = vim.MarkerPresetOperation.Code.GetAll;
		if (instance.in_presets == null)
			instance.in_presets = new System.Collections.Generic.List<vim.MarkerPreset>();
		if (instance.out_presets == null)
			instance.out_presets = new System.Collections.Generic.List<vim.MarkerPreset>();
		// A length of 0 returns at once with code GetAll. A negative length puts limit behind
		// Position, so the first check throws.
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
			var keyByte = stream.ReadByte();
			if (keyByte == -1)
				throw new System.IO.EndOfStreamException();
			switch (keyByte)
			{
				case 8:
					instance.code = (vim.MarkerPresetOperation.Code) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
				case 18:
					instance.in_presets.Add(vim.MarkerPreset.DeserializeLengthDelimited(stream));
					continue;
				case 34:
					instance.out_presets.Add(vim.MarkerPreset.DeserializeLengthDelimited(stream));
					continue;
				case 40:
					instance.exist_errors = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					continue;
				default:
					var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
					switch (key.Field)
					{
						default:
							if(key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
			}
		}
		return instance;
	}

	/// <summary>
	/// Writes fields in the order 1, 2, 4, 5. code and exist_errors are always written, even at
	/// zero, so the output is never empty.
	/// </summary>
	public static void Serialize(System.IO.Stream stream, vim.MarkerPresetOperation instance)
	{
		// Key 8, then code as a varint; for example, Edit (2) gives the bytes 8, 2.
		stream.WriteByte(8);
		SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.code);
		// Null and empty lists both write nothing, and both decode back as an empty list.
		if (instance.in_presets != null)
			foreach (var element in instance.in_presets)
			{
				stream.WriteByte(18);
				// The element is written to a separate pooled stream first, because its byte count
				// has to come before its body.
				using var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream();
				vim.MarkerPreset.Serialize(ms, element);
				// The count is written as an unsigned varint, which is the prefix that
				// DeserializeLengthDelimited reads back.
				uint length = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
				// WriteTo copies the buffered element after the prefix. The using declaration
				// releases the pooled stream at the end of each pass through the loop.
				ms.WriteTo(stream);
			}


		if (instance.out_presets != null)
			foreach (var element in instance.out_presets)
			{
				// 34 marks an out_presets element, matching the case 34 branch in the decoders.
				stream.WriteByte(34);
				using var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream();
				vim.MarkerPreset.Serialize(ms, element);
				uint length = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
				ms.WriteTo(stream);
			}


		// Key 40, then the bool; for example, true gives the bytes 40, 1.
		stream.WriteByte(40);
		SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.exist_errors);
	}

	/// <summary>
	/// ToArray copies the bytes out before the using declaration disposes the pooled stream.
	/// </summary>
	public static byte[] SerializeToBytes(vim.MarkerPresetOperation instance)
	{
		using var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream();
		vim.MarkerPresetOperation.Serialize(ms, instance);
		return ms.ToArray();
	}

}
}
namespace vim {
/// <summary>
/// Field numbers differ from MarkerPresetOperation: db_request_id is field 1, code field 2, in_sets
/// field 3, out_sets field 4 and exist_errors field 5, so the two messages' bytes cannot be
/// swapped.
/// </summary>
public class MarkerSearchSetOperation
{
	/// <summary>
	/// Stored as a long but sent as an unsigned varint; see Serialize for what happens to negative
	/// values.
	/// </summary>
	public long db_request_id { get; set; }

	public MarkerSearchSetOperation.Code code { get; set; }

	/// <summary>
	/// Same numbering and aliases as MarkerPresetOperation.Code, but a separate type, so moving a
	/// value between them needs an explicit cast.
	/// </summary>
	public enum Code
	{
		GetAll = 0,
		Add = 1,
		Edit = 2,
		Delete = 3, ADD = Add, DELETE = Delete, EDIT = Edit, GET = GetAll, add = Add, edit = Edit, remove = Delete
	}


	public System.Collections.Generic.List<vim.MarkerSearchSet> in_sets { get; set; }

	public System.Collections.Generic.List<vim.MarkerSearchSet> out_sets { get; set; }

	public bool exist_errors { get; set; }

	/// <summary>
	/// sync_complete, projectReference and projectUUID are not encoded, so they are lost when the
	/// operation goes through bytes.
	/// </summary>
	public bool sync_complete;
	public ralveto.ProjectReference projectReference;
	public string projectUUID;
	/// <summary>
	/// Reads to end of stream, so the message must fill the rest of the stream.
	/// </summary>
	public static vim.MarkerSearchSetOperation Deserialize(System.IO.Stream stream)
	{
		var instance = new vim.MarkerSearchSetOperation();
		Deserialize(stream, instance);
		return instance;
	}

	public static vim.MarkerSearchSetOperation DeserializeLengthDelimited(System.IO.Stream stream)
	{
		var instance = new vim.MarkerSearchSetOperation();
		DeserializeLengthDelimited(stream, instance);
		return instance;
	}

	public static vim.MarkerSearchSetOperation DeserializeLength(System.IO.Stream stream, int length)
	{
		var instance = new vim.MarkerSearchSetOperation();
		DeserializeLength(stream, length, instance);
		return instance;
	}

	public static vim.MarkerSearchSetOperation Deserialize(byte[] buffer)
	{
		var instance = new vim.MarkerSearchSetOperation();
		using var ms = new System.IO.MemoryStream(buffer);
		Deserialize(ms, instance);
		return instance;
	}

	/// <summary>
	/// Appends to any lists the instance already holds.
	/// </summary>
	public static vim.MarkerSearchSetOperation Deserialize(byte[] buffer, vim.MarkerSearchSetOperation instance)
	{
		using var ms = new System.IO.MemoryStream(buffer);
		Deserialize(ms, instance);
		return instance;
	}

	/// <summary>
	/// Same loop as MarkerPresetOperation's decoder, with keys shifted to match this class's field
	/// numbers.
	/// </summary>
	public static vim.MarkerSearchSetOperation Deserialize(System.IO.Stream stream, vim.MarkerSearchSetOperation instance)
	{
		// Only code is reset. db_request_id and exist_errors keep their earlier values unless the
		// data carries fields 1 and 5.
		instance.code = vim.MarkerSearchSetOperation.Code.GetAll;
		if (instance.in_sets == null)
			instance.in_sets = new System.Collections.Generic.List<vim.MarkerSearchSet>();
		if (instance.out_sets == null)
			instance.out_sets = new System.Collections.Generic.List<vim.MarkerSearchSet>();
		while (true)
		{
			var keyByte = stream.ReadByte();
			if (keyByte == -1)
				break;
			switch (keyByte)
			{
				case 8:
					// The ulong is read back as a long, which undoes the cast in Serialize; -1
					// goes out and comes back as -1.
					instance.db_request_id = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
				// 16 is field 2 as a varint: 2 << 3 | 0 = 16.
				case 16:
					instance.code = (vim.MarkerSearchSetOperation.Code) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
				// 26 is field 3, length-delimited: 3 << 3 | 2 = 26.
				case 26:
					instance.in_sets.Add(vim.MarkerSearchSet.DeserializeLengthDelimited(stream));
					continue;
				case 34:
					instance.out_sets.Add(vim.MarkerSearchSet.DeserializeLengthDelimited(stream));
					continue;
				case 40:
					instance.exist_errors = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					continue;
				default:
					// Multi-byte keys and any wire-type mismatches on known fields end up here and
					// are skipped.
					var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
					switch (key.Field)
					{
						default:
							if(key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
			}
		}
		return instance;
	}

	/// <summary>
	/// Bounded by a varint length prefix; running short of data or going past the bound both throw.
	/// </summary>
	public static vim.MarkerSearchSetOperation DeserializeLengthDelimited(System.IO.Stream stream, vim.MarkerSearchSetOperation instance)
	{
		instance.code = vim.MarkerSearchSetOperation.Code.GetAll;
		if (instance.in_sets == null)
			instance.in_sets = new System.Collections.Generic.List<vim.MarkerSearchSet>();
		if (instance.out_sets == null)
			instance.out_sets = new System.Collections.Generic.List<vim.MarkerSearchSet>();
		// The limit becomes an absolute stream position only after the prefix has been read.
		long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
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
			var keyByte = stream.ReadByte();
			if (keyByte == -1)
				throw new System.IO.EndOfStreamException();
			switch (keyByte)
			{
				case 8:
					instance.db_request_id = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
				case 16:
					instance.code = (vim.MarkerSearchSetOperation.Code) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
				case 26:
					instance.in_sets.Add(vim.MarkerSearchSet.DeserializeLengthDelimited(stream));
					continue;
				case 34:
					instance.out_sets.Add(vim.MarkerSearchSet.DeserializeLengthDelimited(stream));
					continue;
				case 40:
					instance.exist_errors = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					continue;
				default:
					var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
					switch (key.Field)
					{
						default:
							if(key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
			}
		}
		return instance;
	}

	/// <summary>
	/// The caller gives the length; reading starts at the current Position.
	/// </summary>
	public static vim.MarkerSearchSetOperation DeserializeLength(System.IO.Stream stream, int length, vim.MarkerSearchSetOperation instance)
	{
		instance.code = vim.MarkerSearchSetOperation.Code.GetAll;
		if (instance.in_sets == null)
			instance.in_sets = new System.Collections.Generic.List<vim.MarkerSearchSet>();
		if (instance.out_sets == null)
			instance.out_sets = new System.Collections.Generic.List<vim.MarkerSearchSet>();
		// An int length of 0 yields an empty message, and a negative one throws on the first
		// check.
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
			var keyByte = stream.ReadByte();
			if (keyByte == -1)
				throw new System.IO.EndOfStreamException();
			switch (keyByte)
			{
				case 8:
					instance.db_request_id = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
				case 16:
					instance.code = (vim.MarkerSearchSetOperation.Code) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
				case 26:
					instance.in_sets.Add(vim.MarkerSearchSet.DeserializeLengthDelimited(stream));
					continue;
				case 34:
					instance.out_sets.Add(vim.MarkerSearchSet.DeserializeLengthDelimited(stream));
					continue;
				case 40:
					instance.exist_errors = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
					continue;
				default:
					var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
					switch (key.Field)
					{
						default:
							if(key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
			}
		}
		return instance;
	}

	/// <summary>
	/// Writes db_request_id first, then code, following field order 1 and 2.
	/// </summary>
	public static void Serialize(System.IO.Stream stream, vim.MarkerSearchSetOperation instance)
	{
		stream.WriteByte(8);
		// A negative id becomes a large ulong; -1 becomes 0xFFFFFFFFFFFFFFFF, which takes the full
		// ten varint bytes.
		SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.db_request_id);
		stream.WriteByte(16);
		SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.code);
		if (instance.in_sets != null)
			foreach (var element in instance.in_sets)
			{
				// Each set gets key 26 and its own length prefix, worked out from a pooled buffer.
				stream.WriteByte(26);
				using var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream();
				vim.MarkerSearchSet.Serialize(ms, element);
				uint length = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
				ms.WriteTo(stream);
			}


		if (instance.out_sets != null)
			foreach (var element in instance.out_sets)
			{
				// 34 here is out_sets, field 4.
				stream.WriteByte(34);
				using var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream();
				vim.MarkerSearchSet.Serialize(ms, element);
				uint length = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
				ms.WriteTo(stream);
			}


		// exist_errors is always written, even when false.
		stream.WriteByte(40);
		SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.exist_errors);
	}

	/// <summary>
	/// The bytes are copied out before the pooled stream is disposed.
	/// </summary>
	public static byte[] SerializeToBytes(vim.MarkerSearchSetOperation instance)
	{
		using var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream();
		vim.MarkerSearchSetOperation.Serialize(ms, instance);
		return ms.ToArray();
	}

}
}
namespace vim {
/// <summary>
/// Carries favorite attributes and order items both ways. Fields 1 and 2 are db_request_id and
/// code, 3 and 4 are the incoming favorites and orders, and 5 and 6 are the outgoing ones; this
/// class has no exist_errors.
/// </summary>
public class FavoriteAttribOperation
{
	public long db_request_id { get; set; }

	public FavoriteAttribOperation.Code code { get; set; }

	/// <summary>
	/// Numbering differs from the other two Code enums: 3 is Visibility and Delete is 4, so a raw 3
	/// means a different operation here.
	/// </summary>
	public enum Code
	{
		GetAll = 0,
		Add = 1,
		Edit = 2,
		Visibility = 3,
		Delete = 4,
		Reorder = 5,
		/// <summary>
		/// order is a lower-case alias for Reorder, not a separate value.
		/// </summary>
		GET_ALL = GetAll, ADD = Add, add = Add, EDIT = Edit, edit = Edit, VISIBILITY = Visibility, visibility = Visibility, DELETE = Delete, delete = Delete, REORDER = Reorder, order = Reorder
	}


	public System.Collections.Generic.List<vim.FavoriteAttrib> in_favorites { get; set; }

	/// <summary>
	/// Elements are FavoriteAttribOrder.Item, which is read and written through that type's own
	/// static methods.
	/// </summary>
	public System.Collections.Generic.List<vim.FavoriteAttribOrder.Item> in_orders { get; set; }

	public System.Collections.Generic.List<vim.FavoriteAttrib> out_favorites { get; set; }

	public System.Collections.Generic.List<vim.FavoriteAttribOrder.Item> out_orders { get; set; }

	/// <summary>
	/// projectReference and projectUUID are not part of the encoded message.
	/// </summary>
	public ralveto.ProjectReference projectReference;
	public string projectUUID;
	public static vim.FavoriteAttribOperation Deserialize(System.IO.Stream stream)
	{
		var instance = new vim.FavoriteAttribOperation();
		Deserialize(stream, instance);
		return instance;
	}

	public static vim.FavoriteAttribOperation DeserializeLengthDelimited(System.IO.Stream stream)
	{
		var instance = new vim.FavoriteAttribOperation();
		DeserializeLengthDelimited(stream, instance);
		return instance;
	}

	public static vim.FavoriteAttribOperation DeserializeLength(System.IO.Stream stream, int length)
	{
		var instance = new vim.FavoriteAttribOperation();
		DeserializeLength(stream, length, instance);
		return instance;
	}

	public static vim.FavoriteAttribOperation Deserialize(byte[] buffer)
	{
		var instance = new vim.FavoriteAttribOperation();
		using var ms = new System.IO.MemoryStream(buffer);
		Deserialize(ms, instance);
		return instance;
	}

	public static vim.FavoriteAttribOperation Deserialize(byte[] buffer, vim.FavoriteAttribOperation instance)
	{
		using var ms = new System.IO.MemoryStream(buffer);
		Deserialize(ms, instance);
		return instance;
	}

	/// <summary>
	/// Decodes to end of stream into four lists keyed by fields 3 to 6.
	/// </summary>
	public static vim.FavoriteAttribOperation Deserialize(System.IO.Stream stream, vim.FavoriteAttribOperation instance)
	{
		// Each of the four lists is created only when it is null; lists that already exist are
		// appended to.
		instance.code = vim.FavoriteAttribOperation.Code.GetAll;
		if (instance.in_favorites == null)
			instance.in_favorites = new System.Collections.Generic.List<vim.FavoriteAttrib>();
		if (instance.in_orders == null)
			instance.in_orders = new System.Collections.Generic.List<vim.FavoriteAttribOrder.Item>();
		if (instance.out_favorites == null)
			instance.out_favorites = new System.Collections.Generic.List<vim.FavoriteAttrib>();
		if (instance.out_orders == null)
			instance.out_orders = new System.Collections.Generic.List<vim.FavoriteAttribOrder.Item>();
		while (true)
		{
			var keyByte = stream.ReadByte();
			if (keyByte == -1)
				break;
			switch (keyByte)
			{
				case 8:
					instance.db_request_id = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
				case 16:
					instance.code = (vim.FavoriteAttribOperation.Code) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
				case 26:
					instance.in_favorites.Add(vim.FavoriteAttrib.DeserializeLengthDelimited(stream));
					continue;
				case 34:
					// 34 here is field 4, in_orders, not an outgoing list as in the other two
					// classes.
					instance.in_orders.Add(vim.FavoriteAttribOrder.Item.DeserializeLengthDelimited(stream));
					continue;
				// 42 is field 5 with wire type 2: 5 << 3 | 2 = 42.
				case 42:
					instance.out_favorites.Add(vim.FavoriteAttrib.DeserializeLengthDelimited(stream));
					continue;
				// 50 is field 6 with wire type 2: 6 << 3 | 2 = 50.
				case 50:
					instance.out_orders.Add(vim.FavoriteAttribOrder.Item.DeserializeLengthDelimited(stream));
					continue;
				default:
					var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
					switch (key.Field)
					{
						default:
							if(key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
			}
		}
		return instance;
	}

	/// <summary>
	/// Reads a varint length prefix, then decodes up to that absolute limit.
	/// </summary>
	public static vim.FavoriteAttribOperation DeserializeLengthDelimited(System.IO.Stream stream, vim.FavoriteAttribOperation instance)
	{
		instance.code = vim.FavoriteAttribOperation.Code.GetAll;
		if (instance.in_favorites == null)
			instance.in_favorites = new System.Collections.Generic.List<vim.FavoriteAttrib>();
		if (instance.in_orders == null)
			instance.in_orders = new System.Collections.Generic.List<vim.FavoriteAttribOrder.Item>();
		if (instance.out_favorites == null)
			instance.out_favorites = new System.Collections.Generic.List<vim.FavoriteAttrib>();
		if (instance.out_orders == null)
			instance.out_orders = new System.Collections.Generic.List<vim.FavoriteAttribOrder.Item>();
		// For example, prefix 20 read at position 3 leaves Position at 4, so limit is 24.
		long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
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
			var keyByte = stream.ReadByte();
			if (keyByte == -1)
				throw new System.IO.EndOfStreamException();
			switch (keyByte)
			{
				case 8:
					instance.db_request_id = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
				case 16:
					instance.code = (vim.FavoriteAttribOperation.Code) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
				case 26:
					instance.in_favorites.Add(vim.FavoriteAttrib.DeserializeLengthDelimited(stream));
					continue;
				case 34:
					instance.in_orders.Add(vim.FavoriteAttribOrder.Item.DeserializeLengthDelimited(stream));
					continue;
				case 42:
					instance.out_favorites.Add(vim.FavoriteAttrib.DeserializeLengthDelimited(stream));
					continue;
				case 50:
					instance.out_orders.Add(vim.FavoriteAttribOrder.Item.DeserializeLengthDelimited(stream));
					continue;
				default:
					var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
					switch (key.Field)
					{
						default:
							if(key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
			}
		}
		return instance;
	}

	/// <summary>
	/// The caller gives the length; the limit is fixed once from Position when the method is
	/// entered.
	/// </summary>
	public static vim.FavoriteAttribOperation DeserializeLength(System.IO.Stream stream, int length, vim.FavoriteAttribOperation instance)
	{
		instance.code = vim.FavoriteAttribOperation.Code.GetAll;
		if (instance.in_favorites == null)
			instance.in_favorites = new System.Collections.Generic.List<vim.FavoriteAttrib>();
		if (instance.in_orders == null)
			instance.in_orders = new System.Collections.Generic.List<vim.FavoriteAttribOrder.Item>();
		if (instance.out_favorites == null)
			instance.out_favorites = new System.Collections.Generic.List<vim.FavoriteAttrib>();
		if (instance.out_orders == null)
			instance.out_orders = new System.Collections.Generic.List<vim.FavoriteAttribOrder.Item>();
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
			var keyByte = stream.ReadByte();
			if (keyByte == -1)
				throw new System.IO.EndOfStreamException();
			switch (keyByte)
			{
				case 8:
					instance.db_request_id = (long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
				case 16:
					instance.code = (vim.FavoriteAttribOperation.Code) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
					continue;
				case 26:
					instance.in_favorites.Add(vim.FavoriteAttrib.DeserializeLengthDelimited(stream));
					continue;
				case 34:
					instance.in_orders.Add(vim.FavoriteAttribOrder.Item.DeserializeLengthDelimited(stream));
					continue;
				case 42:
					instance.out_favorites.Add(vim.FavoriteAttrib.DeserializeLengthDelimited(stream));
					continue;
				case 50:
					instance.out_orders.Add(vim.FavoriteAttribOrder.Item.DeserializeLengthDelimited(stream));
					continue;
				default:
					var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
					switch (key.Field)
					{
						default:
							if(key.Field == 0)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");

							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							continue;
					}
			}
		}
		return instance;
	}

	/// <summary>
	/// Only db_request_id and code are always written. With all four lists null or empty, the
	/// output holds just those two fields.
	/// </summary>
	public static void Serialize(System.IO.Stream stream, vim.FavoriteAttribOperation instance)
	{
		stream.WriteByte(8);
		SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.db_request_id);
		stream.WriteByte(16);
		SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.code);
		if (instance.in_favorites != null)
			foreach (var element in instance.in_favorites)
			{
				stream.WriteByte(26);
				using var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream();
				vim.FavoriteAttrib.Serialize(ms, element);
				uint length = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
				ms.WriteTo(stream);
			}


		if (instance.in_orders != null)
			foreach (var element in instance.in_orders)
			{
				// Order items use key 34 (field 4), each with its own length prefix.
				stream.WriteByte(34);
				using var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream();
				vim.FavoriteAttribOrder.Item.Serialize(ms, element);
				uint length = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
				ms.WriteTo(stream);
			}


		if (instance.out_favorites != null)
			foreach (var element in instance.out_favorites)
			{
				// Outgoing favorites use key 42 (field 5).
				stream.WriteByte(42);
				using var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream();
				vim.FavoriteAttrib.Serialize(ms, element);
				uint length = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
				ms.WriteTo(stream);
			}


		if (instance.out_orders != null)
			foreach (var element in instance.out_orders)
			{
				// Outgoing order items use key 50 (field 6).
				stream.WriteByte(50);
				using var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream();
				vim.FavoriteAttribOrder.Item.Serialize(ms, element);
				uint length = (uint)ms.Length;
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
				ms.WriteTo(stream);
			}

	}

	/// <summary>
	/// The bytes are copied out before the pooled stream is disposed.
	/// </summary>
	public static byte[] SerializeToBytes(vim.FavoriteAttribOperation instance)
	{
		using var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream();
		vim.FavoriteAttribOperation.Serialize(ms, instance);
		return ms.ToArray();
	}

}
}
