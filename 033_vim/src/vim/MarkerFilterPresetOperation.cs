/*
 * Holds one marker filter preset request or reply: a Code plus input and output lists of presets
 * and preset orders. It reads and writes this data in protocol buffer wire format through
 * SilentOrbit's ProtocolParser. The plain Deserialize overloads read until the stream ends, while
 * the length-delimited and length variants first compute an end position and then read up to it
 * through ReadUntil. Every variant first runs PrepareForRead and then dispatches each key byte to
 * ReadField. Serialize writes code first and then each list in field order, framing every item
 * with its key and byte length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class MarkerFilterPresetOperation
	{
		/// <summary>
		/// The numeric values are the ones written on the wire. The uppercase names are aliases for
		/// the same values.
		/// </summary>
		public enum Code : int
		{
			GetAll = 0,
			Add = 1,
			Edit = 2,
			Visibility = 3,
			Delete = 4,
			Reorder = 5, ADD = Add, DELETE = Delete, EDIT = Edit, GET_ALL = GetAll, REORDER = Reorder, VISIBILITY = Visibility
		}

		/// <summary>
		/// Neither this field nor projectReference is written by Serialize or read by Deserialize.
		/// </summary>
		public long db_request_id;
		public ralveto.ProjectReference projectReference;

		public Code code { get; set; }
		public List<MarkerFilterPreset> in_presets { get; set; }
		public List<MarkerFilterPresetsOrder.Item> in_orders { get; set; }
		public List<MarkerFilterPreset> out_presets { get; set; }
		public List<MarkerFilterPresetsOrder.Item> out_orders { get; set; }

		public MarkerFilterPresetOperation()
		{
		}

		#region deserialization

		public static MarkerFilterPresetOperation Deserialize(Stream stream)
		{
			return Deserialize(stream, new MarkerFilterPresetOperation());
		}

		public static MarkerFilterPresetOperation DeserializeLengthDelimited(Stream stream)
		{
			return DeserializeLengthDelimited(stream, new MarkerFilterPresetOperation());
		}

		public static MarkerFilterPresetOperation DeserializeLength(Stream stream, int length)
		{
			return DeserializeLength(stream, length, new MarkerFilterPresetOperation());
		}

		public static MarkerFilterPresetOperation Deserialize(byte[] buffer)
		{
			return Deserialize(buffer, new MarkerFilterPresetOperation());
		}

		public static MarkerFilterPresetOperation Deserialize(byte[] buffer, MarkerFilterPresetOperation instance)
		{
			// The buffer is read to its end, so it must hold exactly one message with no length
			// prefix.
			using (var ms = new MemoryStream(buffer))
				Deserialize((Stream)ms, instance);
			return instance;
		}

		public static MarkerFilterPresetOperation Deserialize(Stream stream, MarkerFilterPresetOperation instance)
		{
			PrepareForRead(instance);

			int keyByte;
			// ReadByte returns -1 at end of stream, which ends the message cleanly. A stream that
			// is cut off mid-field fails inside the field readers instead.
			while ((keyByte = stream.ReadByte()) != -1)
				ReadField(stream, keyByte, instance);

			return instance;
		}

		public static MarkerFilterPresetOperation DeserializeLengthDelimited(Stream stream, MarkerFilterPresetOperation instance)
		{
			PrepareForRead(instance);

			// The varint prefix gives the body length, counted from the position after the prefix.
			// For example, a prefix of 20 read ending at position 100 gives a limit of 120.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			return ReadUntil(stream, limit, instance);
		}

		public static MarkerFilterPresetOperation DeserializeLength(Stream stream, int length, MarkerFilterPresetOperation instance)
		{
			PrepareForRead(instance);

			long limit = stream.Position + length;
			return ReadUntil(stream, limit, instance);
		}

		static void PrepareForRead(MarkerFilterPresetOperation instance)
		{
			// Resets code to GetAll (0), which is the value kept when field 1 is absent. Existing
			// lists are not cleared, so reading into a reused instance appends to what it already
			// holds.
			instance.code = Code.GetAll;
			if (instance.in_presets == null)
				instance.in_presets = new List<MarkerFilterPreset>();
			if (instance.in_orders == null)
				instance.in_orders = new List<MarkerFilterPresetsOrder.Item>();
			if (instance.out_presets == null)
				instance.out_presets = new List<MarkerFilterPreset>();
			if (instance.out_orders == null)
				instance.out_orders = new List<MarkerFilterPresetsOrder.Item>();
		}

		static MarkerFilterPresetOperation ReadUntil(Stream stream, long limit, MarkerFilterPresetOperation instance)
		{
			while (true)
			{
				// Landing exactly on the limit ends the message. Overshooting it means a field ran
				// past the declared length, and an exception is thrown.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new InvalidOperationException("Read past max limit");
				}

				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				ReadField(stream, keyByte, instance);
			}

			return instance;
		}

		static void ReadField(Stream stream, int keyByte, MarkerFilterPresetOperation instance)
		{
			// Each known key byte is the field number shifted left by three, plus the wire type.
			// For example, field 2 with wire type 2 gives 2*8+2 = 18.
			switch (keyByte)
			{
				case 8:     // field 1, varint
					instance.code = (Code)ProtocolParser.ReadUInt64(stream);
					break;
				case 18:    // field 2, length delimited
					instance.in_presets.Add(MarkerFilterPreset.DeserializeLengthDelimited(stream));
					break;
				case 26:    // field 3, length delimited
					instance.in_orders.Add(MarkerFilterPresetsOrder.Item.DeserializeLengthDelimited(stream));
					break;
				case 34:    // field 4, length delimited
					instance.out_presets.Add(MarkerFilterPreset.DeserializeLengthDelimited(stream));
					break;
				case 42:    // field 5, length delimited
					instance.out_orders.Add(MarkerFilterPresetsOrder.Item.DeserializeLengthDelimited(stream));
					break;
				default:
					// Other keys are decoded in full, including keys longer than one byte, and
					// their values are skipped. This lets fields unknown here pass without
					// breaking the read.
					var key = ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
					break;
			}
		}

		#endregion deserialization

		#region serialization

		public static void Serialize(Stream stream, MarkerFilterPresetOperation instance)
		{
			// Code is always written, even when it is GetAll, so a serialized operation is never
			// empty.
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.code);

			// A null list and an empty list both produce no entries on the wire.
			if (instance.in_presets != null)
			{
				foreach (var preset in instance.in_presets)
					WriteMessage(stream, 18, preset, MarkerFilterPreset.Serialize);
			}

			if (instance.in_orders != null)
			{
				foreach (var order in instance.in_orders)
					WriteMessage(stream, 26, order, MarkerFilterPresetsOrder.Item.Serialize);
			}

			if (instance.out_presets != null)
			{
				foreach (var preset in instance.out_presets)
					WriteMessage(stream, 34, preset, MarkerFilterPreset.Serialize);
			}

			if (instance.out_orders != null)
			{
				foreach (var order in instance.out_orders)
					WriteMessage(stream, 42, order, MarkerFilterPresetsOrder.Item.Serialize);
			}
		}

		public static byte[] SerializeToBytes(MarkerFilterPresetOperation instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Serializes the item into a pooled stream first, because its byte length has to be
		/// written as a prefix before the body.
		/// </summary>
		static void WriteMessage<T>(Stream stream, byte key, T item, Action<Stream, T> serialize)
		{
			stream.WriteByte(key);
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				serialize(ms, item);
				ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
				ms.WriteTo(stream);
			}
		}

		#endregion serialization
	}
}
