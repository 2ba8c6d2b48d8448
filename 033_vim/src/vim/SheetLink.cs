namespace vim {
	/// <summary>
	/// Link from a sheet to another sheet or detail: two optional strings, repeated nested lines,
	/// and two enums that are always written.
	/// </summary>
	public class SheetLink {
		public string sheetNumber { get; set; }

		public string detailNumber { get; set; }

		public System.Collections.Generic.List<Line2> lines { get; set; }

		public SheetLink.SymbolType symbol { get; set; }

		public SSheet.SheetDiscipline discipline { get; set; }

		public static SheetLink Deserialize(System.IO.Stream stream) {
			var instance = new SheetLink();
			Deserialize(stream, instance);
			return instance;
		}

		public static SheetLink DeserializeLengthDelimited(System.IO.Stream stream) {
			var instance = new SheetLink();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SheetLink DeserializeLength(System.IO.Stream stream, int length) {
			var instance = new SheetLink();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SheetLink Deserialize(byte[] buffer) {
			var instance = new SheetLink();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SheetLink Deserialize(byte[] buffer, SheetLink instance) {
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Enums are reset to their zero defaults before reading because serialization always emits
		/// them; an absent field therefore reads as Callout and None rather than keeping an earlier
		/// value.
		/// </summary>
		public static SheetLink Deserialize(System.IO.Stream stream, SheetLink instance) {
			// Decoded lines are appended, so passing in an instance that already has lines merges
			// rather than replaces.
			if (instance.lines == null)
				instance.lines = new System.Collections.Generic.List<Line2>();
			instance.symbol = SheetLink.SymbolType.Callout;
			instance.discipline = SSheet.SheetDiscipline.None;
			while(true) {
				var keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte) {
					case 10:
						instance.sheetNumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.detailNumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					// Key 26 is field 3, wire type 2; each occurrence is one element of the
					// repeated lines field.
					case 26:
						instance.lines.Add(Line2.DeserializeLengthDelimited(stream));
						continue;
					// Key 32 is field 4 with varint wire type 0; the value is cast to the enum
					// without a range check, so an unlisted number is kept as is.
					case 32:
						instance.symbol = (SheetLink.SymbolType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 40:
						instance.discipline = (SSheet.SheetDiscipline)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field) {
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			return instance;
		}

		public static SheetLink DeserializeLengthDelimited(System.IO.Stream stream, SheetLink instance) {
			if (instance.lines == null)
				instance.lines = new System.Collections.Generic.List<Line2>();
			instance.symbol = SheetLink.SymbolType.Callout;
			instance.discipline = SSheet.SheetDiscipline.None;
			// The limit is taken after resetting the defaults; the reset reads nothing from the
			// stream, so the order does not shift the position.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream) + stream.Position;
			
			while(true) {
				if (stream.Position < limit) {
					var keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					
					switch (keyByte) {
						case 10:
							instance.sheetNumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.detailNumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.lines.Add(Line2.DeserializeLengthDelimited(stream));
							continue;
						case 32:
							instance.symbol = (SheetLink.SymbolType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 40:
							instance.discipline = (SSheet.SheetDiscipline)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field) {
								case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				} else if (stream.Position != limit) {
					throw new System.InvalidOperationException("Read past max limit");
				} else {
					break;
				}
			}
			return instance;
		}

		public static SheetLink DeserializeLength(System.IO.Stream stream, int length, SheetLink instance) {
			if (instance.lines == null)
				instance.lines = new System.Collections.Generic.List<Line2>();
			instance.symbol = SheetLink.SymbolType.Callout;
			instance.discipline = SSheet.SheetDiscipline.None;
			// An explicit length of 0 still resets symbol and discipline to their defaults.
			long limit = stream.Position + length;
			
			while(true) {
				if (stream.Position < limit) {
					var keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					
					switch (keyByte) {
						case 10:
							instance.sheetNumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 18:
							instance.detailNumber = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.lines.Add(Line2.DeserializeLengthDelimited(stream));
							continue;
						case 32:
							instance.symbol = (SheetLink.SymbolType)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						case 40:
							instance.discipline = (SSheet.SheetDiscipline)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field) {
								case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
									continue;
							}
					}
				} else if (stream.Position != limit) {
					throw new System.InvalidOperationException("Read past max limit");
				} else {
					break;
				}
			}
			return instance;
		}

		public static void Serialize(System.IO.Stream stream, SheetLink instance) {
			// A null string is omitted entirely, while an empty string is written with length 0,
			// so the two stay distinct after a round trip.
			if (instance.sheetNumber != null) {
				stream.WriteByte(10);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.sheetNumber);
			}
			if (instance.detailNumber != null) {
				stream.WriteByte(18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.detailNumber);
			}
			// A null list writes nothing and reads back as an empty list, not null.
			if (instance.lines != null) {
				foreach(var line2 in instance.lines) {
					stream.WriteByte(26);
					// Each line gets its own pooled buffer because its length prefix must be known
					// before its bytes are copied out.
					using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						Line2.Serialize(ms, line2);
						var size = (uint)ms.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, size);
						ms.WriteTo(stream);
					}
				}
			}
			// Symbol and discipline are written even when zero, which costs two bytes each but
			// makes the reset in the readers harmless.
			stream.WriteByte(32);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.symbol);
			stream.WriteByte(40);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline);
		}

		public static byte[] SerializeToBytes(SheetLink instance) {
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Numeric values are stored on the wire, so existing numbers must not be renumbered;
		/// append new members instead.
		/// </summary>
		public enum SymbolType {
			Callout = 0,
			ElevationMarker = 1,
			RectangleArea = 2,
			Level = 3,
			Elevation = ElevationMarker, Section = 4, // the Revit plug-in's (037) names
			// the viewer's names (Sheet2SheetLinks): a callout is drawn as its segments, a detail (section) line has
			// bubbles past both ends, tags and other marks one bubble per line
			kCallout = Callout, kDetail = Section, kTag = ElevationMarker, kOther = Level,
		}

	} //END SheetLink

} //END namespace vim
