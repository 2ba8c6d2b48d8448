/*
 * Compares this project part against a temporary project and applies the user's chosen differences
 * for the drawing template file and for acquisition rules and triggers. It also links rule,
 * trigger, tag format, style, block and picklist conflicts to the conflicts of the classes, styles
 * or file formats they affect. Compare methods fill collections on a ProjectDiffs object, and
 * Propagate methods then attach those entries to table, column, attribute or parent conflicts.
 * Merge methods act only on conflicts that are Selected and not yet Fixed, and mark each one Fixed
 * when it is applied. Static helpers copy, compare and delete files, clearing the read-only flag
 * where needed, and clone block definitions between AutoCAD databases while keeping their
 * annotation style data. Many steps catch exceptions and report failure as false, null,
 * ObjectId.Null or a skipped entry.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Windows.Forms;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using Autodesk.ProcessPower.PnPCommon;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.Styles;
using Autodesk.ProcessPower.PnPCommonDbx;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// This class will be the base class for all the different project parts. It is an XmlDocument.
    /// </summary>
    public abstract partial class Project : XmlDocument
    {

        /// <summary>
        /// Copy a block from a source Database to a target Database.
        /// </summary>
        public static ObjectId CopyBlock(ObjectId sourceId, Database targetDb)
        {
            // Any exception here is swallowed, and the method then returns ObjectId.Null.
            try
            {
                IdMapping oIdMap = new IdMapping();
                ObjectIdCollection oIds = new ObjectIdCollection();
                oIds.Add(sourceId);
                // The block definition is cloned into the target's block table. With
                // DuplicateRecordCloning.Ignore, a block of the same name already in the target is
                // kept and not overwritten.
                targetDb.WblockCloneObjects(oIds, targetDb.BlockTableId, oIdMap, DuplicateRecordCloning.Ignore, false);
                IdPair oPair = oIdMap.Lookup(sourceId);
                // The cloned id is returned only when the id map marks the source as cloned. Every
                // other outcome falls through to ObjectId.Null.
                if (oPair.IsCloned)
                    return oPair.Value;
            }
            catch
            {
            }
            return ObjectId.Null;
        }

        ///<summary>
        ///Updates destination block to the source one.
        ///</summary>
        public static bool UpdateBlock(ObjectId sourceId, ObjectId targetId)
        {
            // Stays true unless cloning fails or the outer transaction fails. Errors while
            // restoring annotation data on individual blocks do not change it.
            bool bRes = true;
            try
            {
                // The transaction belongs to the source database. It is used to read the source
                // block and the definitions nested in it during the recursive walk.
                using (OpenCloseTransaction oTransaction = sourceId.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    // Maps every block definition whose annotation style was cleared, the source
                    // and any nested ones, to the style id it had before. This lets each style be
                    // put back after cloning.
                    Dictionary<ObjectId, ObjectId> blockStyleMap = new Dictionary<ObjectId, ObjectId>();
                    
                    // Clears the annotation style on the source block and on every nested
                    // definition before the clone. The clone is therefore taken while their
                    // annotation data is set to ObjectId.Null.
                    ClearAnnotationStyleInBlock(oTransaction, sourceId, ref blockStyleMap);

                    // Read before the Replace clone overwrites the target record, so the target's
                    // own annotation style can be put back on targetId afterwards.
                    ObjectId targetBlockStyleId = AnnotationUtils.GetAnnotationStyleFromBlockDef(targetId);

                    try
                    {
                        IdMapping oIdMap = new IdMapping();
                        ObjectIdCollection oIds = new ObjectIdCollection();
                        oIds.Add(sourceId);
                        // Replace overwrites the target record that has the same name with the
                        // content of the source definition.
                        targetId.Database.WblockCloneObjects(oIds, targetId.Database.BlockTableId, oIdMap, DuplicateRecordCloning.Replace, false);

                        IdPair oPair = oIdMap.Lookup(sourceId);

                        // Runs only if the target block had an annotation style before the clone.
                        // Otherwise nothing is reapplied and no refresh is made.
                        if (!targetBlockStyleId.IsNull)
                        {
                            AnnotationUtils.AddAnnotationDataToBlockDef(targetId, targetBlockStyleId);
                            AnnotationUtils.RefreshDynamicBlockRepresentations(targetId);
                        }
                    }
                    catch (System.Exception e)
                    {
                        // A failed clone does not skip the steps below. The source styles are
                        // still restored and the transaction still commits.
                        bRes = false;
                    }

                    // Restores every annotation style that was cleared on the source side, whether
                    // or not cloning succeeded. A failure on one block is ignored so the others
                    // are still restored.
                    foreach (KeyValuePair<ObjectId, ObjectId> kvp in blockStyleMap)
                    {
                        try
                        {
                            AnnotationUtils.AddAnnotationDataToBlockDef(kvp.Key, kvp.Value);
                        }
                        catch
                        {
                        }
                    }

                    oTransaction.Commit();
                }
            }
            catch (System.Exception e)
            {
                bRes = false;
            }
            return bRes;
        }

        /// <summary>
        /// Walks a block definition and, recursively, the definition of every block reference
        /// inside it. Each non-null annotation style found is recorded in blockStyleMap and then
        /// cleared. A definition reached again only writes the map if it still reports a non-null
        /// style. The indexer assignment replaces an existing key and does not throw.
        /// </summary>
        private static void ClearAnnotationStyleInBlock(Transaction oTransaction, ObjectId blockId, ref Dictionary<ObjectId, ObjectId> blockStyleMap)
        {
            try
            {
                ObjectId blockAnnotationId = AnnotationUtils.GetAnnotationStyleFromBlockDef(blockId);
                if(!blockAnnotationId.IsNull)
                {
                    // Recorded before clearing, because after the clear the original style id can
                    // no longer be read from the block.
                    blockStyleMap[blockId] = blockAnnotationId;
                    AnnotationUtils.AddAnnotationDataToBlockDef(blockId, ObjectId.Null);
                }
            }
            catch
            {

            }

            // This is a separate try block, so nested blocks are still walked when reading or
            // clearing this block's style failed.
            try
            {
                // If blockId is not a block table record, oBtr is null and the enumeration throws.
                // The outer catch then ends the walk for this block.
                BlockTableRecord oBtr = oTransaction.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord;
                foreach (ObjectId oId in oBtr)
                {
                    try
                    {
                        // Entities that are not block references come back null and are skipped.
                        // The catch for each entity keeps one unreadable entity from stopping the
                        // rest.
                        BlockReference oBlockRef = oTransaction.GetObject(oId, OpenMode.ForRead) as BlockReference;
                        if (oBlockRef != null)
                        {
                            ClearAnnotationStyleInBlock(oTransaction, oBlockRef.BlockTableRecord, ref blockStyleMap);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns true if the content of the two files matches.
        /// </summary>
        public static bool CompareFiles(string sourceFile, string targetFile)
        {
            // A missing file, an access error or any other exception makes the result false.
            try
            {
                FileInfo oFileSource = new FileInfo(sourceFile);
                FileInfo oFileTarget = new FileInfo(targetFile);

                // Files of different length are reported as different without reading any content.
                if (oFileSource.Length != oFileTarget.Length)
                    return false;

                // FileShare.ReadWrite lets both files be opened even while another process holds
                // them open for writing.
                using (FileStream oFileStreamSource = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (FileStream oFileStreamTarget = new FileStream(targetFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (BinaryReader oReaderSource = new BinaryReader(oFileStreamSource))
                        {
                            using (BinaryReader oReaderTarget = new BinaryReader(oFileStreamTarget))
                            {
                                while (true)
                                {
                                    // Reads both files in 64 KB chunks. For two 100,000-byte
                                    // files, the reads return 65,536 bytes, then 34,464, then
                                    // empty arrays, which ends the loop with true if every chunk
                                    // matched.
                                    Byte[] contentSource = oReaderSource.ReadBytes(65536);
                                    Byte[] contentTarget = oReaderTarget.ReadBytes(65536);
                                    // The lengths were already found equal, so chunks of unequal
                                    // size mean the end of one file came earlier than the other
                                    // while reading.
                                    if (contentSource.Length != contentTarget.Length)
                                        return false;
                                    // Both readers have reached the end together with every
                                    // earlier chunk equal, so the contents match.
                                    if (contentSource.Length == 0)
                                        return true;
                                    if (!contentSource.SequenceEqual(contentTarget))
                                        return false;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Copy a file from sourceFile path into targetFile path.
        /// </summary>
        public static bool CopyFile(string sourceFile, string targetFile)
        {
            // Returns true only if the copy, the attribute change and the timestamp update all
            // succeed. Any exception gives false.
            try
            {
                // A read-only destination is made writable first, because File.Copy with overwrite
                // fails on a read-only target.
                if (File.Exists(targetFile))
                {
                    FileAttributes oFileAttributes = File.GetAttributes(targetFile);
                    if((oFileAttributes & FileAttributes.ReadOnly) != 0)
                    {
                        oFileAttributes &= ~FileAttributes.ReadOnly;
                        File.SetAttributes(targetFile, oFileAttributes);
                    }
                }
                else
                {
                    // When the target does not exist yet, its folder is created if missing, so
                    // that File.Copy can write into it.
                    string targetPath = Path.GetDirectoryName(targetFile);
                    if(!Directory.Exists(targetPath))
                    {
                        Directory.CreateDirectory(targetPath);
                    }
                }
                // The third argument is true, so an existing target is overwritten.
                File.Copy(sourceFile, targetFile, true);
                // File.Copy carries over the source's attributes, so a read-only source would give
                // a read-only copy. The flag is cleared again here.
                FileAttributes oFileTargetAttributes = File.GetAttributes(targetFile);
                if ((oFileTargetAttributes & FileAttributes.ReadOnly) != 0)
                {
                    oFileTargetAttributes &= ~FileAttributes.ReadOnly;
                    File.SetAttributes(targetFile, oFileTargetAttributes);
                }
                // File.Copy keeps the source's last write time. The copy is stamped with the
                // current time instead.
                File.SetLastWriteTime(targetFile, DateTime.Now);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Delete a file from its path.
        /// </summary>
        public static bool DeleteFile(string targetFile)
        {
            // A file that does not exist counts as a success and returns true.
            try
            {
                if (File.Exists(targetFile))
                {
                    FileAttributes oFileAttributes = File.GetAttributes(targetFile);
                    // The read-only flag is removed first, because File.Delete fails on read-only
                    // files.
                    if((oFileAttributes & FileAttributes.ReadOnly) != 0)
                    {
                        oFileAttributes &= ~FileAttributes.ReadOnly;
                        File.SetAttributes(targetFile, oFileAttributes);
                    }
                    File.Delete(targetFile);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a Modify FileConflict when both projects name a template file with the same file
        /// name but different content. It returns null when a path or file is missing, when the
        /// file names differ, when the contents match, or when the target template is listed in the
        /// Misc part.
        /// </summary>
        public Conflict CompareDwt(Project tempPrj)
        {
            string sDwtTxPath = "ProjectFiles/ProjectDwtTemplateFile";
            // The source path is checked with File.Exists directly. The target path, by contrast,
            // is built from this project's relative entry and ProjectDirectory.
            string sSourceDwtFile = tempPrj.getProjectFile(sDwtTxPath);
            if(string.IsNullOrEmpty(sSourceDwtFile))
            {
                return null;
            }
            if(!File.Exists(sSourceDwtFile))
            {
                return null;
            }
            string sTargetRelativePath = getProjectFileRelative(sDwtTxPath);
            if(string.IsNullOrEmpty(sTargetRelativePath))
            {
                return null;
            }
            string sTargetDwtFile = Path.Combine(ProjectDirectory, sTargetRelativePath);
            if(!File.Exists(sTargetDwtFile))
            {
                return null;
            }

            Project part = OwnerPlantProject.ProjectParts["Misc"];
            // The null-conditional operator treats a missing Misc part as not listing the file. A
            // template listed there yields no conflict.
            if (part?.FindProjectFileByPath(sTargetRelativePath) != null)
            {
                return null;
            }

            string sSourceFileName = Path.GetFileName(sSourceDwtFile);
            // File names are compared with ==, which is case-sensitive. The content is compared
            // only when the names match.
            if (sSourceFileName == Path.GetFileName(sTargetDwtFile) && !CompareFiles(sSourceDwtFile, sTargetDwtFile))
            {
                return new FileConflict
                {
                    Name = sSourceFileName,
                    Type = ConflictType.Modify,
                    Category = ConflictCategory.File,
                    SourceName = sSourceDwtFile,
                    TargetName = sTargetDwtFile
                };
            }
            return null;
        }

        /// <summary>
        /// Applies the first conflict that is selected, not yet fixed, and named like the source
        /// template file. A successful copy marks it Fixed, and a failed copy clears Selected.
        /// </summary>
        public void MergeDwt(Project tempPrj, ProjectDiffs diffs, IEnumerable<Conflict> conflicts)
        {
            string sDwtTxPath = "ProjectFiles/ProjectDwtTemplateFile";
            string sSourceDwtFile = tempPrj.getProjectFile(sDwtTxPath);
            if (string.IsNullOrEmpty(sSourceDwtFile))
            {
                return;
            }
            if (!File.Exists(sSourceDwtFile))
            {
                return;
            }
            string sSourceFileName = Path.GetFileName(sSourceDwtFile);

            foreach (Conflict oConflict in conflicts)
            {
                if(!oConflict.Fixed && oConflict.Selected && oConflict.Name == sSourceFileName)
                {
                    // The logger scope wraps the work for this one conflict. Level 3 is used for
                    // single conflicts in this file, and level 2 for category headings.
                    using(diffs.NewLogger(oConflict, 3))
                    {
                        // The destination is this project's own template path. The source file
                        // overwrites it through CopyFile.
                        string sFilePath = getProjectFile(sDwtTxPath);
                        if (CopyFile(sSourceDwtFile, sFilePath))
                        {
                            oConflict.Fixed = true;
                        } else
                        {
                            oConflict.Selected = false;
                        }
                    }
                    // Stops after the first matching conflict, so at most one copy is made.
                    break;
                }
            }
        }

        /// <summary>
        /// Records Add conflicts for rules only in tempPrj, Modify conflicts for rules with the
        /// same name where Equals is false, and Remove conflicts for rules only in this project.
        /// For example, with source rules {A, B} and target rules {B, C}: A is Add, B is Modify
        /// only if the two B rules differ, and C is Remove.
        /// </summary>
        public void CompareAcqRules(Project tempPrj, ProjectDiffs diffs)
        {
            PnPRulesCollection oOtherRules = tempPrj.Rules;
            PnPRulesCollection oRules = Rules;

            foreach (PnPRule rule in oOtherRules)
            {
                string sRuleName = rule.Name;
                if(!oRules.Contains(sRuleName))
                {
                    // SourceObject always holds the temporary project's rule. Remove conflicts
                    // carry only TargetObject, which is why later code picks TargetObject for that
                    // type.
                    diffs.AcqRuleConflicts.Add(sRuleName, new ObjectConflict
                    {
                        Name = sRuleName,
                        Type = ConflictType.Add,
                        Category = ConflictCategory.AcqRule,
                        SourceObject = rule
                    });
                } else
                {
                    PnPRule targetRule = oRules[sRuleName];
                    if (!rule.Equals(targetRule))
                    {
                        diffs.AcqRuleConflicts.Add(sRuleName, new ObjectConflict
                        {
                            Name = sRuleName,
                            Type = ConflictType.Modify,
                            Category = ConflictCategory.AcqRule,
                            SourceObject = rule,
                            TargetObject = targetRule
                        });
                    }
                }
            }

            // The second pass looks at this project's rules. It finds the ones that tempPrj lacks,
            // which the first pass cannot see.
            foreach (PnPRule rule in oRules)
            {
                string sRuleName = rule.Name;
                if (!oOtherRules.Contains(sRuleName))
                {
                    diffs.AcqRuleConflicts.Add(sRuleName, new ObjectConflict
                    {
                        Name = sRuleName,
                        Type = ConflictType.Remove,
                        Category = ConflictCategory.AcqRule,
                        TargetObject = rule
                    });
                }
            }
        }

        /// <summary>
        /// Returns early, without writing the category heading to the log, when no conflict is both
        /// selected and unfixed.
        /// </summary>
        public void MergeAcqRules(Project tempPrj, ProjectDiffs diffs)
        {
            if(!SomethingSelected(diffs.AcqRuleConflicts.Values))
            {
                return;
            }
            diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_CATEGORY_ACQRULES, 2);

            PnPRulesCollection oRules = Rules;
            bool xmlModified = false;
            foreach (Conflict oConflict in diffs.AcqRuleConflicts.Values)
            {
                if(!oConflict.Fixed && oConflict.Selected && oConflict is ObjectConflict oRuleConflict)
                {
                    // Remove conflicts have no SourceObject, so oRule is null for them. It is only
                    // used by Add and Modify.
                    PnPRule oRule = oRuleConflict.SourceObject as PnPRule;
                    using (diffs.NewLogger(oConflict, 3))
                    {
                        switch (oConflict.Type)
                        {
                            case ConflictType.Add:
                                if(oRule != null)
                                {
                                    // A clone of the source rule is added rather than the instance
                                    // from tempPrj. The conflict is marked Fixed only when a rule
                                    // object was present.
                                    oRules.Add(oRule.Clone() as PnPRule);
                                    oConflict.Fixed = true;
                                    xmlModified = true;
                                }
                                break;
                            case ConflictType.Modify:
                                if(oRule != null)
                                {
                                    // Modify replaces the rule by removing it by name and then
                                    // adding the clone. The result of Remove is not checked, so a
                                    // rule missing from the target is still added.
                                    oRules.Remove(oConflict.Name);
                                    oRules.Add(oRule.Clone() as PnPRule);
                                    oConflict.Fixed = true;
                                    xmlModified = true;
                                }
                                break;
                            case ConflictType.Remove:
                                // Remove is marked Fixed only when a rule with that name was
                                // actually removed.
                                if (oRules.Remove(oConflict.Name))
                                {
                                    oConflict.Fixed = true;
                                    xmlModified = true;
                                }
                                break;
                        }
                    }
                }
            }
            // XmlChanged is set only when at least one change was applied. It is never reset to
            // false here.
            if(xmlModified)
            {
                diffs.XmlChanged = true;
            }
        }

        /// <summary>
        /// Works like the rule comparison: Add for triggers only in tempPrj, Modify for same-named
        /// triggers that are not Equal, and Remove for triggers only in this project.
        /// </summary>
        public void CompareAcqTriggers(Project tempPrj, ProjectDiffs diffs)
        {
            PnPTriggersCollection oOtherTriggers = tempPrj.Triggers;
            PnPTriggersCollection oTriggers = Triggers;

            foreach (PnPTrigger oTrigger in oOtherTriggers)
            {
                string sTriggerName = oTrigger.Name;
                if (!oTriggers.Contains(sTriggerName))
                {
                    diffs.AcqTriggerConflicts.Add(sTriggerName, new ObjectConflict
                    {
                        Name = sTriggerName,
                        Type = ConflictType.Add,
                        Category = ConflictCategory.AcqTrigger,
                        SourceObject = oTrigger
                    });
                }
                else
                {
                    PnPTrigger targetTrigger = oTriggers[sTriggerName];
                    if (!oTrigger.Equals(targetTrigger))
                    {
                        diffs.AcqTriggerConflicts.Add(sTriggerName, new ObjectConflict
                        {
                            Name = sTriggerName,
                            Type = ConflictType.Modify,
                            Category = ConflictCategory.AcqTrigger,
                            SourceObject = oTrigger,
                            TargetObject = targetTrigger
                        });
                    }
                }
            }

            // The second pass finds triggers that exist only in this project.
            foreach (PnPTrigger oTrigger in oTriggers)
            {
                string sTriggerName = oTrigger.Name;
                if (!oOtherTriggers.Contains(sTriggerName))
                {
                    diffs.AcqTriggerConflicts.Add(sTriggerName, new ObjectConflict
                    {
                        Name = sTriggerName,
                        Type = ConflictType.Remove,
                        Category = ConflictCategory.AcqTrigger,
                        TargetObject = oTrigger
                    });
                }
            }
        }

        /// <summary>
        /// Same flow as MergeAcqRules. It applies each selected, unfixed trigger conflict and sets
        /// XmlChanged if any trigger changed.
        /// </summary>
        public void MergeAcqTriggers(Project tempPrj, ProjectDiffs diffs)
        {
            if (!SomethingSelected(diffs.AcqTriggerConflicts.Values))
            {
                return;
            }
            diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_CATEGORY_ACQTRIGGERS, 2);

            PnPTriggersCollection oTriggers = Triggers;
            bool xmlModified = false;
            foreach (Conflict oConflict in diffs.AcqTriggerConflicts.Values)
            {
                if (!oConflict.Fixed && oConflict.Selected && oConflict is ObjectConflict oTriggerConflict)
                {
                    // Null for Remove conflicts, which carry only TargetObject.
                    PnPTrigger oTrigger = oTriggerConflict.SourceObject as PnPTrigger;
                    using (diffs.NewLogger(oConflict, 3))
                    {
                        switch (oConflict.Type)
                        {
                            case ConflictType.Add:
                                if (oTrigger != null)
                                {
                                    oTriggers.Add(oTrigger.Clone() as PnPTrigger);
                                    oConflict.Fixed = true;
                                    xmlModified = true;
                                }
                                break;
                            case ConflictType.Modify:
                                if (oTrigger != null)
                                {
                                    // Modify replaces the trigger by removing it by name and then
                                    // adding a clone of the source trigger.
                                    oTriggers.Remove(oConflict.Name);
                                    oTriggers.Add(oTrigger.Clone() as PnPTrigger);
                                    oConflict.Fixed = true;
                                    xmlModified = true;
                                }
                                break;
                            case ConflictType.Remove:
                                // Remove is marked Fixed only when a trigger with that name was
                                // found and removed.
                                if (oTriggers.Remove(oConflict.Name))
                                {
                                    oConflict.Fixed = true;
                                    xmlModified = true;
                                }
                                break;
                        }
                    }
                }
            }
            if(xmlModified)
            {
                diffs.XmlChanged = true;
            }
        }

        /// <summary>
        /// For each acquisition rule conflict whose rule is a PnPClassRule, this files the conflict
        /// under the table conflict of the rule's class. It goes at table level, or under a column
        /// conflict when a column can be found. The first trigger conflict bound to the same rule
        /// is filed alongside it.
        /// </summary>
        public void PropagateAcqInClasses(Project tempPrj, ProjectDiffs diffs)
        {
            PnPDatabase oSourcePnPDb = tempPrj.DataLinksManager.GetPnPDatabase();
            PnPDatabase oTargetPnPDb = DataLinksManager.GetPnPDatabase();
            foreach(KeyValuePair<string, Conflict> kvp in diffs.AcqRuleConflicts)
            {
                string sRuleName = kvp.Key;
                Conflict oRuleConflict = kvp.Value;
                // Remove conflicts are read through TargetObject, since they have no SourceObject.
                // Rules that are not class rules are skipped.
                if(oRuleConflict is ObjectConflict oObjConflict && ((oRuleConflict.Type == ConflictType.Remove ? oObjConflict.TargetObject : oObjConflict.SourceObject) is PnPClassRule oRule))
                {
                    string sClassName = oRule.Classname;
                    string sColumnName = null;
                    // The column comes from a property acquisition rule's ColumnName, or otherwise
                    // from a switch operator whose operand is a table column. If neither applies,
                    // sColumnName stays null and the conflict is filed at table level.
                    if(oRule is PnPPropertyAcquisitionRule oPropAcqRule)
                    {
                        sColumnName = oPropAcqRule.ColumnName;
                    } else
                    {
                        if(oRule.Operator is PnPSwitch oPnPSwitch && oPnPSwitch.SwitchOperand is PnPTableColumn oTableColumn)
                        {
                            sColumnName = oTableColumn.ColumnName;
                        }
                    }
                    TableConflict oNewTableConflict = null;
                    // An existing table conflict for the class is reused, so the rules of one
                    // class gather in one place.
                    if (diffs.TableConflicts.ContainsKey(sClassName))
                    {
                        oNewTableConflict = diffs.TableConflicts[sClassName] as TableConflict;
                    } else
                    {
                        // A new table conflict is created only when the class exists in this
                        // project's database. For a Remove conflict, the class must also exist in
                        // tempPrj's database.
                        if (!oTargetPnPDb.Tables.Contains(sClassName) 
                            || (oRuleConflict.Type == ConflictType.Remove && !oSourcePnPDb.Tables.Contains(sClassName)))
                        {
                            continue;
                        }
                        oNewTableConflict = new TableConflict
                        {
                            Name = sClassName,
                            Type = ConflictType.Modify,
                            Category = ConflictCategory.Table,
                        };
                        diffs.TableConflicts.Add(sClassName, oNewTableConflict);
                    }
                    ColumnConflict oNewColConflict = null;
                    if (string.IsNullOrEmpty(sColumnName))
                    {
                        oNewTableConflict.AcqConflicts.Add(oRuleConflict);
                    } else
                    {
                        if (oNewTableConflict.ColumnConflicts.ContainsKey(sColumnName))
                        {
                            oNewColConflict = oNewTableConflict.ColumnConflicts[sColumnName];
                            // A column conflict that is already Fatal takes no rule. This rule's
                            // trigger is skipped as well, because continue leaves this iteration.
                            if (oNewColConflict.Type == ConflictType.Fatal)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            oNewColConflict = new ColumnConflict
                            {
                                Name = sColumnName,
                                Type = ConflictType.Modify,
                                Category = ConflictCategory.Table,
                            };
                            oNewTableConflict.ColumnConflicts.Add(sColumnName, oNewColConflict);
                        }
                        oNewColConflict.AcqConflicts.Add(oRuleConflict);
                    }

                    // A trigger is paired when its RuleName equals the rule's name, ignoring case.
                    // For example, a trigger with RuleName "r1" joins rule "R1" in the same
                    // column's AcqConflicts. The break means only the first match is paired.
                    foreach(KeyValuePair<string, Conflict> kvp2 in diffs.AcqTriggerConflicts)
                    {
                        string sTriggerName = kvp2.Key;
                        Conflict oTriggerConflict = kvp2.Value;
                        if(oTriggerConflict is ObjectConflict oObjTriggerConflict && ((oTriggerConflict.Type == ConflictType.Remove ? oObjTriggerConflict.TargetObject : oObjTriggerConflict.SourceObject) is PnPTrigger oTrigger)
                            && string.Compare(oTrigger.RuleName, sRuleName, true) == 0)
                        {
                            if(string.IsNullOrEmpty(sColumnName))
                            {
                                oNewTableConflict.AcqConflicts.Add(oTriggerConflict);
                            } else
                            {
                                oNewColConflict.AcqConflicts.Add(oTriggerConflict);
                            }
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Files each tag format conflict under the TagFormatName attribute conflict of its class's
        /// table conflict. The class and tag property come from a Tuple&lt;string, string&gt;
        /// stored on the conflict.
        /// </summary>
        public void PropagateTagsInClasses(Project tempPrj, ProjectDiffs diffs)
        {
            // The class is looked up in this project's database, not tempPrj's.
            PnPDatabase oSourcePnPDb = DataLinksManager.GetPnPDatabase();
            foreach (KeyValuePair<string, Conflict> kvp in diffs.TagFormatConflicts)
            {
                string sTagFormatName = kvp.Key;
                Conflict oTagFormatConflict = kvp.Value;
                if (oTagFormatConflict is ObjectConflict oObjConflict && 
                    ((oTagFormatConflict.Type == ConflictType.Remove ? oObjConflict.TargetObject : oObjConflict.SourceObject) is Tuple<string, string> oRelatedClassAndTag))
                {
                    string sClassName = oRelatedClassAndTag.Item1;
                    string sTagProperty = oRelatedClassAndTag.Item2;

                    // New table and attribute conflicts are built but registered only at the end.
                    // A skip through continue therefore leaves no empty conflicts behind.
                    bool bIsNewTable = false;
                    TableConflict oNewTableConflict = null;
                    if (diffs.TableConflicts.ContainsKey(sClassName))
                    {
                        oNewTableConflict = diffs.TableConflicts[sClassName] as TableConflict;
                    }
                    else
                    {
                        if (!oSourcePnPDb.Tables.Contains(sClassName))
                        {
                            continue;
                        }
                        bIsNewTable = true;
                        oNewTableConflict = new TableConflict
                        {
                            Name = sClassName,
                            Type = ConflictType.Modify,
                            Category = ConflictCategory.Table,
                        };
                    }

                    bool bIsNewAttr = false;
                    // There is one TagFormatName attribute per table, matched ignoring case. It
                    // collects every tag format conflict for that class.
                    AttributeConflict oNewAttrConflict = 
                        oNewTableConflict.AttributeConflicts.FirstOrDefault(x => string.Compare(x.Name, "TagFormatName", true) == 0);
                    if(oNewAttrConflict == null)
                    {
                        bIsNewAttr = true;
                        oNewAttrConflict = new AttributeConflict()
                        {
                            Name = "TagFormatName",
                            Type = ConflictType.Modify,
                            Category = ConflictCategory.Table,
                        };
                    }

                    // A Fatal tag conflict is kept only when the attribute's NewValue names the
                    // same tag format, ignoring case. For example, NewValue "TF1" keeps a fatal
                    // conflict named "tf1", but not one named "TF2". A newly created attribute has
                    // a null NewValue, so fatal conflicts are dropped there.
                    if(oTagFormatConflict.Type == ConflictType.Fatal)
                    {
                        if (oNewAttrConflict.NewValue == null || string.Compare(oTagFormatConflict.Name, oNewAttrConflict.NewValue, true) != 0)
                        {
                            continue;
                        }
                        // When kept, the fatal conflict flags the table, turns the attribute Fatal
                        // and copies the error text onto it.
                        oNewTableConflict.HasErrors = true;
                        oNewAttrConflict.Type = ConflictType.Fatal;
                        oNewAttrConflict.Error = oTagFormatConflict.Error;
                    }
                    oNewAttrConflict.TagConflicts.Add(oTagFormatConflict);
                    if(bIsNewAttr)
                    {
                        oNewTableConflict.AttributeConflicts.Add(oNewAttrConflict);
                    }
                    if(bIsNewTable)
                    {
                        diffs.TableConflicts.Add(sClassName, oNewTableConflict);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same pattern as the tag propagation, for graphical styles under the
        /// GraphicalStyleName attribute. The class name is read from the style object itself.
        /// </summary>
        public void PropagateStylesInClasses(Project tempPrj, ProjectDiffs diffs)
        {
            PnPDatabase oSourcePnPDb = DataLinksManager.GetPnPDatabase();
            foreach (KeyValuePair<string, Conflict> kvp in diffs.StyleConflicts)
            {
                string sStyleName = kvp.Key;
                Conflict oStyleConflict = kvp.Value;
                // Remove conflicts give the target style id, and others give the source id. Null
                // ids are skipped.
                if (oStyleConflict is ObjectConflict oObjConflict && 
                    ((ObjectId)(oStyleConflict.Type == ConflictType.Remove ? oObjConflict.TargetObject : oObjConflict.SourceObject) is ObjectId oStyleId) && !oStyleId.IsNull)
                {
                    string sClassName = null;
                    // The style is opened in its own database. Any failure leaves sClassName null,
                    // and the conflict is then skipped.
                    try
                    {
                        using (Transaction oTransaction = oStyleId.Database.TransactionManager.StartOpenCloseTransaction())
                        {
                            Style oStyle = oTransaction.GetObject(oStyleId, OpenMode.ForRead) as Style;
                            sClassName = oStyle.ClassName;
                            oTransaction.Commit();
                        }
                    }
                    catch
                    {
                    }
                    if (!string.IsNullOrEmpty(sClassName))
                    {
                        bool bIsNewTable = false;
                        TableConflict oNewTableConflict = null;
                        if (diffs.TableConflicts.ContainsKey(sClassName))
                        {
                            oNewTableConflict = diffs.TableConflicts[sClassName] as TableConflict;
                        }
                        else
                        {
                            // The class must exist in this project's database before a new table
                            // conflict is made for it.
                            if (!oSourcePnPDb.Tables.Contains(sClassName))
                            {
                                continue;
                            }
                            bIsNewTable = true;
                            oNewTableConflict = new TableConflict
                            {
                                Name = sClassName,
                                Type = ConflictType.Modify,
                                Category = ConflictCategory.Table,
                            };
                        }
                        bool bIsNewAttr = false;
                        AttributeConflict oNewAttrConflict =
                            oNewTableConflict.AttributeConflicts.FirstOrDefault(x => string.Compare(x.Name, "GraphicalStyleName", true) == 0);
                        if (oNewAttrConflict == null)
                        {
                            bIsNewAttr = true;
                            oNewAttrConflict = new AttributeConflict()
                            {
                                Name = "GraphicalStyleName",
                                Type = ConflictType.Modify,
                                Category = ConflictCategory.Table,
                            };
                        }

                        // A Fatal style conflict is kept only when the attribute's NewValue equals
                        // the style name, ignoring case. It then marks the table and the attribute
                        // as having an error.
                        if (oStyleConflict.Type == ConflictType.Fatal)
                        {
                            if (oNewAttrConflict.NewValue == null || string.Compare(oStyleConflict.Name, oNewAttrConflict.NewValue, true) != 0)
                            {
                                continue;
                            }
                            oNewTableConflict.HasErrors = true;
                            oNewAttrConflict.Type = ConflictType.Fatal;
                            oNewAttrConflict.Error = oStyleConflict.Error;
                        }
                        oNewAttrConflict.GraphStyleConflicts.Add(oStyleConflict);
                        if (bIsNewAttr)
                        {
                            oNewTableConflict.AttributeConflicts.Add(oNewAttrConflict);
                        }
                        if (bIsNewTable)
                        {
                            diffs.TableConflicts.Add(sClassName, oNewTableConflict);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as PropagateStylesInClasses, but for annotation styles. They are filed under
        /// the AnnotationStyleName attribute in AnnoStyleConflicts.
        /// </summary>
        public void PropagateAnnoStylesInClasses(Project tempPrj, ProjectDiffs diffs)
        {
            PnPDatabase oSourcePnPDb = DataLinksManager.GetPnPDatabase();
            foreach (KeyValuePair<string, Conflict> kvp in diffs.AnnoStyleConflicts)
            {
                string sStyleName = kvp.Key;
                Conflict oStyleConflict = kvp.Value;
                if (oStyleConflict is ObjectConflict oObjConflict && 
                    ((ObjectId)(oStyleConflict.Type == ConflictType.Remove ? oObjConflict.TargetObject : oObjConflict.SourceObject) is ObjectId oStyleId) && !oStyleId.IsNull)
                {
                    string sClassName = null;
                    try
                    {
                        // The class name is read from the style in its own database. A failure
                        // leaves it null, and the conflict is skipped.
                        using (Transaction oTransaction = oStyleId.Database.TransactionManager.StartOpenCloseTransaction())
                        {
                            Style oStyle = oTransaction.GetObject(oStyleId, OpenMode.ForRead) as Style;
                            sClassName = oStyle.ClassName;
                            oTransaction.Commit();
                        }
                    }
                    catch
                    {
                    }
                    if (!string.IsNullOrEmpty(sClassName))
                    {
                        bool bIsNewTable = false;
                        TableConflict oNewTableConflict = null;
                        if (diffs.TableConflicts.ContainsKey(sClassName))
                        {
                            oNewTableConflict = diffs.TableConflicts[sClassName] as TableConflict;
                        }
                        else
                        {
                            if (!oSourcePnPDb.Tables.Contains(sClassName))
                            {
                                continue;
                            }
                            bIsNewTable = true;
                            oNewTableConflict = new TableConflict
                            {
                                Name = sClassName,
                                Type = ConflictType.Modify,
                                Category = ConflictCategory.Table,
                            };
                        }
                        bool bIsNewAttr = false;
                        AttributeConflict oNewAttrConflict =
                            oNewTableConflict.AttributeConflicts.FirstOrDefault(x => string.Compare(x.Name, "AnnotationStyleName", true) == 0);
                        if (oNewAttrConflict == null)
                        {
                            bIsNewAttr = true;
                            oNewAttrConflict = new AttributeConflict()
                            {
                                Name = "AnnotationStyleName",
                                Type = ConflictType.Modify,
                                Category = ConflictCategory.Table,
                            };
                        }

                        // A Fatal annotation style conflict is kept only when it names the
                        // attribute's NewValue, ignoring case.
                        if (oStyleConflict.Type == ConflictType.Fatal)
                        {
                            if (oNewAttrConflict.NewValue == null || string.Compare(oStyleConflict.Name, oNewAttrConflict.NewValue, true) != 0)
                            {
                                continue;
                            }
                            oNewTableConflict.HasErrors = true;
                            oNewAttrConflict.Type = ConflictType.Fatal;
                            oNewAttrConflict.Error = oStyleConflict.Error;
                        }
                        oNewAttrConflict.AnnoStyleConflicts.Add(oStyleConflict);
                        if (bIsNewAttr)
                        {
                            oNewTableConflict.AttributeConflicts.Add(oNewAttrConflict);
                        }
                        if (bIsNewTable)
                        {
                            diffs.TableConflicts.Add(sClassName, oNewTableConflict);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each style conflict, looks up the block its style definition uses. If that block
        /// name has an entry in blockConflicts, the entry is attached as a child of the style
        /// conflict under the block name.
        /// </summary>
        public void PropagateBlocksInStyles(Project tempPrj, IEnumerable<Conflict> styleConflicts, Dictionary<string, Conflict> blockConflicts)
        {
            foreach (Conflict oStyleConflict in styleConflicts)
            {
                if (oStyleConflict is ObjectConflict oObjConflict &&
                    ((ObjectId)(oStyleConflict.Type == ConflictType.Remove ? oObjConflict.TargetObject : oObjConflict.SourceObject) is ObjectId oStyleId) && !oStyleId.IsNull)
                {
                    string sBlockName = null;
                    try
                    {
                        // The style and its block record are read in the style's own database. Any
                        // failure leaves sBlockName null, and no child is attached.
                        using (Transaction oTransaction = oStyleId.Database.TransactionManager.StartOpenCloseTransaction())
                        {
                            Style oStyle = oTransaction.GetObject(oStyleId, OpenMode.ForRead) as Style;
                            ObjectId btrId = oStyle.BlockTableRecord;
                            // Styles with no block table record get no block child.
                            if(!btrId.IsNull)
                            {
                                sBlockName = (oTransaction.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord).Name;
                            }
                            oTransaction.Commit();
                        }
                    }
                    catch
                    {
                    }
                    if(!string.IsNullOrEmpty(sBlockName) && blockConflicts.ContainsKey(sBlockName))
                    {
                        if(oStyleConflict.ChildConflicts == null)
                        {
                            oStyleConflict.ChildConflicts = new Dictionary<string, Conflict>();
                        }
                        // The indexer assignment replaces an earlier child under the same name, so
                        // repeated calls do not duplicate entries.
                        oStyleConflict.ChildConflicts[sBlockName] = blockConflicts[sBlockName];
                    }
                }
            }
        }

        /// <summary>
        /// Only Add and Modify file format conflicts are handled. A format whose name type is a
        /// selection list gets the picklist conflict keyed by the format's Type attached as a
        /// child.
        /// </summary>
        public void PropagatePicklistsInFileFormat(Project tempPrj, ProjectDiffs diffs)
        {
            foreach (Conflict oFileFormatConflict in diffs.FileFormatConflicts)
            {
                if (oFileFormatConflict is ObjectConflict oObjFileFormatConflict)
                {
                    switch (oFileFormatConflict.Type)
                    {
                        case ConflictType.Add:
                        case ConflictType.Modify:
                            if (oObjFileFormatConflict.SourceObject is FileNameFormat oFileNameFormat && 
                                oFileNameFormat.NameType == FileNameFormatNameType.SelectionList && diffs.PiklistConflicts.ContainsKey(oFileNameFormat.Type))
                            {
                                Conflict oPicklistConflict = diffs.PiklistConflicts[oFileNameFormat.Type];
                                if (oObjFileFormatConflict.ChildConflicts == null)
                                {
                                    oObjFileFormatConflict.ChildConflicts = new Dictionary<string, Conflict>();
                                }
                                // The child is keyed by the picklist name. A repeated run replaces
                                // it and does not add a second copy.
                                oObjFileFormatConflict.ChildConflicts[oFileNameFormat.Type] = oPicklistConflict;
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Walks the Add or Modify table conflicts, then their Add or Modify column conflicts, then
        /// the Add or Modify attribute conflicts on those columns. Each PICKLISTNAME attribute
        /// whose new value names a conflicting picklist gets that picklist conflict attached.
        /// </summary>
        public void PropagatePicklistsInClasses(Project tempPrj, ProjectDiffs diffs)
        {
            foreach (Conflict oTableConflict in diffs.TableConflicts.Values)
            {
                if (oTableConflict is TableConflict oNewTableConflict)
                {
                    switch (oNewTableConflict.Type)
                    {
                        case ConflictType.Add:
                        case ConflictType.Modify:
                            foreach(ColumnConflict column  in oNewTableConflict.ColumnConflicts.Values)
                            {
                                if(column.Type == ConflictType.Add || column.Type == ConflictType.Modify)
                                {
                                    foreach(AttributeConflict attr in column.AttributeConflicts)
                                    {
                                        if(attr.Type == ConflictType.Add || attr.Type == ConflictType.Modify)
                                        {
                                            // The attribute name is matched ignoring case. The
                                            // NewValue must be non-empty and must be a key in
                                            // PiklistConflicts.
                                            if(string.Compare(attr.Name, "PICKLISTNAME", true) == 0
                                                && !string.IsNullOrEmpty(attr.NewValue) && diffs.PiklistConflicts.ContainsKey(attr.NewValue))
                                            {
                                                Conflict oPicklistConflict = diffs.PiklistConflicts[attr.NewValue];
                                                attr.PicklistConflicts.Add(oPicklistConflict);
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// True when any conflict is both selected and not yet fixed. An empty sequence gives
        /// false.
        /// </summary>
        protected bool SomethingSelected(IEnumerable<Conflict> conflicts)
        {
            return conflicts.Any(x => x.Selected && !x.Fixed);
        }

    }
}
