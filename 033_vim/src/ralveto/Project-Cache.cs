/*
 * Keeps an in-memory cache of project documents, keyed by external UUID, while running under the
 * HostApp.Runtime.Unity flag, and turns changes to it into batched events. The mutators
 * (documentsCacheAdd, documentsCacheRemove, documentsCacheChange and the op*Changed and
 * doUserProps* methods) set pending flags or append to pending lists. They then call
 * tryAddDocumentsCacheAction, which queues a single documentsCacheActionFunc on MainThreadActions;
 * that call drains the pending state and raises the matching events. DocumentActionsSleep and
 * DocumentActionsWakeup bracket database commands so that draining is held off in between, and a
 * two-way sheet-to-CDE-link index is kept under a lock on mapSheet2CDELink. After a sync,
 * DocumentsCacheApplyChangesAfterUpdate queries recent revisions to work out what changed, and
 * CacheGC prunes side branches and project-folder files that no content refers to.
 */
using amazon.lib;
using Autofac;
using SQLite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using ralveto.db;
using vim;

namespace ralveto {
   public partial class Project : IDisposable {

      /// <summary>
      /// Incremented on every opViewerSceneChanged call, before the cache-enabled check, so it also
      /// counts scene changes made while no events are raised.
      /// </summary>
      public int ViewerSceneChangedCounter { get; private set; } = 0;

      /// <summary>
      /// Saves each cached document whose IsChanged is true. A failing SaveChanges turns the result
      /// into UnexpectedError, but the loop keeps saving the others. Without the Unity runtime flag
      /// the cache holds nothing to save, so the method returns Ok at once.
      /// </summary>
      public ResultInfo ApplyAllDocumentsChanges()
      {
         ResultInfo result = ResultInfo.Ok;
         if ((HostApp.runtime & HostApp.Runtime.Unity) == 0) return result;
         foreach (KeyValuePair<string, IDocument> pair in documents_cache)
         {
            var doc = pair.Value;
            if (doc.IsChanged() == true)
            {
               if (doc.SaveChanges() == false) result = new ResultInfo(Result.UnexpectedError);
            }
         }
         return result;
      }

      /// <summary>
      /// Builds Document objects for rows of the given type that have a null location and belong to
      /// the current project revision. The list is filled as a side effect inside the
      /// try_transaction_rollback callback, and the callback's result is discarded. A type with no
      /// switch case yields null and is skipped, so it can only give an empty list.
      /// </summary>
      protected List<Document> getDocumentsRemoved(DocumentType documentType)
      {
         List<Document> lst = new List<Document>();
         try_transaction_rollback((dbc) =>
         {
            var list = queryDocumentsEmptyPath(documentType, null);
            if (list != null)
            {
               foreach (var responce in list)
               {
                  if ((responce.location == null) && (responce.project_revision_id == currentProjectRev.id))
                  {
                     Document doc = null;
                     switch (documentType)
                     {
                        case DocumentType.track: doc = new Track(this, responce); break;
                        case DocumentType.cad: doc = new Cad(this, responce); break;
                        case DocumentType.sheet: doc = new Sheet(this, responce); break;
                        case DocumentType.view: doc = new ViewPoint(this, responce); break;
                        case DocumentType.folder: doc = new Folder(this, responce); break;
                     }
                     if (doc != null) lst.Add(doc);
                  }
               }
            }
            return ResultInfo.Ok;
         });
         return lst;
      }
      /// <summary>
      /// Same pattern as getDocumentsRemoved, but for parts. Only the revision id is checked here,
      /// not a null location, and only sheet and view part types produce objects.
      /// </summary>
      protected List<DocumentPart> getDocumentPartsRemoved(DocumentPartType documentPartType)
      {
         List<DocumentPart> lst = new List<DocumentPart>();
         try_transaction_rollback((dbc) =>
         {
            var list = queryDocumentPartsEmptyPath(documentPartType, null);
            if (list != null)
            {
               foreach (var responce in list)
               {
                  if (responce.project_revision_id == currentProjectRev.id)
                  {
                     DocumentPart doc = null;
                     switch (documentPartType)
                     {
                        case DocumentPartType.sheet: doc = new Sheet(this, responce); break;
                        case DocumentPartType.view: doc = new ViewPoint(this, responce); break;
                     }
                     if (doc != null) lst.Add(doc);
                  }
               }
            }
            return ResultInfo.Ok;
         });
         return lst;
      }

      #region DocumentsCache

      // Вызов до команд, требующих изменения в бд

      public void DocumentActionsSleep()
      {
         // While this is set, documentsCacheActionFunc returns without draining, so pending flags
         // and lists build up until DocumentActionsWakeup queues a new drain.
         documentsCacheSleep = true;
      }
      // Вызов после команд, требующих изменения в бд
      public void DocumentActionsWakeup(bool afterRollBack)
      {
         // Clears the sleep flag and queues a drain for whatever built up meanwhile. When the
         // cache is disabled it returns before queuing. After a rollback, _userPropsUpdated is
         // forced on, so the next drain raises OnUserPropsUpdated even if no update was recorded.
         documentsCacheSleep = false;
         if (!isDocumentsCacheEnabled()) return;
         if (afterRollBack)
         {
            _userPropsUpdated = true;
         }

         tryAddDocumentsCacheAction();
      }

