/*
 * Compares the settings of a second project, passed as tempPrj and treated as the source, against
 * this project as the target. It records each difference in a ProjectDiffs object as an Add,
 * Modify or Remove conflict, or as a Fatal conflict for tag formats. Drawing categories with their
 * properties, project variables, tag formats and import/export setting files each have a Compare
 * method that fills the matching conflict collection. Each also has a Merge method that applies
 * the selected, unfixed conflicts to this project and sets Fixed when that succeeds.
 * SelectDependenciesToMerge widens the selection so that items needed by selected conflicts come
 * along, which only matters if it runs before the Merge methods. When diffs.IgnoreDeleted is set,
 * every Compare method skips Remove conflicts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using System.Resources;
using System.IO.Packaging;
using System.ComponentModel;
using System.Linq;

using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PnPCommon;
using Autodesk.ProcessPower.PnPCommonDbx;

using Autodesk.ProcessPower.ProjectManager.ProjectManagerSchema.v8_1;
using Autodesk.ProcessPower.PnPSchemaUtils;
using Autodesk.ProcessPower.Licensing;

namespace Autodesk.ProcessPower.ProjectManager
{
    public abstract partial class Project : XmlDocument
    {
        /// <summary>
        /// Matches categories by name, ignoring case. A category that is missing from the target
        /// becomes an Add, with each of its properties as a child Add. A category found on both
        /// sides gets child Add, Modify and Remove conflicts for its properties. It becomes a
        /// Modify only if it has children or its DisplayName differs. Categories that exist only in
        /// the target become Remove conflicts at the end.
        /// </summary>
        public virtual void CompareDrawingCategories(Project tempPrj, ProjectDiffs diffs)
        {
            List<DrawingCategory> sourceCats = tempPrj.GetDrawingCategoryMetadata();
            List<DrawingCategory> targetCats = GetDrawingCategoryMetadata();
            foreach (DrawingCategory sourceCat in sourceCats) {
                List<DrawingProperty> sourceProps = tempPrj.GetDrawingPropertyMetadata(sourceCat.Name);
                // The lookup ignores case, so "Area" in the source pairs with "AREA" in the
                // target. When several target names match, FirstOrDefault takes the first one.
                DrawingCategory targetCat = (from x in targetCats where string.Compare(x.Name, sourceCat.Name, true) == 0 select x).FirstOrDefault();
                if (targetCat == null) {
                    Dictionary<string, Conflict> childConflicts = new Dictionary<string, Conflict>();
                    // Children are keyed by the exact source name in a default, case-sensitive
                    // dictionary. This is why later ContainsKey lookups on these children are
                    // case-sensitive.
                    sourceProps.ForEach(x => childConflicts[x.Name] = new ObjectConflict { Name = x.Name, SourceObject = x, Type = ConflictType.Add });
                    diffs.DrawingCategoryConflicts.Add(new ObjectConflict { Name = sourceCat.Name, SourceObject = sourceCat, Type = ConflictType.Add, ChildConflicts = childConflicts, Category = ConflictCategory.DrawingCategory });
                } else {
                    List<DrawingProperty> targetProps = GetDrawingPropertyMetadata(targetCat.Name);
                    Dictionary<string, Conflict> childConflicts = new Dictionary<string,Conflict>();
                    foreach (DrawingProperty sourceProp in sourceProps) {
                        DrawingProperty targetProp = (from x in targetProps where string.Compare(x.Name, sourceProp.Name, true) == 0 select x).FirstOrDefault();
                        if (targetProp == null) {
                            childConflicts[sourceProp.Name] = new ObjectConflict { Name = sourceProp.Name, SourceObject = sourceProp, Type = ConflictType.Add };
                        } else if ((string.Compare(sourceProp.DisplayName, targetProp.DisplayName) != 0) ||
                            (string.Compare(sourceProp.Description, targetProp.Description) != 0)) {
                            childConflicts[sourceProp.Name] = new ObjectConflict { Name = sourceProp.Name, SourceObject = sourceProp, TargetObject = targetProp, Type = ConflictType.Modify };
                        }
                    }
                    // A target property with no case-insensitive match in the source becomes a
                    // Remove child. Its key cannot collide with a source child's key, because any
                    // target name that matched a source name was paired with it above.
                    if (!diffs.IgnoreDeleted) {
                        foreach (DrawingProperty targetProp in targetProps) {
                            DrawingProperty tempProp = (from x in sourceProps where string.Compare(x.Name, targetProp.Name, true) == 0 select x).FirstOrDefault();
                            if (tempProp == null) {
                                childConflicts[targetProp.Name] = new ObjectConflict { Name = targetProp.Name, TargetObject = targetProp, Type = ConflictType.Remove };
                            }
                        }
                    }
                    // The category's own Description is not compared. Only a DisplayName change,
                    // or at least one child conflict, makes the category a Modify.
                    if ((childConflicts.Count > 0) || (string.Compare(sourceCat.DisplayName, targetCat.DisplayName) != 0)) {
                        diffs.DrawingCategoryConflicts.Add(new ObjectConflict { Name = sourceCat.Name, SourceObject = sourceCat, TargetObject = targetCat, Type = ConflictType.Modify, ChildConflicts = childConflicts, Category = ConflictCategory.DrawingCategory });
                    }
                }
            }
            // Returning here also skips the scan for categories that exist only in the target.
            if (diffs.IgnoreDeleted) return;
            foreach (DrawingCategory targetCat in targetCats) {
                DrawingCategory sourceCat = (from x in sourceCats where string.Compare(x.Name, targetCat.Name, true) == 0 select x).FirstOrDefault();
                if (sourceCat == null) {
                    // These Remove conflicts are given no ChildConflicts, so whole-category
                    // removal never carries per-property entries.
                    diffs.DrawingCategoryConflicts.Add(new ObjectConflict { Name = targetCat.Name, TargetObject = targetCat, Type = ConflictType.Remove, Category = ConflictCategory.DrawingCategory });
                    continue;
                }
            }
        }

        /// <summary>
        /// Walks the drawing-category conflicts that are selected and not yet fixed, and applies
        /// each one according to its type. A parent is marked Fixed only when every open child was
        /// also applied. A child that is left unselected or fails keeps the parent open, so a later
        /// run can finish it; children already fixed are skipped.
        /// </summary>
        public virtual void MergeDrawingCategories(Project tempPrj, ProjectDiffs diffs)
        {
            // Skips the log header and the whole loop when nothing in the list is selected.
            if (!SomethingSelected(diffs.DrawingCategoryConflicts)) return;

            diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_CATEGORY_DRAWINGCATEGORIES, ProjectDiffs.ProjectManagerLogger.eLogRecordLevel.LogHeader);
            foreach (Conflict conflict in diffs.DrawingCategoryConflicts) {
                if (!conflict.Fixed && conflict.Selected) {
                    ObjectConflict objConflict = conflict as ObjectConflict;
                    if (objConflict != null) {
                        DrawingCategory sourceCat = objConflict.SourceObject as DrawingCategory;
                        DrawingCategory targetCat = objConflict.TargetObject as DrawingCategory;
                        diffs.WriteToLog(conflict, ProjectDiffs.ProjectManagerLogger.eLogRecordLevel.LogMinorDetails);
                        switch (conflict.Type) {
                            case ConflictType.Add: {
                                    // Inside the switch, continue moves on to the next conflict of
                                    // the foreach and leaves this one unfixed.
                                    if (sourceCat == null) continue;

                                    bool fullySucceeded = true;
                                    // If the category itself cannot be added, none of its
                                    // properties are tried and the conflict stays open.
                                    if (AddDrawingCategory(sourceCat)) {
                                        foreach (KeyValuePair<string, Conflict> kvp in conflict.ChildConflicts) {
                                            // Already-fixed children are skipped, so running the
                                            // merge again does not re-add properties that went
                                            // through before.
                                            if (kvp.Value is ObjectConflict childObjConflict && !childObjConflict.Fixed) {
                                                if (!childObjConflict.Selected) {
                                                    fullySucceeded = false;
                                                    continue;
                                                }
                                                // The logger scope covers only this child's work,
                                                // which places its log entries under the child
                                                // conflict.
                                                using (diffs.NewLogger(childObjConflict, ProjectDiffs.ProjectManagerLogger.eLogRecordLevel.LogMinorDetailsHeavy)) {
                                                    if (childObjConflict.SourceObject is DrawingProperty sourceProp) {
                                                        if (AddDrawingProperty(sourceProp)) childObjConflict.Fixed = true;
                                                        else fullySucceeded = false;
                                                    }
                                                }
                                            }
                                        }
                                    } else {
                                        fullySucceeded = false;
                                    }
                                    // A partly applied Add, where the category was added but some
                                    // property was not, stays unfixed. Its Type is still Add.
                                    if (fullySucceeded) conflict.Fixed = true;
                                    break;
                                }

                            case ConflictType.Modify: {
                                    if ((sourceCat == null) || (targetCat == null)) continue;

                                    bool fullySucceeded = true;
                                    // The && short-circuits, so UpdateDrawingCategory is called
                                    // only when the DisplayName differs. A failure there marks the
                                    // conflict partial but does not stop the child loop.
                                    if ((string.Compare(sourceCat.DisplayName, targetCat.DisplayName) != 0) && (!UpdateDrawingCategory(sourceCat))) fullySucceeded = false;
                                    foreach (KeyValuePair<string, Conflict> kvp in conflict.ChildConflicts) {
                                        if (kvp.Value is ObjectConflict childObjConflict && !childObjConflict.Fixed) {
                                            if (!childObjConflict.Selected) {
                                                fullySucceeded = false;
                                                continue;
                                            }
                                            DrawingProperty sourceProp = childObjConflict.SourceObject as DrawingProperty;
                                            DrawingProperty targetProp = childObjConflict.TargetObject as DrawingProperty;
                                            using (diffs.NewLogger(childObjConflict, ProjectDiffs.ProjectManagerLogger.eLogRecordLevel.LogMinorDetailsHeavy)) {
                                                // A child whose Type is none of the three cases
                                                // below is left as it is and does not affect
                                                // fullySucceeded.
                                                switch (childObjConflict.Type) {
                                                    case ConflictType.Add:
                                                        if ((sourceProp != null) && AddDrawingProperty(sourceProp)) childObjConflict.Fixed = true;
                                                        else fullySucceeded = false;
                                                        break;
                                                    case ConflictType.Modify:
                                                        // A Modify updates from the source property, but it
                                                        // also needs the target property to be recorded, as
                                                        // CompareDrawingCategories does for Modify children.
                                                        if ((sourceProp != null) && (targetProp != null) && UpdateDrawingProperty(sourceProp)) childObjConflict.Fixed = true;
                                                        else fullySucceeded = false;
                                                        break;
                                                    case ConflictType.Remove:
                                                        if ((targetProp != null) && RemoveDrawingProperty(targetProp)) childObjConflict.Fixed = true;
                                                        else fullySucceeded = false;
                                                        break;
                                                }
                                            }
                                        }
                                    }
                                    if (fullySucceeded) conflict.Fixed = true;
                                    break;
                                }

                            case ConflictType.Remove:
                                // Removing a category looks only at the category object; no child
                                // conflicts are consulted.
                                if ((targetCat != null) && RemoveDrawingCategory(targetCat)) conflict.Fixed = true;
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes both projects' variables as name-to-value dictionaries. Names present only in the
        /// source become Add conflicts, and names whose values differ become Modify. Unless
        /// IgnoreDeleted is set, names present only in the target become Remove. The conflicts
        /// store the values themselves as SourceObject and TargetObject.
        /// </summary>
        public virtual void CompareProjectVariables(Project tempPrj, ProjectDiffs diffs)
        {
            Dictionary<string, string> sourceVars = tempPrj.GetProjectVariables(null);
            Dictionary<string, string> targetVars = GetProjectVariables(null);

            foreach (KeyValuePair<string, string> kvp in sourceVars) {
                string name = kvp.Key;
                // StartsWith here is case-sensitive, so "VersionNumber" is skipped while
                // "versionNumber" is compared like any other variable.
                if (name.StartsWith("Version")) continue;
                string val = kvp.Value;
                string targetVal;
                if (!targetVars.TryGetValue(name, out targetVal)) {
                    diffs.ProjectVariableConflicts.Add(new ObjectConflict { Name = name, Type = ConflictType.Add, Category = ConflictCategory.ProjectVariable, SourceObject = val });
                } else if (val != targetVal) {
                    diffs.ProjectVariableConflicts.Add(new ObjectConflict { Name = name, Type = ConflictType.Modify, Category = ConflictCategory.ProjectVariable, SourceObject = val, TargetObject = targetVal });
                }
            }
            if (diffs.IgnoreDeleted) return;
            foreach (KeyValuePair<string, string> kvp in targetVars) {
                string name = kvp.Key;
                if (name.StartsWith("Version")) continue;
                if (!sourceVars.ContainsKey(name)) diffs.ProjectVariableConflicts.Add(new ObjectConflict { Name = name, Type = ConflictType.Remove, Category = ConflictCategory.ProjectVariable, TargetObject = kvp.Value });
            }
        }

        /// <summary>
        /// Applies the selected, unfixed variable conflicts to this project.
        /// </summary>
        public virtual void MergeProjectVariables(Project tempPrj, ProjectDiffs diffs)
        {
            if (!SomethingSelected(diffs.ProjectVariableConflicts)) return;

            diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_CATEGORY_PROJECTVARIABLES, ProjectDiffs.ProjectManagerLogger.eLogRecordLevel.LogHeader);
            foreach (Conflict conflict in diffs.ProjectVariableConflicts) {
                if (!conflict.Fixed && conflict.Selected) {
                    using (diffs.NewLogger(conflict, ProjectDiffs.ProjectManagerLogger.eLogRecordLevel.LogMinorDetails)) {
                        string val;

                        switch (conflict.Type) {
                            case ConflictType.Add:
                            case ConflictType.Modify:
                                // The value is read again from tempPrj at merge time rather than
                                // taken from the stored SourceObject. A variable that can no
                                // longer be read is skipped and stays unfixed.
                                if (!tempPrj.GetProjectVariable(conflict.Name, out val)) continue;
                                if (SetProjectVariable(conflict.Name, val)) conflict.Fixed = true;
                                break;
                            case ConflictType.Remove:
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tag formats are keyed by name. Item1 is the class or table name, as passed to
        /// LocalTableName and the error fields, and Item2 is the format string. A name on both
        /// sides whose Item1 differs, ignoring case, becomes a Fatal conflict with a
        /// DifferentClasses error. Otherwise it becomes a Modify when the format string differs or
        /// any autogen field it uses has an Add or Modify autogen conflict.
        /// </summary>
        public virtual void CompareTagFormats(Project tempPrj, ProjectDiffs diffs)
        {
            List<Conflict> autogenConflicts = diffs.AutogenConflicts;
            // Parts other than "PnId" use the autogen conflicts held by the "PnId" part's diffs,
            // so one set of autogen conflicts serves the tag formats of every part.
            if (string.Compare(diffs.PartName, "PnId", true) != 0) autogenConflicts = diffs.Parent.Diffs["PnId"].AutogenConflicts;
            Dictionary<string, Tuple<string, string>> sourceFormats = tempPrj.GetAllTagFormats();
            Dictionary<string, Tuple<string, string>> targetFormats = GetAllTagFormats();

            // If either project returns null, no tag-format conflicts are recorded at all, not
            // even removals.
            if (sourceFormats == null || targetFormats == null) return;

            foreach (KeyValuePair<string, Tuple<string, string>> kvp in sourceFormats) {
                string name = kvp.Key;
                Tuple<string, string> val = kvp.Value;
                Tuple<string, string> targetVal;
                if (!targetFormats.TryGetValue(name, out targetVal)) {
                    diffs.TagFormatConflicts.Add(name, new ObjectConflict { Name = name, Type = ConflictType.Add, Category = ConflictCategory.TagFormat, SourceObject = val });
                } else {
                    if (string.Compare(val.Item1, targetVal.Item1, true) != 0) {
                        ObjectConflict conflict = new ObjectConflict() { Name = name, Type = ConflictType.Fatal, Category = ConflictCategory.TagFormat, SourceObject = val, TargetObject = targetVal };
                        // A null class name appears as an empty string in the message. Each side's
                        // name is resolved against its own owner plant project.
                        string sourceTableName = (val.Item1 == null ? string.Empty : LocalTableName(diffs.PartName, tempPrj.OwnerPlantProject, val.Item1));
                        string targetTableName = (targetVal.Item1 == null ? string.Empty : LocalTableName(diffs.PartName, OwnerPlantProject, targetVal.Item1));
                        conflict.Error = new FatalError()
                        {
                            Type = FatalError.ErrorType.DifferentClasses,
                            Message = string.Format(LocalResources.IDS_PROJECT_MERGE_TAGFORMAT_ERROR, name, sourceTableName, targetTableName),
                            TableName = name,
                            SourceProjectName = tempPrj.OwnerPlantProject.Name,
                            TargetProjectName = OwnerPlantProject.Name,
                            SourceTableName = val.Item1,
                            TargetTableName = targetVal.Item1
                        };
                        diffs.TagFormatConflicts.Add(name, conflict);
                        // A Fatal entry takes the name's only slot, so no Modify is also added for
                        // it.
                        continue;
                    }

                    bool mainConflict = false;
                    // Ordinal comparison: formats that differ only in letter case still set
                    // mainConflict.
                    if (val.Item2 != targetVal.Item2) mainConflict = true;

                    Dictionary<string, Conflict> childConflicts = new Dictionary<string, Conflict>();
                    try {
                        FormatToolsUtil formatTU = new FormatToolsUtil();
                        foreach (FormatField tagField in formatTU.Tokenize(val.Item2)) {
                            if (tagField.mbAutogen) {
                                string tagFieldName = tagField.msAutogenKey;

                                // An autogen conflict matches a field when its name matches
                                // ignoring case, its SourceObject is an AutogenProperty, and (Id >
                                // 0) equals mbAutogenSourceIsProject. For example, Id 5 matches a
                                // field whose source is the project, while Id 0 matches a field
                                // whose source is not.
                                Conflict childConflict = (from x in autogenConflicts where string.Compare(tagFieldName, x.Name, true) == 0 && x is ObjectConflict && ((x as ObjectConflict).SourceObject as AutogenProperty) is AutogenProperty tempAutogen &&
                                                              ((tempAutogen.Id > 0) == tagField.mbAutogenSourceIsProject) select x).FirstOrDefault();
                                if (childConflict != null) {
                                    // The children are the same conflict objects held in the
                                    // autogen list, not copies, so later Selected or Fixed changes
                                    // on either side are seen by both. Remove and Fatal autogen
                                    // conflicts are not attached.
                                    if ((childConflict.Type == ConflictType.Add) || (childConflict.Type == ConflictType.Modify)) childConflicts[childConflict.Name] = childConflict;
                                }
                            }
                        }
                    } catch { }

                    if (mainConflict || childConflicts.Count > 0) {
                        diffs.TagFormatConflicts.Add(name, new ObjectConflict() { Name = name, Type = ConflictType.Modify, Category = ConflictCategory.TagFormat, SourceObject = val, TargetObject = targetVal, ChildConflicts = childConflicts });
                    }
                }
            }
            if (diffs.IgnoreDeleted) return;
            foreach (KeyValuePair<string, Tuple<string, string>> kvp in targetFormats) {
                string name = kvp.Key;
                // Only names missing from the source are reported here. Fatal and Modify names
                // were handled in the loop above.
                if (!sourceFormats.ContainsKey(name)) diffs.TagFormatConflicts.Add(name, new ObjectConflict { Name = name, Type = ConflictType.Remove, Category = ConflictCategory.TagFormat, TargetObject = kvp.Value });
            }
        }

        /// <summary>
        /// Applies the selected, unfixed tag-format conflicts with SetTagFormat or DeleteTagFormat,
        /// passing false to both. A success in the "PnId" part also sets diffs.PSSChanged.
        /// Conflicts whose Type is not Add, Modify or Remove, such as Fatal, match no case and stay
        /// unfixed.
        /// </summary>
        public virtual void MergeTagFormats(Project tempPrj, ProjectDiffs diffs)
        {
            if (!SomethingSelected(diffs.TagFormatConflicts.Values)) return;

            diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_CATEGORY_TAGFORMATS, ProjectDiffs.ProjectManagerLogger.eLogRecordLevel.LogHeader);
            foreach (Conflict conflict in diffs.TagFormatConflicts.Values) {
                if (!conflict.Fixed && conflict.Selected) {
                    using (diffs.NewLogger(conflict, ProjectDiffs.ProjectManagerLogger.eLogRecordLevel.LogMinorDetails)) {
                        string format, tableName;

                        switch (conflict.Type) {
                            case ConflictType.Add:
                            case ConflictType.Modify:
                                // Format and class name are read again from tempPrj. If the read
                                // fails, the conflict is skipped and stays unfixed.
                                if (!tempPrj.GetTagFormat(conflict.Name, out format, out tableName)) continue;
                                if (SetTagFormat(conflict.Name, format, tableName, false)) {
                                    conflict.Fixed = true;
                                    if (string.Compare(diffs.PartName, "PnId", true) == 0) diffs.PSSChanged = true;
                                }
                                break;

                            case ConflictType.Remove:
                                if (DeleteTagFormat(conflict.Name, false)) {
                                    conflict.Fixed = true;
                                    if (string.Compare(diffs.PartName, "PnId", true) == 0) diffs.PSSChanged = true;
                                }
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compares the import/export setting entries listed in each project's XML. Source entries
        /// whose resolved file exists become an Add when the target does not list them. When the
        /// target does list them, they become a Modify if CompareFiles finds the two files
        /// different. StringCollection.Contains is case-sensitive, so entry names must match
        /// exactly.
        /// </summary>
        public virtual void CompareImportExportSettings(Project tempPrj, ProjectDiffs diffs)
        {
            StringCollection sourceSettings = tempPrj.ImportExportMaps.GetSettingsFromProjectXml();
            StringCollection targetSettings = ImportExportMaps.GetSettingsFromProjectXml();

            foreach (string xmlEntry in sourceSettings) {
                string sourceFile = tempPrj.ImportExportMaps.GetResolvedSettingFromProjectXml(xmlEntry);
                // A source entry whose file is missing yields no conflict at all. Because the
                // source still lists the entry, it is not reported as a Remove either.
                if (File.Exists(sourceFile)) {
                    if (!targetSettings.Contains(xmlEntry)) {
                        diffs.ImportExportSettingConflicts.Add(xmlEntry, new FileConflict { Name = xmlEntry, Type = ConflictType.Add, SourceName = sourceFile, Category = ConflictCategory.ImportExport });
                    } else {
                        string targetFile = ImportExportMaps.GetResolvedSettingFromProjectXml(xmlEntry);
                        if (!CompareFiles(sourceFile, targetFile)) {
                            diffs.ImportExportSettingConflicts.Add(xmlEntry, new FileConflict { Name = xmlEntry, Type = ConflictType.Modify, SourceName = sourceFile, TargetName = targetFile, Category = ConflictCategory.ImportExport });
                        }
                    }
                }
            }
            if (!diffs.IgnoreDeleted) {
                foreach (string xmlEntry in targetSettings) {
                    string targetFile = ImportExportMaps.GetResolvedSettingFromProjectXml(xmlEntry);
                    // Removals are decided by the entry lists alone, whether or not the target
                    // file exists.
                    if (!sourceSettings.Contains(xmlEntry)) {
                        diffs.ImportExportSettingConflicts.Add(xmlEntry, new FileConflict { Name = xmlEntry, Type = ConflictType.Remove, TargetName = targetFile, Category = ConflictCategory.ImportExport });
                    }
                }
            }
        }

        /// <summary>
        /// Applies selected, unfixed import/export conflicts to files and to the project XML. An
        /// Add copies the source file into this project's settings directory under the same file
        /// name and registers the entry. A Modify overwrites the target's resolved file in place. A
        /// Remove deletes the file and unregisters the entry. XmlChanged is set only when the entry
        /// list changes.
        /// </summary>
        public virtual void MergeImportExportSettings(Project tempPrj, ProjectDiffs diffs)
        {
            if (!SomethingSelected(diffs.ImportExportSettingConflicts.Values)) return;

            diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_CATEGORY_IMPORTEXPORT, ProjectDiffs.ProjectManagerLogger.eLogRecordLevel.LogHeader);
            // Resolved once, before the loop, and used as the destination directory for every Add.
            string targetDir = ImportExportSettingsDirectory;
            foreach (Conflict conflict in diffs.ImportExportSettingConflicts.Values) {
                if (!conflict.Fixed && conflict.Selected) {
                    using (diffs.NewLogger(conflict, ProjectDiffs.ProjectManagerLogger.eLogRecordLevel.LogMinorDetails)) {
                        string sourceFile = tempPrj.ImportExportMaps.GetResolvedSettingFromProjectXml(conflict.Name);
                        string targetFile, targetName;
                        switch (conflict.Type) {
                            case ConflictType.Add:
                                // The source file is checked again because it may have gone away
                                // since the compare; a missing file leaves the conflict open.
                                if (!File.Exists(sourceFile)) continue;
                                targetName = Path.GetFileName(sourceFile);
                                targetFile = Path.Combine(targetDir, targetName);
                                // The && means the entry is registered only after the copy
                                // succeeds. If the copy succeeds but registration fails, the
                                // copied file stays in place and the conflict remains unfixed.
                                if (CopyFile(sourceFile, targetFile) && ImportExportMaps.AddSettingToProjectXml(conflict.Name, targetName)) {
                                    conflict.Fixed = true;
                                    diffs.XmlChanged = true;
                                }
                                break;

                            case ConflictType.Modify:
                                if (!File.Exists(sourceFile)) continue;
                                targetFile = ImportExportMaps.GetResolvedSettingFromProjectXml(conflict.Name);
                                if (CopyFile(sourceFile, targetFile)) conflict.Fixed = true;
                                break;

                            case ConflictType.Remove:
                                targetFile = ImportExportMaps.GetResolvedSettingFromProjectXml(conflict.Name);
                                // DeleteFile must succeed before the XML entry is touched. Both
                                // must succeed before the conflict is marked fixed.
                                if (DeleteFile(targetFile) && ImportExportMaps.RemoveSettingFromProjectXml(targetFile)) {
                                    conflict.Fixed = true;
                                    diffs.XmlChanged = true;
                                }
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Widens the current selection in several passes. First, columns and attributes added or
        /// changed on selected tables pull in matching conflicts on their base tables. Second,
        /// selected table children are selected with their own children. Then tag formats select
        /// the autogen, project, drawing and class items they use, rules verify their operators,
        /// and selection-list file-name formats select their picklists. Each pass only sets
        /// Selected flags; nothing is applied here.
        /// </summary>
        public virtual void SelectDependenciesToMerge(ProjectDiffs diffs)
        {
            // The base-table chains walked in the first pass come from this PnP database.
            PnPDatabase database = DataLinksManager.GetPnPDatabase();

            // select things required by things coming from the base tables
            foreach (Conflict conflict2 in diffs.TableConflicts.Values) {
                TableConflict childObjConflict = conflict2 as TableConflict;
                if (childObjConflict.Fixed || !childObjConflict.Selected) continue;
                // Only conflict types up to Modify in the enum's order go on; later types are
                // skipped.
                if (childObjConflict.Type > ConflictType.Modify) continue;

                try {
                    Dictionary<string, bool> columnCheck = new Dictionary<string, bool>();
                    foreach (ColumnConflict childConflict in childObjConflict.ColumnConflicts.Values) {
                        // For a table being added, every column counts whether or not it is
                        // selected, since the whole table is added. For a modified table, only
                        // selected columns count.
                        if ((childObjConflict.Type != ConflictType.Add) && !childConflict.Selected) continue;
                        // Removed columns are not recorded, so they never pull base-table
                        // conflicts into the selection.
                        if ((childConflict.Type == ConflictType.Add) || (childConflict.Type == ConflictType.Modify)) {
                            columnCheck[childConflict.Name] = true;
                        }
                    }
                    Dictionary<string, bool> attributeCheck = new Dictionary<string, bool>();
                    foreach (AttributeConflict childConflict in childObjConflict.AttributeConflicts) {
                        if ((childObjConflict.Type != ConflictType.Add) && !childConflict.Selected) continue;
                        if ((childConflict.Type == ConflictType.Add) || (childConflict.Type == ConflictType.Modify)) {
                            attributeCheck[childConflict.Name] = true;
                        }
                    }

                    // A missing table name, or any other exception in this walk, is swallowed by
                    // the catch below. The walk for this table is abandoned, but the loop goes on
                    // to the next table.
                    PnPTable tempTable = database.Tables[childObjConflict.Name].BaseTable;
                    while (tempTable != null) {
                        if (diffs.TableConflicts.ContainsKey(tempTable.Name) && diffs.TableConflicts[tempTable.Name] is TableConflict baseConflict) {
                            if (baseConflict.Type == ConflictType.Add) {
                                // A base table that is itself being added is selected whole. Its
                                // column and attribute names join the check sets, so Modify
                                // conflicts on higher ancestors with the same names are selected
                                // as well.
                                baseConflict.SelectWithChildren();
                                foreach (ColumnConflict baseConflict2 in baseConflict.ColumnConflicts.Values) {
                                    columnCheck[baseConflict2.Name] = true;
                                }
                                foreach (AttributeConflict baseConflict2 in baseConflict.AttributeConflicts) {
                                    attributeCheck[baseConflict2.Name] = true;
                                }
                            } else if (baseConflict.Type == ConflictType.Modify) {
                                bool modify = false;
                                foreach (ColumnConflict baseConflict2 in baseConflict.ColumnConflicts.Values) {
                                    if (columnCheck.ContainsKey(baseConflict2.Name)) {
                                        baseConflict2.SelectWithChildren();
                                        modify = true;
                                    }
                                }
                                foreach (AttributeConflict baseConflict2 in baseConflict.AttributeConflicts) {
                                    if (attributeCheck.ContainsKey(baseConflict2.Name)) {
                                        baseConflict2.SelectWithChildren();
                                        modify = true;
                                    }
                                }
                                if (modify) baseConflict.Selected = true;
                            }
                        }
                        // The walk climbs until BaseTable is null, checking every ancestor and not
                        // just the nearest one.
                        tempTable = tempTable.BaseTable;
                    }
                } catch { }
            }

            // This runs after the base-table pass, so base tables selected above are also covered
            // here.
            foreach (Conflict conflict2 in diffs.TableConflicts.Values) {
                TableConflict childObjConflict = conflict2 as TableConflict;
                if (childObjConflict.Fixed || !childObjConflict.Selected) continue;
                if (childObjConflict.Type > ConflictType.Modify) continue;

                foreach (AttributeConflict childConflict in childObjConflict.AttributeConflicts) {
                    // SelectWithChildren is called on children that are already selected, which
                    // carries their selection down to their own children.
                    if (!childConflict.Fixed && childConflict.Selected) childConflict.SelectWithChildren();
                }
                foreach (ColumnConflict childConflict in childObjConflict.ColumnConflicts.Values) {
                    if (!childConflict.Fixed && childConflict.Selected) childConflict.SelectWithChildren();
                }
            }

            // As in CompareTagFormats, autogen conflicts come from the "PnId" part when this part
            // is another one.
            List<Conflict> autogenConflicts = diffs.AutogenConflicts;
            if (string.Compare(diffs.PartName, "PnId", true) != 0) autogenConflicts = diffs.Parent.Diffs["PnId"].AutogenConflicts;
            foreach (Conflict conflict in diffs.TagFormatConflicts.Values) {
                if (!conflict.Fixed && conflict.Selected) {
                    if (conflict.Type > ConflictType.Modify) continue;
                    try {
                        string tagFormat, className;
                        // The format is read from this project with GetTagFormat. When that read
                        // fails, the conflict is skipped.
                        if (!GetTagFormat(conflict.Name, out tagFormat, out className)) continue;
                        FormatToolsUtil formatTU = new FormatToolsUtil();
                        foreach (FormatField tagField in formatTU.Tokenize(tagFormat)) {
                            if (tagField.mbAutogen) {
                                string tagFieldName = tagField.msAutogenKey;

                                Conflict fieldConflict = (from x in autogenConflicts where string.Compare(tagFieldName, x.Name, true) == 0 && x is ObjectConflict && ((x as ObjectConflict).SourceObject as AutogenProperty) is AutogenProperty tempAutogen &&
                                                              ((tempAutogen.Id > 0) == tagField.mbAutogenSourceIsProject) select x).FirstOrDefault();
                                if ((fieldConflict != null) && !fieldConflict.Fixed) {
                                    // Only autogen conflicts of type Add are selected. Matching
                                    // Modify conflicts keep their current selection.
                                    if (fieldConflict.Type == ConflictType.Add) fieldConflict.Selected = true;
                                }
                            } else if (tagField.meSource == FormatSource.Project) {
                                VerifyDependentProjectProperty(diffs, tagField.msClassOrCategory, tagField.msPropertyName);
                            } else if (tagField.meSource == FormatSource.Drawing) {
                                VerifyDependentDrawingProperty(diffs, tagField.msClassOrCategory, tagField.msPropertyName);
                            } else if (tagField.meSource == FormatSource.Class) {
                                // Class fields are checked against the format's own class name;
                                // project and drawing fields use the category carried by the
                                // field.
                                VerifyDependentClassProperty(diffs, className, tagField.msPropertyName);
                            }
                        }
                    } catch { }
                }
            }

            foreach (Conflict conflict in diffs.AcqRuleConflicts.Values) {
                if (!conflict.Fixed && conflict.Selected) {
                    if ((conflict.Type == ConflictType.Add) || (conflict.Type == ConflictType.Modify)) {
                        if (conflict is ObjectConflict objConflict) {
                            if (objConflict.SourceObject is PnPClassRule tempRule) {
                                string classname = tempRule.Classname;
                                PnPOperator tempOp = tempRule.Operator;
                                // Rules without an operator are skipped. Otherwise the rule's
                                // class name and operator are passed on for checking.
                                if (tempOp != null) VerifyDependentRuleOper(diffs, classname, tempOp);
                            }
                        }
                    }
                }
            }

            foreach (Conflict conflict in diffs.FileFormatConflicts) {
                if (conflict is ObjectConflict objConflict && !conflict.Fixed && conflict.Selected) {
                    if (conflict.Type <= ConflictType.Modify) {
                        // A picklist conflict is looked up by the format's Type, and only for
                        // formats whose name type is SelectionList.
                        if (objConflict.SourceObject is FileNameFormat tempFormat && tempFormat.NameType == FileNameFormatNameType.SelectionList && diffs.PiklistConflicts.ContainsKey(tempFormat.Type)) {
                            Conflict tempConflict = diffs.PiklistConflicts[tempFormat.Type];
                            // The picklist conflict and every one of its children are selected,
                            // whatever their type or Fixed state.
                            tempConflict.Selected = true;
                            if (tempConflict.ChildConflicts != null) {
                                foreach (Conflict childConflict in tempConflict.ChildConflicts.Values) {
                                    childConflict.Selected = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Makes sure a class column used by a tag format is merged. An unfixed Add table conflict
        /// for the class is selected. If the named column has an unfixed Add conflict, that column
        /// is selected with its children and its table is selected too, even when the table
        /// conflict is a Modify.
        /// </summary>
        private void VerifyDependentClassProperty(ProjectDiffs diffs, string className, string propertyName)
        {
            if (!diffs.TableConflicts.ContainsKey(className)) return;

            TableConflict tableConflict = diffs.TableConflicts[className] as TableConflict;
            if (tableConflict.Fixed) return;
            if (tableConflict.Type == ConflictType.Add) tableConflict.Selected = true;
            if (tableConflict.ColumnConflicts.ContainsKey(propertyName)) {
                ColumnConflict columnConflict = tableConflict.ColumnConflicts[propertyName];
                if (!columnConflict.Fixed && (columnConflict.Type == ConflictType.Add)) {
                    columnConflict.SelectWithChildren();
                    tableConflict.Selected = true;
                }
            }
        }

        /// <summary>
        /// Finds the project category by name, ignoring case, and selects it when it is an Add. It
        /// then selects the named property's conflict when that is an Add. Neither step checks
        /// Fixed, and the property lookup follows the child dictionary's own key comparison.
        /// </summary>
        private void VerifyDependentProjectProperty(ProjectDiffs diffs, string categoryName, string propertyName)
        {
            Conflict catConflict = (from x in diffs.ProjectCategoryConflicts where string.Compare(x.Name, categoryName, true) == 0 select x).FirstOrDefault();
            if (catConflict == null) return;

            if (catConflict.Type == ConflictType.Add) catConflict.Selected = true;
            if ((catConflict.ChildConflicts != null) && catConflict.ChildConflicts.ContainsKey(propertyName)) {
                Conflict propConflict = catConflict.ChildConflicts[propertyName];
                if (propConflict.Type == ConflictType.Add) propConflict.Selected = true;
            }
        }

        /// <summary>
        /// Finds the drawing category by name, ignoring case, and selects it when it is an Add. The
        /// property lookup uses the case-sensitive keys built by CompareDrawingCategories. For
        /// example, category "area" finds "Area", but property "tag" does not find a child keyed
        /// "Tag". Neither step checks Fixed.
        /// </summary>
        private void VerifyDependentDrawingProperty(ProjectDiffs diffs, string categoryName, string propertyName)
        {
            Conflict catConflict = (from x in diffs.DrawingCategoryConflicts where string.Compare(x.Name, categoryName, true) == 0 select x).FirstOrDefault();
            if (catConflict == null) return;

            if (catConflict.Type == ConflictType.Add) catConflict.Selected = true;
            if ((catConflict.ChildConflicts != null) && catConflict.ChildConflicts.ContainsKey(propertyName)) {
                Conflict propConflict = catConflict.ChildConflicts[propertyName];
                if (propConflict.Type == ConflictType.Add) propConflict.Selected = true;
            }
        }

        /// <summary>
        /// Selects the style's conflict only when it is an unfixed Add; other types and unknown
        /// style names are left as they are.
        /// </summary>
        private void VerifyDependentGraphicalStyle(ProjectDiffs diffs, string styleName)
        {
            if (!diffs.StyleConflicts.ContainsKey(styleName)) return;

            Conflict styleConflict = diffs.StyleConflicts[styleName];
            if (!styleConflict.Fixed && (styleConflict.Type == ConflictType.Add)) styleConflict.Selected = true;
        }
    }
}
