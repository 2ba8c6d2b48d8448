/*
 * Reads a SMarker.Diff from protocol buffer bytes into an instance the caller already has, and
 * returns that same instance. There are two forms: Deserialize reads until the stream ends, and
 * DeserializeLengthDelimited first reads a length prefix and stops exactly that many bytes later.
 * Both start by resetting status, visibility and priority to fixed defaults and making sure the
 * list fields exist. Each then loops: it reads a key and dispatches on it, matching one-byte keys
 * directly and decoding longer keys with ProtocolParser.ReadKey before matching on the field
 * number. Nested messages are merged into any object already present, repeated fields are
 * appended, unknown field numbers are skipped, and AfterDeserialize runs once the loop ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    
    public partial class SMarker 
    {
		public partial class Diff
		{
            /// <summary>
            /// Fills instance in place and returns it. Instance must not be null, because its
            /// fields are written before anything is read. Fields absent from the stream keep
            /// whatever value instance already had, except status, visibility and priority, which
            /// are reset first. The only normal exit from the loop is the end of the stream, so the
            /// stream must hold exactly one message; the bytes of any following message would be
            /// merged into this one.
            /// </summary>
            public static SMarker.Diff Deserialize(Stream stream, SMarker.Diff instance)
            {
				// These three scalars are reset unconditionally. A message without field 4, 7 or
				// 21 therefore yields Open, All and None instead of a value left over from an
				// earlier read. Other scalars, such as reporter and title, are not reset.
				instance.status = SMarker.StatusEnum.Open;
				// Lists are created only when null. A reused instance therefore keeps its earlier
				// items, and new repeated entries are appended after them.
				if(instance.watchers == null)
					instance.watchers = new List<string>();
				instance.visibility = SMarker.VisibilityEnum.All;
				if(instance.tags == null)
					instance.tags = new List<string>();
				if(instance.selections == null)
					instance.selections = new List<Selection>();
				if(instance.sectioncuts == null)
					instance.sectioncuts = new List<Plane>();
				instance.priority = SMarker.PriorityEnum.None;
				if(instance.selection_names == null)
					instance.selection_names = new List<SelectionName>();
                // Each pass reads one field key and its value. Every handled case ends with
                // continue, so control returns here for the next key.
                while (true)
                {
                    // A protobuf key is the varint (field number << 3) | wire type. For field
                    // numbers up to 15 this fits in one byte, so the cases below match that byte
                    // directly without decoding it.
                    int keyByte = stream.ReadByte();
                    // ReadByte returns -1 only at the end of the stream, and that ends this
                    // message. An empty stream therefore yields just the defaults set above.
                    if (keyByte == -1)
                        break;
                    switch (keyByte)
                    {
                        // 0xA is field 1 with wire type 2 (length-delimited): 1 << 3 | 2 = 10. Its
                        // value is read as a string into reporter.
                        case 0xA:
                            instance.reporter = ProtocolParser.ReadString(stream);
                            continue;

                        case 0x1A:
                            instance.title = ProtocolParser.ReadString(stream);
                            continue;

                        // 0x20 is field 4 with wire type 0 (varint): 4 << 3 = 32. The number is
                        // cast to the enum without a range check, so a value outside the defined
                        // members is kept as it is.
                        case 0x20:
                            instance.status = (SMarker.StatusEnum)ProtocolParser.ReadUInt64(stream);
                            continue;

                        case 0x2A:
                            instance.assigned = ProtocolParser.ReadString(stream);
                            continue;

                        case 0x32:
                            // Field 6 is repeated: each occurrence appends one string, so three
                            // 0x32 keys give three watchers.
                            instance.watchers.Add(ProtocolParser.ReadString(stream));
                            continue;

                        case 0x38:
                            instance.visibility = (SMarker.VisibilityEnum)ProtocolParser.ReadUInt64(stream);
                            continue;

                        case 0x42:
                            // Field 8 is repeated in the same way, and each occurrence adds one
                            // tag.
                            instance.tags.Add(ProtocolParser.ReadString(stream));
                            continue;

                        case 0x48:
                            // The varint is used as DateTime ticks. A value above
                            // DateTime.MaxValue.Ticks, or one above long.MaxValue that turns
                            // negative in the cast, makes the DateTime constructor throw
                            // ArgumentOutOfRangeException.
                            instance.deadline = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                            continue;

                        case 0x5A:
                            // When camera already exists, the nested message is merged into it
                            // through the two-argument overload; otherwise a new object is read. A
                            // second field 11 in the same stream therefore updates the first
                            // instead of replacing it.
                            if (instance.camera == null)
                                instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
                            else
                                CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
                            continue;

                        case 0x62:
                            if (instance.snapshot == null)
                                instance.snapshot = Snapshot.DeserializeLengthDelimited(stream);
                            else
                                Snapshot.DeserializeLengthDelimited(stream, instance.snapshot);
                            continue;

                        case 0x6A:
                            {
                                // Field 13: each occurrence reads one length-prefixed Selection
                                // and appends it to selections.
                                instance.selections.Add(SMarker.Selection.DeserializeLengthDelimited(stream));
                                continue;
                            }
                        case 0x72:
                            instance.sectioncuts.Add(Plane.DeserializeLengthDelimited(stream));
                            continue;

                        case 0x7A:
                            // Field 15 follows the same merge-or-create rule as camera and
                            // snapshot.
                            if (instance.sheet == null)
                                instance.sheet = Sheet.DeserializeLengthDelimited(stream);
                            else
                                Sheet.DeserializeLengthDelimited(stream, instance.sheet);
                            continue;


								// Any other first byte lands here, including the first byte of a
								// multi-byte key. Field numbers 16 and above always need a
								// two-byte key: field 16 with wire type 2 is 16 << 3 | 2 = 130,
								// written as 0x82 0x01.
								default:
									// ReadKey is given the byte already consumed, so it can
									// continue decoding the varint from the stream and split it
									// into field number and wire type.
									Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
									switch (key.Field)
									{
										// Field number 0 is not valid in protobuf. Reaching it
										// means the bytes are not aligned on a key, so reading
										// stops with an IOException.
										case 0:
											throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
											// Cases 16 to 43 check the wire type before reading. A
											// nested message needs wire type 2, because its value
											// starts with a length.
											case 16:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.clash == null)
													instance.clash = Clash.DeserializeLengthDelimited(stream);
												else
													Clash.DeserializeLengthDelimited(stream, instance.clash);
												continue;
											case 17:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.vis_select == null)
													instance.vis_select = VisSelect.DeserializeLengthDelimited(stream);
												else
													VisSelect.DeserializeLengthDelimited(stream, instance.vis_select);
												continue;
											case 18:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.color_select == null)
													instance.color_select = ColorSelect.DeserializeLengthDelimited(stream);
												else
													ColorSelect.DeserializeLengthDelimited(stream, instance.color_select);
												continue;
											case 19:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.phase_select == null)
													instance.phase_select = PhaseSelect.DeserializeLengthDelimited(stream);
												else
													PhaseSelect.DeserializeLengthDelimited(stream, instance.phase_select);
												continue;
											case 20:
												if(key.WireType != Wire.Varint)
													break;
											// The varint is cast to int, which in the default
											// unchecked context keeps only the low 32 bits:
											// 4294967297 (2^32 + 1) becomes 1.
											instance.version = (int)ProtocolParser.ReadUInt64(stream);
													continue;
											case 21:
												if(key.WireType != Wire.Varint)
													break;
											// As with status, the number is cast to the enum
											// without checking that it names a defined member.
											instance.priority = (SMarker.PriorityEnum)ProtocolParser.ReadUInt64(stream);
													continue;
											case 22:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.bind3d == null)
													instance.bind3d = Bind3d.DeserializeLengthDelimited(stream);
												else
													Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
												continue;
											case 23:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.selections_storage == null)
													instance.selections_storage = SMarker.SelectionStorage.DeserializeLengthDelimited(stream);
												else
													SMarker.SelectionStorage.DeserializeLengthDelimited(stream, instance.selections_storage);
												continue;
											case 24:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.clash_storage == null)
													instance.clash_storage = SMarker.ClashStorage.DeserializeLengthDelimited(stream);
												else
													SMarker.ClashStorage.DeserializeLengthDelimited(stream, instance.clash_storage);
												continue;
											case 25:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.internal_properties == null)
													instance.internal_properties = InternalProperties.DeserializeLengthDelimited(stream);
												else
													InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
												continue;
											case 26:
												if(key.WireType != Wire.Varint)
													break;
											// The same 32-bit truncation applies as for version.
											instance.stamp_color = (int)ProtocolParser.ReadUInt64(stream);
													continue;
											case 27:
												if(key.WireType != Wire.LengthDelimited)
													break;
											instance.stamp_abbr = ProtocolParser.ReadString(stream);
												continue;
											case 28:
												if(key.WireType != Wire.Fixed32)
													break;
											// Wire type 5 (Fixed32) carries exactly four bytes,
											// which ReadFloat reads as a single-precision value.
											instance.stamp_scale = ProtocolParser.ReadFloat(stream);
												continue;
											case 29:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.procore == null)
													instance.procore = Procore.DeserializeLengthDelimited(stream);
												else
													Procore.DeserializeLengthDelimited(stream, instance.procore);
												continue;
											case 30:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.pin == null)
													instance.pin = Pin.DeserializeLengthDelimited(stream);
												else
													Pin.DeserializeLengthDelimited(stream, instance.pin);
												continue;
											case 31:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.cde_links == null)
													instance.cde_links = CDELinks.DeserializeLengthDelimited(stream);
												else
													CDELinks.DeserializeLengthDelimited(stream, instance.cde_links);
												continue;
											case 32:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.compare_sheet == null)
													instance.compare_sheet = CompareSheet.DeserializeLengthDelimited(stream);
												else
													CompareSheet.DeserializeLengthDelimited(stream, instance.compare_sheet);
												continue;
											case 33:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.visual_operations == null)
													instance.visual_operations = SMarker.VisualOperations.DeserializeLengthDelimited(stream);
												else
													SMarker.VisualOperations.DeserializeLengthDelimited(stream, instance.visual_operations);
												continue;
											case 34:
												if(key.WireType != Wire.LengthDelimited)
													break;
												// Field 34 is repeated: each occurrence appends a
												// new SelectionName instead of merging into an
												// existing one.
												instance.selection_names.Add(SelectionName.DeserializeLengthDelimited(stream));
												continue;
											case 35:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.selection_names_storage == null)
													instance.selection_names_storage = SelectionNameStorage.DeserializeLengthDelimited(stream);
												else
													SelectionNameStorage.DeserializeLengthDelimited(stream, instance.selection_names_storage);
												continue;
											case 36:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.rclash == null)
													instance.rclash = RClash.DeserializeLengthDelimited(stream);
												else
													RClash.DeserializeLengthDelimited(stream, instance.rclash);
												continue;
											case 37:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.rclash_storage == null)
													instance.rclash_storage = RClashStorage.DeserializeLengthDelimited(stream);
												else
													RClashStorage.DeserializeLengthDelimited(stream, instance.rclash_storage);
												continue;
											case 38:
												if(key.WireType != Wire.Varint)
													break;
											// status_auto is read from a varint; a later
											// occurrence of field 38 overwrites an earlier one.
											instance.status_auto = ProtocolParser.ReadBool(stream);
												continue;
											case 39:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.prop == null)
													instance.prop = Prop.DeserializeLengthDelimited(stream);
												else
													Prop.DeserializeLengthDelimited(stream, instance.prop);
												continue;
											case 40:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.default_sheet == null)
													instance.default_sheet = DefaultSheet.DeserializeLengthDelimited(stream);
												else
													DefaultSheet.DeserializeLengthDelimited(stream, instance.default_sheet);
												continue;
											case 41:
												if(key.WireType != Wire.LengthDelimited)
													break;
											// Fields 41 and 42 are plain strings, so a second
											// occurrence replaces the first instead of appending.
											instance.custom_status_guid = ProtocolParser.ReadString(stream);
												continue;
											case 42:
												if(key.WireType != Wire.LengthDelimited)
													break;
											instance.custom_type_guid = ProtocolParser.ReadString(stream);
												continue;
											case 43:
												if(key.WireType != Wire.Varint)
													break;
											// The same tick conversion as deadline, with the same
											// exception for out-of-range values.
											instance.deleted_at = new DateTime((long)ProtocolParser.ReadUInt64(stream));
													continue;
											// Field numbers not listed above have their value
											// skipped according to the wire type, so the next key
											// is read from the right position. This includes 2 and
											// 10, which fit one-byte keys but are not matched by
											// the outer switch.
											default:
												ProtocolParser.SkipKey(stream, key);
												continue;
									}
									continue;

                    }
                }

				// Runs only after every field has been read, so AfterDeserialize sees the complete
				// set of values. It is not reached when a read throws.
				instance.AfterDeserialize();
				return instance;
            }

            /// <summary>
            /// Reads a message whose bytes are preceded by their length, the form used for nested
            /// messages. The stream must support Position, because the end is found by comparing
            /// Position with the computed limit. Unlike Deserialize, reaching the end of the stream
            /// before the limit is an error.
            /// </summary>
            public static SMarker.Diff DeserializeLengthDelimited(Stream stream, SMarker.Diff instance)
            {
				// Same resets as in Deserialize: status, visibility and priority are overwritten,
				// and lists are created only if missing.
				instance.status = SMarker.StatusEnum.Open;
				if(instance.watchers == null)
					instance.watchers = new List<string>();
				instance.visibility = SMarker.VisibilityEnum.All;
				if(instance.tags == null)
					instance.tags = new List<string>();
				if(instance.selections == null)
					instance.selections = new List<Selection>();
				if(instance.sectioncuts == null)
					instance.sectioncuts = new List<Plane>();
				instance.priority = SMarker.PriorityEnum.None;
				if(instance.selection_names == null)
					instance.selection_names = new List<SelectionName>();
				// The length prefix is read as a 32-bit count of bytes. Adding the position just
				// after the prefix gives the absolute end: prefix 5 with Position then at 10 gives
				// limit 15.
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
                while (true)
                {

	                // Checked before each key, so an empty message (length 0) ends at once without
	                // reading a byte of whatever follows.
	                if (stream.Position >= limit)
	                {
	                    // Stopping exactly on the limit is the only normal exit. If a value ran
	                    // past the limit, e.g. Position 16 with limit 15, the message and its
	                    // length disagree and an exception is thrown.
	                    if (stream.Position == limit)
	                        break;
	                    else
	                        throw new InvalidOperationException("Read past max limit");
	                }
                    int keyByte = stream.ReadByte();
                    // End of stream inside the declared length means the input is truncated, so
                    // this throws instead of ending quietly as Deserialize does.
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    
                    // From here the key dispatch matches Deserialize case for case, so a change to
                    // one field's handling has to be made in both methods.
                    switch (keyByte)
                    {
                        case 0xA:
                            instance.reporter = ProtocolParser.ReadString(stream);
                            continue;

                        case 0x1A:
                            instance.title = ProtocolParser.ReadString(stream);
                            continue;

                        case 0x20:
                            instance.status = (SMarker.StatusEnum)ProtocolParser.ReadUInt64(stream);
                            continue;

                        case 0x2A:
                            instance.assigned = ProtocolParser.ReadString(stream);
                            continue;

                        case 0x32:
                            instance.watchers.Add(ProtocolParser.ReadString(stream));
                            continue;

                        case 0x38:
                            instance.visibility = (SMarker.VisibilityEnum)ProtocolParser.ReadUInt64(stream);
                            continue;

                        case 0x42:
                            instance.tags.Add(ProtocolParser.ReadString(stream));
                            continue;

                        case 0x48:
                            // As in Deserialize, the varint becomes DateTime ticks and an
                            // out-of-range value throws.
                            instance.deadline = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                            continue;

                        case 0x5A:
                            if (instance.camera == null)
                                instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
                            else
                                CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
                            continue;

                        case 0x62:
                            if (instance.snapshot == null)
                                instance.snapshot = Snapshot.DeserializeLengthDelimited(stream);
                            else
                                Snapshot.DeserializeLengthDelimited(stream, instance.snapshot);
                            continue;

                        case 0x6A:
                            {
                                instance.selections.Add(SMarker.Selection.DeserializeLengthDelimited(stream));
                                continue;
                            }
                        case 0x72:
                            instance.sectioncuts.Add(Plane.DeserializeLengthDelimited(stream));
                            continue;

                        case 0x7A:
                            if (instance.sheet == null)
                                instance.sheet = Sheet.DeserializeLengthDelimited(stream);
                            else
                                Sheet.DeserializeLengthDelimited(stream, instance.sheet);
                            continue;


								default:
									// Multi-byte keys for fields 16 and above are decoded here, as
									// in Deserialize.
									Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
									switch (key.Field)
									{
										// Field 0 means the bytes are not aligned on a key; the
										// read stops here even though the limit has not been
										// reached.
										case 0:
											throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
											case 16:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.clash == null)
													instance.clash = Clash.DeserializeLengthDelimited(stream);
												else
													Clash.DeserializeLengthDelimited(stream, instance.clash);
												continue;
											case 17:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.vis_select == null)
													instance.vis_select = VisSelect.DeserializeLengthDelimited(stream);
												else
													VisSelect.DeserializeLengthDelimited(stream, instance.vis_select);
												continue;
											case 18:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.color_select == null)
													instance.color_select = ColorSelect.DeserializeLengthDelimited(stream);
												else
													ColorSelect.DeserializeLengthDelimited(stream, instance.color_select);
												continue;
											case 19:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.phase_select == null)
													instance.phase_select = PhaseSelect.DeserializeLengthDelimited(stream);
												else
													PhaseSelect.DeserializeLengthDelimited(stream, instance.phase_select);
												continue;
											case 20:
												if(key.WireType != Wire.Varint)
													break;
											instance.version = (int)ProtocolParser.ReadUInt64(stream);
													continue;
											case 21:
												if(key.WireType != Wire.Varint)
													break;
											instance.priority = (SMarker.PriorityEnum)ProtocolParser.ReadUInt64(stream);
													continue;
											case 22:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.bind3d == null)
													instance.bind3d = Bind3d.DeserializeLengthDelimited(stream);
												else
													Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
												continue;
											case 23:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.selections_storage == null)
													instance.selections_storage = SMarker.SelectionStorage.DeserializeLengthDelimited(stream);
												else
													SMarker.SelectionStorage.DeserializeLengthDelimited(stream, instance.selections_storage);
												continue;
											case 24:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.clash_storage == null)
													instance.clash_storage = SMarker.ClashStorage.DeserializeLengthDelimited(stream);
												else
													SMarker.ClashStorage.DeserializeLengthDelimited(stream, instance.clash_storage);
												continue;
											case 25:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.internal_properties == null)
													instance.internal_properties = InternalProperties.DeserializeLengthDelimited(stream);
												else
													InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
												continue;
											case 26:
												if(key.WireType != Wire.Varint)
													break;
											instance.stamp_color = (int)ProtocolParser.ReadUInt64(stream);
													continue;
											case 27:
												if(key.WireType != Wire.LengthDelimited)
													break;
											instance.stamp_abbr = ProtocolParser.ReadString(stream);
												continue;
											case 28:
												if(key.WireType != Wire.Fixed32)
													break;
											instance.stamp_scale = ProtocolParser.ReadFloat(stream);
												continue;
											case 29:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.procore == null)
													instance.procore = Procore.DeserializeLengthDelimited(stream);
												else
													Procore.DeserializeLengthDelimited(stream, instance.procore);
												continue;
											case 30:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.pin == null)
													instance.pin = Pin.DeserializeLengthDelimited(stream);
												else
													Pin.DeserializeLengthDelimited(stream, instance.pin);
												continue;
											case 31:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.cde_links == null)
													instance.cde_links = CDELinks.DeserializeLengthDelimited(stream);
												else
													CDELinks.DeserializeLengthDelimited(stream, instance.cde_links);
												continue;
											case 32:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.compare_sheet == null)
													instance.compare_sheet = CompareSheet.DeserializeLengthDelimited(stream);
												else
													CompareSheet.DeserializeLengthDelimited(stream, instance.compare_sheet);
												continue;
											case 33:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.visual_operations == null)
													instance.visual_operations = SMarker.VisualOperations.DeserializeLengthDelimited(stream);
												else
													SMarker.VisualOperations.DeserializeLengthDelimited(stream, instance.visual_operations);
												continue;
											case 34:
												if(key.WireType != Wire.LengthDelimited)
													break;
												// Each field 34 occurrence appends one
												// SelectionName, as in Deserialize.
												instance.selection_names.Add(SelectionName.DeserializeLengthDelimited(stream));
												continue;
											case 35:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.selection_names_storage == null)
													instance.selection_names_storage = SelectionNameStorage.DeserializeLengthDelimited(stream);
												else
													SelectionNameStorage.DeserializeLengthDelimited(stream, instance.selection_names_storage);
												continue;
											case 36:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.rclash == null)
													instance.rclash = RClash.DeserializeLengthDelimited(stream);
												else
													RClash.DeserializeLengthDelimited(stream, instance.rclash);
												continue;
											case 37:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.rclash_storage == null)
													instance.rclash_storage = RClashStorage.DeserializeLengthDelimited(stream);
												else
													RClashStorage.DeserializeLengthDelimited(stream, instance.rclash_storage);
												continue;
											case 38:
												if(key.WireType != Wire.Varint)
													break;
											instance.status_auto = ProtocolParser.ReadBool(stream);
												continue;
											case 39:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.prop == null)
													instance.prop = Prop.DeserializeLengthDelimited(stream);
												else
													Prop.DeserializeLengthDelimited(stream, instance.prop);
												continue;
											case 40:
												if(key.WireType != Wire.LengthDelimited)
													break;
												if(instance.default_sheet == null)
													instance.default_sheet = DefaultSheet.DeserializeLengthDelimited(stream);
												else
													DefaultSheet.DeserializeLengthDelimited(stream, instance.default_sheet);
												continue;
											case 41:
												if(key.WireType != Wire.LengthDelimited)
													break;
											instance.custom_status_guid = ProtocolParser.ReadString(stream);
												continue;
											case 42:
												if(key.WireType != Wire.LengthDelimited)
													break;
											instance.custom_type_guid = ProtocolParser.ReadString(stream);
												continue;
											case 43:
												if(key.WireType != Wire.Varint)
													break;
											instance.deleted_at = new DateTime((long)ProtocolParser.ReadUInt64(stream));
													continue;
											// Unknown field numbers are skipped. SkipKey moves
											// Position forward, and the limit check at the top of
											// the loop then compares it with the limit.
											default:
												ProtocolParser.SkipKey(stream, key);
												continue;
									}
									continue;

                    }
                }

				// Reached only after Position has landed exactly on the limit, so a message that
				// overruns its length never gets here.
				instance.AfterDeserialize();
				return instance;
            }
		}
    }
}