      void documentsCacheActionFunc()
      {
         // The handle is cleared first so that any mutator, including a handler called below, can
         // queue a new drain. When sleeping, the method returns with all pending state intact, and
         // only a wakeup or a later mutator queues another pass.
         doDocumentsCacheAction = null;
         if (documentsCacheSleep) return;

         // Each flag is copied and reset before its event fires, so a handler that sets the flag
         // again schedules a fresh pass instead of having its change wiped.
         bool do_userPropsInserted = _userPropsInserted;
         _userPropsInserted = false;
         if (do_userPropsInserted && OnUserPropsInserted != null)
         {
            OnUserPropsInserted();
         }

         bool do_userPropsUpdated = _userPropsUpdated;
         _userPropsUpdated = false;
         if (do_userPropsUpdated && OnUserPropsUpdated != null)
         {
            OnUserPropsUpdated();
         }

         bool do_userPropsDeleted = _userPropsDeleted;
         _userPropsDeleted = false;
         if (do_userPropsDeleted && OnUserPropsDeleted != null)
         {
            OnUserPropsDeleted();
         }

         bool do_editorSettingsChanged = _editorSettingsChanged;
         _editorSettingsChanged = false;
         if (do_editorSettingsChanged && OnEditorSettingsChanged != null)
         {
            OnEditorSettingsChanged();
         }

         bool do_viewerSceneChanged = _viewerSceneChanged;
         _viewerSceneChanged = false;
         // onScene3dStateChanged runs on every drain, whether or not the scene flag was set.
         onScene3dStateChanged();
         if (do_viewerSceneChanged && OnViewerSceneChanged != null)
         {
            OnViewerSceneChanged();
         }

         bool do_trumbChanged = _trumbChanged;
         _trumbChanged = false;
         if (do_trumbChanged && OnTrumbChanged != null)
         {
            OnTrumbChanged();
         }

         bool do_documentsCacheHomeViewPointChanged = _documentsCacheHomeViewPointChanged;
         _documentsCacheHomeViewPointChanged = false;
         if (do_documentsCacheHomeViewPointChanged && OnHomeViewPointChanged != null)
         {
            // The handler gets HomeViewPoint as it is at drain time, not the value at the moment
            // the change was recorded.
            OnHomeViewPointChanged(HomeViewPoint);
         }

         // The order is removals, then additions, then field changes. Each list is detached before
         // its event fires, so documents queued by a handler go into a new list for the next pass.
         // A list exists only if a listener was attached when the item was queued.
         List<IDocument> lst = _documentsCacheRemoved;
         _documentsCacheRemoved = null;
         if ((lst != null) && (OnDocumentListRemoved != null))
         {
            OnDocumentListRemoved(lst);
         }
         lst = _documentsCacheAdded;
         _documentsCacheAdded = null;
         if ((lst != null) && (OnDocumentListAdded != null))
         {
            OnDocumentListAdded(lst);
         }

         List<DocumentChange> lstc = _documentsCacheChanged;
         _documentsCacheChanged = null;
         if ((lstc != null) && (OnDocumentListChanged != null))
         {
            OnDocumentListChanged(lstc);
         }
      }
      void tryAddDocumentsCacheAction()
      {
         // doDocumentsCacheAction stays non-null from enqueue until the drain starts, or until
         // close removes it. Any number of mutations before the drain therefore share one queued
         // call.
         if (doDocumentsCacheAction == null)
         {
            doDocumentsCacheAction = documentsCacheActionFunc;
            MainThreadActions.Add(doDocumentsCacheAction);
         }
      }
      bool isDocumentsCacheEnabled()
      {
         // Once DisableDocumentCache or Prj4_DocumentCacheBeforeCloseProject clears
         // documents_cache_enabled, nothing here sets it back, so every cache-gated method becomes
         // a no-op.
         return (documents_cache_enabled && ((HostApp.runtime & HostApp.Runtime.Unity) != 0));
      }
      public void DisableDocumentCache()
      {
         documents_cache_enabled = false;
      }
      private IDocument documentsCacheGet(string ExternalUUID)
      {
         // Returns null outside the Unity runtime, and also when the UUID is not cached.
         if ((HostApp.runtime & HostApp.Runtime.Unity) == 0) return null;
         IDocument doc = null;
         documents_cache.TryGetValue(ExternalUUID, out doc);
         return doc;
      }

