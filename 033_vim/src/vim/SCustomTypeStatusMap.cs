/*
 * Carries five repeated string lists and converts them to and from the protocol buffers wire
 * format. Fields 1 to 5 map in order to TypeKey, TypeValue, StatusTypeKey, StatusStatusKey and
 * StatusValue, and every one uses the length-delimited wire type. Reading appends each string to
 * its list in stream order, and writing emits one key and string for each element, list by list.
 * No pairing or length check between the lists is applied here.
 */
using System;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
using System.IO;
namespace vim{
	/// <summary>
	/// Only lists and static codec methods; there is no behaviour beyond encoding.
	/// </summary>
	public class SCustomTypeStatusMap
	{
		
		/// <summary>
		/// Field 1, key byte 10 (1 &lt;&lt; 3 | 2).
		/// </summary>
		public List<string> TypeKey { get; set; }
		
		/// <summary>
		/// Field 2, key byte 18 (2 &lt;&lt; 3 | 2).
		/// </summary>
		public List<string> TypeValue { get; set; }
		
		/// <summary>
		/// Field 3, key byte 26 (3 &lt;&lt; 3 | 2).
		/// </summary>
		public List<string> StatusTypeKey { get; set; }
		
		/// <summary>
		/// Field 4, key byte 34 (4 &lt;&lt; 3 | 2).
		/// </summary>
		public List<string> StatusStatusKey { get; set; }
		
		/// <summary>
		/// Field 5, key byte 42 (5 &lt;&lt; 3 | 2).
		/// </summary>
		public List<string> StatusValue { get; set; }

		/// <summary>
		/// Parses until the end of the stream, so nothing may follow the record.
		/// </summary>
		public static SCustomTypeStatusMap Deserialize(Stream stream)
		{
			var instance = new SCustomTypeStatusMap();
			SCustomTypeStatusMap.Deserialize(stream, instance);
			return instance;
		}

