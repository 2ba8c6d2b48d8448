/*
 * Holds a link's Type, a LIIL value, an optional world-to-local transform and an integer
 * Positioning, and converts them to and from the protocol-buffers wire form. On the wire, Type and
 * Positioning are varint fields 1 and 4, LIIL is embedded message field 2, and WorldToLocal is
 * embedded message field 3. Each deserializer sets Type to Model before reading, so the input only
 * overrides it when field 1 is present.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using vim.SearchProto;

namespace vim {
	public class SwitchbackLink {

		public enum LinkType {
			Model = 0,       //Тип привязки к модели
			Positioning = 1,  //Тип привязки к позиционированию
			/// <summary>
			/// These aliases have the same numbers as Model and Positioning, so they compare equal
			/// and are written identically.
			/// </summary>
			Cad = Model, additional = Positioning, // the Revit plug-in's (037) names
		}
		/// <summary>
		/// Decoded by casting the wire number, so a value other than 0 or 1 is kept as an undefined
		/// enum value rather than rejected.
		/// </summary>
		public LinkType Type { get; set; }
		/*	Type == Model - мировая модель. Полная модель - объект с куском пространства (в т.ч. и пересечение с объектами модели)
			* Привязка к элементу выполнена через параметры элемента Evvirel. Пришли в прототипах;
			* Работает авпопоиск, если SetToBeStored с любым include;
			* Сохранение новое;
			* В некоторых случаях дополнительно сохраняется матрица прототипа (только для виртуального прототипа);
			* Положение записывается через матрицу SelectionPositioningStorage

			Type == Positioning - только точка модели. Привязка к точке. Пришла из параметра Evvirel SwitchbackLinkPb
			* Работает авпопоиск, если SetToBeStored без include
			* Сохранение старое;
			* Положение записывается через старую матрицу позиционирования
			*/

		public SelectionStorageItemLIIL LIIL;

		/// <summary>
		/// Optional: omitted from the wire form when null, and left untouched on read when field 3
		/// is absent.
		/// </summary>
		public Transform_d WorldToLocal { get; set; }

		/// <summary>
		/// Stored as int but sent as a 64-bit varint. A negative value such as -1 is sign-extended
		/// to ulong on write, giving ten varint bytes, and truncates back to -1 on read in an
		/// unchecked context.
		/// </summary>
		public int Positioning { get; set; } // он же отфильтрованный по координатам

		#region SilentOrbit code
		public static SwitchbackLink Deserialize(Stream stream) {
			var instance = new SwitchbackLink();
			Deserialize(stream, instance);
			return instance;
		}

		public static SwitchbackLink DeserializeLengthDelimited(Stream stream) {
			SwitchbackLink instance = new SwitchbackLink();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SwitchbackLink DeserializeLength(Stream stream, int length) {
			SwitchbackLink instance = new SwitchbackLink();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SwitchbackLink Deserialize(byte[] buffer) {
			SwitchbackLink instance = new SwitchbackLink();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SwitchbackLink Deserialize(byte[] buffer, SwitchbackLink instance) {
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads until end of stream. Type is reset first, so a message lacking field 1 decodes as
		/// Model even into a reused instance. LIIL, WorldToLocal and Positioning keep their prior
		/// values when absent. Tag 8 is (1 &lt;&lt; 3) | 0, a varint key, and 32 is field 4 as a
		/// varint.
		/// </summary>
		public static SwitchbackLink Deserialize(Stream stream, SwitchbackLink instance) {
			instance.Type = SwitchbackLink.LinkType.Model;
			while (true) {
				int keyByte = stream.ReadByte();
				if (keyByte == -1) break;
				switch (keyByte) {
					case 8: {
						instance.Type = (LinkType)ProtocolParser.ReadUInt64(stream);
						continue;
					}
					// LIIL is a field, not a property, so it can be passed by ref and updated or
					// replaced by its reader.
					case 18: {
						SelectionStorageItemLIIL.DeserializeLengthDelimited(stream, ref instance.LIIL);
						continue;
					}
					case 26: {
						if (instance.WorldToLocal == null) instance.WorldToLocal = Transform_d.DeserializeLengthDelimited(stream);
						else Transform_d.DeserializeLengthDelimited(stream, instance.WorldToLocal);
						continue;
					}
					case 32: {
						instance.Positioning = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					}

					// Multi-byte or unknown keys are decoded here. Field 0 is rejected as corrupt
					// input, and anything else is skipped.
					default: {
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field) {
							case 0: { throw new IOException("Invalid field id: 0, something went wrong in the stream"); }
						}

						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}

		public static SwitchbackLink DeserializeLengthDelimited(Stream stream, SwitchbackLink instance) {
			instance.Type = SwitchbackLink.LinkType.Model;
			// limit is the absolute end position of the message: its varint length plus the
			// position after that length. The loop must land exactly on it.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true) {
				if (stream.Position >= limit) { if (stream.Position == limit) break; else throw new InvalidOperationException("Read past max limit"); }
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte) {
					case 8: {
						instance.Type = (LinkType)ProtocolParser.ReadUInt64(stream);
						continue;
					}
					case 18: {
						SelectionStorageItemLIIL.DeserializeLengthDelimited(stream, ref instance.LIIL);
						continue;
					}
					case 26: {
						if (instance.WorldToLocal == null) instance.WorldToLocal = Transform_d.DeserializeLengthDelimited(stream);
						else Transform_d.DeserializeLengthDelimited(stream, instance.WorldToLocal);
						continue;
					}
					case 32: {
						instance.Positioning = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					}

					default: {
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field) {
							case 0: { throw new IOException("Invalid field id: 0, something went wrong in the stream"); }
						}

						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}

			}
			return instance;
		}

		public static SwitchbackLink DeserializeLength(Stream stream, int length, SwitchbackLink instance) {
			instance.Type = SwitchbackLink.LinkType.Model;
			// Same loop, but the caller gives the length, so no prefix is read from the stream.
			long limit = stream.Position + length;
			while (true) {
				if (stream.Position >= limit) { if (stream.Position == limit) break; else throw new InvalidOperationException("Read past max limit"); }
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte) {
					case 8: {
						instance.Type = (LinkType)ProtocolParser.ReadUInt64(stream);
						continue;
					}
					case 18: {
						SelectionStorageItemLIIL.DeserializeLengthDelimited(stream, ref instance.LIIL);
						continue;
					}
					case 26: {
						if (instance.WorldToLocal == null) instance.WorldToLocal = Transform_d.DeserializeLengthDelimited(stream);
						else Transform_d.DeserializeLengthDelimited(stream, instance.WorldToLocal);
						continue;
					}
					case 32: {
						instance.Positioning = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					}

					default: {
						var key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field) {
							case 0: { throw new IOException("Invalid field id: 0, something went wrong in the stream"); }
						}

						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}

		/// <summary>
		/// Type, LIIL and Positioning are written on every call, even when zero or default; only
		/// WorldToLocal is left out when null. LIIL is serialized into a pooled buffer first
		/// because its varint length must precede its bytes.
		/// </summary>
		public static void Serialize(Stream stream, SwitchbackLink instance) {
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Type);
			stream.WriteByte(18);
			using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
				SelectionStorageItemLIIL.Serialize(ms, instance.LIIL);
				uint size = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, size);
				ms.WriteTo(stream);
			}
			var WorldToLocal = instance.WorldToLocal;
			if (WorldToLocal != null) {
				stream.WriteByte(26);
				using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
					Transform_d.Serialize(ms, WorldToLocal);
					uint size = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, size);
					ms.WriteTo(stream);
				}
			}
			stream.WriteByte(32);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Positioning);
		}

		/// <summary>
		/// Copies the serialized bytes into a new array before the pooled stream is disposed.
		/// </summary>
		public static byte[] SerializeToBytes(SwitchbackLink instance) {
			using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		#endregion
	}
}