      protected void doUserPropsInserted()
      {
         // Unlike the op* methods, the three doUserProps* methods skip the cache-enabled check and
         // always call do_viewer_branch_changed. The flag is set even with no listener; the drain
         // is queued only when one is attached, so the flag may wait for a later drain.
         do_viewer_branch_changed(true); // UnityBack
         _userPropsInserted = true;
         if (OnUserPropsInserted != null) tryAddDocumentsCacheAction();
      }
      protected void doUserPropsUpdated()
      {
         do_viewer_branch_changed(true); // UnityBack
         _userPropsUpdated = true;
         if (OnUserPropsUpdated != null) tryAddDocumentsCacheAction();
      }
      protected void doUserPropsDeleted()
      {
         do_viewer_branch_changed(true); // UnityBack
         _userPropsDeleted = true;
         if (OnUserPropsDeleted != null) tryAddDocumentsCacheAction();
      }
      protected void opEditorSettingsChanged(bool update_viewer_branch_changed = true)
      {
         if (!isDocumentsCacheEnabled()) return;
         // The viewer branch is marked only when both the parameter and
         // viewer_branch_changed_enable are true. DocumentsCacheApplyChangesAfterUpdate turns the
         // latter off, so changes it replays do not mark the branch.
         if (update_viewer_branch_changed && viewer_branch_changed_enable) do_viewer_branch_changed(true); // UnityBack

         _editorSettingsChanged = true;
         if (OnEditorSettingsChanged != null) tryAddDocumentsCacheAction();
      }
      protected void opViewerSceneChanged(bool fromRemote = false, bool update_viewer_branch_changed = true)
      {
         // Callers pass fromRemote=true to skip opScene3dStateChange;
         // DocumentsCacheApplyChangesAfterUpdate does so for changes that came in through sync.
         if (!fromRemote)
            opScene3dStateChange(null);
         ViewerSceneChangedCounter++;
         if (!isDocumentsCacheEnabled()) return;
         if (update_viewer_branch_changed && viewer_branch_changed_enable) do_viewer_branch_changed(true); // UnityBack

         _viewerSceneChanged = true;
         if (OnViewerSceneChanged != null) tryAddDocumentsCacheAction();
      }
      protected void opTrumbChanged(bool update_viewer_branch_changed = true)
      {
         if (!isDocumentsCacheEnabled()) return;
         if (update_viewer_branch_changed && viewer_branch_changed_enable) do_viewer_branch_changed(true); // UnityBack

         _trumbChanged = true;
         if (OnTrumbChanged != null) tryAddDocumentsCacheAction();
      }
      protected void opHomeViewPointChanged(bool update_viewer_branch_changed = true)
      {
         if (!isDocumentsCacheEnabled()) return;
         if (update_viewer_branch_changed && viewer_branch_changed_enable) do_viewer_branch_changed(true); // UnityBack

         _documentsCacheHomeViewPointChanged = true;
         if (OnHomeViewPointChanged != null) tryAddDocumentsCacheAction();
      }
      void documentsCacheAdd(string ExternalUUID, IDocument doc, bool update_viewer_branch_changed = true)
      {
         if (!isDocumentsCacheEnabled()) return;
         if (update_viewer_branch_changed && viewer_branch_changed_enable) do_viewer_branch_changed(true); // UnityBack

         // An existing entry keeps its original object. The doc is still appended to the added
         // list on every call, so adding one UUID twice in a batch reports it twice.
         if (!documents_cache.ContainsKey(ExternalUUID))
            documents_cache.Add(ExternalUUID, doc);
         if (OnDocumentListAdded != null)
         {
            if (_documentsCacheAdded == null)
               _documentsCacheAdded = new List<IDocument>();
            _documentsCacheAdded.Add(doc);
            tryAddDocumentsCacheAction();
         }

         Sheet sheet = doc as Sheet;
         if (sheet != null)
         {
            if (sheet.body != null)
            {
               if (sheet.body.IsCDELink(ContentSubtype.Sheet))
               {
                  lock (mapSheet2CDELink)
                  {
                     CDELink cdeLink = sheet.body.GetCDELink(ContentSubtype.Sheet);
                     // The key is Provider and FileId joined with no separator. For example,
                     // Provider "p" with FileId "7" gives "p7". GetSheetsByCDELink builds the same
                     // key the same way.
                     string CDELink_Key = cdeLink.Provider + cdeLink.FileId;

                     documentCacheSheetCDELinkAdd(ExternalUUID, CDELink_Key);
                  }
               }
            }
         }
      }
      /// <summary>
      /// Caller must hold the lock on mapSheet2CDELink. A sheet that is already mapped keeps its
      /// old key, so changing a sheet's link needs documentCacheSheetCDELinkRemove first, as
      /// documentsCacheChange does.
      /// </summary>
      private void documentCacheSheetCDELinkAdd(string ExternalUUID, string cde_key)
      {
         if (!mapSheet2CDELink.ContainsKey(ExternalUUID))
         {
            mapSheet2CDELink.Add(ExternalUUID, cde_key);
            HashSet<string> hs = null;
            if (!mapCDELink2Sheets.TryGetValue(cde_key, out hs))
            {
               hs = new HashSet<string>();
               mapCDELink2Sheets.Add(cde_key, hs);
            }

            hs.Add(ExternalUUID);
         }
      }

