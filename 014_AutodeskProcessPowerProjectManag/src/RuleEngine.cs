/*
 * Runs project class rules in response to data-link events on the cache database. Initialize
 * subscribes a handler to the DataLinksManager operation event, and Terminate removes it; both do
 * nothing when no rules are defined. The handler ignores disabled or undo states and marks the
 * event's row in rowsInProcess while it works. It sends Modifying and Connecting events to
 * ProcessTriggers and Disconnecting events to UpdateAcquisitionValue. ProcessTriggers matches each
 * Execute trigger to its rule and runs it on the row itself, on related rows, or on every row of
 * the rule's class in the drawing, always through ExecuteRule, which loads the shared
 * ClassRuleExecutionContext before executing. Acquisition rules are filtered by acqPropHierarchy,
 * which BuildAcquitistionPropertyHierarchy must fill first, otherwise every acquisition rule
 * counts as most specific.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager.Service;
using static Autodesk.ProcessPower.ProjectManager.Project;
using AcRx = Autodesk.AutoCAD.Runtime;


namespace Autodesk.ProcessPower.ProjectManager
{
    internal class RuleEngine : IService
    {
        /// <summary>
        /// Created lazily on first read and reused afterwards; ExecuteRule overwrites its row and
        /// rule fields on every run, and IsDisjointFromLastColumnValueChange reads its
        /// ModifiedColumns.
        /// </summary>
        public PnPProjectExecutionContext ClassRuleExecutionContext
        {
            get
            {
                if (classContext == null) classContext = new PnPProjectExecutionContext();
                return classContext;
            }
            set { classContext = value; }
        }

        private PnPProjectExecutionContext classContext;
        /// <summary>
        /// Nesting counter for StopHandlingEvents and ResumeHandlingEvents; events are handled only
        /// while it is zero, so each Stop needs a matching Resume.
        /// </summary>
        private int m_nDisable;
        /// <summary>
        /// Keys are the row ids of data-link events currently being handled; the bool value is not
        /// read, and IsProcessing is true while any key is present.
        /// </summary>
        private readonly SortedList<int, bool> rowsInProcess = new SortedList<int, bool>();
        /// <summary>
        /// Used as a set of rule and row entries; only the keys matter, the stored bool is always
        /// false.
        /// </summary>
        private readonly Dictionary<RuleRowIdEntry, bool> rulesInProcess = new Dictionary<RuleRowIdEntry, bool>();
        private readonly RuleManager manager;
        /// <summary>
        /// Maps an acquisition column name to the rule class names that acquire it, kept in trigger
        /// order with ordinal key comparison; that order decides which rule wins in
        /// IsRuleMostSpecificForClass.
        /// </summary>
        private readonly SortedList<string, StringCollection> acqPropHierarchy =
          new SortedList<string, StringCollection>(StringComparer.Ordinal);
        private static string DRAWINGSTABLE = Project.DRAWINGSTABLE;
        protected internal RuleEngine(RuleManager manager)
        {
            if (manager == null)
                throw new AcRx.Exception(ErrorStatus.NullObjectPointer);

            this.manager = manager;
        }
        /// <summary>
        /// Returns true without subscribing when no rules exist, and false when there is no
        /// DataLinksManager or the subscription throws.
        /// </summary>
        public bool Initialize()
        {
            if (RuleManager.Rules.Count == 0)
                return true; // don't connect if no rules defined.

            if (RuleManager.DataLinksManager == null)
                return false;

            bool bRet = true;
            try
            {
                RuleManager.DataLinksManager.DataLinkOperationOccurred +=
                  new DataLinkEventHandler(DataLinksManager_DataLinkOperationOccurred);
            }
            catch (System.Exception)
            {
                bRet = false;
            }
            return bRet;
        }
        /// <summary>
        /// Removing a freshly built delegate works because delegate equality compares target and
        /// method, so this undoes the subscription made in Initialize.
        /// </summary>
        public bool Terminate()
        {
            if (RuleManager.Rules.Count == 0)
                return true; // don't connect if no rules defined.

            if (RuleManager.DataLinksManager == null)
                return false;

            bool bRet = true;
            try
            {
                RuleManager.DataLinksManager.DataLinkOperationOccurred -=
                  new DataLinkEventHandler(DataLinksManager_DataLinkOperationOccurred);
            }
            catch (System.Exception)
            {
                bRet = false;
            }
            return bRet;
        }

        public RuleManager RuleManager
        {
            get { return manager; }
        }
        public bool IsProcessing
        {
            get { return rowsInProcess.Count != 0; }
        }
        public void StopHandlingEvents()
        {
            // Calls may nest: two Stops need two Resumes before HandlingEvents becomes true again.
            m_nDisable++;
        }
        public void ResumeHandlingEvents()
        {
            // The guard keeps the counter from going below zero when Resume is called more often
            // than Stop.
            if (m_nDisable > 0)
                m_nDisable--;
        }
        public bool HandlingEvents
        {
            get { return m_nDisable == 0; }
        }
        internal bool IsRuleInProcess(RuleRowIdEntry rentry)
        {
            return rulesInProcess.ContainsKey(rentry);
        }
        internal void AddRuleInProcess(RuleRowIdEntry rentry)
        {
            // The indexer overwrites instead of throwing, so adding the same entry twice is
            // harmless.
            rulesInProcess[rentry] = false;
        }
        internal void RemoveRuleInProcess(RuleRowIdEntry rentry)
        {
            // A null entry or one not present is ignored.
            if (rentry != null)
                if (rulesInProcess.ContainsKey(rentry))
                    rulesInProcess.Remove(rentry);
        }
        /// <summary>
        /// Check whether the rule is the most specific acquisition rule
        /// under its acquisition column hierarchy for the targetClassName
        /// </summary>
        /// <param name="acqRule"></param>
        /// <param name="targetClassName"></param>
        /// <returns></returns>
        private bool IsRuleMostSpecificForClass(PnPPropertyAcquisitionRule acqRule,
          string targetClassName)
        {
            // Decides whether this acquisition rule, rather than a rule on a more specific class
            // for the same column, should run for the target class. Example: for a column whose
            // list is [ControlValve, Valve], a Valve rule targeting a ControlValve row first meets
            // ControlValve, which is a kind of Valve while the target is a kind of ControlValve,
            // so the result is false and the ControlValve rule takes precedence.
            if (acqRule == null)
                return false;

            if (acqPropHierarchy == null)
                return true;

            // With no class name or no hierarchy entry for the column there is nothing to compete
            // with, so the rule counts as most specific.
            if (string.IsNullOrEmpty(targetClassName))
                return true;

            if (!acqPropHierarchy.ContainsKey(acqRule.ColumnName))
                return true;

            PnPTable targetTable = null;
            try
            {
                // Table lookup exceptions are swallowed; an unknown target class makes the rule
                // inapplicable.
                targetTable = RuleManager.CacheDatabase.Tables[targetClassName];
            }
            catch
            {
                // takes care of unsupported column etc. exceptions.
            }

            if (targetTable == null)
                return false;

            // Stays null until an entry in the column's list decides; the first deciding entry
            // ends the loop.
            bool? isMostSpecificRule = null; // unknown

            foreach (string acqTableName in acqPropHierarchy[acqRule.ColumnName])
            {
                PnPTable acqTable = null;
                try
                {
                    acqTable = RuleManager.CacheDatabase.Tables[acqTableName];
                }
                catch
                {
                    // takes care of unsupported column etc. exceptions.
                }
                // A listed class missing from the cache database stops the search with a negative
                // answer, even if later entries would match.
                if (acqTable == null)
                {
                    // this is the most specific table found but no support for it
                    // in the drawing database.
                    isMostSpecificRule = false;
                    break;
                }
                // The rule's own class reached before any more specific competitor means this rule
                // wins.
                if (string.CompareOrdinal(acqRule.Classname, acqTableName) == 0)
                {
                    // this is the most specific acquisition rule found.
                    isMostSpecificRule = true;
                    break;
                }
                if (acqTable.IsKindOf(acqRule.Classname) && targetTable.IsKindOf(acqTableName))
                {
                    // acquisition class' subtype
                    // class of the source object is acquisition class' subtype and
                    // target object is also a subtype of acquisition class.
                    // there is a separate rule of the acquisition class' subtype also
                    isMostSpecificRule = false;
                    break;
                }
            }

            // Running through the whole list undecided, including an empty list, counts as most
            // specific.
            return isMostSpecificRule ?? true; // reached this point, they are already disjoint from other acq columns
        }

        /// <summary>
        /// Returns true when the rule reads a column other than the most recently modified one, as
        /// returned by Peek on ModifiedColumns, so ProcessTriggers skips it. It returns false when
        /// no column was modified, the name is empty, or the rule's operator is none of the checked
        /// kinds.
        /// </summary>
        private bool IsDisjointFromLastColumnValueChange(PnPRule rule)
        {
            if (ClassRuleExecutionContext.ModifiedColumns.Count == 0)
                return false;

            bool ret = false;

            string columnName = ClassRuleExecutionContext.ModifiedColumns.Peek();
            if (!string.IsNullOrEmpty(columnName))
            {
                PnPClassRule classRule = rule as PnPClassRule;
                PnPPropertyAcquisitionRule acqRule = rule as PnPPropertyAcquisitionRule;

                if (acqRule != null)
                {
                    
                    // Only the first matching operator type is compared; other operator kinds
                    // leave the result false so the rule still runs.
                    if (acqRule.Operator is PnPAnyRelatedTableColumn)
                        ret = ((PnPAnyRelatedTableColumn)acqRule.Operator).ColumnName != columnName;
                    
                    else if (acqRule.Operator is PnPRelatedTableColumn)
                        ret = ((PnPRelatedTableColumn)acqRule.Operator).ColumnName != columnName;

                    else if (acqRule.Operator is PnPTableColumn) 
                        ret = ((PnPTableColumn)acqRule.Operator).ColumnName != columnName;

                }
                else if (classRule != null && classRule.Operator is PnPSwitch)
                {
                    // For class rules only a switch whose operand is a plain table column is
                    // checked.
                    PnPSwitch switchRule = classRule.Operator as PnPSwitch;
                    PnPTableColumn tableCol = switchRule.SwitchOperand as PnPTableColumn;
                    if (tableCol != null)
                        ret = tableCol.ColumnName != columnName;
                }
            }
            return ret;
        }
        /// <summary>
        /// Runs the rule on the control valve row when the trigger's table name equals the resolved
        /// body type (ignoring case) and the trigger targets Self. It returns true only when the
        /// rule actually ran; otherwise the caller continues with the normal trigger checks.
        /// </summary>
        private bool ProcessTriggerForControlValve(PnPRow row, PnPTrigger trigger, PnPTargetObject? targetType, PnPRule rule, string strGlobalbodyType)
        {
            if (string.Compare(strGlobalbodyType, trigger.TableName, true) == 0 && trigger.Target == PnPTargetObject.Self)
            {
                if (!targetType.HasValue || (trigger.Target == targetType.Value))
                {
                    RuleRowIdEntry rentry = new RuleRowIdEntry(rule.Name, row.RowId);
                    using (RuleStackHelper checkLoop = new RuleStackHelper(this, rentry))
                    {
                        if (checkLoop.IsRuleSet)
                        {
                            ExecuteRule(rule, row, null);
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        //----------------------------------------------------------
        internal void ProcessTriggers(PnPRow row, PnPTargetObject? targetType, int dwgId, PpCommonRelationship? rel, PnPRow row2)
        {

            if (row == null)
                return;

            // for all triggers, find the rule with the triggers rulename
            // in the rule manager.

            PnPTable table = row.Table;
            PnPDatabase cacheDB = RuleManager.CacheDatabase;
            // Loaded at most once per call and shared by all RelatedRow triggers in the loop.
            PnPRelationship[] relationship = null;


            //Determine  BodyType of ControlValve
            string strGlobalbodyType = null;
            // For ControlValve rows, the BodyType value is looked up in the project's string
            // table; strGlobalbodyType starts as the raw value and FindGlobalString may replace it
            // through its ref argument.
            if (string.Compare(table.Name, "ControlValve", true) == 0 && table.AllColumns.Contains("BodyType"))
            {
                string strBodyType = row["BodyType"] as string;
                strGlobalbodyType = strBodyType;
                Project project = RuleManager.Project;
                if (project != null)
                {
                    AppStringTableReader reader = project.OwnerPlantProject.GetStringTableReader();
                    AppStringTableReader.StringTableType type = project.GetStringTableType();

                    if ((reader != null) && (type != AppStringTableReader.StringTableType.None))
                        reader.FindGlobalString(type, strBodyType, ref strGlobalbodyType);
                }
            }
			//-----------------------------------



            foreach (PnPTrigger trigger in RuleManager.Triggers)
            {
         

                // Triggers with any other action are ignored here.
                if (trigger.Action != PnPTriggerAction.Execute)
                    continue;

                PnPRule rule = null;

                // A trigger naming an unknown rule is skipped.
                if (RuleManager.Rules.Contains(trigger.RuleName))
                {
                    try
                    {
                        rule = RuleManager.Rules[trigger.RuleName];
                    }
                    catch
                    {
                        continue; // should not happend now
                    }
                }
                else
                    continue;

                // If "body Type" is set to "Normally" for "Control Valve" it will find a rule with name "ControlValve_Normally"
                // the rule will be set for the class "ControlValve" for which the row argument is passed
                // "row" here is row for Control Valve for a particular trigger for which the function is called.

                 if (!string.IsNullOrEmpty(strGlobalbodyType) && ProcessTriggerForControlValve(row, trigger, targetType, rule, strGlobalbodyType))
                {
                    // When the body-type path ran the rule, the trigger is done. Otherwise the
                    // trigger is skipped if the row's table is not a kind of the trigger table, if
                    // the rule reads a column other than the last changed one, or if it is the
                    // named control valve _Normally trigger table, which runs only through the
                    // body-type path.
                    continue;
                }
                
                //if "Body Type" is not to "Normally" for "Control Valve", Triggers for rule "ControlValve_Normally" should not be executed
                if (!table.IsKindOf(trigger.TableName) ||
                    IsDisjointFromLastColumnValueChange(rule)|| string.Compare(trigger.TableName, "SSPL$ControlValve_Normally", true) == 0)
                    continue;
                //-----------------------------------

                if (trigger.Target == PnPTargetObject.Self)
                {
                    // Self targets run the rule on the triggering row itself, with no source row.
                    if (!targetType.HasValue || (trigger.Target == targetType.Value))
                    {
                        RuleRowIdEntry rentry = new RuleRowIdEntry(rule.Name, row.RowId);
                        using (RuleStackHelper checkLoop = new RuleStackHelper(this, rentry))
                        {
                            if (checkLoop.IsRuleSet)
                                ExecuteRule(rule, row, null);
                        }
                    }
                }

                //------------------------------------------------------------
                // there are no need to execute related row rules for 
                // not connected (P&ID) entities.
                //------------------------------------------------------------

                if (trigger.Target == PnPTargetObject.RelatedRow)
                {
                    if (!targetType.HasValue || (trigger.Target == targetType.Value))
                    {

                        if (rel.HasValue)
                        {
                            // trigger done by direct DataLinksManager::connect call.
                            if (rel.Value.RelationshipId > 0)
                            {
                                // A connect event with a positive relationship id supplies both
                                // rows, so the entry is built from them without a database query.
                                RuleRowIdEntry rentry1 = RuleRowIdEntry.MakeTargetRowRuleEntry(rule.Name, row, row2, rel.Value.RowId1, rel.Value.RowId2);
                                using (RuleStackHelper checkLoop = new RuleStackHelper(this, rentry1))
                                {
                                    if (checkLoop.IsRuleSet)
                                        ProcessTriggerRelated(rule, rel.Value.RowId1, rel.Value.RowId2, row, row2, dwgId);
                                }
                            }
                        }
                        else // need to scan relationship of the row.
                        {
                            // Without a relationship from the event, every relationship of the row
                            // is scanned.
                            if (relationship == null)
                                relationship = cacheDB.SelectRowRelationships(row.RowId);

                            foreach (PnPRelationship ship in relationship)
                            {
                                Guid guid = Guid.Empty;
                                try
                                {
                                    // A relationship whose Guid cannot be read is skipped.
                                    guid = ship.RelationshipGuid;
                                }
                                catch (System.Exception)
                                {
                                    continue;
                                }
                                // ship[0] and ship[1] are the two row ids of the relationship;
                                // ProcessTriggerRelated picks the one that is not this row.
                                RuleRowIdEntry targetEntry = RuleRowIdEntry.MakeTargetRowRuleEntry(rule.Name, row, null, ship[0], ship[1]);
                                using (RuleStackHelper checkLoop = new RuleStackHelper(this, targetEntry))
                                {
                                    if (checkLoop.IsRuleSet)
                                        ProcessTriggerRelated(rule, ship[0], ship[1], row, null, dwgId);
                                }
                            }
                        }

                        // RelatedRow handling ends the trigger here.
                        continue;
                    }
                }
                // end of : if (trigger.Target == PnPTargetObject.RelatedRow)

                if (trigger.Target == PnPTargetObject.Rule)
                {
                    // Rule targets re-run an acquisition rule on every row of the rule's class in
                    // the drawing, not on the triggering row.
                    if (!targetType.HasValue || (trigger.Target == targetType.Value))
                    {
                        PnPPropertyAcquisitionRule acqRule = rule as PnPPropertyAcquisitionRule;
                        if (acqRule != null)
                        {
                            // Rows are found through this class table; a class unknown to the
                            // cache database runs nothing.
                            PnPTable table2 = RuleManager.CacheDatabase.Tables[acqRule.Classname];
                            if (table2 != null)
                            {
                               

                                // Line group classes are collected from the working database
                                // through Utils.CollectLineGroupsInDrawing; entries of -1 mark
                                // missing rows and are skipped.
                                if (acqRule.Classname.Equals("PipeLineGroup") || acqRule.Classname.Equals("SignalLineGroup")
                                    || acqRule.Classname.Equals("P3dLineGroup"))
                                {
                                    LinkedList<int> groups = Utils.CollectLineGroupsInDrawing(HostApplicationServices.WorkingDatabase,
                                        RuleManager.DataLinksManager, acqRule.Classname);

                                    foreach (int rowId in groups)
                                    {
                                        // the row that does not exist, skip it
                                        if (rowId != -1)
                                        {
                                            RuleRowIdEntry targetEntry = new RuleRowIdEntry(rule.Name, rowId);
                                          
                                            using (RuleStackHelper checkLoop = new RuleStackHelper(this, targetEntry))
                                            {
                                                if (checkLoop.IsRuleSet)
                                                {
                                                    PnPRow targetRow = table2.Rows.Find(rowId);
                                                    if (targetRow != null)
                                                        ExecuteRule(acqRule, targetRow, null);
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Other classes go from row ids in the drawing to object ids
                                    // and back to row ids, keeping only objects whose DwgId equals
                                    // dwgId and rows that resolve (not -1).
                                    PnPRowIdArray array = RuleManager.DataLinksManager.SelectAcPpRowIds(dwgId, acqRule.Classname);
                                    LinkedList<PpObjectId> ids = RuleManager.DataLinksManager.SelectAcPpObjectIds(array);
                                    foreach (PpObjectId id in ids)
                                    {
                                        // if they are in the same dwg
                                        if (id.DwgId == dwgId)
                                        {
                                            int rowId = RuleManager.DataLinksManager.FindAcPpRowId(id);
                                            if (rowId != -1)
                                            {
                                                RuleRowIdEntry targetEntry = new RuleRowIdEntry(rule.Name, rowId);
                                                using (RuleStackHelper checkLoop = new RuleStackHelper(this, targetEntry))
                                                {
                                                    if (checkLoop.IsRuleSet)
                                                    {
                                                        PnPRow targetRow = table2.Rows.Find(rowId);
                                                        if (targetRow != null)
                                                            ExecuteRule(acqRule, targetRow, null);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }


                            }
                        }
                    }
                }

            } // foreach loop

        }
        //----------------------------------------------------------
        private void ProcessTriggerRelated(PnPRule rule,
          int r0, int r1, PnPRow srcrow, PnPRow tgtrow, int dwgId)
        {
            // Picks the row at the other end of the relationship from srcrow. Example: r0 = 10, r1
            // = 20 and srcrow.RowId = 20 gives rowId 10. If srcrow matches neither id, nothing
            // runs.
            PnPRow row = null;


            int rowId = -1;

            // srcrow is not null, tgtrow can be null.
            if (r0 == srcrow.RowId)
                rowId = r1;
            else if (r1 == srcrow.RowId)
                rowId = r0;

            if (rowId != -1)
            {
                // The other row must be linked in this drawing or, failing that, be a group
                // belonging to it; exceptions from the group check leave it not found.
                bool bFound = RuleManager.DataLinksManager.HasLinksInDwg(rowId, dwgId);
                if (!bFound)
                {
                    try
                    {
                        bFound = Utils.DoesGroupBelongToDwg(rowId, dwgId, RuleManager.DataLinksManager);
                    }
                    catch
                    {
                     }
                }
                if (bFound)
                {
                    PnPDatabase cacheDb = RuleManager.CacheDatabase;
                    // The row supplied by a connect event is reused; otherwise it is fetched from
                    // the cache database.
                    row = tgtrow;
                    if (row == null)
                        row = cacheDb.GetRow(rowId);
                }
            }

            if (row != null)
                ExecuteRule(rule, row, srcrow);
        }
        //----------------------------------------------------------
        internal void ProcessTriggers(PnPRow row,
          PpCommonRelationship rel,
          PnPRow row2)
        {
            // Used for connect events: with no active document or an active drawing unknown to the
            // data links (id -1), no triggers run.
            if (Application.DocumentManager.MdiActiveDocument == null)
                return;

            int dwgId = RuleManager.DataLinksManager.GetDrawingId(
              Application.DocumentManager.MdiActiveDocument.Database);
            if (dwgId == -1)
                return;
            // external databse operation does not count.
            ProcessTriggers(row, null, dwgId, rel, row2);
        }
        //----------------------------------------------------------
        //
        // we may have autotransactionstart... when DM changes
        // MdiActiveDocument.
        private void DataLinksManager_DataLinkOperationOccurred(
          object sender, DataLinkEventArgs e)
        {
            // Returns immediately while StopHandlingEvents is in effect or the manager is undoing.
            if (!HandlingEvents)
                return;

            // if the action was undo, then ignore the event
            DataLinksManager manager = sender as DataLinksManager;
            if (manager != null && manager.IsUndoing)
                return;

            // check connection event is the event we need to watch.
            bool steppingIn = false;

            // use DataLinkAction Connecting and Disconnecting for events
            // because we are using CACHE DATABASE comparison
            // removed checkEvent == 4: Inserted,
            //         checkEvent == 8: Deleted,
            if (e.Action != DataLinkAction.Connecting &&
                e.Action != DataLinkAction.Disconnecting &&
                e.Action != DataLinkAction.Modifying)
                return;

            try
            {
                // Only the call that first adds the row id removes it in finally, so nested events
                // for the same row leave the mark in place until the outer call ends.
                if (!rowsInProcess.ContainsKey(e.RowId))
                {
                    rowsInProcess.Add(e.RowId, true); // unlink the dlm events
                    steppingIn = true;
                }


                // Modifying events run triggers on the changed row, except the project row, and
                // only while an active drawing has a data-link id.
                if (e.Action == DataLinkAction.Modifying)
                {
                    //Fix for ITPPD-16729 --> Able to do HazID and HAZOP for project areas
                    //apply trigger when the project areas is modifying. Then changes will saved in table properly.
                    PnPRow row = RuleManager.CacheDatabase.GetRow(e.RowId);
                    // Returning inside the try still runs the finally block, so the row mark is
                    // always cleared.
                    if(row is null || row.Table is null)
                        return;
                    
                    if (row.RowId == RuleManager.Project.ProjectRowId )
                        return;
                    
                    if (Application.DocumentManager.MdiActiveDocument == null)
                        return;
                    int dwgId = RuleManager.DataLinksManager.GetDrawingId(
                      Application.DocumentManager.MdiActiveDocument.Database);
                    if (dwgId == -1)
                        return;
                    ProcessTriggers(row, null, dwgId, null, null);
                }
                else if (e.Action == DataLinkAction.Connecting)
                {
                    
                    // take source and target row.
                    // source row = acad object or dwg row, target row = other acppobject row
                    PnPRow row = RuleManager.CacheDatabase.GetRow(e.Relationship.RowId1);
                    // Triggers run from both ends of the new relationship, each row getting the
                    // other as its partner.
                    PnPRow row2 = RuleManager.CacheDatabase.GetRow(e.Relationship.RowId2);
                    if (row != null)
                        ProcessTriggers(row, e.Relationship, row2);

                    if (row2 != null)
                        ProcessTriggers(row2, e.Relationship, row);
                }
                else if(e.Action == DataLinkAction.Disconnecting)
                {
                    //Handle the disconnect caase for acq rule. updateAcquisitionValue
                    // take source and target row.
                    // source row = acad object or dwg row, target row = other acppobject row
                    PnPRow row = RuleManager.CacheDatabase.GetRow(e.Relationship.RowId1);
                    PnPRow row2 = RuleManager.CacheDatabase.GetRow(e.Relationship.RowId2);
                    // Both rows must still exist in the cache database for acquisition values to
                    // be refreshed.
                    if (row != null && row2 != null)
                        UpdateAcquisitionValue(row, row2);
                }
            }
            catch (System.Exception)
            {
            }
            finally
            {
                if (steppingIn)
                    rowsInProcess.Remove(e.RowId);
            }
        }
        /// <summary>
        /// For each trigger whose rule is an acquisition rule with an operator, runs the rule on
        /// whichever row belongs to the rule's class while the other belongs to the trigger table;
        /// the target-side test is tried first. The handler passes the relationship's first row as
        /// rowTarget. Unlike ProcessTriggers, execution here does not depend on IsRuleSet.
        /// </summary>
        public void UpdateAcquisitionValue(PnPRow rowTarget, PnPRow rowSource)
        {
            if (rowSource == null || rowTarget == null)
                return;

            PnPTable tableTarget = rowTarget.Table;
            PnPTable tableSource = rowSource.Table;
            if (tableTarget == null || tableSource == null)
                return;

            foreach (PnPTrigger trigger in RuleManager.Triggers)
            {
                if (RuleManager.Rules.Contains(trigger.RuleName))
                {
                    PnPPropertyAcquisitionRule acqRule = RuleManager.Rules[trigger.RuleName] as PnPPropertyAcquisitionRule;
                    if ((null != acqRule) && (acqRule.Operator != null))
                    {
                        if (tableTarget.IsKindOf(acqRule.Classname)
                            && tableSource.IsKindOf(trigger.TableName))
                        {
                            RuleRowIdEntry checkEntry = new RuleRowIdEntry(acqRule.Name, rowTarget.RowId);
                            using (RuleStackHelper checkLoop = new RuleStackHelper(this, checkEntry))
                            {
                                ExecuteRule(acqRule, rowTarget, null);
                            }
                        }
                        else if (tableSource.IsKindOf(acqRule.Classname)
                            && tableTarget.IsKindOf(trigger.TableName))
                        {
                            RuleRowIdEntry checkEntry = new RuleRowIdEntry(acqRule.Name, rowSource.RowId);
                            using (RuleStackHelper checkLoop = new RuleStackHelper(this, checkEntry))
                            {
                                ExecuteRule(acqRule, rowSource, null);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Rules that are not class rules are ignored, and acquisition rules run only when
        /// IsRuleMostSpecificForClass accepts the row's class.
        /// </summary>
        public void ExecuteRule(PnPRule rule, PnPRow row, PnPRow srcrow)
        {
            if (!(rule is PnPClassRule))
                return;

            if (rule is PnPPropertyAcquisitionRule acqRule &&
                !IsRuleMostSpecificForClass(acqRule, row.ClassName))
                return;

            PnPTable table = row.Table;
            PnPClassRule classRule = (PnPClassRule)rule;
            // A rule also runs on a ControlValve row when its name contains _Normally, even if the
            // row is not a kind of the rule's class; this lets the body-type rules from
            // ProcessTriggerForControlValve apply.
            if (table.IsKindOf(classRule.Classname) ||
                (classRule.Name.Contains("_Normally") && string.Compare(table.Name, "ControlValve", true) == 0))
            {
                // These six fields are overwritten on every run, so nothing but other context
                // state such as ModifiedColumns carries over from an earlier execution.
                ClassRuleExecutionContext.ProjectObject = RuleManager.Project;
                ClassRuleExecutionContext.Database = RuleManager.DataLinksManager.GetPnPDatabase();
                ClassRuleExecutionContext.Table = row.Table;
                ClassRuleExecutionContext.Row = row;
                ClassRuleExecutionContext.SourceRow = srcrow;
                ClassRuleExecutionContext.Rule = classRule;
                classRule.Execute(ClassRuleExecutionContext);
            }
        }
        //
        // Builds hierarchy of acquisition columns and associated table names.
        // This information is required to know if an acquisition rule
        // should reset a column value (if acquisition value should not be active)
        //
        public void BuildAcquitistionPropertyHierarchy()
        {
            // Rebuilt from scratch on each call, so it must be rerun when triggers, rules or the
            // cache database change.
            acqPropHierarchy.Clear();
            PnPDatabase database = null;
            try
            {
                // If the cache database cannot be read, database stays null and every acquisition
                // class is accepted.
                database = RuleManager.CacheDatabase;
            }
            catch
            {
            }

            foreach (PnPTrigger trigger in RuleManager.Triggers)
            {
                PnPPropertyAcquisitionRule rule = null;

                if (RuleManager.Rules.Contains(trigger.RuleName))
                {
                    rule = RuleManager.Rules[trigger.RuleName] as PnPPropertyAcquisitionRule;

                    if (rule != null)
                    {
                        // The column key is added even when no class qualifies; the empty list
                        // then makes IsRuleMostSpecificForClass return true for that column.
                        if (!acqPropHierarchy.ContainsKey(rule.ColumnName))
                            acqPropHierarchy.Add(rule.ColumnName, new StringCollection());

                        bool isHierarchyCandidateForThisDrawing = true;

                        // checks of this acquisition table name registered in the drawing database.
                        if (database != null)
                            isHierarchyCandidateForThisDrawing = database.Tables.Contains(rule.Classname);

                        // Classes are appended in trigger order, and a rule named by several
                        // triggers is appended more than once.
                        if (isHierarchyCandidateForThisDrawing)
                            acqPropHierarchy[rule.ColumnName].Add(rule.Classname);
                    }
                }
            }
        }



    }
}
