// Written from its callers: no file of the tree holds the rows layer of ClouderProject.RightsAndUpdateV6's
// updateStepsV6Async (Prj5_Deserialize*, Prj5_*AddDuplicates, Prj5_UpdateVPModifiedFromContent,
// base64ContentToString, ProjectThumb). Each step gets one page of the server's "data" array (see
// WebPaginatedRequestHandler), turns it into local rows and ClouderProject.RightsAndUpdateV6 writes them with
// INSERT OR REPLACE. The server sends uuids, not local ids, so every row gets the local id of the
// row with the same uuid (a repeated update replaces it) or a fresh id; the references between rows
// (revision, document, document part) are looked up by uuid in the rows the earlier steps stored.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using SQLite;
using ralveto.db;
using amazon.lib.db;
using vim.AppOp;

namespace amazon.lib
{
    internal partial class ClouderProject
    {
        // Last id handed out per table; pages of one step run at the same time, so fresh ids are
        // taken under this lock and never given twice even before the rows are committed.
        readonly Dictionary<string, int> prj5_lastIds = new Dictionary<string, int>();

        int prj5_NewId(SQLiteConnection dbc, string table)
        {
            lock (prj5_lastIds)
            {
                int max = dbc.ExecuteScalar<int>("SELECT ifnull(max(id), 0) FROM \"" + table + "\"");
                prj5_lastIds.TryGetValue(table, out int last);
                int id = Math.Max(max, last) + 1;
                prj5_lastIds[table] = id;
                return id;
            }
        }

        // The local id of the row whose uuid column (in table) holds uuid, or a fresh one.
        int prj5_IdByUuid(SQLiteConnection dbc, string table, string uuid)
        {
            if (!string.IsNullOrEmpty(uuid))
            {
                var ids = dbc.QueryScalars<int>("SELECT id FROM \"" + table + "\" WHERE uuid = ? LIMIT 1", uuid);
                if (ids.Count > 0) return ids[0];
            }
            return prj5_NewId(dbc, table);
        }

        static int prj5_RefByUuid(SQLiteConnection dbc, string table, string uuid)
        {
            if (string.IsNullOrEmpty(uuid)) return 0;
            var ids = dbc.QueryScalars<int>("SELECT id FROM \"" + table + "\" WHERE uuid = ? LIMIT 1", uuid);
            if (ids.Count == 0) throw new InvalidOperationException(table + " " + uuid + " is not stored");
            return ids[0];
        }

        // Runs read inside the project's transaction (joined when the caller holds one) and turns a
        // thrown error into the result.
        (ResultInfo result, List<T> list) prj5_Read<T>(Func<SQLiteConnection, List<T>> read)
        {
            List<T> list = null;
            var result = try_transaction_rollback(dbc =>
            {
                list = read(dbc);
                return ResultInfo.Ok;
            });
            return (result, list ?? new List<T>());
        }

        (ResultInfo res, List<ProjectRev> res_list) Prj5_DeserializeReleases(Context ctx, JsonElement root)
        {
            var (result, list) = prj5_Read(dbc =>
            {
                // The revision step runs first; the thumb table the last step writes is made here
                // when the project db does not have it yet.
                dbc.CreateTable<ProjectThumb>();
                return JsonSerializer.Deserialize(root, ListProjectRevJsonContext.Default.ListProjectRevJson).Select(json =>
                {
                    var row = json.get();
                    // The server lists the main branch only.
                    row.branch_type = ProjectBranchType.PRB_MAIN;
                    row.id = prj5_IdByUuid(dbc, nameof(ProjectRev), row.uuid);
                    return row;
                }).ToList();
            });
            return (result, list);
        }

        (ResultInfo result, List<ContentJson> list) Prj5_DeserializeContent(Context ctx, JsonElement root)
            => prj5_Read(dbc => JsonSerializer.Deserialize(root, ListContentJsonContext.Default.ListContentJson));

        (ResultInfo result, List<ralveto.db.Document> list) Prj5_DeserializeDocuments(Context ctx, JsonElement root)
            => prj5_Read(dbc => JsonSerializer.Deserialize(root, ListDocumentJsonContext.Default.ListDocumentJson).Select(json =>
            {
                var row = json.get();
                row.id = prj5_IdByUuid(dbc, nameof(Document), row.uuid);
                row.created_project_revision_id = prj5_RefByUuid(dbc, nameof(ProjectRev), json.revision_uuid);
                return row;
            }).ToList());

        (ResultInfo result, List<DocumentContentJson> list) Prj5_DeserializeDocumentContents(Context ctx, JsonElement root)
            => prj5_Read(dbc => JsonSerializer.Deserialize(root, ListDocumentContentJsonContext.Default.ListDocumentContentJson));

        (ResultInfo result, List<ralveto.db.DocumentPart> list) Prj5_DeserializeDocumentParts(Context ctx, JsonElement root)
            => prj5_Read(dbc => JsonSerializer.Deserialize(root, ListDocumentPartJsonContext.Default.ListDocumentPartJson).Select(json =>
            {
                var row = json.get();
                row.id = prj5_IdByUuid(dbc, nameof(DocumentPart), row.uuid);
                row.document_id = prj5_RefByUuid(dbc, nameof(Document), json.document_uuid);
                row.created_project_revision_id = prj5_RefByUuid(dbc, nameof(ProjectRev), json.revision_uuid);
                return row;
            }).ToList());