      void documentsCacheRemove(string ExternalUUID, IDocument idoc, bool update_viewer_branch_changed = true)
      {
         // A null document is ignored entirely. Otherwise it is marked removed even when the cache
         // is disabled, so holders of the object can see it is gone.
         if (idoc == null) return;

         idoc.removed = true;

         if (!isDocumentsCacheEnabled()) return;
         // Unlike add, this passes the current is_viewer_branch_changed() value rather than true,
         // so the branch state is re-applied rather than forced on.
         if (update_viewer_branch_changed && viewer_branch_changed_enable) do_viewer_branch_changed(is_viewer_branch_changed()); // UnityBack

         if (documents_cache.ContainsKey(ExternalUUID))
            documents_cache.Remove(ExternalUUID);
         if (OnDocumentListRemoved != null)
         {
            if (_documentsCacheRemoved == null)
               _documentsCacheRemoved = new List<IDocument>();
            _documentsCacheRemoved.Add(idoc);
            tryAddDocumentsCacheAction();
         }

         Sheet sheet = idoc as Sheet;
         if (sheet != null)
         {
            // The lock is taken for any Sheet, even one with no link; the remove is a no-op when
            // the sheet is unmapped.
            lock (mapSheet2CDELink)
            {
               documentCacheSheetCDELinkRemove(ExternalUUID);
            }
         }

      }

      private void documentCacheSheetCDELinkRemove(string ExternalUUID)
      {
         // Caller must hold the lock. The two maps must stay in step, since the indexer on
         // mapCDELink2Sheets expects the key to exist. An emptied HashSet stays in the map, and
         // GetSheetsByCDELink checks Count for that case.
         string cde_key = null;
         if (mapSheet2CDELink.TryGetValue(ExternalUUID, out cde_key))
         {
            mapSheet2CDELink.Remove(ExternalUUID);
            HashSet<string> hs = mapCDELink2Sheets[cde_key];
            hs.Remove(ExternalUUID);
         }
      }

      void documentsCacheChange(string ExternalUUID, IDocument idoc, DocumentChange.Field fields, IDocumentBodyChange docBodyChange = null, bool update_viewer_branch_changed = true)
      {
         // Records a DocumentChange of document, changed fields and optional body change, then
         // re-syncs the sheet's CDE link index. Each call appends, so several changes to one
         // document in a batch arrive as several entries.
         if (!isDocumentsCacheEnabled()) return;
         if (update_viewer_branch_changed && viewer_branch_changed_enable) do_viewer_branch_changed(is_viewer_branch_changed()); // UnityBack

         if (OnDocumentListChanged != null)
         {
            if (_documentsCacheChanged == null)
               _documentsCacheChanged = new List<DocumentChange>();
            _documentsCacheChanged.Add(new DocumentChange { doc = idoc, fields = fields, change = docBodyChange });
            tryAddDocumentsCacheAction();
         }

         Sheet sheet = idoc as Sheet;
         if (sheet != null)
         {
            lock (mapSheet2CDELink)
            {
               string cde_key = null;
               mapSheet2CDELink.TryGetValue(ExternalUUID, out cde_key);

               string new_cde_key = null;
               if (sheet.body != null)
               {
                  if (sheet.body.IsCDELink(ContentSubtype.Sheet))
                  {
                     CDELink cdeLink = sheet.body.GetCDELink(ContentSubtype.Sheet);
                     new_cde_key = cdeLink.Provider + cdeLink.FileId;
                  }
               }

               // Worked cases: old "p7" and new null removes only; old null and new "p7" adds
               // only; old "p7" and new "q9" removes then adds; equal keys do nothing. The removal
               // has to come first because documentCacheSheetCDELinkAdd ignores sheets that are
               // already mapped.
               if (!string.Equals(cde_key, new_cde_key))
               {
                  if (!String.IsNullOrEmpty(cde_key))
                     documentCacheSheetCDELinkRemove(ExternalUUID);
                  if (!String.IsNullOrEmpty(new_cde_key))
                     documentCacheSheetCDELinkAdd(ExternalUUID, new_cde_key);
               }
            }
         }
      }

      public List<Sheet> GetSheetsByCDELink(string Provider, string FileId)
      {
         // Returns the cached Sheet objects linked to this provider and file. It returns null when
         // the key is unknown or its set is empty. UUIDs missing from documents_cache are skipped,
         // so the list can be shorter than the set, or empty rather than null.
         string cde_key = Provider + FileId;
         lock (mapSheet2CDELink)
         {
            HashSet<string> hs = null;
            if (mapCDELink2Sheets.TryGetValue(cde_key, out hs))
            {
               if (hs.Count > 0)
               {
                  List<Sheet> lst = new List<Sheet>(hs.Count);
                  foreach (string ExternalUUID in hs)
                  {
                     IDocument idoc = null;
                     if (documents_cache.TryGetValue(ExternalUUID, out idoc))
                     {
                        Sheet sheet = idoc as Sheet;
                        if (sheet != null)
                           lst.Add(sheet);
                     }
                  }
                  return lst;
               }
            }
         }
         return null;
      }

