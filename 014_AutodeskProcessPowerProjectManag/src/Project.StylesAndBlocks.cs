/*
 * Detects and applies style and block changes while a project is merged, and then commits or rolls
 * back the merge. VerifyDependentRuleOper walks a rule's operator tree and reports each column,
 * property and graphical style it touches to the ProjectDiffs verifiers. CompareBlocks reads the
 * named block definitions of the incoming project (tempPrj) and of this one, and fills
 * diffs.BlockConflicts. MergeBlocks applies the selected, unfixed conflicts to this project's
 * symbol-and-style drawing and sets diffs.PSSChanged. CommitMerge then saves that drawing and the
 * project XML according to the diffs flags, while RejectChanges rolls the database back instead.
 * The dictionary and block helpers all open short open-close transactions on whichever database
 * they are given.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

using ObjectIdList = System.Collections.Generic.List<Autodesk.AutoCAD.DatabaseServices.ObjectId>;

using Rtm = Autodesk.AutoCAD.Runtime;
using Ap = Autodesk.AutoCAD.ApplicationServices.Application;
using Db = Autodesk.AutoCAD.DatabaseServices;
using Mg = Autodesk.AutoCAD.Geometry;
using Ed = Autodesk.AutoCAD.EditorInput;
using Ge = Autodesk.AutoCAD.Geometry;
using Apc = Autodesk.AutoCAD.Colors;
using Cm = Autodesk.AutoCAD.Internal.Utility;

using Autodesk.ProcessPower.PnP3dObjects;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PnP3dDataObjects;
using Autodesk.ProcessPower.PnPProjectManager.ExternalServices;
using Autodesk.ProcessPower.ProjectManager.Raceways;
using Autodesk.ProcessPower.PnP3dRaceways;
using Autodesk.ProcessPower.Partner;
using Autodesk.ProcessPower.Soap;
using Autodesk.ProcessPower.DimStyleManager;
using Autodesk.ProcessPower.Windows;
using Autodesk.ProcessPower.Styles;
using Autodesk.ProcessPower.Structural;
using Autodesk.ProcessPower.PnPStructures3D;

using Acad = Autodesk.AutoCAD.ApplicationServices.Application;
using System.Diagnostics;
using Autodesk.ProcessPower.Schema;
using Autodesk.ProcessPower.PnID3dObjects;
using Autodesk.ProcessPower.ProjectManager;
using OSPath = System.IO.Path;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Base class for PnP 3D Project.
    /// </summary>
    public abstract partial class Project : XmlDocument
    {
        #region Check to see if project is modified
        /// <summary>
        /// Check to see if project is modified
        /// </summary>
        /// <param name="diffs"></param>
        /// <param name="thisClassName"></param>
        /// <param name="oper"></param>
        private void VerifyDependentRuleOper(ProjectDiffs diffs, String thisClassName, PnPOperator oper)
        {
            // Ends the recursion when an operator slot is empty, such as a switch with no operand
            // or an assignment with no source.
            if (oper == null)
                return;

            // Verify "Switch"
            PnPSwitch pnpSwitch = oper as PnPSwitch;

            // A switch is checked through its operand and the action of each case item. The early
            // return stops it from also being tested against the other operator kinds below.
            if (pnpSwitch != null)
            {
                VerifyDependentRuleOper(diffs, thisClassName, pnpSwitch.SwitchOperand);
                // Each case action is visited in list order, so every dependency in every branch
                // is reported, not just the first one found.
                pnpSwitch.CaseItems.ForEach(x => VerifyDependentRuleOper(diffs, thisClassName, x.Action));
                return;
            }

            // Verify "Assignment"
            PnPAssignment pnpAssignment = oper as PnPAssignment;

            // An assignment visits both sides first, so operators nested in the source or the
            // target are reported. Because of the else, an assignment is never tested as a column
            // or a property itself.
            if (pnpAssignment != null)
            {
                VerifyDependentRuleOper(diffs, thisClassName, pnpAssignment.Source);
                VerifyDependentRuleOper(diffs, thisClassName, pnpAssignment.Target);

                // The target is checked again here to catch a style assignment, which the
                // recursive call on the target cannot catch on its own.
                PnPObjectProperty op = pnpAssignment.Target as PnPObjectProperty;

                if (op != null)
                {
                    PnPLiteral opValue = pnpAssignment.Source as PnPLiteral;

                    // Only a literal source gives a fixed style name. If the target is
                    // Styles/GraphicalStyle and the source is the literal "S", style "S" is
                    // reported as a dependency. A computed source, or a literal with a null value,
                    // reports nothing here.
                    if (opValue != null && op.CategoryName == "Styles" && op.PropertyName == "GraphicalStyle" && opValue.Value != null)
                    {
                        VerifyDependentGraphicalStyle(diffs, opValue.Value.ToString());
                        return;
                    }
                }
            }
            else
            {

                // Verify "Table Column"
                PnPTableColumn pnpTableColumn = oper as PnPTableColumn;

                // A plain table column belongs to the class that owns the rule, so thisClassName
                // is passed as the class.
                if (pnpTableColumn != null)
                {
                    VerifyDependentClassProperty(diffs, thisClassName, pnpTableColumn.ColumnName);
                    return;
                }

                // Verify "Any Related Table Column"
                PnPAnyRelatedTableColumn pnpAnyRelatedTableColumn = oper as PnPAnyRelatedTableColumn;

                // A column reached through any related row names its own table, so the dependency
                // goes to that table rather than the rule's class.
                if (pnpAnyRelatedTableColumn != null)
                {
                    VerifyDependentClassProperty(diffs, pnpAnyRelatedTableColumn.TableName, pnpAnyRelatedTableColumn.ColumnName);
                    return;
                }

                // Verify "Related Table Column"
                PnPRelatedTableColumn pnpRelatedTableColumn = oper as PnPRelatedTableColumn;

                // Same as above for a single related table: the dependency goes to the named table
                // and column.
                if (pnpRelatedTableColumn != null)
                {
                    VerifyDependentClassProperty(diffs, pnpRelatedTableColumn.TableName, pnpRelatedTableColumn.ColumnName);
                    return;
                }

                // Verify "Project Property"
                PnPObjectProperty pnpObjectProperty = oper as PnPObjectProperty;

                // An object property on its own reports nothing. It only counts as the target of a
                // style assignment, handled above. Project and drawing properties are tested only
                // when the operand is not an object property.
                if (pnpObjectProperty == null)
                {
                    PnPProjectProperty pnpProjectProperty = oper as PnPProjectProperty;

                    if (pnpProjectProperty != null)
                    {
                        // Reported by category and property name, so the verifier can look the
                        // property up among the project's own properties.
                        VerifyDependentProjectProperty(diffs, pnpProjectProperty.CategoryName, pnpProjectProperty.PropertyName);
                        return;
                    }

                    PnPDrawingProperty pnpDrawingProperty = oper as PnPDrawingProperty;

                    if (pnpDrawingProperty != null)
                    {
                        // Drawing properties are reported by category and name in the same way as
                        // project properties.
                        VerifyDependentDrawingProperty(diffs, pnpDrawingProperty.CategoryName, pnpDrawingProperty.PropertyName);
                        return;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Finishes a merge in a fixed order: database tables are accepted first, then the style
        /// drawing is saved if PSSChanged, then the project XML is saved and reloaded if
        /// XmlChanged. A failure in any step logs, counts one merge error and rethrows. Steps that
        /// already finished are not undone.
        /// </summary>
        public void CommitMerge(ProjectDiffs diffs)
        {
            try
            {
                // Finalize SB/PB DBs
                diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_ACCEPT_DB, ProjectLogLevel.HighLevel);
                // Runs whatever the flags say, so the merged table and metadata edits in the PnP
                // database become the accepted state.
                AcceptTableChanges(DataLinksManager.GetPnPDatabase(), MetadataTables);

                if (diffs.PSSChanged)
                {
                    // Save PSS + styles and blocks
                    var pss = SymbolAndStyleDwg;

                    // With no symbol-and-style drawing loaded the save is skipped quietly, even
                    // when PSSChanged is set.
                    if (pss != null)
                    {
                        diffs.WriteToLog(string.Format(LocalResources.IDS_PROJECT_MERGE_SAVE_FILE, Path.GetFileName(pss.Filename)), ProjectLogLevel.HighLevel);
                        // Writes the drawing over its own file name in the current DWG format.
                        pss.SaveAs(pss.Filename, Db.DwgVersion.Current);
                    }
                }

                if (diffs.XmlChanged)
                {
                    // Save PJX and reload in-memory stuff
                    diffs.WriteToLog(string.Format(LocalResources.IDS_PROJECT_MERGE_SAVE_FILE, Path.GetFileName(ProjectXmlFile)), ProjectLogLevel.HighLevel);
                    // The XML is saved before the reloads below so that data views, rules,
                    // triggers and import/export maps are rebuilt from the merged content.
                    Save();
                    LoadDataViews();
                    LoadRules();

                    LoadTriggers();
                    ImportExportMaps.Refresh();
                }
            }
            catch
            {
                // The counter increment lets the caller see that the merge failed even if it
                // handles the rethrown exception.
                diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_FAILED, ProjectLogLevel.HighLevel);
                diffs.MergeErrorsCount++;
                throw;
            }
        }

        /// <summary>
        /// Reverses an unfinished merge. Each stage sits in an empty catch, so a failure is silent
        /// and the method does not throw from these steps. The reload still runs if the database
        /// rollback failed.
        /// </summary>
        public void RejectChanges(ProjectDiffs diffs)
        {
            try
            {
                var pnpDb = DataLinksManager.GetPnPDatabase();

                // Row changes are rolled back before metadata changes. Because both share one try,
                // a failure in the first also skips the second.
                pnpDb.RejectChanges();

                pnpDb.RejectMetadataChanges();
            }
            catch { }

            // In-memory objects are rebuilt only when the merge touched the project XML. Otherwise
            // they still match it.
            if (diffs.XmlChanged)
            {
                try
                {
                    LoadDataViews();
                    LoadRules();
                    LoadTriggers();
                    ImportExportMaps.Refresh();
                }
                catch { }
            }
        }

        /// <summary>
        /// Retrieves all Styles in the Project PSS File.
        /// </summary>
        /// <returns>Dictionary of all styles</returns>
        public virtual Dictionary<string, Db.ObjectId> GetAllStyles(string dictName)
        {
            // A null SymbolAndStyleDwg is passed through, and the static overload returns an empty
            // dictionary for it.
            Db.Database db = SymbolAndStyleDwg;
            return GetAllStyles(db, dictName);
        }

        /// <summary>
        /// Retrieves all Styles in the Project PSS File.
        /// </summary>
        /// <param name="db">Database</param>
        /// <returns>Dictionary of all styles</returns>
        public static Dictionary<string, Db.ObjectId> GetAllStyles(Db.Database db, string dictName)
        {
            // Case-insensitive current-culture keys let callers look up style names without
            // matching their case. Names that differ only by case share one key, and the later
            // entry wins.
            Dictionary<string, Db.ObjectId> styleContents = new Dictionary<string, Db.ObjectId>(StringComparer.CurrentCultureIgnoreCase);

            // No database means no styles, so the caller gets an empty dictionary instead of an
            // exception.
            if (db == null)
                return styleContents;

            // Any AutoCAD runtime exception is swallowed and the entries gathered so far are
            // returned. A missing dictionary therefore looks the same as an empty one.
            try
            {
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    Db.DBDictionary namedObjDict = tr.GetObject
                    (db.NamedObjectsDictionaryId, Db.OpenMode.ForRead) as Db.DBDictionary;

                    // The path is named-objects dictionary, then the "Autodesk_PNP" entry, then
                    // the subdictionary named by dictName. GetStyle and DeleteStyle walk the same
                    // three levels.
                    Db.DBDictionary ourDict = tr.GetObject(
                        namedObjDict.GetAt("Autodesk_PNP"),
                        Db.OpenMode.ForRead)
                        as Db.DBDictionary;

                    Db.DBDictionary classesDict = tr.GetObject(
                        ourDict.GetAt(dictName),
                            Db.OpenMode.ForRead)
                            as Db.DBDictionary;


                    // Copies each entry's key and ObjectId. The ids belong to db and are only
                    // valid while that database stays open.
                    foreach (Db.DBDictionaryEntry i in classesDict)
                    {
                        styleContents[i.Key] = i.Value;
                    }

                    // Committing a read-only open-close transaction just closes the opened
                    // objects.
                    tr.Commit();
                }
            }
            catch (Rtm.Exception) { }

            return styleContents;
        }

        /// <summary>
        /// Returns ObjectId.Null when db is null, when the dictionary path cannot be walked, or
        /// when the name is absent.
        /// </summary>
        public static Db.ObjectId GetStyle(Db.Database db, string name, string dictName)
        {
            Db.ObjectId styleId = Db.ObjectId.Null;

            if (db == null)
                return styleId;
            try
            {
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    Db.DBDictionary namedObjDict = tr.GetObject
                    (db.NamedObjectsDictionaryId, Db.OpenMode.ForRead) as Db.DBDictionary;

                    Db.DBDictionary ourDict = tr.GetObject(
                        namedObjDict.GetAt("Autodesk_PNP"),
                        Db.OpenMode.ForRead)
                        as Db.DBDictionary;

                    Db.DBDictionary classesDict = tr.GetObject(
                        ourDict.GetAt(dictName),
                            Db.OpenMode.ForRead)
                            as Db.DBDictionary;

                    // The Contains test keeps an absent name from throwing out of GetAt, so it
                    // returns Null without going through the catch.
                    if (classesDict.Contains(name))
                        styleId = classesDict.GetAt(name);

                    tr.Commit();
                }
            }
            catch (Rtm.Exception) { }

            return styleId;
        }

        /// <summary>
        /// Returns true once the transaction commits, whether or not an entry with that name
        /// existed. It returns false for a null database or a runtime exception.
        /// </summary>
        public static bool DeleteStyle(Db.Database db, string name, string dictName)
        {
            if (db == null)
                return false;

            try
            {
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    Db.DBDictionary namedObjDict = tr.GetObject
                    (db.NamedObjectsDictionaryId, Db.OpenMode.ForRead) as Db.DBDictionary;

                    Db.DBDictionary ourDict = tr.GetObject(
                        namedObjDict.GetAt("Autodesk_PNP"),
                        Db.OpenMode.ForRead)
                        as Db.DBDictionary;

                    // Only this innermost dictionary is opened for write, because only its entry
                    // list changes.
                    Db.DBDictionary classesDict = tr.GetObject(
                        ourDict.GetAt(dictName),
                            Db.OpenMode.ForWrite)
                            as Db.DBDictionary;

                    if (classesDict.Contains(name))
                        classesDict.Remove(name);

                    tr.Commit();
                }

                // True here means the dictionary was reached and committed, not that an entry was
                // removed.
                return true;
            }
            catch (Rtm.Exception) { }

            return false;
        }

        public virtual Dictionary<string, Db.ObjectId> GetAllBlocks()
        {
            Db.Database db = SymbolAndStyleDwg;
            return GetAllBlocks(db);
        }

        public Dictionary<string, Db.ObjectId> GetAllBlocks(Db.Database db)
        {
            // The same case-insensitive comparer as the style maps, so CompareBlocks matches block
            // names regardless of case.
            Dictionary<string, Db.ObjectId> blocks = new Dictionary<string, Db.ObjectId>(StringComparer.CurrentCultureIgnoreCase);

            if (db == null)
                return blocks;

            try
            {
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var blkTable = tr.GetObject(db.BlockTableId, Db.OpenMode.ForRead) as Db.BlockTable;

                    foreach (Db.ObjectId blkId in blkTable)
                    {
                        var blkRecord = tr.GetObject(blkId, Db.OpenMode.ForRead) as Db.BlockTableRecord;

                        // Layouts, external and overlay references, and anonymous blocks are left
                        // out. What remains is named block definitions stored in the drawing
                        // itself.
                        if (blkRecord.IsLayout || blkRecord.IsFromExternalReference || blkRecord.IsFromOverlayReference || blkRecord.IsAnonymous)
                            continue;

                        string blockName = blkRecord.Name;

                        // Model and paper space are excluded by name as well, so they never appear
                        // as mergeable blocks.
                        if (blockName == Db.BlockTableRecord.ModelSpace || blockName == Db.BlockTableRecord.PaperSpace)
                            continue;

                        // Written by index, so a name that repeats with different case replaces
                        // the earlier id instead of throwing.
                        blocks[blockName] = blkId;
                    }

                    tr.Commit();
                }
            }
            catch (Rtm.Exception) { }

            return blocks;
        }

        /// <summary>
        /// Looks a block up by name in the block table. If the lookup raises a runtime exception,
        /// ObjectId.Null is returned.
        /// </summary>
        public static Db.ObjectId GetBlock(Db.Database db, string name)
        {
            Db.ObjectId btrId = Db.ObjectId.Null;

            if (db == null)
                return btrId;

            try
            {
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var blkTable = tr.GetObject(db.BlockTableId, Db.OpenMode.ForRead) as Db.BlockTable;

                    btrId = blkTable[name];

                    tr.Commit();
                }
            }
            catch (Rtm.Exception) { }

            return btrId;
        }

        /// <summary>
        /// Compares two styles that may sit in different drawings, each read through its own
        /// transaction. Scalar properties are compared first, and the first difference returns
        /// false. Layer, linetype and block are then compared by record name, because ObjectIds
        /// never match across databases. Any exception returns false.
        /// </summary>
        protected bool CompareStyles(Db.Transaction tSource, Style sourceStyle, Db.Transaction tTarget, Style targetStyle)
        {
            try
            {
                // Strings are compared with != and are therefore ordinal and case-sensitive. A
                // description differing only by case counts as a change.
                if (sourceStyle.Description != targetStyle.Description)
                    return false;

                if (sourceStyle.ClassName != targetStyle.ClassName)
                    return false;

                if (sourceStyle.Color != targetStyle.Color)
                    return false;

                if (sourceStyle.LineWeight != targetStyle.LineWeight)
                    return false;

                if (sourceStyle.PlotStyleName != targetStyle.PlotStyleName)
                    return false;

                if (sourceStyle.SymbolName != targetStyle.SymbolName)
                    return false;

                if (sourceStyle.UseDatabaseColor != targetStyle.UseDatabaseColor)
                    return false;

                if (sourceStyle.UseDatabaseLayer != targetStyle.UseDatabaseLayer)
                    return false;

                if (sourceStyle.UseDatabaseLinetype != targetStyle.UseDatabaseLinetype)
                    return false;

                if (sourceStyle.UseDatabaseLinetypeScale != targetStyle.UseDatabaseLinetypeScale)
                    return false;

                if (sourceStyle.UseDatabaseLineWeight != targetStyle.UseDatabaseLineWeight)
                    return false;

                if (sourceStyle.UseDatabasePlotStyle != targetStyle.UseDatabasePlotStyle)
                    return false;

                if (sourceStyle.TagType != targetStyle.TagType)
                    return false;

                Db.ObjectId sId = sourceStyle.LayerId;
                Db.ObjectId tId = targetStyle.LayerId;

                // The null check only looks one way. With source null and target set, the result
                // is false. With both null, it counts as equal. With source set, both records are
                // opened, and a target that cannot be opened lands in the catch and returns false.
                if (sId.IsNull && !tId.IsNull)
                    return false;
                else if (!sId.IsNull)
                {
                    // Each id is opened with the transaction of its own drawing, so the source and
                    // target databases can differ.
                    Db.LayerTableRecord sLayer = tSource.GetObject(sId, Db.OpenMode.ForRead) as Db.LayerTableRecord;
                    Db.LayerTableRecord tLayer = tTarget.GetObject(tId, Db.OpenMode.ForRead) as Db.LayerTableRecord;

                    if (sLayer.Name != tLayer.Name)
                        return false;
                }

                sId = sourceStyle.LinetypeId;
                tId = targetStyle.LinetypeId;

                if (sId.IsNull && !tId.IsNull)
                    return false;
                else if (!sId.IsNull)
                {
                    // Linetypes are matched by name like layers, so two drawings with same-named
                    // linetypes count as equal even if the definitions differ.
                    Db.LinetypeTableRecord sLtype = tSource.GetObject(sId, Db.OpenMode.ForRead) as Db.LinetypeTableRecord;
                    Db.LinetypeTableRecord tLtype = tTarget.GetObject(tId, Db.OpenMode.ForRead) as Db.LinetypeTableRecord;

                    if (sLtype.Name != tLtype.Name)
                        return false;
                }

                sId = sourceStyle.BlockTableRecord;
                tId = targetStyle.BlockTableRecord;

                if (sId.IsNull && !tId.IsNull)
                    return false;
                else if (!sId.IsNull)
                {
                    // Only the symbol block names are compared here. Their contents are compared
                    // separately by CompareBlock.
                    Db.BlockTableRecord sBtr = tSource.GetObject(sId, Db.OpenMode.ForRead) as Db.BlockTableRecord;
                    Db.BlockTableRecord tBtr = tTarget.GetObject(tId, Db.OpenMode.ForRead) as Db.BlockTableRecord;

                    if (sBtr.Name != tBtr.Name)
                        return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the shared style properties through CompareStyles first. Only if those match are
        /// the annotation-specific settings compared, in the same first-difference-returns-false
        /// manner.
        /// </summary>
        public bool CompareAnnoStyles(Db.Transaction tSource, AnnotationStyle sourceAnno, Db.Transaction tTarget, AnnotationStyle targetAnno)
        {
            if (!CompareStyles(tSource, sourceAnno, tTarget, targetAnno))
                return false;

            try
            {
                if (sourceAnno.AnnotationAutoInsertOptions != targetAnno.AnnotationAutoInsertOptions)
                    return false;

                if (sourceAnno.Linked != targetAnno.Linked)
                    return false;

                if (sourceAnno.UseTargetProps != targetAnno.UseTargetProps)
                    return false;

                if (sourceAnno.PositionalOffset != targetAnno.PositionalOffset)
                    return false;

                if (sourceAnno.ScaleMode != targetAnno.ScaleMode)
                    return false;

                if (sourceAnno.ScaleOnInsert != targetAnno.ScaleOnInsert)
                    return false;

                if (sourceAnno.ScaleFactor != targetAnno.ScaleFactor)
                    return false;

                if (sourceAnno.AnnotationOrientationOptions != targetAnno.AnnotationOrientationOptions)
                    return false;

                if (sourceAnno.AnnotationLeaderOptions != targetAnno.AnnotationLeaderOptions)
                    return false;


            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// tempPrj is the incoming side and this project the target. Example: incoming blocks A and
        /// B, local blocks B (with different content) and C. The result is A as Add, B as Modify,
        /// and C as Remove unless IgnoreDeleted is set. Blocks that match get no conflict entry.
        /// </summary>
        public void CompareBlocks(Project tempPrj, ProjectDiffs diffs)
        {
            var sourceBlocks = tempPrj.GetAllBlocks();
            var targetBlocks = GetAllBlocks();

            foreach (KeyValuePair<string, Db.ObjectId> pair in sourceBlocks)
            {
                string blockName = pair.Key;
                Db.ObjectId sourceId = pair.Value;
                Db.ObjectId targetId;

                // The lookup ignores case because of the comparer used by GetAllBlocks.
                if (!targetBlocks.TryGetValue(blockName, out targetId))
                {
                    diffs.BlockConflicts.Add(blockName, new Conflict() { Name = blockName, Type = ConflictType.Add, Category = ConflictCategory.Block });
                }
                else
                {
                    // CompareBlock opens both ids in their own drawings, so the source and target
                    // may live in different databases.
                    if (!CompareBlock(sourceId, targetId))
                        diffs.BlockConflicts.Add(blockName, new Conflict() { Name = blockName, Type = ConflictType.Modify, Category = ConflictCategory.Block });
                }
            }

            // With IgnoreDeleted set, blocks that exist only locally are never offered for
            // removal.
            if (diffs.IgnoreDeleted)
                return;

            foreach (KeyValuePair<string, Db.ObjectId> pair in targetBlocks)
            {
                string blockName = pair.Key;

                if (!sourceBlocks.ContainsKey(blockName))
                {
                    diffs.BlockConflicts.Add(blockName, new Conflict() { Name = blockName, Type = ConflictType.Remove, Category = ConflictCategory.Block });
                }
            }
        }

        public void MergeBlocks(Project tempPrj, ProjectDiffs diffs)
        {
            // Returns before writing the category heading, so the log stays free of empty block
            // sections.
            if (!SomethingSelected(diffs.BlockConflicts.Values))
                return;

            diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_CATEGORY_BLOCKS, ProjectLogLevel.HighLevel);

            var sourceDb = tempPrj.SymbolAndStyleDwg;
            var targetDb = SymbolAndStyleDwg;

            // Both symbol-and-style drawings must be open. Otherwise no conflict is applied and
            // none is marked fixed.
            if (sourceDb == null || targetDb == null)
                return;

            foreach (Conflict conflict in diffs.BlockConflicts.Values)
            {
                // Already fixed conflicts are skipped, so calling MergeBlocks again does not
                // reapply them. Unselected conflicts are left as they are.
                if (conflict.Fixed || !conflict.Selected)
                    continue;

                // Log lines written while this conflict is handled go to a logger scoped to it,
                // which is disposed when the conflict is done.
                using (diffs.NewLogger(conflict, ProjectLogLevel.LowLevel))
                {
                    try
                    {
                        switch (conflict.Type)
                        {
                            case ConflictType.Add:
                                // A conflict is marked fixed, and PSSChanged set, only when the
                                // incoming block is found and CopyBlock returns a non-null id in
                                // the target drawing.
                                var sourceId = GetBlock(sourceDb, conflict.Name);

                                if (!sourceId.IsNull)
                                {
                                    if (!CopyBlock(sourceId, targetDb).IsNull)
                                    {
                                        conflict.Fixed = true;
                                        diffs.PSSChanged = true;
                                    }
                                }

                                break;

                            // Modify and NoChange are handled alike: the local definition is
                            // overwritten from the incoming one. This needs both blocks to exist
                            // and UpdateBlock to return true.
                            case ConflictType.Modify:
                            case ConflictType.NoChange:

                                sourceId = GetBlock(sourceDb, conflict.Name);

                                if (!sourceId.IsNull)
                                {
                                    var targetId = GetBlock(targetDb, conflict.Name);

                                    if (!targetId.IsNull && UpdateBlock(sourceId, targetId))
                                    {
                                        conflict.Fixed = true;
                                        diffs.PSSChanged = true;
                                    }
                                }

                                break;

                            case ConflictType.Remove:

                                // Removal erases the local block definition through a transaction
                                // on the block's own database.
                                var xId = GetBlock(targetDb, conflict.Name);

                                if (!xId.IsNull)
                                {
                                    try
                                    {
                                        using (var tr = xId.Database.TransactionManager.StartOpenCloseTransaction())
                                        {
                                            Db.BlockTableRecord x = tr.GetObject(xId, Db.OpenMode.ForWrite) as Db.BlockTableRecord;
                                            // Erasing the block sets PSSChanged, so a merge that
                                            // only removes blocks still saves the style drawing
                                            // on commit.
                                            x.Erase();
                                            tr.Commit();

                                            conflict.Fixed = true;
                                            diffs.PSSChanged = true;
                                        }
                                    }
                                    catch { }
                                }

                                // The outer empty catch below leaves a failed conflict unfixed and
                                // moves on to the next one, so one bad block does not stop the
                                // rest.
                                break;
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Two block definitions are equal when origin and units match and their entities match
        /// pair by pair in enumeration order. Different entity counts, or the same entities in a
        /// different order, make them unequal. Any exception returns false.
        /// </summary>
        public static bool CompareBlock(Db.ObjectId sourceId, Db.ObjectId targetId)
        {
            bool equal = true;

            try
            {
                using (var tSource = sourceId.Database.TransactionManager.StartOpenCloseTransaction())
                using (var tTarget = targetId.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    Db.BlockTableRecord s = tSource.GetObject(sourceId, Db.OpenMode.ForRead) as Db.BlockTableRecord;
                    Db.BlockTableRecord t = tTarget.GetObject(targetId, Db.OpenMode.ForRead) as Db.BlockTableRecord;

                    // Both transactions are committed before the early return so the opened
                    // records are closed.
                    if (s.Origin != t.Origin || s.Units != t.Units)
                    {
                        tSource.Commit();
                        tTarget.Commit();
                        return false;
                    }

                    using (var sEnum = s.GetEnumerator())
                    using (var tEnum = t.GetEnumerator())
                    {
                        while (true)
                        {
                            // Both enumerators are advanced on every pass, so entity n of one
                            // block is always compared with entity n of the other.
                            bool sNext = sEnum.MoveNext();
                            bool tNext = tEnum.MoveNext();

                            // One block ran out of entities before the other, so their entity
                            // counts differ.
                            if (sNext != tNext)
                            {
                                equal = false;
                                break;
                            }

                            // Both ran out together with every pair matching, so the blocks are
                            // equal.
                            if (!sNext)
                                break;

                            // Each entity is opened with the transaction of its own drawing. A
                            // non-entity id would give null, and the catch would turn that into
                            // false.
                            Db.Entity se = tSource.GetObject(sEnum.Current, Db.OpenMode.ForRead) as Db.Entity;
                            Db.Entity te = tTarget.GetObject(tEnum.Current, Db.OpenMode.ForRead) as Db.Entity;

                            if (!CompareEntities(se, te))
                            {
                                equal = false;
                                break;
                            }
                        }
                        // The target transaction is committed inside the enumerator scope, and the
                        // source transaction after it, once the comparison loop has ended.
                        tTarget.Commit();
                    }

                    tSource.Commit();
                }
            }
            catch (System.Exception)
            {
                return false;
            }

            return equal;
        }

        /// <summary>
        /// Entities must have the same runtime type, and that is the only false result outside the
        /// try. Common properties are compared first. Text and multiline text then get their own
        /// checks and return from their branch. Other entity types are compared only by their
        /// geometric extents.
        /// </summary>
        public static bool CompareEntities(Db.Entity sourceEnt, Db.Entity targetEnt)
        {
            if (sourceEnt.GetType() != targetEnt.GetType())
                return false;

            try
            {
                // Layer, linetype, plot style, material and block names are compared as strings,
                // so same-named records in different drawings compare equal.
                if (sourceEnt.BlockName != targetEnt.BlockName)
                    return false;

                if (sourceEnt.Material != targetEnt.Material)
                    return false;

                if (sourceEnt.Ecs != targetEnt.Ecs)
                    return false;

                if (sourceEnt.LineWeight != targetEnt.LineWeight)
                    return false;

                if (sourceEnt.Visible != targetEnt.Visible)
                    return false;

                if (sourceEnt.Linetype != targetEnt.Linetype)
                    return false;

                if (sourceEnt.Layer != targetEnt.Layer)
                    return false;

                if (sourceEnt.PlotStyleName != targetEnt.PlotStyleName)
                    return false;

                if (sourceEnt.Transparency != targetEnt.Transparency)
                    return false;

                if (sourceEnt.EntityColor != targetEnt.EntityColor)
                    return false;

                // AttributeDefinition derives from DBText, so attribute definitions enter this
                // branch and get their extra checks nested inside.
                var sText = sourceEnt as Db.DBText;

                if (sText != null)
                {
                    var tText = targetEnt as Db.DBText;

                    if (tText != null)
                    {
                        if (sText.IsDefaultAlignment != tText.IsDefaultAlignment)
                            return false;

                        if (sText.Normal != tText.Normal)
                            return false;

                        if (sText.Thickness != tText.Thickness)
                            return false;

                        if (sText.Oblique != tText.Oblique)
                            return false;

                        if (sText.Rotation != tText.Rotation)
                            return false;

                        if (sText.Height != tText.Height)
                            return false;

                        if (sText.WidthFactor != tText.WidthFactor)
                            return false;

                        if (sText.TextString != tText.TextString)
                            return false;

                        if (sText.TextStyleName != tText.TextStyleName)
                            return false;

                        if (sText.IsMirroredInX != tText.IsMirroredInX)
                            return false;

                        if (sText.IsMirroredInY != tText.IsMirroredInY)
                            return false;

                        if (sText.HorizontalMode != tText.HorizontalMode)
                            return false;

                        if (sText.VerticalMode != tText.VerticalMode)
                            return false;

                        if (sText.Justify != tText.Justify)
                            return false;

                        if (sText.AlignmentPoint != tText.AlignmentPoint)
                            return false;

                        if (sText.Position != tText.Position)
                            return false;

                        var sAttDef = sourceEnt as Db.AttributeDefinition;

                        if (sAttDef != null)
                        {
                            var tAttDef = targetEnt as Db.AttributeDefinition;

                            if (tAttDef != null)
                            {
                                if (sAttDef.IsMTextAttributeDefinition != tAttDef.IsMTextAttributeDefinition)
                                    return false;

                                if (sAttDef.LockPositionInBlock != tAttDef.LockPositionInBlock)
                                    return false;

                                if (sAttDef.FieldLength != tAttDef.FieldLength)
                                    return false;

                                if (sAttDef.Preset != tAttDef.Preset)
                                    return false;

                                if (sAttDef.Verifiable != tAttDef.Verifiable)
                                    return false;

                                if (sAttDef.Constant != tAttDef.Constant)
                                    return false;

                                if (sAttDef.Invisible != tAttDef.Invisible)
                                    return false;

                                if (sAttDef.Tag != tAttDef.Tag)
                                    return false;

                                if (sAttDef.Prompt != tAttDef.Prompt)
                                    return false;
                            }
                        }

                        // Text returns here, so its geometric extents are never compared.
                        return true;
                    }
                }

                // Reached for non-text entities. The type check above ensures that when the source
                // is MText the target is too.
                var sMText = sourceEnt as Db.MText;

                if (sMText != null)
                {
                    var tMText = targetEnt as Db.MText;

                    if (tMText != null)
                    {
                        if (sMText.ColumnType != tMText.ColumnType)
                            return false;

                        if (sMText.Text != tMText.Text)
                            return false;

                        if (sMText.ContentsRTF != tMText.ContentsRTF)
                            return false;

                        if (sMText.Contents != tMText.Contents)
                            return false;

                        if (sMText.FlowDirection != tMText.FlowDirection)
                            return false;

                        if (sMText.Attachment != tMText.Attachment)
                            return false;

                        if (sMText.TextHeight != tMText.TextHeight)
                            return false;

                        if (sMText.Descent != tMText.Descent)
                            return false;

                        if (sMText.Ascent != tMText.Ascent)
                            return false;

                        if (sMText.Width != tMText.Width)
                            return false;

                        if (sMText.Rotation != tMText.Rotation)
                            return false;

                        if (sMText.Direction != tMText.Direction)
                            return false;

                        if (sMText.TextStyleName != tMText.TextStyleName)
                            return false;

                        if (sMText.ColumnCount != tMText.ColumnCount)
                            return false;

                        if (sMText.Location != tMText.Location)
                            return false;

                        if (sMText.ColumnGutterWidth != tMText.ColumnGutterWidth)
                            return false;

                        if (sMText.Height != tMText.Height)
                            return false;

                        if (sMText.LineSpacingFactor != tMText.LineSpacingFactor)
                            return false;

                        if (sMText.BackgroundFill != tMText.BackgroundFill)
                            return false;

                        if (sMText.ColumnWidth != tMText.ColumnWidth)
                            return false;

                        if (sMText.ColumnAutoHeight != tMText.ColumnAutoHeight)
                            return false;

                        if (sMText.UseBackgroundColor != tMText.UseBackgroundColor)
                            return false;

                        if (sMText.ShowBorders != tMText.ShowBorders)
                            return false;

                        if (sMText.LineSpaceDistance != tMText.LineSpaceDistance)
                            return false;

                        // Multiline text also returns before the extents check.
                        return true;
                    }
                }

                // For any other entity only the bounding box counts. A line from (0,0) to (1,1)
                // and one from (1,1) to (0,0) share the extents (0,0)-(1,1) and so compare equal.
                var sExt = sourceEnt.GeometricExtents;
                var tExt = targetEnt.GeometricExtents;

                if (sExt.MinPoint != tExt.MinPoint)
                    return false;

                if (sExt.MaxPoint != tExt.MaxPoint)
                    return false;
            }
            catch { }

            // Also reached when a check inside the try throws, because that catch is empty, so
            // entities whose comparison fails count as equal.
            return true;
        }
    }
}
