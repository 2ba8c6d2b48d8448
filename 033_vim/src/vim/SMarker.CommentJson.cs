/*
 * Serializes a marker comment into JSON through a LitJson writer, and parses permissions,
 * timestamps, status and priority values coming back from JSON. The shape of the comment output
 * depends on its type: text, file attachment, markup, or a diff that lists old and new values for
 * each field flagged in the comment's differences bitmask. Outside debug mode, binary-serialized
 * structures such as selections, clashes and properties are written as Base64 strings or
 * Base64Wrap objects. In debug mode the same objects are written as plain JSON through JsonMapper.
 * diffToJson is the shared helper that emits an old/new pair only when a field's bit is set. The
 * permission readers map JSON keys to marker operations through _userPermissionsToMarkerOpMapping,
 * and the enum converters fall back to Open and None.
 */
namespace vim
{
    public partial class SMarker
    {
        /// <summary>
        /// Writes one comment as a single JSON object, so the writer must be where a value is
        /// allowed, such as after a property name or inside an array. online drops the created
        /// time, import adds "force": 1 to custom status and custom type diffs, and debug swaps
        /// Base64 binary payloads for plain JSON and drops empty internal properties. For
        /// Differences comments, prev_marker and new_marker are dereferenced unconditionally, even
        /// for fields whose bit is clear, so both must be non-null.
        /// </summary>
        private static void toJson(vim.SMarker.Comment c, LitJson.JsonWriter w, bool online, bool import, bool debug)
        {
            w.WriteObjectStart();

            // uuid is the only property written for every comment before the type-specific ones,
            // and it comes from guid.
            w.WritePropertyName("uuid");
            w.Write(c.guid);
            // DateTime.MinValue is the "no date" sentinel, which timestampFromJson also produces.
            // A real time is formatted with the invariant culture as "yyyy-MM-dd HH:mm:ss", so
            // 2:05:09 pm comes out as "14:05:09" after the date. Because it goes through
            // JsonMapper.ToJson of a string, it is written as a quoted JSON string.
            if (c.created != System.DateTime.MinValue)
            {
                if (!online)
                {
                    w.WritePropertyName("created");
                    LitJson.JsonMapper.ToJson(c.created.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo), w);
                }
            }

            // A null reporter leaves the property out entirely rather than writing JSON null.
            if (c.reporter != null)
            {
                w.WritePropertyName("reporter");
                w.Write(c.reporter);
            }

            // These sync flags are written as the number 1 only when true. A false flag produces
            // no property at all, not 0.
            if (c.clash_sync) { w.WritePropertyName("clashSync"); w.Write(1); }
            if (c.rclash_sync) { w.WritePropertyName("rClashSync"); w.Write(1); }

