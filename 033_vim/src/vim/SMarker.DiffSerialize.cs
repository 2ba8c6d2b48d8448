/*
 * Reads and writes an SMarker.Diff in the Protocol Buffers wire format, using the SilentOrbit
 * ProtocolParser helpers for keys, varints, strings and floats. DeserializeLength fills an
 * existing instance: it resets three enum fields, creates any missing lists, reads tagged fields
 * until exactly the given byte count is used, and then calls AfterDeserialize. Serialize calls
 * BeforeSerialize first, then writes fields in ascending field-number order. It buffers each
 * nested message in a pooled memory stream so the length prefix can go before the message bytes.
 * The key bytes in both methods must agree, so a field number or wire type changed in one must be
 * changed in the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using Microsoft.IO;

namespace vim{
public partial class SMarker{
	public partial class Diff{

		/// <summary>
		/// Fills the instance it is given rather than allocating one, and returns that same
		/// instance. Fields absent from the input keep their old values, except status, visibility
		/// and priority, which are reset below. Lists are only created when null and are never
		/// cleared, so reading into a reused instance appends to any items already there.
		/// </summary>
		public static Diff DeserializeLength(Stream stream, int length, Diff instance){
			//Set defaults
			instance.status = SMarker.StatusEnum.Open;
			if (instance.watchers == null)
				instance.watchers = new List<string>();
			instance.visibility = SMarker.VisibilityEnum.All;
			if (instance.tags == null)
				instance.tags = new List<string>();
			if (instance.selections == null)
				instance.selections = new List<SMarker.Selection>();
			if (instance.sectioncuts == null)
				instance.sectioncuts = new List<Plane>();
			instance.priority = SMarker.PriorityEnum.None;
			if (instance.selection_names == null)
				instance.selection_names = new List<SMarker.SelectionName>();
			// end is the absolute position where this message stops, and a length of 0 exits the
			// loop at once with only the defaults set. If a field's payload runs past end, the
			// check raises an error instead of carrying on into bytes that belong to whatever
			// follows.
			long end = stream.Position + length;
			while(true){
				if(stream.Position >= end){
					if(stream.Position == end)
						break;
					throw new InvalidOperationException("Read past max limit");
				}
				// A key byte below 128 is a complete varint key: the field number is key >> 3 and
				// the wire type is key & 7. For example, 26 is field 3 with wire type 2
				// (length-delimited) and 72 is field 9 with wire type 0 (varint). Fields 1 to 15
				// fit in one byte, so they are matched directly here.
				int key = stream.ReadByte();
				// -1 means the stream ran out before end was reached, so the declared length was
				// larger than the data available.
				if(key == -1)
					throw new EndOfStreamException();

				switch(key){
					case 10:
						instance.reporter = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.title = ProtocolParser.ReadString(stream);
						continue;
					case 32:
						// The varint is cast straight to the enum, so a number not declared in
						// StatusEnum is kept as an unnamed enum value and is not rejected.
						instance.status = (SMarker.StatusEnum) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						instance.assigned = ProtocolParser.ReadString(stream);
						continue;
					case 50:
						// Repeated string: each occurrence of key 50 appends one element, so the
						// list keeps the order of the stream.
						instance.watchers.Add(ProtocolParser.ReadString(stream));
						continue;
					case 56:
						instance.visibility = (SMarker.VisibilityEnum) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 66:
						instance.tags.Add(ProtocolParser.ReadString(stream));
						continue;
					case 72:
						// Ticks are stored as an unsigned varint and cast back to long. new
						// DateTime(long) gives Kind Unspecified, so a Local or Utc kind on the
						// writing side is not restored. Ticks beyond DateTime.MaxValue make the
						// constructor throw.
						instance.deadline = new DateTime((long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 90:{
						// Singular nested message: an existing object is merged in place, so its
						// fields missing from the new bytes keep their old values; otherwise a
						// fresh object is read.
						if(instance.camera == null)
							instance.camera = SMarker.CameraTransform.DeserializeLengthDelimited(stream);
						else
							SMarker.CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
						continue;
					}
					case 98:{
						if(instance.snapshot == null)
							instance.snapshot = SMarker.Snapshot.DeserializeLengthDelimited(stream);
						else
							SMarker.Snapshot.DeserializeLengthDelimited(stream, instance.snapshot);
						continue;
					}
					case 106:{
						// Repeated messages are always read into new objects and appended, and
						// existing entries are never merged.
						instance.selections.Add(SMarker.Selection.DeserializeLengthDelimited(stream));
						continue;
					}
					case 114:{
						instance.sectioncuts.Add(Plane.DeserializeLengthDelimited(stream));
						continue;
					}
					case 122:{
						if(instance.sheet == null)
							instance.sheet = SMarker.Sheet.DeserializeLengthDelimited(stream);
						else
							SMarker.Sheet.DeserializeLengthDelimited(stream, instance.sheet);
						continue;
					}
					default:{
						// Keys of 128 and above, and any one-byte key not matched above, land
						// here. ReadKey takes the byte already read and continues the varint. For
						// example, bytes 130,1 decode to 2 + 1*128 = 130, which is field 16 with
						// wire type 2, the clash message.
						Key pkey = ProtocolParser.ReadKey((byte)key, stream);
						switch(pkey.Field){
							// Field number 0 is not valid in the protobuf format, so a key that
							// decodes to it means the stream is misaligned or corrupt.
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							// Each case checks the wire type before reading, so it accepts the key
							// layout that Serialize writes for the same field number.
							case 16:if(pkey.WireType == Wire.LengthDelimited){
									if(instance.clash == null)
										instance.clash = SMarker.Clash.DeserializeLengthDelimited(stream);
									else
										SMarker.Clash.DeserializeLengthDelimited(stream, instance.clash);
									continue;
								}
								break;
							case 17:if(pkey.WireType == Wire.LengthDelimited){
									if(instance.vis_select == null)
										instance.vis_select = SMarker.VisSelect.DeserializeLengthDelimited(stream);
									else
										SMarker.VisSelect.DeserializeLengthDelimited(stream, instance.vis_select);
									continue;
								}
								break;
							case 18:if(pkey.WireType == Wire.LengthDelimited){
									if(instance.color_select == null)
										instance.color_select = SMarker.ColorSelect.DeserializeLengthDelimited(stream);
									else
										SMarker.ColorSelect.DeserializeLengthDelimited(stream, instance.color_select);
									continue;
								}
								break;
							case 19:if(pkey.WireType == Wire.LengthDelimited){
									if(instance.phase_select == null)
										instance.phase_select = SMarker.PhaseSelect.DeserializeLengthDelimited(stream);
									else
										SMarker.PhaseSelect.DeserializeLengthDelimited(stream, instance.phase_select);
									continue;
								}
								break;
							case 20:if(pkey.WireType == Wire.Varint){
									// Serialize sign-extends a negative version to 64 bits, and
									// this (int) cast keeps the low 32 bits. For example, -1 is
									// written as 0xFFFFFFFFFFFFFFFF and reads back as -1.
									instance.version = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								break;
							case 21:if(pkey.WireType == Wire.Varint){
									instance.priority = (SMarker.PriorityEnum) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								break;
							case 22:if(pkey.WireType == Wire.LengthDelimited){
									if(instance.bind3d == null)
										instance.bind3d = Bind3d.DeserializeLengthDelimited(stream);
									else
										Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
									continue;
								}
								break;
							case 23:if(pkey.WireType == Wire.LengthDelimited){
									if(instance.selections_storage == null)
										instance.selections_storage = SMarker.SelectionStorage.DeserializeLengthDelimited(stream);
									else
										SMarker.SelectionStorage.DeserializeLengthDelimited(stream, instance.selections_storage);
									continue;
								}
								break;
							case 24:if(pkey.WireType == Wire.LengthDelimited){
									if(instance.clash_storage == null)
										instance.clash_storage = SMarker.ClashStorage.DeserializeLengthDelimited(stream);
									else
										SMarker.ClashStorage.DeserializeLengthDelimited(stream, instance.clash_storage);
									continue;
								}
								break;
							case 25:if(pkey.WireType == Wire.LengthDelimited){
									if(instance.internal_properties == null)
										instance.internal_properties = SMarker.InternalProperties.DeserializeLengthDelimited(stream);
									else
										SMarker.InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
									continue;
								}
								break;
							case 26:if(pkey.WireType == Wire.Varint){
									instance.stamp_color = (int) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
									continue;
								}
								break;
							case 27:if(pkey.WireType == Wire.LengthDelimited){
									instance.stamp_abbr = ProtocolParser.ReadString(stream);
									continue;
								}
								break;
							case 28:if(pkey.WireType == Wire.Fixed32){
									// Wire type 5 is a fixed four-byte value, and stamp_scale is
									// the only Fixed32 field in this message.
									instance.stamp_scale = ProtocolParser.ReadFloat(stream);
									continue;
								}
								break;
							case 29:if(pkey.WireType == Wire.LengthDelimited){
									if(instance.procore == null)
										instance.procore = SMarker.Procore.DeserializeLengthDelimited(stream);
									else
										SMarker.Procore.DeserializeLengthDelimited(stream, instance.procore);
									continue;
								}
								break;
							case 30:if(pkey.WireType == Wire.LengthDelimited){
									if(instance.pin == null)
										instance.pin = SMarker.Pin.DeserializeLengthDelimited(stream);
									else
										SMarker.Pin.DeserializeLengthDelimited(stream, instance.pin);
									continue;
								}
								break;
							case 31:if(pkey.WireType == Wire.LengthDelimited){
									if(instance.cde_links == null)
										instance.cde_links = SMarker.CDELinks.DeserializeLengthDelimited(stream);
									else
										SMarker.CDELinks.DeserializeLengthDelimited(stream, instance.cde_links);
									continue;
								}
								break;
							case 32:if(pkey.WireType == Wire.LengthDelimited){
									if(instance.compare_sheet == null)
										instance.compare_sheet = SMarker.CompareSheet.DeserializeLengthDelimited(stream);
									else
										SMarker.CompareSheet.DeserializeLengthDelimited(stream, instance.compare_sheet);
									continue;
								}
								break;
							case 33:if(pkey.WireType == Wire.LengthDelimited){
									if(instance.visual_operations == null)
										instance.visual_operations = SMarker.VisualOperations.DeserializeLengthDelimited(stream);
									else
										SMarker.VisualOperations.DeserializeLengthDelimited(stream, instance.visual_operations);
									continue;
								}
								break;
							case 34:if(pkey.WireType == Wire.LengthDelimited){
									// Same append rule as selections: each field 34 entry adds a
									// new SelectionName.
									instance.selection_names.Add(SMarker.SelectionName.DeserializeLengthDelimited(stream));
									continue;
								}
								break;
							case 35:if(pkey.WireType == Wire.LengthDelimited){
									if(instance.selection_names_storage == null)
										instance.selection_names_storage = SMarker.SelectionNameStorage.DeserializeLengthDelimited(stream);
									else
										SMarker.SelectionNameStorage.DeserializeLengthDelimited(stream, instance.selection_names_storage);
									continue;
								}
								break;
							case 36:if(pkey.WireType == Wire.LengthDelimited){
									if(instance.rclash == null)
										instance.rclash = SMarker.RClash.DeserializeLengthDelimited(stream);
									else
										SMarker.RClash.DeserializeLengthDelimited(stream, instance.rclash);
									continue;
								}
								break;
							case 37:if(pkey.WireType == Wire.LengthDelimited){
									if(instance.rclash_storage == null)
										instance.rclash_storage = SMarker.RClashStorage.DeserializeLengthDelimited(stream);
									else
										SMarker.RClashStorage.DeserializeLengthDelimited(stream, instance.rclash_storage);
									continue;
								}
								break;
							case 38:if(pkey.WireType == Wire.Varint){
									// The bool is carried as a varint, which matches WriteBool on
									// the writing side.
									instance.status_auto = ProtocolParser.ReadBool(stream);
									continue;
								}
								break;
							case 39:if(pkey.WireType == Wire.LengthDelimited){
									if(instance.prop == null)
										instance.prop = SMarker.Prop.DeserializeLengthDelimited(stream);
									else
										SMarker.Prop.DeserializeLengthDelimited(stream, instance.prop);
									continue;
								}
								break;
							case 40:if(pkey.WireType == Wire.LengthDelimited){
									if(instance.default_sheet == null)
										instance.default_sheet = SMarker.DefaultSheet.DeserializeLengthDelimited(stream);
									else
										SMarker.DefaultSheet.DeserializeLengthDelimited(stream, instance.default_sheet);
									continue;
								}
								break;
							case 41:if(pkey.WireType == Wire.LengthDelimited){
									instance.custom_status_guid = ProtocolParser.ReadString(stream);
									continue;
								}
								break;
							case 42:if(pkey.WireType == Wire.LengthDelimited){
									instance.custom_type_guid = ProtocolParser.ReadString(stream);
									continue;
								}
								break;
							case 43:if(pkey.WireType == Wire.Varint){
									// Stored like deadline: unsigned ticks cast to long, with the
									// DateTime Kind not preserved.
									instance.deleted_at = new DateTime((long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
									continue;
								}
								break;
							default:
								// Unknown field numbers are skipped according to their wire type,
								// so data that carries extra fields can still be read.
								SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, pkey);
								break;
						}
						continue;
					}
				}
			}

			// This runs only after the whole length has been used. An exception above leaves the
			// instance partly filled and skips this call.
			instance.AfterDeserialize();
			return instance;
		}
		

		/// <summary>
		/// Writes only the message body, with no outer length prefix, so a caller that embeds the
		/// result must add its own framing, as done below for nested messages.
		/// </summary>
		public static void Serialize(Stream stream, Diff instance){
			// Called before any byte is written, so whatever it changes on the instance is what
			// gets serialized.
			instance.BeforeSerialize();
			
			// Null strings and messages are left out entirely. When reading, a left-out reference
			// field keeps the target instance's previous value instead of becoming null.
			if(instance.reporter != null){
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, (String) instance.reporter);
			}
			
			if(instance.title != null){
				stream.WriteByte(26);
				ProtocolParser.WriteString(stream, (String) instance.title);
			}
			
			// Enum and numeric fields are written even when they hold default values. status,
			// visibility, deadline, version, priority, stamp_color, stamp_scale, status_auto and
			// deleted_at therefore appear in every output.
			stream.WriteByte(32);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (UInt64) instance.status);
			
			if(instance.assigned != null){
				stream.WriteByte(42);
				ProtocolParser.WriteString(stream, (String) instance.assigned);
			}
			
			// Repeated strings are not packed: key 50 is written once per element, and an empty
			// list writes nothing.
			if(instance.watchers != null){
				foreach(var i4 in instance.watchers){
					stream.WriteByte(50);
					ProtocolParser.WriteString(stream, (String) i4);
				}
			}
			
			stream.WriteByte(56);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (UInt64) instance.visibility);
			
			if(instance.tags != null){
				foreach(var i1 in instance.tags){
					stream.WriteByte(66);
					ProtocolParser.WriteString(stream, (String) i1);
				}
			}
			
			stream.WriteByte(72);
			// A default DateTime writes 0 ticks, which reads back as DateTime.MinValue.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (UInt64) instance.deadline.Ticks);
			
			if(instance.camera != null){
				stream.WriteByte(90);
				// The nested message is serialized into a pooled buffer first because its byte
				// length must come before its content. Disposing the stream at the end of the
				// using block returns the buffer to the pool after WriteTo has copied it out.
				using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
					SMarker.CameraTransform.Serialize(msField, (SMarker.CameraTransform)instance.camera);
					// The length is written as a varint byte count. For example, a 5-byte camera
					// message writes 90, then 5, then the five bytes.
					uint lengthField = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, lengthField);
					((MemoryStream)msField).WriteTo(stream);
				}
			}
			
			if(instance.snapshot != null){
				stream.WriteByte(98);
				using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
					SMarker.Snapshot.Serialize(msField, (SMarker.Snapshot)instance.snapshot);
					uint lengthField = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, lengthField);
					((MemoryStream)msField).WriteTo(stream);
				}
			}
			
			// Each Selection gets its own key 106, which is (13 << 3) | 2, and its own length
			// prefix, so the reader appends one entry per occurrence.
			if(instance.selections != null){
				foreach(var i5 in instance.selections){
					stream.WriteByte(106);
					using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
						SMarker.Selection.Serialize(msField, (SMarker.Selection)i5);
						uint lengthField = (uint)msField.Length;
						ProtocolParser.WriteUInt32(stream, lengthField);
						((MemoryStream)msField).WriteTo(stream);
					}
				}
			}
			
			if(instance.sectioncuts != null){
				foreach(var i2 in instance.sectioncuts){
					stream.WriteByte(114);
					using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
						Plane.Serialize(msField, (Plane)i2);
						uint lengthField = (uint)msField.Length;
						ProtocolParser.WriteUInt32(stream, lengthField);
						((MemoryStream)msField).WriteTo(stream);
					}
				}
			}
			
			if(instance.sheet != null){
				stream.WriteByte(122);
				using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
					SMarker.Sheet.Serialize(msField, (SMarker.Sheet)instance.sheet);
					uint lengthField = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, lengthField);
					((MemoryStream)msField).WriteTo(stream);
				}
			}
			
			// Field numbers 16 and above need two key bytes. 130,1 is the varint of (16 << 3) | 2
			// = 130: the low seven bits come first with the continuation bit set, then the
			// remaining 1.
			if(instance.clash != null){
				//Field nr 16 wire type 2 length delimited
				stream.WriteByte(130); stream.WriteByte(1);
				using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
					SMarker.Clash.Serialize(msField, (SMarker.Clash)instance.clash);
					uint lengthField = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, lengthField);
					((MemoryStream)msField).WriteTo(stream);
				}
			}
			
			if(instance.vis_select != null){
				//Field nr 17 wire type 2 length delimited
				stream.WriteByte(138); stream.WriteByte(1);
				using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
					SMarker.VisSelect.Serialize(msField, (SMarker.VisSelect)instance.vis_select);
					uint lengthField = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, lengthField);
					((MemoryStream)msField).WriteTo(stream);
				}
			}
			
			if(instance.color_select != null){
				//Field nr 18 wire type 2 length delimited
				stream.WriteByte(146); stream.WriteByte(1);
				using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
					SMarker.ColorSelect.Serialize(msField, (SMarker.ColorSelect)instance.color_select);
					uint lengthField = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, lengthField);
					((MemoryStream)msField).WriteTo(stream);
				}
			}
			
			if(instance.phase_select != null){
				//Field nr 19 wire type 2 length delimited
				stream.WriteByte(154); stream.WriteByte(1);
				using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
					SMarker.PhaseSelect.Serialize(msField, (SMarker.PhaseSelect)instance.phase_select);
					uint lengthField = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, lengthField);
					((MemoryStream)msField).WriteTo(stream);
				}
			}
			
			//Field nr 20 wire type 0 Varint
			stream.WriteByte(160); stream.WriteByte(1);
			// Key 160,1 encodes (20 << 3) | 0 = 160. Casting an int to UInt64 sign-extends it, so
			// a negative version takes ten varint bytes.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (UInt64) instance.version);
			
			//Field nr 21 wire type 0 Varint
			stream.WriteByte(168); stream.WriteByte(1);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (UInt64) instance.priority);
			
			if(instance.bind3d != null){
				//Field nr 22 wire type 2 length delimited
				stream.WriteByte(178); stream.WriteByte(1);
				using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
					Bind3d.Serialize(msField, (Bind3d)instance.bind3d);
					uint lengthField = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, lengthField);
					((MemoryStream)msField).WriteTo(stream);
				}
			}
			
			if(instance.selections_storage != null){
				//Field nr 23 wire type 2 length delimited
				stream.WriteByte(186); stream.WriteByte(1);
				using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
					SMarker.SelectionStorage.Serialize(msField, (SMarker.SelectionStorage)instance.selections_storage);
					uint lengthField = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, lengthField);
					((MemoryStream)msField).WriteTo(stream);
				}
			}
			
			if(instance.clash_storage != null){
				//Field nr 24 wire type 2 length delimited
				stream.WriteByte(194); stream.WriteByte(1);
				using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
					SMarker.ClashStorage.Serialize(msField, (SMarker.ClashStorage)instance.clash_storage);
					uint lengthField = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, lengthField);
					((MemoryStream)msField).WriteTo(stream);
				}
			}
			
			if(instance.internal_properties != null){
				//Field nr 25 wire type 2 length delimited
				stream.WriteByte(202); stream.WriteByte(1);
				using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
					SMarker.InternalProperties.Serialize(msField, (SMarker.InternalProperties)instance.internal_properties);
					uint lengthField = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, lengthField);
					((MemoryStream)msField).WriteTo(stream);
				}
			}
			
			//Field nr 26 wire type 0 Varint
			stream.WriteByte(208); stream.WriteByte(1);
			// As with version, a negative stamp_color is sign-extended to 64 bits before encoding,
			// and the reader's (int) cast restores it.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (UInt64) instance.stamp_color);
			
			if(instance.stamp_abbr != null){
				//Field nr 27 wire type 2 length delimited
				stream.WriteByte(218); stream.WriteByte(1);
				ProtocolParser.WriteString(stream, (String) instance.stamp_abbr);
			}
			
			//Field nr 28 wire type 5 Fixed32
			stream.WriteByte(229); stream.WriteByte(1);
			// 229,1 encodes (28 << 3) | 5 = 229, the Fixed32 wire type that the reader checks for
			// before calling ReadFloat.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, (Single) instance.stamp_scale);
			
			if(instance.procore != null){
				//Field nr 29 wire type 2 length delimited
				stream.WriteByte(234); stream.WriteByte(1);
				using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
					SMarker.Procore.Serialize(msField, (SMarker.Procore)instance.procore);
					uint lengthField = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, lengthField);
					((MemoryStream)msField).WriteTo(stream);
				}
			}
			
			if(instance.pin != null){
				//Field nr 30 wire type 2 length delimited
				stream.WriteByte(242); stream.WriteByte(1);
				using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
					SMarker.Pin.Serialize(msField, (SMarker.Pin)instance.pin);
					uint lengthField = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, lengthField);
					((MemoryStream)msField).WriteTo(stream);
				}
			}
			
			if(instance.cde_links != null){
				//Field nr 31 wire type 2 length delimited
				stream.WriteByte(250); stream.WriteByte(1);
				using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
					SMarker.CDELinks.Serialize(msField, (SMarker.CDELinks)instance.cde_links);
					uint lengthField = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, lengthField);
					((MemoryStream)msField).WriteTo(stream);
				}
			}
			
			// From field 32 onward the second key byte becomes 2. (32 << 3) | 2 = 258 is written
			// as 130 (low bits 2 plus the continuation bit) followed by 258 >> 7 = 2.
			if(instance.compare_sheet != null){
				//Field nr 32 wire type 2 length delimited
				stream.WriteByte(130); stream.WriteByte(2);
				using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
					SMarker.CompareSheet.Serialize(msField, (SMarker.CompareSheet)instance.compare_sheet);
					uint lengthField = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, lengthField);
					((MemoryStream)msField).WriteTo(stream);
				}
			}
			
			if(instance.visual_operations != null){
				//Field nr 33 wire type 2 length delimited
				stream.WriteByte(138); stream.WriteByte(2);
				using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
					SMarker.VisualOperations.Serialize(msField, (SMarker.VisualOperations)instance.visual_operations);
					uint lengthField = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, lengthField);
					((MemoryStream)msField).WriteTo(stream);
				}
			}
			
			// Each SelectionName is framed separately, so the reader's case 34 appends one entry
			// per occurrence and keeps the list order.
			if(instance.selection_names != null){
				foreach(var i6 in instance.selection_names){
					//Field nr 34 wire type 2 length delimited
					stream.WriteByte(146); stream.WriteByte(2);
					using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
						SMarker.SelectionName.Serialize(msField, (SMarker.SelectionName)i6);
						uint lengthField = (uint)msField.Length;
						ProtocolParser.WriteUInt32(stream, lengthField);
						((MemoryStream)msField).WriteTo(stream);
					}
				}
			}
			
			if(instance.selection_names_storage != null){
				//Field nr 35 wire type 2 length delimited
				stream.WriteByte(154); stream.WriteByte(2);
				using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
					SMarker.SelectionNameStorage.Serialize(msField, (SMarker.SelectionNameStorage)instance.selection_names_storage);
					uint lengthField = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, lengthField);
					((MemoryStream)msField).WriteTo(stream);
				}
			}
			
			if(instance.rclash != null){
				//Field nr 36 wire type 2 length delimited
				stream.WriteByte(162); stream.WriteByte(2);
				using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
					SMarker.RClash.Serialize(msField, (SMarker.RClash)instance.rclash);
					uint lengthField = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, lengthField);
					((MemoryStream)msField).WriteTo(stream);
				}
			}
			
			if(instance.rclash_storage != null){
				//Field nr 37 wire type 2 length delimited
				stream.WriteByte(170); stream.WriteByte(2);
				using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
					SMarker.RClashStorage.Serialize(msField, (SMarker.RClashStorage)instance.rclash_storage);
					uint lengthField = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, lengthField);
					((MemoryStream)msField).WriteTo(stream);
				}
			}
			
			//Field nr 38 wire type 0 Varint
			stream.WriteByte(176); stream.WriteByte(2);
			// 176,2 encodes (38 << 3) | 0 = 304, and status_auto is written even when it is false.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, (Boolean) instance.status_auto);
			
			if(instance.prop != null){
				//Field nr 39 wire type 2 length delimited
				stream.WriteByte(186); stream.WriteByte(2);
				using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
					SMarker.Prop.Serialize(msField, (SMarker.Prop)instance.prop);
					uint lengthField = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, lengthField);
					((MemoryStream)msField).WriteTo(stream);
				}
			}
			
			if(instance.default_sheet != null){
				//Field nr 40 wire type 2 length delimited
				stream.WriteByte(194); stream.WriteByte(2);
				using(var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream()){
					SMarker.DefaultSheet.Serialize(msField, (SMarker.DefaultSheet)instance.default_sheet);
					uint lengthField = (uint)msField.Length;
					ProtocolParser.WriteUInt32(stream, lengthField);
					((MemoryStream)msField).WriteTo(stream);
				}
			}
			
			if(instance.custom_status_guid != null){
				//Field nr 41 wire type 2 length delimited
				stream.WriteByte(202); stream.WriteByte(2);
				ProtocolParser.WriteString(stream, (String) instance.custom_status_guid);
			}
			
			if(instance.custom_type_guid != null){
				//Field nr 42 wire type 2 length delimited
				stream.WriteByte(210); stream.WriteByte(2);
				ProtocolParser.WriteString(stream, (String) instance.custom_type_guid);
			}
			
			//Field nr 43 wire type 0 Varint
			stream.WriteByte(216); stream.WriteByte(2);
			// Written last, although the reader's loop accepts fields in any order. The reader
			// checks for the varint wire type on field 43 and rebuilds the DateTime from these
			// ticks.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (UInt64) instance.deleted_at.Ticks);

		}

	}
}
}
