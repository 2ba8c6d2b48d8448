/*
 * Resolves and assigns rule variables for a PnPExecuteContext, drawing on a current row, an
 * optional source row, a rule, a project object, and a table and database that are derived from
 * the row when not set. GetVariableValue picks its lookup by the variable's type: a column on the
 * current row, a column reached through row relationships or a typed relationship, an object
 * property answered by an event on the project, a project property read from a host project part,
 * or a drawing property read from the drawings linked to the row. Every unresolved lookup that
 * ends in a failure report calls OnGetVariableValueFailed with a status, sets Failed, and returns
 * DBNull.Value, so callers check Failed instead of catching exceptions. SetVariableValue writes
 * row columns inside a BeginEdit/EndEdit pair and tracks the column being written on a stack.
 * ValidateTable can fix the Table that later lookups use, and one shared instance is exposed
 * through DefaultContext.
 */
using System;
using System.Collections.Generic;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.SyncExtension;

namespace Autodesk.ProcessPower.ProjectManager
{
    ///
    /// Holds information needed by the procudures of a 'PnPExecuteRule'
    ///
    public class PnPProjectExecutionContext : PnPExecuteContext
    {
        /// <summary>
        /// Row read and written by table-column variables, whose RowId anchors every relationship,
        /// event and link lookup; most branches use it without a null check, so it has to be set
        /// before variables are resolved.
        /// </summary>
        private PnPRow m_row;
        /// <summary>
        /// Optional row that only the any-related-column lookup consults, as a shortcut before it
        /// scans relationships.
        /// </summary>
        private PnPRow m_srcrow;
        /// <summary>
        /// Cache for Table; when null, the Table getter fills it from Row on first access.
        /// </summary>
        private PnPTable m_table;
        private PnPRule m_rule;
        /// <summary>
        /// Cache for Database; when null, the Database getter fills it from Table, and so
        /// indirectly from Row.
        /// </summary>
        private PnPDatabase m_db;
        private Project m_project;

        ///
        /// Context for using outside of 'PnPExecuteRuleEvaluation'
        ///
        private static PnPProjectExecutionContext s_ctx = new PnPProjectExecutionContext();
        
        public static PnPProjectExecutionContext DefaultContext
        {
            get { return s_ctx; }
        }
        
        // Fields

        ///
        /// Stack of modified columns
        ///
        private Stack<string> m_modifiedcols = new Stack<string>();

        ///
        /// Constructs a context
        ///
        public PnPProjectExecutionContext()
        {
            // Every context reference starts null, so Table and Database stay null until they are
            // set directly or Row is set.
            m_row = null;
            m_srcrow = null;
            m_table = null;
            m_db = null;
            m_rule = null;
        }

        ///
        /// Constructs a context with specified row
        ///
        public PnPProjectExecutionContext(PnPRow row)
        {
            // Only the row is given; Table and Database are derived from it the first time they
            // are read.
            m_row = row;
            m_srcrow = null;
            m_table = null;
            m_db = null;
            m_rule = null;
        }
        
        ///
        /// Project object. Note that modifcation of property value does not 
        /// get propagated to the actual project object. 
        ///
        public Project ProjectObject
        {
            get { return m_project; }
            set { m_project = value; }
        }
        
        ///
        /// Returns the Project object that hosts the project properties
        ///
        public Project ProjectPropertyHost
        {
            get
            {
                // Walks ProjectObject to its owning PlantProject and returns the part keyed
                // "PnID"; a null at either step gives null, which the project-property lookup
                // treats as a failure without raising an event.
                if (m_project == null) return null;
                PlantProject pidProject = m_project.OwnerPlantProject;
                if (pidProject == null) return null;
                return pidProject.ProjectParts["PnID"];
            }
        }

        ///
        /// Row to use as context
        ///
        public PnPRow Row
        {
            get { return m_row; }
            set { m_row = value; }
        }

        ///
        /// Row containing source data
        ///
        public PnPRow SourceRow
        {
            get { return m_srcrow; }
            set { m_srcrow = value; }
        }

        ///
        /// Table to use as context
        ///
        public PnPTable Table
        {
            get
            {
                // The value is cached, so once m_table is filled, assigning a different Row does
                // not change Table; a context reused across tables must have Table set explicitly.
                if (m_table == null && Row != null)
                {
                    m_table = Row.Table;
                }
                return m_table;
            }

            set { m_table = value; }
        }

