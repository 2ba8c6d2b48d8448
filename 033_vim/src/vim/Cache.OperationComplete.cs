// Written for the build: members MarkerAPI.Cache.OperationComplete (Cache.cs) uses that nothing in
// the tree declares: the local hidden flag and last status comment of a marker body, the snapshot a
// status comment carries, the parts of a snapshot the File_Delete_* answers drop, the status-comment
// permalink and the custom registry update after an operation.
using System.Collections.Generic;
using SQLite;

namespace vim
{
    public partial class SMarker
    {
        // Set by Hide/Unhide answers; held with the body in memory.
        public bool hidden;
        // Newest Status comment of the body, once the server has given it a snapshot.
        public Comment last_status_comment;

        public partial class Comment
        {
            // The marker snapshot a Status comment points at.
            public Snapshot snapshot;
        }

        public partial class Snapshot
        {
            public class Image
            {
                public bool canDelete;
            }
            // Image file of the snapshot; File_Delete_Image drops it when canDelete.
            public Image image;
            // Issue parameters file of the snapshot; File_Delete_LCF drops it.
            public byte[] issue_params;

            /// <summary>
            /// File_Delete_Marker: the snapshot files are gone, so links, name and data are dropped.
            /// </summary>
            public void clear()
            {
                links = default(LinksStruct);
                filename = null;
                buffer_original = null;
                buffer_small = null;
                data_original = null;
                data_small = null;
                data_path_original = null;
                data_mime_type = null;
                image = null;
                issue_params = null;
            }
        }
    }

    public partial class Marker
    {
        /// <summary>
        /// Points the newest Status comment of the body at the body's current snapshot, so the
        /// comment keeps the image the status was set on.
        /// </summary>
        public static void makePermalinkForStatusComment(SMarker s)
        {
            if (s == null || s.snapshot == null || s.comments == null) return;
            SMarker.Comment last = null;
            foreach (SMarker.Comment c in s.comments)
                if (c != null && c.type == SMarker.Comment.CommentType.Status && (last == null || c.created >= last.created)) last = c;
            if (last == null) return;
            last.snapshot = s.snapshot;
            s.last_status_comment = last;
        }
    }

    public partial class MarkerAPI
    {
        public partial class CustomAPI
        {
            /// <summary>
            /// Folds the statuses, workflows and types a finished operation returned into the
            /// registry; they replace entries with the same GUID or name.
            /// </summary>
            internal void OperationDone(SQLiteConnection dbc, SMarkerOperation op)
            {
                if (op.out_statuses == null && op.out_workflows == null && op.out_types == null) return;
                SCustom custom = create();
                if (op.out_statuses != null) custom.statuses.AddRange(op.out_statuses);
                if (op.out_workflows != null) custom.workflows.AddRange(op.out_workflows);
                if (op.out_types != null) custom.types.AddRange(op.out_types);
                Fill(IsWorkflowEnabled, custom);
            }
        }
    }
}
