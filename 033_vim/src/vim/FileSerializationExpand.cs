/*
 * Reads and writes four message types in the Protocol Buffers wire format: a project reference
 * with a last-access time, a list of those, a team member record, and a team made of members. Each
 * type has three read loops that differ only in where they stop. Deserialize runs to the end of
 * the stream, DeserializeLengthDelimited first reads a varint byte count, and DeserializeLength
 * takes the count from the caller; the byte-array and no-instance overloads only wrap these.
 * Nested and repeated messages are read through the inner type's DeserializeLengthDelimited. They
 * are written by first serializing into a pooled memory stream, so their length can be written
 * ahead of their bytes. Fields with numbers the readers do not handle are skipped.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
namespace vim
{
/// <summary>
/// Field 1 holds a nested SProjectReference and field 2 holds the access time as a varint of
/// DateTime ticks.
/// </summary>
public class SProjectLastAccess
{
	/// <summary>
	/// Stays null when field 1 is absent from the input; Serialize then leaves field 1 out.
	/// </summary>
	public SProjectReference projectReference { get; set; }

	/// <summary>
	/// Only the Ticks count goes on the wire, so the DateTimeKind is not carried and a value read
	/// back has Kind Unspecified.
	/// </summary>
	public DateTime lastAccess { get; set; }

	/// <summary>
	/// Treats the whole rest of the stream as one message, so any bytes after it would be parsed as
	/// more fields of the same instance.
	/// </summary>
	public static SProjectLastAccess Deserialize(Stream stream)
	{
		var instance = new SProjectLastAccess();
		Deserialize(stream, instance);
		return instance;
	}
	
	/// <summary>
	/// Expects a varint byte count before the body; SProjectsLastAccess uses this form for each
	/// list entry.
	/// </summary>
	public static SProjectLastAccess DeserializeLengthDelimited(Stream stream)
	{
		var instance = new SProjectLastAccess();
		DeserializeLengthDelimited(stream, instance);
		return instance;
	}

	/// <summary>
	/// For callers that already know the body size; no prefix is read from the stream.
	/// </summary>
	public static SProjectLastAccess DeserializeLength(Stream stream, int length)
	{
		var instance = new SProjectLastAccess();
		DeserializeLength(stream, length, instance);
		return instance;
	}

	public static SProjectLastAccess Deserialize(byte[] buffer)
	{
		var instance = new SProjectLastAccess();
		using(var ms = new MemoryStream(buffer))
			Deserialize(ms, instance);
		return instance;
	}

	/// <summary>
	/// Merges into an existing instance: fields present in the buffer overwrite, and absent fields
	/// keep their current values.
	/// </summary>
	public static SProjectLastAccess Deserialize(byte[] buffer, SProjectLastAccess instance)
	{
		using(var ms = new MemoryStream(buffer))
			Deserialize(ms, instance);
		return instance;
	}
	
	/// <summary>
	/// Reaching end of stream is the normal exit here, whereas the bounded readers below treat it
	/// as an error.
	/// </summary>
	public static SProjectLastAccess Deserialize(Stream stream, SProjectLastAccess instance)
	{
		while (true)
		{
			int keyByte = stream.ReadByte();
			if (keyByte == -1)
				break;
			
			// Each tag byte is (field number << 3) | wire type, so 10 is field 1 with
			// length-delimited type 2 and 16 is field 2 with varint type 0. Matching the whole
			// byte also checks the wire type.
			switch (keyByte)
			{
				case 10:
					// A second field 1 in the input merges into the reference already present
					// instead of replacing it, following protobuf merge rules.
					if (instance.projectReference == null)
						instance.projectReference = SProjectReference.DeserializeLengthDelimited(stream);
					else
						SProjectReference.DeserializeLengthDelimited(stream, instance.projectReference);
					continue;
				case 16:
					// The varint is read unsigned and cast to long; the DateTime constructor
					// throws if the tick count is negative or above DateTime.MaxValue.Ticks.
					instance.lastAccess = new DateTime((long)ProtocolParser.ReadUInt64(stream));
					continue;
				default:
					// Any tag byte not matched above, including the first byte of a multi-byte
					// tag, is decoded here together with the bytes that follow it.
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch(key.Field)
					{
						// Field number 0 cannot appear in valid data, so seeing it means the read
						// has lost its place in the stream.
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
					// Skips the field's content by its wire type, so inputs carrying extra fields
					// still load.
					ProtocolParser.SkipKey(stream, key);
					continue;
			}
		}
		return instance;
	}

	public static SProjectLastAccess DeserializeLengthDelimited(Stream stream, SProjectLastAccess instance)
	{
		// Turns the byte count into an absolute end position, which needs a stream that reports
		// Position. Example: if reading the prefix 12 leaves Position at 40, the loop stops at 52.
		long length = ProtocolParser.ReadUInt32(stream);
		length += stream.Position;
		while (stream.Position < length)
		{
			int keyByte = stream.ReadByte();
			// Running out of bytes before the end position means the input was cut short.
			if (keyByte == -1)
				throw new System.IO.EndOfStreamException();
			switch (keyByte)
			{
				case 10:
					if (instance.projectReference == null)
						instance.projectReference = SProjectReference.DeserializeLengthDelimited(stream);
					else
						SProjectReference.DeserializeLengthDelimited(stream, instance.projectReference);
					continue;
				case 16:
					instance.lastAccess = new DateTime((long)ProtocolParser.ReadUInt64(stream));
					continue;
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch(key.Field)
					{
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
					ProtocolParser.SkipKey(stream, key);
				continue;
			}
		}
		
		// A field whose content crossed the end position leaves Position past it. The loop exits
		// on that, and this check turns the overrun into an error.
		if (stream.Position != length)
			throw new System.InvalidOperationException("Read past max limit");
		
		return instance;
	}

	public static SProjectLastAccess DeserializeLength(Stream stream, int length, SProjectLastAccess instance)
	{
		// Same bounding as DeserializeLengthDelimited, but the count comes from the caller; for
		// example, Position 100 and length 20 give a limit of 120.
		long _limit = stream.Position + length;
		while (stream.Position < _limit)
		{
			int keyByte = stream.ReadByte();
			if (keyByte == -1)
				throw new System.IO.EndOfStreamException();
			switch (keyByte)
			{
				case 10:
					if (instance.projectReference == null)
						instance.projectReference = SProjectReference.DeserializeLengthDelimited(stream);
					else
						SProjectReference.DeserializeLengthDelimited(stream, instance.projectReference);
					continue;
				case 16:
					instance.lastAccess = new DateTime((long)ProtocolParser.ReadUInt64(stream));
					continue;
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch(key.Field)
					{
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
					ProtocolParser.SkipKey(stream, key);
					continue;
			}
		}
		
		// Catches a last field that ran past the caller's limit.
		if (stream.Position != _limit)
			throw new System.InvalidOperationException("Read past max limit");
		
		return instance;
	}
	
	
	/// <summary>
	/// Field 1 is written only when set, but field 2 is written every time, so a default DateTime
	/// still costs two bytes: the tag and a zero varint.
	/// </summary>
	public static void Serialize(Stream stream, SProjectLastAccess instance)
	{
		if (instance.projectReference != null)
		{
			stream.WriteByte(0xa);
			// The reference is serialized into a pooled buffer first because its length prefix
			// must come before the body and is only known once the body is written.
			using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				SProjectReference.Serialize(ms, instance.projectReference);
				// This byte count is what the length-delimited read of field 1 in the readers
				// above consumes first.
				uint _sz = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, _sz);
				ms.WriteTo(stream);
			}
		}

		stream.WriteByte(16);
		ProtocolParser.WriteUInt64(stream, (ulong)instance.lastAccess.Ticks);
	}
	
	/// <summary>
	/// ToArray copies the bytes out, so the returned array stays valid after the pooled stream is
	/// disposed.
	/// </summary>
	public static byte[] SerializeToBytes(SProjectLastAccess instance)
	{
		using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
		{
			Serialize(ms, instance);
			return ms.ToArray();
		}
	}
}

/// <summary>
/// Wraps repeated field 1, where each SProjectLastAccess entry is stored length-delimited.
/// </summary>
public class SProjectsLastAccess
{
	/// <summary>
	/// The readers create this list if it is null and append to it, so reading into an instance
	/// that already has items keeps the old items in front.
	/// </summary>
	public System.Collections.Generic.List<vim.SProjectLastAccess> list { get; set; }

	public static SProjectsLastAccess Deserialize(Stream stream)
	{
		var instance = new SProjectsLastAccess();
		Deserialize(stream, instance);
		return instance;
	}
	
	public static SProjectsLastAccess DeserializeLengthDelimited(Stream stream)
	{
		var instance = new SProjectsLastAccess();
		DeserializeLengthDelimited(stream, instance);
		return instance;
	}

	public static SProjectsLastAccess DeserializeLength(Stream stream, int length)
	{
		var instance = new SProjectsLastAccess();
		DeserializeLength(stream, length, instance);
		return instance;
	}

	public static SProjectsLastAccess Deserialize(byte[] buffer)
	{
		var instance = new SProjectsLastAccess();
		using(var ms = new MemoryStream(buffer))
			Deserialize(ms, instance);
		return instance;
	}

	public static SProjectsLastAccess Deserialize(byte[] buffer, SProjectsLastAccess instance)
	{
		using(var ms = new MemoryStream(buffer))
			Deserialize(ms, instance);
		return instance;
	}
	
	/// <summary>
	/// Creating the list before the loop means a result from these readers has an empty list, not
	/// null, when the input has no entries.
	/// </summary>
	public static SProjectsLastAccess Deserialize(Stream stream, SProjectsLastAccess instance)
	{
		if (instance.list == null)
			instance.list = new List<vim.SProjectLastAccess>();
		while (true)
		{
			int keyByte = stream.ReadByte();
			if (keyByte == -1)
				break;
			switch (keyByte)
			{
				case 10:
					// Each occurrence of field 1 adds one entry, in input order. The entry's own
					// length prefix bounds its read, so it cannot consume the next entry's tag.
					instance.list.Add(SProjectLastAccess.DeserializeLengthDelimited(stream));
					continue;
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch(key.Field)
					{
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
					ProtocolParser.SkipKey(stream, key);
					continue;
			}
		}
		return instance;
	}

	public static SProjectsLastAccess DeserializeLengthDelimited(Stream stream, SProjectsLastAccess instance)
	{
		if (instance.list == null)
			instance.list = new List<vim.SProjectLastAccess>();
		// A prefix of 0 sets the end to the current position, so the loop does not run and the
		// list is left as it was.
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
					instance.list.Add(SProjectLastAccess.DeserializeLengthDelimited(stream));
					continue;
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch(key.Field)
					{
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
					ProtocolParser.SkipKey(stream, key);
				continue;
			}
		}
		
		// Fires when an entry's declared length reaches past this list's own end.
		if (stream.Position != length)
			throw new System.InvalidOperationException("Read past max limit");
		
		return instance;
	}

	public static SProjectsLastAccess DeserializeLength(Stream stream, int length, SProjectsLastAccess instance)
	{
		if (instance.list == null)
			instance.list = new List<vim.SProjectLastAccess>();
		// The limit is fixed before reading, so entries are checked against the caller's byte
		// count.
		long _limit = stream.Position + length;
		while (stream.Position < _limit)
		{
			int keyByte = stream.ReadByte();
			if (keyByte == -1)
				throw new System.IO.EndOfStreamException();
			switch (keyByte)
			{
				case 10:
					instance.list.Add(SProjectLastAccess.DeserializeLengthDelimited(stream));
					continue;
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch(key.Field)
					{
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
					ProtocolParser.SkipKey(stream, key);
					continue;
			}
		}
		
		if (stream.Position != _limit)
			throw new System.InvalidOperationException("Read past max limit");
		
		return instance;
	}
	
	
	/// <summary>
	/// Writes nothing for a null or an empty list, and both read back as an empty list.
	/// </summary>
	public static void Serialize(Stream stream, SProjectsLastAccess instance)
	{
		if (instance.list != null)
		{
		foreach (var itemlist in instance.list)
		{
			// Every entry gets its own tag 0xa (field 1, length-delimited) and its own length
			// prefix; entries are written one after another, not packed.
			stream.WriteByte(0xa);
			// A separate pooled buffer for each entry measures that entry alone, giving the prefix
			// that SProjectLastAccess.DeserializeLengthDelimited reads back.
			using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				SProjectLastAccess.Serialize(ms, itemlist);
				uint _sz = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, _sz);
				ms.WriteTo(stream);
			}
		}
		}
	}
	
	/// <summary>
	/// Returns a copy of the serialized list. Serialize writes no outer length prefix, so the bytes
	/// suit Deserialize(byte[]).
	/// </summary>
	public static byte[] SerializeToBytes(SProjectsLastAccess instance)
	{
		using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
		{
			Serialize(ms, instance);
			return ms.ToArray();
		}
	}
}

/// <summary>
/// Carries fifteen fields, numbered 1 to 8 and 10 to 16. Number 9 has no case in the readers and is
/// skipped like any other unhandled field.
/// </summary>
public class SProjectTeamUser
{
	public int id { get; set; }

	public string firstname { get; set; }

	public string lastname { get; set; }

	public string email { get; set; }

	public bool invited { get; set; }

	public int accesslevel { get; set; }

	public string avatar { get; set; }

	public int member_id { get; set; }

	public string company { get; set; }

	public string department { get; set; }

	public string location { get; set; }

	public int status { get; set; }

	public int suspendedReason { get; set; }

	public int role { get; set; }

	/// <summary>
	/// Field 16 is the only field whose tag needs two bytes, so the readers decode it in the
	/// generic key path, not the single-byte switch.
	/// </summary>
	public int accessRoleId { get; set; }

	public static SProjectTeamUser Deserialize(Stream stream)
	{
		var instance = new SProjectTeamUser();
		Deserialize(stream, instance);
		return instance;
	}
	
	public static SProjectTeamUser DeserializeLengthDelimited(Stream stream)
	{
		var instance = new SProjectTeamUser();
		DeserializeLengthDelimited(stream, instance);
		return instance;
	}

	public static SProjectTeamUser DeserializeLength(Stream stream, int length)
	{
		var instance = new SProjectTeamUser();
		DeserializeLength(stream, length, instance);
		return instance;
	}

	public static SProjectTeamUser Deserialize(byte[] buffer)
	{
		var instance = new SProjectTeamUser();
		using(var ms = new MemoryStream(buffer))
			Deserialize(ms, instance);
		return instance;
	}

	public static SProjectTeamUser Deserialize(byte[] buffer, SProjectTeamUser instance)
	{
		using(var ms = new MemoryStream(buffer))
			Deserialize(ms, instance);
		return instance;
	}
	
	/// <summary>
	/// Reads to end of stream. Fields not present keep whatever value the instance already had.
	/// </summary>
	public static SProjectTeamUser Deserialize(Stream stream, SProjectTeamUser instance)
	{
		while (true)
		{
			int keyByte = stream.ReadByte();
			if (keyByte == -1)
				break;
			
			// Single-byte tags cover fields 1 to 15. For example, 82 = 10<<3 | 2 is field 10 as a
			// string, and 104 = 13<<3 | 0 is field 13 as a varint.
			switch (keyByte)
			{
				case 8:
					// Varints are read as 64-bit and cast down. In the default unchecked context a
					// value written from -1 (0xFFFFFFFFFFFFFFFF) comes back as -1, and any bits
					// above 32 are dropped.
					instance.id = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 18:
					instance.firstname = ProtocolParser.ReadString(stream);
					continue;
				case 26:
					instance.lastname = ProtocolParser.ReadString(stream);
					continue;
				case 34:
					instance.email = ProtocolParser.ReadString(stream);
					continue;
				case 40:
					instance.invited = ProtocolParser.ReadBool(stream);
					continue;
				case 48:
					instance.accesslevel = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 58:
					instance.avatar = ProtocolParser.ReadString(stream);
					continue;
				case 64:
					instance.member_id = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 82:
					instance.company = ProtocolParser.ReadString(stream);
					continue;
				case 90:
					instance.department = ProtocolParser.ReadString(stream);
					continue;
				case 98:
					instance.location = ProtocolParser.ReadString(stream);
					continue;
				case 104:
					instance.status = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 112:
					instance.suspendedReason = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 120:
					instance.role = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				default:
					// Field 16 has tag 128 (16<<3 | 0), which as a varint is the two bytes 128
					// then 1. It never matches a single-byte case, so it arrives here.
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch(key.Field)
					{
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						case 16:
							if(key.WireType != Wire.Varint)
								break;
							instance.accessRoleId = (int)ProtocolParser.ReadUInt64(stream);
							break;
						default:
							// Other unhandled fields, field 9 included, are skipped by wire type.
							ProtocolParser.SkipKey(stream, key);
							break;
					}
					continue;
			}
		}
		return instance;
	}

	/// <summary>
	/// SProjectTeam reads each member through this method. The prefix bounds the read, so the next
	/// member's tag is not taken as a field of this one.
	/// </summary>
	public static SProjectTeamUser DeserializeLengthDelimited(Stream stream, SProjectTeamUser instance)
	{
		// The count is relative to the byte after the prefix, hence adding the current Position.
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
					instance.id = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 18:
					instance.firstname = ProtocolParser.ReadString(stream);
					continue;
				case 26:
					instance.lastname = ProtocolParser.ReadString(stream);
					continue;
				case 34:
					instance.email = ProtocolParser.ReadString(stream);
					continue;
				case 40:
					instance.invited = ProtocolParser.ReadBool(stream);
					continue;
				case 48:
					instance.accesslevel = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 58:
					instance.avatar = ProtocolParser.ReadString(stream);
					continue;
				case 64:
					instance.member_id = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 82:
					instance.company = ProtocolParser.ReadString(stream);
					continue;
				case 90:
					instance.department = ProtocolParser.ReadString(stream);
					continue;
				case 98:
					instance.location = ProtocolParser.ReadString(stream);
					continue;
				case 104:
					instance.status = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 112:
					instance.suspendedReason = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 120:
					instance.role = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch(key.Field)
					{
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						case 16:
							if(key.WireType != Wire.Varint)
								break;
							instance.accessRoleId = (int)ProtocolParser.ReadUInt64(stream);
							break;
						default:
							ProtocolParser.SkipKey(stream, key);
							break;
					}
				continue;
			}
		}
		
		// A string or varint that ran past the member's declared end leaves Position beyond it,
		// which is reported here.
		if (stream.Position != length)
			throw new System.InvalidOperationException("Read past max limit");
		
		return instance;
	}

	/// <summary>
	/// Same field handling as the other readers, stopped at a byte count the caller supplies.
	/// </summary>
	public static SProjectTeamUser DeserializeLength(Stream stream, int length, SProjectTeamUser instance)
	{
		// Example: Position 0 and length 30 stop the read at byte 30. A length of 0 reads nothing
		// and leaves the instance unchanged.
		long _limit = stream.Position + length;
		while (stream.Position < _limit)
		{
			int keyByte = stream.ReadByte();
			if (keyByte == -1)
				throw new System.IO.EndOfStreamException();
			switch (keyByte)
			{
				case 8:
					instance.id = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 18:
					instance.firstname = ProtocolParser.ReadString(stream);
					continue;
				case 26:
					instance.lastname = ProtocolParser.ReadString(stream);
					continue;
				case 34:
					instance.email = ProtocolParser.ReadString(stream);
					continue;
				case 40:
					instance.invited = ProtocolParser.ReadBool(stream);
					continue;
				case 48:
					instance.accesslevel = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 58:
					instance.avatar = ProtocolParser.ReadString(stream);
					continue;
				case 64:
					instance.member_id = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 82:
					instance.company = ProtocolParser.ReadString(stream);
					continue;
				case 90:
					instance.department = ProtocolParser.ReadString(stream);
					continue;
				case 98:
					instance.location = ProtocolParser.ReadString(stream);
					continue;
				case 104:
					instance.status = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 112:
					instance.suspendedReason = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				case 120:
					instance.role = (int)ProtocolParser.ReadUInt64(stream);
					continue;
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch(key.Field)
					{
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						case 16:
							if(key.WireType != Wire.Varint)
								break;
							instance.accessRoleId = (int)ProtocolParser.ReadUInt64(stream);
							break;
						default:
							ProtocolParser.SkipKey(stream, key);
							break;
					}
					continue;
			}
		}
		
		if (stream.Position != _limit)
			throw new System.InvalidOperationException("Read past max limit");
		
		return instance;
	}
	
	
	/// <summary>
	/// Writes fields in number order. Strings are written only when non-null, so a null reads back
	/// as null on a fresh instance, while the int and bool fields are written every time, even when
	/// zero or false.
	/// </summary>
	public static void Serialize(Stream stream, SProjectTeamUser instance)
	{
		stream.WriteByte(8);
		// Casting an int to ulong sign-extends, so an id of -1 becomes a ten-byte varint.
		// Non-negative values take one to five bytes.
		ProtocolParser.WriteUInt64(stream, (ulong)instance.id);
		if (instance.firstname != null)
		{
			stream.WriteByte(18);
			ProtocolParser.WriteString(stream, instance.firstname);
		}
		if (instance.lastname != null)
		{
			stream.WriteByte(26);
			ProtocolParser.WriteString(stream, instance.lastname);
		}
		if (instance.email != null)
		{
			stream.WriteByte(34);
			ProtocolParser.WriteString(stream, instance.email);
		}

		stream.WriteByte(40);
		ProtocolParser.WriteBool(stream, instance.invited);

		stream.WriteByte(48);
		ProtocolParser.WriteUInt64(stream, (ulong)instance.accesslevel);
		if (instance.avatar != null)
		{
			stream.WriteByte(58);
			ProtocolParser.WriteString(stream, instance.avatar);
		}

		stream.WriteByte(64);
		ProtocolParser.WriteUInt64(stream, (ulong)instance.member_id);
		if (instance.company != null)
		{
			stream.WriteByte(82);
			ProtocolParser.WriteString(stream, instance.company);
		}
		if (instance.department != null)
		{
			stream.WriteByte(90);
			ProtocolParser.WriteString(stream, instance.department);
		}
		if (instance.location != null)
		{
			stream.WriteByte(98);
			ProtocolParser.WriteString(stream, instance.location);
		}

		stream.WriteByte(104);
		ProtocolParser.WriteUInt64(stream, (ulong)instance.status);

		stream.WriteByte(112);
		ProtocolParser.WriteUInt64(stream, (ulong)instance.suspendedReason);

		stream.WriteByte(120);
		ProtocolParser.WriteUInt64(stream, (ulong)instance.role);

		// The two-byte tag for field 16: 16<<3 | 0 = 128, which as a varint is 0x80 then 0x01.
		stream.Write(new byte [] {128, 1}, 0, 2);
		ProtocolParser.WriteUInt64(stream, (ulong)instance.accessRoleId);
	}
	
	/// <summary>
	/// Returns the bare message with no length prefix. Pass the bytes to Deserialize(byte[]), not
	/// to the length-delimited reader.
	/// </summary>
	public static byte[] SerializeToBytes(SProjectTeamUser instance)
	{
		using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
		{
			Serialize(ms, instance);
			return ms.ToArray();
		}
	}
}

/// <summary>
/// Holds the members as repeated field 1, each a length-delimited SProjectTeamUser.
/// </summary>
public class SProjectTeam
{
	public System.Collections.Generic.List<vim.SProjectTeamUser> users { get; set; }

	public static SProjectTeam Deserialize(Stream stream)
	{
		var instance = new SProjectTeam();
		Deserialize(stream, instance);
		return instance;
	}
	
	public static SProjectTeam DeserializeLengthDelimited(Stream stream)
	{
		var instance = new SProjectTeam();
		DeserializeLengthDelimited(stream, instance);
		return instance;
	}

	public static SProjectTeam DeserializeLength(Stream stream, int length)
	{
		var instance = new SProjectTeam();
		DeserializeLength(stream, length, instance);
		return instance;
	}

	public static SProjectTeam Deserialize(byte[] buffer)
	{
		var instance = new SProjectTeam();
		using(var ms = new MemoryStream(buffer))
			Deserialize(ms, instance);
		return instance;
	}

	public static SProjectTeam Deserialize(byte[] buffer, SProjectTeam instance)
	{
		using(var ms = new MemoryStream(buffer))
			Deserialize(ms, instance);
		return instance;
	}
	
	public static SProjectTeam Deserialize(Stream stream, SProjectTeam instance)
	{
		// Ensures a read result has a non-null users list even when the input holds no members.
		if (instance.users == null)
			instance.users = new List<vim.SProjectTeamUser>();
		while (true)
		{
			int keyByte = stream.ReadByte();
			if (keyByte == -1)
				break;
			switch (keyByte)
			{
				case 10:
					// Appends each member in input order, and the member's length prefix limits
					// how far its fields are read.
					instance.users.Add(SProjectTeamUser.DeserializeLengthDelimited(stream));
					continue;
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch(key.Field)
					{
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
					ProtocolParser.SkipKey(stream, key);
					continue;
			}
		}
		return instance;
	}

	public static SProjectTeam DeserializeLengthDelimited(Stream stream, SProjectTeam instance)
	{
		if (instance.users == null)
			instance.users = new List<vim.SProjectTeamUser>();
		// The end position is computed once; nested member reads advance Position toward it.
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
					instance.users.Add(SProjectTeamUser.DeserializeLengthDelimited(stream));
					continue;
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch(key.Field)
					{
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
					ProtocolParser.SkipKey(stream, key);
				continue;
			}
		}
		
		// Fires when a member's declared length reaches past the team's own end.
		if (stream.Position != length)
			throw new System.InvalidOperationException("Read past max limit");
		
		return instance;
	}

	public static SProjectTeam DeserializeLength(Stream stream, int length, SProjectTeam instance)
	{
		if (instance.users == null)
			instance.users = new List<vim.SProjectTeamUser>();
		// Example: a limit of Position + 0 skips the loop, so the list is only created, not
		// filled.
		long _limit = stream.Position + length;
		while (stream.Position < _limit)
		{
			int keyByte = stream.ReadByte();
			if (keyByte == -1)
				throw new System.IO.EndOfStreamException();
			switch (keyByte)
			{
				case 10:
					instance.users.Add(SProjectTeamUser.DeserializeLengthDelimited(stream));
					continue;
				default:
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch(key.Field)
					{
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
					ProtocolParser.SkipKey(stream, key);
					continue;
			}
		}
		
		if (stream.Position != _limit)
			throw new System.InvalidOperationException("Read past max limit");
		
		return instance;
	}
	
	
	/// <summary>
	/// Writes each member as tag 0xa, a varint length and the member's bytes. A null or empty list
	/// writes nothing at all.
	/// </summary>
	public static void Serialize(Stream stream, SProjectTeam instance)
	{
		if (instance.users != null)
		{
		foreach (var itemusers in instance.users)
		{
			stream.WriteByte(0xa);
			// A fresh pooled buffer per member gives that member's exact byte count for the
			// prefix.
			using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				SProjectTeamUser.Serialize(ms, itemusers);
				uint _sz = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, _sz);
				ms.WriteTo(stream);
			}
		}
		}
	}
	
	/// <summary>
	/// The returned array is the team body without an outer length prefix, readable by
	/// Deserialize(byte[]).
	/// </summary>
	public static byte[] SerializeToBytes(SProjectTeam instance)
	{
		using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
		{
			Serialize(ms, instance);
			return ms.ToArray();
		}
	}
}

}
