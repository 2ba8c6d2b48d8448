/*
 * Encodes an SMarker as a protocol buffer message. Serialize first calls the instance's
 * BeforeSerialize, then writes each field as a key followed by its value onto the caller's stream.
 * SerializeToBytes runs Serialize into a pooled memory stream and returns the result as a byte
 * array. Scalars and tick counts are written on every call, but null strings, null nested messages
 * and null lists are left out entirely. Each nested message or list element is encoded by its own
 * type's Serialize into a scratch stream, so its length can be written ahead of it. Keys do not
 * appear in numeric field order, so a reader must match fields by number, not by position.
 */
#pragma warning disable CS1591
namespace vim
{
	public partial class SMarker
	{
		/// <summary>
		/// Writes from the stream's current position and neither rewinds nor closes the stream, so
		/// the bytes land wherever the caller has left it.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SMarker instance)
		{
			// Runs before any byte is written, so whatever it changes on the instance is what gets
			// encoded below.
			instance.BeforeSerialize();
			// Each key is the field number shifted left three bits plus a wire type: 8 is field 1
			// with wire type 0, a varint, so id follows as a variable-length unsigned integer.
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.id);
			// A null author writes neither key nor value, so a reader sees the field as absent; an
			// empty string still goes out with a zero length.
			if(instance.author != null)
			{
				// 18 is field 2 with wire type 2, length-delimited, so the text must carry its
				// byte count ahead of it, which WriteString writes before the characters.
				stream.WriteByte(18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (string)instance.author);
			}
			if(instance.guid != null)
			{
				stream.WriteByte(26);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (string)instance.guid);
			}
			stream.WriteByte(32);
			// The time travels as its raw Ticks count in a varint; a zero count is not skipped and
			// still costs the key byte plus one zero byte.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.created.Ticks);
			if(instance.camera != null)
			{
				// 42 is field 5 with wire type 2, the same length-delimited form used for strings.
				stream.WriteByte(42);
				// The nested message is encoded into a pooled scratch stream first because the
				// length prefix has to precede the payload, and that length is only known once
				// encoding is done.
				using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					CameraTransform.Serialize(msw, instance.camera);
					// The length is read after Serialize has filled the scratch stream and becomes
					// the varint prefix; a camera that encodes to nothing still writes the key and
					// a zero length.
					var _length_ = (uint)msw.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
					// WriteTo copies the whole scratch buffer whatever its position, so no rewind
					// is needed even though Serialize left the position at the end; leaving the
					// using block disposes the scratch stream.
					msw.WriteTo(stream);
				}
			}
			// Keys for fields 16 and above take two varint bytes, low seven bits first with the
			// high bit set: 208 gives 80, plus 2 times 128 gives 336, and 336 is field 42 with
			// wire type 0. Field 42 is written right after field 5, one of several places where
			// field numbers do not rise through the output.
			stream.Write(new byte[]{208, 2}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_camera.Ticks);
			if(instance.snapshot != null)
			{
				stream.WriteByte(50);
				using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Snapshot.Serialize(msw, instance.snapshot);
					var _length_ = (uint)msw.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
					msw.WriteTo(stream);
				}
			}
			stream.Write(new byte[]{216, 2}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_snapshot.Ticks);
			// 56 is field 7 with wire type 0; WriteBool stores the flag as a varint.
			stream.WriteByte(56);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, (bool)instance.unread);
			// unread_comments is always written, including a count of zero.
			stream.WriteByte(64);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.unread_comments);
			if(instance.reporter != null)
			{
				stream.WriteByte(74);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (string)instance.reporter);
			}
			stream.WriteByte(80);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_reporter.Ticks);
			if(instance.title != null)
			{
				stream.WriteByte(106);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (string)instance.title);
			}
			stream.WriteByte(112);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_title.Ticks);
			stream.WriteByte(120);
			// status is cast to ulong before encoding, so a negative value, where its type allows
			// one, would become a ten-byte varint rather than a short one.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.status);
			// 128,1 decodes to 128, which is field 16 with wire type 0, the first key that needs
			// two bytes.
			stream.Write(new byte[]{128, 1}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_status.Ticks);
			if(instance.assigned != null)
			{
				stream.Write(new byte[]{138, 1}, 0, 2);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (string)instance.assigned);
			}
			stream.Write(new byte[]{144, 1}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_assigned.Ticks);
			// A null list writes nothing, and an empty list also writes nothing, so the two give
			// identical bytes and a reader cannot tell them apart.
			if(instance.watchers != null)
			{
				foreach (var _item in instance.watchers)
				{
					// Every element repeats the key 154,1, that is 26 plus 128 giving 154, field
					// 19 with wire type 2, so the elements are read back in enumeration order as
					// repeated entries.
					stream.Write(new byte[]{154, 1}, 0, 2);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (string)_item);
				}
			}
			stream.Write(new byte[]{160, 1}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_watchers.Ticks);
			stream.Write(new byte[]{168, 1}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.visibility);
			stream.Write(new byte[]{176, 1}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_visibility.Ticks);
			if(instance.tags != null)
			{
				foreach (var _item in instance.tags)
				{
					stream.Write(new byte[]{186, 1}, 0, 2);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (string)_item);
				}
			}
			stream.Write(new byte[]{192, 1}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_tags.Ticks);
			stream.Write(new byte[]{200, 1}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.deadline.Ticks);
			stream.Write(new byte[]{208, 1}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_deadline.Ticks);
			// Each comment is written with its own key, 218,1, and its own length prefix, so one
			// comment's size never affects another's.
			if(instance.comments != null)
			{
				foreach (var _item in instance.comments)
				{
					stream.Write(new byte[]{218, 1}, 0, 2);
					// A fresh scratch stream is taken for every element, so one element's bytes
					// never carry into the next element's length.
					using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						Comment.Serialize(msw, _item);
						var _length_ = (uint)msw.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
						msw.WriteTo(stream);
					}
				}
			}
			stream.Write(new byte[]{224, 1}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.last_changes.Ticks);
			stream.Write(new byte[]{232, 1}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.last_order_comments);
			stream.Write(new byte[]{240, 1}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.last_request_order_comments);
			if(instance.selections != null)
			{
				foreach (var _item in instance.selections)
				{
					stream.Write(new byte[]{250, 1}, 0, 2);
					using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						Selection.Serialize(msw, _item);
						var _length_ = (uint)msw.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
						msw.WriteTo(stream);
					}
				}
			}
			// 224,2 is 96 plus 256, giving 352, field 44 with wire type 0; the selections' change
			// tick comes after the list entries, not beside field 31.
			stream.Write(new byte[]{224, 2}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_selections.Ticks);
			if(instance.sectioncuts != null)
			{
				foreach (var _item in instance.sectioncuts)
				{
					// 130,2 is 2 plus 256, giving 258, field 32 with wire type 2, one entry per
					// section cut plane.
					stream.Write(new byte[]{130, 2}, 0, 2);
					using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						Plane.Serialize(msw, _item);
						var _length_ = (uint)msw.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
						msw.WriteTo(stream);
					}
				}
			}
			stream.Write(new byte[]{232, 2}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_sectioncuts.Ticks);
			if(instance.sheet != null)
			{
				stream.Write(new byte[]{138, 2}, 0, 2);
				using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Sheet.Serialize(msw, instance.sheet);
					var _length_ = (uint)msw.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
					msw.WriteTo(stream);
				}
			}
			stream.Write(new byte[]{240, 2}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_sheet.Ticks);
			if(instance.clash != null)
			{
				stream.Write(new byte[]{146, 2}, 0, 2);
				using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Clash.Serialize(msw, instance.clash);
					var _length_ = (uint)msw.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
					msw.WriteTo(stream);
				}
			}
			stream.Write(new byte[]{248, 2}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_clash.Ticks);
			// version is always written, unlike the nested objects around it that drop out when
			// null.
			stream.Write(new byte[]{152, 2}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.version);
			if(instance.markups != null)
			{
				foreach (var _item in instance.markups)
				{
					stream.Write(new byte[]{162, 2}, 0, 2);
					using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						Markup.Serialize(msw, _item);
						var _length_ = (uint)msw.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
						msw.WriteTo(stream);
					}
				}
			}
			stream.Write(new byte[]{168, 2}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_markups.Ticks);
			if(instance.markups_comment_guid != null)
			{
				stream.Write(new byte[]{178, 2}, 0, 2);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (string)instance.markups_comment_guid);
			}
			// vis_select, color_select and phase_select go out as fields 39, 40 and 41, while
			// their tick counts use the later keys 128,3, 136,3 and 144,3, which are fields 48, 49
			// and 50.
			if(instance.vis_select != null)
			{
				stream.Write(new byte[]{186, 2}, 0, 2);
				using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					VisSelect.Serialize(msw, instance.vis_select);
					var _length_ = (uint)msw.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
					msw.WriteTo(stream);
				}
			}
			// 128,3 is 0 plus 3 times 128, giving 384, field 48 with wire type 0.
			stream.Write(new byte[]{128, 3}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_vis_select.Ticks);
			if(instance.color_select != null)
			{
				stream.Write(new byte[]{194, 2}, 0, 2);
				using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					ColorSelect.Serialize(msw, instance.color_select);
					var _length_ = (uint)msw.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
					msw.WriteTo(stream);
				}
			}
			stream.Write(new byte[]{136, 3}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_color_select.Ticks);
			if(instance.phase_select != null)
			{
				stream.Write(new byte[]{202, 2}, 0, 2);
				using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					PhaseSelect.Serialize(msw, instance.phase_select);
					var _length_ = (uint)msw.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
					msw.WriteTo(stream);
				}
			}
			stream.Write(new byte[]{144, 3}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_phase_select.Ticks);
			// selection_storage and clash_storage are written only when non-null and have no tick
			// count written after them.
			if(instance.selection_storage != null)
			{
				stream.Write(new byte[]{154, 3}, 0, 2);
				using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					SelectionStorage.Serialize(msw, instance.selection_storage);
					var _length_ = (uint)msw.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
					msw.WriteTo(stream);
				}
			}
			if(instance.clash_storage != null)
			{
				stream.Write(new byte[]{162, 3}, 0, 2);
				using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					ClashStorage.Serialize(msw, instance.clash_storage);
					var _length_ = (uint)msw.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
					msw.WriteTo(stream);
				}
			}
			stream.Write(new byte[]{168, 3}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.priority);
			stream.Write(new byte[]{176, 3}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_priority.Ticks);
			if(instance.bind3d != null)
			{
				stream.Write(new byte[]{186, 3}, 0, 2);
				using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Bind3d.Serialize(msw, instance.bind3d);
					var _length_ = (uint)msw.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
					msw.WriteTo(stream);
				}
			}
			stream.Write(new byte[]{192, 3}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_bind3d.Ticks);
			if(instance.internal_properties != null)
			{
				stream.Write(new byte[]{202, 3}, 0, 2);
				using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					InternalProperties.Serialize(msw, instance.internal_properties);
					var _length_ = (uint)msw.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
					msw.WriteTo(stream);
				}
			}
			stream.Write(new byte[]{208, 3}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_internal_properties.Ticks);
			// stamp_color is cast to ulong like the other integer values, so only the varint form
			// is used for it.
			stream.Write(new byte[]{216, 3}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.stamp_color);
			stream.Write(new byte[]{224, 3}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_stamp_color.Ticks);
			if(instance.stamp_abbr != null)
			{
				stream.Write(new byte[]{234, 3}, 0, 2);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (string)instance.stamp_abbr);
			}
			stream.Write(new byte[]{240, 3}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_stamp_abbr.Ticks);
			// 253,3 is 125 plus 384, giving 509, field 63 with wire type 5, a fixed 32-bit value,
			// matching the four bytes WriteFloat writes for stamp_scale.
			stream.Write(new byte[]{253, 3}, 0, 2);
			// A float is never shortened: zero still costs the two key bytes plus four value
			// bytes.
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, (float)instance.stamp_scale);
			stream.Write(new byte[]{128, 4}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_stamp_scale.Ticks);
			if(instance.procore != null)
			{
				stream.Write(new byte[]{138, 4}, 0, 2);
				using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Procore.Serialize(msw, instance.procore);
					var _length_ = (uint)msw.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
					msw.WriteTo(stream);
				}
			}
			stream.Write(new byte[]{144, 4}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_procore.Ticks);
			if(instance.pin != null)
			{
				stream.Write(new byte[]{154, 4}, 0, 2);
				using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Pin.Serialize(msw, instance.pin);
					var _length_ = (uint)msw.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
					msw.WriteTo(stream);
				}
			}
			stream.Write(new byte[]{160, 4}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_pin.Ticks);
			if(instance.cde_links != null)
			{
				stream.Write(new byte[]{170, 4}, 0, 2);
				using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					CDELinks.Serialize(msw, instance.cde_links);
					var _length_ = (uint)msw.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
					msw.WriteTo(stream);
				}
			}
			stream.Write(new byte[]{176, 4}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_cde_links.Ticks);
			if(instance.compare_sheet != null)
			{
				stream.Write(new byte[]{186, 4}, 0, 2);
				using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					CompareSheet.Serialize(msw, instance.compare_sheet);
					var _length_ = (uint)msw.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
					msw.WriteTo(stream);
				}
			}
			stream.Write(new byte[]{192, 4}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_compare_sheet.Ticks);
			if(instance.visual_operations != null)
			{
				stream.Write(new byte[]{202, 4}, 0, 2);
				using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					VisualOperations.Serialize(msw, instance.visual_operations);
					var _length_ = (uint)msw.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
					msw.WriteTo(stream);
				}
			}
			stream.Write(new byte[]{208, 4}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_visual_operations.Ticks);
			// Each selection name is a separate length-delimited entry under key 218,4, the same
			// pattern as the comments, selections and markups lists.
			if(instance.selection_names != null)
			{
				foreach (var _item in instance.selection_names)
				{
					stream.Write(new byte[]{218, 4}, 0, 2);
					using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						SelectionName.Serialize(msw, _item);
						var _length_ = (uint)msw.Length;
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
						msw.WriteTo(stream);
					}
				}
			}
			stream.Write(new byte[]{224, 4}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_selection_names.Ticks);
			if(instance.selection_name_storage != null)
			{
				stream.Write(new byte[]{234, 4}, 0, 2);
				using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					SelectionNameStorage.Serialize(msw, instance.selection_name_storage);
					var _length_ = (uint)msw.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
					msw.WriteTo(stream);
				}
			}
			if(instance.rclash != null)
			{
				stream.Write(new byte[]{242, 4}, 0, 2);
				using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					RClash.Serialize(msw, instance.rclash);
					var _length_ = (uint)msw.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
					msw.WriteTo(stream);
				}
			}
			stream.Write(new byte[]{248, 4}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_rclash.Ticks);
			if(instance.rclash_storage != null)
			{
				stream.Write(new byte[]{130, 5}, 0, 2);
				using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					RClashStorage.Serialize(msw, instance.rclash_storage);
					var _length_ = (uint)msw.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
					msw.WriteTo(stream);
				}
			}
			// 136,5 is 8 plus 640, giving 648, field 81 with wire type 0; status_auto is written
			// as a varint flag with no tick count after it.
			stream.Write(new byte[]{136, 5}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, (bool)instance.status_auto);
			if(instance.prop != null)
			{
				stream.Write(new byte[]{146, 5}, 0, 2);
				using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Prop.Serialize(msw, instance.prop);
					var _length_ = (uint)msw.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
					msw.WriteTo(stream);
				}
			}
			stream.Write(new byte[]{152, 5}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_prop.Ticks);
			if(instance.default_sheet != null)
			{
				stream.Write(new byte[]{162, 5}, 0, 2);
				using (var msw = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					DefaultSheet.Serialize(msw, instance.default_sheet);
					var _length_ = (uint)msw.Length;
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, _length_);
					msw.WriteTo(stream);
				}
			}
			stream.Write(new byte[]{168, 5}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance._t_default_sheet.Ticks);
			// custom_status_guid is written only when non-null and has no tick count written after
			// it, while custom_type_guid's change time follows at key 192,5.
			if(instance.custom_status_guid != null)
			{
				stream.Write(new byte[]{178, 5}, 0, 2);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (string)instance.custom_status_guid);
			}
			if(instance.custom_type_guid != null)
			{
				stream.Write(new byte[]{186, 5}, 0, 2);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, (string)instance.custom_type_guid);
			}
			stream.Write(new byte[]{192, 5}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_custom_type.Ticks);
			stream.Write(new byte[]{200, 5}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.deleted_at.Ticks);
			stream.Write(new byte[]{208, 5}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.t_deleted_at.Ticks);
			// updated and commented are the last two keys, 216,5 and 224,5, fields 91 and 92, each
			// written as a tick count even when zero.
			stream.Write(new byte[]{216, 5}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.updated.Ticks);
			stream.Write(new byte[]{224, 5}, 0, 2);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.commented.Ticks);
		}
		/// <summary>
		/// Used when the whole encoding is wanted as one byte array rather than written to an open
		/// stream.
		/// </summary>
		public static byte[] SerializeToBytes(SMarker instance)
		{
			// The stream comes from the shared pool, so the using block gives it back when the
			// method returns.
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				// ToArray copies the written bytes into a new array sized to the stream's length
				// before the using block disposes the pooled stream, so the caller owns an array
				// that later reuse of the pool cannot change.
				return ms.ToArray();
			}
		}
	}

}
#pragma warning restore CS1591
