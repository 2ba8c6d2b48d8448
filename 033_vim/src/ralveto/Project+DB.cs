/*
 * DB writes a CAD document and its link and property contents into the project's current revision,
 * working through the project's SQLite connection. A caller first picks a document with
 * SetCurrentDocument or creates one with InsertDoc. It can then switch to the current cad's
 * existing link with SetReferenceMode or UsePrevLinks. InsertDocContent afterwards either updates
 * the cad's existing content rows or inserts new DocumentContent rows. Which of the two happens
 * depends on whether linkLoc is the very object held in currentCad.link. linkLoc and propsLocs are
 * created lazily.
 */
using amazon;
using amazon.lib;
using SQLite;
using System;
using System.Collections.Generic;
using vim;
using ralveto.db;

namespace ralveto
{
    public partial class Project
    {
        public class DBNotFoundException : Exception
        {
            public DBNotFoundException(string message) : base(message) {}
        }

        protected class DB // for inner project modes
        {
            LinkLocation _linkLoc;
            /// <summary>
            /// When unset, creates a fresh LinkLocation whose root node gets a new GUID. This
            /// object is never the cad's own link, so IsUpdateContent stays false until a mode
            /// method assigns currentCad.link.
            /// </summary>
            public LinkLocation linkLoc
            {
                get {
                    if(_linkLoc == null)
                        _linkLoc = new LinkLocation() { root = new VimedTreeNode() { vimed_id = Guid.NewGuid().ToString() } };

                    return _linkLoc;
                }
                set { _linkLoc = value; }
            }

            VimedsLocation _propsLocs;
            /// <summary>
            /// Created once with an empty list and has no setter, so entries added by
            /// SetReferenceMode build up on the same list.
            /// </summary>
            public VimedsLocation propsLocs
            {
                get {
                    if(_propsLocs == null)
                        _propsLocs = new VimedsLocation() { list = new List<ItemLocation>() };

                    return _propsLocs;
                }
            }

            public int MasterScenesCount { get; private set; } = 0;

            int documentId;
            Project.Cad currentCad;

            Project prj;
            /// <summary>
            /// Both properties read through prj on every access, so they follow changes to the
            /// project's connection and current revision.
            /// </summary>
            SQLiteConnection sqliteConnection { get { return prj.sqliteConnection; } }

            int projectRevId { get { return prj.currentProjectRev.id; } }

            public DB(Project proj)
            {
                prj = proj;
            }

            public bool CurrentCadHasHierarchy => currentCad.link?.root != null;

            /// <summary>
            /// Returns null and leaves the state unchanged when there is no current cad or it has
            /// no link. Otherwise it reuses the cad's link and appends the location of every
            /// property slot. For example, a property with 3 slots adds 3 entries, and
            /// MasterScenesCount becomes the total list size. Calling it twice therefore counts 6.
            /// </summary>
            internal VimedTreeNode SetReferenceMode()
            {
                if (currentCad?.link == null)
                    return null;

                linkLoc = currentCad.link;

                for (int i = 0; i < currentCad.property.Pathes(); i++)
                    propsLocs.list.Add(currentCad.property.GetLocation(i));

                MasterScenesCount = propsLocs.list.Count;
                return currentCad.link.root;
            }

            public bool IsUsePrevLinks { get; private set; } = false;
            /// <summary>
            /// Like SetReferenceMode, but it leaves the property locations alone and only marks
            /// that the previous links are in use.
            /// </summary>
            internal VimedTreeNode UsePrevLinks()
            {
                if (currentCad?.link == null)
                    return null;

                IsUsePrevLinks = true;
                linkLoc = currentCad.link;
                return currentCad.link.root;
            }

            /// <summary>
            /// Compares references, not contents. It is true only after one of the mode methods
            /// assigned currentCad.link to linkLoc.
            /// </summary>
            public bool IsUpdateContent => (currentCad != null && linkLoc == currentCad.link);

            /// <summary>
            /// documentId is stored even when no cad is found for docId, and a missing cad is only
            /// logged.
            /// </summary>
            internal Cad SetCurrentDocument(int docId)
            {
                currentCad = prj.Prj5_GetCad(docId);
                Log.Write("setting CurrentDocumentId : cad with id='{0}' {1} found", docId, currentCad == null ? "not" : "");
                if (currentCad != null) {
                    Log.Write("currentCad.link = {0}", (currentCad.link == null) ? "null" : currentCad.link.ToString());
                }

                documentId = docId;
                return currentCad;
            }

            public int CurrentDocumentId { get { return documentId; } set { SetCurrentDocument(value); } }

            public string CurrentDocumentUUID { get { return currentCad.UUID; } }

            public vim.HostApp.Id CurrentDocHostAppId { get { return currentCad.GetHostAppId(); } }

            /// <summary>
            /// Inserts a new cad Document with two fresh GUIDs in "N" format (32 hex digits, no
            /// hyphens), tied to the current revision. documentId is read from cad.id after the
            /// insert. currentCad is not changed.
            /// </summary>
            public void InsertDoc()
            {
                Log.Write("InsertDoc");
                var cad = new ralveto.db.Document()
                {
                    uuid = Guid.NewGuid().ToString("N"),
                    external_uuid = Guid.NewGuid().ToString("N"),
                    type = DocumentType.cad,
                    created_project_revision_id = projectRevId,
                };

                sqliteConnection.Insert(cad);
                documentId = cad.id;
            }

            /// <summary>
            /// Picks the existing content row id from the current cad's link or property response.
            /// Any other type throws ArgumentException. The connection's Get throws when no row has
            /// that id.
            /// </summary>
            void UpdateContent(DocumentContentType type, byte[] loc)
            {
                Log.Write("UpdateContent : " + type.ToString());

                int idCont;
                switch (type)
                {
                    case DocumentContentType.link:     idCont = currentCad.link_responce.content_id; break;
                    case DocumentContentType.property: idCont = currentCad.property_responce.content_id; break;
                    default: throw new ArgumentException("unexpectd type: " + type.ToString());
                }
                var propCont = sqliteConnection.Get<DocumentContent>(idCont);
                Project.Update(sqliteConnection, propCont, loc);
            }

            public void InsertDocContent(DocumentContentType type, byte[] loc)
            {
                if (IsUpdateContent)
                    UpdateContent(type, loc);
                else
                {
                    Project.Insert(sqliteConnection, new DocumentContent()
                    {
                        document_id = documentId,
                        type = type,
                        project_revision_id = projectRevId
                    }, Guid.NewGuid().ToString("N"), loc);
                }
            }
        }
    }
}
