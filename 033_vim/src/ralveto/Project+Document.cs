/*
 * Document is the abstract base for project documents. It holds their ids, author, path and tags,
 * an optional description store, and tracks the serialised path content against the last saved
 * copy. SaveChanges compares responce.location with path_location_origin and writes through
 * saveChangesDocumentContent. That method updates the DocumentContent row when it already belongs
 * to the current revision, inserts a new row otherwise, and does nothing while the current
 * revision is the main one. Revision and Revisions query ProjectRev rows linked through
 * DocumentContent to find which revisions hold content for this document.
 */
using System;
using System.IO;
using vim;
using System.Collections.Generic;
using ralveto.db;
using SQLite;
using amazon;
using amazon.lib;
using System.Linq;

namespace ralveto {
    public partial class Project {
        public abstract partial class Document : IDocument
        {
            public Project project { get; private set; }
            public int id { get; protected set; }
            public string uuid { get; protected set; }

            public string external_uuid { get; protected set; }
            /// <summary>
            /// Exposes external_uuid rather than uuid. This is also the key passed to
            /// documentsCacheChange.
            /// </summary>
            public virtual string UUID { get { return external_uuid; } }

            public virtual bool IsPart { get; protected set;} = false;

            public virtual string author { get; protected set; }
            public virtual DateTime created { get; protected set; }

            public virtual IContent Body { get { return null; } }

            public bool removed { get; set;} = false;
            public List<string> path { get; protected set; }
            public List<string> tags { get; set; }

            public ObjectDescripData desc { get; set; } = null;

            protected byte[] path_location_origin { get; set; } = null;
            public DocumentContentSubType path_sub_type { get; protected set; }

            protected int path_revision_id { get; set; }

            /// <summary>
            /// Ignores null or empty keys and creates the description store on first use. Every
            /// accepted call then runs SaveChanges.
            /// </summary>
            public void SetDesc(string key, string value)
            {
                if (string.IsNullOrEmpty(key))
                    return;

                desc = desc ?? new ObjectDescripData();
                desc.SetDesc(key, value);
                SaveChanges();
            }

            public string GetDesc(string key)
            {
                return desc?.GetDesc(key);
            }

            /// <summary>
            /// A document already marked removed returns true without calling the project.
            /// </summary>
            public virtual bool Remove()
            {
                if(removed)
                    return true;

                return project.removeDocument(id, this);
            }

            /// <summary>
            /// Returns null when the current revision is main or the transaction fails. If the
            /// latest content of this type already belongs to the current revision, its row is
            /// updated in place. Otherwise a new row is inserted for the current revision, copying
            /// sub_type from the existing row. res then receives the new revision and content ids,
            /// so it points at the row that was written.
            /// </summary>
            protected DocumentContent saveChangesDocumentContent(DocumentContentType content_type, Responce res)
            {
                DocumentContent result = null;
                if (project.CurrentProjectRevIsMain())
                    return result;

                var res2 = project.try_transaction_commit((dbc) =>
                {
                    var documentExistContent = project.queryDocumentExistLocation(id, content_type);
                    if (documentExistContent.project_revision_id == project.currentProjectRev.id)
                    {
                        var c = dbc.Find<DocumentContent>(documentExistContent.content_id);
                        Project.Update(dbc, c, res.location);
                        result = c;
                    }
                    else
                    {
                        var cont = new DocumentContent()
                        {
                            type = content_type,
                            sub_type = documentExistContent.sub_type,
                            document_id = id,
                            project_revision_id = project.currentProjectRev.id
                        };

                        // The assignment expression passes the new GUID to Insert and also stores
                        // it in this document's uuid property.
                        Project.Insert(dbc, cont, uuid = Guid.NewGuid().ToString("N"), res.location);
                        result = cont;
                        res.project_revision_id = cont.project_revision_id;
                        res.content_id = cont.id;
                    }

                    return ResultInfo.Ok;
                });

                if (!res2.IsOk)
                    return null;
                return result;
            }

            /// <summary>
            /// Returns false without writing when the current location equals the saved original
            /// according to Utils.IsEquals. On success, the location becomes the new original, the
            /// current revision id is recorded, and the project's document cache is notified of a
            /// Path change.
            /// </summary>
            public virtual bool SaveChanges()
            {
                var resp = responce;
                if(Utils.IsEquals(path_location_origin, resp.location))
                    return false;

                var res = (saveChangesDocumentContent(DocumentContentType.path, resp) != null);
                if (res)
                {
                    path_location_origin = resp.location;
                    path_revision_id = project.currentProjectRev.id;
                    project.documentsCacheChange(UUID, this, DocumentChange.Field.Path);
                }

                return res;
            }

