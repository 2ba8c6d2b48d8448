/*
 * Reads one length-prefixed protocol buffers message from a stream into an existing SMarker,
 * merging it into whatever the instance already holds. Before reading, three enum fields are set
 * to their defaults and each repeated-field list is created if missing. The length prefix then
 * fixes where the message ends, and the loop reads field keys until that point. Keys for field
 * numbers 1 to 15 that fit in one byte are matched on the raw byte; all others are decoded by
 * ProtocolParser.ReadKey and matched on field number and wire type. Embedded messages go to their
 * own types' DeserializeLengthDelimited, unlisted fields are skipped, and after an exact
 * end-position check AfterDeserialize runs last.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;

namespace vim
{
	public partial class SMarker
	{
		/// <summary>
		/// This merges rather than replaces. Scalar fields absent from the stream keep the values
		/// the instance had before the call, single embedded messages that already exist are filled
		/// in place, and repeated fields are appended to. The instance must not be null, because
		/// its fields are written before anything is read. The stream must report Position, which a
		/// standard Stream does only when it supports seeking.
		/// </summary>
		public static SMarker DeserializeLengthDelimited(Stream stream, SMarker instance)
		{
			// Unlike the other scalars, status, visibility and priority are reset on every call. A
			// message that omits them therefore leaves them at Open, All and None, even if the
			// instance held other values before.
			instance.status = vim.SMarker.StatusEnum.Open;
			// Lists are created only when missing. An existing list is not cleared, so reading
			// into a reused instance appends the new elements after the old ones.
			if (instance.watchers == null)
				instance.watchers = new List<string>();
			instance.visibility = vim.SMarker.VisibilityEnum.All;
			if (instance.tags == null)
				instance.tags = new List<string>();
			if (instance.comments == null)
				instance.comments = new List<vim.SMarker.Comment>();
			if (instance.selections == null)
				instance.selections = new List<vim.SMarker.Selection>();
			if (instance.sectioncuts == null)
				instance.sectioncuts = new List<Plane>();
			if (instance.markups == null)
				instance.markups = new List<vim.SMarker.Markup>();
			instance.priority = vim.SMarker.PriorityEnum.None;
			if (instance.selection_names == null)
				instance.selection_names = new List<SelectionName>();
			// The prefix is a varint giving the byte count of the message body, not counting the
			// prefix itself.
			long limit = ProtocolParser.ReadUInt32(stream);
			// This turns the count into an absolute stream position. For example, a 20-byte body
			// whose prefix ends at position 100 gives a limit of 120.
			limit += stream.Position;
			// The loop ends once the position reaches or passes limit. A zero-length message skips
			// the loop entirely, so only the defaults set above are applied.
			while (stream.Position < limit)
			{
				// One byte is read first so the common keys can be matched without decoding a
				// varint. A result of -1 means the stream ended before limit was reached.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				// Each case value is (field number << 3) | wire type, which fits in one byte only
				// for field numbers 1 to 15. For example, 8 is field 1 as a varint (type 0), 18 is
				// field 2 length-delimited (type 2), 42 is field 5 length-delimited, and 120 is
				// field 15 as a varint.
				switch (keyByte)
				{
					case 8:
						// The varint is cast to int, so in an unchecked context a value beyond int
						// range keeps only its low 32 bits.
						instance.id = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.author = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					case 32:
						// Timestamps are stored as DateTime ticks with an unspecified Kind. A
						// varint above long.MaxValue turns negative after the cast, and the
						// DateTime constructor throws ArgumentOutOfRangeException for any tick
						// count outside its range.
						instance.created = new DateTime((long)ProtocolParser.ReadUInt64(stream));
						continue;
					case 42:
						// A new object is built from its own length prefix only when none exists;
						// otherwise the existing one is merged in place. Every single embedded
						// message below follows the same pattern.
						if (instance.camera == null)
							instance.camera = vim.SMarker.CameraTransform.DeserializeLengthDelimited(stream);
						else
							vim.SMarker.CameraTransform.DeserializeLengthDelimited(stream, instance.camera);
						continue;
					case 50:
						if (instance.snapshot == null)
							instance.snapshot = vim.SMarker.Snapshot.DeserializeLengthDelimited(stream);
						else
							vim.SMarker.Snapshot.DeserializeLengthDelimited(stream, instance.snapshot);
						continue;
					case 56:
						// Field 7 is a varint read as a boolean.
						instance.unread = ProtocolParser.ReadBool(stream);
						continue;
					case 64:
						instance.unread_comments = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 74:
						instance.reporter = ProtocolParser.ReadString(stream);
						continue;
					case 80:
						instance.t_reporter = new DateTime((long)ProtocolParser.ReadUInt64(stream));
						continue;
					case 106:
						instance.title = ProtocolParser.ReadString(stream);
						continue;
					case 112:
						instance.t_title = new DateTime((long)ProtocolParser.ReadUInt64(stream));
						continue;
					case 120:
						// The enum cast does not check the value, so a number with no named member
						// is stored as is and overrides the Open default set earlier.
						instance.status = (vim.SMarker.StatusEnum)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						// Any key that is not one of the single-byte cases above is decoded here,
						// starting from the byte already read. This covers field numbers 16 and
						// up, fields 11 and 12, and fields 1 to 15 arriving with a wire type other
						// than the one matched above.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						// These cases are field numbers, not key bytes. Case 42 below is field 42
						// and has nothing to do with key byte 42 (field 5) above. Each case first
						// checks that the key carries the wire type it expects.
						switch (key.Field)
						{
							// Field number 0 is not valid in protocol buffers, so a zero field
							// means the reader is out of step with the data, and reading stops
							// with an exception.
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							case 42:
								if (key.WireType != Wire.Varint)
									break;
								// Many values in this switch have a DateTime at another field
								// number, read as ticks in the same way as created above.
								instance._t_camera = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 43:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_snapshot = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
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
								// Each occurrence of field 19 on the wire adds one element, so
								// three field-19 entries add three more strings to watchers.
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
								// This overrides the All default set before the loop; if field 21
								// is absent, visibility stays All.
								instance.visibility = (vim.SMarker.VisibilityEnum)ProtocolParser.ReadUInt64(stream);
								continue;
							case 22:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_visibility = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 23:
								if (key.WireType != Wire.LengthDelimited)
									break;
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
								// Each occurrence of a repeated embedded message builds a new
								// Comment from its own length prefix. Nothing is merged into the
								// existing elements, unlike the single embedded fields.
								instance.comments.Add(vim.SMarker.Comment.DeserializeLengthDelimited(stream));
								continue;
							case 28:
								if (key.WireType != Wire.Varint)
									break;
								instance.last_changes = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 29:
								if (key.WireType != Wire.Varint)
									break;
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
								instance.selections.Add(vim.SMarker.Selection.DeserializeLengthDelimited(stream));
								continue;
							case 44:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_selections = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 32:
								if (key.WireType != Wire.LengthDelimited)
									break;
								// Plane is read with the same length-prefixed call and appended,
								// so the order of sectioncuts follows the order on the wire.
								instance.sectioncuts.Add(Plane.DeserializeLengthDelimited(stream));
								continue;
							case 45:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_sectioncuts = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 33:
								if (key.WireType != Wire.LengthDelimited)
									break;
								// When field 33 appears more than once, each later occurrence
								// merges into the Sheet built by the first one rather than
								// replacing it.
								if (instance.sheet == null)
									instance.sheet = vim.SMarker.Sheet.DeserializeLengthDelimited(stream);
								else
									vim.SMarker.Sheet.DeserializeLengthDelimited(stream, instance.sheet);
								continue;
							case 46:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_sheet = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 34:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if (instance.clash == null)
									instance.clash = vim.SMarker.Clash.DeserializeLengthDelimited(stream);
								else
									vim.SMarker.Clash.DeserializeLengthDelimited(stream, instance.clash);
								continue;
							case 47:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_clash = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 35:
								if (key.WireType != Wire.Varint)
									break;
								instance.version = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 36:
								if (key.WireType != Wire.LengthDelimited)
									break;
								instance.markups.Add(vim.SMarker.Markup.DeserializeLengthDelimited(stream));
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
								if (instance.vis_select == null)
									instance.vis_select = vim.SMarker.VisSelect.DeserializeLengthDelimited(stream);
								else
									vim.SMarker.VisSelect.DeserializeLengthDelimited(stream, instance.vis_select);
								continue;
							case 48:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_vis_select = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 40:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if (instance.color_select == null)
									instance.color_select = vim.SMarker.ColorSelect.DeserializeLengthDelimited(stream);
								else
									vim.SMarker.ColorSelect.DeserializeLengthDelimited(stream, instance.color_select);
								continue;
							case 49:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_color_select = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 41:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if (instance.phase_select == null)
									instance.phase_select = vim.SMarker.PhaseSelect.DeserializeLengthDelimited(stream);
								else
									vim.SMarker.PhaseSelect.DeserializeLengthDelimited(stream, instance.phase_select);
								continue;
							case 50:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_phase_select = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 51:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if (instance.selection_storage == null)
									instance.selection_storage = vim.SMarker.SelectionStorage.DeserializeLengthDelimited(stream);
								else
									vim.SMarker.SelectionStorage.DeserializeLengthDelimited(stream, instance.selection_storage);
								continue;
							case 52:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if (instance.clash_storage == null)
									instance.clash_storage = vim.SMarker.ClashStorage.DeserializeLengthDelimited(stream);
								else
									vim.SMarker.ClashStorage.DeserializeLengthDelimited(stream, instance.clash_storage);
								continue;
							case 53:
								if (key.WireType != Wire.Varint)
									break;
								// This overrides the None default set before the loop, with the
								// same unchecked enum cast as status.
								instance.priority = (vim.SMarker.PriorityEnum)ProtocolParser.ReadUInt64(stream);
								continue;
							case 54:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_priority = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 55:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if (instance.bind3d == null)
									instance.bind3d = Bind3d.DeserializeLengthDelimited(stream);
								else
									Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
								continue;
							case 56:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_bind3d = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 57:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if (instance.internal_properties == null)
									instance.internal_properties = vim.SMarker.InternalProperties.DeserializeLengthDelimited(stream);
								else
									vim.SMarker.InternalProperties.DeserializeLengthDelimited(stream, instance.internal_properties);
								continue;
							case 58:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_internal_properties = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 59:
								if (key.WireType != Wire.Varint)
									break;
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
								// Field 63 is the only fixed 32-bit field here. ReadFloat takes
								// four bytes as a float rather than decoding a varint, which is
								// why the expected wire type is Fixed32.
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
								if (instance.procore == null)
									instance.procore = vim.SMarker.Procore.DeserializeLengthDelimited(stream);
								else
									vim.SMarker.Procore.DeserializeLengthDelimited(stream, instance.procore);
								continue;
							case 66:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_procore = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 67:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if (instance.pin == null)
									instance.pin = vim.SMarker.Pin.DeserializeLengthDelimited(stream);
								else
									vim.SMarker.Pin.DeserializeLengthDelimited(stream, instance.pin);
								continue;
							case 68:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_pin = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 69:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if (instance.cde_links == null)
									instance.cde_links = vim.SMarker.CDELinks.DeserializeLengthDelimited(stream);
								else
									vim.SMarker.CDELinks.DeserializeLengthDelimited(stream, instance.cde_links);
								continue;
							case 70:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_cde_links = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 71:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if (instance.compare_sheet == null)
									instance.compare_sheet = vim.SMarker.CompareSheet.DeserializeLengthDelimited(stream);
								else
									vim.SMarker.CompareSheet.DeserializeLengthDelimited(stream, instance.compare_sheet);
								continue;
							case 72:
								if (key.WireType != Wire.Varint)
									break;
								instance.t_compare_sheet = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 73:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if (instance.visual_operations == null)
									instance.visual_operations = vim.SMarker.VisualOperations.DeserializeLengthDelimited(stream);
								else
									vim.SMarker.VisualOperations.DeserializeLengthDelimited(stream, instance.visual_operations);
								continue;
							case 74:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_visual_operations = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 75:
								if (key.WireType != Wire.LengthDelimited)
									break;
								instance.selection_names.Add(vim.SMarker.SelectionName.DeserializeLengthDelimited(stream));
								continue;
							case 76:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_selection_names = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 77:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if (instance.selection_name_storage == null)
									instance.selection_name_storage = vim.SMarker.SelectionNameStorage.DeserializeLengthDelimited(stream);
								else
									vim.SMarker.SelectionNameStorage.DeserializeLengthDelimited(stream, instance.selection_name_storage);
								continue;
							case 78:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if (instance.rclash == null)
									instance.rclash = vim.SMarker.RClash.DeserializeLengthDelimited(stream);
								else
									vim.SMarker.RClash.DeserializeLengthDelimited(stream, instance.rclash);
								continue;
							case 79:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_rclash = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 80:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if (instance.rclash_storage == null)
									instance.rclash_storage = vim.SMarker.RClashStorage.DeserializeLengthDelimited(stream);
								else
									vim.SMarker.RClashStorage.DeserializeLengthDelimited(stream, instance.rclash_storage);
								continue;
							case 81:
								if (key.WireType != Wire.Varint)
									break;
								// Field 81 is a varint read as a boolean, like unread at field 7.
								instance.status_auto = ProtocolParser.ReadBool(stream);
								continue;
							case 82:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if (instance.prop == null)
									instance.prop = vim.SMarker.Prop.DeserializeLengthDelimited(stream);
								else
									vim.SMarker.Prop.DeserializeLengthDelimited(stream, instance.prop);
								continue;
							case 83:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_prop = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 84:
								if (key.WireType != Wire.LengthDelimited)
									break;
								if (instance.default_sheet == null)
									instance.default_sheet = vim.SMarker.DefaultSheet.DeserializeLengthDelimited(stream);
								else
									vim.SMarker.DefaultSheet.DeserializeLengthDelimited(stream, instance.default_sheet);
								continue;
							case 85:
								if (key.WireType != Wire.Varint)
									break;
								instance._t_default_sheet = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							case 86:
								if (key.WireType != Wire.LengthDelimited)
									break;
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
								instance.commented = new DateTime((long)ProtocolParser.ReadUInt64(stream));
								continue;
							default:
								// Any field number not listed here is consumed by SkipKey
								// according to its wire type, so the next iteration starts at the
								// following key. This includes fields 11 and 12 and any
								// single-byte field that arrived with an unexpected wire type.
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
						continue;
				}
			}
			// The loop exits only once the position is at or past limit, so a mismatch here means
			// the last field's encoded length ran beyond the message body. For example, with a
			// limit of 120, a final string ending at 123 is reported as an error.
			if (stream.Position != limit)
				throw new global::System.InvalidOperationException("Read past max limit");
			// AfterDeserialize runs only after every field has been read and the end check has
			// passed, so it sees the fully populated instance.
			instance.AfterDeserialize();
			// The same object passed in is returned, so callers can chain the call or ignore the
			// result.
			return instance;
		}
	}

}
