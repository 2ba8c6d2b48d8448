/*
 * Reads one protocol buffer encoded marker record from a stream into an SMarker instance, field by
 * field, until the stream runs out. Before reading, three enum fields are reset to their defaults,
 * and each repeated list is created only if it is missing, so a reused instance keeps its old list
 * items and gains new ones. Key bytes for fields 1 to 15 with their expected wire types are
 * matched directly. Every other key is decoded in full and dispatched on its field number, and
 * unknown fields are skipped. Nested messages are created the first time they appear and merged
 * into after that, and AfterDeserialize runs once the stream is exhausted.
 */
using DateTime = global::System.DateTime;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SMarker
	{
		/// <summary>
		/// Deserialize object from buffer. If the buffer contains repeating field 
		/// the array result will be appended to the instance array and then can contain more items than expected.
		/// </summary>
		public static SMarker Deserialize(System.IO.Stream stream, SMarker instance)
		{
			// Status, visibility and priority are reset on every call, unlike the lists below, so
			// a merged read that lacks these fields still ends with Open, All and None. Other
			// scalar fields such as id, author or title are not reset and keep whatever the
			// instance already held when their field is absent.
			instance.status = global::vim.SMarker.StatusEnum.Open;
			// A list is created only when it is null. An existing list is kept, and each repeated
			// entry read later is appended to it, which is how the instance can end up with more
			// items than the stream holds.
			if(instance.watchers == null)
				instance.watchers = new List<string>();
			instance.visibility = global::vim.SMarker.VisibilityEnum.All;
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
			instance.priority = global::vim.SMarker.PriorityEnum.None;
			if(instance.selection_names == null)
				instance.selection_names = new List<SelectionName>();
			// The loop has no length limit and ends only when ReadByte reports the end of the
			// stream. The stream must therefore hold exactly this message, because any trailing
			// bytes would be parsed as more fields of this same marker.
			while (true)
			{
				// A protobuf key is the field number shifted left by three bits, ORed with the
				// wire type. For fields 1 to 15 it fits in a single varint byte, which lets the
				// first switch match the raw byte without decoding it.
				int keyByte = stream.ReadByte();
				// Stream.ReadByte returns -1 at end of stream, and this is the only normal exit
				// from the loop.
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// 8 is field 1 as a varint (1 << 3 | 0). The value is read as 64 bits and cast
					// to int, which in an unchecked context keeps the low 32 bits. A negative id
					// written as the ten-byte sign-extended varint of -1 therefore comes back as
					// -1.
					case 8:
						instance.id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					// 18 is field 2 as length-delimited (2 << 3 | 2 = 18). The string is read as a
					// length prefix followed by that many bytes.
					case 18:
						instance.author = ProtocolParser.ReadString(stream);
						continue;
					// 26 = 3 << 3 | 2, a length-delimited string.
					case 26:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					// 32 is field 4 as a varint, taken as a DateTime tick count with Kind
					// Unspecified. A value of 0 gives DateTime.MinValue. A value beyond
					// DateTime.MaxValue ticks, or one that turns negative in the long cast, makes
					// the constructor throw ArgumentOutOfRangeException.
					case 32:
						instance.created = new DateTime((long)ProtocolParser.ReadUInt64(stream));
						continue;
					// 42 is field 5, length-delimited. The first occurrence creates the camera
					// transform, and a later occurrence is merged into the existing object rather
					// than replacing it, as protobuf merge rules require for embedded messages.
					case 42:
						if(instance.camera == null)
							instance.camera = global::vim.SMarker.CameraTransform.DeserializeLengthDelimited(stream);
						else
							global::vim.SMarker.CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
						continue;
					// 50 = 6 << 3 | 2, handled with the same create-or-merge rule as the camera.
					case 50:
						if(instance.snapshot == null)
							instance.snapshot = global::vim.SMarker.Snapshot.DeserializeLengthDelimited(stream);
						else
							global::vim.SMarker.Snapshot.DeserializeLengthDelimited(stream, instance.snapshot);
						continue;
					// 56 = 7 << 3 | 0, a varint read as a bool.
					case 56:
						instance.unread = ProtocolParser.ReadBool(stream);
						continue;
					// 64 = 8 << 3 | 0, truncated to int in the same way as id.
					case 64:
						instance.unread_comments = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					// 74 = 9 << 3 | 2.
					case 74:
						instance.reporter = ProtocolParser.ReadString(stream);
						continue;
					// 80 = 10 << 3 | 0, read as ticks.
					case 80:
						instance.t_reporter = new DateTime((long)ProtocolParser.ReadUInt64(stream));
						continue;
					// 106 = 13 << 3 | 2. Fields 11 and 12 have no case here or in the inner
					// switch, so they fall to the default branch and are skipped.
					case 106:
						instance.title = ProtocolParser.ReadString(stream);
						continue;
					// 112 = 14 << 3 | 0, read as ticks.
					case 112:
						instance.t_title = new DateTime((long)ProtocolParser.ReadUInt64(stream));
						continue;
					// 120 = 15 << 3 | 0, the last field number whose key fits in one byte. The
					// enum cast accepts any numeric value, including values that have no named
					// member.
					case 120:
						instance.status = (global::vim.SMarker.StatusEnum)ProtocolParser.ReadUInt64(stream);
						continue;
					// Any other byte is either the first byte of a multi-byte key (field 16 and
					// above) or a key for fields 1 to 15 with some other wire type. ReadKey
					// finishes decoding the varint key, starting from this byte.
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						// This switch works on field numbers, not key bytes, so case 42 here means
						// field 42, not key byte 42. For example, field 17 as a string has key 17
						// << 3 | 2 = 138, written as bytes 0x8A 0x01. 0x8A matches nothing above,
						// and ReadKey yields field 17 with wire type LengthDelimited.
						switch (key.Field)
						{
							// Fields with no case here, including fields 1 to 15 sent with an
							// unexpected wire type, are skipped by SkipKey according to their wire
							// type. The loop then goes on with the next key.
							default: // unknown value
								ProtocolParser.SkipKey(stream, key);
								break;
							// Field number 0 is never valid in protobuf, so it signals a corrupt
							// or misaligned stream and aborts the read. AfterDeserialize is not
							// reached, and the instance is left holding whatever was read so far.
							case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							case 42:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_camera = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 43:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_snapshot = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							// The cases are not in field-number order (42 and 43 come before 16).
							// Order does not affect matching in a C# switch, so a new field can go
							// anywhere as long as its number does not already appear.
							case 16:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_status = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 17:
								if (key.WireType != Wire.LengthDelimited)
									break;
								instance.assigned = ProtocolParser.ReadString(stream);
								continue;
							case 18:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_assigned = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 19:
								if (key.WireType != Wire.LengthDelimited)
									break;
								// Each field 19 entry appends one string. Repeated strings cannot
								// be packed, so three watchers arrive as three separate field 19
								// entries.
								instance.watchers.Add(ProtocolParser.ReadString(stream));
								continue;
							case 20:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_watchers = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 21:
								if (key.WireType != Wire.Varint)
									break;
								// Like status, the cast takes any number, and a value that is
								// absent from the stream leaves the All default set above.
								instance.visibility = (global::vim.SMarker.VisibilityEnum)ProtocolParser.ReadUInt64(stream);
								continue;
							case 22:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_visibility = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 23:
								if (key.WireType != Wire.LengthDelimited)
									break;
								// Tags are appended one string per entry, in the same way as
								// watchers.
								instance.tags.Add(ProtocolParser.ReadString(stream));
								continue;
							case 24:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_tags = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 25:
								if (key.WireType != Wire.Varint)
									break;
								// The deadline is a raw tick count, so a written 0 becomes
								// DateTime.MinValue and cannot be told apart from an unset value
								// by its DateTime alone.
								instance.deadline = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 26:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_deadline = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 27:
								if (key.WireType != Wire.LengthDelimited)
									break;
								// Each field 27 entry is one whole embedded Comment and becomes a
								// new list element. Repeated messages are appended, never merged
								// the way single nested messages are.
								instance.comments.Add(global::vim.SMarker.Comment.DeserializeLengthDelimited(stream));
								continue;
							case 28:
								if (key.WireType != Wire.Varint)
									break;
								instance.last_changes = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 29:
								if (key.WireType != Wire.Varint)
									break;
								// Truncated to int like id, so values above int.MaxValue wrap to
								// negative numbers.
								instance.last_order_comments = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 30:
								if (key.WireType != Wire.Varint)
									break;
								instance.last_request_order_comments = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 31:
								if (key.WireType != Wire.LengthDelimited)
									break;
								instance.selections.Add(global::vim.SMarker.Selection.DeserializeLengthDelimited(stream));
								continue;
							case 44:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_selections = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 32:
								if (key.WireType != Wire.LengthDelimited)
									break;
								// Section cuts use the namespace-level Plane type rather than a
								// type nested in SMarker, and each entry adds one plane.
								instance.sectioncuts.Add(global::vim.Plane.DeserializeLengthDelimited(stream));
								continue;
							case 45:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_sectioncuts = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 33:
								if (key.WireType != Wire.LengthDelimited)
									break;
								// Same create-or-merge rule: a second field 33 updates the
								// existing sheet in place.
								if(instance.sheet == null)
									instance.sheet = global::vim.SMarker.Sheet.DeserializeLengthDelimited(stream);
								else
									global::vim.SMarker.Sheet.DeserializeLengthDelimited(stream, instance.sheet);
							continue;
							case 46:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_sheet = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 34:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if(instance.clash == null)
									instance.clash = global::vim.SMarker.Clash.DeserializeLengthDelimited(stream);
								else
									global::vim.SMarker.Clash.DeserializeLengthDelimited(stream, instance.clash);
							continue;
							case 47:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_clash = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 35:
								if (key.WireType != Wire.Varint)
									break;
								// The version is read as a varint and truncated to int.
								instance.version = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 36:
								if (key.WireType != Wire.LengthDelimited)
									break;
								// Each markup entry adds one element, and the lists are never
								// cleared inside this method.
								instance.markups.Add(global::vim.SMarker.Markup.DeserializeLengthDelimited(stream));
								continue;
							case 37:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_markups = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 38:
								if (key.WireType != Wire.LengthDelimited)
									break;
								instance.markups_comment_guid = ProtocolParser.ReadString(stream);
								continue;
							case 39:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if(instance.vis_select == null)
									instance.vis_select = global::vim.SMarker.VisSelect.DeserializeLengthDelimited(stream);
								else
									global::vim.SMarker.VisSelect.DeserializeLengthDelimited(stream, instance.vis_select);
							continue;
							case 48:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_vis_select = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 40:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if(instance.color_select == null)
									instance.color_select = global::vim.SMarker.ColorSelect.DeserializeLengthDelimited(stream);
								else
									global::vim.SMarker.ColorSelect.DeserializeLengthDelimited(stream, instance.color_select);
							continue;
							case 49:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_color_select = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 41:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if(instance.phase_select == null)
									instance.phase_select = global::vim.SMarker.PhaseSelect.DeserializeLengthDelimited(stream);
								else
									global::vim.SMarker.PhaseSelect.DeserializeLengthDelimited(stream, instance.phase_select);
							continue;
							case 50:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_phase_select = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 51:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if(instance.selection_storage == null)
									instance.selection_storage = global::vim.SMarker.SelectionStorage.DeserializeLengthDelimited(stream);
								else
									global::vim.SMarker.SelectionStorage.DeserializeLengthDelimited(stream, instance.selection_storage);
							continue;
							case 52:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if(instance.clash_storage == null)
									instance.clash_storage = global::vim.SMarker.ClashStorage.DeserializeLengthDelimited(stream);
								else
									global::vim.SMarker.ClashStorage.DeserializeLengthDelimited(stream, instance.clash_storage);
							continue;
							case 53:
								if (key.WireType != Wire.Varint)
									break;
								// Overrides the None default set before the loop. An undefined
								// number is still stored as is.
								instance.priority = (global::vim.SMarker.PriorityEnum)ProtocolParser.ReadUInt64(stream);
								continue;
							case 54:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_priority = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 55:
								if (key.WireType != Wire.LengthDelimited)
									break;
								// Bind3d is a namespace-level type, like Plane, and is merged in
								// the same way when it repeats.
								if(instance.bind3d == null)
									instance.bind3d = global::vim.Bind3d.DeserializeLengthDelimited(stream);
								else
									global::vim.Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
							continue;
							case 56:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_bind3d = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 57:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if(instance.internal_properties == null)
									instance.internal_properties = global::vim.SMarker.InternalProperties.DeserializeLengthDelimited(stream);
								else
									global::vim.SMarker.InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
							continue;
							case 58:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_internal_properties = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 59:
								if (key.WireType != Wire.Varint)
									break;
								// Truncated to int. A color written as the unsigned value
								// 4294967295 (0xFFFFFFFF) comes back as -1 in an unchecked
								// context.
								instance.stamp_color = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 60:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_stamp_color = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 61:
								if (key.WireType != Wire.LengthDelimited)
									break;
								instance.stamp_abbr = ProtocolParser.ReadString(stream);
								continue;
							case 62:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_stamp_abbr = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 63:
								// Field 63 is the only field in this method read as Fixed32.
								// ReadFloat consumes exactly four bytes rather than a varint.
								if (key.WireType != Wire.Fixed32)
									break;
								instance.stamp_scale = ProtocolParser.ReadFloat(stream);
								continue;
							case 64:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_stamp_scale = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 65:
								if (key.WireType != Wire.LengthDelimited)
									break;
								// First occurrence creates the object, and later ones merge into
								// it.
								if(instance.procore == null)
									instance.procore = global::vim.SMarker.Procore.DeserializeLengthDelimited(stream);
								else
									global::vim.SMarker.Procore.DeserializeLengthDelimited(stream, instance.procore);
							continue;
							case 66:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_procore = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 67:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if(instance.pin == null)
									instance.pin = global::vim.SMarker.Pin.DeserializeLengthDelimited(stream);
								else
									global::vim.SMarker.Pin.DeserializeLengthDelimited(stream, instance.pin);
							continue;
							case 68:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_pin = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 69:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if(instance.cde_links == null)
									instance.cde_links = global::vim.SMarker.CDELinks.DeserializeLengthDelimited(stream);
								else
									global::vim.SMarker.CDELinks.DeserializeLengthDelimited(stream, instance.cde_links);
							continue;
							case 70:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_cde_links = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 71:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if(instance.compare_sheet == null)
									instance.compare_sheet = global::vim.SMarker.CompareSheet.DeserializeLengthDelimited(stream);
								else
									global::vim.SMarker.CompareSheet.DeserializeLengthDelimited(stream, instance.compare_sheet);
							continue;
							case 72:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_compare_sheet = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 73:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if(instance.visual_operations == null)
									instance.visual_operations = global::vim.SMarker.VisualOperations.DeserializeLengthDelimited(stream);
								else
									global::vim.SMarker.VisualOperations.DeserializeLengthDelimited(stream, instance.visual_operations);
							continue;
							case 74:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_visual_operations = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 75:
								if (key.WireType != Wire.LengthDelimited)
									break;
								// Each selection name entry is appended, adding to any names
								// already in the list.
								instance.selection_names.Add(global::vim.SMarker.SelectionName.DeserializeLengthDelimited(stream));
								continue;
							case 76:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_selection_names = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;

							case 77:
								if (key.WireType != Wire.LengthDelimited)
									break;
								// Merged in place when it repeats, like the other single nested
								// messages.
								if(instance.selection_name_storage == null)
									instance.selection_name_storage = global::vim.SMarker.SelectionNameStorage.DeserializeLengthDelimited(stream);
								else
									global::vim.SMarker.SelectionNameStorage.DeserializeLengthDelimited(stream, instance.selection_name_storage);
							continue;
							case 78:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if(instance.rclash == null)
									instance.rclash = global::vim.SMarker.RClash.DeserializeLengthDelimited(stream);
								else
									global::vim.SMarker.RClash.DeserializeLengthDelimited(stream, instance.rclash);
							continue;
							case 79:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_rclash = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 80:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if(instance.rclash_storage == null)
									instance.rclash_storage = global::vim.SMarker.RClashStorage.DeserializeLengthDelimited(stream);
								else
									global::vim.SMarker.RClashStorage.DeserializeLengthDelimited(stream, instance.rclash_storage);
							continue;
							case 81:
								if (key.WireType != Wire.Varint)
									break;
								// A varint read as a bool, with no tick-count companion read in
								// this method.
								instance.status_auto = ProtocolParser.ReadBool(stream);
								continue;

							case 82:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if(instance.prop == null)
									instance.prop = global::vim.SMarker.Prop.DeserializeLengthDelimited(stream);
								else
									global::vim.SMarker.Prop.DeserializeLengthDelimited(stream, instance.prop);
							continue;
							case 83:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_prop = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 84:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if(instance.default_sheet == null)
									instance.default_sheet = global::vim.SMarker.DefaultSheet.DeserializeLengthDelimited(stream);
								else
									global::vim.SMarker.DefaultSheet.DeserializeLengthDelimited(stream, instance.default_sheet);
							continue;
							case 85:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_default_sheet = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;

							case 86:
								if (key.WireType != Wire.LengthDelimited)
									break;
								// A plain string, so the last occurrence in the stream wins.
								instance.custom_status_guid = ProtocolParser.ReadString(stream);
								continue;
							case 87:
								if (key.WireType != Wire.LengthDelimited)
									break;
								instance.custom_type_guid = ProtocolParser.ReadString(stream);
								continue;
							case 88:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_custom_type = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 89:
								if (key.WireType != Wire.Varint)
									break;
								// Read as ticks, so 0 gives DateTime.MinValue.
								instance.deleted_at = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 90:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_deleted_at = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 91:
								if (key.WireType != Wire.Varint)
									break;
								instance.updated = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 92:
								if (key.WireType != Wire.Varint)
									break;
								// The last known field. Any higher field number goes to the
								// default case and is skipped.
								instance.commented = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;

						}
						// Reached whenever the inner switch breaks instead of continuing. This
						// break only leaves the outer switch, so the while loop goes on to read
						// the next key byte rather than ending.
						break;
				}
			}
			// Runs only after a clean end of stream, because any exception thrown while reading
			// skips it. The same instance that was passed in is returned, now holding the merged
			// values.
			instance.AfterDeserialize();
			return instance;
		}
	}
}
