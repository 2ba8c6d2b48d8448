/*
 * Rebuilds a marker as it stood at a given point in its comment history, converts its camera and
 * section-cut geometry between coordinate frames, and wraps stream or byte-array deserialization.
 * GetState starts from a copy of the current marker and walks the Differences comments from newest
 * back to just after the requested index, restoring each flagged field from the comment's
 * prev_marker. It then takes markups from the last Markups comment at or before that index.
 * ConvertPositioning rewrites camera and sectioncuts in place. The Deserialize overloads create or
 * take an instance and pass it to static overloads that fill it.
 */
#pragma warning disable 0108

namespace vim
{
    public partial class SMarker
    {
        /// <summary>
        /// iComment is a comment index, and -1 means before any comment. For example, with 5
        /// comments and iComment = 2, the changes recorded in comments 4 and 3 are undone and
        /// markups are taken from comments 0 to 2.
        /// </summary>
        public SMarker GetState(int iComment)
        {
            SMarker result = new SMarker();
            result.from(this, false, true);
            // Without comments there is no history to undo, so the copy is returned as is. This
            // return, and the next one, come before the markup reset below.
            if (ReferenceEquals(comments, null) || comments.Count == 0)
                return result;
            // An index at or past the last comment asks for the latest state, so nothing is
            // undone.
            if (iComment >= comments.Count - 1)
                return result;
            // Anything below -1 is treated as -1, so every Differences comment is undone and no
            // Markups comment is applied.
            if (iComment < -1)
                iComment = -1;

            // True when the comment's differences mask and the field flag share a set bit.
            System.Func<Marker.Field, Marker.Field, bool> diff = (x, y) => (x & y) != 0;
            // Going newest to oldest means that when several comments changed one field, the
            // oldest change after iComment is applied last. Its prev_marker value, the value
            // before that change, is therefore the value the field had at iComment.
            for (int i = comments.Count - 1; i > iComment; --i)
            {
                Comment comment = comments[i];
                if (comment.type == Comment.CommentType.Differences)
                {
                    if (diff(comment.differences, Marker.Field.Reporter))
                        result.reporter = comment.prev_marker.reporter;
                    if (diff(comment.differences, Marker.Field.Title))
                        result.title = comment.prev_marker.title;
                    if (diff(comment.differences, Marker.Field.Status))
                    {
                        // Status and CustomStatus both restore status_auto. When both bits are set
                        // the CustomStatus branch writes it last, from the same prev_marker.
                        result.status = comment.prev_marker.status;
                        result.status_auto = comment.prev_marker.status_auto;
                    }
                    if (diff(comment.differences, Marker.Field.CustomStatus))
                    {
                        result.custom_status_GUID = comment.prev_marker.custom_status_GUID;
                        result.status_auto = comment.prev_marker.status_auto;
                    }
                    if (diff(comment.differences, Marker.Field.CustomType))
                        result.custom_type_GUID = comment.prev_marker.custom_type_GUID;
                    if (diff(comment.differences, Marker.Field.Priority))
                        result.priority = comment.prev_marker.priority;
                    if (diff(comment.differences, Marker.Field.Watchers))
                        result.watchers = comment.prev_marker.watchers;
                    if (diff(comment.differences, Marker.Field.Visibility))
                        result.visibility = comment.prev_marker.visibility;
                    if (diff(comment.differences, Marker.Field.Tags))
                        result.tags = comment.prev_marker.tags;
                    if (diff(comment.differences, Marker.Field.Deadline))
                        result.deadline = comment.prev_marker.deadline;
                    if (diff(comment.differences, Marker.Field.Assigned))
                        result.assigned = comment.prev_marker.assigned;
                    if (diff(comment.differences, Marker.Field.Camera))
                        result.camera = comment.prev_marker.camera;
                    if (diff(comment.differences, Marker.Field.Bind3d))
                        result.bind3d = comment.prev_marker.bind3d;
                    if (diff(comment.differences, Marker.Field.Snapshot))
                        result.snapshot = comment.prev_marker.snapshot;
                    if (diff(comment.differences, Marker.Field.Selections))
                        result.selections = comment.prev_marker.selections;
                    if (diff(comment.differences, Marker.Field.SelectionNames))
                        result.selection_names = comment.prev_marker.selection_names;
                    if (diff(comment.differences, Marker.Field.VisualOperations))
                        result.visual_operations = comment.prev_marker.visual_operations;
                    if (diff(comment.differences, Marker.Field.Sectioncuts))
                        result.sectioncuts = comment.prev_marker.sectioncuts;
                    if (diff(comment.differences, Marker.Field.Sheet))
                        result.sheet = comment.prev_marker.sheet;
                    if (diff(comment.differences, Marker.Field.CompareSheet))
                        result.compare_sheet = comment.prev_marker.compare_sheet;
                    if (diff(comment.differences, Marker.Field.Clash))
                        result.clash = comment.prev_marker.clash;
                    if (diff(comment.differences, Marker.Field.RClash))
                        result.rclash = comment.prev_marker.rclash;
                    if (diff(comment.differences, Marker.Field.VisSelect))
                        result.vis_select = comment.prev_marker.vis_select;
                    if (diff(comment.differences, Marker.Field.ColorSelect))
                        result.color_select = comment.prev_marker.color_select;
                    if (diff(comment.differences, Marker.Field.PhaseSelect))
                        result.phase_select = comment.prev_marker.phase_select;
                    if (diff(comment.differences, Marker.Field.InternalProperties))
                        result.internal_properties = comment.prev_marker.internal_properties;
                    if (diff(comment.differences, Marker.Field.StampColor))
                        result.stamp_color = comment.prev_marker.stamp_color;
                    if (diff(comment.differences, Marker.Field.StampAbbr))
                        result.stamp_abbr = comment.prev_marker.stamp_abbr;
                    if (diff(comment.differences, Marker.Field.StampScale))
                        result.stamp_scale = comment.prev_marker.stamp_scale;
                    if (diff(comment.differences, Marker.Field.Pin))
                        result.pin = comment.prev_marker.pin;
                    if (diff(comment.differences, Marker.Field.Procore))
                        result.procore = comment.prev_marker.procore;
                    if (diff(comment.differences, Marker.Field.CDELinks))
                        result.cde_links = comment.prev_marker.cde_links;
                    if (diff(comment.differences, Marker.Field.Prop))
                        result.prop = comment.prev_marker.prop;
                    if (diff(comment.differences, Marker.Field.DefaultSheet))
                        result.default_sheet = comment.prev_marker.default_sheet;
                }
            }
            // Markups are not restored from Differences comments. They are cleared here and set
            // again only from Markups comments, so if none lies at or before iComment, they stay
            // null with an empty GUID.
            result.markups = null;
            result.markups_comment_guid = null;
            result.markups_comment_GUID = System.Guid.Empty;
            // Walks forward so the last Markups comment at or before iComment wins, keeping its
            // markups together with both of its id fields.
            for (int i = 0; i <= iComment; ++i)
            {
                Comment comment = comments[i];
                if (comment.type == Comment.CommentType.Markups)
                {
                    result.markups = comment.markups;
                    result.markups_comment_guid = comment.guid;
                    result.markups_comment_GUID = comment.GUID;
                }
            }

            return result;
        }

