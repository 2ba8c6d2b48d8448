/*
 * Compares and merges table schema metadata between a temporary project and this project.
 * CompareTables uses a sync agent from PrepareSync to collect metadata conflicts and builds them
 * into a tree of table, column and attribute conflicts in ProjectDiffs. It then removes entries
 * that carry no change and marks fatal errors for duplicated inherited columns, incompatible
 * column types and differing base-table chains. MergeTables must run after CompareTables has
 * filled diffs. It walks the same tree, logs entries that are Selected and not Fixed, and writes
 * changed display names into the string table. It then hands their underlying conflicts to a new
 * agent to synchronize and invalidates the attribute caches of the affected tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Xml;
using System.Xml.Serialization;
using System.Collections;
using System.Windows.Forms;

using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.PnPObjects;

using Autodesk.ProcessPower.Common;

using Autodesk.ProcessPower.DataObjects.Synchronization;

namespace Autodesk.ProcessPower.ProjectManager
{
	public abstract partial class Project : XmlDocument
	{
        /// <summary>
        /// Collects the cached and deleted row ids of every named table that exists in db and
        /// accepts them in one call; names not found in db are skipped, and a name listed twice
        /// adds its ids again.
        /// </summary>
        public void AcceptTableChanges(PnPDatabase db, string[] tabnames)
        {
            PnPRowIdArray affectedIds = new PnPRowIdArray();
            foreach (string tabname in tabnames)
            {
                if (db.Tables.Contains(tabname))
                {
                    // Both id sets can be null, so each is checked before its ids are appended to
                    // the combined array.
                    PnPRowIdArray rowIds = db.Tables[tabname].SelectCachedIds();
                    if (rowIds != null)
                    {
                        rowIds.ToList().ForEach(x => affectedIds.AddLast(x));
                    }

                    rowIds = db.Tables[tabname].SelectDeletedRowIds();
                    if (rowIds != null)
                    {
                        rowIds.ToList().ForEach(x => affectedIds.AddLast(x));
                    }
                }
            }
            // Called once even when no listed table exists, in which case the combined array is
            // empty.
            db.AcceptChanges(affectedIds);
        }

        /// <summary>
        /// Fills diffs.TableConflicts and diffs.RelationshipConflicts from the metadata conflicts
        /// between tempPrj and this project, then prunes and validates them. Values described as
        /// new are read from tempPrj's database and old values from this project's database.
        /// </summary>
        public virtual void CompareTables(Project tempPrj,
			ProjectDiffs diffs)
		{
			// tempDb is the incoming side and prjDb the receiving side; every NewValue below comes
			// from tempDb and every OldValue from prjDb.
			PnPDatabase tempDb = tempPrj.DataLinksManager.GetPnPDatabase();
			PnPDatabase prjDb = DataLinksManager.GetPnPDatabase();

			// CollectConflicts must run before agent.Conflicts is read, because it is what fills
			// the metadata conflict list walked by index below.
			PnPSyncAgentTable agent = PrepareSync(tempPrj);
			agent.CollectConflicts();

			PnPSyncConflicts conflicts = agent.Conflicts;

			int count = conflicts.MetadataConflictsCount;
			for (int i = 0; i < count; i ++)
			{
				PnPSyncMetadataConflict conflict = conflicts.GetMetadataConflict(i);

				if ((String.Compare(conflict.TableName, PROJECTTABLE, StringComparison.OrdinalIgnoreCase) == 0) ||
					(String.Compare(conflict.TableName, DRAWINGSTABLE, StringComparison.OrdinalIgnoreCase) == 0))
				{
					// We do not want to touch those conflicts!!! -- this is unexpected exception, very bad,
					// that is why it we ignore it here.
					continue;
				}

				PnPSyncMetadataConflictType type = conflict.Type;

				if (type == PnPSyncMetadataConflictType.ComparisonRowsConflict)
				{
					// Ignore this kind of conflict...
					continue;
				}
				else if (type == PnPSyncMetadataConflictType.RelationshipAdded)
				{
					// Relationship conflicts skip the table tree entirely and are stored flat,
					// keyed by table name.
					Conflict newTableConflict = new Conflict();
					newTableConflict.BaseConflict = conflict;

					newTableConflict.Name = conflict.TableName;
					newTableConflict.Type = ConflictType.Add;
					newTableConflict.Category = ConflictCategory.Table;

                    // To avoid duplicates...
                    diffs.RelationshipConflicts[conflict.TableName] = newTableConflict;
					continue;
				}
                else if (type == PnPSyncMetadataConflictType.RelationshipRemoved)
                {
                    // With IgnoreDeleted set, removed relationships are not recorded at all rather
                    // than pruned later.
                    if (diffs.IgnoreDeleted)
                    {
                        continue;
                    }

                    Conflict newTableConflict = new Conflict();
                    newTableConflict.BaseConflict = conflict;

                    newTableConflict.Name = conflict.TableName;
                    newTableConflict.Type = ConflictType.Remove;
                    newTableConflict.Category = ConflictCategory.Table;

                    diffs.RelationshipConflicts[conflict.TableName] = newTableConflict;
                    continue;
                }

                // Several metadata conflicts can refer to one table, so an existing TableConflict
                // is reused and the new details are added to it.
                TableConflict tableConflict = null;
                Conflict tempConflict;

                if (diffs.TableConflicts.TryGetValue(conflict.TableName, out tempConflict))
                {
                    tableConflict = tempConflict as TableConflict;
                }
                else
                {
                    // A new table entry starts as Modify; only TableAdded or TableRemoved later
                    // changes its Type and sets its BaseConflict, so Modify entries keep a null
                    // BaseConflict.
                    tableConflict = new TableConflict();
                    tableConflict.Type = ConflictType.Modify;
                    tableConflict.Category = ConflictCategory.Table;

                    diffs.TableConflicts[conflict.TableName] = tableConflict;
                }

                tableConflict.Name = conflict.TableName;

				AttributeConflict attrConflict;
				ColumnConflict columnConflict;

				switch (type)
				{
				case PnPSyncMetadataConflictType.TableAdded:
					tableConflict.Type = ConflictType.Add;
					tableConflict.BaseConflict = conflict;
					break;
				case PnPSyncMetadataConflictType.TableRemoved:
					tableConflict.Type = ConflictType.Remove;
					tableConflict.BaseConflict = conflict;
					break;
				case PnPSyncMetadataConflictType.TableAttributeAdded:
				case PnPSyncMetadataConflictType.TableAttributeRemoved:
				case PnPSyncMetadataConflictType.TableAttributeChanged:
					// Table attribute conflicts go into a list rather than a dictionary, so each
					// metadata conflict adds its own entry.
					attrConflict = new AttributeConflict();
					attrConflict.Name = conflict.AttributeName;
					attrConflict.BaseConflict = conflict;
					attrConflict.Category = ConflictCategory.Table;
					
					tableConflict.AttributeConflicts.Add(attrConflict);

					switch (conflict.Type)
					{
					case PnPSyncMetadataConflictType.TableAttributeAdded:
						attrConflict.Type = ConflictType.Add;
						// Any failure while reading the attribute leaves NewValue unset; the
						// attribute conflict is still recorded because it was added to the list
						// above.
						try
						{
							PnPTable tab = tempDb.Tables[conflict.TableName];
						    attrConflict.NewValue = tab.GetTableAttributeValueLocal(conflict.AttributeName);
						}
						catch
						{
						}
						break;
					// A removed table attribute records no values.
					case PnPSyncMetadataConflictType.TableAttributeRemoved:
						attrConflict.Type = ConflictType.Remove;
						break;
					case PnPSyncMetadataConflictType.TableAttributeChanged:
						attrConflict.Type = ConflictType.Modify;
						// If the lookup in either database fails, the values read so far are kept
						// and the rest stay unset.
						try 
						{
							PnPTable tab = tempDb.Tables[conflict.TableName];
                            attrConflict.NewValue = tab.GetTableAttributeValueLocal(conflict.AttributeName);
                            tab = prjDb.Tables[conflict.TableName];
                            attrConflict.OldValue = tab.GetTableAttributeValueLocal(conflict.AttributeName);
                        }
						catch
						{
						}
						break;
					default:
						break;
					}

					break;
				default:
					// For columns.
					columnConflict = null;

                    if (!tableConflict.ColumnConflicts.TryGetValue(conflict.ColumnName,
                        out columnConflict))
                    {
                        columnConflict = new ColumnConflict();
                        columnConflict.Type = ConflictType.Modify;
                        columnConflict.Category = ConflictCategory.Table;

                        tableConflict.ColumnConflicts[conflict.ColumnName] = columnConflict;
                    }

                    columnConflict.Name = conflict.ColumnName;

					switch (conflict.Type)
					{
					case PnPSyncMetadataConflictType.ColumnAdded:
						columnConflict.Type = ConflictType.Add;
						columnConflict.BaseConflict = conflict;
						break;
					case PnPSyncMetadataConflictType.ColumnRemoved:
						columnConflict.BaseConflict = conflict;
						columnConflict.Type = ConflictType.Remove;
						break;
					// A type change is recorded only when the column is an expression column in
					// both databases, as an attribute named TYPE holding both expressions; for any
					// other column the entry keeps no attributes and is pruned after the loop.
					case PnPSyncMetadataConflictType.ColumnTypeChanged:
						try
						{
							PnPTable db = tempDb.Tables[conflict.TableName];
							PnPTable prjTab = prjDb.Tables[conflict.TableName];
							PnPColumn newColumn = db.Columns[conflict.ColumnName];
                            PnPColumn oldColumn = prjTab.Columns[conflict.ColumnName];
                            if (newColumn.IsExpression &&
                                oldColumn.IsExpression)
                            { // We do not track type change for other columns.
                                attrConflict = new AttributeConflict();
                                attrConflict.IsExpression = true;
                                attrConflict.Type = ConflictType.Modify;
                                attrConflict.Name = "TYPE";
                                attrConflict.BaseConflict = conflict;
                                attrConflict.Category = ConflictCategory.Table;
						
						        attrConflict.NewValue = newColumn.Expression;
						        attrConflict.OldValue = oldColumn.Expression;
						        columnConflict.AttributeConflicts.Add(attrConflict);
						    }
						}
						catch
						{
						}
						break;
					default:
                        // Ignore read only attributes.
                        attrConflict = new AttributeConflict();
                        attrConflict.Name = conflict.AttributeName;
                        attrConflict.BaseConflict = conflict;
                        attrConflict.Category = ConflictCategory.Table;

                        bool ok = true;

						switch (conflict.Type)
						{
						case PnPSyncMetadataConflictType.ColumnAttributeAdded:
						    attrConflict.Type = ConflictType.Add;
						    try
						    {
						    
						        PnPTable db = tempDb.Tables[conflict.TableName];
						        attrConflict.NewValue = db.GetColumnAttribute(conflict.ColumnName, 
							        conflict.AttributeName);

                                // A new value that is empty, "false" for one of the listed flag
                                // attributes, or "true" for ISREMOVABLE is dropped when the column
                                // is in the source table's Columns; for example ISHIDDEN added as
                                // "false" on such a column is not recorded.
                                if ( String.IsNullOrEmpty(attrConflict.NewValue) ||
                                    ( (String.Compare(attrConflict.NewValue, "false", true) == 0) &&
                                    ( (String.Compare(conflict.AttributeName, "ISREADONLY", true) == 0) ||
                                      (String.Compare(conflict.AttributeName, "ISHIDDEN", true) == 0)   ||
                                      (String.Compare(conflict.AttributeName, "isHiddenInAreaView", true) == 0) ||
                                      (String.Compare(conflict.AttributeName, "isNewCreation", true) == 0) ||
                                      (String.Compare(conflict.AttributeName, "ISGEOMETRY", true) == 0) ) ) ||
                                    ( (String.Compare(attrConflict.NewValue, "true", true) == 0) &&
                                      (String.Compare(conflict.AttributeName, "ISREMOVABLE", true) == 0) )
                                )
                                {
                                    if (db.Columns.Contains(conflict.ColumnName))
                                    {
                                        ok = false;
                                    }
                                }
						    }
						    catch
						    {
						    }
						    break;
						case PnPSyncMetadataConflictType.ColumnAttributeRemoved:
						    attrConflict.Type = ConflictType.Remove;
						    try
						    {
						    
						        // A removed attribute is read from this project's table and passes
						        // through the same filter, using the old value.
						        PnPTable db = prjDb.Tables[conflict.TableName];
						        attrConflict.OldValue = db.GetColumnAttribute(conflict.ColumnName, 
							        conflict.AttributeName);

                                if (String.IsNullOrEmpty(attrConflict.OldValue ) ||
                                    ( (String.Compare(attrConflict.OldValue, "false", true) == 0) &&
                                    ( (String.Compare(conflict.AttributeName, "ISREADONLY", true) == 0) ||
                                      (String.Compare(conflict.AttributeName, "ISHIDDEN", true) == 0)    ||
                                      (String.Compare(conflict.AttributeName, "isHiddenInAreaView", true) == 0) ||
                                      (String.Compare(conflict.AttributeName, "isNewCreation", true) == 0) ||
                                      (String.Compare(conflict.AttributeName, "ISGEOMETRY", true) == 0) ) ) ||
                                    ( (String.Compare(attrConflict.OldValue, "true", true) == 0) &&
                                      (String.Compare(conflict.AttributeName, "ISREMOVABLE", true) == 0) )
                                )
                                {
                                    if (db.Columns.Contains(conflict.ColumnName))
                                    {
                                        ok = false;
                                    }
                                }
						    }
						    catch
						    {
						    }
						    break;
						case PnPSyncMetadataConflictType.ColumnAttributeChanged:
						    // Changed attributes are never filtered, and Type is set after the
						    // try, so it is Modify even if a lookup fails.
						    try
						    {
						        PnPTable db = tempDb.Tables[conflict.TableName];
						        attrConflict.NewValue = db.GetColumnAttribute(conflict.ColumnName, 
							        conflict.AttributeName);

						        db = prjDb.Tables[conflict.TableName];
						        attrConflict.OldValue = db.GetColumnAttribute(conflict.ColumnName, 
							        conflict.AttributeName);
						    }
						    catch
						    {
						    }
						    attrConflict.Type = ConflictType.Modify;
						    break;
						// Any other conflict type adds no attribute; the column entry created
						// above then stays empty unless something else fills it.
						default:
                            ok = false;
							break;
						}

						if (ok)
						{
						    columnConflict.AttributeConflicts.Add(attrConflict);
						}
						break;
					}
					break;
				}
			}

            // Remove modified tables without changes... 
            foreach (Conflict tableConflict in diffs.TableConflicts.Values)
            {
                TableConflict tbl = tableConflict as TableConflict;
                if (tbl != null)
                {
                    tbl.ColumnConflicts.Where(x => 
                        ( x.Value.Type == ConflictType.Modify &&
                          x.Value.AttributeConflicts.Count == 0 ) ).Select(y => y.Key).ToList().ForEach(x =>
                        {
                            tbl.ColumnConflicts.Remove(x);
                        });
                }
            }

            // With IgnoreDeleted, removed tables are dropped, then removed columns inside the
            // remaining tables; table attribute Remove entries stay.
            if (diffs.IgnoreDeleted)
            {
                // Remove tables that will be deleted and... columns...
                diffs.TableConflicts.Where(x => x.Value.Type == ConflictType.Remove ).Select(y => y.Key).ToList().
                    ForEach(x =>
                    {
                        diffs.TableConflicts.Remove(x);
                    });

                foreach (KeyValuePair<string, Conflict> pair in diffs.TableConflicts)
                {
                    TableConflict tbl = pair.Value as TableConflict;
                    if (tbl != null)
                    {
                        tbl.ColumnConflicts.Where(x => 
                            x.Value.Type == ConflictType.Remove ).Select(y =>
                            y.Key).ToList().ForEach(x =>
                            {
                                tbl.ColumnConflicts.Remove(x);
                            });
                    }
                }
            }

            // Remove modified tables without changes... 
            diffs.TableConflicts.Where(x => 
                ( x.Value.Type == ConflictType.Modify &&
                  ((TableConflict)x.Value).AttributeConflicts.Count == 0 &&
                  ((TableConflict)x.Value).ColumnConflicts.Count == 0 ) ).Select(y => y.Key).ToList().ForEach(x =>
            {
                diffs.TableConflicts.Remove(x);
            });
            
            // At last, take care of column conflicts to handle conflicts better and 
            // clearer to the user.
            foreach (Conflict tableConflict in diffs.TableConflicts.Values)
            {
                TableConflict tbl = tableConflict as TableConflict;
                ConflictType type = tbl.Type;
                switch (type)
                {
                // For a new table, the base chain in tempDb is walked up to the first ancestor
                // that also exists in prjDb; t2 is left on that ancestor and t3 is its counterpart
                // in prjDb.
                case ConflictType.Add:
                    // new table...
                    if (tempDb.Tables.Contains(tbl.Name))
                    {
                        PnPTable t1 = tempDb.Tables[tbl.Name];
                        PnPTable t2 = t1.BaseTable;
                        PnPTable t3 = null;

                        while (t2 != null)
                        {
                            if (prjDb.Tables.Contains(t2.Name))
                            {
                                t3 = prjDb.Tables[t2.Name];
                                break;
                            }
                            t2 = t2.BaseTable;
                        }

                        if (t3 != null)
                        {
                            // Each column of the new table is looked up in t3 and its bases; for
                            // example, if new table X derives from A and this project's A or one
                            // of A's bases already has column C, then C is Fatal and listed in
                            // BaseConflict.IgnoreColumns, which TableAdded set earlier.
                            foreach (PnPColumn column in t1.Columns)
                            {
                                PnPTable t4 = t3;
                                while (t4 != null)
                                {
                                    if (t4.Columns.Contains(column.Name))
                                    {
                                        tbl.HasErrors = true;
                                        tbl.BaseConflict.IgnoreColumns.Add(column.Name);

                                        ColumnConflict cursor = null;
                                        if (tbl.ColumnConflicts.ContainsKey(column.Name))
                                        {
                                            cursor = tbl.ColumnConflicts[column.Name];
                                            cursor.Type = ConflictType.Fatal;
                                        }
                                        else
                                        {
                                            cursor = new ColumnConflict()
                                            {
                                                Name = column.Name,
                                                Type = ConflictType.Fatal
                                            };
                                            tbl.ColumnConflicts[column.Name] = cursor;
                                        }

                                        cursor.Error = 
                                            MakeError(diffs.PartName, 
                                                      tempPrj.OwnerPlantProject, 
                                                      OwnerPlantProject, 
                                                      tbl.Name,
                                                      t4.Name, column.Name);
                                        // Only the first ancestor holding the column produces the
                                        // error.
                                        break;
                                    }
                                    t4 = t4.BaseTable;
                                }
                            }

                            // Compare parents...
                            while (t2 != null && t3 != null)
                            {
                                if (String.Compare(t2.BaseTableName, t3.BaseTableName, true) != 0)
                                {
                                    tbl.HasErrors = true;
                                    tbl.Error = MakeBaseTablesError(diffs.PartName,
                                        tbl.Name,
                                        tempPrj.OwnerPlantProject,
                                        OwnerPlantProject,
                                        t2.BaseTableName,
                                        t3.BaseTableName);
                                    break;
                                }

                                t2 = t2.BaseTable;
                                t3 = t3.BaseTable;
                            }
                        }
                    }
                    break;
                // For a modified table, new columns are checked against this project's ancestors
                // and descendants, and type changes against the column's current .NET type.
                case ConflictType.Modify:
                    // check for added columns...
                    if (prjDb.Tables.Contains(tbl.Name))
                    {
                        // t2 starts at the parent, so the table's own columns are not part of the
                        // ancestor check.
                        PnPTable t1 = prjDb.Tables[tbl.Name];
                        PnPTable t2 = t1.BaseTable;
                        Dictionary<string, PnPTable> derivedTables = 
                            AllDerivedTables(prjDb, t1);

                        foreach (ColumnConflict conflict in tbl.ColumnConflicts.Values)
                        {
                            switch (conflict.Type)
                            {
                            case ConflictType.Add:
                                PnPTable t3;
                                // An added column that already exists in any ancestor becomes
                                // Fatal, and the descendant check below is then skipped.
                                for (t3 = t2; t3 != null; t3 = t3.BaseTable)
                                {
                                    if (t3.Columns.Contains(conflict.Name))
                                    {
                                        tbl.HasErrors = true;
                                        conflict.Type = ConflictType.Fatal;
                                        conflict.Error = MakeError(diffs.PartName, 
                                            tempPrj.OwnerPlantProject, 
                                            OwnerPlantProject, 
                                            tbl.Name,
                                            t3.Name, conflict.Name);
                                        break;
                                    }
                                }

                                if (conflict.Type != ConflictType.Fatal)
                                {
                                    // derivedTables holds every descendant in prjDb, so an added
                                    // column that any of them already defines is also Fatal.
                                    foreach (PnPTable tField in derivedTables.Values)
                                    {
                                        if (tField.Columns.Contains(conflict.Name))
                                        {
                                            tbl.HasErrors = true;
                                            conflict.Type = ConflictType.Fatal;
                                            conflict.Error = MakeError(diffs.PartName, 
                                                tempPrj.OwnerPlantProject, 
                                                OwnerPlantProject, 
                                                tbl.Name,
                                                tField.Name, conflict.Name);
                                            break;
                                        }
                                    }
                                }

                                break;

                            case ConflictType.Modify:
                                // Only the attribute named CL_TYPE, matched case-insensitively, is
                                // checked, and only when it is an Add or Modify with a non-empty
                                // new value for a column the table currently has.
                                AttributeConflict typeConflict = 
                                    conflict.AttributeConflicts.FirstOrDefault(x => 
                                    String.Compare(x.Name ,CL_TYPE, true) == 0);
                                if (typeConflict != null)
                                {
                                    if ( typeConflict.Type == ConflictType.Add ||
                                         typeConflict.Type == ConflictType.Modify )
                                    {
                                        if ( !String.IsNullOrEmpty(typeConflict.NewValue) && t1.AllColumns.Contains(conflict.Name))
                                        {
                                            string sourceType = typeConflict.NewValue;
                                            Type targetType = t1.AllColumns[conflict.Name].ColumnType;

                                            bool error = false;

                                            // The incoming type name is matched against the
                                            // column's current .NET type: string and pick list
                                            // need String, double and number-unit need double or
                                            // float, unit enum and int need a 16- or 32-bit
                                            // integer, boolean needs bool; an unrecognised name
                                            // never raises an error.
                                            if (String.Compare(sourceType, "PnPStringType", true) == 0 ||
                                                String.Compare(sourceType, "PnPPickListType", true) == 0)
                                            {
                                                if (targetType != typeof(String))
                                                {
                                                    error = true;

                                                    // Mark pick list name as fatal as well...
                                                    AttributeConflict plName = 
                                                        conflict.AttributeConflicts.FirstOrDefault(x =>
                                                        String.Compare(x.Name, "PICKLISTNAME", true) == 0);
                                                    // For example, if a pick list column whose current
                                                    // type is double is changed to a string type, the
                                                    // PICKLISTNAME attribute conflict is marked Fatal
                                                    // with the same type error.
                                                    if (plName != null)
                                                    {
                                                        plName.Type = ConflictType.Fatal;
                                                        plName.Error = MakeTypeError(diffs.PartName,
                                                            OwnerPlantProject,
                                                            conflict.Name,
                                                            tbl.Name,
                                                            sourceType,
                                                            targetType.ToString());
                                                    }
                                                }
                                            }
                                            else if (String.Compare(sourceType, "PnPDoubleType", true) == 0 ||
                                                     String.Compare(sourceType, "PnPNumberUnitType", true) == 0)
                                            {
                                                if (targetType != typeof(double) &&
                                                    targetType != typeof(float))
                                                {
                                                    error = true;
                                                }
                                            }
                                            else if (String.Compare(sourceType, "PnPUnitEnum", true) == 0 ||
                                                        String.Compare(sourceType, "PnPIntType", true) == 0)
                                            {
                                                if (targetType != typeof(short) &&
                                                    targetType != typeof(ushort) &&
                                                    targetType != typeof(int) &&
                                                    targetType != typeof(uint))
                                                {
                                                    error = true;
                                                }
                                            }
                                            else if (String.Compare(sourceType, "PnPBooleanType", true) == 0)
                                            {
                                                if (targetType != typeof(bool))
                                                {
                                                    error = true;
                                                }
                                            }

                                            // For example, source "PnPIntType" against a column
                                            // typed double sets error, so the type attribute
                                            // becomes Fatal and the table is flagged HasErrors.
                                            if (error)
                                            {
                                                tbl.HasErrors = true;
                                                typeConflict.Type = ConflictType.Fatal;
                                                typeConflict.Error = 
                                                    MakeTypeError(diffs.PartName,
                                                                  OwnerPlantProject,
                                                                  conflict.Name,
                                                                  tbl.Name,
                                                                  sourceType,
                                                                  targetType.ToString());
                                            }
                                        }
                                    }
                                }
                                break;
                            }
                        }

                        // The base chains of the incoming and current table are compared in step,
                        // starting at the table itself, and the first differing base table name
                        // sets the table error.
                        if (tempDb.Tables.Contains(tbl.Name))
                        {
                            PnPTable tempTable = tempDb.Tables[tbl.Name];
                            while (tempTable != null && t1 != null)
                            {
                                if (String.Compare(tempTable.BaseTableName, t1.BaseTableName, true) != 0)
                                {
                                    tbl.HasErrors = true;
                                    tbl.Error = MakeBaseTablesError(diffs.PartName,
                                        tbl.Name,
                                        tempPrj.OwnerPlantProject,
                                        OwnerPlantProject,
                                        tempTable.BaseTableName,
                                        t1.BaseTableName);
                                    break;
                                }

                                tempTable = tempTable.BaseTable;
                                t1 = t1.BaseTable;
                            }
                        }
                    }
                    break;
                }
            }
		}

        /// <summary>
        /// Breadth-first walk over DerivedTables returning every descendant found in db by name;
        /// tbl is only returned if a descendant lists it. Names missing from db and their subtrees
        /// are skipped, and the ContainsKey check stops a table reached by two paths from being
        /// queued twice.
        /// </summary>
        internal Dictionary<string, PnPTable> AllDerivedTables(PnPDatabase db,
            PnPTable tbl)
        {
            Dictionary<string, PnPTable> ret = new Dictionary<string,PnPTable>();
            Queue<PnPTable> q = new Queue<PnPTable>();
            q.Enqueue(tbl);

            while (q.Count > 0)
            {
                PnPTable tab = q.Dequeue();
                foreach (string tName in tab.DerivedTables)
                {
                    // Just to skip skeleton...
                    if (!ret.ContainsKey(tName) && db.Tables.Contains(tName))
                    {
                        PnPTable t = db.Tables[tName];
                        q.Enqueue(t);
                        ret[tName] = t;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Builds a duplicated-column error whose message and TableName use the localized name of
        /// the receiving table, while the raw source and target table names are kept separately.
        /// </summary>
        private FatalError MakeError(string partName,
            PlantProject sourcePrj,
            PlantProject targetPrj,
            string sourceTableName,
            string targetTableName,
            string colName)
        {
            string localTableName = LocalTableName(partName, targetPrj, targetTableName);

            FatalError error = new FatalError()
            {
                Type = FatalError.ErrorType.DuplicatedColumn,

                Message = String.Format(LocalResources.IDS_PROJECT_MERGE_COLUMN_ERROR,
                    colName,
                    localTableName),

                ColumnName = colName,
                TableName = localTableName,

                SourceProjectName = sourcePrj.Name,
                TargetProjectName = targetPrj.Name,

                SourceTableName = sourceTableName,
                TargetTableName = targetTableName
            };

            return error;
        }

        /// <summary>
        /// Builds a differing-parent error; a null base table name becomes an empty string in the
        /// message, while SourceTableName and TargetTableName keep the raw values, including null.
        /// </summary>
        private FatalError MakeBaseTablesError(string partName,
            string tableName,
            PlantProject sourcePrj,
            PlantProject targetPrj,
            string sourceTableName,
            string targetTableName)
        {
            // The table's own display name is localized through the source project's string table.
            string localTableName = LocalTableName(partName, sourcePrj, tableName);
            string localSourceBaseTableName = sourceTableName == null ? 
                String.Empty : LocalTableName(partName, sourcePrj, sourceTableName);
            string localTargetBaseTableName = targetTableName == null ? 
                String.Empty : LocalTableName(partName, targetPrj, targetTableName);

            FatalError error = new FatalError()
            {
                Type = FatalError.ErrorType.DifferentParent,

                Message = String.Format(LocalResources.IDS_PROJECT_MERGE_TABLE_ERROR,
                    localTableName,
                    localSourceBaseTableName,
                    localTargetBaseTableName),

                TableName = localTableName,

                SourceProjectName = sourcePrj.Name,
                TargetProjectName = targetPrj.Name,

                SourceTableName = sourceTableName,
                TargetTableName = targetTableName
            };

            return error;
        }

        /// <summary>
        /// Builds an incompatible-type error for the receiving project only, so no source project
        /// name is set.
        /// </summary>
        private FatalError MakeTypeError(string partName,
            PlantProject prj,
            string colName,
            string tableName,
            string sourceType,
            string targetType)
        {
            string localTableName = LocalTableName(partName, prj, tableName);

            FatalError error = new FatalError()
            {
                Type = FatalError.ErrorType.IncompatibleColumnType,

                Message = String.Format(LocalResources.IDS_PROJECT_MERGE_COLUMN_TYPE_ERROR ,
                    sourceType, targetType),

                ColumnName = colName,
                TableName = localTableName,

                TargetProjectName = prj.Name,

                SourceColumnType = sourceType,
                TargetColumnType = targetType
            };

            return error;
        }

        /// <summary>
        /// Returns a display name from the project's string table for PnId and Piping parts, and
        /// the given name unchanged for any other part.
        /// </summary>
        protected String LocalTableName(string partName, PlantProject prj, string name)
        {
            // Obtains a local table name...
            Autodesk.ProcessPower.Common.AppStringTableReader.StringTableType type =
                AppStringTableReader.StringTableType.PnPTables;
            if (String.Compare(partName, "PnId", true) == 0)
            {
                type = AppStringTableReader.StringTableType.PnPTables;
            }
            else if (String.Compare(partName, "Piping", true) == 0)
            {
                type = AppStringTableReader.StringTableType.PnP3dTables;
            }
            else
            {
                return name;
            }

            string locTableName = String.Empty;
            // A failed lookup or an empty result falls back to the raw name, so the result is
            // never empty unless name itself is.
            if (prj.GetStringTableReader().FindLocalizedString(type,
                name, ref locTableName) &&
                !String.IsNullOrEmpty(locTableName))
            {
                return locTableName;
            }
            return name;
        }

        /// <summary>
        /// Applies the selected, unfixed conflicts that CompareTables stored in
        /// diffs.TableConflicts to this project through one synchronization run.
        /// </summary>
        public virtual void MergeTables(Project tempPrj,
			ProjectDiffs diffs)
		{
			// Returns before writing anything to the log when SomethingSelected reports false for
			// the table conflicts.
			if (!SomethingSelected(diffs.TableConflicts.Values))
			{
				// Nothing will be done...
				return;
			}

            diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_CATEGORY_TABLES, LogViewer.MessageSeverity.SecondLevel);

            // Both PnId and Piping parts update the string table for display-name changes, each
            // with its own table type; other parts never do.
            bool isEquipment = false;
            AppStringTableReader.StringTableType stringTableType = AppStringTableReader.StringTableType.PnPTables;
            if (String.Compare(diffs.PartName, "PnId", true) == 0)
            {
                isEquipment = true;
            }
            else if (String.Compare(diffs.PartName, "Piping", true) == 0)
            {
                isEquipment = true;
                stringTableType = AppStringTableReader.StringTableType.PnP3dTables;
            }

			List<PnPSyncMetadataConflict> conflicts = new List<PnPSyncMetadataConflict>();
			foreach (Conflict tableConflict in diffs.TableConflicts.Values)
			{
				TableConflict tbl = tableConflict as TableConflict;
				// The tree is walked top-down, and a table that is unselected or Fixed skips all
				// of its columns and attributes too.
				if (!tbl.Fixed && tbl.Selected)
				{
					ConflictType type = tbl.Type;
					switch (type)
					{
					case ConflictType.Add:
					case ConflictType.Remove:
					case ConflictType.Modify:
                        // A table carrying a base-table error is only logged, so none of its
                        // conflicts are synchronized.
                        if (tbl.Error != null)
                        {
                            // Fatal error...
                            diffs.WriteToLog(tbl.Error.Message, LogViewer.MessageSeverity.Error);
                        }
                        else
                        {
						    diffs.WriteToLog(tbl, LogViewer.MessageSeverity.Error);
						    // Only added or removed tables have a BaseConflict of their own;
						    // conflicts already marked Resolved are never queued again.
						    if (tbl.BaseConflict != null && !tbl.BaseConflict.Resolved)
							    conflicts.Add(tbl.BaseConflict);

						    foreach (AttributeConflict attr in tbl.AttributeConflicts)
						    {
							    if (attr.Selected && !attr.Fixed)
								    if (attr.BaseConflict != null && !attr.BaseConflict.Resolved)
								    {
									    diffs.WriteToLog(attr, LogViewer.MessageSeverity.Warning);
									    conflicts.Add(attr.BaseConflict);

                                        if (attr.Type != ConflictType.Remove)
                                        {
                                            // A changed or added display name is also written to
                                            // the string table, with a null column for a table
                                            // name, and the parent diff is told that the string
                                            // table changed.
                                            if (String.Compare(attr.Name, PnPDatabase.DisplayNameAttribute, true) == 0)
                                            { // The string table has to be updated...
                                                if (isEquipment)
                                                {
                                                    OwnerPlantProject.GetStringTableReader().SetLocalizedString(
                                                        stringTableType, attr.BaseConflict.TableName,
                                                        null, attr.NewValue);
                                                    if (diffs.Parent != null)
                                                    {
                                                        diffs.Parent.StringTableChanged = true;
                                                    }
                                                }
								            }
								        }
								    }
						    }

						    foreach (ColumnConflict column in tbl.ColumnConflicts.Values)
						    {
							    if (column.Selected && !column.Fixed)
							    {
                                    // Columns marked Fatal by CompareTables match no case here and
                                    // are left out of the merge.
                                    switch (column.Type)
                                    {
                                    case ConflictType.Add:
                                    case ConflictType.Remove:
                                    case ConflictType.Modify:
									    diffs.WriteToLog(column, LogViewer.MessageSeverity.Warning);
									    if (column.BaseConflict != null && !column.BaseConflict.Resolved)
									    {
										    conflicts.Add(column.BaseConflict);
									    }

									    foreach (AttributeConflict attr in column.AttributeConflicts)
									    {
										    if (attr.Selected && !attr.Fixed)
										    {
											    if (attr.BaseConflict != null && !attr.BaseConflict.Resolved)
											    {
												    diffs.WriteToLog(attr, LogViewer.MessageSeverity.Information);
												    conflicts.Add(attr.BaseConflict);

                                                    // A removed display name leaves the string table as
                                                    // it is.
                                                    if (attr.Type != ConflictType.Remove)
                                                    {
                                                        if (String.Compare(attr.Name, PnPDatabase.DisplayNameAttribute, true) == 0)
                                                        { // This is it...
                                                            if (isEquipment)
                                                            {
                                                                // A column's display name is stored under its table
                                                                // and column name.
                                                                OwnerPlantProject.GetStringTableReader().SetLocalizedString(
                                                                    stringTableType, attr.BaseConflict.TableName, 
                                                                    attr.BaseConflict.ColumnName, attr.NewValue);
                                                                if (diffs.Parent != null)
                                                                {
                                                                    diffs.Parent.StringTableChanged = true;
                                                                }
											                }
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
						break;
					}
				}
			}

            // Resolve conflicts to syncronize...
			if (conflicts.Count > 0)
			{
                Dictionary<string, bool> tablesRecalc = new Dictionary<string, bool>();
                
                // A new agent is prepared for the merge, and every collected conflict is pointed
                // at its client as source and server as target before being added.
                PnPSyncAgentTable agent = PrepareSync(tempPrj);

				foreach (PnPSyncMetadataConflict conflict in conflicts)
				{
					conflict.SourceProvider = agent.ClientProvider;
					conflict.TargetProvider = agent.ServerProvider;
					
					agent.Conflicts.AddMetadataConflict(conflict);

                    // The dictionary serves as a set of table names whose attribute caches are
                    // rebuilt after the run.
                    tablesRecalc[conflict.TableName] = true;
				}

                try
                {
				    // The attribute caches are invalidated only after Synchronize returns, and
				    // only for tables still present in this project's database.
				    agent.Synchronize(false);

                    // Since we change some attributes, we must recalculate attribute caches...
                    PnPDatabase db = DataLinksManager.GetPnPDatabase();
                    foreach (string name in tablesRecalc.Keys)
                    {
                        if (db.Tables.Contains(name))
                        {
                            db.Tables[name].InvalidateAttributes();
                        }
                    }
                }
                catch
				{
                    // Since this will lead to inconsistente state, cancel everything...
                    diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_FAILED, LogViewer.MessageSeverity.SecondLevel);

                    ++diffs.MergeErrorsCount;
                    throw;
				}
			}
		}
    }
}
