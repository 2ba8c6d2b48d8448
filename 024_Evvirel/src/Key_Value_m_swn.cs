/*
 * Reads and writes a key with a list of string values in the protocol buffers wire format, using
 * the SilentOrbit ProtocolParser helpers. Field 1 holds m_key, and field 2 appears once per entry
 * of m_val, both as length-prefixed strings. The overloads without an instance create one and
 * forward to the overloads that fill a given instance. Those fill-in overloads differ only in
 * where reading stops: at end of stream, at a varint length read first, or at a length the caller
 * passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel
{
	/// <summary>
	/// Key_Value_m_swn
	/// </summary>
	public class Key_Value_m_swn
	{
		/// <summary>
		/// If the stream holds field 1 more than once, the last value read wins.
		/// </summary>
		public string m_key { get; set; }

		/// <summary>
		/// Entries are appended in stream order, so deserializing into an instance whose list is
		/// already filled adds to it rather than replacing it.
		/// </summary>
		public List<string> m_val { get; set; }

		public static Key_Value_m_swn Deserialize(Stream stream)
		{
			var instance = new Key_Value_m_swn();
			Evvirel.Key_Value_m_swn.Deserialize(stream, instance);
			return instance;
		}

		public static Key_Value_m_swn DeserializeLengthDelimited(Stream stream)
		{
			var instance = new Key_Value_m_swn();
			Evvirel.Key_Value_m_swn.DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static Key_Value_m_swn DeserializeLength(Stream stream, int length)
		{
			var instance = new Key_Value_m_swn();
			Evvirel.Key_Value_m_swn.DeserializeLength(stream, length, instance);
			return instance;
		}

		public static Key_Value_m_swn Deserialize(byte[] buffer)
		{
			var instance = new Key_Value_m_swn();
			using (var ms = new MemoryStream(buffer))
				Evvirel.Key_Value_m_swn.Deserialize(ms, instance);
			return instance;
		}

		public static Key_Value_m_swn Deserialize(byte[] buffer, Key_Value_m_swn instance)
		{
			using (var ms = new MemoryStream(buffer))
				Evvirel.Key_Value_m_swn.Deserialize(ms, instance);
			return instance;
		}

		public static Key_Value_m_swn Deserialize(Stream stream, Key_Value_m_swn instance)
		{
			if (instance.m_val == null)
				instance.m_val = new List<string>();
			while (true)
			{
				// End of stream is the normal stop here, so the message must fill the rest of the
				// stream.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Byte 10 is field 1 with wire type 2, since (1 << 3) | 2 = 10, and 18 is
					// field 2 with the same wire type.
					case 10:
						instance.m_key = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.m_val.Add(ProtocolParser.ReadString(stream));
						continue;
					default:
						// Any other byte starts the key of an unknown field: ReadKey decodes it,
						// field 0 is rejected, and SkipKey steps over the value according to its
						// wire type.
						SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0U)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static Key_Value_m_swn DeserializeLengthDelimited(Stream stream, Key_Value_m_swn instance)
		{
			if (instance.m_val == null)
				instance.m_val = new List<string>();
			// The length prefix is a varint, and adding the position after it gives an absolute
			// stop; for example, length 12 read when Position is 3 gives limit 15.
			long limit = (long)ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Inside a known length, running out of bytes is an error rather than a normal
				// stop.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.m_key = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.m_val.Add(ProtocolParser.ReadString(stream));
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0U)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			// A field that runs past the stop leaves Position beyond it, and that case is reported
			// here.
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		public static Key_Value_m_swn DeserializeLength(Stream stream, int length, Key_Value_m_swn instance)
		{
			if (instance.m_val == null)
				instance.m_val = new List<string>();
			// Works like the length-delimited form, but the caller supplies the length and no
			// prefix is read.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.m_key = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.m_val.Add(ProtocolParser.ReadString(stream));
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0U)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(Stream stream, Key_Value_m_swn instance)
		{
			// A null key or list writes nothing for that field, while an empty string still writes
			// the tag and a zero length.
			if (instance.m_key != null)
			{
				stream.WriteByte((byte)10);
				ProtocolParser.WriteString(stream, (string)instance.m_key);
			}
			if (instance.m_val != null)
			{
				foreach (var instance1 in instance.m_val)
				{
					stream.WriteByte((byte)18);
					ProtocolParser.WriteString(stream, instance1);
				}
			}
		}

		public static byte[] SerializeToBytes(Key_Value_m_swn instance)
		{
			// ToArray copies the bytes out before disposal returns the pooled stream.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Evvirel.Key_Value_m_swn.Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}
	
}