        /// <summary>
        /// Creates a fresh instance and lets the static overload fill it from the stream.
        /// </summary>
        public static SMarker Deserialize(System.IO.Stream stream)
        {
            SMarker instance = new SMarker();
            SMarker.Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// fromWorld is passed to every conversion call and selects its direction. A null pl leaves
        /// the marker untouched, and so does a marker with no camera and no section cuts.
        /// </summary>
        public void ConvertPositioning(ProjectLocation pl, bool fromWorld)
        {
            if (pl != null)
            {
                if (camera != null)
                {
                    // Logs the bound camera position before conversion, and the next log shows it
                    // after, so the two can be compared.
                    amazon.lib.Log.Write("markerConvertPositioning fromWorld = {0} : marker campos:[{1}]", fromWorld, LitJson.JsonMapper.ToJson(camera.position_bind));

                    // camera pos
                    camera.position_bind = pl.PointConvert(camera.position_bind, fromWorld);
                    // up and forward are directions and go through VectorConvert, while the
                    // position is a point and goes through PointConvert.
                    camera.up_bind = pl.VectorConvert(camera.up_bind, fromWorld);
                    camera.forward_bind = pl.VectorConvert(camera.forward_bind, fromWorld);
                    amazon.lib.Log.Write("  campos after transform:[{0}]", (object)LitJson.JsonMapper.ToJson(camera.position_bind));

                    // target pos
                    if (camera.exist_target)
                    {
                        // The target is converted only when exist_target marks it as present.
                        camera.target_bind = pl.PointConvert(camera.target_bind, fromWorld);
                    }
                }

                // section cuts
                if (sectioncuts != null)
                {
                    // Builds a new list with its capacity set to the old count. The old list is
                    // replaced instead of being edited.
                    System.Collections.Generic.List<Plane> planes = new System.Collections.Generic.List<Plane>(sectioncuts.Count);

                    foreach (Plane p in sectioncuts)
                    {
                       // Only the bind values are read: the normal is widened to double precision
                       // and dist_bind is taken as the plane distance. The plain normal and dist
                       // are not used as input.
                       Plane3d cut = new Plane3d() { normal = p.normal_bind.ToVector3d(), dist = p.dist_bind };
                        cut = pl.PlaneConvert(cut, fromWorld);
                        // The converted plane is written to both the float fields and the bind
                        // fields, and exist_bind is set to true.
                        Plane ppp = new Plane()
                        {
                            dist = (float)cut.dist,
                            normal = cut.normal.ToVector3(),
                            exist_bind = true,
                            dist_bind = cut.dist,
                            normal_bind = cut.normal.ToVector3(),
                        };
                        planes.Add(ppp);
                    }

                    sectioncuts = planes;
                }
            }
        }

        /// <summary>
        /// Same as Deserialize(Stream), but the static overload reads a length-delimited message.
        /// </summary>
        public static SMarker DeserializeLengthDelimited(System.IO.Stream stream)
        {
            SMarker instance = new SMarker();
            SMarker.DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Passes length to the static overload so it reads that many bytes from the stream into
        /// the new instance.
        /// </summary>
        public static SMarker DeserializeLength(System.IO.Stream stream, int length)
        {
            SMarker instance = new SMarker();
            SMarker.DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// Wraps the buffer in a MemoryStream that is disposed once the static overload has filled
        /// the new instance.
        /// </summary>
        public static SMarker Deserialize(byte[] buffer)
        {
            SMarker instance = new SMarker();
            using (var ms = new System.IO.MemoryStream(buffer))
                SMarker.Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the given instance instead of creating one and returns that same instance.
        /// </summary>
        public static SMarker Deserialize(byte[] buffer, SMarker instance)
        {
            using (var ms = new System.IO.MemoryStream(buffer))
                SMarker.Deserialize(ms, instance);
            return instance;
        }
    }
}
