/*
 * Reads document-part and document-content rows for a project revision and maps each row to a
 * Responce. Most methods use the given revision, or currentProjectRev when none is passed. They
 * ask selectSliceDPCName or selectSliceDCName for the table to read, then run SQL inside
 * query_try. In that SQL an inner grouped query finds, for each document part, the highest
 * pr.number + pr.branch_type among the revisions it can see, and the outer query keeps only the
 * content rows with that score. Part rows are flagged isPart before they are returned, and two
 * methods also pass their result to readLocation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ralveto.db;

namespace ralveto {
    public partial class Project : IDisposable {

        /// <summary>
        /// Returns the document's content rows of the given type that belong to exactly the current
        /// revision, with no search through earlier revisions, read from the table named by
        /// selectSliceDCName. The rows are not flagged isPart.
        /// </summary>
        protected List<Responce> queryDocumentContent(Int32 doc_id, ralveto.db.DocumentContentType type) {
			return query_try((dbc) => {
				// Reads currentProjectRev once into a local so that the table lookup and the id
				// bound below use the same revision object.
				ralveto.db.ProjectRev projectRev = currentProjectRev;
				// The table name is joined into the SQL text rather than bound as a parameter, so
				// it must be a plain table name.
				string sliceDC_table_name = selectSliceDCName(dbc, projectRev);
				// The three placeholders take doc_id, projectRev.id and type in that order. The
				// reported number is number + branch_type, the same score the part queries use.
				return dbc.Query<Responce>("SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, dc.id AS content_id, dc.loc_id as loc_id " +
					"FROM " + sliceDC_table_name + " dc " +
					"INNER JOIN Document d ON dc.document_id == d.id " +
					"INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id " +
					"WHERE d.id == ? AND pr.id == ? AND dc.type == ?", doc_id, projectRev.id, type);
			});
		}
        /// <summary>
        /// Returns the newest visible path content of every part of the given type that belongs to
        /// document doc_id, together with its Location text and the author and creation time of the
        /// revision that created the part.
        /// </summary>
        private List<Responce> queryDocumentPartsExistPathByDocId(Int32 doc_id, ralveto.db.DocumentPartType part_type, ralveto.db.ProjectRev projectRev = null) {
            return query_try((dbc) => {
                // Falls back to currentProjectRev. If that is also null, the lambda returns null
                // before any SQL runs. This pattern repeats in every method below that takes an
                // optional revision.
                if (projectRev == null)
                    projectRev = currentProjectRev; if (projectRev == null) return null;
                // Resolved on each call from the connection and the revision, so different
                // revisions may read different tables.
                var selDPC = selectSliceDPCName(dbc, projectRev);
                // The inner query groups by part and takes max(number + branch_type) over the
                // visible revisions. A revision is visible when its number is at most
                // projectRev.number and either its branch_type is at most
                // query_branch_type(projectRev) or it is projectRev itself. For example, if a part
                // has path rows from revisions scoring 3 and 6, maxres holds 6 and only the row
                // scoring 6 survives the outer filter. The outer WHERE repeats the inner filters,
                // so the six arguments are bound twice, in the same order as the placeholders.
                var result = dbc.Query<Responce>(
                    "SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, prc.author AS author, prc.created AS created, " +    //document content
                    "d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, " +
                    "dp.id AS part_id, dp.uuid AS part_uuid, dp.external_uuid as part_external_uuid, dpc.id AS content_id, dpc.loc_id AS loc_id, l.location AS location, dpc.sub_type AS sub_type " +  //document part content
                    "FROM " + selDPC + " dpc, " +
                    "(SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id FROM " + selDPC + " Tdpc " +
                    "INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
                    "INNER JOIN Document Td ON Tdp.document_id == Td.id " +
                    "INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
                    "WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? " +
                    "AND Tdp.type == ? AND Tdpc.type == ? AND Td.id == ? " +
                    "GROUP BY Tdp.id) maxres " +
                    "INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +      //document part
                    "INNER JOIN Document d ON dp.document_id == d.id " +        //document common
                    "INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
                    "INNER JOIN Location l ON dpc.loc_id == l.id " +
                    "INNER JOIN ProjectRev prc ON dp.created_project_revision_id == prc.id " +
                    "WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? " +
                    "AND dp.type == ? AND dpc.type == ? AND d.id == ? AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id",
                    query_branch_type(projectRev), projectRev.id, projectRev.number, part_type, ralveto.db.DocumentContentType.path, doc_id,
                    query_branch_type(projectRev), projectRev.id, projectRev.number, part_type, ralveto.db.DocumentContentType.path, doc_id);
                // Marks each returned row as a part row. The guard covers a null result from the
                // query.
                if (result != null) foreach (var res in result) { res.isPart = true; }
                // Rows whose loc_id has no matching Location row have already been dropped by the
                // inner join.
                return result;
            });
        }
        /// <summary>
        /// Same as the by-document variant but for all documents. It returns the newest visible
        /// path content of every part of part_type whose loc_id matches a row in Location.
        /// </summary>
        private List<Responce> queryDocumentPartsExistPath(ralveto.db.DocumentPartType part_type, ralveto.db.ProjectRev projectRev = null) {
			return query_try((dbc) => {
				if (projectRev == null)
					projectRev = currentProjectRev; if (projectRev == null) return null;
				var selDPC = selectSliceDPCName(dbc, projectRev);
				// The inner query has no Document join here because there is no document filter.
				// The five arguments are bound once for the grouping subquery and once for the
				// outer filter.
				var result = dbc.Query<Responce>(
					"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, prc.author AS author, prc.created AS created, " +	//document content
                    "d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, " +
					"dp.id AS part_id, dp.uuid AS part_uuid, dp.external_uuid as part_external_uuid, dpc.id AS content_id, dpc.loc_id AS loc_id, l.location AS location, dpc.sub_type AS sub_type " +	//document part content
					"FROM " + selDPC + " dpc, " +
					"(SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id FROM " + selDPC + " Tdpc " +
					"INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
					"INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
					"WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? " +
					"AND Tdp.type == ? AND Tdpc.type == ? " +
					"GROUP BY Tdp.id) maxres " +
					"INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +      //document part
					"INNER JOIN Document d ON dp.document_id == d.id " +        //document common
					"INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
					"INNER JOIN Location l ON dpc.loc_id == l.id " +
					"INNER JOIN ProjectRev prc ON dp.created_project_revision_id == prc.id " +
					"WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? " +
					"AND dp.type == ? AND dpc.type == ? AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id",
					query_branch_type(projectRev), projectRev.id, projectRev.number, part_type, ralveto.db.DocumentContentType.path,
					query_branch_type(projectRev), projectRev.id, projectRev.number, part_type, ralveto.db.DocumentContentType.path);
                // Flags the rows as parts. A null result passes through unchanged.
                if (result != null) foreach (var res in result) { res.isPart = true; }
                return result;
			});
		}
		/// <summary>
		/// Returns the parts of part_type whose newest visible path content has loc_id 0. There is
		/// no Location join, so no location text is selected.
		/// </summary>
		private List<Responce> queryDocumentPartsEmptyPath(ralveto.db.DocumentPartType part_type, ralveto.db.ProjectRev projectRev = null) {
			return query_try((dbc) => {
				if (projectRev == null)
					projectRev = currentProjectRev; if (projectRev == null) return null;
				var selDPC = selectSliceDPCName(dbc, projectRev);
				// The loc_id == 0 test sits only in the outer WHERE. The newest row is chosen
				// first, so a part whose latest path has a real location is excluded, even if an
				// older row had loc_id 0.
				var result = dbc.Query<Responce>(
					"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, prc.author AS author, prc.created AS created, " +	//document content
                    "d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, " +
					"dp.id AS part_id, dp.uuid AS part_uuid, dp.external_uuid as part_external_uuid, dpc.id AS content_id, dpc.loc_id AS loc_id, dpc.sub_type AS sub_type " +	//document part content
					"FROM " + selDPC + " dpc, " +
					"(SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id FROM " + selDPC + " Tdpc " +
					"INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
					"INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
					"WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? " +
					"AND Tdp.type == ? AND Tdpc.type == ? " +
					"GROUP BY Tdp.id) maxres " +
					"INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +      //document part
					"INNER JOIN Document d ON dp.document_id == d.id " +        //document common
					"INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
					"INNER JOIN ProjectRev prc ON dp.created_project_revision_id == prc.id " +
					"WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? " +
					"AND dp.type == ? AND dpc.type == ? AND dpc.loc_id == 0 AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id",
					query_branch_type(projectRev), projectRev.id, projectRev.number, part_type, ralveto.db.DocumentContentType.path,
					query_branch_type(projectRev), projectRev.id, projectRev.number, part_type, ralveto.db.DocumentContentType.path);
                // Sets isPart on each row before returning.
                if (result != null) foreach (var res in result) { res.isPart = true; }
                return result;
			});
		}
		/// <summary>
		/// Returns the newest visible path content of every part of part_type whether or not a
		/// location exists. Location text is not selected in SQL and is left to readLocation.
		/// </summary>
		private List<Responce> queryDocumentPartsPath(ralveto.db.DocumentPartType part_type, ralveto.db.ProjectRev projectRev = null) {
			return query_try((dbc) => {
				if (projectRev == null)
					projectRev = currentProjectRev; if (projectRev == null) return null;
				var selDPC = selectSliceDPCName(dbc, projectRev);
				// Same visibility and newest-row selection as the Exist variants, but with no
				// Location join, so rows with loc_id 0 or a missing Location row are kept.
				var result = dbc.Query<Responce>(
					"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, prc.author AS author, prc.created AS created, " +	//document content
                    "d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, " +
					"dp.id AS part_id, dp.uuid AS part_uuid, dp.external_uuid as part_external_uuid, dpc.id AS content_id, dpc.loc_id AS loc_id, dpc.sub_type AS sub_type " +	//document part content
					"FROM " + selDPC + " dpc, " +
					"(SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id FROM " + selDPC + " Tdpc " +
					"INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
					"INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
					"WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? " +
					"AND Tdp.type == ? AND Tdpc.type == ? " +
					"GROUP BY Tdp.id) maxres " +
					"INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +      //document part
					"INNER JOIN Document d ON dp.document_id == d.id " +        //document common
					"INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
					"INNER JOIN ProjectRev prc ON dp.created_project_revision_id == prc.id " +
					"WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? " +
					"AND dp.type == ? AND dpc.type == ? AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id",
					query_branch_type(projectRev), projectRev.id, projectRev.number, part_type, ralveto.db.DocumentContentType.path,
					query_branch_type(projectRev), projectRev.id, projectRev.number, part_type, ralveto.db.DocumentContentType.path);
                // The flag is set before readLocation sees the rows.
                if (result != null) foreach (var res in result) { res.isPart = true; }
                // The method returns whatever readLocation returns for the connection and the
                // list, not the raw query list.
                return readLocation(dbc, result);
			});
		}
		/// <summary>
		/// Like queryDocumentPartsExistPath but for any content_type, and with no author/creation
		/// join. It reports the branch folder and the id of the revision that created each part
		/// instead.
		/// </summary>
		private List<Responce> queryDocumentPartsExistLocation(ralveto.db.DocumentPartType part_type, ralveto.db.DocumentContentType content_type, ralveto.db.ProjectRev projectRev = null) {
			return query_try((dbc) => {
				if (projectRev == null)
					projectRev = currentProjectRev; if (projectRev == null) return null;
				var selDPC = selectSliceDPCName(dbc, projectRev);
				// The "sub_type" text is followed by a string that begins with a space before
				// FROM. Removing either space would join the two words and break the SQL.
				var result = dbc.Query<Responce>(
					"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, " +	//document content
                    "d.id AS id, d.external_uuid AS external_uuid, " +
					"dp.id AS part_id, dp.external_uuid as part_external_uuid, dp.created_project_revision_id AS created_project_revision_id, dpc.id AS content_id, dpc.loc_id AS loc_id, l.location AS location, dpc.sub_type AS sub_type" +	//document part content
					" FROM " + selDPC + " dpc, (SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id FROM " + selDPC + " Tdpc " +
					"INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
					"INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
					"WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? " +
					"AND Tdp.type == ? AND Tdpc.type == ? " +
					"GROUP BY Tdp.id) maxres " +
					"INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +      //document part
					"INNER JOIN Document d ON dp.document_id == d.id " +        //document common
					"INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
					"INNER JOIN Location l ON dpc.loc_id == l.id " +
					"WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? " +
					"AND dp.type == ? AND dpc.type == ? AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id",
					query_branch_type(projectRev), projectRev.id, projectRev.number, part_type, content_type,
					query_branch_type(projectRev), projectRev.id, projectRev.number, part_type, content_type);
                // Flags each row as a part row.
                if (result != null) foreach (var res in result) { res.isPart = true; }
                return result;
			});
		}

		/// <summary>
		/// Returns every part content row of part_type recorded in exactly the given revision. It
		/// reads the DocumentPartContent table directly rather than a slice table and does no
		/// newest-row search. projectRev is required, with no fallback to currentProjectRev.
		/// </summary>
		protected List<Responce> queryDocumentPartsRevision(ralveto.db.DocumentPartType part_type, ralveto.db.ProjectRev projectRev) {
            return query_try((dbc) => {
                // The number here is pr.number alone, unlike the other queries, which report
                // number + branch_type. Rows of every content type are returned.
                var result = dbc.Query<Responce>(
                    "SELECT pr.number AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, " +	//document content
                    "d.id AS id, d.external_uuid AS external_uuid, " +
                    "dp.id AS part_id, dp.external_uuid as part_external_uuid, dp.created_project_revision_id AS created_project_revision_id, dpc.id AS content_id, dpc.loc_id AS loc_id, dpc.sub_type AS sub_type " +	//document part content
                    " FROM DocumentPartContent dpc " +
                    "INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +      //document part
                    "INNER JOIN Document d ON dp.document_id == d.id " +        //document common
                    "INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
                    "WHERE pr.id == ? AND dp.type == ?",
                    projectRev.id, part_type);
                // Marks each row as a part.
                if (result != null) foreach (var res in result) { res.isPart = true; }
                return result;
            });
        }
		/// <summary>
		/// Single-part form of the path lookup. It returns the newest visible path content of
		/// part_id with its location and creator details, or null when no such row exists or no
		/// revision is available.
		/// </summary>
		public Responce queryDocumentPartExistPath(Int32 part_id, ralveto.db.ProjectRev projectRev = null) {
			return query_try((dbc) => {
				if (projectRev == null)
					projectRev = currentProjectRev; if (projectRev == null) return null;
				var selDPC = selectSliceDPCName(dbc, projectRev);
				// The grouping subquery filters on Tdp.id == part_id, so maxres holds at most one
				// row. FirstOrDefault keeps the first outer row and discards any others.
				var result = dbc.Query<Responce>(
					"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, prc.author AS author, prc.created AS created, " +	//document content
                    "d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, " +
					"dp.id AS part_id, dp.uuid AS part_uuid, dp.external_uuid as part_external_uuid, dpc.id AS content_id, dpc.loc_id AS loc_id, l.location AS location, dpc.sub_type AS sub_type " +	//document part content
					"FROM " + selDPC + " dpc, " +
					"(SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id FROM " + selDPC + " Tdpc " +
					"INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
					"INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
					"WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? " +
					"AND Tdp.id == ? AND Tdpc.type == ? " +
					"GROUP BY Tdp.id) maxres " +
					"INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +      //document part
					"INNER JOIN Document d ON dp.document_id == d.id " +        //document common
					"INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
					"INNER JOIN Location l ON dpc.loc_id == l.id " +
					"INNER JOIN ProjectRev prc ON dp.created_project_revision_id == prc.id " +
					"WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? " +
					"AND dp.id == ? AND dpc.type == ? AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id",
					query_branch_type(projectRev), projectRev.id, projectRev.number, part_id, ralveto.db.DocumentContentType.path,
					query_branch_type(projectRev), projectRev.id, projectRev.number, part_id, ralveto.db.DocumentContentType.path).
					FirstOrDefault();
                // Only a found row is flagged. A null result is returned as is.
                if (result != null) result.isPart = true;
                return result;
			});
		}

		/// <summary>
		/// Single-part path lookup without the Location join, so it also finds parts whose loc_id
		/// has no Location row. The location is filled in afterwards by readLocation.
		/// </summary>
		public Responce queryDocumentPartPath(Int32 part_id, ralveto.db.ProjectRev projectRev = null) {
			return query_try((dbc) => {
				if (projectRev == null)
					projectRev = currentProjectRev; if (projectRev == null) return null;
				var selDPC = selectSliceDPCName(dbc, projectRev);
				// The argument order is the same as queryDocumentPartExistPath: inner and outer
				// filters each take the branch bound, the revision id, the revision number,
				// part_id and the path content type.
				var result = dbc.Query<Responce>(
					"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, prc.author AS author, prc.created AS created, " +	//document content
                    "d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, " +
					"dp.id AS part_id, dp.uuid AS part_uuid, dp.external_uuid as part_external_uuid, dpc.id AS content_id, dpc.loc_id AS loc_id, dpc.sub_type AS sub_type " +	//document part content
					"FROM " + selDPC + " dpc, " +
					"(SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id FROM " + selDPC + " Tdpc " +
					"INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
					"INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
					"WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? " +
					"AND Tdp.id == ? AND Tdpc.type == ? " +
					"GROUP BY Tdp.id) maxres " +
					"INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +      //document part
					"INNER JOIN Document d ON dp.document_id == d.id " +        //document common
					"INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
					"INNER JOIN ProjectRev prc ON dp.created_project_revision_id == prc.id " +
					"WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? " +
					"AND dp.id == ? AND dpc.type == ? AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id",
					query_branch_type(projectRev), projectRev.id, projectRev.number, part_id, ralveto.db.DocumentContentType.path,
					query_branch_type(projectRev), projectRev.id, projectRev.number, part_id, ralveto.db.DocumentContentType.path).
					FirstOrDefault();
                if (result != null)
                {
                    // The flag is set before readLocation is called on the row.
                    result.isPart = true;
                    // The return value of readLocation is ignored here, so any effect must come
                    // through the Responce object passed in.
                    readLocation(dbc, result);
                }
                return result;
			});
		}

		/// <summary>
		/// Single-part lookup for any content type that requires a Location row. It returns the
		/// branch folder and the creating revision id instead of author and creation time.
		/// </summary>
		public Responce queryDocumentPartExistLocation(Int32 part_id, ralveto.db.DocumentContentType content_type, ralveto.db.ProjectRev projectRev = null) {
			return query_try((dbc) => {
				if (projectRev == null)
					projectRev = currentProjectRev; if (projectRev == null) return null;
				var selDPC = selectSliceDPCName(dbc, projectRev);
				// The grouping subquery is limited to part_id and content_type, so it yields the
				// newest visible score for that one part and type.
				var result = dbc.Query<Responce>(
					"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, " +	//document content
                    "d.id AS id, d.external_uuid AS external_uuid, " +
					"dp.id AS part_id, dp.external_uuid as part_external_uuid, dp.created_project_revision_id AS created_project_revision_id, dpc.id AS content_id, dpc.loc_id AS loc_id, l.location AS location, dpc.sub_type AS sub_type" +	//document part content
					" FROM " + selDPC + " dpc, (SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id FROM " + selDPC + " Tdpc " +
					"INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
					"INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
					"WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? " +
					"AND Tdp.id == ? AND Tdpc.type == ? " +
					"GROUP BY Tdp.id) maxres " +
					"INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +      //document part
					"INNER JOIN Document d ON dp.document_id == d.id " +        //document common
					"INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
					"INNER JOIN Location l ON dpc.loc_id == l.id " +
					"WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? " +
					"AND dp.id == ? AND dpc.type == ? AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id",
					query_branch_type(projectRev), projectRev.id, projectRev.number, part_id, content_type,
					query_branch_type(projectRev), projectRev.id, projectRev.number, part_id, content_type).
					FirstOrDefault();
                if (result != null)
                {
                    result.isPart = true;
                }
                return result;
			});
		}

		/// <summary>
		/// Looks up part_id's newest content of content_type using only revisions with branch_type
		/// 0 and number at most projectRev.number. projectRev.id is not used.
		/// </summary>
		private Responce queryDocumentPartExistLocationFromMainBranch(Int32 part_id, ralveto.db.DocumentContentType content_type, ralveto.db.ProjectRev projectRev = null) {
			return query_try((dbc) => {
				if (projectRev == null)
					projectRev = currentProjectRev; if (projectRev == null) return null;
				var selDPC = selectSliceDPCName(dbc, projectRev);
				// The grouping uses max(number) alone, since branch_type is fixed at 0. For
				// example, with main-branch rows at numbers 2 and 5 and projectRev.number 4,
				// maxres is 2. The selected number column still adds branch_type, which is 0 here,
				// so it equals pr.number.
				var result = dbc.Query<Responce>(
					"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, " +	//document content
                    "d.id AS id, d.external_uuid AS external_uuid, " +
					"dp.id AS part_id, dp.external_uuid as part_external_uuid, dp.created_project_revision_id AS created_project_revision_id, dpc.id AS content_id, dpc.loc_id AS loc_id, l.location AS location, dpc.sub_type AS sub_type" +	//document part content
					" FROM " + selDPC + " dpc, (SELECT max(Tpr.number) AS number, Tdp.id as dp_id FROM " + selDPC + " Tdpc " +
					"INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
					"INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
					"WHERE (Tpr.branch_type == 0) AND Tpr.number <= ? " +
					"AND Tdp.id == ? AND Tdpc.type == ? " +
					"GROUP BY Tdp.id) maxres " +
					"INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +      //document part
					"INNER JOIN Document d ON dp.document_id == d.id " +        //document common
					"INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
					"INNER JOIN Location l ON dpc.loc_id == l.id " +
					"WHERE (pr.branch_type == 0) AND pr.number <= ? " +
					"AND dp.id == ? AND dpc.type == ? AND pr.number = maxres.number AND dp.id = maxres.dp_id",
					projectRev.number, part_id, content_type,
					projectRev.number, part_id, content_type).
					FirstOrDefault();
                // Flags a found row as a part.
                if (result != null)
                {
                    result.isPart = true;
                }
                return result;
			});
		}

		/// <summary>
		/// Returns, for every part of any type, the newest content of content_type among
		/// main-branch revisions up to projectRev.number. Parts with no matching Location row are
		/// left out.
		/// </summary>
		private List<Responce> queryDocumentPartsExistLocationFromMainBranch(ralveto.db.DocumentContentType content_type, ralveto.db.ProjectRev projectRev = null) {
			return query_try((dbc) => {
				if (projectRev == null)
					projectRev = currentProjectRev; if (projectRev == null) return null;
				var selDPC = selectSliceDPCName(dbc, projectRev);
				// No part-type or document filter is applied. Only the revision number and
				// content_type are bound, once for the subquery and once for the outer query.
				var result = dbc.Query<Responce>(
					"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, " +	//document content
                    "d.id AS id, d.external_uuid AS external_uuid, " +
					"dp.id AS part_id, dp.external_uuid as part_external_uuid, dp.created_project_revision_id AS created_project_revision_id, dpc.id AS content_id, dpc.loc_id AS loc_id, l.location AS location, dpc.sub_type AS sub_type" +	//document part content
					" FROM " + selDPC + " dpc, (SELECT max(Tpr.number) AS number, Tdp.id as dp_id FROM " + selDPC + " Tdpc " +
					"INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
					"INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
					"WHERE (Tpr.branch_type == 0) AND Tpr.number <= ? " +
					"AND Tdpc.type == ? " +
					"GROUP BY Tdp.id) maxres " +
					"INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +      //document part
					"INNER JOIN Document d ON dp.document_id == d.id " +        //document common
					"INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
					"INNER JOIN Location l ON dpc.loc_id == l.id " +
					"WHERE (pr.branch_type == 0) AND pr.number <= ? " +
					"AND dpc.type == ? AND pr.number = maxres.number AND dp.id = maxres.dp_id",
					projectRev.number, content_type,
					projectRev.number, content_type);
                // Marks each returned row as a part.
                if (result != null) foreach (var res in result) { res.isPart = true; }
                return result;
			});
		}

		/// <summary>
		/// Main-branch lookup limited to the parts of document doc_id. The subquery joins Document
		/// so that its grouping covers only that document's parts.
		/// </summary>
		private List<Responce> queryDocumentPartsExistLocationFromMainBranchByDocId(Int32 doc_id, ralveto.db.DocumentContentType content_type, ralveto.db.ProjectRev projectRev = null) {
			return query_try((dbc) => {
				if (projectRev == null)
					projectRev = currentProjectRev; if (projectRev == null) return null;
				var selDPC = selectSliceDPCName(dbc, projectRev);
				// Three arguments are bound twice: the revision number, the content type and
				// doc_id, in placeholder order.
				var result = dbc.Query<Responce>(
					"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, " +	//document content
                    "d.id AS id, d.external_uuid AS external_uuid, " +
					"dp.id AS part_id, dp.external_uuid as part_external_uuid, dp.created_project_revision_id AS created_project_revision_id, dpc.id AS content_id, dpc.loc_id AS loc_id, l.location AS location, dpc.sub_type AS sub_type" +	//document part content
					" FROM " + selDPC + " dpc, (SELECT max(Tpr.number) AS number, Tdp.id as dp_id FROM " + selDPC + " Tdpc " +
					"INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
                    "INNER JOIN Document Td ON Tdp.document_id == Td.id " +
					"INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
					"WHERE (Tpr.branch_type == 0) AND Tpr.number <= ? " +
					"AND Tdpc.type == ? AND Td.id == ? " +
					"GROUP BY Tdp.id) maxres " +
					"INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +      //document part
					"INNER JOIN Document d ON dp.document_id == d.id " +        //document common
					"INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
					"INNER JOIN Location l ON dpc.loc_id == l.id " +
					"WHERE (pr.branch_type == 0) AND pr.number <= ? " +
					"AND dpc.type == ? AND d.id == ? AND pr.number = maxres.number AND dp.id = maxres.dp_id",
					projectRev.number, content_type, doc_id,
					projectRev.number, content_type, doc_id);
                // Sets isPart on each row.
                if (result != null) foreach (var res in result) { res.isPart = true; }
                return result;
			});
		}

		/// <summary>
		/// Returns the newest visible content of part_id for each content type other than state, as
		/// one group per type, each with its location and its content type.
		/// </summary>
		private List<Responce> queryDocumentPartContents(Int32 part_id, ralveto.db.ProjectRev projectRev = null) {
			return query_try((dbc) => {
				if (projectRev == null)
					projectRev = currentProjectRev; if (projectRev == null) return null;
				var selDPC = selectSliceDPCName(dbc, projectRev);
				// Grouping by part and content type gives maxres one row per type. The outer query
				// matches on dpc.type == maxres.dpc_type as well, so each type keeps only its own
				// newest row. The excluded state value is formatted into the SQL as an integer
				// rather than bound, which is why only four parameters appear per half.
				var query_str = "SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, " +	//document content
                    "d.id AS id, d.external_uuid AS external_uuid, " +
					"dp.id AS part_id, dp.external_uuid as part_external_uuid, dp.created_project_revision_id AS created_project_revision_id, dpc.id AS content_id, dpc.loc_id AS loc_id, l.location AS location, dpc.type AS content_type, dpc.sub_type AS sub_type" +	//document part content
					" FROM " + selDPC + " dpc, (SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id, Tdpc.type as dpc_type FROM " + selDPC + " Tdpc " +
					"INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
					"INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
					string.Format("WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Tdp.id == ? AND Tdpc.type != {0} ", (int)ralveto.db.DocumentContentType.state) +
					"GROUP BY Tdp.id, Tdpc.type) maxres " +
					"INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +      //document part
					"INNER JOIN Document d ON dp.document_id == d.id " +        //document common
					"INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
					"INNER JOIN Location l ON dpc.loc_id == l.id " +
					string.Format("WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND dp.id == ? AND dpc.type != {0} ", (int)ralveto.db.DocumentContentType.state) +
					"AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id AND dpc.type == maxres.dpc_type";

				// Parameters are bound in order: the branch bound, the revision id, the revision
				// number and part_id, first for the subquery and then for the outer query.
				var result = dbc.Query<Responce>(query_str,
					query_branch_type(projectRev), projectRev.id, projectRev.number, part_id,
					query_branch_type(projectRev), projectRev.id, projectRev.number, part_id);
                // Every returned content row is marked as belonging to a part.
                if (result != null) foreach (var res in result) { res.isPart = true; }
                return result;
			});
		}
	}
}
