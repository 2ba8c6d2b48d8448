/*
 * Reads one protocol-buffer-encoded SMarker of a known byte length from a stream into the given
 * instance, and returns that same object. The method first sets defaults on three enum fields and
 * makes sure each of the seven lists exists. It then loops over tagged fields until the byte
 * budget is used up. Keys that fit in one byte are matched by their raw value; all other keys are
 * decoded with ProtocolParser.ReadKey and matched by field number after a wire-type check. Nested
 * messages are read through their own DeserializeLengthDelimited, and AfterDeserialize runs only
 * when reading ends exactly at the limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{ 
	public partial class SMarker
	{
		/// <summary>
		/// The instance must not be null, and the stream must support Position because the limit is
		/// computed from it. Length is the number of bytes, counted from the current position, that
		/// belong to this message.
		/// </summary>
		public static SMarker DeserializeLength(Stream stream, int length, SMarker instance)
		{
			// Only status, visibility and priority are reset here. When the instance is reused,
			// these three fall back to their defaults if the stream omits them, while every other
			// scalar field keeps its earlier value.
			instance.status = SMarker.StatusEnum.Open;
			// Lists are created when null but never cleared, so each repeated element read below
			// is appended to whatever the instance already holds.
			if(instance.watchers == null)
				instance.watchers = new List<string>();
			instance.visibility = SMarker.VisibilityEnum.All;
			if(instance.tags == null)
				instance.tags = new List<string>();
			if(instance.comments == null)
				instance.comments = new List<Comment>();
			if(instance.selections == null)
				instance.selections = new List<Selection>();
			if(instance.sectioncuts == null)
				instance.sectioncuts = new List<Plane>();
			if(instance.markups == null)
				instance.markups = new List<Markup>();
			instance.priority = SMarker.PriorityEnum.None;
			if(instance.selection_names == null)
				instance.selection_names = new List<SelectionName>();
			// Example: a position of 100 and a length of 20 give a limit of 120, and fields are
			// read while the position is below 120.
			long limit = stream.Position + length;
			// With a length of 0 the loop body never runs, and only the defaults above are
			// applied.
			while (stream.Position < limit)
			{
				// A protocol buffer key is (field number << 3) | wire type, encoded as a varint.
				// Any field number up to 15 fits in one byte, which is what the direct cases below
				// test.
				int keyByte = stream.ReadByte();
				// ReadByte returns -1 when the stream ends inside the declared length.
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
				// 8 is field 1 with wire type 0 (varint), 18 is field 2 with wire type 2
				// (length-delimited), and 42 is field 5 length-delimited. A field from 1 to 15
				// that arrives with a different wire type has another key byte and falls to the
				// default branch.
				case 8:
					// In the default unchecked context this cast keeps only the low 32 bits of the
					// varint; for example, 4294967297 becomes 1.
					instance.id = (int)ProtocolParser.ReadUInt64(stream);
					break;
				case 18:
					instance.author = ProtocolParser.ReadString(stream);
					break;
				case 26:
					instance.guid = ProtocolParser.ReadString(stream);
					break;
				case 32:
					// The varint is taken as DateTime ticks. A value that casts to a negative
					// long, or that exceeds DateTime.MaxValue.Ticks, makes the DateTime
					// constructor throw ArgumentOutOfRangeException. The same holds for every
					// timestamp field below.
					instance.created = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
					break;
				case 42:
					// A nested message is created the first time it appears and is otherwise read
					// into the existing object. A second occurrence of field 5, or a reused
					// instance, therefore goes into the same CameraTransform rather than a fresh
					// one.
					if(instance.camera == null)
						instance.camera = CameraTransform.DeserializeLengthDelimited(stream);
					else
						CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
					break;
				case 50:
					if(instance.snapshot == null)
						instance.snapshot = Snapshot.DeserializeLengthDelimited(stream);
					else
						Snapshot.DeserializeLengthDelimited(stream, instance.snapshot);
					break;
				case 56:
					// Field 7 is key byte 56, that is, 7 << 3 with the varint wire type.
					instance.unread = ProtocolParser.ReadBool(stream);
					break;
				case 64:
					instance.unread_comments = (int)ProtocolParser.ReadUInt64(stream);
					break;
				case 74:
					instance.reporter = ProtocolParser.ReadString(stream);
					break;
				case 80:
					instance.t_reporter = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
					break;
				// 106 is field 13 and 112 is field 14. The key bytes for fields 11 and 12 have no
				// direct case and go to the default branch.
				case 106:
					instance.title = ProtocolParser.ReadString(stream);
					break;
				case 112:
					instance.t_title = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
					break;
				case 120:
					// The number is cast to StatusEnum without a range check, so a value the enum
					// does not declare is stored as is.
					instance.status = (StatusEnum)ProtocolParser.ReadUInt64(stream);
					break;
				// Any key byte not matched above lands here, including the first byte of a
				// multi-byte key, whose continuation bit (128) is set.
				default:
				{
					// ReadKey combines the first byte, already read, with any further key bytes.
					// For example, field 16 with the varint wire type is key 128, sent as bytes
					// 0x80 0x01; the first byte 0x80 reaches here, and ReadKey yields field 16
					// with wire type Varint.
					Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch(key.Field)
					{
					// Field number 0 is not allowed in protocol buffers, so the input is treated
					// as corrupt.
					case 0:
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					// These case values are field numbers, not key bytes: 42 here is field 42,
					// while key byte 42 in the outer switch is field 5. Case order has no effect
					// on matching.
					case 42:
					{
						// Each case reads its value only when the key carries the wire type
						// expected for that field.
						if(key.WireType != Wire.Varint) break;
						instance._t_camera = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 43:
					{
						if(key.WireType != Wire.Varint) break;
						instance._t_snapshot = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 16:
					{
						if(key.WireType != Wire.Varint) break;
						instance.t_status = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 17:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						instance.assigned = ProtocolParser.ReadString(stream);
						break;
					}
					case 18:
					{
						if(key.WireType != Wire.Varint) break;
						instance.t_assigned = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 19:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						// Each occurrence of field 19 adds one string, so the list keeps the order
						// in which the strings appear in the stream.
						instance.watchers.Add(ProtocolParser.ReadString(stream));
						// This continue restarts the while loop directly. It has the same effect
						// as the break after the inner switch, since both lead to reading the next
						// key.
						continue;
					}
					case 20:
					{
						if(key.WireType != Wire.Varint) break;
						instance.t_watchers = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 21:
					{
						if(key.WireType != Wire.Varint) break;
						instance.visibility = (VisibilityEnum)ProtocolParser.ReadUInt64(stream);
						break;
					}
					case 22:
					{
						if(key.WireType != Wire.Varint) break;
						instance.t_visibility = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 23:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						instance.tags.Add(ProtocolParser.ReadString(stream));
						continue;
					}
					case 24:
					{
						if(key.WireType != Wire.Varint) break;
						instance.t_tags = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 25:
					{
						if(key.WireType != Wire.Varint) break;
						instance.deadline = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 26:
					{
						if(key.WireType != Wire.Varint) break;
						instance.t_deadline = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 27:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						// Each Comment is a length-delimited nested message, and the elements are
						// appended in stream order.
						instance.comments.Add(Comment.DeserializeLengthDelimited(stream));
						continue;
					}
					case 28:
					{
						if(key.WireType != Wire.Varint) break;
						instance.last_changes = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 29:
					{
						if(key.WireType != Wire.Varint) break;
						// This int cast truncates to the low 32 bits in the same way as the id
						// field.
						instance.last_order_comments = (int)ProtocolParser.ReadUInt64(stream);
						break;
					}
					case 30:
					{
						if(key.WireType != Wire.Varint) break;
						instance.last_request_order_comments = (int)ProtocolParser.ReadUInt64(stream);
						break;
					}
					case 31:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						instance.selections.Add(Selection.DeserializeLengthDelimited(stream));
						continue;
					}
					case 44:
					{
						if(key.WireType != Wire.Varint) break;
						instance._t_selections = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 32:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						instance.sectioncuts.Add(Plane.DeserializeLengthDelimited(stream));
						continue;
					}
					case 45:
					{
						if(key.WireType != Wire.Varint) break;
						instance._t_sectioncuts = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 33:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						// The same create-or-merge pattern as for camera applies to every single
						// nested message in this switch.
						if(instance.sheet == null)
							instance.sheet = Sheet.DeserializeLengthDelimited(stream);
						else
							Sheet.DeserializeLengthDelimited(stream, instance.sheet);
						continue;
					}
					case 46:
					{
						if(key.WireType != Wire.Varint) break;
						instance._t_sheet = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 34:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						if(instance.clash == null)
							instance.clash = Clash.DeserializeLengthDelimited(stream);
						else
							Clash.DeserializeLengthDelimited(stream, instance.clash);
						continue;
					}
					case 47:
					{
						if(key.WireType != Wire.Varint) break;
						instance._t_clash = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 35:
					{
						if(key.WireType != Wire.Varint) break;
						instance.version = (int)ProtocolParser.ReadUInt64(stream);
						break;
					}
					case 36:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						instance.markups.Add(Markup.DeserializeLengthDelimited(stream));
						continue;
					}
					case 37:
					{
						if(key.WireType != Wire.Varint) break;
						instance.t_markups = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 38:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						instance.markups_comment_guid = ProtocolParser.ReadString(stream);
						break;
					}
					case 39:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						if(instance.vis_select == null)
							instance.vis_select = VisSelect.DeserializeLengthDelimited(stream);
						else
							VisSelect.DeserializeLengthDelimited(stream, instance.vis_select);
						continue;
					}
					case 48:
					{
						if(key.WireType != Wire.Varint) break;
						instance._t_vis_select = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 40:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						if(instance.color_select == null)
							instance.color_select = ColorSelect.DeserializeLengthDelimited(stream);
						else
							ColorSelect.DeserializeLengthDelimited(stream, instance.color_select);
						continue;
					}
					case 49:
					{
						if(key.WireType != Wire.Varint) break;
						instance._t_color_select = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 41:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						if(instance.phase_select == null)
							instance.phase_select = PhaseSelect.DeserializeLengthDelimited(stream);
						else
							PhaseSelect.DeserializeLengthDelimited(stream, instance.phase_select);
						continue;
					}
					case 50:
					{
						if(key.WireType != Wire.Varint) break;
						instance._t_phase_select = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 51:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						if(instance.selection_storage == null)
							instance.selection_storage = SelectionStorage.DeserializeLengthDelimited(stream);
						else
							SelectionStorage.DeserializeLengthDelimited(stream, instance.selection_storage);
						continue;
					}
					case 52:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						if(instance.clash_storage == null)
							instance.clash_storage = ClashStorage.DeserializeLengthDelimited(stream);
						else
							ClashStorage.DeserializeLengthDelimited(stream, instance.clash_storage);
						continue;
					}
					case 53:
					{
						if(key.WireType != Wire.Varint) break;
						// As with status, the value is not checked against the values PriorityEnum
						// declares.
						instance.priority = (PriorityEnum)ProtocolParser.ReadUInt64(stream);
						break;
					}
					case 54:
					{
						if(key.WireType != Wire.Varint) break;
						instance.t_priority = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 55:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						if(instance.bind3d == null)
							instance.bind3d = Bind3d.DeserializeLengthDelimited(stream);
						else
							Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
						continue;
					}
					case 56:
					{
						if(key.WireType != Wire.Varint) break;
						instance._t_bind3d = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 57:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						if(instance.internal_properties == null)
							instance.internal_properties = InternalProperties.DeserializeLengthDelimited(stream);
						else
							InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
						continue;
					}
					case 58:
					{
						if(key.WireType != Wire.Varint) break;
						instance.t_internal_properties = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 59:
					{
						if(key.WireType != Wire.Varint) break;
						instance.stamp_color = (int)ProtocolParser.ReadUInt64(stream);
						break;
					}
					case 60:
					{
						if(key.WireType != Wire.Varint) break;
						instance.t_stamp_color = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 61:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						instance.stamp_abbr = ProtocolParser.ReadString(stream);
						break;
					}
					case 62:
					{
						if(key.WireType != Wire.Varint) break;
						instance.t_stamp_abbr = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 63:
					{
						// Fixed32 means the float occupies exactly four bytes instead of a varint,
						// so this check differs from the Varint checks around it.
						if(key.WireType != Wire.Fixed32) break;
						instance.stamp_scale = ProtocolParser.ReadFloat(stream);
						break;
					}
					case 64:
					{
						if(key.WireType != Wire.Varint) break;
						instance.t_stamp_scale = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 65:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						if(instance.procore == null)
							instance.procore = Procore.DeserializeLengthDelimited(stream);
						else
							Procore.DeserializeLengthDelimited(stream, instance.procore);
						continue;
					}
					case 66:
					{
						if(key.WireType != Wire.Varint) break;
						instance.t_procore = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 67:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						if(instance.pin == null)
							instance.pin = Pin.DeserializeLengthDelimited(stream);
						else
							Pin.DeserializeLengthDelimited(stream, instance.pin);
						continue;
					}
					case 68:
					{
						if(key.WireType != Wire.Varint) break;
						instance.t_pin = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 69:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						if(instance.cde_links == null)
							instance.cde_links = CDELinks.DeserializeLengthDelimited(stream);
						else
							CDELinks.DeserializeLengthDelimited(stream, instance.cde_links);
						continue;
					}
					case 70:
					{
						if(key.WireType != Wire.Varint) break;
						instance.t_cde_links = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 71:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						if(instance.compare_sheet == null)
							instance.compare_sheet = CompareSheet.DeserializeLengthDelimited(stream);
						else
							CompareSheet.DeserializeLengthDelimited(stream, instance.compare_sheet);
						continue;
					}
					case 72:
					{
						if(key.WireType != Wire.Varint) break;
						instance.t_compare_sheet = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 73:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						if(instance.visual_operations == null)
							instance.visual_operations = VisualOperations.DeserializeLengthDelimited(stream);
						else
							VisualOperations.DeserializeLengthDelimited(stream, instance.visual_operations);
						continue;
					}
					case 74:
					{
						if(key.WireType != Wire.Varint) break;
						instance._t_visual_operations = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 75:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						instance.selection_names.Add(SelectionName.DeserializeLengthDelimited(stream));
						continue;
					}
					case 76:
					{
						if(key.WireType != Wire.Varint) break;
						instance._t_selection_names = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 77:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						if(instance.selection_name_storage == null)
							instance.selection_name_storage = SelectionNameStorage.DeserializeLengthDelimited(stream);
						else
							SelectionNameStorage.DeserializeLengthDelimited(stream, instance.selection_name_storage);
						continue;
					}
					case 78:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						if(instance.rclash == null)
							instance.rclash = RClash.DeserializeLengthDelimited(stream);
						else
							RClash.DeserializeLengthDelimited(stream, instance.rclash);
						continue;
					}
					case 79:
					{
						if(key.WireType != Wire.Varint) break;
						instance._t_rclash = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 80:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						if(instance.rclash_storage == null)
							instance.rclash_storage = RClashStorage.DeserializeLengthDelimited(stream);
						else
							RClashStorage.DeserializeLengthDelimited(stream, instance.rclash_storage);
						continue;
					}
					case 81:
					{
						if(key.WireType != Wire.Varint) break;
						// ReadBool reads this flag from a varint payload, matching the wire-type
						// check above.
						instance.status_auto = ProtocolParser.ReadBool(stream);
						break;
					}
					case 82:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						if(instance.prop == null)
							instance.prop = Prop.DeserializeLengthDelimited(stream);
						else
							Prop.DeserializeLengthDelimited(stream, instance.prop);
						continue;
					}
					case 83:
					{
						if(key.WireType != Wire.Varint) break;
						instance._t_prop = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 84:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						if(instance.default_sheet == null)
							instance.default_sheet = DefaultSheet.DeserializeLengthDelimited(stream);
						else
							DefaultSheet.DeserializeLengthDelimited(stream, instance.default_sheet);
						continue;
					}
					case 85:
					{
						if(key.WireType != Wire.Varint) break;
						instance._t_default_sheet = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 86:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						instance.custom_status_guid = ProtocolParser.ReadString(stream);
						break;
					}
					case 87:
					{
						if(key.WireType != Wire.LengthDelimited) break;
						instance.custom_type_guid = ProtocolParser.ReadString(stream);
						break;
					}
					case 88:
					{
						if(key.WireType != Wire.Varint) break;
						instance.t_custom_type = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 89:
					{
						if(key.WireType != Wire.Varint) break;
						instance.deleted_at = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 90:
					{
						if(key.WireType != Wire.Varint) break;
						instance.t_deleted_at = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 91:
					{
						if(key.WireType != Wire.Varint) break;
						instance.updated = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					case 92:
					{
						if(key.WireType != Wire.Varint) break;
						instance.commented = new System.DateTime((long)ProtocolParser.ReadUInt64(stream));
						break;
					}
					// Field numbers without a case here, and fields 1 to 15 whose key byte did not
					// match directly, are passed with their key to SkipKey so that the loop can
					// move on to the next field.
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
					}
					// This break leaves the outer switch, and the while loop then reads the next
					// key.
					break;
				}
				}
			}
			// A field whose payload ends past the limit is caught here, after the loop, rather
			// than inside it. The exception is thrown before AfterDeserialize, so that hook does
			// not run for such input.
			if(stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			// AfterDeserialize runs only after every field has been read and the position matches
			// the limit exactly.
			instance.AfterDeserialize();
			// The method returns the same object it was given, so callers that pass their own
			// instance already hold the result.
			return instance;
		}
	}
}