      public void Prj4_DocumentCacheBeforeCloseProject()
      {
         // Disables the cache for good, passes every cached document to OnDocumentListClosed and
         // takes out a queued drain, so no more events are raised. The dictionary is emptied only
         // when a close listener is attached, and the sheet link maps are not cleared. An
         // exception from the handler is logged and does not stop the unqueue below.
         if (!isDocumentsCacheEnabled()) return;
         documents_cache_enabled = false;
         if (OnDocumentListClosed != null)
         {
            List<IDocument> lst = new List<IDocument>(documents_cache.Count);
            foreach (KeyValuePair<string, IDocument> pair in documents_cache)
               lst.Add(pair.Value);
            documents_cache.Clear();
            try
            {
               OnDocumentListClosed(lst);
            }
            catch (Exception ex)
            {
               Log.Write(ex.ToString());
            }
         }
         if (doDocumentsCacheAction != null)
         {
            MainThreadActions.Rem(doDocumentsCacheAction);
            doDocumentsCacheAction = null;
         }
      }

      public void DocumentsCacheApplyChangesAfterUpdate(int fromNumber, String exclude = "")
      {
         // HomeViewPointChange, EditorSettingsChange, ViewerSceneChange, Add Doc, Remove Doc, docChanged
         if (!isDocumentsCacheEnabled()) return;
         // fromNumber is the lowest revision number that counts as new, and a revision whose uuid
         // equals exclude is ignored. A revision qualifies if it is on the main branch or is the
         // current revision. Nothing is done without a current revision.
         if (_currentProjectRev == null) return;

         // Switched off so that the op* calls and document updates below leave the viewer branch
         // flag alone. It is switched back on only after the transaction call returns.
         viewer_branch_changed_enable = false;

         bool editorSettingsChanged = false;
         bool viewerSceneChanged = false;
         bool trumbChanged = false;
         bool homeViewPointChanged = false;
         Dictionary<String, IDocument> changes = new Dictionary<string, IDocument>();
         // Collects each changed UUID at most once, and only if it is a key in documents_cache;
         // uncached documents are ignored.
         Action<String> addChangedDocument = (uuid) =>
         {
            if (!changes.ContainsKey(uuid))
            {
               IDocument doc;
               if (documents_cache.TryGetValue(uuid, out doc))
                  changes.Add(uuid, doc);
            }
         };

         try_transaction_rollback((dbc) =>
         {
            ProjectRev current_pr = currentProjectRev;

            // Runs only when the home_viewpoint_changed project param is false. It compares the
            // main revision just before the range with the current one. For example, fromNumber 10
            // looks up main revision 9; if no such row exists, the flag stays false.
            if (!ParamAsBool(ProjectParamType.home_viewpoint_changed))
            {
               int prevNum = (fromNumber - 1);
               ProjectRev pr = dbc.Table<ProjectRev>().Where(row => (row.number == prevNum) && (row.branch_type == ProjectBranchType.main)).FirstOrDefault();
               if (pr != null)
                  homeViewPointChanged = !string.Equals(pr.home_viewpoint_uuid, _currentProjectRev.home_viewpoint_uuid);
            }

            // получить editorSettingsChanged
            List<Responce> responces = dbc.Query<Responce>(
               "SELECT max(pr.number) AS number " +
               "FROM Content c " +
               "INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id " +
               "WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? AND c.content_type == ? " +
               "GROUP BY c.content_type",
               ProjectBranchType.main, current_pr.id, fromNumber, exclude, ContentType.e_settings);
            // The query filters on one content type and groups by it, so it gives zero or one row.
            // Any row means a qualifying revision in range wrote editor settings content. The
            // thumb and user_props queries below follow the same pattern.
            if (responces != null)
            {
               if (responces.Count > 0)
                  editorSettingsChanged = true;
            }

            // получить trumbChanged
            List<Responce> trumbResponces = dbc.Query<Responce>(
               "SELECT max(pr.number) AS number " +
               "FROM Content c " +
               "INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id " +
               "WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? AND c.content_type == ? " +
               "GROUP BY c.content_type",
               ProjectBranchType.main, current_pr.id, fromNumber, exclude, ContentType.thumb);
            if (trumbResponces != null)
            {
               if (trumbResponces.Count > 0)
                  trumbChanged = true;
            }

            // получить viewerSceneChanged из UserProps
            List<Responce> viewerResponces = dbc.Query<Responce>(
               "SELECT max(pr.number) AS number " +
               "FROM Content c " +
               "INNER JOIN ProjectRev pr ON c.project_revision_id == pr.id " +
               "WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? AND c.content_type == ? " +
               "GROUP BY c.content_type",
               ProjectBranchType.main, current_pr.id, fromNumber, exclude, ContentType.user_props);
            if (viewerResponces != null)
            {
               if (viewerResponces.Count > 0)
                  viewerSceneChanged = true;
            }

            // DocumentContent
            List<Responce> docResponces = null;
            // For an import branch the table name comes from selectSliceDCName and is spliced into
            // the SQL text. The braced block after the if is not part of it and always runs.
            string rdc_db = "DocumentContent";
            if (current_pr.branch_type == ProjectBranchType.import)
               rdc_db = selectSliceDCName(dbc, current_pr);
            {
               // The maxres subquery finds, for each document, the highest qualifying revision
               // number with content, and the outer join picks the content row at that number. For
               // example, content in revisions 10 and 12 with fromNumber 11 gives one row, at 12.
               // The four filter values are bound twice, once for each WHERE.
               docResponces = dbc.Query<Responce>(
                  "SELECT pr.number AS number, d.external_uuid AS external_uuid, d.type as document_type " +
                  " FROM " + rdc_db + " dc, (" +
                  "SELECT max(Tpr.number) AS number, Td.id as d_id " +
                  "FROM " + rdc_db + " Tdc " +
                  "INNER JOIN Document Td ON Tdc.document_id == Td.id " +
                  "INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id " +
                  "WHERE (Tpr.branch_type == ? OR Tpr.id == ?) AND Tpr.number >= ? AND Tpr.uuid != ? GROUP BY Td.id) maxres " +
                  "INNER JOIN Document d ON dc.document_id == d.id " +
                  "INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id " +
                  "WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? " +
                  "AND pr.number = maxres.number AND d.id = maxres.d_id",
                  ProjectBranchType.main, current_pr.id, fromNumber, exclude, ProjectBranchType.main, current_pr.id, fromNumber, exclude);
               if (docResponces != null)
               {
                  foreach (Responce rdoc in docResponces)
                  {
                     addChangedDocument(rdoc.external_uuid);
                     // A changed cad document counts as a scene change as well as a document
                     // change.
                     if (rdoc.document_type == DocumentType.cad)
                        viewerSceneChanged = true;
                  }
               }
            }


            // DocumentPartContent
            List<Responce> docPartResponces = null;
            string rdpc_db = "DocumentPartContent";
            if (current_pr.branch_type == ProjectBranchType.import)
               rdpc_db = selectSliceDPCName(dbc, current_pr);
            {
               // Mirrors the document query for parts, using the slice table from
               // selectSliceDPCName on import branches. A part's external_uuid adds a change only
               // if it is itself a documents_cache key.
               docPartResponces = dbc.Query<Responce>(
                  "SELECT pr.number AS number, dp.external_uuid AS external_uuid, dp.type AS document_part_type " +
                  "FROM " + rdpc_db + " dpc, (" +
                  "SELECT max(Tpr.number) AS number, Tdp.id as dp_id " +
                  "FROM " + rdpc_db + " Tdpc " +
                  "INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id " +
                  "INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id " +
                  "WHERE (Tpr.branch_type == ? OR Tpr.id == ?) AND Tpr.number >= ? AND Tpr.uuid != ? GROUP BY Tdp.id) maxres " +
                  "INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id " +
                  "INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id " +
                  "WHERE (pr.branch_type == ? OR pr.id == ?) AND pr.number >= ? AND pr.uuid != ? " +
                  "AND pr.number = maxres.number AND dp.id = maxres.dp_id",
                  ProjectBranchType.main, current_pr.id, fromNumber, exclude, ProjectBranchType.main, current_pr.id, fromNumber, exclude);
               if (docPartResponces != null)
               {
                  foreach (Responce rdocPart in docPartResponces)
                  {
                     addChangedDocument(rdocPart.external_uuid);
                     // cad_part and instance_cad_part changes also mark the scene changed.
                     if (rdocPart.document_part_type == DocumentPartType.cad_part || rdocPart.document_part_type == DocumentPartType.instance_cad_part)
                        viewerSceneChanged = true;
                  }
               }
            }


            // Notifications are raised only after every query has run. The scene change is passed
            // as remote, so opScene3dStateChange is not called for it.
            if (editorSettingsChanged)
               opEditorSettingsChanged();
            if (viewerSceneChanged)
               opViewerSceneChanged(true);
            if (trumbChanged)
               opTrumbChanged();
            if (homeViewPointChanged)
               opHomeViewPointChanged();
            foreach (KeyValuePair<string, IDocument> pair in changes)
            {
               IDocument doc = pair.Value;
               doc.UpdateAfterSynk();
            }

            // The sheet and viewpoint valid flags are cleared before the reloads, and GetFolders,
            // GetViewPoints and GetListSheets are called with true, so the lists are rebuilt from
            // the database rather than served from memory.
            documents_cache_sheets_valid = false;
            documents_cache_viewpoints_valid = false;
            GetFolders(true);
            GetViewPoints(true);
            GetListSheets(true);
            GetTracks();

            return ResultInfo.Ok;
         });

         viewer_branch_changed_enable = true;
      }

