/*
 * Compares a reference project, tempPrj, with this project across four kinds of metadata:
 * picklists with their items, autogen properties, file name formats, and project categories with
 * their properties. Each difference is recorded in ProjectDiffs as an Add, Modify or Remove
 * conflict, or as a Fatal conflict when two picklists differ in type. Each Merge method reads only
 * the conflicts already held in diffs, so its Compare partner has to fill them first. The merge
 * then applies the selected, unfixed conflicts to this project and marks each success Fixed, so a
 * second run retries only what failed or was skipped. Picklist and category conflicts nest their
 * item or property conflicts in ChildConflicts. diffs.IgnoreDeleted suppresses Remove conflicts
 * everywhere except for file formats, and diffs.XmlChanged is set by symbol picklist conflicts and
 * by drawing autogen metadata changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Resources;
using System.Xml;
using System.Xml.Serialization;

using Autodesk.AutoCAD.Runtime;
using Acad = Autodesk.AutoCAD.ApplicationServices.Application;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using AcGi = Autodesk.AutoCAD.GraphicsInterface;
using AcGe = Autodesk.AutoCAD.Geometry;

namespace Autodesk.ProcessPower.ProjectManager
{
    public abstract partial class Project : System.Xml.XmlDocument
    {
        /// <summary>
        /// 比较两个工程的选择列表集合
        /// </summary>
        /// <param name="tempPrj">参考工程</param>
        /// <param name="diffs">差异集合</param>
        public virtual void ComparePicklists(Project tempPrj, ProjectDiffs diffs)
        {
            // tempPrj is the reference side. Its picklists produce Add and Modify conflicts
            // against this project's collection, and picklists found only in this project produce
            // Remove conflicts.
            PnPPicklistCollection sourceCol = tempPrj.Picklists;
            PnPPicklistCollection targetCol = this.Picklists;

            foreach (PnPPicklist sourcePick in sourceCol)
            {
                // Only regular and symbol picklists take part. Any other picklist kind is skipped
                // here and again in the removal pass below, so it never produces a conflict.
                if (!(sourcePick is PnPRegularPicklist) && !(sourcePick is PnPSymbolPicklist)) continue;

                //检测是否缺少一个选择列表
                if (!targetCol.Contains(sourcePick.Name))
                {
                    // A picklist missing from the target gets one Add child per item, keyed by
                    // item Value. Because the dictionary indexer overwrites, two source items with
                    // the same Value leave only the later one.
                    Dictionary<string, Conflict> childConflicts = new Dictionary<string, Conflict>();
                    foreach (PnPPicklistItem picki in sourcePick)
                    {
                        childConflicts[picki.Value] = new ObjectConflict()
                        {
                            Name = picki.Value,
                            SourceObject = picki,
                            Type = ConflictType.Add,
                            Category = ConflictCategory.PicklistItem
                        };
                    }
                    // The parent Add keeps the source picklist as SourceObject and has no
                    // TargetObject. MergePicklists builds the target picklist from that source.
                    diffs.PiklistConflicts.Add(sourcePick.Name,
                        new ObjectConflict()
                        {
                            Name = sourcePick.Name,
                            SourceObject = sourcePick,
                            Type = ConflictType.Add,
                            ChildConflicts = childConflicts,
                            Category = ConflictCategory.Picklist
                        });
                }
                else
                {
                    PnPPicklist destPick = targetCol[sourcePick.Name];
                    // When both sides hold the picklist but with a different Type, a plain
                    // Conflict marked Fatal is recorded and the item comparison is skipped. It is
                    // not an ObjectConflict, so MergePicklists passes over it, and the difference
                    // is reported but never merged.
                    if (sourcePick.Type != destPick.Type)
                    {
                        diffs.PiklistConflicts.Add(sourcePick.Name,
                            new Conflict()
                            {
                                Name = sourcePick.Name,
                                Type = ConflictType.Fatal,
                                Category = ConflictCategory.Picklist
                            });
                        continue;
                    }
                    Dictionary<string, Conflict> childConflicts = new Dictionary<string, Conflict>();
                    //冲突前检查所有选择项
                    foreach (PnPPicklistItem picki in sourcePick)
                    {
                        // An item whose value is absent from the target picklist becomes an Add
                        // child.
                        if (!destPick.Contains(picki.Value))
                        {
                            childConflicts[picki.Value] = new ObjectConflict()
                            {
                                Name = picki.Value,
                                SourceObject = picki,
                                Type = ConflictType.Add,
                                Category = ConflictCategory.PicklistItem
                            };
                        }
                        else
                        {
                            var destpi = destPick[picki.Value];
                            // Symbol items are compared by SymbolName only when both sides are
                            // symbol items, so a matching symbol name means no conflict even if
                            // the descriptions differ. If only the source is a symbol item,
                            // control falls through to the description check below.
                            var picksymi = picki as PnPSymbolPicklistItem;
                            if (picksymi != null)//如果picki的类型是符号选择项
                            {
                                var destpisym = destpi as PnPSymbolPicklistItem;
                                if (destpisym != null)//如果destpi的类型是符号选择项，则比较符号名
                                {
                                    if (picksymi.SymbolName == destpisym.SymbolName)
                                        continue;
                                    childConflicts[picki.Value] = new ObjectConflict()
                                    {
                                        Name = picki.Value,
                                        SourceObject = picki,
                                        TargetObject = destpi,
                                        Type = ConflictType.Modify,
                                        Category = ConflictCategory.PicklistItem
                                    };
                                    continue;
                                }
                            }
                            // Regular items, and a symbol item facing a non-symbol item, become a
                            // Modify child when their Description strings differ.
                            if (picki.Description != destpi.Description)
                            {
                                childConflicts[picki.Value] = new ObjectConflict()
                                {
                                    Name = picki.Value,
                                    SourceObject = picki,
                                    TargetObject = destpi,
                                    Type = ConflictType.Modify,
                                    Category = ConflictCategory.PicklistItem
                                };
                            }
                        }
                    }
                    //冲突前再检查是否存在已删除的选择项
                    if (!diffs.IgnoreDeleted)
                    {
                        // Items present only in the target become Remove children. The target item
                        // is stored as both SourceObject and TargetObject in this conflict.
                        foreach (PnPPicklistItem picki in destPick)
                        {
                            // Values present in the source were handled above, so these Remove
                            // entries never overwrite an Add or Modify child.
                            if (!sourcePick.Contains(picki.Value))
                            {
                                childConflicts[picki.Value] = new ObjectConflict()
                                {
                                    Name = picki.Value,
                                    SourceObject = picki,
                                    TargetObject = picki,
                                    Type = ConflictType.Remove,
                                    Category = ConflictCategory.PicklistItem
                                };
                            }
                        }
                    }
                    // A Modify parent is recorded if any child differs, or if only the DisplayName
                    // or IsReadOnly flag differs. In that second case ChildConflicts is an empty
                    // dictionary, not null.
                    if (childConflicts.Count > 0 ||
                        sourcePick.DisplayName != destPick.DisplayName ||
                        sourcePick.IsReadOnly != destPick.IsReadOnly)
                    {
                        diffs.PiklistConflicts.Add(sourcePick.Name,
                            new ObjectConflict()
                            {
                                Name = sourcePick.Name,
                                SourceObject = sourcePick,
                                TargetObject = destPick,
                                Type = ConflictType.Modify,
                                ChildConflicts = childConflicts,
                                Category = ConflictCategory.Picklist
                            });
                    }
                }
            }
            // 冲突前检查是否有已删除的选择列表
            if (diffs.IgnoreDeleted) return;
            // Picklists present only in this project become Remove conflicts that carry just
            // TargetObject. MergePicklists removes them by the conflict name.
            foreach (PnPPicklist destPick in targetCol)
            {
                if (!(destPick is PnPRegularPicklist) && !(destPick is PnPSymbolPicklist)) continue;

                if (!sourceCol.Contains(destPick.Name))
                {
                    diffs.PiklistConflicts.Add(destPick.Name,
                        new ObjectConflict()
                        {
                            Name = destPick.Name,
                            TargetObject = destPick,
                            Type = ConflictType.Remove, 
                            Category = ConflictCategory.Picklist
                        });
                }
            }
        }

        /// <summary>
        /// 将对比文件中的选择列表添加到当前工程
        /// </summary>
        /// <param name="tempPrj">对比文件中的参考工程</param>
        /// <param name="diffs">差异集合</param>
        public virtual void MergePicklists(Project tempPrj, ProjectDiffs diffs)
        {
            // Nothing is logged or changed unless at least one picklist conflict is selected. The
            // second WriteToLog/NewLogger argument rises from 2 for the category heading, to 3 for
            // each picklist, to 4 for each item.
            if (!SomethingSelected(diffs.PiklistConflicts.Values))
                return;

            diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_CATEGORY_PICKLISTS, 2);

            PnPPicklistCollection sourceCol = tempPrj.Picklists;
            PnPPicklistCollection targetCol = this.Picklists;
            foreach (var conflict in diffs.PiklistConflicts.Values)
            {
                // Conflicts already fixed by an earlier run, or left unselected, are skipped. The
                // Fatal type-mismatch entries fail the ObjectConflict cast and are skipped too.
                // Every continue inside the switch below moves on to the next conflict and leaves
                // the current one unfixed.
                if (conflict.Fixed || !conflict.Selected) continue;
                var objConflict = conflict as ObjectConflict;
                if (objConflict == null) continue;
                PnPPicklist sourcePick = objConflict.SourceObject as PnPPicklist;
                PnPPicklist destPick = objConflict.TargetObject as PnPPicklist;

                // Any selected conflict whose source is a symbol picklist sets XmlChanged before
                // the merge is attempted, whether or not the merge then succeeds. Remove conflicts
                // have no SourceObject, so they never set it here.
                PnPSymbolPicklist symbolPicklist = sourcePick as PnPSymbolPicklist;
                if (symbolPicklist != null)
                    diffs.XmlChanged = true;

                diffs.WriteToLog(conflict, 3);
                switch (conflict.Type)
                {
                    case ConflictType.Add:
                        if (sourcePick == null) continue;

                        // For an Add, destPick is reset to null so that the null test after
                        // creation decides whether anything was built.
                        destPick = null;
                        if (symbolPicklist != null)
                        {
                            // A symbol picklist is rebuilt from the reference project's rule of
                            // the same name. Only a PnPClassRule whose operator is a PnPSwitch on
                            // a PnPTableColumn qualifies. If any of these shapes differs, destPick
                            // stays null and the conflict is skipped.
                            if (tempPrj.Rules.Contains(sourcePick.Name) &&
                                (tempPrj.Rules[sourcePick.Name] is PnPClassRule rule))
                            {
                                if (rule.Operator is PnPSwitch switchOperator)
                                {
                                    if (switchOperator.SwitchOperand is PnPTableColumn tableColumn)
                                    {
                                        // The default symbol stays empty unless the switch default
                                        // is an assignment from a string literal. Any other form
                                        // of default is ignored.
                                        string sDefault = string.Empty;
                                        if (switchOperator.Default is PnPAssignment assignment &&
                                            assignment.Source is PnPLiteral literal &&
                                            literal.Value is string value)
                                        {
                                            sDefault = value;
                                        }
                                        destPick = new PnPSymbolPicklist(rule.Classname, tableColumn.ColumnName, sDefault);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // 由选择列表提供程序按类型创建实例
                            var provider = PicklistProvidersManager?.Find(sourcePick.Type);
                            // Other picklists are created by the provider registered for the
                            // source type. A missing manager or provider leaves destPick null
                            // through the null-conditional calls.
                            destPick = provider?.CreateInstance(sourcePick.Type, sourcePick.Name, sourcePick.DisplayName, sourcePick.IsReadOnly, -1);
                        }
                        if (destPick == null) continue;
                        // The new picklist is added to the target before its items. It therefore
                        // stays in the project even when some items fail and the parent conflict
                        // remains unfixed.
                        targetCol.Add(destPick);
                        // 然后填加所有子项
                        bool itemAllFixed = true;
                        // itemAllFixed turns false for any child that is unselected, has no
                        // picklist-item source, or throws, and only when it stays true is the
                        // parent Add marked fixed. Children that are already fixed, or are not
                        // ObjectConflicts, neither block nor help.
                        foreach (var child in conflict.ChildConflicts)
                        {
                            try
                            {
                                ObjectConflict childConflict = child.Value as ObjectConflict;

                                if (childConflict == null || childConflict.Fixed) continue;
                                if (!childConflict.Selected)
                                {
                                    itemAllFixed = false;
                                    continue;
                                }

                                // The logger returned by NewLogger is disposed at the end of the
                                // block, including when continue leaves it early.
                                using (diffs.NewLogger(childConflict, 4))
                                {
                                    PnPPicklistItem sourceItem = childConflict.SourceObject as PnPPicklistItem;
                                    if (sourceItem == null)
                                    {
                                        itemAllFixed = false;
                                        continue;
                                    }

                                    // A symbol item is added with its SymbolName as the second
                                    // argument; every other item is added with its Description.
                                    if (sourceItem is PnPSymbolPicklistItem symbolPicklistItem)
                                        destPick.Add(symbolPicklistItem.Value, symbolPicklistItem.SymbolName);
                                    else
                                        destPick.Add(sourceItem.Value, sourceItem.Description);
                                    childConflict.Fixed = true;
                                }
                            }
                            catch
                            {
                                // Any exception while adding an item is swallowed. That item stays
                                // unfixed and blocks the parent, and the remaining items are still
                                // tried.
                                itemAllFixed = false;
                            }
                        }
                        if (!itemAllFixed) continue;
                        conflict.Fixed = true;
                        break;

                    case ConflictType.Modify:
                        // A Modify needs both picklists recorded by the compare step. DisplayName
                        // and IsReadOnly are copied onto the TargetObject held by the conflict.
                        if (sourcePick == null || destPick == null) continue;

                        // Update summary of picklist

                        if (sourcePick.DisplayName != destPick.DisplayName) destPick.DisplayName = sourcePick.DisplayName;
                        if (sourcePick.IsReadOnly != destPick.IsReadOnly) destPick.IsReadOnly = sourcePick.IsReadOnly;

                        // Update modfied items

                        itemAllFixed = true;
                        // Each child either reaches a continue after being fixed, or hits break
                        // and falls through to the itemAllFixed = false line after the switch. For
                        // example, a selected Modify child whose TargetObject is not a picklist
                        // item breaks out and blocks the parent.
                        foreach (var child in conflict.ChildConflicts)
                        {
                            var childConflict = child.Value as ObjectConflict;

                            if (childConflict == null || childConflict.Fixed) continue;
                            if (!childConflict.Selected)
                            {
                                itemAllFixed = false;
                                continue;
                            }

                            // For Remove children the compare step put the target item in both
                            // SourceObject and TargetObject, so destItem is the item to remove.
                            PnPPicklistItem sourceItem = childConflict.SourceObject as PnPPicklistItem;
                            PnPPicklistItem destItem = childConflict.TargetObject as PnPPicklistItem;

                            using (diffs.NewLogger(childConflict, 4))
                            {
                                switch (childConflict.Type)
                                {
                                    case ConflictType.Add:
                                        if (sourceItem != null)
                                        {
                                            if (sourceItem is PnPSymbolPicklistItem symbolPicklistItem1)
                                                destPick.Add(symbolPicklistItem1.Value, symbolPicklistItem1.SymbolName);
                                            else
                                                destPick.Add(sourceItem.Value, sourceItem.Description);
                                            childConflict.Fixed = true;
                                            continue;
                                        }
                                        break;
                                    case ConflictType.Modify:
                                        if (sourceItem != null && destItem != null)
                                        {
                                            if (sourceItem is PnPSymbolPicklistItem symbolPicklistItem2)
                                            {
                                                // The symbol name is copied only when the target is
                                                // also a symbol item. The description is copied in
                                                // every case, which matches the compare step, where
                                                // either field can raise the conflict.
                                                if (destItem is PnPSymbolPicklistItem symbolPicklistItemDest)
                                                    symbolPicklistItemDest.SymbolName = symbolPicklistItem2.SymbolName;
                                            }
                                            destItem.Description = sourceItem.Description;
                                            childConflict.Fixed = true;
                                            continue;
                                        }
                                        break;
                                    case ConflictType.Remove:
                                        if (destItem != null)
                                        {
                                            // The item object itself is passed to Remove, not its
                                            // value.
                                            destPick.Remove(destItem);
                                            childConflict.Fixed = true;
                                            continue;
                                        }
                                        break;

                                    // A child of any other type is skipped with continue, so it
                                    // does not keep the parent from being marked fixed.
                                    default:
                                        continue;
                                }
                            }
                            itemAllFixed = false;
                        }
                        if (!itemAllFixed) continue;
                        conflict.Fixed = true;
                        break;
                    case ConflictType.Remove:
                        // A removed picklist is deleted by the conflict name. If that name is
                        // already gone, the conflict stays unfixed and nothing else happens.
                        if (targetCol.Contains(conflict.Name))
                        {
                            targetCol.Remove(conflict.Name);
                            conflict.Fixed = true;
                        }
                        break;
                    default:
                        break;
                }
            }

        }

        /// <summary>
        /// 比较对比文件于当前工程的自动生成属性
        /// </summary>
        /// <param name="tempPrj">对比文件参考工程</param>
        /// <param name="diffs">差异集合</param>
        public virtual void CompareAutogenProperties(Project tempPrj, ProjectDiffs diffs)
        {
            // Two sets are compared: the autogen properties of the PROJECTDWGGUID drawing, and the
            // project's drawing autogen metadata. Both passes append to the same AutogenConflicts
            // list, so a key found in both sets can yield two conflicts.
            CompareAutogenProperties(tempPrj.GetDrawingAutogenPropertiesAsList(PROJECTDWGGUID),
                this.GetDrawingAutogenPropertiesAsList(PROJECTDWGGUID), diffs);
            CompareAutogenProperties(tempPrj.GetProjectDrawingAutogenMetadata(),
                this.GetProjectDrawingAutogenMetadata(), diffs);
        }

        private void CompareAutogenProperties(List<AutogenProperty> sourceProps, List<AutogenProperty> targetProps, ProjectDiffs diffs)
        {
            foreach (AutogenProperty sourceProp in sourceProps)
            {
                // A match needs the same key, compared case-insensitively under the current
                // culture, and the same side of the Id > 0 split. For example, source key "LineNo"
                // with Id 3 does not match target "lineno" with Id 0. That gives an Add and,
                // unless deleted items are ignored, a Remove.
                bool bProject = (sourceProp.Id > 0); // Check the autogen is project or drawing property
                
                AutogenProperty destProp = targetProps.FirstOrDefault(x => (string.Compare(x.Key, sourceProp.Key,
                    StringComparison.CurrentCultureIgnoreCase) == 0 && (x.Id > 0) == bProject));

                if (destProp == null)
                {
                    diffs.AutogenConflicts.Add(
                        new ObjectConflict()
                        {
                            Name = sourceProp.Key,
                            Type = ConflictType.Add,
                            Category = ConflictCategory.Autogen,
                            SourceObject = sourceProp
                        });
                }
                else if (sourceProp.Description != destProp.Description ||
                         sourceProp.DisplayName != destProp.DisplayName ||
                         sourceProp.Increment != destProp.Increment)
                {
                    diffs.AutogenConflicts.Add(
                        new ObjectConflict()
                        {
                            Name = sourceProp.Key,
                            Type = ConflictType.Modify,
                            Category = ConflictCategory.Autogen,
                            SourceObject = sourceProp,
                            TargetObject = destProp
                        });
                }
            }
            // Properties that exist only in the target are reported as Remove conflicts only when
            // deleted items are not ignored.
            if (diffs.IgnoreDeleted) return;
            foreach (AutogenProperty destProp in targetProps)
            {
                bool bProject = (destProp.Id > 0);
                AutogenProperty sourceProp = sourceProps.FirstOrDefault(x => (string.Compare(x.Key, destProp.Key,
                    StringComparison.CurrentCultureIgnoreCase) == 0 && (x.Id > 0) == bProject));

                if (sourceProp == null)
                {
                    diffs.AutogenConflicts.Add(
                        new ObjectConflict()
                        {
                            Name = destProp.Key,
                            Type = ConflictType.Remove,
                            Category = ConflictCategory.Autogen,
                            TargetObject = destProp
                        });
                }
            }
        }

        /// <summary>
        /// 将比较好的自动生成属性合并到当前工程
        /// </summary>
        /// <param name="tempPrj">比较文件中的参考工程</param>
        /// <param name="diffs">差异集合</param>
        public virtual void MergeAutogenProperties(Project tempPrj, ProjectDiffs diffs)
        {
            if (!SomethingSelected(diffs.AutogenConflicts)) return;
            diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_CATEGORY_AUTOGEN, 2);
            foreach (Conflict conflict in diffs.AutogenConflicts)
            {
                if (conflict.Fixed || !conflict.Selected) continue;
                var objConflict = conflict as ObjectConflict;
                if (objConflict == null) continue;

                // Each conflict is logged inside its own scope at level 3. Every continue below
                // ends that scope and leaves the conflict unfixed for a later run.
                using (diffs.NewLogger(conflict, 3))
                {
                    switch (conflict.Type)
                    {
                        case ConflictType.Add:
                            {
                                if (!(objConflict.SourceObject is AutogenProperty sourceProp)) continue;

                                // A new property is built with only Key, Description, DisplayName
                                // and Increment copied. The source Id is used only to choose where
                                // the property is stored.
                                var destProp = new AutogenProperty()
                                {
                                    Key = sourceProp.Key,
                                    Description = sourceProp.Description,
                                    DisplayName = sourceProp.DisplayName,
                                    Increment = sourceProp.Increment
                                };

                                if (sourceProp.Id > 0) // Project property
                                {
                                    // Project properties go through SetProjectAutogenProperty;
                                    // drawing properties are added to the drawing metadata, which
                                    // also sets XmlChanged. A false return leaves the conflict
                                    // unfixed.
                                    if (!SetProjectAutogenProperty(destProp)) continue;
                                    conflict.Fixed = true;
                                }
                                else // Drawing property
                                {
                                    if (!AddProjectDrawingAutogenMetadata(destProp)) continue;

                                    conflict.Fixed = true;
                                    diffs.XmlChanged = true;
                                }
                            }
                            break;
                        case ConflictType.Modify:
                            {
                                if (!(objConflict.SourceObject is AutogenProperty sourceProp) ||
                                    !(objConflict.TargetObject is AutogenProperty destProp)) continue;

                                // The target object is changed in memory before it is saved. If
                                // the save below returns false, the TargetObject already carries
                                // the source values while the conflict stays unfixed.
                                destProp.Description = sourceProp.Description;
                                destProp.DisplayName = sourceProp.DisplayName;
                                destProp.Increment = sourceProp.Increment;

                                if (destProp.Id > 0) // Project property
                                {
                                    if (!SetProjectAutogenProperty(destProp)) continue;
                                    conflict.Fixed = true;
                                }
                                else // Drawing property
                                {
                                    if (!UpdateProjectDrawingAutogenMetadata(destProp)) continue;
                                    conflict.Fixed = true;
                                    diffs.XmlChanged = true;
                                }
                            }
                            break;
                        case ConflictType.Remove:
                            {
                                if (!(objConflict.TargetObject is AutogenProperty destProp)) continue;
                                // Only project properties are removed, by the conflict name. For a
                                // drawing property, or when the removal returns false, the
                                // conflict is not marked fixed.
                                if (destProp.Id > 0 && // Project property
                                    RemoveProjectAutogenProperty(conflict.Name))
                                {
                                    conflict.Fixed = true;
                                }
                            }
                            break;
                        default:
                            continue;
                    }
                }
            }
        }

        /// <summary>
        /// 比较对比文件与当前工程的文件格式
        /// </summary>
        /// <param name="tempPrj">对比文件的参考工程</param>
        /// <param name="diffs">差异集合</param>
        public virtual void CompareFileFormats(Project tempPrj, ProjectDiffs diffs)
        {
            List<FileNameFormat> sourceFormats = tempPrj.GetFileFormatNames();
            List<FileNameFormat> destFormats = GetFileFormatNames();
            foreach (FileNameFormat sourceFormat in sourceFormats)
            {
                // Formats are matched by Name, ignoring case under the current culture. A match
                // becomes a Modify when Type, Length, Delimiter or NameType differ.
                FileNameFormat destFormat = destFormats.FirstOrDefault(x => (0 == string.Compare(x.Name, sourceFormat.Name, StringComparison.CurrentCultureIgnoreCase)));

                if (destFormat == null)
                {
                    diffs.FileFormatConflicts.Add(
                        new ObjectConflict()
                        {
                            Name = sourceFormat.Name,
                            Type = ConflictType.Add,
                            Category = ConflictCategory.FileFormat,
                            SourceObject = sourceFormat
                        });
                }
                else if (sourceFormat.Type != destFormat.Type ||
                         sourceFormat.Length != destFormat.Length ||
                         sourceFormat.Delimiter != destFormat.Delimiter ||
                         sourceFormat.NameType != destFormat.NameType)
                {
                    diffs.FileFormatConflicts.Add(
                        new ObjectConflict()
                        {
                            Name = sourceFormat.Name,
                            Type = ConflictType.Modify,
                            Category = ConflictCategory.FileFormat,
                            SourceObject = sourceFormat,
                            TargetObject = destFormat
                        });
                }
            }
            // This removal pass does not consult diffs.IgnoreDeleted, so target-only formats are
            // always recorded as Remove conflicts.
            foreach (FileNameFormat destFormat in destFormats)
            {
                FileNameFormat sourceFormat = sourceFormats.FirstOrDefault(x => (string.Compare(x.Name, destFormat.Name, StringComparison.CurrentCultureIgnoreCase) == 0));

                if (sourceFormat == null)
                {
                    diffs.FileFormatConflicts.Add(
                        new ObjectConflict()
                        {
                            Name = destFormat.Name,
                            Type = ConflictType.Remove,
                            Category = ConflictCategory.FileFormat,
                            TargetObject = destFormat
                        });
                }
            }
        }

        /// <summary>
        /// 将比较好的文件格式合并到当前工程
        /// </summary>
        /// <param name="tempPrj">比较文件中的参考工程</param>
        /// <param name="diffs">差异集合</param>
        public virtual void MergeFileFormats(Project tempPrj, ProjectDiffs diffs)
        {
            if (!SomethingSelected(diffs.FileFormatConflicts)) return;
            diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_CATEGORY_FILEFORMATS, 2);
            if (diffs.FileFormatConflicts.Count == 0) return;
            // Both format lists are read fresh here. Conflicts are resolved by looking up their
            // name in these lists, not through their SourceObject or TargetObject.
            var sourceFormats = tempPrj.GetFileFormatNames();
            var destFormats = GetFileFormatNames();

            // When every conflict is unfixed and selected, the target list is rebuilt. All
            // existing formats are removed and every source format is added, including formats
            // that matched exactly and had no conflict. For example, three selected, unfixed
            // conflicts replace the whole list, but if one of them is deselected the per-conflict
            // path below runs instead. The earlier count check keeps an empty list from reaching
            // here, where All would be true.
            if (diffs.FileFormatConflicts.All(x => !x.Fixed && x.Selected))
            {
                RemoveAllFileFormatNames();
                sourceFormats.ForEach(x => AddFileFormatEntry(x));
                diffs.FileFormatConflicts.ForEach(x =>
                {
                    diffs.WriteToLog(x, 3);
                    x.Fixed = true;
                });
                return;
            }
            foreach (var conflict in diffs.FileFormatConflicts)
            {
                if (conflict.Fixed || !conflict.Selected) continue;
                using (diffs.NewLogger(conflict, 3))
                {
                    // There is no default case, so a conflict of any other type is only logged and
                    // stays unfixed.
                    switch (conflict.Type)
                    {
                        case ConflictType.Add:
                            {
                                var sourceFormat = sourceFormats.FirstOrDefault(x => (0 == string.Compare(x.Name, conflict.Name, StringComparison.CurrentCultureIgnoreCase)));

                                // If the named format is no longer in the reference project, the
                                // conflict is skipped and stays unfixed.
                                if (sourceFormat == null) continue;

                                AddFileFormatEntry(sourceFormat);

                                conflict.Fixed = true;
                            }
                            break;
                        case ConflictType.Modify:
                            {
                                var sourceFormat = sourceFormats.FirstOrDefault(x => (0 == string.Compare(x.Name, conflict.Name, StringComparison.CurrentCultureIgnoreCase)));

                                if (sourceFormat == null) continue;

                                var destFormat = destFormats.FirstOrDefault(x => (0 == string.Compare(x.Name, conflict.Name, StringComparison.CurrentCultureIgnoreCase)));

                                // The matching target format is updated field by field and written
                                // back with UpdateFileFormatEntry. If it has vanished from the
                                // target, the conflict stays unfixed.
                                if (destFormat != null)
                                {
                                    destFormat.Type = sourceFormat.Type;
                                    destFormat.Length = sourceFormat.Length;
                                    destFormat.Delimiter = sourceFormat.Delimiter;
                                    destFormat.NameType = sourceFormat.NameType;
                                    UpdateFileFormatEntry(destFormat);
                                    conflict.Fixed = true;
                                }
                            }
                            break;
                        case ConflictType.Remove:
                            {
                                // Removal looks the format up by the conflict name in the freshly
                                // read target list.
                                var destFormat = destFormats.FirstOrDefault(x => (0 == string.Compare(x.Name, conflict.Name, StringComparison.CurrentCultureIgnoreCase)));

                                if (destFormat != null)
                                {
                                    RemoveFileFormatEntry(destFormat);
                                    conflict.Fixed = true;
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// 比较对比文件与当前工程的项目分类
        /// </summary>
        /// <param name="tempPrj">对比文件的参考工程</param>
        /// <param name="diffs">差异集合</param>
        public virtual void CompareProjectCategories(Project tempPrj, ProjectDiffs diffs)
        {
            List<ProjectCategory> sourceCats = tempPrj.GetProjectCategoryMetadata();
            List<ProjectCategory> destCats = GetProjectCategoryMetadata();
            foreach (ProjectCategory sourceCat in sourceCats)
            {
                // Categories are matched by name, ignoring case. Each category's property list is
                // fetched from the project it belongs to.
                List<ProjectProperty> sourceProps = tempPrj.GetProjectPropertyMetadata(sourceCat.Name);
                ProjectCategory destCat = destCats.FirstOrDefault(x => (0 == string.Compare(x.Name, sourceCat.Name, StringComparison.CurrentCultureIgnoreCase)));

                if (destCat == null)
                {
                    Dictionary<string, Conflict> childConflicts = new Dictionary<string, Conflict>();
                    // Property child conflicts carry no Category value, unlike the parent
                    // conflict.
                    sourceProps.ForEach(x => childConflicts[x.Name] = new ObjectConflict() { Name = x.Name, SourceObject = x, Type = ConflictType.Add });
                    diffs.ProjectCategoryConflicts.Add(
                        new ObjectConflict()
                        {
                            Name = sourceCat.Name,
                            SourceObject = sourceCat,
                            Type = ConflictType.Add,
                            ChildConflicts = childConflicts,
                            Category = ConflictCategory.ProjectCategory
                        });
                }
                else
                {
                    List<ProjectProperty> destProps = GetProjectPropertyMetadata(destCat.Name);
                    Dictionary<string, Conflict> childConflicts = new Dictionary<string, Conflict>();
                    foreach (ProjectProperty sourceProp in sourceProps)
                    {
                        ProjectProperty destProp = destProps.FirstOrDefault(x => (0 == string.Compare(x.Name, sourceProp.Name, StringComparison.CurrentCultureIgnoreCase)));

                        if (destProp == null)
                        {
                            childConflicts[sourceProp.Name] = new ObjectConflict() { Name = sourceProp.Name, SourceObject = sourceProp, Type = ConflictType.Add };
                        }
                        else if (0 != string.Compare(sourceProp.DisplayName, destProp.DisplayName) ||
                                 0 != string.Compare(sourceProp.Description, destProp.Description))
                        {
                            // Properties matched by name differ when DisplayName or Description
                            // compare unequal under string.Compare's default, which is
                            // culture-sensitive and case-sensitive, so a change of letter case
                            // alone counts.
                            childConflicts[sourceProp.Name] = new ObjectConflict() { Name = sourceProp.Name, SourceObject = sourceProp, TargetObject = destProp, Type = ConflictType.Modify };
                        }
                    }
                    if (!diffs.IgnoreDeleted)
                    {
                        foreach (ProjectProperty destProp in destProps)
                        {
                            ProjectProperty sourceProp = sourceProps.FirstOrDefault(x => (0 == string.Compare(x.Name, destProp.Name, StringComparison.CurrentCultureIgnoreCase)));

                            if (sourceProp == null)
                            {
                                // Target-only properties become Remove children only when deleted
                                // items are not ignored.
                                childConflicts[destProp.Name] = new ObjectConflict() { Name = destProp.Name, TargetObject = destProp, Type = ConflictType.Remove };
                            }
                        }
                    }
                    // A Modify parent is recorded if any child differs, or if only the category
                    // DisplayName differs under the same case-sensitive comparison.
                    if (childConflicts.Count > 0 || 0 != string.Compare(sourceCat.DisplayName, destCat.DisplayName))
                    {
                        diffs.ProjectCategoryConflicts.Add(
                            new ObjectConflict()
                            {
                                Name = sourceCat.Name,
                                SourceObject = sourceCat,
                                TargetObject = destCat,
                                Type = ConflictType.Modify,
                                ChildConflicts = childConflicts,
                                Category = ConflictCategory.ProjectCategory
                            });
                    }
                }
            }
            if (diffs.IgnoreDeleted) return;
            foreach (ProjectCategory destCat in destCats)
            {
                ProjectCategory sourceCat = sourceCats.FirstOrDefault(x => (0 == string.Compare(x.Name, destCat.Name, StringComparison.CurrentCultureIgnoreCase)));

                // Categories present only in this project become Remove conflicts that carry just
                // TargetObject.
                if (sourceCat == null)
                {
                    diffs.ProjectCategoryConflicts.Add(
                        new ObjectConflict()
                        {
                            Name = destCat.Name,
                            TargetObject = destCat,
                            Type = ConflictType.Remove,
                            Category = ConflictCategory.ProjectCategory
                        });
                }
            }
        }

        /// <summary>
        /// 将比较好的项目分类合并到当前工程
        /// </summary>
        /// <param name="tempPrj">比较文件中的参考工程</param>
        /// <param name="diffs">差异集合</param>
        public virtual void MergeProjectCategories(Project tempPrj, ProjectDiffs diffs)
        {
            if (!SomethingSelected(diffs.ProjectCategoryConflicts)) return;
            diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_CATEGORY_PROJECTCATEGORIES, 2);
            foreach (Conflict conflict in diffs.ProjectCategoryConflicts)
            {
                if (conflict.Fixed || !conflict.Selected) continue;
                var objConflict = conflict as ObjectConflict;
                // Fixed, unselected and non-ObjectConflict entries are skipped. Every continue in
                // the switch below moves to the next conflict and leaves the current one unfixed.
                if (objConflict == null) continue;

                ProjectCategory sourceCat = objConflict.SourceObject as ProjectCategory;
                ProjectCategory destCat = objConflict.TargetObject as ProjectCategory;

                diffs.WriteToLog(conflict, 3);

                switch (conflict.Type)
                {
                    case ConflictType.Add:
                    {
                        if (sourceCat == null) continue;

                        bool bItemAllFixed = true;

                        // The category itself must be added first. If AddProjectCategory returns
                        // false, none of its properties are tried and the parent stays unfixed.
                        if (AddProjectCategory(sourceCat))
                        {
                            // 然后填加所有子项
                            foreach (var child in conflict.ChildConflicts)
                            {
                                var childConflict = child.Value as ObjectConflict;

                                if (childConflict == null || childConflict.Fixed) continue;
                                if (!childConflict.Selected)
                                {
                                    bItemAllFixed = false;
                                    continue;
                                }

                                using (diffs.NewLogger(childConflict, 4))
                                {
                                    // A child whose SourceObject is not a ProjectProperty is
                                    // skipped without clearing bItemAllFixed, so it does not stop
                                    // the category from being marked fixed.
                                    if (!(childConflict.SourceObject is ProjectProperty sourceProp))
                                        continue;

                                    if (AddProjectProperty(sourceProp))
                                        childConflict.Fixed = true;
                                    else
                                        bItemAllFixed = false;
                                }
                            }
                        }
                        else bItemAllFixed = false;

                        if (!bItemAllFixed) continue;
                        conflict.Fixed = true;
                    }
                    break;
                    case ConflictType.Modify:
                    {
                        if (sourceCat == null || destCat == null) continue;

                        bool bItemAllFixed = true;

                        // A DisplayName difference is written with UpdateProjectCategory from the
                        // source category. A failure blocks the parent, but the children are still
                        // processed.
                        if (0 != string.Compare(sourceCat.DisplayName, destCat.DisplayName) && !UpdateProjectCategory(sourceCat))
                            bItemAllFixed = false;

                        foreach (var child in conflict.ChildConflicts)
                        {
                            var childConflict = child.Value as ObjectConflict;

                            if (childConflict == null || childConflict.Fixed) continue;
                            if (!childConflict.Selected)
                            {
                                bItemAllFixed = false;
                                continue;
                            }

                            ProjectProperty sourceProp = childConflict.SourceObject as ProjectProperty;
                            ProjectProperty destProp = childConflict.TargetObject as ProjectProperty;

                            using (diffs.NewLogger(childConflict, 4))
                            {
                                // As in the picklist merge, a successful case ends with continue,
                                // while a failed case breaks to the bItemAllFixed = false line
                                // below. Unknown types continue without blocking the parent.
                                switch (childConflict.Type)
                                {
                                    case ConflictType.Add:
                                        if (sourceProp != null && AddProjectProperty(sourceProp))
                                        {
                                            childConflict.Fixed = true;
                                            continue;
                                        }

                                        break;
                                    case ConflictType.Modify:
                                        // The update is driven by sourceProp alone; destProp only
                                        // has to be present.
                                        if (sourceProp != null && destProp != null && UpdateProjectProperty(sourceProp))
                                        {
                                            childConflict.Fixed = true;
                                            continue;
                                        }

                                        break;
                                    case ConflictType.Remove:
                                        if (destProp != null && RemoveProjectProperty(destProp))
                                        {
                                            childConflict.Fixed = true;
                                            continue;
                                        }

                                        break;

                                    default:
                                        continue;
                                }
                            }

                            bItemAllFixed = false;
                        }

                        if (!bItemAllFixed) continue;
                        conflict.Fixed = true;
                    }
                    break;
                    case ConflictType.Remove:
                        // A category Remove is fixed only when RemoveProjectCategory reports
                        // success. Unlike picklist removal, no name lookup comes first.
                        if (destCat != null && RemoveProjectCategory(destCat)) conflict.Fixed = true;
                        break;
                }
            }
        }
    }
}
