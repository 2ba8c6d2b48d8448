/*
 * Runs read-only SQLite queries that work out which revision's content, document rows and
 * locations are visible from a given project revision, and also holds small helpers for
 * integer-list preferences. Every query goes through query_try, which holds a lock on the shared
 * connection and turns any exception into a log entry and a null result. Most queries use two
 * levels: a derived table finds, per content type or per document, the highest (or lowest) number
 * + branch_type among revisions visible from a ProjectRev, and the outer query joins back to fetch
 * the row or rows at that key. Visibility uses query_branch_type: a revision qualifies if it is at
 * or below that branch level or is the given revision itself, and its number is not above the
 * given revision's number. When no revision is passed, currentProjectRev is used, and a null
 * current revision yields null. Single content results pass through readLocation before they are
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using amazon.lib;
using System.Linq.Expressions;
using SQLite;
using ralveto.db;
using vim;


namespace ralveto {
public partial class Project : IDisposable {
    /// <summary>
    /// Returns what as_list_ints gives for the entry when getPrefs finds one for key, and
    /// defaultValue only when there is no entry at all, so a stored entry wins whatever its list
    /// holds.
    /// </summary>
    public List<int> GetPrefsListInts(string key, List<int> defaultValue) {
      var item = getPrefs(key);
      if (item != null) return item.as_list_ints;
      return defaultValue;
    }
    
    /// <summary>
    /// Same lookup with null as the fallback, so callers must handle null for a key that was never
    /// stored.
    /// </summary>
    public List<int> GetPrefsListInts(string key) {
      return GetPrefsListInts(key, null);
    }

    /// <summary>
    /// Writing goes through updatePrefs with a setter lambda; creating or saving the entry is left
    /// to updatePrefs.
    /// </summary>
    public void SetPrefsListInts(string key, List<int> value) {
      updatePrefs(key, item => item.as_list_ints = value);
    }

    /// <summary>
    /// Runs func while holding the lock on sqliteConnection, so queries from different threads on
    /// this connection don't interleave. Any exception, whether from SQLite or from code in the
    /// lambda, is logged with its full text and becomes null, so callers cannot tell "not found"
    /// from "failed". The lambda's return type decides whether this overload or the list overload
    /// is used.
    /// </summary>
    private Responce query_try(Func<SQLiteConnection, Responce> func) {
      try {
        lock (sqliteConnection) {
          return func(sqliteConnection);
        }
      } catch (Exception e) {
        Log.Write(e.ToString());
        return null;
      }
    }

    /// <summary>
    /// List counterpart of the overload above, with the same locking and null on any exception;
    /// lambdas returning List&lt;Responce&gt; resolve here.
    /// </summary>
    private List<Responce> query_try(Func<SQLiteConnection, List<Responce>> func) {
      try {
        lock (sqliteConnection) {
          return func(sqliteConnection);
        }
      } catch (Exception e) {
        Log.Write(e.ToString());
        return null;
      }
    }

    /// <summary>
    /// Applies ReadLocation to a found row and returns the same instance, so it can wrap a query
    /// result directly in a return; null passes through untouched.
    /// </summary>
    private Responce readLocation(SQLiteConnection dbc, Responce responce) {
      if (responce != null) ReadLocation(dbc, responce);
      return responce;
    }

    /// <summary>
    /// Applies ReadLocation to each row in place and returns the same list; a null list passes
    /// through and an empty list comes back unchanged.
    /// </summary>
    private List<Responce> readLocation(SQLiteConnection dbc, List<Responce> responces) {
      if (responces != null) {
        foreach (var  responce in responces) ReadLocation(dbc, responce);
      }
      return responces;
    }

    private ProjectBranchType query_branch_type(ProjectRev projectRev) {
      // Branch filter used by the "as of a revision" queries. Main maps to main. Otherwise the
      // result is projectRev's branch_type minus one. The queries then accept
      // rows whose branch_type is at or below this value, plus projectRev's own row by id.
      if (projectRev.branch_type == ProjectBranchType.main) return ProjectBranchType.main;
      // Arithmetic on the enum, so the branch types must be consecutive integers for "minus one"
      // to reach the parent level. Example: with a branch_type of 2, this returns 1, and
      // rows of types 0 and 1 qualify.
      return projectRev.branch_type - 1;
    }

    /// <summary>
    /// Keeps the row with the highest number; on a tie, a row with a nonzero loc_id replaces one
    /// with loc_id 0, otherwise the earlier row stays. Example: numbers 3 (loc 0), 5 (loc 0), 5
    /// (loc 7) give the third row, while 5 (loc 7), 5 (loc 0) keep the first. Null or empty input
    /// gives null.
    /// </summary>
    private Responce selectLastRevision(List<Responce> responces) {
      if (responces != null && responces.Count > 0) {
        var count = responces.Count;
        var responce = responces[0];
        for (var i = 1; i < count; i++) {
          var item = responces[i];
          if (item.number > responce.number) responce = item;
          else if (item.number == responce.number && item.loc_id != 0 && responce.loc_id == 0)
            responce = item;
        }

        return responce;
      }

      return null;
    }

    /// <summary>
    /// Finds the latest main-branch revision: the derived table takes the highest number +
    /// branch_type among main rows, and the outer query returns the main rows whose sum equals it.
    /// The number handed back is that sum, not the raw column, and the GROUP BY yields a single
    /// group because the filter already fixes branch_type.
    /// </summary>
    protected Responce queryLastRevision() {
      return query_try(dbc => {
        var list = dbc.Query<Responce>(
          @"SELECT (pr.number + pr.branch_type) AS number, pr.id AS id, pr.author AS author, pr.created AS created FROM ProjectRev pr, " +
          @"(SELECT max(Tpr.number + Tpr.branch_type) AS number, Tpr.branch_type as pr_branch_type " +
          @"FROM ProjectRev Tpr WHERE Tpr.branch_type == ? GROUP BY Tpr.branch_type) maxres " +
          @"WHERE pr.branch_type == ? AND (pr.number + pr.branch_type) = maxres.number AND pr.branch_type = pr_branch_type", ProjectBranchType.main, ProjectBranchType.main);
        // Only the first match is returned; with no ORDER BY, if several main rows share the top
        // value, SQLite decides which comes first. An empty table gives null.
        if (list != null && list.Count > 0) return list[0];
        return null;
      });
    }

    /// <summary>
    /// Mirror of queryLastRevision using min, so it gives the earliest main revision, again with
    /// the summed number and null when there are no main rows.
    /// </summary>
    protected Responce queryFirstRevision() {
      return query_try(dbc => {
        var list = dbc.Query<Responce>(
          @"SELECT (pr.number + pr.branch_type) AS number, pr.id AS id, pr.author AS author, pr.created AS created FROM ProjectRev pr, " +
          @"(SELECT min(Tpr.number + Tpr.branch_type) AS number, Tpr.branch_type as pr_branch_type " +
          @"FROM ProjectRev Tpr WHERE Tpr.branch_type == ? GROUP BY Tpr.branch_type) minres " +
          @"WHERE pr.branch_type == ? AND (pr.number + pr.branch_type) = minres.number AND pr.branch_type = pr_branch_type", ProjectBranchType.main, ProjectBranchType.main);
        if (list != null && list.Count > 0) return list[0];
        return null;
      });
    }

    /// <summary>
    /// Lists main-branch revisions numbered strictly above after, in ascending order. Here number
    /// is the raw column with no branch_type added, unlike the single-revision queries.
    /// </summary>
    protected List<Responce> queryRevisions(int after) {
      return query_try(dbc => {
        var list = dbc.Query<Responce>(
          "SELECT pr.number AS number, pr.id AS id, pr.author AS author, pr.created AS created FROM ProjectRev pr WHERE pr.branch_type == ? AND pr.number > ?" +
          "ORDER BY pr.number",
          ProjectBranchType.main, after);
        return list;
      });
    }

    // content type
    protected Responce queryContent(ContentType type, ProjectRev projectRev = null) {
      // Finds the latest content of the given type visible from projectRev. The derived table
      // takes the highest number + branch_type among matching Content rows, and the outer query
      // fetches the row at that key. Adding branch_type makes a deeper-branch revision outrank a
      // parent row at the same number: with projectRev at number 10 and branch_type 1, its own row
      // scores 11, while a branch_type 0 row at number 10 scores 10.
      return query_try(dbc => {
        // The fallback to currentProjectRev happens inside the lambda, so the field is read while
        // the connection lock is held.
        if (projectRev == null) projectRev = currentProjectRev;
        if (projectRev == null) return null;
        // The eight parameters are the same four bound twice, once for the derived table and once
        // for the outer WHERE. The outer filter must repeat the visibility rules, or a row outside
        // the visible set whose sum happens to equal the max key would also match.
        var list = dbc.Query<Responce>(
          @"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, c.id AS content_id, c.loc_id as loc_id " +
          @"FROM Content c, " +
          @"(SELECT max(Tpr.number + Tpr.branch_type) AS number, Tc.content_type as c_content_type " +
          @"FROM Content Tc INNER JOIN ProjectRev Tpr ON Tc.project_revision_id == Tpr.id " +
          @"WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Tc.content_type == ? GROUP BY Tc.content_type) maxres " +
          @"INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id " +
          @"WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND c.content_type == ? AND  (pr.number + pr.branch_type) = maxres.number AND c.content_type = maxres.c_content_type",
          query_branch_type(projectRev), projectRev.id, projectRev.number, type,
          query_branch_type(projectRev), projectRev.id, projectRev.number, type);
        // Only the first row gets its location read and is returned. Its number field carries
        // number + branch_type, not the revision's own number.
        if (list != null && list.Count > 0) return readLocation(dbc, list[0]);
        return null;
      });
    }

    /// <summary>
    /// Same shape as queryContent, but only branch_type 0 rows count and they are ranked by raw
    /// number. Branch revisions are ignored, including projectRev when it is on a branch;
    /// projectRev only sets the upper bound on number. The returned number is the raw column.
    /// </summary>
    protected Responce queryContentFromMainBranch(ContentType type, ProjectRev projectRev = null) {
      return query_try(dbc => {
        if (projectRev == null) projectRev = currentProjectRev;
        if (projectRev == null) return null;
        var list = dbc.Query<Responce>(
          @"SELECT pr.number AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, c.id AS content_id, c.loc_id as loc_id " +
          @"FROM Content c, " +
          @"(SELECT max(Tpr.number) AS number, Tc.content_type as c_content_type " +
          @"FROM Content Tc INNER JOIN ProjectRev Tpr ON Tc.project_revision_id == Tpr.id " +
          @"WHERE (Tpr.branch_type == 0) AND Tpr.number <= ? AND Tc.content_type == ? GROUP BY Tc.content_type) maxres " +
          @"INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id " +
          @"WHERE (pr.branch_type == 0) AND pr.number <= ? AND c.content_type == ? AND  pr.number = maxres.number AND c.content_type = maxres.c_content_type",
          projectRev.number, type,
          projectRev.number, type);        
        if (list != null && list.Count > 0) return readLocation(dbc, list[0]);
        return null;
      });
    }

    /// <summary>
    /// Returns every Content row of the type attached to exactly revision rev_id, with no ranking
    /// across revisions, and reads the location of each. No match gives an empty list.
    /// </summary>
    protected List<Responce> queryContent(ContentType type, int rev_id) {
      return query_try(dbc => {
        var list = dbc.Query<Responce>(
          @"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, c.id AS content_id, c.loc_id as loc_id " +
          @"FROM Content c " +
          @"INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id " +
          @"WHERE pr.id == ? AND c.content_type == ?",
          rev_id, type);
        if (list != null) return readLocation(dbc, list);
        return null;
      });
    }

    /// <summary>
    /// Uses min instead of max, so it finds the earliest visible content of the type up to
    /// currentProjectRev. The derived table keeps the alias maxres even though it holds a minimum.
    /// It takes no revision argument and always uses currentProjectRev.
    /// </summary>
    protected Responce queryContentOldestRevision(ContentType type) {
      return query_try(dbc => {
        var revision = currentProjectRev;
        var list = dbc.Query<Responce>(
          @"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, c.id AS content_id, c.loc_id as loc_id " +
          @"FROM Content c, " +
          @"(SELECT min(Tpr.number + Tpr.branch_type) AS number, Tc.content_type as c_content_type " +
          @"FROM Content Tc INNER JOIN ProjectRev Tpr ON Tc.project_revision_id == Tpr.id " +
          @"WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Tc.content_type == ? GROUP BY Tc.content_type) maxres " +
          @"INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id " +
          @"WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND c.content_type == ? AND (pr.number + pr.branch_type) = maxres.number AND c.content_type = maxres.c_content_type",
          query_branch_type(revision), revision.id, revision.number, type,
          query_branch_type(revision), revision.id, revision.number, type);
        if (list != null && list.Count > 0) return readLocation(dbc, list[0]);
        return null;
      });
    }

    /// <summary>
    /// Both filters require the revision's id and branch_type to match projectRev, so only content
    /// stored on that exact revision qualifies. Rows inherited from parent levels are not
    /// considered, and null comes back when the revision has no content of the type.
    /// </summary>
    protected Responce queryContentBranch(ContentType type, ProjectRev projectRev = null) {
      return query_try(dbc => {      
        if (projectRev == null) projectRev = currentProjectRev;
        var list = dbc.Query<Responce>(
          @"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, c.id AS content_id, c.loc_id as loc_id " +
          @"FROM Content c, " +
          @"(SELECT max(Tpr.number + Tpr.branch_type) AS number, Tc.content_type as c_content_type " +
          @"FROM Content Tc INNER JOIN ProjectRev Tpr ON Tc.project_revision_id == Tpr.id " +
          @"WHERE (Tpr.branch_type == ? AND Tpr.id == ?) AND Tpr.number <= ? AND Tc.content_type == ? GROUP BY Tc.content_type) maxres " +
          @"INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id " +
          @"WHERE (pr.branch_type == ? AND pr.id == ?) AND pr.number <= ? AND c.content_type == ? AND (pr.number + pr.branch_type) = maxres.number AND c.content_type = c_content_type",
          projectRev.branch_type, projectRev.id, projectRev.number, type,
          projectRev.branch_type, projectRev.id, projectRev.number, type);
        if (list != null && list.Count > 0) return readLocation(dbc, list[0]);
        return null;
      });
    }
    
     /// <summary>
     /// For each document of the given type, returns the latest path content visible from
     /// projectRev, one row per document because of GROUP BY Td.id. Author and created come from
     /// prc, the revision that created the document, not from the revision holding the content.
     /// </summary>
     internal List<Responce> queryDocumentsExistPath(DocumentType type, ProjectRev projectRev = null) {
      return query_try(dbc => {
        if (projectRev == null) projectRev = currentProjectRev;
        if (projectRev == null) return null;
        // selectSliceDCName supplies the document-content table for this revision. The name is
        // spliced into the SQL text because SQLite cannot bind a table name as a parameter, and it
        // is used for both the derived table and the outer query.
        var table = selectSliceDCName(dbc, projectRev);
        // The INNER JOIN on Location drops documents whose latest path content points at no
        // Location row; queryDocumentsEmptyPath covers the loc_id 0 case.
        var list = dbc.Query<Responce>(
          @"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, prc.author AS author, prc.created AS created, d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, dc.id AS content_id, dc.loc_id AS loc_id, l.location AS location, dc.sub_type AS sub_type " +
          @"FROM " + table + " dc, " +
          @"(SELECT max(Tpr.number + Tpr.branch_type) AS number, Td.id as d_id " +
          @"FROM " + table + " Tdc INNER JOIN Document Td ON Tdc.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id  " +
          @"WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Td.type == ? AND Tdc.type == ? GROUP BY Td.id) maxres " +
          @"INNER JOIN Document d ON dc.document_id == d.id  " +
          @"INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id  " +
          @"INNER JOIN Location l ON dc.loc_id == l.id " +
          @"INNER JOIN ProjectRev prc ON d.created_project_revision_id == prc.id " +
          @"WHERE  (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.type == ? AND dc.type == ? AND (pr.number + pr.branch_type) = maxres.number AND d.id = maxres.d_id",
          query_branch_type(projectRev), projectRev.id, projectRev.number, type, DocumentContentType.path,
          query_branch_type(projectRev), projectRev.id, projectRev.number, type, DocumentContentType.path);
        return list;
      });
    }

    /// <summary>
    /// Returns documents whose latest visible path content has loc_id 0. The derived table ranks
    /// without looking at loc_id, and the outer query adds dc.loc_id == 0 afterwards. So a document
    /// whose newest path content has a location is left out, even if an older entry had loc_id 0.
    /// No Location join is made, so no location column is returned.
    /// </summary>
    internal List<Responce> queryDocumentsEmptyPath(DocumentType type, ProjectRev projectRev = null) {
      return query_try(dbc => {
        if (projectRev == null) projectRev = currentProjectRev;
        if (projectRev == null) return null;
        var table = selectSliceDCName(dbc, projectRev);
        var list = dbc.Query<Responce>(
          @"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, prc.author AS author, prc.created AS created, d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, dc.id AS content_id, dc.sub_type AS sub_type " +
          @"FROM " + table + " dc, " +
          @"(SELECT max(Tpr.number + Tpr.branch_type) AS number, Td.id as d_id " +
          @"FROM " + table + " Tdc INNER JOIN Document Td ON Tdc.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id " +
          @"WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Td.type == ? AND Tdc.type == ? GROUP BY Td.id) maxres " +
          @"INNER JOIN Document d ON dc.document_id == d.id " +
          @"INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id " +
          @"INNER JOIN ProjectRev prc ON d.created_project_revision_id == prc.id " +
          @"WHERE  (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.type == ? AND dc.type == ? AND dc.loc_id == 0 AND (pr.number + pr.branch_type) = maxres.number AND d.id = maxres.d_id",
          query_branch_type(projectRev), projectRev.id, projectRev.number, type, DocumentContentType.path,
          query_branch_type(projectRev), projectRev.id, projectRev.number, type, DocumentContentType.path);
        return list;
      });
    }

    /// <summary>
    /// Like queryDocumentsExistPath but for any content_type. It returns branch_folder, the
    /// document's creating revision id and its type in place of author and created.
    /// </summary>
    internal List<Responce> queryDocumentsExistLocation(DocumentType type, DocumentContentType content_type, ProjectRev projectRev = null) {
      return query_try(dbc => {
        if (projectRev == null) projectRev = currentProjectRev;
        if (projectRev == null) return null;
        var table = selectSliceDCName(dbc, projectRev);
        var list = dbc.Query<Responce>(
          @"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, d.id AS id, d.external_uuid AS external_uuid, d.created_project_revision_id AS created_project_revision_id, d.type AS document_type, dc.id AS content_id, dc.loc_id AS loc_id, l.location AS location, dc.sub_type AS sub_type " +
          @"FROM " + table + " dc, " +
          @"(SELECT max(Tpr.number + Tpr.branch_type) AS number, Td.id as d_id " +
          @"FROM " + table + " Tdc INNER JOIN Document Td ON Tdc.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id " +
          @"WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Td.type == ? AND Tdc.type == ? GROUP BY Td.id) maxres " +
          @"INNER JOIN Document d ON dc.document_id == d.id " +
          @"INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id " +
          @"INNER JOIN Location l ON dc.loc_id == l.id " +
          @"WHERE  (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.type == ? AND dc.type == ? AND (pr.number + pr.branch_type) = maxres.number AND d.id = maxres.d_id",
          query_branch_type(projectRev), projectRev.id, projectRev.number, type, content_type,
          query_branch_type(projectRev), projectRev.id, projectRev.number, type, content_type);
        return list;
      });
    }

    /// <summary>
    /// Single-document form of queryDocumentsExistPath, keyed by document id. FirstOrDefault gives
    /// null when the document has no visible path content with a Location row.
    /// </summary>
    public Responce queryDocumentExistPath(int id, ProjectRev projectRev = null) {
      return query_try(dbc => {
        if (projectRev == null) projectRev = currentProjectRev;
        if (projectRev == null) return null;
        var table = selectSliceDCName(dbc, projectRev);        
        var item = dbc.Query<Responce>(
          @"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, prc.author AS author, prc.created AS created, d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, dc.id AS content_id, dc.loc_id AS loc_id, l.location AS location, dc.sub_type AS sub_type " +
          @" FROM " + table + " dc, " +
          @"(SELECT max(Tpr.number + Tpr.branch_type) AS number, Td.id as d_id " +
          @"FROM " + table + " Tdc INNER JOIN Document Td ON Tdc.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id  " +
          @"WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Td.id == ? AND Tdc.type == ? GROUP BY Td.id) maxres " +
          @"INNER JOIN Document d ON dc.document_id == d.id  " +
          @"INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id  " +
          @"INNER JOIN Location l ON dc.loc_id == l.id " +
          @"INNER JOIN ProjectRev prc ON d.created_project_revision_id == prc.id " +
          @"WHERE  (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.id == ? AND dc.type == ? AND (pr.number + pr.branch_type) = maxres.number AND d.id = maxres.d_id",
          query_branch_type(projectRev), projectRev.id, projectRev.number, id, DocumentContentType.path,
          query_branch_type(projectRev), projectRev.id, projectRev.number, id, DocumentContentType.path);
        return item.FirstOrDefault();
      });
    }
    /// <summary>
    /// Single-document form of queryDocumentsExistLocation for the given content_type, also null on
    /// a miss through FirstOrDefault.
    /// </summary>
    public Responce queryDocumentExistLocation(int id, DocumentContentType content_type, ProjectRev projectRev = null) {
      return query_try(dbc => {
        if (projectRev == null) projectRev = currentProjectRev;
        if (projectRev == null) return null;
        var table = selectSliceDCName(dbc, projectRev);
        var item = dbc.Query<Responce>(
          @"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, d.id AS id, d.external_uuid AS external_uuid, d.created_project_revision_id AS created_project_revision_id, d.type AS document_type, dc.id AS content_id, dc.loc_id AS loc_id, l.location AS location, dc.sub_type AS sub_type " +
          @" FROM " + table + " dc, " +
          @"(SELECT max(Tpr.number + Tpr.branch_type) AS number, Td.id as d_id " +
          @"FROM " + table + " Tdc INNER JOIN Document Td ON Tdc.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id  " +
          @"WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Td.id == ? AND Tdc.type == ? GROUP BY Td.id) maxres " +
          @"INNER JOIN Document d ON dc.document_id == d.id  " +
          @"INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id  " +
          @"INNER JOIN Location l ON dc.loc_id == l.id " +
          @"WHERE  (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.id == ? AND dc.type == ? AND (pr.number + pr.branch_type) = maxres.number AND d.id = maxres.d_id",
          query_branch_type(projectRev), projectRev.id, projectRev.number, id, content_type,
          query_branch_type(projectRev), projectRev.id, projectRev.number, id, content_type);
        return item.FirstOrDefault();
      });
    }
    /// <summary>
    /// Main-only lookup in the manner of queryContentFromMainBranch: branch_type 0 rows ranked by
    /// raw number up to projectRev.number. The table name still comes from selectSliceDCName for
    /// projectRev, though projectRev's own branch rows are not counted.
    /// </summary>
    private Responce queryDocumentExistLocationFromMainBranch(int id, DocumentContentType content_type, ProjectRev projectRev = null) {
      return query_try(dbc => {
        if (projectRev == null) projectRev = currentProjectRev;
        if (projectRev == null) return null;
        var table = selectSliceDCName(dbc, projectRev);
        var item = dbc.Query<Responce>(
          @"SELECT pr.number AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, d.id AS id, d.external_uuid AS external_uuid, d.created_project_revision_id AS created_project_revision_id, d.type AS document_type, dc.id AS content_id, dc.loc_id AS loc_id, l.location AS location, dc.sub_type AS sub_type " +
          @" FROM " + table + " dc, " +
          @"(SELECT max(Tpr.number) AS number, Td.id as d_id " +
          @"FROM " + table + " Tdc INNER JOIN Document Td ON Tdc.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id  " +
          @"WHERE (Tpr.branch_type == 0) AND Tpr.number <= ? AND Td.id == ? AND Tdc.type == ? GROUP BY Td.id) maxres " +
          @"INNER JOIN Document d ON dc.document_id == d.id  " +
          @"INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id  " +
          @"INNER JOIN Location l ON dc.loc_id == l.id " +
          @"WHERE (pr.branch_type == 0) AND pr.number <= ? AND d.id == ? AND dc.type == ? AND pr.number = maxres.number AND d.id = maxres.d_id",
          projectRev.number, id, content_type,
          projectRev.number, id, content_type);
        return item.FirstOrDefault();
      });
    }
    /// <summary>
    /// external_uuid is used as a LIKE pattern, so % and _ in it act as wildcards, and SQLite's
    /// default LIKE ignores case for ASCII letters. Each matching document yields at most its one
    /// latest row.
    /// </summary>
    private List<Responce> queryDocumentsExistPathExternalLike(string external_uuid, ProjectRev projectRev = null) {
      return query_try(dbc => {
        if (projectRev == null) projectRev = currentProjectRev;
        if (projectRev == null) return null;
        var table = selectSliceDCName(dbc, projectRev);
        var list = dbc.Query<Responce>(
          @"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, prc.author AS author, prc.created AS created, d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, dc.id AS content_id, dc.loc_id AS loc_id, l.location AS location, dc.sub_type AS sub_type " +
          @" FROM " + table + " dc, " +
          @"(SELECT max(Tpr.number + Tpr.branch_type) AS number, Td.id as d_id " +
          @"FROM " + table + " Tdc INNER JOIN Document Td ON Tdc.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id  " +
          @"WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Td.external_uuid LIKE ? AND Tdc.type == ? GROUP BY Td.id) maxres " +
          @"INNER JOIN Document d ON dc.document_id == d.id  " +
          @"INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id  " +
          @"INNER JOIN Location l ON dc.loc_id == l.id " +
          @"INNER JOIN ProjectRev prc ON d.created_project_revision_id == prc.id " +
          @"WHERE  (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.external_uuid LIKE ? AND dc.type == ? AND (pr.number + pr.branch_type) = maxres.number AND d.id = maxres.d_id",
          query_branch_type(projectRev), projectRev.id, projectRev.number, external_uuid, DocumentContentType.path,
          query_branch_type(projectRev), projectRev.id, projectRev.number, external_uuid, DocumentContentType.path);
        return list;
      });
    }

    /// <summary>
    /// Exact-match counterpart of queryDocumentsExistPathExternalLike that returns the first hit.
    /// If several documents share the external_uuid, the query does not fix which one comes first.
    /// </summary>
    private Responce queryDocumentExistPathExternal(string external_uuid, ProjectRev projectRev = null) {
      return query_try(dbc => {
        if (projectRev == null) projectRev = currentProjectRev;
        if (projectRev == null) return null;
        var table = selectSliceDCName(dbc, projectRev);       
        var item = dbc.Query<Responce>(
          @"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, prc.author AS author, prc.created AS created, d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, dc.id AS content_id, dc.loc_id AS loc_id, l.location AS location, dc.sub_type AS sub_type " +
          @" FROM " + table+ " dc, " +
          @"(SELECT max(Tpr.number + Tpr.branch_type) AS number, Td.id as d_id " +
          @"FROM " + table+ " Tdc INNER JOIN Document Td ON Tdc.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id  " +
          @"WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Td.external_uuid == ? AND Tdc.type == ? GROUP BY Td.id) maxres " +
          @"INNER JOIN Document d ON dc.document_id == d.id  " +
          @"INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id  " +
          @"INNER JOIN Location l ON dc.loc_id == l.id " +
          @"INNER JOIN ProjectRev prc ON d.created_project_revision_id == prc.id " +
          @"WHERE  (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.external_uuid == ? AND dc.type == ? AND (pr.number + pr.branch_type) = maxres.number AND d.id = maxres.d_id",
          query_branch_type(projectRev), projectRev.id, projectRev.number, external_uuid, DocumentContentType.path,
          query_branch_type(projectRev), projectRev.id, projectRev.number, external_uuid, DocumentContentType.path);
        return item.FirstOrDefault();
      });
    }


    // Return any document with path content, also one without location
    private Responce QueryDocumentAnyPathByExternalUuid(string external_uuid) {
      // Always reads the fixed DocumentContent table rather than the one from selectSliceDCName,
      // and always resolves against currentProjectRev. It also returns the document type. Because
      // of the LEFT JOIN, a row with loc_id 0 or with no matching Location still comes back, with
      // location null.
      return query_try(dbc => {
        var projectRev = currentProjectRev;
        if (projectRev == null) return null;
        var item = dbc.Query<Responce>(
          @"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, prc.author AS author, prc.created AS created, d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, dc.id AS content_id, dc.loc_id AS loc_id, l.location AS location, dc.sub_type AS sub_type, d.type AS document_type " +
          @" FROM DocumentContent dc, " +
          @"(SELECT max(Tpr.number + Tpr.branch_type) AS number, Td.id as d_id " +
          @"FROM DocumentContent Tdc INNER JOIN Document Td ON Tdc.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id  " +
          @"WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Td.external_uuid == ? AND Tdc.type == ? GROUP BY Td.id) maxres " +
          @"INNER JOIN Document d ON dc.document_id == d.id  " +
          @"INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id  " +
          // LEFT because may not have location
          @"LEFT JOIN Location l ON dc.loc_id == l.id " +
          @"INNER JOIN ProjectRev prc ON d.created_project_revision_id == prc.id " +
          @"WHERE  (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.external_uuid == ? AND dc.type == ? AND (pr.number + pr.branch_type) = maxres.number AND d.id = maxres.d_id",
          query_branch_type(projectRev), projectRev.id, projectRev.number, external_uuid, DocumentContentType.path,
          query_branch_type(projectRev), projectRev.id, projectRev.number, external_uuid, DocumentContentType.path);
        return item.FirstOrDefault();
      });
    }

    /// <summary>
    /// Checks the Document table directly with no revision filter, so a document counts regardless
    /// of which revision created it or whether it has any content. The lambda returns a list, so
    /// the list overload of query_try is used.
    /// </summary>
    private bool AnyDocumentWithExternalUuid(string external_uuid) {
      var items = query_try(dbc => dbc.Query<Responce>(
        @"SELECT d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, d.type AS document_type, d.created_project_revision_id AS created_project_revision_id " +
        @"FROM Document d " +
        @"WHERE d.external_uuid == ?",
        external_uuid));
      return items.Count > 0;
    }

  }

}