            public virtual bool IsChanged()
            {
                var resp = responce;
                return !Utils.IsEquals(path_location_origin, resp.location);
            }

            /// <summary>
            /// The base class reports only the path revision. Subclasses can add the revisions of
            /// their other contents.
            /// </summary>
            protected virtual List<int> getContentRevisionIds() { return new List<int> { path_revision_id }; }
            public List<int> GetContentRevisionIds() { return getContentRevisionIds(); }

            /// <summary>
            /// Returns the revision with the highest number among the content revision ids, or null
            /// when none is found. It uses the project's revisionsMap when that is loaded, and
            /// otherwise looks each id up inside a rolled-back, read-only transaction. For example,
            /// ids 4 and 7 with numbers 2 and 5 give the revision numbered 5.
            /// </summary>
            public ProjectRev Revision()
            {
                var lst = getContentRevisionIds();
                ProjectRev max = null;
                var revMap = project.revisionsMap;
                if (revMap != null)
                    lst.ForEach((id)=>{ if(revMap.TryGetValue(id, out var rev) && (max == null || rev.number > max.number))  max = rev; });
                else
                    project.try_transaction_rollback(dbc =>
                    {
                        lst.ForEach((id) =>
                        {
                            var revision = dbc.Query<ProjectRev>("SELECT * FROM ProjectRev WHERE id=? LIMIT 1", id).FirstOrDefault();
                            if (revision != null && (max == null || revision.number > max.number))
                                max = revision;
                        });
                        return ResultInfo.Ok;
                    });

                return max;
            }

            /// <summary>
            /// Lists, without duplicates, every revision numbered at or below the current one that
            /// has any content row for this document. The query does not filter by branch.
            /// </summary>
            public virtual List<ProjectRev> Revisions()
            {
                var lst = new List<ProjectRev>();
                project.try_transaction_rollback(dbc =>
                {
                    ProjectRev rev = project.currentProjectRev;
                    var revs = dbc.Query<ProjectRev>("SELECT DISTINCT pr.id AS id, pr.uuid AS uuid, pr.branch_type AS branch_type, pr.branch_folder AS branch_folder, pr.number AS number, pr.author AS author, pr.created AS created, pr.notes AS notes, pr.description as description," +
                                     " pr.project_version AS project_version, pr.home_viewpoint_uuid AS home_viewpoint_uuid FROM DocumentContent dc" +
                                    " INNER JOIN Document d ON dc.document_id == d.id INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id" +
                                    " WHERE pr.number <= ? AND d.id == ? ",
                                    rev.number, id);

                    foreach (var r in revs)
                    {
                        lst.Add(r);
                    }
                    return ResultInfo.Ok;
                });

                return lst;
            }

            /// <summary>
            /// Same query as above, limited to content rows of the given type.
            /// </summary>
            public virtual List<ProjectRev> Revisions(DocumentContentType documentContentType)
            {
                var lst = new List<ProjectRev>();
                project.try_transaction_rollback(dbc =>
                {
                    ProjectRev rev = project.currentProjectRev;
                    var revs = dbc.Query<ProjectRev>("SELECT DISTINCT pr.id AS id, pr.uuid AS uuid, pr.branch_type AS branch_type, pr.branch_folder AS branch_folder, pr.number AS number, pr.author AS author, pr.created AS created, pr.notes AS notes, pr.description as description, pr.project_version AS project_version, pr.home_viewpoint_uuid AS home_viewpoint_uuid" +
                                     " FROM DocumentContent dc" +
                                    " INNER JOIN Document d ON dc.document_id == d.id" +
                                    " INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id" +
                                    " WHERE pr.number <= ? AND d.id == ? AND dc.type == ? ",
                                    rev.number, id, documentContentType);

                    foreach (var r in revs)
                    {
                        lst.Add(r);
                    }
                    return ResultInfo.Ok;
                });

                return lst;
            }

            public virtual IDocument SelectRevision(ProjectRev revision)
            { return null; }

            /// <summary>
            /// In the base class this only checks preconditions: the target must be a main-branch
            /// revision, must not be the current revision, and the current revision must not be
            /// main. It changes nothing.
            /// </summary>
            public virtual bool RestoreRevision(ProjectRev revision)
            {
                if (revision.branch_type != ProjectBranchType.main)
                    return false;

                if (revision.id == project.currentProjectRev.id)
                    return false;

                if (project.CurrentProjectRevIsMain())
                    return false;

                return true;
            }
        }
    }
}
