/*
 * Describes a group record with two GUIDs, a name, three integer values and optional box and
 * camera sub-messages, and converts it to and from protocol buffer wire format. The GUIDs are kept
 * as Guid fields but travel through the guid and Issue_guid byte-array properties. Those
 * properties use Utils to turn Guid.Empty into an absent field, and malformed bytes back into
 * Guid.Empty. The three by-ref readers share one field switch and differ only in how they find the
 * end; box and camera are merged into existing objects when present. db_id and changed are never
 * read or written by these methods.
 */
using System;
using SilentOrbit.ProtocolBuffers;
using System.IO;
using System.Diagnostics;
using Microsoft.IO;

namespace Evvirel.Clashes
{
	public struct SGroup
	{
		/// <summary>
		/// The backing fields are hidden from the debugger's variable views so only the properties
		/// show there.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _Name;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private long _state;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private long _Number;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private long _sceneBindUniqueId;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private SBox _Box;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private SCamera _Camera;

		/// <summary>
		/// These are not part of the wire format: neither the readers nor Serialize touch db_id or
		/// changed.
		/// </summary>
		public long db_id;
		public bool changed;

		/// <summary>
		/// The GUIDs are held as Guid values; the byte-array properties below give the form that
		/// goes on the wire.
		/// </summary>
		public Guid GUID;
		public Guid IssueGUID;

		public string Name
		{
			get
			{
				return _Name;
			}
			set
			{
				_Name = value;
			}
		}

		public long state
		{
			get
			{
				return _state;
			}
			set
			{
				_state = value;
			}
		}

		public long Number
		{
			get
			{
				return _Number;
			}
			set
			{
				_Number = value;
			}
		}

		public long sceneBindUniqueId
		{
			get
			{
				return _sceneBindUniqueId;
			}
			set
			{
				_sceneBindUniqueId = value;
			}
		}

		public SBox Box
		{
			get
			{
				return _Box;
			}
			set
			{
				_Box = value;
			}
		}

		public SCamera Camera
		{
			get
			{
				return _Camera;
			}
			set
			{
				_Camera = value;
			}
		}

		/// <summary>
		/// The getter returns null for Guid.Empty, which makes Serialize leave field 1 out. The
		/// setter turns null, or any array that is not 16 bytes long, into Guid.Empty.
		/// </summary>
		public byte[] guid
		{
			get
			{
				return Utils.toBytes(GUID);
			}
			set
			{
				GUID = Utils.fromBytes(value);
			}
		}

		/// <summary>
		/// Uses the same conversion as guid, for IssueGUID and field 3.
		/// </summary>
		public byte[] Issue_guid
		{
			get
			{
				return Utils.toBytes(IssueGUID);
			}
			set
			{
				IssueGUID = Utils.fromBytes(value);
			}
		}

		public static SGroup Deserialize(Stream stream)
		{
			SGroup instance = new SGroup();
			Deserialize(stream, ref instance);
			return instance;
		}