      #endregion

      #region LinkLocation

      /// <summary>
      /// Memoizes the deserialized location per content id. A null location is cached as null, so
      /// later calls with that id return null without deserializing. Only content_id is the key, so
      /// a different response with the same id gets the first result.
      /// </summary>
      [Obsolete]
      public LinkLocation GetLinkLocation(Responce responce)
      {
         if (responce == null)
            return null;

         LinkLocation ll;
         int content_id = responce.content_id;
         if (!linkLocationsByContentId.TryGetValue(content_id, out ll))
         {
            if (responce.location != null)
               ll = LinkLocation.Deserialize(responce.location);
            linkLocationsByContentId[content_id] = ll;
         }
         return ll;
      }

      [Obsolete]
      private void ClearLinkLocationsDictionary()
      {
         linkLocationsByContentId.Clear();
      }


      #endregion

      #region ProjectExternalLinks

      public void onExternalLinksChanged(ProjectExternalLinks externalLinks)
      {
         try
         {
            // Acts only when the links differ from the stored ones. The in-memory params are
            // replaced before persisting, and the ParamSet result is ignored. Any exception,
            // including one from an OnExternalLinksChanged handler, is logged and swallowed.
            if (!ProjectExternalLinks.IsEquals(Params.ExternalLinks, externalLinks))
            {
               Params.ExternalLinks = externalLinks;
               updateProjectExternalLinks();

               Log.Write("Project.OnExternalLinksChanged");

               if (OnExternalLinksChanged != null)
                  OnExternalLinksChanged(Params.ExternalLinks);
            }

         }
         catch (Exception e)
         {
            Log.Write(e.ToString());
         }
      }