        ///
        /// Database to use as context
        ///
        public PnPDatabase Database
        {
            get
            {
                // Reading Database goes through the Table getter, so a context that has only a Row
                // gets both Table and Database from it, and the cached m_db is not cleared when
                // Table is later reassigned.
                if (m_db == null && Table != null)
                {
                    m_db = Table.Database;
                }
                return m_db;
            }
            set { m_db = value; }
        }
        
        ///
        /// The rule that is currently being executed, can be used to discover
        /// what property name is to be acquired/assigned from/to by
        /// PnPRelatedTableColumn and PnPAnyRelatedTableColumn
        ///
        public PnPRule Rule
        {
            get{ return m_rule; }
            set{ m_rule = value; }
        }
        
        ///
        /// Stack of modified columns
        ///
        public Stack<string> ModifiedColumns
        {
            get { return m_modifiedcols; }
        }

        ///
        /// Returns the value of a variable prop that may live inside a context
        ///
        public override object GetVariableValue(PnPVariable prop)
        {
            // Cleared on every call; each failure path below sets it again, and a successful
            // return leaves it false.
            Failed = false;
            // The first three branches compare exact runtime types, so subclasses of those
            // variable types do not match them and fall through to the generic failure at the end;
            // the project and drawing branches use 'is' and also accept subclasses.
            if (prop.GetType() == typeof(PnPTableColumn))
            {
                PnPTableColumn tableColumn = (PnPTableColumn)prop;
                // A null column comes back as DBNull.Value without setting Failed or raising a
                // failure.
                if (m_row.IsNull(tableColumn.ColumnName))
                    return DBNull.Value;
                else
                    return m_row[tableColumn.ColumnName];
            }
            else if (prop.GetType() == typeof(PnPAnyRelatedTableColumn))
            {
                PnPAnyRelatedTableColumn anyRelatedTableColumn = (PnPAnyRelatedTableColumn)prop;
                // Set once two different non-empty values are found; the scan then stops and the
                // lookup fails as unresolvable.
                bool bIsAmbiguous = false;
                // Only decides whether FailedNoSource is reported in addition to FailedUnassigned
                // when no value is found.
                bool bIsColumnPresent = false; //true if column is present in any target row
                // DBNull.Value is the marker for "no value found yet"; any other value is the
                // current candidate.
                object oTrueValue = DBNull.Value;
                bool bFoundAsPerSourceRow = false;

                //Begin: Check the source row:
                if (SourceRow != null)
                {
                    PnPPropertyAcquisitionRule rule = Rule as PnPPropertyAcquisitionRule;
                    try
                    {
                        object objValue = null;
                        if (rule != null && Row != null)
                        {
                            objValue = Row[rule.ColumnName];
                        }

                        if (objValue != null && !Convert.IsDBNull(objValue))
                        {
                            PnPRow sourceRow = SourceRow;
                            object valueFromSourceRow = null;

                            if (sourceRow != null)
                            {
                                valueFromSourceRow = sourceRow[anyRelatedTableColumn.ColumnName];
                                bIsColumnPresent = true;
                            }

                            if (objValue != null && valueFromSourceRow != null &&
                                object.Equals(valueFromSourceRow, objValue) == true)
                            {
                                oTrueValue = valueFromSourceRow;
                                bFoundAsPerSourceRow = true;
                            }
                        }
                    }
                    catch { }
                }
                //End: Check the source row:
                if (!bFoundAsPerSourceRow)
                {
                    string strRelName = null;

                    //Do "Special Case" handling
                    if (Table.IsKindOf("Reducers"))
                    {
                        PnPPropertyAcquisitionRule rule = Rule as PnPPropertyAcquisitionRule;
                        if ((rule != null) && (String.Compare(anyRelatedTableColumn.TableName, "PipeLines", true) == 0))
                        {
                            if (String.Compare(rule.ColumnName, "Size", true) == 0)
                            {
                                strRelName = "LineEndAsset"; //On Reducers Size column we want LineEndAssetSize
                            }
                            else if (String.Compare(rule.ColumnName, "Size2", true) == 0)
                            {
                                strRelName = "LineStartAsset";//On Reducers Size2 column we want LineStartAssetSize
                            }
                        }
                    } //Special Case handling end.

                    // Returns every relationship the current row takes part in; the type-name
                    // filter just below is case-sensitive, unlike the case-insensitive comparisons
                    // above it.
                    PnPRelationship[] relationships = Database.SelectRowRelationships(m_row.RowId);
                    foreach (PnPRelationship rel in relationships)
                    {
                        if ((String.IsNullOrEmpty(strRelName)) || 
                            (String.Compare(rel.RelationshipType.Name, strRelName) == 0))
                        {
                            int iTargetRowID = -1;
                            // The target is whichever end is not the current row; if neither end
                            // matches, the id stays -1 and no table is looked up, so the
                            // relationship contributes nothing.
                            if (rel[0] == m_row.RowId)
                            {
                                iTargetRowID = rel[1];
                            }
                            else if (rel[1] == m_row.RowId)
                            {
                                iTargetRowID = rel[0];
                            }

                            PnPTable relatedTable = null;
                            if (iTargetRowID != -1)
                            {
                                string tableName = Database.GetRowTableName(iTargetRowID);
                                if (String.IsNullOrEmpty(tableName) == false)
                                {
                                    // A table name the database cannot index is treated as no
                                    // related table rather than as an error.
                                    try
                                    {
                                        relatedTable = Database.Tables[tableName];
                                    }
                                    catch
                                    {
                                        relatedTable = null;
                                    }
                                }
                            }
        
                            // IsKindOf lets rows of tables derived from the requested table name
                            // match as well.
                            if (relatedTable != null && relatedTable.IsKindOf(anyRelatedTableColumn.TableName) == true)
                            {
                                //Split logic for new and old procedures
                                if (bIsColumnPresent == false)
                                {
                                    bIsColumnPresent = relatedTable.AllColumns.Contains(
                                        anyRelatedTableColumn.ColumnName);
                                }
                                PnPRow relatedRow = Database.GetRow(iTargetRowID);
                                // The related row counts only if its table has the column and the
                                // cell is not null.
                                if ((relatedRow != null) && relatedTable.AllColumns.Contains(
                                    anyRelatedTableColumn.ColumnName) && !relatedRow.IsNull(anyRelatedTableColumn.ColumnName))
                                {
                                    object relatedValue = relatedRow[anyRelatedTableColumn.ColumnName];
                                    // Empty strings are skipped as though unset; values of other
                                    // types always count.
                                    if ((relatedValue is string == false) || String.IsNullOrEmpty((string)relatedValue) == false)
                                    {
                                        // A second, different value makes the result ambiguous. A
                                        // plain assignment is enough because the loop breaks as
                                        // soon as this becomes true. For example, related values
                                        // "A" then "A" give "A", while "A" then "B" stop the scan
                                        // as ambiguous.
                                        if (oTrueValue != DBNull.Value)
                                            bIsAmbiguous = !object.Equals(oTrueValue, relatedValue);

                                        oTrueValue = relatedValue;
                                    }
                                }
                            }
                            
                            if (bIsAmbiguous)
                            {
                                //Found a second value, dont know which to choose
                                break;
                            }
                        }
                    }
                }

                if (bIsAmbiguous == true)
                {
                    OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                        VariableOperationStatus.FailedUnresolvable, prop));
                    Failed = true;
                    return DBNull.Value;
                }

