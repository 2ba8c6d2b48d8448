/*
 * Two protocol-buffer message types, each with hand-written reading and writing code built on
 * SilentOrbit's ProtocolParser. SetRef keeps an identifier as a System.Guid in GUID and mirrors it
 * into the string field guid, which is what goes on the wire. BeforeSerialize copies GUID into
 * guid before writing, and AfterDeserialize parses guid back into GUID after reading.
 * SectionBoxCondition holds a list of planes and an optional bind3d, each written as a
 * length-prefixed nested message. Each type reads in three ways: to end of stream, after a varint
 * length prefix, or for a length the caller supplies.
 */
using SilentOrbit.ProtocolBuffers;
using System.Collections.Generic;
using System.IO;
namespace vim.SearchProto
{
	public class SetRef
	{		public System.Guid GUID { get; internal set; }
		/// <summary>
		/// Writes GUID into the wire field guid. Guid.Empty becomes null, so Serialize leaves field
		/// 1 out entirely rather than writing an empty GUID string.
		/// </summary>
		public void update_guid()
		{
			if (GUID != System.Guid.Empty)
				guid = GUID.ToString();
			else
				guid = null;
		}
		public void update_GUID()
		{
			// A null or empty guid gives Guid.Empty. A malformed string is also mapped to Empty by
			// the catch below instead of throwing.
			if (System.String.IsNullOrEmpty(guid))
			{
				GUID = System.Guid.Empty;
			}
			else
			{
				try
				{
					GUID = new System.Guid(guid);
				}
				catch
				{
					GUID = System.Guid.Empty;
				}
			}
		}

		/// <summary>
		/// Two nulls count as equal and exactly one null as unequal. The comparison uses the typed
		/// GUID, not the guid string, so both objects need GUID kept in sync with guid.
		/// </summary>
		public static bool IsEquals(SetRef r0, SetRef r1)
		{
			if (r0 == null && r1 == null)
				return true;
			else if (r0 == null || r1 == null)
				return false;
			else
			{
				if (r0.GUID != r1.GUID)
					return false;

				return vim.Marker.IsEquals(r0.path, r1.path);
			}
		}

		public string guid { get; set; }

		public List<string> path { get; set; }

		/// <summary>
		/// Serialize calls this first, so any value assigned straight to guid is overwritten from
		/// GUID before it is written.
		/// </summary>
		public void BeforeSerialize()
		{
      update_guid();
		}

		/// <summary>
		/// Every SetRef Deserialize path ends here, so GUID reflects the last guid read.
		/// </summary>
		public void AfterDeserialize()
		{
      update_GUID();
		}

		public static SetRef Deserialize(Stream stream)
		{
			var instance = new SetRef ();
			return Deserialize (stream, instance);
		}

		public static SetRef DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SetRef();
			return DeserializeLengthDelimited(stream, instance);
		}

		public static SetRef DeserializeLength(Stream stream, int length)
		{
			var instance = new SetRef();
			return DeserializeLength(stream, length, instance);
		}

		/// <summary>
		/// The temporary MemoryStream is disposed after reading. The instance stays usable because
		/// its fields hold the decoded values.
		/// </summary>
		public static SetRef Deserialize(byte[] buffer)
		{
			var instance = new SetRef ();
			using (var ms = new MemoryStream (buffer))
				Deserialize (ms, instance);
			return instance;
		}

		public static SetRef Deserialize(byte[] buffer, SetRef instance)
		{
			using (var ms = new MemoryStream (buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads until ReadByte reports end of stream. If the instance is reused, path entries are
		/// appended to those already there, while guid keeps only the last value seen.
		/// </summary>
		public static SetRef Deserialize(Stream stream, SetRef instance)
		{
			if (instance.path == null)
				instance.path = new List<string>();
			while (true)
			{
				// Keys 10 and 18 are field 1 and field 2 with wire type 2 (length-delimited),
				// since (1<<3)|2 = 10 and (2<<3)|2 = 18. Each fits in a single varint byte, which
				// is why one byte can be matched directly.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					default:
					{
						// For any other key, ReadKey starts from the byte already consumed and
						// finishes decoding the varint key.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						// Field number 0 is not valid in protocol buffers, so it points to corrupt
						// or misaligned input.
						if (field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						// Unknown fields are skipped according to their wire type, so newer
						// writers with extra fields can still be read.
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
					case 10:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.path.Add(ProtocolParser.ReadString(stream));
						continue;
				}
			}
			instance.AfterDeserialize();
			return instance;
		}
    
		public static SetRef DeserializeLengthDelimited(Stream stream, SetRef instance)
		{
			if (instance.path == null)
				instance.path = new List<string>();
			// The prefix counts bytes after itself. For example, if prefix 20 is read and the
			// stream is then at 5, the limit is 25.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
					case 10:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.path.Add(ProtocolParser.ReadString(stream));
						continue;
				}
			}
			// A field whose bytes cross the limit leaves Position past it. That is rejected here
			// rather than silently consuming part of the next message.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			instance.AfterDeserialize();
			return instance;
		}
    
		public static SetRef DeserializeLength(Stream stream, int length, SetRef instance)
		{
			if (instance.path == null)
				instance.path = new List<string>();
			// Like the length-delimited form, except the caller has already read or knows the
			// length.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
					case 10:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.path.Add(ProtocolParser.ReadString(stream));
						continue;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			instance.AfterDeserialize();
			return instance;
		}
    
		/// <summary>
		/// Writes no length prefix of its own. A caller that embeds SetRef in another message must
		/// add one.
		/// </summary>
		public static void Serialize(Stream stream, SetRef instance)
		{
			instance.BeforeSerialize();

			if (instance.guid != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, instance.guid);
			}
			// path is written as repeated, non-packed field 2, with one key byte and one string
			// per entry. An empty list writes nothing.
			if (instance.path != null)
				foreach (var i in instance.path)
				{
					stream.WriteByte(18);
					ProtocolParser.WriteString(stream, i);
				}
		}

		public static byte[] SerializeToBytes(SetRef instance)
		{
			// Uses a pooled stream from the parser's manager. ToArray copies the bytes out before
			// the stream is disposed and returned to the pool.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	
	}
	
}
namespace vim.SearchProto
{
	/// <summary>
	/// Unlike SetRef, this type has no Before/After hooks, so reading and writing change no derived
	/// state.
	/// </summary>
	public class SectionBoxCondition
		