      public ResultInfo updateProjectExternalLinks()
      {
         // Null links are persisted as a null byte array rather than as a serialized empty value.
         if (Params.ExternalLinks != null)
            return ParamSet(ProjectParamType.external_links, ProjectExternalLinks.SerializeToBytes(Params.ExternalLinks));
         else
            return ParamSet(ProjectParamType.external_links, (byte[])null);
      }
      #endregion ProjectExternalLinks

      public void tryUpdateOldCacheLicenceId(int license_id)
      {
         // The param is written only when the value differs, so an unchanged license id causes no
         // database write.
         int olid = ParamAsInt(ProjectParamType.license_id);
         if (olid != license_id)
            ParamSet(ProjectParamType.license_id, license_id);
      }
      public void tryUpdateOldCacheOwnerFullName(string ownerFullName)
      {
         string cachedOwnerFullName = ParamAsString(ProjectParamType.ownerFullName);
         if (cachedOwnerFullName != ownerFullName)
            ParamSet(ProjectParamType.ownerFullName, ownerFullName);
      }

      protected bool gc_branches()
      {
         // In one commit transaction, deletes every revision branch other than main and viewer,
         // then runs revisionSlicesGC. The first DeleteBranch failure returns SQLError and ends
         // the callback before revisionSlicesGC runs, and the method returns false, which makes
         // CacheGC stop before touching files.
         var res = try_transaction_commit(dbc =>
         {
            TableQuery<ProjectRev> tableQuery = dbc.Table<ProjectRev>().Where(row => (row.branch_type != ProjectBranchType.main) && (row.branch_type != ProjectBranchType.viewer));
            if (tableQuery != null)
            {
               foreach (ProjectRev pr in tableQuery)
               {
                  if (!DeleteBranch(pr, true))
                     return new ResultInfo(Result.SQLError);
               }
            }

            revisionSlicesGC(dbc);

            return ResultInfo.Ok;
         });
         return (res.IsOk);
      }

