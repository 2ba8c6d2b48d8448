// Written from its caller (ClouderProject.cs commitRevision's undo): no file of the tree holds
// Prj4_AllLocations. It gives the file locations of one revision's rows, read from their Location rows.
using System.Collections.Generic;
using ralveto;
using ralveto.db;
using vim;

namespace amazon.lib
{
    internal partial class ClouderProject
    {
        /// <summary>
        /// Every ItemLocation stored for the content, document content and document part content rows of
        /// rev (the one content's own locations when content is given), from inside the caller's transaction.
        /// branch_uuid names the branch the revision was committed from; only rev's own rows are read.
        /// </summary>
        List<ItemLocation> Prj4_AllLocations(Project.IContent content, ProjectRev rev, string branch_uuid)
        {
            var result = new List<ItemLocation>();
            if (content != null)
            {
                for (int i = 0; i < content.Pathes(); i++)
                    if (content.GetLocation(i) is ItemLocation loc) result.Add(loc);
                return result;
            }
            try_transaction_rollback(dbc =>
            {
                foreach (var table in new[] { nameof(ralveto.db.Content), nameof(DocumentContent), nameof(DocumentPartContent) })
                {
                    var blobs = dbc.QueryScalars<byte[]>(
                        "SELECT l.location FROM \"" + table + "\" c INNER JOIN Location l ON c.loc_id = l.id WHERE c.project_revision_id = ?", rev.id);
                    foreach (var blob in blobs)
                    {
                        if (blob == null || blob.Length == 0) continue;
                        var items = ItemsLocation.Deserialize(blob).items;
                        if (items != null)
                            result.AddRange(items);
                    }
                }
                return ResultInfo.Ok;
            });
            return result;
        }
    }
}