	{public Bind3d bind3d { get; set; }
		/// <summary>
		/// A public field, not a property. Deserialize creates the list when it is null and
		/// otherwise appends to it.
		/// </summary>
		public List<vim.Plane> sectioncuts;

		public static SectionBoxCondition Deserialize(Stream stream)
		{
			var instance = new SectionBoxCondition ();
			return Deserialize (stream, instance);
		}

		public static SectionBoxCondition DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SectionBoxCondition();
			return DeserializeLengthDelimited(stream, instance);
		}

		public static SectionBoxCondition DeserializeLength(Stream stream, int length)
		{
			var instance = new SectionBoxCondition();
			return DeserializeLength(stream, length, instance);
		}

		public static SectionBoxCondition Deserialize(byte[] buffer)
		{
			var instance = new SectionBoxCondition ();
			using (var ms = new MemoryStream (buffer))
				Deserialize (ms, instance);
			return instance;
		}

		public static SectionBoxCondition Deserialize(byte[] buffer, SectionBoxCondition instance)
		{
			using (var ms = new MemoryStream (buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Field 1 adds one plane per occurrence. Field 2 merges into an existing bind3d when one
		/// is present, so repeated occurrences combine instead of replacing each other.
		/// </summary>
		public static SectionBoxCondition Deserialize(Stream stream, SectionBoxCondition instance)
		{
			if (instance.sectioncuts == null)
				instance.sectioncuts = new List<vim.Plane>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
					case 10:
						instance.sectioncuts.Add(vim.Plane.DeserializeLengthDelimited(stream));
						continue;
					case 18:
						// Creates bind3d on first sight. Later occurrences pass the existing
						// object to the overload that reads into an instance.
						if (instance.bind3d == null)
							instance.bind3d = vim.Bind3d.DeserializeLengthDelimited(stream);
						else
							vim.Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
						continue;
				}
			}
			return instance;
		}
    
		/// <summary>
		/// Same field handling as the read-to-end form, but stops at the prefixed limit and rejects
		/// an overrun.
		/// </summary>
		public static SectionBoxCondition DeserializeLengthDelimited(Stream stream, SectionBoxCondition instance)
		{
			if (instance.sectioncuts == null)
				instance.sectioncuts = new List<vim.Plane>();
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
					case 10:
						instance.sectioncuts.Add(vim.Plane.DeserializeLengthDelimited(stream));
						continue;
					case 18:
						if (instance.bind3d == null)
							instance.bind3d = vim.Bind3d.DeserializeLengthDelimited(stream);
						else
							vim.Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
						continue;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
    
		public static SectionBoxCondition DeserializeLength(Stream stream, int length, SectionBoxCondition instance)
		{
			if (instance.sectioncuts == null)
				instance.sectioncuts = new List<vim.Plane>();
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
					case 10:
						instance.sectioncuts.Add(vim.Plane.DeserializeLengthDelimited(stream));
						continue;
					case 18:
						if (instance.bind3d == null)
							instance.bind3d = vim.Bind3d.DeserializeLengthDelimited(stream);
						else
							vim.Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
						continue;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
    
		/// <summary>
		/// Each nested message needs its length written before its body. The body is first
		/// serialized into a pooled temporary stream to measure it, then the varint length and the
		/// bytes are copied out.
		/// </summary>
		public static void Serialize(Stream stream, SectionBoxCondition instance)
		{
			if (instance.sectioncuts != null)
			{
				uint varIntLength;
				foreach (var i in instance.sectioncuts)
				{
					stream.WriteByte(10);
					using (var ms1 = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						vim.Plane.Serialize(ms1, i);
						// Casting the long length to uint assumes each nested message is smaller
						// than 4 GiB.
						varIntLength = (uint)ms1.Length;
						ProtocolParser.WriteUInt32(stream, varIntLength);
						ms1.WriteTo(stream);
					}
				}
			}
			// bind3d is written after all planes as field 2. A null bind3d is simply left out.
			var xBind3d = instance.bind3d;
			if (xBind3d != null)
			{
					stream.WriteByte(18);
					uint varIntLength;
					using (var ms1 = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						vim.Bind3d.Serialize(ms1, xBind3d);
						varIntLength = (uint)ms1.Length;
						ProtocolParser.WriteUInt32(stream, varIntLength);
						ms1.WriteTo(stream);
					}
			}
		}

		/// <summary>
		/// Same pooled-stream pattern as SetRef.SerializeToBytes. The result has no outer length
		/// prefix.
		/// </summary>
		public static byte[] SerializeToBytes(SectionBoxCondition instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	
}