      protected void gc_folders(List<IContent> all_content, HashSet<string> excludeDirs)
      {
         // Keep lists: needed_files holds lowercased full paths matched exactly, and
         // needed_file_names holds lowercased bare names kept in any folder.
         HashSet<string> needed_files = new HashSet<string>();
         HashSet<string> needed_file_names = new HashSet<string>();

         Func<DirectoryInfo, bool> clear = null;
         // The lambda is declared null first so it can call itself. It returns true only when
         // every file and subfolder under the folder was removed. A kept file makes its folder
         // return false, so every ancestor folder is kept too.
         clear = folder =>
         {
            bool isCleared = true;
            // Delete files
            FileInfo[] files = folder.GetFiles();
            if (files != null)
            {
               foreach (FileInfo file in files)
               {
                  string file_name = file.Name;
                  if (".".Equals(file_name) || "..".Equals(file_name))
                  {
                     continue;
                  }
                  // Both sides are lowercased full paths, so matching ignores case. For example, a
                  // stored "c:\p\a.bin" keeps a file found as "C:\P\A.BIN".
                  string file_path = Path.GetFullPath(file.FullName).ToLowerInvariant();
                  if (needed_files.Contains(file_path))
                  {
                     isCleared = false;
                     continue;
                  }
                  if (needed_file_names.Contains(file_name.ToLowerInvariant()))
                  {
                     isCleared = false;
                     continue;
                  }
                  try
                  {
                     // The read-only flag is cleared so that Delete can succeed. Any failure just
                     // marks the folder as not cleared, and the walk goes on.
                     if (file.IsReadOnly)
                        file.IsReadOnly = false;
                     file.Delete();
                  }
                  catch
                  {
                     isCleared = false;
                     continue;
                  }
               }
            }
            // Delete folders
            DirectoryInfo[] folders = folder.GetDirectories();
            if (folders != null)
            {
               foreach (DirectoryInfo sub_folder in folders)
               {
                  string dir_name = sub_folder.Name;
                  if (".".Equals(dir_name) || "..".Equals(dir_name))
                  {
                     continue;
                  }
                  // Excluded folders are skipped at any depth without being entered, and without
                  // marking the parent uncleared. A parent that still holds one then fails its
                  // non-recursive Delete, which is caught and keeps the parent.
                  if (excludeDirs != null && excludeDirs.Contains(dir_name))
                  {
                     continue;
                  }
                  if (clear(sub_folder))
                  {
                     try
                     {
                        sub_folder.Delete();
                     }
                     catch
                     {
                        isCleared = false;
                        continue;
                     }
                  }
                  else
                  {
                     isCleared = false;
                     continue;
                  }
               }
            }
            return isCleared;
         };
         try
         {
            if (all_content != null)
            {
               // The title file, the database files with their SQLite -shm, -wal and -journal
               // companions, and any props.db are always kept. The root folder itself is walked
               // but never deleted, since clear is called on it without a following Delete.
               needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), ProjectTitleFileName)).ToLowerInvariant());
               needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), ".db5")).ToLowerInvariant());
               needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), ".db5-shm")).ToLowerInvariant());
               needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), ".db5-wal")).ToLowerInvariant());
               needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), ".db5-journal")).ToLowerInvariant());
               needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), "markers.db")).ToLowerInvariant());
               needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), "markers.db-shm")).ToLowerInvariant());
               needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), "markers.db-wal")).ToLowerInvariant());
               needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), "markers.db-journal")).ToLowerInvariant());
               needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), "clashes.db")).ToLowerInvariant());
               needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), "clashes.db-shm")).ToLowerInvariant());
               needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), "clashes.db-wal")).ToLowerInvariant());
               needed_files.Add(Path.GetFullPath(Path.Combine(Prj4_FolderPath(), "clashes.db-journal")).ToLowerInvariant());
               needed_file_names.Add("props.db");

               foreach (IContent content in all_content)
               {
                  // Every path index of every content item is kept, except empty entries, CDE-link
                  // entries and those with no local path.
                  int pathes = content.Pathes();
                  for (int i = 0; i < pathes; ++i)
                  {
                     if (content.IsEmpty(i) || content.IsCDELinkByIndex(i))
                     {
                        continue;
                     }
                     string file_path = content.FullLocalPathByIndex(i);
                     if (string.IsNullOrEmpty(file_path))
                     {
                        continue;
                     }
                     file_path = Path.GetFullPath(file_path).ToLowerInvariant();
                     if (!needed_files.Contains(file_path))
                        needed_files.Add(file_path);
                  }
               }
               DirectoryInfo folder = new DirectoryInfo(Prj4_FolderPath());
               clear(folder);
            }
         }
         catch (Exception e)
         {
            Log.Write(e.ToString());
         }
      }

      public virtual void CacheGC()
      {
         // Branch pruning runs first; if it fails, no files are deleted.
         if (!gc_branches())
            return;

         // If AllContent returns null, the ?. skips AddRange and gc_folders gets null, which
         // deletes nothing.
         List<IContent> allContent = AllContent(false);
         // A local project's documents (its cads and their parts' scenes) are its own files, not a cache.
         allContent?.AddRange(allDocumentContent());
         // The folder names are compared ignoring case here, while file matching in gc_folders
         // relies on lowercasing instead.
         HashSet<string> excludeDirs = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
         excludeDirs.Add(".markers");
         excludeDirs.Add(".clashes");
         gc_folders(allContent, excludeDirs);
      }

      /// <summary>The contents of every document and document part, of every revision.</summary>
      List<IContent> allDocumentContent()
      {
         // Reads each table fully with ToList before the per-row Find lookups. Rows whose document
         // or part no longer exists are skipped, and null results from the create functions are
         // removed afterwards.
         var contents = new List<IContent>();
         try_transaction_rollback((dbc) =>
         {
            foreach (var row in dbc.Table<DocumentContent>().ToList())
               if (dbc.Find<db.Document>(row.document_id) is db.Document doc)
                  contents.Add(createDocumentContent(row, doc.type, ReadLocation(dbc, row)));
            foreach (var row in dbc.Table<DocumentPartContent>().ToList())
               if (dbc.Find<db.DocumentPart>(row.document_part_id) is db.DocumentPart part)
                  contents.Add(createDocumentPartContent(row, part.type, ReadLocation(dbc, row)));
            return ResultInfo.Ok;
         });
         contents.RemoveAll(c => c == null);
         return contents;
      }
      static bool locationIsEmpty(byte[] location)
      {
         // Only a null location counts as empty; a zero-length array does not.
         return location == null;
      }
   }
}
