/*
 * Stores a local link record: a Type, an optional CadGuid string, a LIIL value and an integer
 * Positioning. Two setters keep Type consistent with whichever of LIIL or Positioning is in use.
 * The wire form has Type as field 1, CadGuid as field 2, LIIL as field 3 and Positioning as field
 * 4. These field numbers differ from SwitchbackLink, where LIIL is field 2, so bytes written by
 * one type do not decode correctly as the other.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim {
	public class SwitchbackLinkLocalRecord {
		/// <summary>
		/// Shares SwitchbackLink.LinkType; every deserializer resets it to Model before reading.
		/// </summary>
		public SwitchbackLink.LinkType Type { get; set; }
		/*	Type == 0 - мировая модель. Полная модель - объект с куском пространства (в т.ч. и пересечение с объектами модели)
			* Привязка к элементу выполнена через параметры элемента Evvirel. Пришли в прототипах;
			* Работает авпопоиск, если SetToBeStored с любым include;
			* Сохранение новое;
			* В некоторых случаях дополнительно сохраняется матрица прототипа (только для виртуального прототипа);
			* Положение записывается через матрицу SelectionPositioningStorage

			Type == 1 - только точка модели. Привязка к точке. Пришла из параметра Evvirel SwitchbackLinkPb
			* Работает авпопоиск, если SetToBeStored без include
			* Сохранение старое;
			* Положение записывается через старуюb матрицу позиционирования
			*/

		public string CadGuid { get; set; } // пока сделало, заделу на будущее (для каких-то прототипов) // <- у виртуальных можно вытащить по id
		public SearchProto.SelectionStorageItemLIIL LIIL;

		public int Positioning { get; set; }
		// V2 записывается в разных случаях
		public void SetPositioning(int positioning) {
			Type = SwitchbackLink.LinkType.Positioning;
			Positioning = positioning;
			LIIL = default;
		}

		// V1
		public void SetLIIL(SearchProto.SelectionStorageItemLIIL liil) {
			Type = SwitchbackLink.LinkType.Model;
			Positioning = 0;
			LIIL = liil;
		}

		#region SilentOrbit code
		public static SwitchbackLinkLocalRecord Deserialize(Stream stream) {
			var instance = new SwitchbackLinkLocalRecord();
			Deserialize(stream, instance);
			return instance;
		}

		public static SwitchbackLinkLocalRecord DeserializeLengthDelimited(Stream stream) {
			SwitchbackLinkLocalRecord instance = new SwitchbackLinkLocalRecord();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SwitchbackLinkLocalRecord DeserializeLength(Stream stream, int length) {
			SwitchbackLinkLocalRecord instance = new SwitchbackLinkLocalRecord();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SwitchbackLinkLocalRecord Deserialize(byte[] buffer) {
			SwitchbackLinkLocalRecord instance = new SwitchbackLinkLocalRecord();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SwitchbackLinkLocalRecord Deserialize(byte[] buffer, SwitchbackLinkLocalRecord instance) {
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads to end of stream. Only Type is reset beforehand, so CadGuid, LIIL and Positioning
		/// keep their prior values when absent from the input. Here tag 18 is CadGuid, read as a
		/// length-prefixed string, and tag 26 is LIIL, passed by ref so its reader can fill or
		/// replace it.
		/// </summary>
		public static SwitchbackLinkLocalRecord Deserialize(Stream stream, SwitchbackLinkLocalRecord instance) {
			instance.Type = SwitchbackLink.LinkType.Model;
			while (true) {
				int keyByte = stream.ReadByte();
				if (keyByte == -1) break;
				switch (keyByte) {
					case 8: {
						instance.Type = (SwitchbackLink.LinkType)ProtocolParser.ReadUInt64(stream);
						continue;
					}
					case 18: {
						instance.CadGuid = ProtocolParser.ReadString(stream);
						continue;
					}
					case 26: {
						SearchProto.SelectionStorageItemLIIL.DeserializeLengthDelimited(stream, ref instance.LIIL);
						continue;
					}
					case 32: {
						// Truncated from the 64-bit varint back to int, so a value written from a
						// negative int, such as -5, reads back unchanged in an unchecked context.
						instance.Positioning = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					}

					// Keys not handled above are decoded in full. Field 0 throws, and any other
					// field is skipped so the remaining fields still parse.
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

		public static SwitchbackLinkLocalRecord DeserializeLengthDelimited(Stream stream, SwitchbackLinkLocalRecord instance) {
			instance.Type = SwitchbackLink.LinkType.Model;
			// Reads the varint byte count and turns it into an absolute end position; the stream
			// must report Position, and passing that end throws.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true) {
				if (stream.Position >= limit) { if (stream.Position == limit) break; else throw new InvalidOperationException("Read past max limit"); }
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte) {
					case 8: {
						instance.Type = (SwitchbackLink.LinkType)ProtocolParser.ReadUInt64(stream);
						continue;
					}
					case 18: {
						instance.CadGuid = ProtocolParser.ReadString(stream);
						continue;
					}
					case 26: {
						SearchProto.SelectionStorageItemLIIL.DeserializeLengthDelimited(stream, ref instance.LIIL);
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

		public static SwitchbackLinkLocalRecord DeserializeLength(Stream stream, int length, SwitchbackLinkLocalRecord instance) {
			instance.Type = SwitchbackLink.LinkType.Model;
			// The caller supplies the length; for example, Position 100 and length 30 stop the
			// loop at 130.
			long limit = stream.Position + length;
			while (true) {
				if (stream.Position >= limit) { if (stream.Position == limit) break; else throw new InvalidOperationException("Read past max limit"); }
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte) {
					case 8: {
						instance.Type = (SwitchbackLink.LinkType)ProtocolParser.ReadUInt64(stream);
						continue;
					}
					case 18: {
						instance.CadGuid = ProtocolParser.ReadString(stream);
						continue;
					}
					case 26: {
						SearchProto.SelectionStorageItemLIIL.DeserializeLengthDelimited(stream, ref instance.LIIL);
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
		/// Type, LIIL and Positioning are always written, even when zero or default. CadGuid is
		/// written only when non-null, so a null CadGuid reads back as whatever the target instance
		/// already held. LIIL goes through a pooled buffer so its length can be written before its
		/// bytes.
		/// </summary>
		public static void Serialize(Stream stream, SwitchbackLinkLocalRecord instance) {
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Type);
			var CadGuid = instance.CadGuid;
			if (CadGuid != null) {
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, CadGuid);
			}
			stream.WriteByte(26);
			using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
				SearchProto.SelectionStorageItemLIIL.Serialize(ms, instance.LIIL);
				uint size = (uint)ms.Length;
				ProtocolParser.WriteUInt32(stream, size);
				ms.WriteTo(stream);
			}
			stream.WriteByte(32);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Positioning);
		}

		/// <summary>
		/// Serializes into a pooled stream and returns a copy of its bytes as a new array.
		/// </summary>
		public static byte[] SerializeToBytes(SwitchbackLinkLocalRecord instance) {
			using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
		#endregion
	}
}