            // Each case below supplies the value of "type" through JsonMapper.ToJson of a string
            // literal, so it lands right after this property name.
            w.WritePropertyName("type");
            switch (c.type)
            {
                // Text comments write type "text" and the text when it is not null.
                case vim.SMarker.Comment.CommentType.Text:
                    LitJson.JsonMapper.ToJson("text", w);

                    if (c.text != null)
                    {
                        w.WritePropertyName("text");
                        w.Write(c.text);
                    }
                    
                    // In debug, a null internal_properties, or one whose list is null or empty,
                    // writes nothing. Outside debug, any non-null internal_properties is written,
                    // even with an empty list.
                    if (debug && (c.internal_properties?.list is null || c.internal_properties.list.Count == 0))
                    {
                        // nop
                    }
                    else if (c.internal_properties != null)
                    {
                        w.WritePropertyName("internalProperties");
                        
                        if (!debug)
                        {
                            // Outside debug, the properties are written as one Base64 string of
                            // their binary serialization.
                            w.Write(System.Convert.ToBase64String(vim.SMarker.InternalProperties.SerializeToBytes(c.internal_properties)));
                        }
                        else
                        {
                            // In debug, the properties object graph is written as nested JSON
                            // instead of an opaque string.
                            LitJson.JsonMapper.ToJson(c.internal_properties, w);
                        }
                    }
                    break;
                // Attachment comments write type "file" and always write size. filename is written
                // only when not null, and internal properties follow the same rules as text
                // comments.
                case vim.SMarker.Comment.CommentType.Attachment:
                    LitJson.JsonMapper.ToJson("file", w);
                    w.WritePropertyName("size");
                    w.Write(c.size);
                    if (c.filename != null)
                    {
                        w.WritePropertyName("filename");
                        w.Write(c.filename);
                    }
                    
                    // This uses the same debug and non-debug rule as the text case: empty or
                    // missing properties are skipped only in debug.
                    if (debug && (c.internal_properties?.list is null || c.internal_properties.list.Count == 0))
                    {
                        // nop
                    }
                    else if (c.internal_properties != null)
                    {
                        w.WritePropertyName("internalProperties");
                        if (!debug)
                        {
                            w.Write(System.Convert.ToBase64String(vim.SMarker.InternalProperties.SerializeToBytes(c.internal_properties)));
                        }
                        else
                        {
                            LitJson.JsonMapper.ToJson(c.internal_properties, w);
                        }
                    }
                    break;
                // Markup comments write type "markup", the size, an optional filename, the markup
                // list and the background fields.
                case vim.SMarker.Comment.CommentType.Markups:
                    LitJson.JsonMapper.ToJson("markup", w);
                    w.WritePropertyName("size");
                    w.Write(c.size);
                    if (c.filename != null)
                    {
                        w.WritePropertyName("filename");
                        w.Write(c.filename);
                    }

                    // A null markups list is replaced by an empty one, so "markup" is always
                    // written as a JSON array, possibly [].
                    var markups = c.markups ?? new System.Collections.Generic.List<vim.SMarker.Markup>();
                    // Only in debug, this changes the comment's own markup objects in place by
                    // turning null text into an empty string. The change stays on those objects
                    // after serialization returns.
                    if (debug)
                    {
                        foreach (vim.SMarker.Markup p in markups)
                        {
                            if (p.text_data != null)
                            {
                                if (p.text_data.text == null)
                                {
                                    // old text markups will have null text,
                                    // and we need to be able to compare them.
                                    p.text_data.text = string.Empty;
                                }
                            }
                        }
                    }

                    // The markup list is written through JsonMapper, so each Markup becomes a
                    // nested JSON object.
                    w.WritePropertyName("markup");
                    LitJson.JsonMapper.ToJson(markups, w);
                    // background is skipped when sub_markups is null or empty, but backgroundType
                    // below is written in every case.
                    if (!string.IsNullOrEmpty(c.sub_markups))
                    {
                        w.WritePropertyName("background");
                        w.Write(c.sub_markups);
                    }
                    w.WritePropertyName("backgroundType");
                    w.Write(c.sub_markups_type);
                    break;
                // Differences comments write type "diff" and then a nested "diff" object. That
                // object holds one entry per field whose bit is set in c.differences, and the
                // entries appear in the order of the blocks below.
                case vim.SMarker.Comment.CommentType.Differences:
                    LitJson.JsonMapper.ToJson("diff", w);
                    w.WritePropertyName("diff");
                    w.WriteObjectStart();

                    // For reporter, null values on either side become "", so both old and new are
                    // always present as strings.
                    if ((c.differences & vim.Marker.Field.Reporter) != 0)
                    {
                        w.WritePropertyName("reporter");
                        w.WriteObjectStart();
                        w.WritePropertyName("old");
                        w.Write(c.prev_marker.reporter ?? "");
                        w.WritePropertyName("new");
                        w.Write(c.new_marker.reporter ?? "");
                        w.WriteObjectEnd();
                    }

                    // Title follows the same rule as reporter: null becomes "" so old and new are
                    // always written.
                    if ((c.differences & vim.Marker.Field.Title) != 0)
                    {
                        w.WritePropertyName("title");
                        w.WriteObjectStart();
                        w.WritePropertyName("old");
                        w.Write(c.prev_marker.title ?? "");
                        w.WritePropertyName("new");
                        w.Write(c.new_marker.title ?? "");
                        w.WriteObjectEnd();
                    }

                    // The CustomStatus bit produces two entries. customStatus holds the old and
                    // new status GUIDs as strings, plus force when importing. statusAuto holds
                    // both status_auto values, written by toJsonStatusAuto.
                    if ((c.differences & vim.Marker.Field.CustomStatus) != 0)
                    {
                        w.WritePropertyName("customStatus");
                        w.WriteObjectStart();
                        w.WritePropertyName("old");
                        w.Write(c.prev_marker.custom_status_GUID.ToString());
                        w.WritePropertyName("new");
                        w.Write(c.new_marker.custom_status_GUID.ToString());
                        // force is written only on import, as the number 1.
                        if (import)
                        {
                            w.WritePropertyName("force");
                            w.Write(1);
                        }
                        w.WriteObjectEnd();

                        w.WritePropertyName("statusAuto");
                        w.WriteObjectStart();
                        w.WritePropertyName("old");
                        toJsonStatusAuto(c.prev_marker.status_auto, w);
                        w.WritePropertyName("new");
                        toJsonStatusAuto(c.new_marker.status_auto, w);
                        w.WriteObjectEnd();
                    }


                    // The custom type diff mirrors custom status: GUID strings plus force on
                    // import, but with no companion entry.
                    if ((c.differences & vim.Marker.Field.CustomType) != 0)
                    {
                        w.WritePropertyName("customType");
                        w.WriteObjectStart();
                        w.WritePropertyName("old");
                        w.Write(c.prev_marker.custom_type_GUID.ToString());
                        w.WritePropertyName("new");
                        w.Write(c.new_marker.custom_type_GUID.ToString());
                        if (import)
                        {
                            w.WritePropertyName("force");
                            w.Write(1);
                        }
                        w.WriteObjectEnd();
                    }


                    // Priority values go through another toJson overload in this class rather than
                    // through JsonMapper.
                    if ((c.differences & vim.Marker.Field.Priority) != 0)
                    {
                        w.WritePropertyName("priority");
                        w.WriteObjectStart();
                        w.WritePropertyName("old");
                        toJson(c.prev_marker.priority, w);
                        w.WritePropertyName("new");
                        toJson(c.new_marker.priority, w);
                        w.WriteObjectEnd();
                    }

                    // The assigned field is written under the key "assignee", with null becoming
                    // "" on both sides.
                    if ((c.differences & vim.Marker.Field.Assigned) != 0)
                    {
                        w.WritePropertyName("assignee");
                        w.WriteObjectStart();
                        w.WritePropertyName("old");
                        w.Write(c.prev_marker.assigned ?? "");
                        w.WritePropertyName("new");
                        w.Write(c.new_marker.assigned ?? "");
                        w.WriteObjectEnd();
                    }

                    // A null watchers list is written as empty_array, so old and new are always
                    // present.
                    if ((c.differences & vim.Marker.Field.Watchers) != 0)
                    {
                        w.WritePropertyName("watchers");
                        w.WriteObjectStart();
                        w.WritePropertyName("old");
                        if (c.prev_marker.watchers != null) LitJson.JsonMapper.ToJson(c.prev_marker.watchers, w);
                        else LitJson.JsonMapper.ToJson(vim.SMarker.empty_array, w);
                        w.WritePropertyName("new");
                        if (c.new_marker.watchers != null) LitJson.JsonMapper.ToJson(c.new_marker.watchers, w);
                        else LitJson.JsonMapper.ToJson(vim.SMarker.empty_array, w);
                        w.WriteObjectEnd();
                    }

                    // Visibility values also go through a toJson overload for their own type.
                    if ((c.differences & vim.Marker.Field.Visibility) != 0)
                    {
                        w.WritePropertyName("visibility");
                        w.WriteObjectStart();
                        w.WritePropertyName("old");
                        toJson(c.prev_marker.visibility, w);
                        w.WritePropertyName("new");
                        toJson(c.new_marker.visibility, w);
                        w.WriteObjectEnd();
                    }

                    // Tags follow the watchers rule: null is written as empty_array.
                    if ((c.differences & vim.Marker.Field.Tags) != 0)
                    {
                        w.WritePropertyName("tags");
                        w.WriteObjectStart();
                        w.WritePropertyName("old");
                        if (c.prev_marker.tags != null) LitJson.JsonMapper.ToJson(c.prev_marker.tags, w);
                        else LitJson.JsonMapper.ToJson(vim.SMarker.empty_array, w);
                        w.WritePropertyName("new");
                        if (c.new_marker.tags != null) LitJson.JsonMapper.ToJson(c.new_marker.tags, w);
                        else LitJson.JsonMapper.ToJson(vim.SMarker.empty_array, w);
                        w.WriteObjectEnd();
                    }

                    // Deadline values are written with a toJson overload for their own type.
                    if ((c.differences & vim.Marker.Field.Deadline) != 0)
                    {
                        w.WritePropertyName("deadline");
                        w.WriteObjectStart();
                        w.WritePropertyName("old");
                        toJson(c.prev_marker.deadline, w);
                        w.WritePropertyName("new");
                        toJson(c.new_marker.deadline, w);
                        w.WriteObjectEnd();
                    }

                    // Unlike most blocks above, a null bind3d side is left out rather than
                    // replaced. A binding that was added shows only "new", and one that was
                    // removed shows only "old".
                    if ((c.differences & vim.Marker.Field.Bind3d) != 0)
                    {
                        w.WritePropertyName("bind3d");
                        w.WriteObjectStart();
                        if (c.prev_marker.bind3d != null)
                        {
                            w.WritePropertyName("old");
                            toJson(c.prev_marker.bind3d, w);

                        }

                        if (c.new_marker.bind3d != null)
                        {
                            w.WritePropertyName("new");
                            toJson(c.new_marker.bind3d, w);
                        }

                        w.WriteObjectEnd();
                    }

                    // diffToJson checks the field bit itself. Its arguments are still evaluated
                    // first, which is why prev_marker and new_marker must exist here.
                    diffToJson(c, vim.Marker.Field.Camera, "camera", c.prev_marker.camera, c.new_marker.camera, w);
                    diffToJson(c, vim.Marker.Field.Snapshot, "snapshot", c.prev_marker.snapshot, c.new_marker.snapshot, w);
                    // This second entry shares the Snapshot bit and records the snapshot's
                    // background type. A null snapshot counts as 0, and since a boxed 0 is not
                    // null, old and new are both written whenever the bit is set.
                    diffToJson(c, vim.Marker.Field.Snapshot, "backgroundType", c.prev_marker.snapshot == null ? 0 : c.prev_marker.snapshot.sub_markups_type, c.new_marker.snapshot == null ? 0 : c.new_marker.snapshot.sub_markups_type, w);
                    
                    // Outside debug, each non-null selection set is serialized through
                    // SelectionStorage, converted to Base64 and wrapped in a Base64Wrap object. A
                    // null side stays null and is omitted by diffToJson. The serialization runs
                    // whether or not the Selections bit is set.
                    if (!debug)
                    {
                        vim.SMarker.Base64Wrap prev_wrap = null;
                        vim.SMarker.Base64Wrap new_wrap = null;
                        if (c.prev_marker.selections != null)
                            prev_wrap = new vim.SMarker.Base64Wrap { protoBase64 = System.Convert.ToBase64String(vim.SMarker.SelectionStorage.SerializeToBytes(new vim.SMarker.SelectionStorage(c.prev_marker.selections, true))) };
                        if (c.new_marker.selections != null)
                            new_wrap = new vim.SMarker.Base64Wrap { protoBase64 = System.Convert.ToBase64String(vim.SMarker.SelectionStorage.SerializeToBytes(new vim.SMarker.SelectionStorage(c.new_marker.selections, true))) };
                        
                        diffToJson(c, vim.Marker.Field.Selections, "selections", prev_wrap, new_wrap, w);
                    }
                    else
                    {
                        // In debug, the raw selection collections are written directly as JSON.
                        diffToJson(c, vim.Marker.Field.Selections, "selections", c.prev_marker.selections, c.new_marker.selections, w);
                    }
                    
                    
                    // Selection names take the same Base64Wrap path as selections, through
                    // SelectionNameStorage.
                    if (!debug)
                    {
                        vim.SMarker.Base64Wrap prev_selection_names_wrap = null;
                        vim.SMarker.Base64Wrap new_selection_names_wrap = null;
                        if (c.prev_marker.selection_names != null)
                            prev_selection_names_wrap = new vim.SMarker.Base64Wrap { protoBase64 = System.Convert.ToBase64String(vim.SMarker.SelectionNameStorage.SerializeToBytes(new vim.SMarker.SelectionNameStorage(c.prev_marker.selection_names, true))) };
                        if (c.new_marker.selection_names != null)
                            new_selection_names_wrap = new vim.SMarker.Base64Wrap { protoBase64 = System.Convert.ToBase64String(vim.SMarker.SelectionNameStorage.SerializeToBytes(new vim.SMarker.SelectionNameStorage(c.new_marker.selection_names, true))) };
                        
                        diffToJson(c, vim.Marker.Field.SelectionNames, "selectionNames", prev_selection_names_wrap, new_selection_names_wrap, w);
                    }
                    else
                    {
                        diffToJson(c, vim.Marker.Field.SelectionNames, "selectionNames", c.prev_marker.selection_names, c.new_marker.selection_names, w);
                    }

                    // Visual operations check the bit before serializing. Unlike the wrapped
                    // fields, they are written as plain Base64 strings rather than Base64Wrap
                    // objects.
                    if ((c.differences & vim.Marker.Field.VisualOperations) != 0)
                    {
                        if (!debug)
                        {
                            string prev_wrap = null;
                            string new_wrap = null;
                            if (c.prev_marker.visual_operations != null)
                                prev_wrap = System.Convert.ToBase64String(vim.SMarker.VisualOperations.SerializeToBytes(c.prev_marker.visual_operations));
                            if (c.new_marker.visual_operations != null)
                                new_wrap = System.Convert.ToBase64String(vim.SMarker.VisualOperations.SerializeToBytes(c.new_marker.visual_operations));
                            
                            diffToJson(c, vim.Marker.Field.VisualOperations, "visualOperations", prev_wrap, new_wrap, w);
                        }
                        else
                        {
                            diffToJson(c, vim.Marker.Field.VisualOperations, "visualOperations", c.prev_marker.visual_operations, c.new_marker.visual_operations, w);
                        }
                    }

                    // Section cuts, sheet and compare sheet are written through JsonMapper as they
                    // are, in both modes.
                    diffToJson(c, vim.Marker.Field.Sectioncuts, "sectioncuts", c.prev_marker.sectioncuts, c.new_marker.sectioncuts, w);
                    diffToJson(c, vim.Marker.Field.Sheet, "sheet", c.prev_marker.sheet, c.new_marker.sheet, w);
                    diffToJson(c, vim.Marker.Field.CompareSheet, "compareSheet", c.prev_marker.compare_sheet, c.new_marker.compare_sheet, w);
                    
                    
                    // Clashes are wrapped through ClashStorage and written under the key
                    // "clashes".
                    if (!debug)
                    {
                        vim.SMarker.Base64Wrap prev_wrap = null;
                        vim.SMarker.Base64Wrap new_wrap = null;
                        if (c.prev_marker.clash != null)
                            prev_wrap = new vim.SMarker.Base64Wrap { protoBase64 = System.Convert.ToBase64String(vim.SMarker.ClashStorage.SerializeToBytes(new vim.SMarker.ClashStorage(c.prev_marker.clash, true))) };
                        if (c.new_marker.clash != null)
                            new_wrap = new vim.SMarker.Base64Wrap { protoBase64 = System.Convert.ToBase64String(vim.SMarker.ClashStorage.SerializeToBytes(new vim.SMarker.ClashStorage(c.new_marker.clash, true))) };
                        
                        diffToJson(c, vim.Marker.Field.Clash, "clashes", prev_wrap, new_wrap, w);
                    }
                    else
                    {
                        diffToJson(c, vim.Marker.Field.Clash, "clashes", c.prev_marker.clash, c.new_marker.clash, w);
                    }
                    
                    
                    // Clashes of the rclash kind are wrapped through RClashStorage and written
                    // under "rClashes".
                    if (!debug)
                    {
                        vim.SMarker.Base64Wrap prev_wrap = null;
                        vim.SMarker.Base64Wrap new_wrap = null;
                        if (c.prev_marker.rclash != null)
                            prev_wrap = new vim.SMarker.Base64Wrap { protoBase64 = System.Convert.ToBase64String(vim.SMarker.RClashStorage.SerializeToBytes(new vim.SMarker.RClashStorage(c.prev_marker.rclash, true))) };
                        if (c.new_marker.rclash != null)
                            new_wrap = new vim.SMarker.Base64Wrap { protoBase64 = System.Convert.ToBase64String(vim.SMarker.RClashStorage.SerializeToBytes(new vim.SMarker.RClashStorage(c.new_marker.rclash, true))) };
                        
                        diffToJson(c, vim.Marker.Field.RClash, "rClashes", prev_wrap, new_wrap, w);
                    }
                    else
                    {
                        diffToJson(c, vim.Marker.Field.RClash, "rClashes", c.prev_marker.rclash, c.new_marker.rclash, w);
                    }

                    // Visibility selections are serialized directly with
                    // VisSelect.SerializeToBytes, with no storage wrapper object, and then put in
                    // a Base64Wrap.
                    if (!debug)
                    {
                        vim.SMarker.Base64Wrap prev_wrap = null;
                        vim.SMarker.Base64Wrap new_wrap = null;
                        if (c.prev_marker.vis_select != null)
                            prev_wrap = new vim.SMarker.Base64Wrap { protoBase64 = System.Convert.ToBase64String(vim.SMarker.VisSelect.SerializeToBytes(c.prev_marker.vis_select)) };
                        if (c.new_marker.vis_select != null)
                            new_wrap = new vim.SMarker.Base64Wrap { protoBase64 = System.Convert.ToBase64String(vim.SMarker.VisSelect.SerializeToBytes(c.new_marker.vis_select)) };
                        
                        diffToJson(c, vim.Marker.Field.VisSelect, "visibilitySelection", prev_wrap, new_wrap, w);
                    }
                    else
                    {
                        diffToJson(c, vim.Marker.Field.VisSelect, "visibilitySelection", c.prev_marker.vis_select, c.new_marker.vis_select, w);
                    }
                    
                    // Color selections follow the same direct serialize-and-wrap pattern as
                    // visibility selections.
                    if (!debug)
                    {
                        vim.SMarker.Base64Wrap prev_wrap = null;
                        vim.SMarker.Base64Wrap new_wrap = null;
                        if (c.prev_marker.color_select != null)
                            prev_wrap = new vim.SMarker.Base64Wrap { protoBase64 = System.Convert.ToBase64String(vim.SMarker.ColorSelect.SerializeToBytes(c.prev_marker.color_select)) };
                        if (c.new_marker.color_select != null)
                            new_wrap = new vim.SMarker.Base64Wrap { protoBase64 = System.Convert.ToBase64String(vim.SMarker.ColorSelect.SerializeToBytes(c.new_marker.color_select)) };
                        
                        diffToJson(c, vim.Marker.Field.ColorSelect, "colorSelection", prev_wrap, new_wrap, w);
                    }
                    else
                    {
                        diffToJson(c, vim.Marker.Field.ColorSelect, "colorSelection", c.prev_marker.color_select, c.new_marker.color_select, w);
                    }

                    
                    // Phase selections follow the same direct serialize-and-wrap pattern.
                    if (!debug)
                    {
                        vim.SMarker.Base64Wrap prev_wrap = null;
                        vim.SMarker.Base64Wrap new_wrap = null;
                        if (c.prev_marker.phase_select != null)
                            prev_wrap = new vim.SMarker.Base64Wrap { protoBase64 = System.Convert.ToBase64String(vim.SMarker.PhaseSelect.SerializeToBytes(c.prev_marker.phase_select)) };
                        if (c.new_marker.phase_select != null)
                            new_wrap = new vim.SMarker.Base64Wrap { protoBase64 = System.Convert.ToBase64String(vim.SMarker.PhaseSelect.SerializeToBytes(c.new_marker.phase_select)) };
                        
                        diffToJson(c, vim.Marker.Field.PhaseSelect, "phaseSelection", prev_wrap, new_wrap, w);
                    }
                    else
                    {
                        diffToJson(c, vim.Marker.Field.PhaseSelect, "phaseSelection", c.prev_marker.phase_select, c.new_marker.phase_select, w);
                    }

                    // Internal properties check the bit first and, outside debug, are written as
                    // plain Base64 strings, like visual operations.
                    if ((c.differences & vim.Marker.Field.InternalProperties) != 0)
                    {
                        if (!debug)
                        {
                            string prev_wrap = null;
                            string new_wrap = null;
                            if (c.prev_marker.internal_properties != null)
                                prev_wrap = System.Convert.ToBase64String(vim.SMarker.InternalProperties.SerializeToBytes(c.prev_marker.internal_properties));
                            if (c.new_marker.internal_properties != null)
                                new_wrap = System.Convert.ToBase64String(vim.SMarker.InternalProperties.SerializeToBytes(c.new_marker.internal_properties));
                            
                            diffToJson(c, vim.Marker.Field.InternalProperties, "internalProperties", prev_wrap, new_wrap, w);
                        }
                        else
                        {
                            diffToJson(c, vim.Marker.Field.InternalProperties, "internalProperties", c.prev_marker.internal_properties, c.new_marker.internal_properties, w);
                        }
                    }

                    // Stamp color values are written as they are, with no null substitution.
                    if ((c.differences & vim.Marker.Field.StampColor) != 0)
                    {
                        w.WritePropertyName("stampColor");
                        w.WriteObjectStart();
                        w.WritePropertyName("old");
                        w.Write(c.prev_marker.stamp_color);
                        w.WritePropertyName("new");
                        w.Write(c.new_marker.stamp_color);
                        w.WriteObjectEnd();
                    }

                    // A null stamp abbreviation becomes "" on either side.
                    if ((c.differences & vim.Marker.Field.StampAbbr) != 0)
                    {
                        w.WritePropertyName("stampAbbr");
                        w.WriteObjectStart();
                        w.WritePropertyName("old");
                        w.Write(c.prev_marker.stamp_abbr ?? "");
                        w.WritePropertyName("new");
                        w.Write(c.new_marker.stamp_abbr ?? "");
                        w.WriteObjectEnd();
                    }

                    // Stamp scale values are written as they are.
                    if ((c.differences & vim.Marker.Field.StampScale) != 0)
                    {
                        w.WritePropertyName("stampScale");
                        w.WriteObjectStart();
                        w.WritePropertyName("old");
                        w.Write(c.prev_marker.stamp_scale);
                        w.WritePropertyName("new");
                        w.Write(c.new_marker.stamp_scale);
                        w.WriteObjectEnd();
                    }

                    
                    // pin is written through JsonMapper in both modes.
                    diffToJson(c, vim.Marker.Field.Pin, "pin", c.prev_marker.pin, c.new_marker.pin, w);
                    // We don't export it yet
                    if (debug)
                    {
                        // The procore diff appears only in debug output.
                        diffToJson(c, vim.Marker.Field.Procore, "procore", c.prev_marker.procore, c.new_marker.procore, w);
                    }

                    // A null cde_links, or one with null items, becomes an empty list. Both old
                    // and new are therefore always non-null and always written when the bit is
                    // set, unlike most diffToJson fields.
                    diffToJson(c, vim.Marker.Field.CDELinks, "cdeLinks", (c.prev_marker.cde_links == null || c.prev_marker.cde_links.items == null ? new System.Collections.Generic.List<vim.SMarker.CDELinkWrap>() : vim.SMarker.CDELinkWrap.toWrap(c.prev_marker.cde_links.items)),
                        (c.new_marker.cde_links == null || c.new_marker.cde_links.items == null ? new System.Collections.Generic.List<vim.SMarker.CDELinkWrap>() : vim.SMarker.CDELinkWrap.toWrap(c.new_marker.cde_links.items)), w);

                   
                    
                    // Prop is written under "positionProperties", as a plain Base64 string outside
                    // debug and as raw JSON in debug.
                    if ((c.differences & vim.Marker.Field.Prop) != 0)
                    {
                        if (!debug)
                        {
                            string prev_wrap = null;
                            string new_wrap = null;
                            if (c.prev_marker.prop != null)
                                prev_wrap = System.Convert.ToBase64String(vim.SMarker.Prop.SerializeToBytes(c.prev_marker.prop));
                            if (c.new_marker.prop != null)
                                new_wrap = System.Convert.ToBase64String(vim.SMarker.Prop.SerializeToBytes(c.new_marker.prop));
                            
                            diffToJson(c, vim.Marker.Field.Prop, "positionProperties", prev_wrap, new_wrap, w);
                        }
                        else
                        {
                            diffToJson(c, vim.Marker.Field.Prop, "positionProperties", c.prev_marker.prop, c.new_marker.prop, w);
                        }
                    }

                    // The default sheet is written through JsonMapper in both modes.
                    diffToJson(c, vim.Marker.Field.DefaultSheet, "defaultSheet", c.prev_marker.default_sheet, c.new_marker.default_sheet, w);
                    
                    // Closes the nested "diff" object. The outer comment object is closed after
                    // the switch.
                    w.WriteObjectEnd();

                    break;
            }