        (ResultInfo result, List<DocumentPartContentJson> list) Prj5_DeserializeDocumentPartContents(Context ctx, JsonElement root)
            => prj5_Read(dbc => JsonSerializer.Deserialize(root, ListDocumentPartContentJsonContext.Default.ListDocumentPartContentJson));

        // A content row goes with its uuid row and, when it has a location, its Location row: the
        // rows a content stands in (as Project.Insert writes them), all keyed by local ids.
        List<object> prj5_WithCompanions(SQLiteConnection dbc, ContentLocation row, string uuidTable, string uuid, byte[] loc, Func<int, object> uuidRow, Func<int> setId)
        {
            var rows = new List<object>(3);
            int id = setId();
            row.loc_id = 0;
            if (loc != null && loc.Length > 0)
            {
                var locIds = dbc.QueryScalars<int>("SELECT loc_id FROM \"" + row.GetType().Name + "\" WHERE id = ? AND loc_id != 0", id);
                var location = new ralveto.db.Location { id = locIds.Count > 0 ? locIds[0] : prj5_NewId(dbc, nameof(ralveto.db.Location)), location = loc };
                row.loc_id = location.id;
                rows.Add(location);
            }
            rows.Add(row);
            rows.Add(uuidRow(id));
            return rows;
        }

        List<object> Prj5_ContentsAddDuplicates(ContentJson[] page)
        {
            var rows = new List<object>();
            try_transaction_rollback(dbc =>
            {
                foreach (var json in page)
                {
                    var row = json.get(out string uuid, out byte[] loc);
                    row.project_revision_id = prj5_RefByUuid(dbc, nameof(ProjectRev), json.revision_uuid);
                    rows.AddRange(prj5_WithCompanions(dbc, row, nameof(ContentUUID), uuid, loc,
                        id => new ContentUUID { id = id, uuid = uuid },
                        () => row.id = prj5_IdByUuid(dbc, nameof(ContentUUID), uuid)));
                }
                return ResultInfo.Ok;
            });
            return rows;
        }

        List<object> Prj5_DocumentContentsAddDuplicates(DocumentContentJson[] page)
        {
            var rows = new List<object>();
            try_transaction_rollback(dbc =>
            {
                foreach (var json in page)
                {
                    var row = json.get(out string uuid, out byte[] loc);
                    row.document_uuid = json.document_uuid;
                    row.document_id = prj5_RefByUuid(dbc, nameof(Document), json.document_uuid);
                    row.project_revision_id = prj5_RefByUuid(dbc, nameof(ProjectRev), json.revision_uuid);
                    rows.AddRange(prj5_WithCompanions(dbc, row, nameof(DocumentContentUUID), uuid, loc,
                        id => new DocumentContentUUID { id = id, uuid = uuid },
                        () => row.id = prj5_IdByUuid(dbc, nameof(DocumentContentUUID), uuid)));
                }
                return ResultInfo.Ok;
            });
            return rows;
        }

        List<object> Prj5_DocumentPartContentsAddDuplicates(DocumentPartContentJson[] page)
        {
            var rows = new List<object>();
            try_transaction_rollback(dbc =>
            {
                foreach (var json in page)
                {
                    var row = json.get(out string uuid, out byte[] loc);
                    row.document_part_uuid = json.document_part_uuid;
                    row.document_part_id = prj5_RefByUuid(dbc, nameof(DocumentPart), json.document_part_uuid);
                    row.project_revision_id = prj5_RefByUuid(dbc, nameof(ProjectRev), json.revision_uuid);
                    rows.AddRange(prj5_WithCompanions(dbc, row, nameof(DocumentPartContentUUID), uuid, loc,
                        id => new DocumentPartContentUUID { id = id, uuid = uuid },
                        () => row.id = prj5_IdByUuid(dbc, nameof(DocumentPartContentUUID), uuid)));
                }
                return ResultInfo.Ok;
            });
            return rows;
        }

        // No viewpoint row of this tree keeps a modification date of its own: the viewpoints' date
        // is the date of the revision that wrote their contents, which the revision rows just
        // stored already carry. Nothing is left to rewrite.
        void Prj5_UpdateVPModifiedFromContent()
        {
        }

        // The server sends the revision's cover images as base64 text; the thumb row keeps them as
        // that text after a check that they decode (bad or missing text gives null).
        static string base64ContentToString(string base64)
        {
            if (string.IsNullOrEmpty(base64)) return null;
            try
            {
                Convert.FromBase64String(base64);
                return base64;
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }

    internal static class Prj5ListSplit
    {
        /// <summary>The list in pages of at most size items (the last one shorter).</summary>
        public static IEnumerable<T[]> Split<T>(this List<T> list, int size = 1000)
        {
            for (int i = 0; i < list.Count; i += size)
                yield return list.GetRange(i, Math.Min(size, list.Count - i)).ToArray();
        }
    }
}

namespace ralveto.db
{
    /// <summary>The cover images of a revision (ClouderProject.RightsAndUpdateV6 writes one row per revision).</summary>
    public class ProjectThumb
    {
        [PrimaryKey]
        public int project_revision_id { get; set; }
        public string thumb { get; set; }
        public string thumb_small { get; set; }
    }
}
