/*
 * Pairs an integer key with an optional SerSelectionSet and reads and writes the pair in the
 * protocol buffers wire format. Field 1 is the key as a varint. Field 2 is the selection set as an
 * embedded, length-prefixed message, handled by SerSelectionSet's own length-delimited methods.
 * The overloads without an instance create one and forward to the fill-in overloads, which differ
 * only in how far they read: to end of stream, to a varint length read first, or to a length the
 * caller passes.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel
{
	/// <summary>
	/// key_val_m_SelSet
	/// </summary>
	public class key_val_m_SelSet
	{
		/// <summary>
		/// The key travels as a varint through a ulong cast. A key of -1 becomes
		/// 18446744073709551615 on the wire, which takes ten bytes, and casting back to int
		/// restores -1.
		/// </summary>
		public int key { get; set; }

		/// <summary>
		/// Stays null when field 2 never appears in the stream.
		/// </summary>
		public SerSelectionSet value { get; set; }

		public static key_val_m_SelSet Deserialize(Stream stream)
		{
			var instance = new key_val_m_SelSet();
			key_val_m_SelSet.Deserialize(stream, instance);
			return instance;
		}

		public static key_val_m_SelSet DeserializeLengthDelimited(Stream stream)
		{
			var instance = new key_val_m_SelSet();
			key_val_m_SelSet.DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static key_val_m_SelSet DeserializeLength(Stream stream, int length)
		{
			var instance = new key_val_m_SelSet();
			key_val_m_SelSet.DeserializeLength(stream, length, instance);
			return instance;
		}

		public static key_val_m_SelSet Deserialize(byte[] buffer)
		{
			var instance = new key_val_m_SelSet();
			using (var ms = new MemoryStream(buffer))
				key_val_m_SelSet.Deserialize(ms, instance);
			return instance;
		}

		public static key_val_m_SelSet Deserialize(byte[] buffer, key_val_m_SelSet instance)
		{
			using (var ms = new MemoryStream(buffer))
				key_val_m_SelSet.Deserialize(ms, instance);
			return instance;
		}

		public static key_val_m_SelSet Deserialize(Stream stream, key_val_m_SelSet instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Byte 8 is field 1 with wire type 0 (varint), since (1 << 3) | 0 = 8, and
					// byte 18 is field 2 with wire type 2.
					case 8:
						instance.key = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						// A second occurrence of field 2 is merged into the set already read
						// instead of replacing it.
						if (instance.value == null)
							instance.value = SerSelectionSet.DeserializeLengthDelimited(stream);
						else
							SerSelectionSet.DeserializeLengthDelimited(stream, instance.value);
						continue;
					default:
						// Unknown fields are skipped according to their wire type, and a decoded
						// field number of 0 is rejected as corrupt.
						SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0U)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static key_val_m_SelSet DeserializeLengthDelimited(Stream stream, key_val_m_SelSet instance)
		{
			// For example, a prefix of 20 that leaves Position at 5 sets the stop at 25; bytes
			// after that belong to whatever follows this message.
			long limit = (long)ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.key = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						if (instance.value == null)
							instance.value = SerSelectionSet.DeserializeLengthDelimited(stream);
						else
							SerSelectionSet.DeserializeLengthDelimited(stream, instance.value);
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

		public static key_val_m_SelSet DeserializeLength(Stream stream, int length, key_val_m_SelSet instance)
		{
			// No prefix is read here; the caller's length is counted from the current position.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.key = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						if (instance.value == null)
							instance.value = SerSelectionSet.DeserializeLengthDelimited(stream);
						else
							SerSelectionSet.DeserializeLengthDelimited(stream, instance.value);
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

		public static void Serialize(Stream stream, key_val_m_SelSet instance)
		{
			// The key is written even when it is 0, so every serialized pair carries field 1.
			stream.WriteByte((byte)8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.key);
			if (instance.value != null)
			{
				stream.WriteByte((byte)18);
				// The selection set is written to a pooled scratch stream first, because its
				// length has to go out before its bytes.
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Evvirel.SerSelectionSet.Serialize(ms, instance.value);
					uint encodedLength = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, encodedLength);
					// WriteTo copies the scratch bytes after the length prefix, and disposal then
					// returns the scratch stream to its pool.
					ms.WriteTo(stream);
				}
			}
		}

		/// <summary>
		/// Produces the bare message with no length prefix, which matches Deserialize(byte[]).
		/// </summary>
		public static byte[] SerializeToBytes(key_val_m_SelSet instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Evvirel.key_val_m_SelSet.Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}
	
}