            // Closes the comment object opened at the start, for every comment type.
            w.WriteObjectEnd();
        }

        /// <summary>
        /// Writes key: {old, new} only when the field's bit is set in c.differences, and writes
        /// nothing otherwise. A null side is omitted, so two nulls give an empty object. Values go
        /// through JsonMapper, so a string becomes a JSON string and a Base64Wrap becomes an
        /// object. For example, prev null and new "abc" produce "key": {"new": "abc"}.
        /// </summary>
        private static void diffToJson(vim.SMarker.Comment c, vim.Marker.Field field, string key, System.Object prev_, System.Object new_, LitJson.JsonWriter w)
        {
            if ((c.differences & field) != 0)
            {
                w.WritePropertyName(key);
                w.WriteObjectStart();
                if (prev_ != null)
                {
                    w.WritePropertyName("old");
                    LitJson.JsonMapper.ToJson(prev_, w);
                }
                if (new_ != null)
                {
                    w.WritePropertyName("new");
                    LitJson.JsonMapper.ToJson(new_, w);
                }
                w.WriteObjectEnd();
            }
        }

        /// <summary>
        /// Builds permissions from a System.Text.Json object, starting from SPermissions.Default,
        /// so keys that are absent keep their default. Keys in _userPermissionsIgnoredList are
        /// skipped silently, while unknown keys and values that are not integers are logged and
        /// skipped. EnumerateObject throws if the element is not a JSON object. If a key appears
        /// twice, the later value overwrites the earlier one.
        /// </summary>
        public static SPermissions ParsePermissions(System.Text.Json.JsonElement jsonElement)
        {
            SPermissions p = SPermissions.Default;
            foreach (var child in jsonElement.EnumerateObject())
            {
                if (_userPermissionsIgnoredList.Contains(child.Name))
                {
                    continue;
                }

                // The mapping translates a JSON key into the marker operation whose slot in ops
                // receives the permission.
                if (!_userPermissionsToMarkerOpMapping.TryGetValue(child.Name, out var op))
                {
                    amazon.lib.Log.Write("ParsePermission: unknown key: " + child.Name);
                    continue;
                }

                // Strings, booleans and nulls are not numbers, and TryGetInt32 fails for fractions
                // and numbers outside the Int32 range. For example, 1.5 or "1" leave that operation
                // at its default.
                if (child.Value.ValueKind != System.Text.Json.JsonValueKind.Number || !child.Value.TryGetInt32(out var value))
                {
                    amazon.lib.Log.Write($"ParsePermission: {child.Name} not supported kind: {child.Value.ValueKind}");
                    continue;
                }
                // The operation enum is cast to int and used as an index into ops.
                // SPermission.From converts the raw integer.
                p.ops[(int)op] = SPermission.From(value);
            }
            // email is always overwritten with the current user's address, whatever the JSON
            // contained.
            p.email = UserInfo.CurrentUserEMail;
            return p;
        }

