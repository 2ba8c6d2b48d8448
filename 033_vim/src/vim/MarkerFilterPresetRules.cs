/*
 * Reads and writes a protobuf message whose only known field, number 1, is a repeated nested rule
 * message collected into Rules. The stream and byte-array Deserialize overloads create or fill an
 * instance and lead into three parsing loops. Those loops differ only in where they stop: at end
 * of stream, at a length read from a varint prefix, or at a length the caller gives. Serialize
 * writes each rule as key byte 10, then a length prefix, then the rule's bytes, which is the form
 * the loops read back.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
namespace vim
{
	public class MarkerFilterPresetRules
	{
		/// <summary>
		/// Repeated field 1. Deserializing appends to whatever list is already here rather than
		/// replacing it, so reading into a reused instance accumulates rules.
		/// </summary>
		public List<MarkerFilterPreset.Rule> Rules { get; set; }

		public static MarkerFilterPresetRules Deserialize(System.IO.Stream stream)
		{
			var instance = new MarkerFilterPresetRules();
			Deserialize(stream, instance);
			return instance;
		}

		public static MarkerFilterPresetRules DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new MarkerFilterPresetRules();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static MarkerFilterPresetRules DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new MarkerFilterPresetRules();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static MarkerFilterPresetRules Deserialize(byte[] buffer)
		{
			var instance = new MarkerFilterPresetRules();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MarkerFilterPresetRules Deserialize(byte[] buffer, MarkerFilterPresetRules instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Consumes the stream up to its end, so the stream must hold only this message. ReadByte
		/// returning -1 is the normal stop here, not an error.
		/// </summary>
		public static MarkerFilterPresetRules Deserialize(System.IO.Stream stream, MarkerFilterPresetRules instance)
		{
			if (instance.Rules == null)
				instance.Rules = new List<MarkerFilterPreset.Rule>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{

					// Key byte 10 is field 1 with wire type 2 (length-delimited): (1 << 3) | 2.
					// Each rule carries its own length prefix, which the nested reader consumes.
					case 10:
						instance.Rules.Add(MarkerFilterPreset.Rule.DeserializeLengthDelimited(stream));
						continue;
					default:
						{
							// Any other key is decoded in full, since it may span several bytes,
							// and its value is skipped, so unknown fields are ignored. Field
							// number 0 is never valid in protobuf, so it can only come from
							// corrupt or misaligned bytes and aborts the read.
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

		public static MarkerFilterPresetRules DeserializeLengthDelimited(System.IO.Stream stream, MarkerFilterPresetRules instance)
		{
			if (instance.Rules == null)
				instance.Rules = new List<MarkerFilterPreset.Rule>();
			// The varint counts only the bytes after the prefix, so adding Position gives an
			// absolute end offset. The stream must report Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{

					case 10:
						instance.Rules.Add(MarkerFilterPreset.Rule.DeserializeLengthDelimited(stream));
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

			// A nested rule or skipped field that runs over the prefix leaves Position past limit.
			// For example, with limit 20 and a last field ending at 23, this throws rather than
			// returning a misread instance.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		public static MarkerFilterPresetRules DeserializeLength(System.IO.Stream stream, int length, MarkerFilterPresetRules instance)
		{
			if (instance.Rules == null)
				instance.Rules = new List<MarkerFilterPreset.Rule>();
			// Same loop as the length-delimited form, but the caller supplies the byte count, so
			// no prefix is read here.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{

					case 10:
						instance.Rules.Add(MarkerFilterPreset.Rule.DeserializeLengthDelimited(stream));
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

		public static void Serialize(System.IO.Stream stream, MarkerFilterPresetRules instance)
		{
			if (instance.Rules != null)
			{
				foreach (var element in instance.Rules)
				{
					// Each rule is first encoded into a pooled temporary stream, because its
					// length must be written before its bytes. A null or empty Rules list writes
					// nothing.
					stream.WriteByte(10);
					using (var ms1 = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						MarkerFilterPreset.Rule.Serialize(ms1, element);
						uint length3 = (uint)ms1.Length;
						ProtocolParser.WriteUInt32(stream, length3);
						ms1.WriteTo(stream);
					}
				}
			}
		}

		public static byte[] SerializeToBytes(MarkerFilterPresetRules instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