                // When nothing is found, FailedUnassigned is always raised, and FailedNoSource is
                // raised as well when no matching related table had the column, so handlers may be
                // called twice for one lookup.
                if (oTrueValue == DBNull.Value)
                {
                    OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                        VariableOperationStatus.FailedUnassigned, prop));

                    if (bIsColumnPresent == false)
                    {
                        OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                            VariableOperationStatus.FailedNoSource, prop));
                    }
                    Failed = true;
                    return DBNull.Value;
                }
                return oTrueValue;
            }
            else if (prop.GetType() == typeof(PnPRelatedTableColumn))
            {
                PnPRelatedTableColumn relatedTableColumn = (PnPRelatedTableColumn)prop;
                // A relationship type or role that the database does not define is reported as
                // unassigned rather than thrown.
                if (Database.RelationshipTypes.Contains(relatedTableColumn.RelationshipTypeName) == false)
                {
                    OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                        VariableOperationStatus.FailedUnassigned, prop));
                    Failed = true;
                    return DBNull.Value;
                }
                PnPRelationshipType relationshipType = Database.RelationshipTypes[
                    relatedTableColumn.RelationshipTypeName];
                if ((relationshipType.RoleTypes.Contains(relatedTableColumn.SourceRole) == false)
                    || (relationshipType.RoleTypes.Contains(relatedTableColumn.TargetRole) == false))
                {
                    OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                        VariableOperationStatus.FailedUnassigned, prop));
                    Failed = true;
                    return DBNull.Value;
                }
                // Asks the relationship type for row ids, passing the target role paired with the
                // current row id, plus the source role.
                int[] rowIds = relationshipType.FindRelatedRows(
                    new KeyValuePair<string,int>(
                        relatedTableColumn.TargetRole, m_row.RowId),
                    relatedTableColumn.SourceRole);
                bool bIsAmbiguous = false;
                
                bool bIsColumnPresent = false;
                object oTrueValue = DBNull.Value;
                
                foreach (int rowId in rowIds)
                {
                    PnPRow row = Database.GetRow(rowId);
                    // The row's table must be of the requested kind; rows that cannot be fetched
                    // are skipped.
                    if (row != null && row.Table.IsKindOf(relatedTableColumn.TableName))
                    {
                        //Split logic for new and old procedures
                        if (bIsColumnPresent == false)
                        {
                            bIsColumnPresent = row.Table.AllColumns.Contains(
                                relatedTableColumn.ColumnName);
                        }
                        if (row.Table.AllColumns.Contains(relatedTableColumn.ColumnName) &&
                            !row.IsNull(relatedTableColumn.ColumnName))
                        {
                            object relatedValue = row[relatedTableColumn.ColumnName];
                            if ((relatedValue is string == false) || String.IsNullOrEmpty((string)relatedValue) == false)
                            {
                                if (oTrueValue != DBNull.Value)
                                    bIsAmbiguous |= !object.Equals(oTrueValue, relatedValue);
                                oTrueValue = relatedValue;
                            }
                        }
                    }
                }
                if (bIsAmbiguous == true)
                {
                    OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                        VariableOperationStatus.FailedUnresolvable, prop));
                    Failed = true;
                    return DBNull.Value;
                }
                if (oTrueValue == DBNull.Value)
                {
                    OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                        VariableOperationStatus.FailedUnassigned, prop));

                    if (bIsColumnPresent == false)
                    {
                        OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                            VariableOperationStatus.FailedNoSource, prop));
                    }
                    Failed = true;
                    return DBNull.Value;
                }
                return oTrueValue;
            }
            else if (prop.GetType() == typeof(PnPObjectProperty))
            {
                PnPObjectProperty objectProperty = (PnPObjectProperty)prop;
                PnPObjectPropertyEventArgs args = new PnPObjectPropertyEventArgs(ProjectObject, Row.RowId,
                    objectProperty.CategoryName, objectProperty.PropertyName, PnPObjectPropertyEventType.GetValue);
                ProjectObject.FireObjectPropertyEvent(args);
                if (args.Processed == true)
                    return args.Value;
            }
            else if (prop is PnPProjectProperty)
            {
                PnPProjectProperty projectProperty = prop as PnPProjectProperty;
                Project projectPropertyHostProject = ProjectPropertyHost;
                if (projectPropertyHostProject == null)
                {
                    Failed = true;
                    return DBNull.Value;
                }
                string projectPropertyValue =
                    projectPropertyHostProject.GetProjectPropertyValue(
                        new ProjectProperty(projectProperty.CategoryName,
                            projectProperty.PropertyName));

                // A null or empty property string counts as unassigned.
                if (String.IsNullOrEmpty(projectPropertyValue))
                {
                    OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                        VariableOperationStatus.FailedUnassigned, prop));
                    Failed = true;
                    return DBNull.Value;
                }
                else
                {
                    return projectPropertyValue;
                }
            }
            else if (prop is PnPDrawingProperty)
            {
                // Any exception in this branch is swallowed and ends in the generic failure at the
                // bottom, while the early DBNull returns inside it leave Failed false and raise no
                // event.
                try
                {
                    DataLinksManager dlm = ProjectObject.DataLinksManager;
                    if (dlm == null)
                        return DBNull.Value;
                    
                    int targetRowId = Row.RowId;

                    PnPRow row = dlm.GetPnPDatabase().GetRow(targetRowId);
                    if (row == null || row.Table == null)
                        return DBNull.Value;
                        
                    string propValue = String.Empty; 
                    bool isAmbiguous = false;
                     
                    // Line-group rows are not linked to drawing objects directly, so their drawing
                    // ids come from the group and each drawing is queried by its guid; a failure
                    // to get a guid leaves that drawing unused.
                    if (String.Compare(row.ClassName, "PipeLineGroup") == 0 || String.Compare(row.ClassName, "SignalLineGroup") == 0 || String.Compare(row.ClassName,"P3dLineGroup")==0)
                    {
                        //Line groups get their drawing properties through the drawings that contain them
                        String propVal = String.Empty;
                        
                        int[] dwids = Utils.GetDwgIdsOfLineGroup(targetRowId, dlm);
                        
                        foreach (int dwgId in dwids)
                        {
                            try
                            {                                                               
                                propVal = dlm.GetDrawingGuid(dwgId);
                            }
                            catch (DLException) { }
                            if (String.IsNullOrEmpty(propVal) == false)
                            {
                                //retrieve property values from the host drawing
                                PnPDrawingProperty prop1 = prop as PnPDrawingProperty;
                                
                                String propValue1 = String.Empty;
                                
                                this.ProjectObject.GetDrawingPropertyValue(propVal, prop1.CategoryName, prop1.PropertyName, out propValue1);
                                
                                if (String.IsNullOrEmpty(propValue1) == false) 
                                {
                                    if (String.IsNullOrEmpty(propValue) == false)
                                        isAmbiguous = !String.Equals(propValue, propValue1);
                                        propValue = propValue1;
                                }
                            }               
                        }
                    }
                    else
                    {
                        // A row with no data links yields DBNull without a failure report.
                        if (dlm != null) //implied-not a (P&ID) host
                        {
                            if (!dlm.HasLinks(Row.RowId))
                                return DBNull.Value;
                        }
                        
                        // Each linked object contributes the drawing it lives in, and that
                        // drawing's property value is read by the drawing's guid.
                        PpObjectIdArray pidIds = dlm.FindAcPpObjectIds(Row.RowId);
                        if (pidIds == null || pidIds.Count == 0) 
                        {
                            return DBNull.Value;
                        }                 
                        
                        foreach (PpObjectId pidId in pidIds)
                        {
                            string propVal = String.Empty;
                            try
                            {                                                               
                                propVal = dlm.GetDrawingGuid(pidId.DwgId);
                            }
                            catch (DLException) { }
                            if (String.IsNullOrEmpty(propVal) == false)
                            {                            
                                //retrieve property values from the host drawing
                                PnPDrawingProperty prop1 = prop as PnPDrawingProperty;
                                
                                String propValue1 = String.Empty;
                                
                                this.ProjectObject.GetDrawingPropertyValue(propVal, prop1.CategoryName, prop1.PropertyName, out propValue1);
                                //For non-LG objects this should be a single entry
                                //adding here just to playsafe and to keep functionality intact.
                                if ( String.IsNullOrEmpty(propValue1) == false) 
                                {
                                    if (String.IsNullOrEmpty(propValue) == false)
                                        isAmbiguous = !String.Equals(propValue, propValue1);
                                        
                                        propValue = propValue1;
                                }
                            }                       
                        }
                    }
                   
                    if (isAmbiguous == true)
                    {
                        OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                            VariableOperationStatus.FailedUnresolvable, prop));
                        Failed = true;
                        return DBNull.Value;
                    }
                  
                    // No drawing supplied a non-empty value, or none could be reached.
                    if (String.IsNullOrEmpty(propValue))
                    {
                        OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                            VariableOperationStatus.FailedUnassigned, prop));
                        Failed = true;
                        return DBNull.Value;
                    }
                    else
                    {
                        return propValue;
                    }
                    
                }
                catch (System.Exception) {}
             }

            // Reached by variable types that no branch matches, by object-property events that no
            // handler processed, and by exceptions caught in the drawing branch; all of them are
            // reported with the plain Failed status.
            OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                VariableOperationStatus.Failed, prop));
            Failed = true;
            return DBNull.Value;
        }

        ///
        /// Sets the specified variable to the specified value
        ///
        public override void SetVariableValue(PnPVariable prop, object val)
        {
            // Only table columns and object properties can be assigned; every other variable type
            // is ignored without error.
            if (prop.GetType() == typeof(PnPTableColumn))
            {
                PnPTableColumn tableColumn = (PnPTableColumn)prop;
                PnPTable table = Table;
                // Writing to a read-only column is skipped silently; a column missing from
                // AllColumns is not rejected here and is left to the row indexer.
                if (table.AllColumns.Contains(tableColumn.ColumnName) && table.AllColumns[tableColumn.ColumnName].IsReadOnly)
                    return;
                object oldValue = m_row[tableColumn.ColumnName];
                // Comparing first avoids opening an edit for an unchanged value; a null cell is
                // read as DBNull.Value, so the old value is expected to be non-null.
                bool valueEquals = oldValue.Equals(val);
                if (!valueEquals)
                {
                    //Empty string is treated as DBNull.
                    string strOldValue = oldValue as string;
                    string strVal = val as string;

                    // For example, an old value of "" and a new value of DBNull.Value (or the
                    // reverse) count as equal, so no edit is opened.
                    if ((strOldValue != null && String.IsNullOrEmpty(strOldValue) && Convert.IsDBNull(val)) ||
                        (strVal != null && String.IsNullOrEmpty(strVal) && Convert.IsDBNull(oldValue)))
                        valueEquals = true;
                }
                if (!valueEquals)
                {
                    m_modifiedcols.Push(tableColumn.ColumnName);
                    m_row.BeginEdit();
                    try
                    {
                        m_row[tableColumn.ColumnName] = val;
                        // Compares again after the row has stored the value, so if the row
                        // converts the input back to the old value, the edit is cancelled. In the
                        // two catch paths valueEquals stays false, so the DBNull.Value written
                        // there is committed by EndEdit.
                        valueEquals = oldValue.Equals(m_row[tableColumn.ColumnName]);
                    }
                    catch (ArgumentException) // not valid
                    {
                        m_row[tableColumn.ColumnName] = DBNull.Value;
                    }
                    catch (InvalidCastException) // cant be converted
                    {
                        m_row[tableColumn.ColumnName] = DBNull.Value;
                    }
                    m_modifiedcols.Pop();

                    if (valueEquals)
                    {
                        m_row.CancelEdit();
                    }
                    else
                    {
                        m_row.EndEdit();
                    }
                }
            }
            else if (prop.GetType() == typeof(PnPObjectProperty))
            {
                PnPObjectProperty objectProperty = (PnPObjectProperty)prop;
                PnPObjectPropertyEventArgs args = new PnPObjectPropertyEventArgs(ProjectObject, Row.RowId,
                    objectProperty.CategoryName, objectProperty.PropertyName, PnPObjectPropertyEventType.SetValue);
                // The new value travels to handlers in the args; whether any handler processed it
                // is not checked.
                args.Value = val;
                ProjectObject.FireObjectPropertyEvent(args);
            }
        }

        ///
        /// Validates that the variable can be used with this context
        /// May throw
        ///     System.TypeLoadException
        ///     System.InvalidOperationException
        ///     System.NotSupportedException
        ///     System.Exception
        ///
        public override void ValidateVariable(PnPVariable prop)
        {
            // Only table-column variables are checked, and with no resolvable Table any column
            // name is accepted.
            if (prop.GetType() == typeof(PnPTableColumn))
            {
                PnPTableColumn tableColumn = (PnPTableColumn)prop;
                PnPTable table = Table;
                if (table != null && !table.AllColumns.Contains(tableColumn.ColumnName))
                    throw new Exception(String.Format(LocalResources.IDS_ERR_COLUMN_NOT_EXISTS,
                        tableColumn.ColumnName, table.Name));
            }
        }

        ///
        /// Validates that a specified table can be used with this context
        ///
        public override void ValidateTable(string tabname)
        {
            // Without a database there is nothing to check against, so any name passes and Table
            // is left unchanged.
            if (Database == null) return;
            if (!Database.Tables.Contains(tabname))
            {
                throw new Exception(String.Format(LocalResources.IDS_ERR_TABLE_NOT_EXISTS, tabname));
            }
            // Pins the context's Table to the validated table, so later column lookups and checks
            // use it even if Row belongs to another table; the cached Database is not changed.
            Table = Database.Tables[tabname];
        }
    }
}
