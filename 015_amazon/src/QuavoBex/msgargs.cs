/*
 * Reads and writes a protobuf message whose only known field is field 1, a repeated list of nested
 * MsgArg messages. Each read path uses the same loop: a key byte of 10 means another nested
 * MsgArg, field 0 is rejected, and any other field is skipped. The read paths differ only in where
 * they stop: at the end of the stream, after a varint length prefix, or after a given byte count.
 * Writing puts each element out as the key, then its length, then its bytes.
 */
using System;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
using System.IO;

namespace QuavoBex
{
	public class MsgArgs
	{
		/// <summary>
		/// The repeated field 1. Deserializing creates the list when it is null and otherwise
		/// appends to it, so reading into a reused instance adds to the elements already there.
		/// </summary>
		public List<MsgArg> arg { get; set; }
		
		#region Static Deserialize methods
		public static MsgArgs Deserialize(Stream stream)
		{
			MsgArgs instance = new MsgArgs();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static MsgArgs DeserializeLengthDelimited(Stream stream)
		{
			MsgArgs instance = new MsgArgs();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static MsgArgs DeserializeLength(Stream stream, int length)
		{
			MsgArgs instance = new MsgArgs();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static MsgArgs Deserialize(byte[] buffer)
		{
			MsgArgs instance = new MsgArgs();
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MsgArgs Deserialize(byte[] buffer, MsgArgs instance)
		{
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		#endregion
		

		/// <summary>
		/// A top-level message has no length prefix, so reaching the end of the stream (ReadByte
		/// returns -1) is the only normal way out of this loop.
		/// </summary>
		public static MsgArgs Deserialize(Stream stream, MsgArgs instance)
		{
			if(instance.arg == null)
				instance.arg = new List<MsgArg>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				// 10 is the key for field 1 with wire type 2 (1 << 3 | 2), so the element arrives
				// as a length-prefixed MsgArg.
				if (keyByte == 10) {
					instance.arg.Add(MsgArg.DeserializeLengthDelimited(stream));
					continue;
				}
				
				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				uint field = key.Field;
				if(field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				
				// Unknown fields are skipped according to their wire type rather than rejected.
				ProtocolParser.SkipKey(stream, key);
			}

			return instance;
		}

		public static MsgArgs DeserializeLengthDelimited(Stream stream, MsgArgs instance)
		{
			if(instance.arg == null)
				instance.arg = new List<MsgArg>();
			// The varint prefix gives the body length, which is turned into an absolute end
			// position, so the stream must support Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Landing exactly on the limit ends the message. Landing past it means a nested
				// read used more bytes than this message declared.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				if (keyByte == 10) {
					instance.arg.Add(MsgArg.DeserializeLengthDelimited(stream));
					continue;
				}

				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				uint field = key.Field;
				if(field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
				
				ProtocolParser.SkipKey(stream, key);
			}

			return instance;
		}

		public static MsgArgs DeserializeLength(Stream stream, int length, MsgArgs instance)
		{
			if(instance.arg == null)
				instance.arg = new List<MsgArg>();
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				if (keyByte == 10) {
					instance.arg.Add(MsgArg.DeserializeLengthDelimited(stream));
					continue;
				}

				Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
				uint field = key.Field;
				if(field == 0)
					throw new IOException("Invalid field id: 0, something went wrong in the stream");
					
				ProtocolParser.SkipKey(stream, key);
			}

			return instance;
		}
		

		public static void Serialize(Stream stream, MsgArgs instance)
		{
			// A null list writes nothing, the same as an empty list. Reading such a message back
			// gives an empty list, not null.
			if(instance.arg != null)
			{
				foreach (var element in instance.arg)
				{
					stream.WriteByte(10);
					// The element is first written to a pooled buffer because its length prefix
					// must come before its bytes. For example, a 3-byte element becomes 0x0A, 0x03
					// and then those 3 bytes.
					using (var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						MsgArg.Serialize(msField, element);
						uint fieldSize = (uint)msField.Length;
						ProtocolParser.WriteUInt32(stream, fieldSize);
						msField.WriteTo(stream);
					}
				}
			}
		}

		public static byte[] SerializeToBytes(MsgArgs instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		
	}
}