		public static SCustomTypeStatusMap DeserializeLengthDelimited(Stream stream)
		{
			SCustomTypeStatusMap instance = new SCustomTypeStatusMap();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SCustomTypeStatusMap DeserializeLength(Stream stream, int length)
		{
			SCustomTypeStatusMap instance = new SCustomTypeStatusMap();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Wraps the whole buffer in a MemoryStream and parses all of it.
		/// </summary>
		public static SCustomTypeStatusMap Deserialize(byte[] buffer)
		{
			var instance = new SCustomTypeStatusMap();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Parsing into a caller-supplied instance appends to lists it already holds.
		/// </summary>
		public static SCustomTypeStatusMap Deserialize(byte[] buffer, SCustomTypeStatusMap instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Creates any missing lists, then reads one key byte per field until the stream ends.
		/// Strings are appended, so repeated keys produce several entries in arrival order.
		/// </summary>
		public static SCustomTypeStatusMap Deserialize(Stream stream, SCustomTypeStatusMap instance)
		{
			if(instance.TypeKey == null)
				instance.TypeKey = new List<string>();
			if(instance.TypeValue == null)
				instance.TypeValue = new List<string>();
			if(instance.StatusTypeKey == null)
				instance.StatusTypeKey = new List<string>();
			if(instance.StatusStatusKey == null)
				instance.StatusStatusKey = new List<string>();
			if(instance.StatusValue == null)
				instance.StatusValue = new List<string>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				// End of stream between fields is the normal end for this unbounded form.
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 10:
						// Each occurrence of key 10 adds one string; an empty string on the wire
						// still adds an entry.
						instance.TypeKey.Add(ProtocolParser.ReadString(stream));
						continue;
					case 18:
						instance.TypeValue.Add(ProtocolParser.ReadString(stream));
						continue;
					case 26:
						instance.StatusTypeKey.Add(ProtocolParser.ReadString(stream));
						continue;
					case 34:
						instance.StatusStatusKey.Add(ProtocolParser.ReadString(stream));
						continue;
					case 42:
						instance.StatusValue.Add(ProtocolParser.ReadString(stream));
						continue;
					default:
						// Keys outside 10 to 42 are decoded in full, which may take more than one
						// byte. Field 0 throws, and any other field is skipped by its wire type.
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						switch (key.Field) {
							case 0U:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			return instance;
		}

		public static SCustomTypeStatusMap DeserializeLengthDelimited(Stream stream, SCustomTypeStatusMap instance)
		{
			if(instance.TypeKey == null)
				instance.TypeKey = new List<string>();
			if(instance.TypeValue == null)
				instance.TypeValue = new List<string>();
			if(instance.StatusTypeKey == null)
				instance.StatusTypeKey = new List<string>();
			if(instance.StatusStatusKey == null)
				instance.StatusStatusKey = new List<string>();
			if(instance.StatusValue == null)
				instance.StatusValue = new List<string>();
			// The length prefix is added to the position after reading it to get the end offset.
			// For example, a prefix of 12 read at position 0 that takes one byte gives an end of
			// 13.
			long num = (long) ProtocolParser.ReadUInt32(stream);
			num += stream.Position;
			while (stream.Position < num)
			{
				int keyByte = stream.ReadByte();
				// Too few bytes for the declared length is an error here, not a normal end.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.TypeKey.Add(ProtocolParser.ReadString(stream));
						continue;
					case 18:
						instance.TypeValue.Add(ProtocolParser.ReadString(stream));
						continue;
					case 26:
						instance.StatusTypeKey.Add(ProtocolParser.ReadString(stream));
						continue;
					case 34:
						instance.StatusStatusKey.Add(ProtocolParser.ReadString(stream));
						continue;
					case 42:
						instance.StatusValue.Add(ProtocolParser.ReadString(stream));
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						switch (key.Field) {
							case 0U:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			// Rejects a string or skipped field that crossed the declared boundary.
			if (stream.Position != num)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		public static SCustomTypeStatusMap DeserializeLength(Stream stream, int length, SCustomTypeStatusMap instance)
		{
			if(instance.TypeKey == null)
				instance.TypeKey = new List<string>();
			if(instance.TypeValue == null)
				instance.TypeValue = new List<string>();
			if(instance.StatusTypeKey == null)
				instance.StatusTypeKey = new List<string>();
			if(instance.StatusStatusKey == null)
				instance.StatusStatusKey = new List<string>();
			if(instance.StatusValue == null)
				instance.StatusValue = new List<string>();
			// Uses a caller-given byte count with no prefix; the end check afterwards matches the
			// length-delimited form.
			long num = stream.Position + (long) length;
			while (stream.Position < num)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.TypeKey.Add(ProtocolParser.ReadString(stream));
						continue;
					case 18:
						instance.TypeValue.Add(ProtocolParser.ReadString(stream));
						continue;
					case 26:
						instance.StatusTypeKey.Add(ProtocolParser.ReadString(stream));
						continue;
					case 34:
						instance.StatusStatusKey.Add(ProtocolParser.ReadString(stream));
						continue;
					case 42:
						instance.StatusValue.Add(ProtocolParser.ReadString(stream));
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						switch (key.Field) {
							case 0U:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			if (stream.Position != num)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Writes the lists in field order 1 to 5, one key byte and one length-prefixed string per
		/// element. A null or empty list emits nothing, so it reads back as an empty list.
		/// </summary>
		public static void Serialize(Stream stream, SCustomTypeStatusMap instance)
		{
			if (instance.TypeKey != null)
			{
				foreach (var TypeKey in instance.TypeKey)
				{
					stream.WriteByte((byte) 10);
					ProtocolParser.WriteString(stream, TypeKey);
				}
			}
			if (instance.TypeValue != null)
			{
				foreach (var TypeValue in instance.TypeValue)
				{
					stream.WriteByte((byte) 18);
					ProtocolParser.WriteString(stream, TypeValue);
				}
			}
			if (instance.StatusTypeKey != null)
			{
				foreach (var StatusTypeKey in instance.StatusTypeKey)
				{
					stream.WriteByte((byte) 26);
					ProtocolParser.WriteString(stream, StatusTypeKey);
				}
			}
			if (instance.StatusStatusKey != null)
			{
				foreach (var StatusStatusKey in instance.StatusStatusKey)
				{
					stream.WriteByte((byte) 34);
					ProtocolParser.WriteString(stream, StatusStatusKey);
				}
			}
			if (instance.StatusValue != null)
			{
				foreach (var StatusValue in instance.StatusValue)
				{
					stream.WriteByte((byte) 42);
					ProtocolParser.WriteString(stream, StatusValue);
				}
			}
		}
		/// <summary>
		/// Encodes into a pooled stream and returns a copy of its bytes, which stays valid after
		/// the stream is released.
		/// </summary>
		public static byte[] SerializeToBytes(SCustomTypeStatusMap instance)
		{
			using (var stream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(stream, instance);
				return stream.ToArray();
			}
		}
	}
}