        /// <summary>
        /// Updates an existing SPermissions from LitJson data by walking the mapping rather than
        /// the JSON. Unknown keys in the JSON are therefore ignored without logging, and the
        /// ignored list is not consulted. A key that is missing, or for which TryGetValue does not
        /// produce an int, leaves that operation unchanged. A null json changes nothing.
        /// </summary>
        public static void PermissionsFromJson(LitJson.JsonData json, SPermissions p)
        {
            if (json == null)
                return;
            foreach (var mapping in _userPermissionsToMarkerOpMapping)
            {
                string key = mapping.Key;
                var op = mapping.Value;
                int permission_value;
                if (json.TryGetValue(key, out permission_value))
                    p.ops[(int)op] = SPermission.From(permission_value);
            }
        }

        /// <summary>
        /// Reads the "timestamp" string and parses it with the invariant culture. A missing key, a
        /// null value or a parse failure all yield DateTime.MinValue with no error, since the catch
        /// swallows the exception.
        /// </summary>
        private static System.DateTime timestampFromJson(LitJson.JsonData json)
        {
            System.DateTime nc = System.DateTime.MinValue;
            string created;
            if (json.TryGetValue("timestamp", out created) && created != null)
            {
                try
                {
                    nc = System.DateTime.Parse((string)created, System.Globalization.DateTimeFormatInfo.InvariantInfo);
                    // A parsed value equal to dateZero is turned into MinValue. toJson then treats
                    // it like a missing date and does not write "created".
                    if (nc == dateZero)
                        nc = System.DateTime.MinValue;
                }
                catch { }
            }

            return nc;
        }

