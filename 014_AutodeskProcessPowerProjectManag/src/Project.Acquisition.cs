/*
 * Extends the project document with rule, trigger and acquisition handling, and with the audit and
 * compress passes over its cached database. Triggers and rules are stored as XML subtrees of this
 * document. The Save methods serialize the in-memory collections and splice the result in. The
 * Load methods read the subtree back, then reinitialize the rule and acquisition managers. The
 * public acquisition methods forward to a lazily created AcquisitionManager bound to this project.
 * Audit and Compress each switch the database to exclusive mode around their work and restore the
 * previous mode afterwards, with Audit ending in the overridable AuditAcquisition.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Xml;
using System.IO;
using System.IO.Packaging;
using System.Collections.Specialized;
using System.Runtime.InteropServices;

using Autodesk.ProcessPower.PnPProjectProperties;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects.Dependency;
using Autodesk.ProcessPower.DataObjects.Synchronization;

using Autodesk.ProcessPower.ProjectManager.Acquisition;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.RuntimeEx;
using Autodesk.AutoCAD.EditorInput;

using acad = Autodesk.AutoCAD.ApplicationServices;
using PnPCommon;

namespace Autodesk.ProcessPower.ProjectManager
{
    public abstract partial class Project : XmlDocument
    {
        /// <summary>
        /// Created on first access and bound to this project, so every acquisition call below
        /// shares one manager and its state; the Initialize call in LoadRules goes through this
        /// same instance.
        /// </summary>
        internal AcquisitionManager AcquisitionManager
        {
            get
            {
                if (m_acquisitionManager == null)
                {
                    m_acquisitionManager = new AcquisitionManager(this);
                }

                return m_acquisitionManager;
            }
        }

        /// <summary>
        /// Handlers are kept in a static delegate, so a subscriber receives events raised by every
        /// Project instance, not only the one it subscribed through. Combine and Remove accept a
        /// null current list, so the first add and the last remove need no special case.
        /// </summary>
        public static event PnPObjectPropertyEventHandler ObjectPropertyEvent
        {
            add
            {
                s_objectPropertyEvent = (PnPObjectPropertyEventHandler)Delegate.Combine(s_objectPropertyEvent, value);
            }
            remove
            {
                s_objectPropertyEvent = (PnPObjectPropertyEventHandler)Delegate.Remove(s_objectPropertyEvent, value);
            }
        }
        internal void FireObjectPropertyEvent(PnPObjectPropertyEventArgs args)
        {
            // Passes this project as sender; the null-conditional call makes raising a no-op when
            // nobody has subscribed.
            s_objectPropertyEvent?.Invoke(this, args);
        }

        #region "Triggers"
          /// <summary>
          /// Holds the collection assigned by LoadTriggers; SaveTriggers writes whatever this
          /// instance holds back into the document.
          /// </summary>
          public PnPTriggersCollection Triggers
          {
            get { return m_triggers; }
          }

          /// <summary>
          /// Round-trips the trigger collection through XML. The collection writes itself to a
          /// memory stream, a scratch document parses it, and its root is imported and inserted
          /// here. Exceptions are swallowed, so a failure before the replace leaves the previously
          /// stored trigger node untouched.
          /// </summary>
          private void SaveTriggers()
          {
            MemoryStream ms = null;
            try
            {
              // Generate a memory stream
              ms = new MemoryStream();
              this.Triggers.ToXmlStream(ms);
              // Rewind so the parser reads from the start of what was just written.
              ms.Position = 0;

              // Load the Xml document.
              XmlDocument xmlDoc = new XmlDocument();
              xmlDoc.Load(ms);
              ms.Close();

              // Get the element to save and clear any attributes.
              XmlElement element = xmlDoc.DocumentElement;
              // A deep ImportNode is needed because a node owned by the scratch document cannot be
              // inserted into this one directly.
              XmlNode savedTriggers = ImportNode(element, true);
              if (savedTriggers is XmlElement)
                ((XmlElement)savedTriggers).RemoveAllAttributes();

              // Check if the collection element already exists and replace it O/w create a new one.
              XmlNode triggersdata = DocumentElement.SelectSingleNode(PROJECTTRIGGERS);
              // Replacing in place keeps a single trigger node in the document across repeated
              // saves instead of accumulating copies.
              if (triggersdata != null)
                triggersdata.ParentNode.ReplaceChild(savedTriggers, triggersdata);
              else
                DocumentElement.AppendChild(savedTriggers);
            }
            catch
            {
            }
            finally
            {
              ms.Dispose();
            }
          }

          /// <summary>
          /// Rebuilds the trigger collection from the stored node. If no node exists, the current
          /// collection is kept and no re-sort happens. WriteTo emits the node itself as well as
          /// its children, so the stream holds a complete element for FromXmlStream.
          /// </summary>
          private void LoadTriggers()
          {
            try
            {
              // Retrieve collection data.
              XmlNode trigContent = DocumentElement.SelectSingleNode(PROJECTTRIGGERS);
              if (trigContent != null)
              {
                string collSource = trigContent.InnerXml;
                MemoryStream ms = new MemoryStream();
                // The writer uses the encoding named in this document's XML declaration, resolved
                // by the Encoding property below.
                XmlTextWriter xw = new XmlTextWriter(ms, this.Encoding);
                trigContent.WriteTo(xw);
                // Flush moves buffered output into the memory stream before it is rewound and
                // read.
                xw.Flush();
                ms.Position = 0;
                PnPTriggersCollection coll = PnPTriggersCollection.FromXmlStream(ms);
                xw.Close();
                // The field changes only after deserialization succeeded; an exception jumps to
                // the empty catch and leaves the old collection in place.
                m_triggers = coll;
                // Sorting runs after the swap, so the rule manager orders the triggers just
                // loaded.
                this.RuleManager.SortTriggers();
              }
            }
            catch
            {
            }
          }
        #endregion

        #region "Rules"
          public PnPRulesCollection Rules
          {
            get { return m_rules; }
          }
          /// <summary>
          /// Reports the rule engine's processing flag, letting callers detect that rule evaluation
          /// is in progress.
          /// </summary>
          public bool IsProcessingRules
          {
            get { return this.RuleManager.RuleEngine.IsProcessing; }
          }

          private void RegisterCustomRule(Type ruletype)
          {
              PnPRulesCollection.EnlistRuleForSerialization(typeof(PnPPropertyAcquisitionRule));
          }

          /// <summary>
          /// Persists the rules under a PROJECTRULES wrapper element created in this document.
          /// Unlike SaveTriggers, the serialized root is nested inside that wrapper rather than
          /// inserted directly. LoadRules therefore searches for ArrayOfPnPRule beneath
          /// ProjectRules.
          /// </summary>
          private void SaveRules()
          {
            // Generate a memory stream 
            MemoryStream memstream = new MemoryStream();
            try
            {
              // Purge unused inactive rules
              this.RuleManager.Purge();

              // Serialize the Rules collection
              memstream = new MemoryStream();
              // Purge has already dropped unused inactive rules, so only the remaining rules are
              // serialized.
              this.Rules.ToXmlStream(memstream);

              memstream.Position = 0;

              // Load the Xml document.
              XmlDocument xmlDoc = new XmlDocument();
              xmlDoc.Load(memstream);
              memstream.Close();

              // Get the element to save.
              XmlNode element = xmlDoc.DocumentElement;

              // Add this to a new node and replace if required.
              XmlNode rulenode = CreateElement(PROJECTRULES);
              // The imported copy becomes the only child of the fresh wrapper; the whole wrapper
              // then replaces any previous one, so repeated saves leave one rules node.
              rulenode.AppendChild(ImportNode(element, true));

              // Look for any existing rule and remove it.
              XmlNode prevnode = DocumentElement.SelectSingleNode(PROJECTRULES);
              if (prevnode != null)
                prevnode.ParentNode.ReplaceChild(rulenode, prevnode);
              else
                DocumentElement.AppendChild(rulenode);
            }
            catch (Exception)
            {
            }
            finally
            {
              memstream.Dispose();
            }
          }

          /// <summary>
          /// Reads the stored rules back, then initializes the rule and acquisition managers. Both
          /// Initialize calls run even when no rules node exists. An exception during
          /// deserialization skips them, because they share the same try block.
          /// </summary>
          private void LoadRules()
          {
              XmlNode rulecontent = null;
            
              try
              {

                  // The double slash matches ArrayOfPnPRule at any depth under ProjectRules, not
                  // only as a direct child.
                  rulecontent = DocumentElement.SelectSingleNode("ProjectRules//ArrayOfPnPRule");
                  if (rulecontent != null)
                  {
                      string rulesource = rulecontent.InnerXml;
                      MemoryStream ms = new MemoryStream();
                      XmlTextWriter tw = new XmlTextWriter(ms, this.Encoding);
                      rulecontent.WriteTo(tw);
                      tw.Flush();
                      ms.Position = 0;

                      PnPRulesCollection rules = PnPRulesCollection.FromXmlStream(ms);

                      tw.Close();
                      // As with triggers, m_rules changes only after a successful parse.
                      m_rules = rules;

                  }

                  // Update the database for any missing changes
                  this.RuleManager.Initialize();
                  // Acquisition setup runs after the rule manager has been initialized from the
                  // rule set just assigned.
                  this.AcquisitionManager.Initialize();
              }
              catch (Exception)
              {
              }
          }

        #endregion

    #region "Acquisition"
        /// <summary>
        /// Forwards unchanged to the acquisition manager; how a null initializeOnly is treated is
        /// decided there.
        /// </summary>
        public bool SetAcquisitionSource(PnPObjectProperty property, PnPProperty sourceProperty,
                                         bool? initializeOnly, PnPAcquisitionRelationship relConstraint)
        {
            return AcquisitionManager.SetAcquisitionSource(property, sourceProperty, initializeOnly,
                                                           relConstraint);
        }


        public bool IsAcquisitionProperty(PnPObjectProperty property)
        {
            return AcquisitionManager.IsAcquisitionProperty(property);
        }


        public bool IsAcquisitionProperty(string className, string propertyName)
        {
            return AcquisitionManager.IsAcquisitionProperty(className, propertyName);
        }


        /// <summary>
        /// Unlike the other forwarders, this one catches any exception from the manager and returns
        /// false, so callers cannot tell a thrown error from a refused update.
        /// </summary>
        public bool SetAcquisitionStatus(int rowid, string propertyName, AcquisitionStatus status)
        {
            var set = false;
            try
            {
                set = AcquisitionManager.SetAcquisitionStatus(rowid, propertyName, status);
            }
            catch (Exception)
            {
               
            }

            return set;
        }

        public AcquisitionStatus? GetAcquisitionStatus(int rowid, string propertyName)
        {
            return AcquisitionManager.GetAcquisitionStatus(rowid, propertyName);
        }

        /// <summary>
        /// Batch form of the status lookup; the dictionary comes straight from the manager, keyed
        /// by property name.
        /// </summary>
        public Dictionary<string, AcquisitionStatus?> GetAcquisitionStatus(int rowid, StringCollection propertyNames)
        {
            return AcquisitionManager.GetAcquisitionStatus(rowid, propertyNames);
        }

        /// <summary>
        /// Takes an already fetched row instead of a row id and goes to the matching manager
        /// overload.
        /// </summary>
        public AcquisitionStatus? GetAcquisitionStatusRow(PnPRow row, string propertyName)
        {
            return AcquisitionManager.GetAcquisitionStatus(row, propertyName);
        }

        public bool SetAcquisitionIsInitializeOnly(PnPObjectProperty property, bool initializeOnly)
        {
            return AcquisitionManager.SetAcquisitionIsInitializeOnly(property, initializeOnly);
        }


        /// <summary>
        /// A null result is passed through from the manager unchanged.
        /// </summary>
        public bool? GetAcquisitionIsInitializeOnly(PnPObjectProperty property)
        {
            return AcquisitionManager.GetAcquisitionIsInitializeOnly(property);
        }


        public bool AddAcquisitionDefinition(PnPAcquisitionDefinition definition)
        {
            return AcquisitionManager.AddAcquisitionDefinition(definition);
        }


        public bool RemoveAcquisitionDefinition(PnPObjectProperty property)
        {
            return AcquisitionManager.RemoveAcquisitionDefinition(property);
        }


        public List<PnPAcquisitionDefinition> GetAcquisitionDefinitions()
        {
            return AcquisitionManager.GetAcquisitionDefinitions();
        }


        public PnPAcquisitionDefinition GetAcquisitionDefinition(PnPObjectProperty property)
        {
            return AcquisitionManager.GetAcquisitionDefinition(property);
        }


        public PnPAcquisitionDefinition GetAcquisitionDefinitionDerived(PnPObjectProperty property)
        {
            return AcquisitionManager.GetAcquisitionDefinitionDerived(property);
        }


        public bool RefreshAcquisitionValue(int rowid, string propertyName)
        {
            return AcquisitionManager.RefreshAcquisitionValue(rowid, propertyName);
        }


        /// <summary>
        /// Virtual so derived project types can replace the per-drawing update; the base passes the
        /// drawing id and table names through unchanged.
        /// </summary>
        public virtual bool UpdateExternalAcquisitionValues(int dwgId, StringCollection tblNames)
        {
            return AcquisitionManager.UpdateExternalAcquisitionValues(dwgId, tblNames);
        }


        public virtual bool UpdateExternalAcquisitionValues(Database db, StringCollection tblNames)
        {
            if (db == null || DataLinksManager == null)
            {
                return false;
            }
            return true;
        }


        public virtual bool UpdateExternalAcquisitionValues(int dwgId, string tblName, string relationshipName, PnPRowIdArray rids)
        {
            return AcquisitionManager.UpdateExternalAcquisitionValues(dwgId, tblName, relationshipName, rids);
        }


        /// <summary>
        /// Resolves the AutoCAD database to its data-links drawing id and delegates to the id
        /// overload, which a derived class may have overridden. A null database, no data-links
        /// manager, or an id of zero or below each return false without reaching the acquisition
        /// manager.
        /// </summary>
        public virtual bool UpdateExternalAcquisitionValues(Database db, string tblName, string relationshipName, PnPRowIdArray rids)
        {
            if (db == null || DataLinksManager == null)
            {
                return false;
            }

            int dwgId = DataLinksManager.GetDrawingId(db);
            if (dwgId <= 0)
            {
                return false;
            }

            return UpdateExternalAcquisitionValues(dwgId, tblName, relationshipName, rids);
        }

        #endregion

    #region "Maintainance"
        /// <summary>
        /// Runs the maintenance audit in a fixed order. It audits the cache database, each drawing
        /// file, the drawings table, data links, tag registries and duplicate tags, then calls
        /// AuditAcquisition. Problems are reported through FireAuditEvent rather than thrown. An
        /// unexpected exception goes to FireErrorOccurred, and the method returns whatever error
        /// code was staged at that point.
        /// </summary>
        public virtual CompressAuditError Audit()
        {
            if (DataLinksManager == null)
            {
                // No changes if there is no Dlm service
                return CompressAuditError.eOk;
            }

            PnPDatabase cacheDB = DataLinksManager.GetPnPDatabase();
            CompressAuditError ern = CompressAuditError.eOk;

            // Captured before the try so the finally block can restore it on every exit path,
            // including the early return for outstanding changes.
            PnPDatabaseMode oldMode = this.Mode;

            var docService = OwnerPlantProject.DocumentService;
            // Document-control handling below applies only when the document service is named
            // Cloud (case-insensitive) and the user is signed in.
            bool isOnCloud = docService != null &&
              String.Compare(docService.Name, "Cloud", true) == 0
              && docService.SignedIn;

            try
            {

                // Attached inside the try so the removal in finally always pairs with it. Removing
                // with a new delegate instance works because delegate equality compares target and
                // method.
                DataLinksManager.AuditionEventOccurred += new AuditionEventHandler(this.dlmAuditionEventOccurred);

                if (cacheDB.HasChanges())
                {
                    // Audit is only allowed when there are no outstanding changes
                    ern = CompressAuditError.eOutstandingChanges;
                    return ern;
                }

                // Each error code is assigned just before the step it describes. If setting
                // exclusive mode throws, the catch leaves ern at eCannotOpenInExclusiveMode. After
                // that succeeds, any later failure leaves eAuditFailed until the final assignment
                // from AuditAcquisition.
                ern = CompressAuditError.eCannotOpenInExclusiveMode;
                this.Mode = PnPDatabaseMode.eExclusive;

                ern = CompressAuditError.eAuditFailed;

                // The backup is taken before any step below modifies the cache.
                cacheDB.BackupDatabase();

                // Audit the cached database
                List<KeyValuePair<PnPCompletionStatus, object>> completionStatus = new List<KeyValuePair<PnPCompletionStatus, object>>();
                // The audit fills completionStatus with status/value pairs, and each pair becomes
                // one audit event below.
                cacheDB.Audit(true, ref completionStatus);

                foreach (KeyValuePair<PnPCompletionStatus, object> entry in completionStatus)
                {
                    // Failed commands are reported with their value converted to text, giving an
                    // empty message for null or DBNull. Other entries pass the raw value through
                    // as CustomObjectValue. Both kinds are marked FixedErrors.
                    if (entry.Key == PnPCompletionStatus.eCtsCmdFailed)
                    {
                        PnPProjectAuditionEventArgs eventArgs = new PnPProjectAuditionEventArgs();
                        string errMsg = string.Empty;
                        if (entry.Value != null && entry.Value != System.DBNull.Value)
                        {
                            errMsg = Convert.ToString(entry.Value);
                        }
                        eventArgs.ObjectType = PnPAuditObjectType.eCustom;
                        eventArgs.Name = errMsg;
                        eventArgs.CustomObjectValue = errMsg;
                        eventArgs.State = PnPAuditState.FixedErrors;
                        this.FireAuditEvent(eventArgs);
                        continue;
                    }

                    PnPProjectAuditionEventArgs args = new PnPProjectAuditionEventArgs();
                    args.ObjectType = PnPAuditObjectType.eCustom;
                    args.CustomObjectValue = entry.Value;
                    args.State = PnPAuditState.FixedErrors;
                    this.FireAuditEvent(args);
                }

                // Get a list of all the drawings
                List<PnPProjectDrawing> dwgList = GetPnPDrawingFiles();
                // Clears the per-phase context fields; they are set again as each drawing and then
                // each tag registry is processed.
                this.m_auditTagRegistry = string.Empty;
                this.m_auditDrawingName = string.Empty;
                this.m_auditRowCount = 0;
                // Collects the ids of drawings whose database came back with rw set; the
                // duplicate-tag pass uses membership in this list to decide whether to release
                // rows.
                PnPRowIdArray rowIds = new PnPRowIdArray();

                foreach (PnPProjectDrawing dwg in dwgList)
                {
                    // rw is set by GetDatabase. bDidCheckout means this audit made the checkout
                    // and must undo or keep it. underDCChecked means the user already held the
                    // checkout.
                    bool rw = false;
                    bool bDidCheckout = false;
                    bool underDCChecked = false;

                    string filePath = GetLocalResolvedFilePath(dwg);
                    Database localDB = null;

                    // A file that fails the existence check is never opened, so localDB stays null
                    // and the drawing is reported as not found below.
                    if (Autodesk.ProcessPower.Common.FileExistsChecker.FileExists(filePath, 3000))
                    {
                        // Cloud-controlled drawings are written only when the current user holds
                        // the checkout. One checked out by someone else is reported and skipped.
                        // One not checked out is checked out here first.
                        if (isOnCloud && docService.IsUnderDocumentControl(dwg))
                        {
                            /// project drawing is under document control
                            var docFile = docService.GetDocFile(dwg);
                            if (docFile != null && docFile.CheckedOut)
                            {
                                /// modify only if checked out by me
                                if (!docService.CheckedOutByMe(dwg))
                                {
                                    PnPProjectAuditionEventArgs eventArgs = new PnPProjectAuditionEventArgs();
                                    eventArgs.ObjectType = PnPAuditObjectType.eProjectDrawing;
                                    eventArgs.Name = filePath;
                                    eventArgs.DrawingStatus = DrawingAuditStatus.eDrawingCheckedOutByOther;
                                    this.FireAuditEvent(eventArgs);
                                    continue;
                                }

                                /// only modify and save if checked out...
                                underDCChecked = true;
                            }
                            else
                            {
                                DownloadProgressEventArgs bmArgs = new CheckoutProgressEventArgs();
                                try
                                {
                                    /// always check out the local copy - the client's realtime sync will check it back in 
                                    /// if updates are successful. If it fails - undo checkout...
                                    /// There won't be any update to the local copy of the drawin - so updating them before
                                    /// trying to checkout - this is also required to handle the update conflicts as created by the Sync...
                                    this.OwnerPlantProject.FireShowDownloadProgress(bmArgs);

                                    PnPSyncConflicts conflicts;
                                    // A failed checkout is reported as eDrawingCheckOutFailed and
                                    // the drawing is skipped; the finally still hides the progress
                                    // display.
                                    docService.CheckOut(dwg, string.Empty, false, null, out conflicts);
                                    bDidCheckout = true;
                                }
                                catch
                                {
                                    PnPProjectAuditionEventArgs eventArgs = new PnPProjectAuditionEventArgs();
                                    eventArgs.ObjectType = PnPAuditObjectType.eProjectDrawing;
                                    eventArgs.Name = filePath;
                                    eventArgs.DrawingStatus = DrawingAuditStatus.eDrawingCheckOutFailed;
                                    FireAuditEvent(eventArgs);
                                    continue;
                                }
                                finally
                                {
                                    this.OwnerPlantProject.FireHideDownloadProgress(bmArgs);
                                }
                            }
                        }

                        // The share mode is ReadWrite only when this user holds the checkout and
                        // Read otherwise; GetDatabase reports through rw how the database was
                        // obtained.
                        localDB = PnPProjectUtils.GetDatabase(filePath, bDidCheckout || underDCChecked ? FileShare.ReadWrite : FileShare.Read, out rw);
                    }
                    // Reached with localDB null both when the file was missing and when
                    // GetDatabase returned nothing; either way the drawing is reported as not
                    // found.
                    if (localDB == null)
                    {
                        PnPProjectAuditionEventArgs eventArgs = new PnPProjectAuditionEventArgs();
                        eventArgs.ObjectType = PnPAuditObjectType.eProjectDrawing;
                        eventArgs.Name = filePath;
                        eventArgs.DrawingStatus = DrawingAuditStatus.eDrawingNotFound;
                        this.FireAuditEvent(eventArgs);
                        continue;
                    }

                    // Drawings unknown to the data-links manager are enlisted temporarily so they
                    // can be audited, and enlisted records this so they are unenlisted at the end
                    // of the iteration. An enlist failure is swallowed and leads to the
                    // not-consistent report.
                    bool enlisted = false;
                    int drawingId = DataLinksManager.GetDrawingId(localDB);
                    if (drawingId <= 0)
                    {
                        // Enlist the drawing
                        try
                        {
                            DataLinksManager.EnlistDrawing(localDB);
                            drawingId = DataLinksManager.GetDrawingId(localDB);
                            enlisted = true;
                        }
                        catch (Exception)
                        {
                        }
                    }
                    int fixedDrawingErrors = 0;
                    if (drawingId > 0)
                    {
                        string drgguid = DataLinksManager.GetDrawingGuid(drawingId);

                        // Audit this drawing, but get the list of rows which will have changes
                        PnPRowIdArray rows = DataLinksManager.SelectAcPpRowIds(drawingId);
                        // Set before AuditDrawing, so they describe the drawing being audited
                        // while it runs.
                        this.m_auditDrawingName = filePath;
                        this.m_auditRowCount = rows.Count;
                        // The returned count of fixed inconsistencies decides below whether a
                        // checked-out drawing is saved or its checkout undone.
                        fixedDrawingErrors = DataLinksManager.AuditDrawing(localDB);
                        if (rw)
                        {
                            rowIds.AddLast(drawingId);
                        }
                    }
                    else
                    {
                        PnPProjectAuditionEventArgs eventArgs = new PnPProjectAuditionEventArgs();
                        eventArgs.ObjectType = PnPAuditObjectType.eProjectDrawing;
                        eventArgs.Name = filePath;
                        eventArgs.DrawingStatus = DrawingAuditStatus.eDrawingNotConsistent;
                        this.FireAuditEvent(eventArgs);
                    }

                    // For controlled drawings, a database with fixes and without rw is saved over
                    // the local path. With no fixes, a checkout made by this audit is undone. A
                    // checkout the user already held is left as it is.
                    if (bDidCheckout || underDCChecked)
                    {
                        if (fixedDrawingErrors > 0)
                        {
                            /// fixed some inconsistency ... 

                            /// don't overwrite the local copy - the sync will update local...the sync
                            /// will also undo checkout if it encounters errors
                            if (!rw)
                            {
                                /// MODIFY only if this is a non rw DB
                                /// turn off drawing check-ins at server while saving...
                                object oldValue = null;
                                try
                                {
                                    // Automatic check-in is switched off only around SaveAs, and
                                    // the previous value is restored in finally. If reading the
                                    // variable threw, oldValue stays null and nothing is restored.
                                    oldValue = acad.Application.GetSystemVariable("PLANTP360AUTOCHECKIN");
                                    acad.Application.SetSystemVariable("PLANTP360AUTOCHECKIN", 0);
                                    localDB.SaveAs(filePath, Autodesk.AutoCAD.DatabaseServices.DwgVersion.Current);
                                }
                                catch { }
                                finally
                                {
                                    if (oldValue != null)
                                    {
                                         acad.Application.SetSystemVariable("PLANTP360AUTOCHECKIN", oldValue);
                                    }
                                }
                            }
                        }
                        else if (bDidCheckout)
                        {
                            /// undo checkout for unmodified drawings under Document Control...
                            DownloadProgressEventArgs bmArgs = new UndoCheckoutProgressEventArgs();
                            try
                            {
                                this.OwnerPlantProject.FireShowDownloadProgress(bmArgs);

                                PnPSyncConflicts conflicts;
                                docService.UndoCheckOut(dwg, null, out conflicts, false);
                            }
                            catch { }
                            finally
                            {
                                this.OwnerPlantProject.FireHideDownloadProgress(bmArgs);
                            }
                        }
                    }

                    // Undoes only the temporary enlistment made above; drawings that were already
                    // enlisted stay enlisted.
                    if (enlisted)
                    {
                        try
                        {
                            DataLinksManager.UnenlistDrawing(localDB);
                        }
                        catch { }
                    }

                    // Only databases without the rw flag are disposed here.
                    if (!rw)
                    {
                        localDB.Dispose();
                    }
                }
                // Go thru the DRAWINGS table to see if ProjectDrawings entities are present or not, if not see if there any entries in 
                // table which have this guid as the parent guid and clear the parents

                Dictionary<string, int> drgNames = new Dictionary<string, int>(StringComparer.Ordinal);
                // Both maps use ordinal guid keys. drgNames records every drawing guid present in
                // the table. drgParents groups child row ids by the parent guid they reference.
                Dictionary<string, PnPRowIdArray> drgParents = new Dictionary<string, PnPRowIdArray>(StringComparer.Ordinal);
                PnPRowIdArray changedRowIds = new PnPRowIdArray();
                PnPTable tblDrawings = this.CacheDatabase.Tables[DRAWINGSTABLE];
                foreach (PnPRow drgRow in tblDrawings.Select())
                {
                    bool isNotInXml = false;
                    string drgGuid = string.Empty;
                    string drgParentGuid = string.Empty;
                    // A row without a guid is treated as absent from the project XML and is
                    // removed below; it enters neither map.
                    if (drgRow.IsNull(DWGGUIDPROP))
                    {
                        isNotInXml = true;
                    }
                    else
                    {
                        if (drgRow.IsNull(DWGPARENTGUIDPROP))
                        {
                            drgParentGuid = string.Empty;
                        }
                        else
                        {
                            drgParentGuid = Convert.ToString(drgRow[DWGPARENTGUIDPROP]);
                        }
                        drgGuid = Convert.ToString(drgRow[DWGGUIDPROP]);
                        drgNames[drgGuid] = drgRow.RowId;
                        if (!string.IsNullOrEmpty(drgParentGuid))
                        {
                            PnPRowIdArray rowIdAr = null;
                            if (!drgParents.TryGetValue(drgParentGuid, out rowIdAr))
                            {
                                rowIdAr = new PnPRowIdArray();
                                drgParents[drgParentGuid] = rowIdAr;
                            }
                            rowIdAr.AddLast(drgRow.RowId);
                        }
                    }
                    if (isNotInXml)
                    {
                        // This drawing is no longer present in the Xml - so remove it.
                        this.DataLinksManager.RemoveDrawing(drgRow.RowId);

                        // Notify the user that this has been removed.
                        string drgName = string.Empty;
                        if (!drgRow.IsNull(DWGNAMECOLUMN))
                        {
                            drgName = (string)drgRow[DWGNAMECOLUMN];
                        }

                        PnPProjectAuditionEventArgs eventArgs = new PnPProjectAuditionEventArgs();
                        eventArgs.ObjectType = PnPAuditObjectType.eProjectDrawing;
                        eventArgs.Name = string.Format("{0} ({1})", drgName, drgGuid);
                        eventArgs.DrawingStatus = DrawingAuditStatus.eDrawingNotFoundInProjectXml;
                        this.FireAuditEvent(eventArgs);
                    }
                }

                // Example: rows 4 (guid A) and 9 (guid B, parent C) with no row for C give
                // drgParents {C: [9]}. C is not in drgNames, so row 9's parent is cleared,
                // reported as an invalid parent and queued for AcceptChanges.
                foreach (KeyValuePair<string, PnPRowIdArray> drgRowIds in drgParents)
                {
                    if (drgNames.ContainsKey(drgRowIds.Key))
                    {
                        // this is all good
                        continue;
                    }

                    // Selecting with the grouped row ids fetches only the children of the missing
                    // parent.
                    foreach (PnPRow row in tblDrawings.Select(null, drgRowIds.Value))
                    {
                        row[DWGPARENTGUIDPROP] = string.Empty;
                        changedRowIds.AddLast(row.RowId);

                        string refGuid = Convert.ToString(row[DWGGUIDPROP]);
                        string refDrgName = string.Empty;
                        if (!row.IsNull(DWGNAMECOLUMN))
                        {
                            refDrgName = (string)row[DWGNAMECOLUMN];
                        }
                        string refDrgType = string.Empty;
                        // Reading the entry type is guarded separately, so a failure there leaves
                        // refDrgType empty without skipping the report.
                        try
                        {
                            if (!row.IsNull(DWGENTRYTYPE))
                            {
                                refDrgType = (string)row[DWGENTRYTYPE];
                            }
                        }
                        catch
                        {
                        }

                        // Notify the user about this error
                        PnPProjectAuditionEventArgs eventArgs = new PnPProjectAuditionEventArgs();
                        eventArgs.ObjectType = PnPAuditObjectType.eProjectDrawing;
                        eventArgs.Name = string.Format("{0} {1} ({2})", refDrgType, refDrgName, refGuid);
                        eventArgs.DrawingStatus = DrawingAuditStatus.eDrawingInvalidParent;
                        this.FireAuditEvent(eventArgs);
                    }

                }
                // Only rows whose parent guid was cleared are committed here.
                if (changedRowIds.Count > 0)
                {
                    // Accept the changes in a database
                    cacheDB.AcceptChanges(changedRowIds);
                }

                // Audit links
                DataLinksManager.AuditLinks();
                this.m_auditDrawingName = string.Empty;

                // Run the candidate tag algorithm on each tag registry and fix all the duplicates
                StringCollection tagNames = DataLinksManager.TagRegistryNames;
                string tagName = string.Empty;
                // Each registry name is recorded in m_auditTagRegistry while that registry is
                // audited.
                foreach (string tr in tagNames)
                {
                    this.m_auditTagRegistry = tr;
                    tagName = tr;
                    DataLinksManager.AuditTagRegistry(tr);
                }

                // Based on the tag registry rename any duplicate tags in the tables and accept the changes.
                foreach (PnPProjectDrawing dwg in dwgList)
                {
                    int drawingId = DataLinksManager.GetDrawingId(dwg.Guid);

                    if (drawingId > 0)
                    {
                        // This drawing is enlisted
                        bool enlisted = !rowIds.Contains(drawingId);
                        PnPRowIdArray changedTags = new PnPRowIdArray();
                        PnPRowIdArray releaseRows = new PnPRowIdArray();
                        // Pairs are table name and column name; tables or columns missing from the
                        // cache are skipped instead of failing the audit.
                        foreach (KeyValuePair<string, string> colEntry in DataLinksManager.GetTagEnlistedColumns(tagName))
                        {
                            string tblName = colEntry.Key;
                            string colName = colEntry.Value;
                            if (!CacheDatabase.Tables.Contains(tblName))
                            {
                                continue;
                            }

                            PnPTable tbl = CacheDatabase.Tables[tblName];
                            if (tbl == null || !tbl.AllColumns.Contains(colName))
                            {
                                continue;
                            }

                            PnPRowIdArray enlistedRows = DataLinksManager.SelectAcPpRowIds(drawingId, tblName);
                            // Only rows that belong to this drawing and carry a non-null tag are
                            // examined; rowids are queued for release when the drawing id is
                            // absent from rowIds.
                            foreach (PnPRow row in tbl.Select(string.Format("{0} is not null", colName), enlistedRows))
                            {
                                int rowid = row.RowId;
                                if (enlisted)
                                {
                                    // Has to be released after terminating enlisting
                                    releaseRows.AddLast(rowid);
                                }

                                string tagValue = row[colName].ToString();
                                // Example: row 12 has tag P-101 and the candidate tag comes back
                                // as P-101. If FindRowByTag returns 7, another row owns that tag,
                                // so row 12 becomes P-101? and is reported. A result of zero or
                                // less, or 12 itself, means no conflict.
                                string newTagValue = DataLinksManager.GetCandidateTag(tagName, tbl.Name, colName, row.RowId, tagValue);
                                int tagRow = DataLinksManager.FindRowByTag(tagName, newTagValue);
                                if (tagRow <= 0 || tagRow == rowid)
                                {
                                    continue;
                                }

                                // Tags do not match, we have a duplicate
                                row[colName] = tagValue + "?";
                                changedTags.AddLast(row.RowId);

                                // Notify the user about this error
                                PnPProjectAuditionEventArgs eventArgs = new PnPProjectAuditionEventArgs();
                                eventArgs.ObjectType = PnPAuditObjectType.eTag;
                                eventArgs.State = PnPAuditState.FixedErrors;
                                eventArgs.Name = tagValue;
                                eventArgs.CustomObjectValue = rowid;
                                this.FireAuditEvent(eventArgs);
                            }
                        }
                        // Renamed tags are committed per drawing; queued rows are released
                        // afterwards whether or not any tag changed.
                        if (changedTags.Count > 0)
                        {
                            CacheDatabase.AcceptChanges(changedTags);
                        }
                        if (enlisted)
                        {
                            CacheDatabase.ReleaseRows(releaseRows);
                        }
                    }
                }

                // The final return code comes from AuditAcquisition, so a derived override decides
                // the result of a run that got this far.
                ern = AuditAcquisition();
            }
            catch(Exception ex)
            {
                // Notify the user about the error
                ProjectErrorOccurredEventArgs args = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                this.FireErrorOccurred(args);
            }
            finally
            {
                // Restores the caller's mode and detaches the handler on success, early return or
                // exception alike.
                this.Mode = oldMode;
                DataLinksManager.AuditionEventOccurred -= new AuditionEventHandler(this.dlmAuditionEventOccurred);
            }
            return ern;
        }

        /// <summary>
        /// The base version only checks that a data-links manager exists; derived projects can
        /// override it, for example by calling AuditAcquisitionModeColumn.
        /// </summary>
        protected virtual CompressAuditError AuditAcquisition()
        {
            if (DataLinksManager == null)
            {
                // Auditing is only supported in a non lite environment
                return CompressAuditError.eAuditFailed;
            }
            return CompressAuditError.eOk;
        }

        /// <summary>
        /// Adds a column and applies the given attributes. It returns false without changes for a
        /// null table, an empty name, a non-positive length, or a column already in AllColumns.
        /// Exceptions from adding or setting attributes are not caught here and reach the caller.
        /// </summary>
        private static bool AddColumnToTable(PnPTable table, string colName, Type colType, int colLen, KeyValuePair<string, string>[] attributes)
        {
            if (table == null || string.IsNullOrEmpty(colName) || colLen <= 0)
            {
                return false;
            }

            if (table.AllColumns.Contains(colName))
            {
                return false;
            }

            PnPColumn col = new PnPColumn(colName, colType, colLen);
            table.Columns.Add(col);
            if (attributes != null)
            {
                foreach (KeyValuePair<string, string> attr in attributes)
                {
                    table.SetColumnAttribute(colName, attr.Key, attr.Value);
                }
            }
            return true;
        }

        /// <summary>
        /// Ensures each listed table that exists in the data-links database gets the acquisition
        /// column, reporting Processing and then Completed or Failed per table. A table that
        /// already has the column reports Failed but leaves the return code at eOk, because
        /// AddColumnToTable returns false instead of throwing. Only an exception or a failed schema
        /// commit yields eAuditFailed.
        /// </summary>
        protected CompressAuditError AuditAcquisitionModeColumn(string[] baseTables)
        {
            if (baseTables == null)
            {
                return CompressAuditError.eOk;
            }

            if (DataLinksManager == null)
            {
                return CompressAuditError.eAuditFailed;
            }

            // Column metadata: hidden, read-only, not removable, with an empty VALUE and a fixed
            // display name and description.
            KeyValuePair<string, string>[] attributes = new KeyValuePair<string, string>[]
            {
                new KeyValuePair<string, string>("VALUE", string.Empty),
                new KeyValuePair<string, string>("TYPE", "PnPStringType"),
                new KeyValuePair<string, string>(PnPDatabase.DisplayNameAttribute, "ACQUISITIONCOLUMN"),
                new KeyValuePair<string, string>("ISREADONLY", "true"),
                new KeyValuePair<string, string>("ISHIDDEN", "true"),
                new KeyValuePair<string, string>("ISREMOVABLE", "false"),
                new KeyValuePair<string, string>("ISNEWCREATION", "true"),
                new KeyValuePair<string, string>("DESCRIPTION", "System property which can not be removed"),
            };

            CompressAuditError ern = CompressAuditError.eOk;
            PnPDatabase db = DataLinksManager.GetPnPDatabase();
            // Names not present in the database are skipped silently, with no event.
            foreach (string tableName in baseTables)
            {
                if (db.Tables.Contains(tableName))
                {
                    // Start the audit of this table
                    PnPProjectAuditionEventArgs eventArgs = new PnPProjectAuditionEventArgs();
                    eventArgs.ObjectType = PnPAuditObjectType.eAcquisition;
                    eventArgs.Name = tableName;
                    eventArgs.State = PnPAuditState.Processing;
                    FireAuditEvent(eventArgs);

                    PnPTable table = db.Tables[tableName];
                    bool success = false;

                    try
                    {
                        // Passes 256 as the column length for the string column.
                        success = AddColumnToTable(table, ACQUISITIONCOLUMN, typeof(string), 256, attributes);
                    }
                    catch
                    {
                        success = false;
                        ern = CompressAuditError.eAuditFailed;
                        eventArgs.State = PnPAuditState.Failed;
                        FireAuditEvent(eventArgs);
                        continue;
                    }

                    eventArgs.State = success ? (PnPAuditState.Completed) : (PnPAuditState.Failed);
                    FireAuditEvent(eventArgs);
                }
            }

            try
            {
                // Schema changes for all tables are committed once after the loop, so a failure
                // here returns eAuditFailed even when every per-table event said Completed.
                db.AcceptSchemaChanges();
            }
            catch
            {
                ern = CompressAuditError.eAuditFailed;
            }

            return ern;
        }


        /// <summary>
        /// Uses the same staged-error pattern as Audit. The code is eCannotOpenInExclusiveMode
        /// until the mode switch succeeds, eCompressionFailed until Compress returns, and eOk only
        /// after that. Exceptions are swallowed, and the mode is restored in finally.
        /// </summary>
        public CompressAuditError Compress()
        {
            PnPDatabase db = DataLinksManager.GetPnPDatabase();
            CompressAuditError ern = CompressAuditError.eOk;
            PnPDatabaseMode oldMode = this.Mode;

            try
            {
                ern = CompressAuditError.eCannotOpenInExclusiveMode;
                this.Mode = PnPDatabaseMode.eExclusive;

                ern = CompressAuditError.eCompressionFailed;
                db.Compress();
                ern = CompressAuditError.eOk;
            }
            catch (Exception )
            {
            }
            finally
            {
                this.Mode = oldMode;
            }

            return ern;
        }
    #endregion

    #region "Encoding"
      /// <summary>
      /// Returns the encoding named by this document's XML declaration when the first child is one.
      /// It falls back to UTF-8 when there is no declaration or GetEncoding rejects the name.
      /// LoadTriggers and LoadRules use it for their writers.
      /// </summary>
      private Encoding Encoding
      {
        get
        {
          Encoding enc = Encoding.UTF8;
          XmlDeclaration declaration = (this.FirstChild as XmlDeclaration);
          if (declaration != null)
          {
            try
            {
              enc = Encoding.GetEncoding(declaration.Encoding);
            }
            catch { }
          }
          return enc;
        }
      }
    #endregion
    }
}