		public static SGroup DeserializeLengthDelimited(Stream stream)
		{
			SGroup instance = new SGroup();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static SGroup DeserializeLength(Stream stream, int length)
		{
			SGroup instance = new SGroup();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static SGroup Deserialize(byte[] buffer)
		{
			SGroup instance = new SGroup();
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// The ref parameter lets the caller's struct receive the parsed fields; the return value
		/// is a copy of it.
		/// </summary>
		public static SGroup Deserialize(byte[] buffer, ref SGroup instance)
		{
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Reads until end of stream. Keys 10, 18 and 26 are length-delimited fields 1 to 3; 40, 48
		/// and 56 are varint fields 5 to 7; 66 and 74 are embedded messages 8 and 9. Field 4 has no
		/// case, so the default branch skips it.
		/// </summary>
		public static SGroup Deserialize(Stream stream, ref SGroup instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					case 10:
						// Assigning through the property parses the bytes into GUID, so a value of
						// the wrong length becomes Guid.Empty without an error.
						instance.guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 18:
						instance.Name = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.Issue_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 40:
						// The unsigned varint is cast back to long, undoing the (ulong) cast in
						// Serialize, so negative values survive a round trip.
						instance.state = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 48:
						instance.Number = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 56:
						instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 66:
						// A Box field that appears again is merged into the existing object
						// instead of replacing it; a new object is created only when none exists
						// yet.
						if (instance.Box == null)
							instance.Box = SBox.DeserializeLengthDelimited(stream);
						else
							SBox.DeserializeLengthDelimited(stream, instance.Box);
						continue;
					case 74:
						if (instance.Camera == null)
							instance.Camera = SCamera.DeserializeLengthDelimited(stream);
						else
							SCamera.DeserializeLengthDelimited(stream, instance.Camera);
						continue;
					default:
					{
						// Multi-byte or unknown keys are decoded in full and their values skipped;
						// field 0 means the stream is corrupt.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}

		public static SGroup DeserializeLengthDelimited(Stream stream, ref SGroup instance)
		{
			// The varint prefix plus the position after it gives the absolute end of this group,
			// and parsing must stop exactly there or it throws.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 18:
						instance.Name = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.Issue_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 40:
						instance.state = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 48:
						instance.Number = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 56:
						instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 66:
						if (instance.Box == null)
							instance.Box = SBox.DeserializeLengthDelimited(stream);
						else
							SBox.DeserializeLengthDelimited(stream, instance.Box);
						continue;
					case 74:
						if (instance.Camera == null)
							instance.Camera = SCamera.DeserializeLengthDelimited(stream);
						else
							SCamera.DeserializeLengthDelimited(stream, instance.Camera);
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}

		public static SGroup DeserializeLength(Stream stream, int length, ref SGroup instance)
		{
			// The caller supplies the length instead of a prefix; otherwise this matches the
			// length-delimited reader.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 18:
						instance.Name = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.Issue_guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 40:
						instance.state = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 48:
						instance.Number = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 56:
						instance.sceneBindUniqueId = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 66:
						if (instance.Box == null)
							instance.Box = SBox.DeserializeLengthDelimited(stream);
						else
							SBox.DeserializeLengthDelimited(stream, instance.Box);
						continue;
					case 74:
						if (instance.Camera == null)
							instance.Camera = SCamera.DeserializeLengthDelimited(stream);
						else
							SCamera.DeserializeLengthDelimited(stream, instance.Camera);
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}

		public static void Serialize(Stream stream, SGroup instance)
		{
			// guid is null when GUID is Guid.Empty, so an empty GUID is left out and reads back as
			// Guid.Empty anyway.
			byte[] buffer1 = instance.guid;
			if (buffer1 != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteBytes(stream, buffer1);
			}
			string str = instance.Name;
			if (str != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, str);
			}
			byte[] buffer2 = instance.Issue_guid;
			if (buffer2 != null)
			{
				stream.WriteByte(26);
				ProtocolParser.WriteBytes(stream, buffer2);
			}
			// The three integers are always written, zero included. Casting a negative long to
			// ulong keeps its bits, so the reader's cast restores the value.
			stream.WriteByte(40);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.state);
			stream.WriteByte(48);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Number);
			stream.WriteByte(56);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.sceneBindUniqueId);
			// Box and camera are written only when non-null, each buffered in a pooled stream so
			// its length can be written as the prefix.
			SBox box = instance.Box;
			if (box != null)
			{
				stream.WriteByte(66);
				using (RecyclableMemoryStream memoryStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					SBox.Serialize(memoryStream, box);
					uint num = (uint)memoryStream.Length;
					ProtocolParser.WriteUInt32(stream, num);
					memoryStream.WriteTo(stream);
				}
			}
			SCamera camera = instance.Camera;
			if (camera != null)
			{
				stream.WriteByte(74);
				using (RecyclableMemoryStream memoryStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					SCamera.Serialize(memoryStream, camera);
					uint num = (uint)memoryStream.Length;
					ProtocolParser.WriteUInt32(stream, num);
					memoryStream.WriteTo(stream);
				}
			}
		}

		/// <summary>
		/// Returns a new array with the serialized bytes, which Deserialize(byte[]) reads back.
		/// </summary>
		public static byte[] SerializeToBytes(SGroup instance)
		{
			using (RecyclableMemoryStream memoryStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(memoryStream, instance);
				return memoryStream.ToArray();
			}
		}
	}
}
