/*
 * Defines three message classes that read and write themselves in the protocol buffer wire format
 * through the SilentOrbit ProtocolParser, plus a notification wrapper and a clash filter for
 * markers. Each message class has three read loops that share the same field table: one reads
 * until end of stream, one reads its own varint length prefix, and one takes a length from the
 * caller. The overloads without an instance, or taking a byte array, create the instance or a
 * MemoryStream and then call one of those loops. Serialize writes the same field numbers that the
 * loops read, so any field change must be made in all four places. MarkerError passes read-state
 * changes and deletions back to its ralveto.Project, and MarkerFilter checks a marker's clash
 * properties against seven lists of strings.
 */
namespace vim
{
	using amazon.lib;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using ralveto.db;

	/// <summary>
	/// Carries one link preset request and its reply: a request id, an operation code, and input
	/// and output lists of presets and order items, each encoded as a nested message.
	/// </summary>
	public class LinkPresetOperation
	{
		/// <summary>
		/// projectReference and projectUUID are never written by Serialize or read by the
		/// Deserialize methods, so they exist only in memory and are lost in a round trip.
		/// </summary>
		public ralveto.ProjectReference projectReference;
		public string projectUUID;
		/// <summary>
		/// The upper- and lower-case names are aliases with the same values, so GetAll is 0, Add 1,
		/// Edit 2, Delete 3 and Reorder 4 on the wire.
		/// </summary>
		public enum Code { GetAll, Add, Edit, Delete, Reorder,
			GET_ALL = GetAll, ADD = Add, add = Add, EDIT = Edit, edit = Edit, DELETE = Delete, delete = Delete, REORDER = Reorder, order = Reorder }
		public long db_request_id { get; set; }
		public LinkPresetOperation.Code code { get; set; }
		public List<LinkPreset> in_presets { get; set; }
		public List<LinkPresetOrder.Item> in_orders { get; set; }
		public List<LinkPreset> out_presets { get; set; }
		public List<LinkPresetOrder.Item> out_orders { get; set; }
		/// <summary>
		/// Reads fields until the stream ends, so the stream must hold this message and nothing
		/// after it.
		/// </summary>
		public static LinkPresetOperation Deserialize(Stream stream)
		{
			var instance = new LinkPresetOperation();
			Deserialize(stream, instance);
			return instance;
		}
		/// <summary>
		/// Expects a varint byte count before the fields, as written for nested messages.
		/// </summary>
		public static LinkPresetOperation DeserializeLengthDelimited(Stream stream)
		{
			var instance = new LinkPresetOperation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		public static LinkPresetOperation DeserializeLength(Stream stream, int length)
		{
			var instance = new LinkPresetOperation();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		public static LinkPresetOperation Deserialize(byte[] buffer)
		{
			var instance = new LinkPresetOperation();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		public static LinkPresetOperation Deserialize(byte[] buffer, LinkPresetOperation instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		/// <summary>
		/// Fills a caller-supplied instance; the wrappers above pass a new one.
		/// </summary>
		public static LinkPresetOperation Deserialize(Stream stream, LinkPresetOperation instance)
		{
			// Field 2 is not written when its value is 0 under protocol buffer rules, so code is
			// reset to GetAll first. db_request_id is not reset, and a reused instance keeps its
			// old id when field 1 is absent.
			instance.code = LinkPresetOperation.Code.GetAll;
			// Lists are created only when null and are never cleared, so reading into a reused
			// instance appends to the entries it already holds.
			if (instance.in_presets == null)
				instance.in_presets = new List<LinkPreset>();
			if (instance.in_orders == null)
				instance.in_orders = new List<LinkPresetOrder.Item>();
			if (instance.out_presets == null)
				instance.out_presets = new List<LinkPreset>();
			if (instance.out_orders == null)
				instance.out_orders = new List<LinkPresetOrder.Item>();
			while (true)
			{
				// For this unbounded variant, -1 from ReadByte is the normal end of the message
				// rather than an error.
				int key = stream.ReadByte();
				if (key == -1)
					break;
				// Each key byte is the field number shifted left by three, ORed with the wire
				// type: 8 is field 1 varint, 16 field 2 varint, and 26, 34, 42 and 50 are fields 3
				// to 6 length-delimited. Only keys that fit in one byte can match here.
				switch (key)
				{
					case 8:
						instance.db_request_id = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						// The varint is cast to the enum without a range check, so an unknown
						// number becomes an unnamed Code value.
						instance.code = (LinkPresetOperation.Code)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						// The nested reader consumes its own length prefix and leaves the stream
						// at the next key.
						instance.in_presets.Add(LinkPreset.DeserializeLengthDelimited(stream));
						continue;
					case 34:
						instance.in_orders.Add(LinkPresetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						instance.out_presets.Add(LinkPreset.DeserializeLengthDelimited(stream));
						continue;
					case 50:
						instance.out_orders.Add(LinkPresetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
				}
				// Any other byte is decoded as a whole key, which may take more bytes, and its
				// value is then skipped by wire type so unknown fields do not stop the read.
				var Key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
				switch (Key.Field)
				{
					// Field number 0 is never valid in the format, so it signals a corrupt stream.
					case 0:
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				}
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, Key);
			}
			return instance;
		}
		public static LinkPresetOperation DeserializeLengthDelimited(Stream stream, LinkPresetOperation instance)
		{
			instance.code = LinkPresetOperation.Code.GetAll;
			if (instance.in_presets == null)
				instance.in_presets = new List<LinkPreset>();
			if (instance.in_orders == null)
				instance.in_orders = new List<LinkPresetOrder.Item>();
			if (instance.out_presets == null)
				instance.out_presets = new List<LinkPreset>();
			if (instance.out_orders == null)
				instance.out_orders = new List<LinkPresetOrder.Item>();
			// The limit is the position just past the message body. For example, a prefix byte 5
			// read at position 10 leaves Position at 11, so the limit is 16.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// This check runs before every key. Landing exactly on the limit ends the message,
				// while a nested read that went beyond it throws.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int key = stream.ReadByte();
				// Unlike the unbounded loop, reaching end of stream before the limit is an error
				// here.
				if (key == -1)
					throw new System.IO.EndOfStreamException();
				switch (key)
				{
					case 8:
						instance.db_request_id = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.code = (LinkPresetOperation.Code)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						instance.in_presets.Add(LinkPreset.DeserializeLengthDelimited(stream));
						continue;
					case 34:
						instance.in_orders.Add(LinkPresetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						instance.out_presets.Add(LinkPreset.DeserializeLengthDelimited(stream));
						continue;
					case 50:
						instance.out_orders.Add(LinkPresetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
				}
				var Key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
				switch (Key.Field)
				{
					case 0:
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				}
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, Key);
			}
			return instance;
		}
		public static LinkPresetOperation DeserializeLength(Stream stream, int length, LinkPresetOperation instance)
		{
			instance.code = LinkPresetOperation.Code.GetAll;
			if (instance.in_presets == null)
				instance.in_presets = new List<LinkPreset>();
			if (instance.in_orders == null)
				instance.in_orders = new List<LinkPresetOrder.Item>();
			if (instance.out_presets == null)
				instance.out_presets = new List<LinkPreset>();
			if (instance.out_orders == null)
				instance.out_orders = new List<LinkPresetOrder.Item>();
			// Same bounds as the length-delimited variant, except the caller gives the length and
			// no prefix is read. Position must be readable, so the stream must support seeking.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int key = stream.ReadByte();
				if (key == -1)
					throw new System.IO.EndOfStreamException();
				switch (key)
				{
					case 8:
						instance.db_request_id = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.code = (LinkPresetOperation.Code)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						instance.in_presets.Add(LinkPreset.DeserializeLengthDelimited(stream));
						continue;
					case 34:
						instance.in_orders.Add(LinkPresetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						instance.out_presets.Add(LinkPreset.DeserializeLengthDelimited(stream));
						continue;
					case 50:
						instance.out_orders.Add(LinkPresetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
				}
				var Key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
				switch (Key.Field)
				{
					case 0:
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				}
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, Key);
			}
			return instance;
		}
		/// <summary>
		/// Fields are written in ascending field order. db_request_id and code are always written,
		/// even when 0. A negative id becomes a ten-byte varint through the ulong cast and comes
		/// back unchanged through the long cast on read.
		/// </summary>
		public static void Serialize(Stream stream, LinkPresetOperation instance)
		{
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.db_request_id);
			stream.WriteByte(16);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
			// A null list and an empty list both write nothing, so either one reads back as an
			// empty list.
			if (instance.in_presets != null)
			{
				foreach (var element in instance.in_presets)
				{
					stream.WriteByte(26);
					// The length has to come before the body, so each element is first serialized
					// into a pooled buffer to measure it. A 3-byte preset is written as key 26,
					// length byte 3, then the 3 bytes.
					using (var msTemp = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						LinkPreset.Serialize(msTemp, element);
						uint n2 = (uint)msTemp.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n2);
						msTemp.WriteTo(stream);
					}
				}
			}
			if (instance.in_orders != null)
			{
				foreach (var element in instance.in_orders)
				{
					stream.WriteByte(34);
					using (var msTemp = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						LinkPresetOrder.Item.Serialize(msTemp, element);
						uint n2 = (uint)msTemp.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n2);
						msTemp.WriteTo(stream);
					}
				}
			}
			if (instance.out_presets != null)
			{
				foreach (var element in instance.out_presets)
				{
					stream.WriteByte(42);
					using (var msTemp = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						LinkPreset.Serialize(msTemp, element);
						uint n2 = (uint)msTemp.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n2);
						msTemp.WriteTo(stream);
					}
				}
			}
			if (instance.out_orders != null)
			{
				foreach (var element in instance.out_orders)
				{
					stream.WriteByte(50);
					using (var msTemp = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						LinkPresetOrder.Item.Serialize(msTemp, element);
						uint n2 = (uint)msTemp.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n2);
						msTemp.WriteTo(stream);
					}
				}
			}
		}
		/// <summary>
		/// ToArray copies the pooled buffer into a new array before the using block returns the
		/// stream to the pool.
		/// </summary>
		public static byte[] SerializeToBytes(LinkPresetOperation instance)
		{
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// Carries one appear set request and its reply: sets and order items in both directions, an
	/// input and output home guid, and two flags. It is read and written the same way as
	/// LinkPresetOperation.
	/// </summary>
	public class AppearSetOperation
	{
		/// <summary>
		/// sync_complete, projectReference and projectUUID are not part of the wire encoding.
		/// </summary>
		public bool sync_complete = false;
		public ralveto.ProjectReference projectReference;
		public string projectUUID;
		/// <summary>
		/// The values here are GetAll 0, Add 1, Edit 2, Visibility 3, Delete 4, Reorder 5 and Home
		/// 6. Delete is 3 in LinkPresetOperation, so codes from the two enums are not
		/// interchangeable by number.
		/// </summary>
		public enum Code { GetAll, Add, Edit, Visibility, Delete, Reorder, Home,
			GET = GetAll, ADD = Add, add = Add, EDIT = Edit, edit = Edit, VISIBILITY = Visibility, visibility = Visibility, DELETE = Delete, delete = Delete, REORDER = Reorder, order = Reorder, HOME = Home, home = Home }
		public long db_request_id { get; set; }
		public AppearSetOperation.Code code { get; set; }
		public List<AppearSet> in_sets { get; set; }
		public List<AppearSetOrder.Item> in_orders { get; set; }
		public string in_home_guid { get; set; }
		public List<AppearSet> out_sets { get; set; }
		public List<AppearSetOrder.Item> out_orders { get; set; }
		public string out_home_guid { get; set; }
		public bool exist_out_home_guid { get; set; }
		public bool exist_errors { get; set; }
		public static AppearSetOperation Deserialize(Stream stream)
		{
			var instance = new AppearSetOperation();
			Deserialize(stream, instance);
			return instance;
		}
		public static AppearSetOperation DeserializeLengthDelimited(Stream stream)
		{
			var instance = new AppearSetOperation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		public static AppearSetOperation DeserializeLength(Stream stream, int length)
		{
			var instance = new AppearSetOperation();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		public static AppearSetOperation Deserialize(byte[] buffer)
		{
			var instance = new AppearSetOperation();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		public static AppearSetOperation Deserialize(byte[] buffer, AppearSetOperation instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		public static AppearSetOperation Deserialize(Stream stream, AppearSetOperation instance)
		{
			// Only code is reset. in_home_guid, out_home_guid and the two flags keep their earlier
			// values on a reused instance when their fields are absent.
			instance.code = AppearSetOperation.Code.GetAll;
			if (instance.in_sets == null)
				instance.in_sets = new List<AppearSet>();
			if (instance.in_orders == null)
				instance.in_orders = new List<AppearSetOrder.Item>();
			if (instance.out_sets == null)
				instance.out_sets = new List<AppearSet>();
			if (instance.out_orders == null)
				instance.out_orders = new List<AppearSetOrder.Item>();
			while (true)
			{
				int key = stream.ReadByte();
				if (key == -1)
					break;
				// The key table extends to ten fields: 42 and 66 are length-prefixed strings
				// (fields 5 and 8), and 72 and 80 are varint booleans (fields 9 and 10).
				switch (key)
				{
					case 8:
						instance.db_request_id = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.code = (AppearSetOperation.Code)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						instance.in_sets.Add(AppearSet.DeserializeLengthDelimited(stream));
						continue;
					case 34:
						instance.in_orders.Add(AppearSetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						instance.in_home_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 50:
						instance.out_sets.Add(AppearSet.DeserializeLengthDelimited(stream));
						continue;
					case 58:
						instance.out_orders.Add(AppearSetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					case 66:
						instance.out_home_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 72:
						instance.exist_out_home_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 80:
						instance.exist_errors = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
				}
				var Key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
				switch (Key.Field)
				{
					case 0:
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				}
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, Key);
			}
			return instance;
		}
		public static AppearSetOperation DeserializeLengthDelimited(Stream stream, AppearSetOperation instance)
		{
			instance.code = AppearSetOperation.Code.GetAll;
			if (instance.in_sets == null)
				instance.in_sets = new List<AppearSet>();
			if (instance.in_orders == null)
				instance.in_orders = new List<AppearSetOrder.Item>();
			if (instance.out_sets == null)
				instance.out_sets = new List<AppearSet>();
			if (instance.out_orders == null)
				instance.out_orders = new List<AppearSetOrder.Item>();
			// The same prefix-plus-position limit as in LinkPresetOperation, and the same rule
			// that the read must stop exactly on it.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int key = stream.ReadByte();
				if (key == -1)
					throw new System.IO.EndOfStreamException();
				switch (key)
				{
					case 8:
						instance.db_request_id = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.code = (AppearSetOperation.Code)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						instance.in_sets.Add(AppearSet.DeserializeLengthDelimited(stream));
						continue;
					case 34:
						instance.in_orders.Add(AppearSetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						instance.in_home_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 50:
						instance.out_sets.Add(AppearSet.DeserializeLengthDelimited(stream));
						continue;
					case 58:
						instance.out_orders.Add(AppearSetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					case 66:
						instance.out_home_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 72:
						instance.exist_out_home_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 80:
						instance.exist_errors = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
				}
				var Key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
				switch (Key.Field)
				{
					case 0:
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				}
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, Key);
			}
			return instance;
		}
		/// <summary>
		/// Bounded by a length the caller gives; no prefix is read from the stream.
		/// </summary>
		public static AppearSetOperation DeserializeLength(Stream stream, int length, AppearSetOperation instance)
		{
			instance.code = AppearSetOperation.Code.GetAll;
			if (instance.in_sets == null)
				instance.in_sets = new List<AppearSet>();
			if (instance.in_orders == null)
				instance.in_orders = new List<AppearSetOrder.Item>();
			if (instance.out_sets == null)
				instance.out_sets = new List<AppearSet>();
			if (instance.out_orders == null)
				instance.out_orders = new List<AppearSetOrder.Item>();
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");
				}
				int key = stream.ReadByte();
				if (key == -1)
					throw new System.IO.EndOfStreamException();
				switch (key)
				{
					case 8:
						instance.db_request_id = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.code = (AppearSetOperation.Code)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 26:
						instance.in_sets.Add(AppearSet.DeserializeLengthDelimited(stream));
						continue;
					case 34:
						instance.in_orders.Add(AppearSetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						instance.in_home_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 50:
						instance.out_sets.Add(AppearSet.DeserializeLengthDelimited(stream));
						continue;
					case 58:
						instance.out_orders.Add(AppearSetOrder.Item.DeserializeLengthDelimited(stream));
						continue;
					case 66:
						instance.out_home_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 72:
						instance.exist_out_home_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 80:
						instance.exist_errors = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
				}
				var Key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)key, stream);
				switch (Key.Field)
				{
					case 0:
						throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
				}
				SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, Key);
			}
			return instance;
		}
		/// <summary>
		/// The write order follows field numbers, so in_home_guid (field 5) comes between the input
		/// orders and the output sets.
		/// </summary>
		public static void Serialize(Stream stream, AppearSetOperation instance)
		{
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.db_request_id);
			stream.WriteByte(16);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
			if (instance.in_sets != null)
			{
				foreach (var element in instance.in_sets)
				{
					stream.WriteByte(26);
					using (var msTemp = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						AppearSet.Serialize(msTemp, element);
						uint n2 = (uint)msTemp.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n2);
						msTemp.WriteTo(stream);
					}
				}
			}
			if (instance.in_orders != null)
			{
				foreach (var element in instance.in_orders)
				{
					stream.WriteByte(34);
					using (var msTemp = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						AppearSetOrder.Item.Serialize(msTemp, element);
						uint n2 = (uint)msTemp.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n2);
						msTemp.WriteTo(stream);
					}
				}
			}
			// Strings are written only when non-null. A null guid stays null after a round trip
			// into a fresh instance, while an empty string is written and reads back as empty.
			if (instance.in_home_guid != null)
			{
				stream.WriteByte(42);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.in_home_guid);
			}
			if (instance.out_sets != null)
			{
				foreach (var element in instance.out_sets)
				{
					stream.WriteByte(50);
					using (var msTemp = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						AppearSet.Serialize(msTemp, element);
						uint n2 = (uint)msTemp.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n2);
						msTemp.WriteTo(stream);
					}
				}
			}
			if (instance.out_orders != null)
			{
				foreach (var element in instance.out_orders)
				{
					stream.WriteByte(58);
					using (var msTemp = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						AppearSetOrder.Item.Serialize(msTemp, element);
						uint n2 = (uint)msTemp.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, n2);
						msTemp.WriteTo(stream);
					}
				}
			}
			if (instance.out_home_guid != null)
			{
				stream.WriteByte(66);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.out_home_guid);
			}
			// Both flags are always written, two bytes each, even when false.
			stream.WriteByte((byte)72);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.exist_out_home_guid);
			stream.WriteByte(80);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.exist_errors);
		}
		public static byte[] SerializeToBytes(AppearSetOperation instance)
		{
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

	/// <summary>
	/// Wraps one stored notification for a project: its id, a UTC creation time, a GUID and a
	/// decoded SMarkerOperation, with read-state and deletion passed back to the project.
	/// </summary>
	public class MarkerError
	{
		bool _readed = false;
		ralveto.Project project;
		public long id { get; private set; }
		public DateTime created { get; private set; }
		public Guid GUID { get; private set; }
		public SMarkerOperation operation { get; private set; }
		/// <summary>
		/// The setter returns early when the value is unchanged. Otherwise it stores the value and,
		/// if the project is set and not disposed, reports it through NotificationSetReaded.
		/// </summary>
		public bool readed
		{
			get
			{
				return _readed;
			}
			set
			{
				if (_readed == value)
					return;
				_readed = value;
				if (project != null && (!project.IsDisposed))
					project.NotificationSetReaded(id, _readed);
			}
		}
		/// <summary>
		/// Asks the project to delete the notification by id. It does nothing when the project is
		/// null or disposed, and this object's fields are left as they are.
		/// </summary>
		public void Remove()
		{
			if (project != null && (!project.IsDisposed))
				project.NotificationDelete(id);
		}
		/// <summary>
		/// The operation argument, when given, is used as is; otherwise the operation is decoded
		/// from note.body.
		/// </summary>
		public MarkerError(ralveto.Project project, ralveto.db.Notification note, SMarkerOperation operation = null)
		{
			this.project = project;
			this.id = note.id;
			// The tick count is kept and only the kind is set to Utc, with no time-zone
			// conversion: a value of 10:00 stays 10:00, now marked UTC.
			this.created = new DateTime(note.created.Ticks, DateTimeKind.Utc);
			// This assignment goes through the setter after project and id are set, so a note that
			// is already read also calls NotificationSetReaded here.
			this.readed = note.readed;
			// A bad uuid or body is logged and the constructor still completes. GUID then stays
			// Guid.Empty and operation stays null; if the Guid parse throws, even a passed
			// operation is not assigned.
			try
			{
				GUID = new Guid(note.uuid);
				if (operation != null)
					this.operation = operation;
				else
					this.operation = SMarkerOperation.Deserialize(note.body);
			}
			catch (Exception e)
			{
				Log.Write(e.ToString());
			}
		}
	}

	/// <summary>
	/// Holds a three-way clash mode and seven property lists used to decide whether a marker with
	/// clashes passes the filter.
	/// </summary>
	public class MarkerFilter
	{
		protected Clashes _clashes;
		public enum Clashes { Only, No, All }
		/// <summary>
		/// Virtual, so subclasses can react to changes. The base setter only skips assigning an
		/// equal value.
		/// </summary>
		public virtual Clashes clashes
		{
			get
			{
				return _clashes;
			}
			set
			{
				if (_clashes == value)
					return;
				_clashes = value;
			}
		}

		/// <summary>
		/// Both arrays are indexed 0 to 6, and the index is cast to Marker.PropEnum. clash_or[c]
		/// decides whether one listed value is enough or all are required.
		/// </summary>
		public List<string>[] clash_lists;
		public bool[] clash_or;

		/// <summary>
		/// Returns true when the marker passes: either it has no clash, or every non-empty list is
		/// satisfied. The first failing list returns false. For example, with list 2 holding "a"
		/// and "b" in all-mode, a marker with only "a" fails.
		/// </summary>
		public bool IsClashFiltered(Marker m)
		{
			if (m.IsExistClash())
			{
				// The loop bound is a fixed 7, so both arrays must have at least seven entries;
				// the constructor creates exactly that many.
				for (int c = 0; c < 7; c++)
				{
					var list = clash_lists[c];
					// An empty list puts no constraint on its property.
					if (list.Count > 0)
					{
						if (clash_or[c])
						{
							if (!m.IsExistOneOfProps((Marker.PropEnum)c, list))
								return false;
						}
						else
						{
							if (!m.IsExistAllProps((Marker.PropEnum)c, list))
								return false;
						}
					}
				}
			}
			return true;
		}

		public MarkerFilter()
		{
			// This goes through the virtual property, so a subclass override runs before the
			// subclass constructor body.
			clashes = Clashes.All;
			clash_lists = new List<string>[7];
			clash_or = new bool[7];
			// Indexes 0, 1, 4, 5 and 6 start in any-of mode, while 2 and 3 stay false and so
			// require all listed values.
			clash_or[0] = true;
			clash_or[1] = true;
			clash_or[4] = true;
			clash_or[5] = true;
			clash_or[6] = true;
			// Each list starts empty, so a new filter accepts every marker until lists are filled.
			for (int c = 0; c < 7; c++)
			{
				clash_lists[c] = new List<string>();
			}
		}
	}
}
