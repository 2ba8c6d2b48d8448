/*
 * Refers to a search set by a Guid and a list of path strings. On the wire these are field 1 (the
 * guid bytes, tag 10) and repeated field 2 (one tag-18 string per path entry). The guid property
 * converts between GUID and its byte form through Utils, so the wire goes through bytes while code
 * uses the Guid field. Each Deserialize overload first makes sure path is a list and then appends
 * the path entries in stream order. Deserializing into an instance that already holds entries
 * therefore adds to them rather than replacing them.
 */
using amazon.lib;
using Microsoft.IO;
using Evvirel.Clashes;
using SilentOrbit.ProtocolBuffers;

#pragma warning disable 0168, 1591, 1573, 612

namespace Evvirel.Clashes
{
    public struct SSearchSetRef
    {
		/// <summary>
		/// This is computed from GUID on each access and has no storage of its own; assigning it
		/// overwrites GUID.
		/// </summary>
		public byte[] guid
		{
			get => Utils.toBytes(GUID);
			set => GUID = Utils.fromBytes(value);
		}

		public System.Guid GUID;

		/// <summary>
		/// The order of entries is kept on the wire. The list stays null until a caller sets it or
		/// a Deserialize overload runs.
		/// </summary>
		public System.Collections.Generic.List<string> path { get; set; }

		#region Serialization
		public static SSearchSetRef Deserialize(System.IO.Stream stream)
		{
			var instance = new SSearchSetRef();
			Deserialize(stream, ref instance);
			return instance;
		}

		public static SSearchSetRef DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new SSearchSetRef();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static SSearchSetRef DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new SSearchSetRef();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static SSearchSetRef Deserialize(byte[] buffer)
		{
			var instance = new SSearchSetRef();
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		public static SSearchSetRef Deserialize(byte[] buffer, ref SSearchSetRef instance)
		{
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		public static SSearchSetRef Deserialize(System.IO.Stream stream, ref SSearchSetRef instance)
		{
			// Creating the list here means Add below always has a list. It also means a message
			// with no path entries yields an empty list, not null.
			if (instance.path == null)
				instance.path = new System.Collections.Generic.List<string>();

			int b;
			while (true)
			{
				b = stream.ReadByte();
				if (b == -1)
					break;

				switch (b)
				{
					// Tag 10 is field 1, length-delimited; it holds the byte form of the Guid.
					case 10:
						instance.guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 18:
						// Each tag-18 record adds one entry, so the entries arrive in the order
						// they were written.
						instance.path.Add(ProtocolParser.ReadString(stream));
                        continue;
                    default:
						// Keys that span more than one byte are decoded here. Field 0 throws, and
						// any other unknown field is skipped.
						var key = ProtocolParser.ReadKey((byte)b, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static SSearchSetRef DeserializeLengthDelimited(System.IO.Stream stream, ref SSearchSetRef instance)
		{
			if (instance.path == null)
				instance.path = new System.Collections.Generic.List<string>();

			uint length = ProtocolParser.ReadUInt32(stream);
			// The limit is an absolute position, so the stream must support Position; reading past
			// it throws.
			var limit = length + stream.Position;

			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}

				var b = stream.ReadByte();
				if (b == -1)
					throw new System.IO.EndOfStreamException();

				switch (b)
				{
					case 10:
						instance.guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 18:
						instance.path.Add(ProtocolParser.ReadString(stream));
                        continue;
                    default:
						var key = ProtocolParser.ReadKey((byte)b, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static SSearchSetRef DeserializeLength(System.IO.Stream stream, int length, ref SSearchSetRef instance)
		{
			if (instance.path == null)
				instance.path = new System.Collections.Generic.List<string>();

			// The caller supplies the byte count. For example, at Position 40 with length 16,
			// reading stops at 56.
			var limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}

				var b = stream.ReadByte();
				if (b == -1)
					throw new System.IO.EndOfStreamException();

				switch (b)
				{
					case 10:
						instance.guid = ProtocolParser.ReadBytes(stream);
						continue;
					case 18:
						instance.path.Add(ProtocolParser.ReadString(stream));
                        continue;
                    default:
						var key = ProtocolParser.ReadKey((byte)b, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static void Serialize(System.IO.Stream stream, SSearchSetRef instance)
		{
			// This calls the guid getter, which converts GUID on each use.
			if (instance.guid != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteBytes(stream, instance.guid);
			}

			// A null list and an empty list both write nothing, and both read back as an empty
			// list.
			if (instance.path != null)
			{
				foreach (var item in instance.path)
				{
					stream.WriteByte(18);
					ProtocolParser.WriteString(stream, (string)item);
				}
			}
		}

		/// <summary>
		/// No length prefix is added, so the bytes match Deserialize(byte[]).
		/// </summary>
		public static byte[] SerializeToBytes(SSearchSetRef instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
        #endregion
	}
}