        /// <summary>
        /// Maps a status string to StatusEnum. The match is case-sensitive, so "Closed", an unknown
        /// string or null all fall through to Open, as does "open" itself.
        /// </summary>
        internal static SMarker.StatusEnum toStatusEnum(string svalue)
        {
            switch (svalue)
            {
                case "in_progress": return SMarker.StatusEnum.InProgress;
                case "closed": return SMarker.StatusEnum.Closed;
                case "solved": return SMarker.StatusEnum.Solved;
                case "deleted": return SMarker.StatusEnum.Deleted;
                default:
                    break;
            }
            return SMarker.StatusEnum.Open;
        }

        /// <summary>
        /// Maps a priority string to PriorityEnum. Matching is case-sensitive, and any unmatched
        /// value, including null, returns None, the same as "none".
        /// </summary>
        internal static SMarker.PriorityEnum toPriorityEnum(string svalue)
        {
            switch (svalue)
            {
                case "none": return SMarker.PriorityEnum.None;
                case "trivial": return SMarker.PriorityEnum.Trivial;
                case "minor": return SMarker.PriorityEnum.Minor;
                case "major": return SMarker.PriorityEnum.Major;
                case "critical": return SMarker.PriorityEnum.Critical;
                case "blocker": return SMarker.PriorityEnum.Blocker;
                default:
                    break;
            }
            return SMarker.PriorityEnum.None;
        }
    }
}
