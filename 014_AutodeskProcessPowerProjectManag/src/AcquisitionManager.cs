using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Text;
using System.Diagnostics;

using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.ProjectManager.Acquisition;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// AcquisitionManager manages user defined rules for acquiring properties.
    /// </summary>
    internal class AcquisitionManager : ProjectService
    {
        private RuleManager RuleManager { get { return project.RuleManager; } }
        private bool acquiringProperty;
        private Dictionary<string, PnPTrigger> triggerDerivedCache = new Dictionary<string, PnPTrigger>();

        // The delimitor of acquisition column.
        private char[] ACQUISITIONCOLUMN_DELIM_ARRAY = new[] {  ACQUISITIONCOLUMN_DELIM };
        private const char ACQUISITIONCOLUMN_DELIM = ',';

        // The initialization marker used in the acquisition column.
        private const char ACQUISITIONCOLUMN_INIT_MARKER = '#';

        // The columns that have acquisition definition, and a counter for how many times they are acquired.
        private Dictionary<PnPColumn, int> acquiredcolumns = new Dictionary<PnPColumn, int>();

        /// <summary>Constructor</summary>
        protected internal AcquisitionManager(Project project)
            : base(project)
        {
        }


        public bool AcquiringProperty
        {
            get { return acquiringProperty; }
            set { acquiringProperty = value; }
        }

        public override bool Initialize()
        {
            if (DataLinksManager == null)
                return false;

            acquiredcolumns.Clear();
            foreach (var r in Project.Rules)
                InitializeAcquisitionRule(r);

            // The handler is only attached after every rule's column has been registered, so link
            // events never see a half-built column set.
            DataLinksManager.DataLinkOperationOccurred += new Autodesk.ProcessPower.DataLinks.DataLinkEventHandler(DataLinksManager_DataLinkOperationOccurred);
            return true;
        }

        public override bool Terminate()
        {
            if (DataLinksManager == null)
                return false;

            // Removing with a new delegate instance still detaches the handler, because delegates
            // compare equal by target and method.
            DataLinksManager.DataLinkOperationOccurred -= new Autodesk.ProcessPower.DataLinks.DataLinkEventHandler(DataLinksManager_DataLinkOperationOccurred);

            foreach (var r in Project.Rules)
                TerminateAcquisitionRule(r);
            acquiredcolumns.Clear();
            triggerDerivedCache.Clear();
            return true;
        }

        public void InitializeAcquisitionRule(PnPRule rule)
        {
            if (rule is PnPPropertyAcquisitionRule == false)
                return;

            if (DataLinksManager == null)
                return;

            try
            {
                // Validation runs against the cache database. Any exception, including one from an
                // invalid rule, is swallowed, so that rule's column is simply not registered.
                RuleManager.RuleEngine.ClassRuleExecutionContext.Database = CacheDatabase;
                var acqRule = rule as PnPPropertyAcquisitionRule;
                // If the acquisition rule is invalid, just ignore it.
                acqRule.Validate(this.RuleManager.RuleEngine.ClassRuleExecutionContext);
                InitializeAcquiredColumn(acqRule);
            }
            catch { }
        }

        public void TerminateAcquisitionRule(PnPRule rule)
        {
        }

        // Register acquired columns so that we can check its acquisition property very quickly.
        private void InitializeAcquiredColumn(PnPPropertyAcquisitionRule rule)
        {
            PnPDatabase db = CacheDatabase;
            if (db.Tables.Contains(rule.Classname) == false)
                return;
            PnPTable clsTable = db.Tables[rule.Classname];
            // Only tables that have the acquisition column are registered. Columns of other tables
            // never count as acquisition properties.
            if (clsTable.AllColumns.Contains(ACQUISITIONCOLUMN) == false)
                return;
            PnPColumn clmn = clsTable.AllColumns[rule.ColumnName];
            if (acquiredcolumns.ContainsKey(clmn) == false)
                acquiredcolumns.Add(clmn, 0);
        }
        /// <Summary>
        /// Find uninitialized, automatically, acquisiiton properties for the specified row.
        /// </Summary>
        /// <Param name="row">
        /// The object that header properties will be referenced, and updated.
        /// </Param>
        private StringCollection FindUninitializedProperties(PnPRow row)
        {
            StringCollection col = new StringCollection();
            if (row == null || row.Table == null)
                return col;
            string vals = row.IsNull(ACQUISITIONCOLUMN) ? string.Empty : row[ACQUISITIONCOLUMN].ToString();

            // The acquisition column holds comma-separated tokens. "#Name" marks a property still
            // waiting for its initial value, and a bare "Name" marks a property the user has
            // overridden. For example, "#Tag,#Size,Spec" gives Tag and Size as uninitialized.
            string[] tokens = vals.Split(ACQUISITIONCOLUMN_DELIM_ARRAY);
            foreach (string t in tokens)
            {
                // Skip the blank entry and acquired properties.
                if (string.IsNullOrEmpty(t))
                    continue;

                // NoSource, MultipleSource, Overidden will be ordered in the tail of the string. So, break when we find non-initial marked entry.
                if (ACQUISITIONCOLUMN_INIT_MARKER != t[0])
                    break;

                col.Add(t.Substring(1));
            }
            return col;
        }

        /// <Summary>
        /// Update the specified properties' values and vanish their initialization markers.
        /// </Summary> 
        /// <Param name="row">
        /// The object that header properties will be referenced, and updated.
        /// </Param>
        /// <Param name="propertyNames">
        /// The names of the object properties to be vanished.
        /// </Param>
        private bool MarkPropertyAsInitialized(PnPRow row, StringCollection propertyNames)
        {
            if (row == null || row.Table == null)
                return false;
            if (propertyNames == null)
                return false; // nothing to initialize.
            if (row.IsNull(ACQUISITIONCOLUMN))
                return false; // no acquisition column.
            int initialized = 0;

            // Get the column names and remove init markers.
            string acquisitionVal = row[ACQUISITIONCOLUMN].ToString();
            string[] names = acquisitionVal.Split(ACQUISITIONCOLUMN_DELIM_ARRAY);
            StringBuilder csvNames = new StringBuilder(acquisitionVal.Length);
            foreach (string name in names)
            {
                if (string.IsNullOrEmpty(name))
                    continue;
                // The token is dropped only when it is marked and its bare name was requested. For
                // example, "#Tag,#Size,Spec" with {Tag} becomes "#Size,Spec".
                if (ACQUISITIONCOLUMN_INIT_MARKER == name[0] && propertyNames.Contains(name.Substring(1)))
                    ++initialized;
                else
                {
                    csvNames.Append(name);
                    csvNames.Append(ACQUISITIONCOLUMN_DELIM);
                }
            }

            // Remove marker of trailing delims.
            if (initialized > 0)
                row[ACQUISITIONCOLUMN] = csvNames.ToString().TrimEnd(ACQUISITIONCOLUMN_DELIM_ARRAY);

            // This returns true only when every requested name was found marked and removed.
            // Duplicate marked tokens each count, so the totals can differ from the number of
            // names requested.
            return propertyNames.Count == initialized;
        }

        /// <Summary>
        /// Initialize uninitiallized properties of specified rowid.
        /// </Summary>
        private void InitializeProperties(int rowid)
        {
            // For updating external properties such as initializing a property of a 
            // P&ID symbol when a line plugs it, we need a fast table to access them.
            // The CacheDatabase is optimized to do so. So, acquire properties of existing 
            // objects with it and we can benefit from acquiring properties at relationship 
            // manipulation time as well as object changing time.
            PnPDatabase cache = CacheDatabase;
            // See if for the specified rowid.
            var row = cache.GetRow(rowid);
            if (row == null || row.Table == null)
                return;
            // Checking group objects first will narrow down the scope of this operation.
            // then do a more enhanced check for relationshipdetection.
            if ((string.Compare(row.ClassName, "PipeLineGroup") != 0
                 && string.Compare(row.ClassName, "SignalLineGroup") != 0
                 && string.Compare(row.ClassName, "P3dLineGroup") != 0)
                 && DataLinksManager.HasLinks(rowid) == false)
                return;

            // See if acquisition properties are available for the object.
            PnPTable tbl = row.Table;
            if (tbl.AllColumns.Contains(ACQUISITIONCOLUMN) == false)
                return;

            StringCollection cols = FindUninitializedProperties(row);
            StringCollection done = new StringCollection();
            foreach (string name in cols)
            {
                // Each pending property is acquired with initializing set. Only the properties
                // that succeed lose their '#' marker, so a failed one stays pending for the next
                // link or stamping event.
                bool success = RefreshAcquisitionValue(rowid, name, true);
                if (success)
                    done.Add(name);
            }
            // The markers are removed only after all refreshes have run. A rule that runs during
            // the loop and calls FindUninitializedProperties still sees the full pending list.
            MarkPropertyAsInitialized(row, done);
        }

        private void InitializeRow(int rowid)
        {
            PnPDatabase cache = CacheDatabase;
            // See if for the specified rowid.
            var row = cache.GetRow(rowid);
            if (row == null || row.Table == null)
                return;

            // See if acquisition properties are available for the object.
            PnPTable tbl = row.Table;
            if (tbl.AllColumns.Contains(ACQUISITIONCOLUMN) == false)
                return;

            PnPColumn clmn = null;
            object val = null;

            try
            {
                clmn = row.Table.AllColumns[ACQUISITIONCOLUMN];
                val = row[clmn];
            }
            catch { return; }

            string oldval = ((val == null) || (Convert.IsDBNull(val))) ? string.Empty : Convert.ToString(val);
            StringBuilder newval = new StringBuilder();

            // Generate the new value.
            foreach (PnPColumn c in row.Table.AllColumns)
            {
                if (acquiredcolumns.ContainsKey(c) == false)
                    continue;

                if (newval.Length > 0)
                    newval.Append(',');
                newval.Append(ACQUISITIONCOLUMN_INIT_MARKER);
                newval.Append(c.Name);
            }

            // The column is left alone when the freshly built "#A,#B" list already equals the
            // stored value, ignoring case. This avoids a write on every object creation.
            if (string.Compare(newval.ToString(), oldval, StringComparison.OrdinalIgnoreCase) != 0)
            {
                if (!string.IsNullOrEmpty(oldval))
                {
                    // To keep new entry in line with exisiting entry.
                    var exp = new Regex(new string(ACQUISITIONCOLUMN_DELIM_ARRAY));
                    string[] col = exp.Split(oldval);
                    string res = newval.ToString();
                    foreach (string cs in col)
                    {
                        if (string.IsNullOrEmpty(cs))
                            continue;
                        // This is a substring test, not a token match. An old token contained in a
                        // longer new name (for example "Size" inside "#LineSize") is dropped.
                        if (res.IndexOf(cs, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            if (newval.Length > 0)
                                newval.Append(',');
                            newval.Append(cs);
                        }
                    }
                }

                // Rule events are suspended while the acquisition column is written, so this write
                // does not itself fire acquisition rules. The finally block resumes them even if
                // the assignment throws.
                RuleManager.RuleEngine.StopHandlingEvents();
                try
                {
                    row[clmn] = newval.ToString();
                }
                finally
                {
                    RuleManager.RuleEngine.ResumeHandlingEvents();
                }
            }
        }

        void DataLinksManager_DataLinkOperationOccurred(object sender, DataLinkEventArgs e)
        {
            DataLinksManager dlMgr = sender as DataLinksManager;
            // If an update is being made by the Undo manager, skip.
            if (dlMgr != null && dlMgr.IsUndoing)
                return;

            // We initialize props only here. For props defined with no link (so, not Initial only), 
            // mechanism has been added to recalculate them in the caller of every symbol placement routines.
            // This is re-applicable to tee and instrument.
            if (DataLinkAction.CreateRelationship == e.Action || (DataLinkAction.ReverseStampingRelationship3D == e.Action))
            {
                InitializeProperties(e.Relationship.RowId1);
                InitializeProperties(e.Relationship.RowId2);
            }
            else if (e.Action == DataLinkAction.CreateObject)
            {
                // A newly created object only gets its list of pending markers here. Its values
                // are acquired later, when a link or stamping event calls InitializeProperties.
                InitializeRow(e.RowId);
            }
            else if (e.Action == DataLinkAction.Stamping || e.Action == DataLinkAction.ReverseStamping)
            {
                InitializeProperties(e.RowId);
            }
        }

        /// <summary>
        /// Set the acquisition of an object property.
        /// </summary>
        /// <param name="property">
        /// The object property to be acquired.
        /// </param>
        /// <param name="sourceProperty">
        /// An existing object property to be acquired from. If null, any existing
        /// acquisition definition for specified property is removed.
        /// </param>
        /// <param name="initializeOnly">
        /// Specify if source property should be acquired only when it has not been
        /// acquired before. If null, the acquisition rule initializeonly attribute 
        /// no changed.
        /// </param>
        /// <param name="relConstraint">
        /// Optionally use a relationship to establish the connection between the 
        /// source object and the object being acquired. If null, the source object and 
        /// the object being acquired are not required to have a relationship to acquire 
        /// the property of the source object.
        /// </param>
        /// <returns>
        /// True only if the acquisition source is set correctly.
        /// </returns>
        public bool SetAcquisitionSource(PnPObjectProperty property,
                                         PnPProperty sourceProperty,
                                         bool? initializeOnly,
                                         PnPAcquisitionRelationship relConstraint)
        {
            if (property == null)
                return false;
            if (!property.Validate())
                return false;

            if (null != sourceProperty && !sourceProperty.Validate())
                return false;

            if (null != relConstraint && !relConstraint.Validate())
                return false;

            // Acquiring from itself is not allowed.
            if (property == sourceProperty)
                return false;

            // Find if there is already an acquisition definition for this property. If so, remove it.
            PnPTrigger existingTrigger = null;
            PnPRule existingAcqRule = null;
            // Any existing definition is removed first, so a property has at most one acquisition
            // rule and one trigger. The trigger object is kept and reused below.
            if (FindTrigger(property.ClassName, property.PropertyName, out existingTrigger))
            {
                existingAcqRule = Project.Rules[existingTrigger.RuleName];
                Project.Rules.Remove(existingAcqRule);
                Project.Triggers.Remove(existingTrigger);
                existingTrigger.RuleName = null;
            }

            // Return true if source property is null indicating removal of acquisition default.
            if (null == sourceProperty)
            {
                // Clear cached trigger derived for the specified property.
                ClearTriggerDerivedCache(property.ClassName, property.PropertyName);
                return true;
            }

            // The loop check runs only after the old definition has been removed. A rejected
            // source gets the old definition back.
            if (IsAcquisitionLooping(property, sourceProperty))
            {
                if (existingAcqRule != null)
                {
                    existingTrigger.RuleName = existingAcqRule.Name;
                    Project.Rules.Add(existingAcqRule);
                    Project.Triggers.Add(existingTrigger);
                    this.RuleManager.SortTriggers();
                }
                return false;
            }

            if (existingTrigger == null)
            {
                ClearTriggerDerivedCache(property.ClassName, property.PropertyName);
                existingTrigger = new PnPTrigger();
            }

            // Now create a new one.
            PnPPropertyAcquisitionRule acqRule = new PnPPropertyAcquisitionRule();
            acqRule.Classname = property.ClassName;
            acqRule.ColumnName = property.PropertyName;

            if (sourceProperty is PnPObjectProperty)
            {
                PnPObjectProperty sProp = sourceProperty as PnPObjectProperty;
                existingTrigger.TableName = sProp.ClassName;
                existingTrigger.Target = PnPTargetObject.Related;
                if (relConstraint != null)
                {
                    // With relationship constraint, use PnPRelatedTableColumn as Operator.
                    PnPRelatedTableColumn relClmn = new PnPRelatedTableColumn();
                    relClmn.TableName = sProp.ClassName;
                    relClmn.ColumnName = sProp.PropertyName;
                    relClmn.TargetRole = relConstraint.TargetRoleName;
                    relClmn.SourceRole = relConstraint.SourceRoleName;
                    relClmn.RelationshipTypeName = relConstraint.RelationshipTypeName;
                    acqRule.Operator = relClmn;
                }
                else
                {
                    // Without relationship constraint, use PnPAnyRelatedTableColumn as Operator.
                    PnPAnyRelatedTableColumn anyRelClmn = new PnPAnyRelatedTableColumn();
                    anyRelClmn.TableName = sProp.ClassName;
                    anyRelClmn.ColumnName = sProp.PropertyName;
                    acqRule.Operator = anyRelClmn;
                }
            }
            else if (sourceProperty is PnPProjectProperty)
            {
                PnPProjectProperty sProjProp = sourceProperty as PnPProjectProperty;
                existingTrigger.TableName = PROJECTTABLE;
                existingTrigger.Target = PnPTargetObject.Rule;
                PnPProjectProperty projProp = new PnPProjectProperty();
                projProp.CategoryName = sProjProp.CategoryName;
                projProp.PropertyName = sProjProp.PropertyName;
                acqRule.Operator = projProp;
            }
            else if (sourceProperty is PnPDrawingProperty)
            {
                PnPDrawingProperty sDwgProp = sourceProperty as PnPDrawingProperty;
                existingTrigger.TableName = DRAWINGSTABLE;
                existingTrigger.Target = PnPTargetObject.Rule;
                PnPDrawingProperty dwgProp = new PnPDrawingProperty();
                dwgProp.CategoryName = sDwgProp.CategoryName;
                dwgProp.PropertyName = sDwgProp.PropertyName;
                acqRule.Operator = dwgProp;
            }

            // Create a generic name for rule and trigger.
            acqRule.Name = property.ToString() + "_" + acqRule.GetType().Name;

            // Set other properties 
            if (initializeOnly != null)
                acqRule.InitializeOnly = initializeOnly.Value;
            existingTrigger.Action = PnPTriggerAction.Update;
            existingTrigger.RuleName = acqRule.Name;
            // For example, the trigger name has the form "<source table>_Update_<rule name>". It
            // depends on the source table, so targets with the same rule name but different source
            // tables get different triggers.
            existingTrigger.Name = existingTrigger.TableName + "_" +
                Enum.GetName(typeof(PnPTriggerAction), existingTrigger.Action) + "_" +
                acqRule.Name;

            // Remove the any old rule with the same name.
            if (Project.Rules.Contains(acqRule.Name))
                Project.Rules.Remove(acqRule.Name);

            // Add the rule to the context's rule collection.
            Project.Rules.Add(acqRule);


            // Remove any old trigger with same name.
            if (Project.Triggers.Contains(existingTrigger.Name))
                Project.Triggers.Remove(existingTrigger.Name);

            // Add the trigger to the context's trigger collection.
            Project.Triggers.Add(existingTrigger);

            // Initialize the acquisition rule.
            InitializeAcquisitionRule(acqRule);
            // Triggers are sorted again after each change so the rule engine processes them in
            // order.
            this.RuleManager.SortTriggers();
            return true;
        }

        /// <summary>
        /// Verify if acquisition of specified property when source property 
        /// acquisition is specified will go into a loop.
        /// </summary>
        /// <param name="property">
        /// The target acquisition property.
        /// </param>
        /// <param name="sourceProperty">
        /// The source acquisition property of specified target.
        /// </param>
        /// <returns>
        /// True if the acquisition process looped.
        /// </returns>
        private bool IsAcquisitionLooping(PnPObjectProperty property, PnPProperty sourceProperty)
        {
            if (property == null || sourceProperty == null || sourceProperty is PnPObjectProperty == false)
                return false;

            PnPObjectProperty modifiedTarget = null;
            PnPObjectProperty modifiedSource = sourceProperty as PnPObjectProperty;
            PnPAcquisitionDefinition modifiedDefinition = GetAcquisitionDefinition(modifiedSource);

            // This follows the chain of object-to-object sources from the new source. A project or
            // drawing source ends the chain with no loop.
            while (modifiedDefinition != null && modifiedDefinition.SourceProperty != null)
            {
                if (modifiedDefinition.SourceProperty is PnPObjectProperty)
                    modifiedTarget = modifiedDefinition.SourceProperty as PnPObjectProperty;
                else
                    return false;
                modifiedDefinition = GetAcquisitionDefinition(modifiedTarget);
            }

            // Only a chain whose last object source is the target itself is reported. A cycle that
            // does not pass through the target would keep this loop running forever.
            return property == modifiedTarget;
        }

        /// <summary>Determine if specified is acquisition property.</summary>
        /// <param name="property">The object property being queried.</param>
        /// <returns>True if the object property is acquisition property.</returns>
        public bool IsAcquisitionProperty(PnPObjectProperty property)
        {
            if (property == null || !property.Validate())
                return false;
            return IsAcquisitionProperty(property.ClassName, property.PropertyName);
        }

        /// <summary>Determine if specified is acquisition property.</summary>
        /// <param name="className">The table name which specified property belongs to.</param>
        /// <param name="propertyName">The column name which specified object property belongs to.</param>
        /// <returns>True if the object property is acquisition property.</returns>
        public bool IsAcquisitionProperty(string className, string propertyName)
        {
            if (string.IsNullOrEmpty(className) || string.IsNullOrEmpty(propertyName))
                return false;

            // Use cachedb as API users do.
            PnPDatabase db = CacheDatabase;
            if (db == null || !db.Tables.Contains(className))
                return false;

            PnPTable table = db.Tables[className];
            if (!table.AllColumns.Contains(propertyName))
                return false;

            // Quick check to know if the property is acquired.
            if (!acquiredcolumns.ContainsKey(table.AllColumns[propertyName]))
                return false;

            PnPTrigger trigger;
            return FindTriggerDerived(className, propertyName, out trigger);
        }
        
        private void ClearTriggerDerivedCache(string className, string propertyName)
        {
            if (string.IsNullOrEmpty(className) || string.IsNullOrEmpty(propertyName))
                return;

            string key = className + "_" + propertyName;
            if (triggerDerivedCache.ContainsKey(key))
                triggerDerivedCache.Remove(key);
        }

        private bool IsAcquiredProperty(PnPRow row, string propname, out string[] tokens, out int idx)
        {
            // This returns true (still acquiring) unless a token exactly equal to the bare name
            // exists. A pending "#Name" token, a null column or a missing column all count as
            // acquired.
            bool isAcquired = true;

            idx = -1;
            tokens = null;

            if (row.Table.AllColumns.Contains(ACQUISITIONCOLUMN))
            {
                object preVal = row[ACQUISITIONCOLUMN];
                if (!Convert.IsDBNull(preVal))
                {
                    // Convert column to array of string.
                    string preAcqs = (string)preVal;
                    tokens = preAcqs.Split(ACQUISITIONCOLUMN_DELIM_ARRAY);
                    for (idx = 0; idx < tokens.Length; ++idx)
                    {
                        // This comparison ignores case, matching how the token list is rebuilt in
                        // SetAcquisitionStatus.
                        if (propname.Equals(tokens[idx], StringComparison.OrdinalIgnoreCase))
                        {
                            isAcquired = false; // This property works as acquiring.
                            break;
                        }
                    }
                }
            }

            return isAcquired;
        }

        internal bool IsAcquiredProperty(PnPRow row, string propname)
        {
            int idx = -1;
            string[] tokens = null;
            return IsAcquiredProperty(row, propname, out tokens, out idx);
        }

        /// <summary>
        /// Set the acquisition status of an acquisition property, when acquisition is overriden.
        /// </summary>
        /// <param name="rowid">The object's rowid.</param>
        /// <param name="propertyName">The column name which specified object property belongs to.</param>
        /// <param name="status">The status to set.</param>
        /// <returns>True if the acquisition is set to overriden.</returns>
        public bool SetAcquisitionStatus(int rowid, string propertyName, AcquisitionStatus status)
        {
            if (string.IsNullOrEmpty(propertyName))
                return false;

            // Use cachedb as API users do.
            PnPRow row = CacheDatabase.GetRow(rowid);
            if (row == null || row.Table == null)
                return false;

            if (!this.IsAcquisitionProperty(row.Table.Name, propertyName))
                return false;

            if (!row.Table.AllColumns.Contains(ACQUISITIONCOLUMN))
                return false;

            // Update initial encoded acquisition information.
            bool modified = (status & AcquisitionStatus.Overidden) > 0; // Transform to bool.
            string markedPropertyName = ACQUISITIONCOLUMN_INIT_MARKER + propertyName;
            StringBuilder acquisitionVal = new StringBuilder();
            bool contained = false;
            // Retrieve existing acquisitionX property value, gather tokens
            if (!row.IsNull(ACQUISITIONCOLUMN))
            {
                string[] tokens = ((string)row[ACQUISITIONCOLUMN]).Split(ACQUISITIONCOLUMN_DELIM_ARRAY);
                foreach (string tok in tokens)
                {
                    if (string.IsNullOrEmpty(tok))
                        continue;
                    // Both the marked form and the bare form of the property are removed, so a
                    // property never holds both a pending marker and an override.
                    if (string.Equals(tok, propertyName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(tok, markedPropertyName, StringComparison.OrdinalIgnoreCase)) // Find existing overidden entry
                    {
                        contained = true;
                    }
                    else
                    {
                        // we're basically filtering the csv
                        if (acquisitionVal.Length > 0)
                            acquisitionVal.Append(ACQUISITIONCOLUMN_DELIM);
                        acquisitionVal.Append(tok);
                    }
                }
            }

            // Append overidden entry.
            if (modified)
            {
                // The override token is always appended at the tail, after any remaining '#'
                // tokens, which keeps the order FindUninitializedProperties relies on.
                contained = true;
                if (acquisitionVal.Length > 0)
                    acquisitionVal.Append(ACQUISITIONCOLUMN_DELIM);
                acquisitionVal.Append(propertyName);
            }

            // The row is written only when the property was present or is being overridden. A call
            // that removes a property not in the list returns true without touching the row.
            if (contained)
            {
                row.BeginEdit();
                row[ACQUISITIONCOLUMN] = acquisitionVal.ToString();
                row.EndEdit();
            }

            return true;
        }

        /// <summary>
        /// Get the acquisition status of an acquisition property, when the object has specified acquisition property..
        /// </summary>
        /// <param name="rowid">The object's rowid.</param>
        /// <param name="propertyName">The column name which specified object property belongs to.</param>
        /// <returns>The status of the property. Null if no acquisition property.</returns>
        public AcquisitionStatus? GetAcquisitionStatus(int rowid, string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
                return null;

            // Use cachedb as API users do.
            try
            {
                PnPRow row = CacheDatabase.GetRow(rowid);
                if (row != null && row.Table != null)
                    return GetAcquisitionStatus(row, propertyName);
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public Dictionary<string, AcquisitionStatus?> GetAcquisitionStatus(int rowid, StringCollection propertyNames)
        {
            Dictionary<string, AcquisitionStatus?> res = new Dictionary<string, AcquisitionStatus?>();
            PnPRow row = CacheDatabase.GetRow(rowid);
            foreach (string prop in propertyNames)
                res.Add(prop, GetAcquisitionStatus(row, prop));
            return res;
        }

        /// <summary>
        /// Get the acquisition status of an acquisition property, when the object has specified acquisition property..
        /// </summary>
        /// <param name="row">The object.</param>
        /// <param name="propertyName">The column name which specified object property belongs to.</param>
        /// <returns>The status of the property. Null if no acquisition property.</returns>
        public AcquisitionStatus? GetAcquisitionStatus(PnPRow row, string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
                return null;

            if (row == null || row.Table == null)
                return null;

            if (!IsAcquisitionProperty(row.Table.Name, propertyName))
                return null;

            if (IsAcquiredProperty(row, propertyName))
            {
                AcquisitionStatus status = AcquisitionStatus.Acquiring;
                PnPTrigger trigger = null;

                if (FindTriggerDerived(row, propertyName, out trigger) && Project.Rules.Contains(trigger.RuleName))
                {
                    PnPPropertyAcquisitionRule rule = Project.Rules[trigger.RuleName] as PnPPropertyAcquisitionRule;
                    if (rule != null && rule.Operator != null)
                    {
                        if (rule.NotOverridable)
                            status |= AcquisitionStatus.NotOverridable;

                        // The shared rule context is pointed at this row, with no source row,
                        // before the operator is run only to probe its status. Earlier context
                        // values are not restored afterwards.
                        RuleManager.RuleEngine.ClassRuleExecutionContext.ProjectObject = Project;
                        RuleManager.RuleEngine.ClassRuleExecutionContext.Database = DataLinksManager.GetPnPDatabase();
                        RuleManager.RuleEngine.ClassRuleExecutionContext.Table = row.Table;
                        RuleManager.RuleEngine.ClassRuleExecutionContext.Row = row;
                        RuleManager.RuleEngine.ClassRuleExecutionContext.SourceRow = null;

                        var helper = new AcquisitionStatusHelper();
                        RuleManager.RuleEngine.ClassRuleExecutionContext.GetVariableValueFailed += helper.GetVariableValueFailed;
                        rule.Operator.Execute(RuleManager.RuleEngine.ClassRuleExecutionContext);
                        RuleManager.RuleEngine.ClassRuleExecutionContext.GetVariableValueFailed -= helper.GetVariableValueFailed;

                        if (helper.LastAcquisitionStatus != null)
                            status |= helper.LastAcquisitionStatus.Value;
                    }
                }

                return status;
            }
            else
            {
                // Reaching here means the property's bare token is present, which is the override
                // marker.
                return AcquisitionStatus.Overidden; // Reason of no acquisition: when it does not have rowid in column : acquisitionX
            }
        }

        /// <summary>
        /// Set IsInitializeOnly flag for a acquisition rule.
        /// </summary>
        /// <param name="property">
        /// The object property to be acquired.
        /// </param>
        /// <param name="initializeOnly">
        /// Specify if source property should be acquired only when it has not been
        /// acquired before. For System initialization, existing linked properties, 
        /// defined as LiveUpdate only, must be initialized in other ways.
        /// </param>
        public bool SetAcquisitionIsInitializeOnly(PnPObjectProperty property, bool initializeOnly)
        {
            if (property == null || !property.Validate())
                return false;

            PnPTrigger trigger;
            if (!FindTrigger(property.ClassName, property.PropertyName, out trigger))
                return false;

            PnPPropertyAcquisitionRule acq = Project.Rules[trigger.RuleName] as PnPPropertyAcquisitionRule;
            if (acq == null)
                return false;
            acq.InitializeOnly = initializeOnly;
            return true;
        }

        /// <summary>
        /// Check IsInitializeOnly flag for a acquisition rule.
        /// </summary>
        /// <param name="property">
        /// The object property to be acquired.
        /// </param>
        public bool? GetAcquisitionIsInitializeOnly(PnPObjectProperty property)
        {
            if (property == null || !property.Validate())
                return null;
            PnPTrigger trigger;
            if (!FindTriggerDerived(property.ClassName, property.PropertyName, out trigger))
                return null;
            PnPPropertyAcquisitionRule acq = Project.Rules[trigger.RuleName] as PnPPropertyAcquisitionRule;
            if (acq == null)
                return null;
            return acq.InitializeOnly;
        }

        /// <summary>
        /// Add an acquisition definition.
        /// </summary>
        /// <param name="definition">
        /// The definition.
        /// </param>
        /// <returns>
        /// True only if the acquisition definition is added successfully.
        /// </returns>
        public bool AddAcquisitionDefinition(PnPAcquisitionDefinition definition)
        {
            if (definition == null || !definition.Validate())
                return false;
            return SetAcquisitionSource(definition.TargetProperty, definition.SourceProperty, definition.InitializeOnly, definition.RelationshipConstraint);
        }

        /// <summary>
        /// Remove an acquisition definition.
        /// </summary>
        /// <param name="property">
        /// The object property to be acquired.
        /// </param>
        /// <returns>
        /// True only if the acquisition definition is removed successfully.
        /// </returns>
        public bool RemoveAcquisitionDefinition(PnPObjectProperty property)
        {
            return SetAcquisitionSource(property, null, null, null);
        }

        /// <summary>
        /// Get all acquisition definitions defined in the acquisition manager.
        /// </summary>
        /// <returns>
        /// All acquisition definitions.
        /// </returns>
        public List<PnPAcquisitionDefinition> GetAcquisitionDefinitions()
        {
            List<PnPAcquisitionDefinition> alldefs = new List<PnPAcquisitionDefinition>();
            // Iterate the existing triggers to find 
            foreach (PnPTrigger tr in Project.Triggers)
            {
                if (Project.Rules.Contains(tr.RuleName))
                {
                    PnPPropertyAcquisitionRule pr = Project.Rules[tr.RuleName] as PnPPropertyAcquisitionRule;
                    if (pr != null)
                    {
                        PnPProperty srcProp = null;
                        PnPAcquisitionRelationship relConstraint = null;
                        if (pr.Operator is PnPAnyRelatedTableColumn)
                        {
                            PnPAnyRelatedTableColumn arp = pr.Operator as PnPAnyRelatedTableColumn;
                            srcProp = new PnPObjectProperty(arp.TableName, arp.ColumnName);
                        }
                        else if (pr.Operator is PnPRelatedTableColumn)
                        {
                            PnPRelatedTableColumn rp = pr.Operator as PnPRelatedTableColumn;
                            srcProp = new PnPObjectProperty(rp.TableName, rp.ColumnName);
                            relConstraint = new PnPAcquisitionRelationship(rp.TargetRole, rp.SourceRole, rp.RelationshipTypeName);
                        }
                        else if (pr.Operator is PnPProjectProperty)
                        {
                            PnPProjectProperty pp = pr.Operator as PnPProjectProperty;
                            srcProp = new PnPProjectProperty(pp.CategoryName, pp.PropertyName);
                        }
                        else if (pr.Operator is PnPDrawingProperty)
                        {
                            PnPDrawingProperty pp = pr.Operator as PnPDrawingProperty;
                            srcProp = new PnPDrawingProperty(pp.CategoryName, pp.PropertyName);
                        }
                        PnPAcquisitionDefinition def = new PnPAcquisitionDefinition(
                            new PnPObjectProperty(pr.Classname, pr.ColumnName), srcProp, pr.InitializeOnly, relConstraint);
                        alldefs.Add(def);
                    }
                }
            }
            return alldefs;
        }

        /// <summary>
        /// Get acquisition definition for an object property.
        /// </summary>
        /// <param name="property">
        /// The object property to be acquired.
        /// </param>
        /// <returns>
        /// The acquisition definition for the object property if it exists, otherwise null.
        /// </returns>
        public PnPAcquisitionDefinition GetAcquisitionDefinition(PnPObjectProperty property)
        {
            return GetAcquisitionDefinitionInternal(property, false);
        }

        /// <summary>
        /// Get acquisition definition for a derived object property.
        /// </summary>
        /// <remarks>
        /// Given a PnPObjectProperty, it is often needed to retrive the corresponding
        /// acquisition definition. However, a PnPObjectProperty can be an acquisition 
        /// result after modifications, in which case GetAcquisitionDefinition returns 
        /// null while GetAcquisitionDefinitionDerived relies on modification algorithm
        /// to return substituted acquisition definition.
        /// </remarks>
        /// <param name="property">
        /// The object property to be acquired.
        /// </param>
        /// <returns>
        /// The acquisition definition for the object property if it exists, otherwise null.
        /// </returns>
        public PnPAcquisitionDefinition GetAcquisitionDefinitionDerived(PnPObjectProperty property)
        {
            return GetAcquisitionDefinitionInternal(property, true);
        }

        internal PnPAcquisitionDefinition GetAcquisitionDefinitionInternal(PnPObjectProperty property,
            bool bConsiderDerived)
        {
            if (property == null)
                return null;

            if (!property.Validate())
            {
                return null;
            }
            if (!IsAcquisitionProperty(property))
            {
                return null;
            }
            PnPTrigger trigger = null;
            if (bConsiderDerived) FindTriggerDerived(property.ClassName, property.PropertyName, out trigger);
            else FindTrigger(property.ClassName, property.PropertyName, out trigger);

            if (trigger == null || !Project.Rules.Contains(trigger.RuleName))
            {
                return null;
            }

            PnPPropertyAcquisitionRule rule = Project.Rules[trigger.RuleName] as PnPPropertyAcquisitionRule;
            if (rule == null || rule.Operator == null)
            {
                return null;
            }
            PnPProperty srcProp = null;
            PnPAcquisitionRelationship relConstraint = null;

            if (rule.Operator is PnPAnyRelatedTableColumn)
            {
                PnPAnyRelatedTableColumn arp = rule.Operator as PnPAnyRelatedTableColumn;
                srcProp = new PnPObjectProperty(arp.TableName, arp.ColumnName);
            }
            else if (rule.Operator is PnPRelatedTableColumn)
            {
                PnPRelatedTableColumn rp = rule.Operator as PnPRelatedTableColumn;
                srcProp = new PnPObjectProperty(rp.TableName, rp.ColumnName);
                relConstraint = new PnPAcquisitionRelationship(rp.TargetRole, rp.SourceRole, rp.RelationshipTypeName);
            }
            else if (rule.Operator is PnPProjectProperty)
            {
                PnPProjectProperty pp = rule.Operator as PnPProjectProperty;
                srcProp = new PnPProjectProperty(pp.CategoryName, pp.PropertyName);
            }

            else if (rule.Operator is PnPDrawingProperty)
            {
                PnPDrawingProperty pp = rule.Operator as PnPDrawingProperty;
                srcProp = new PnPDrawingProperty(pp.CategoryName, pp.PropertyName);
            }
            else if (rule.Operator is PnPTableColumn)
            {
                PnPTableColumn pcp = rule.Operator as PnPTableColumn;
                // A same-table column operator is reported as a source property on the target's
                // own class.
                srcProp = new PnPObjectProperty(property.ClassName, pcp.ColumnName);
            }

            return new PnPAcquisitionDefinition(property,
                srcProp, rule.InitializeOnly, relConstraint);
        }

        /// <summary>
        /// Refresh the acquisition value of the object.
        /// </summary>
        /// <param name="rowid">The object's rowid.</param>
        /// <param name="propertyName">The column name which specified object property belongs to.</param>
        /// <returns>True if property is refreshed successfully.</returns>
        public bool RefreshAcquisitionValue(int rowid, string propertyName)
        {
            return RefreshAcquisitionValue(rowid, propertyName, false);
        }

        private bool RefreshAcquisitionValue(int rowid, string propertyName, bool initializing)
        {
            if (string.IsNullOrEmpty(propertyName))
                return false;

            // Accessing row has more cost than accessing value, but it is required 
            // as input of FindTriggerDerived below which is required for acquisition 
            // modification capability required by some procesure pipeline apps
            //
            // Use cachedb as API users do.
            PnPRow row = CacheDatabase.GetRow(rowid);
            if (row == null || row.Table == null)
                return false;

            PnPTrigger trigger;
            if (!FindTriggerDerived(row, propertyName, out trigger))
                return false;
            if (!Project.Rules.Contains(trigger.RuleName))
                return false;

            bool acquired = true;
            try
            {
                
                PnPPropertyAcquisitionRule rule = Project.Rules[trigger.RuleName] as PnPPropertyAcquisitionRule;
                if (rule != null)
                {
                    var helper = new AcquisitionStatusHelper();
                    // The handler is attached only for this call and detached afterwards. If
                    // ExecuteRule throws, it stays attached to the shared context, because the
                    // detach is not in a finally block.
                    RuleManager.RuleEngine.ClassRuleExecutionContext.GetVariableValueFailed += helper.GetVariableValueFailed;
                    // Executing the rule can reenter this manager recursively through the
                    // acquisition of object, project and drawing properties.
                    RuleManager.RuleEngine.ExecuteRule(rule, row, null); // This does recursive acquisition back to acquiring function for object property and project/drawing ones.
                    RuleManager.RuleEngine.ClassRuleExecutionContext.GetVariableValueFailed -= helper.GetVariableValueFailed;
                    // Only FailedNoSource counts as a failure. An unresolvable (multiple-source)
                    // result still reports success, so the marker is cleared for that property.
                    acquired = helper.LastVaribleOperationStatus != VariableOperationStatus.FailedNoSource;

                    // if we're initializing, flag any acquire properties that are init only
                    if (acquired && initializing && rule.InitializeOnly)
                        SetAcquisitionStatus(rowid, propertyName, AcquisitionStatus.Overidden);
                }
            }

            catch (Exception)
            {
                acquired = false;
            }

            return acquired;
        }

        /// <summary>
        /// Update the external acquisition values of modified objects in specified tables.
        /// </summary>
        /// <param name="dwgId">The ID of the drawing being updated.</param>
        /// <param name="tblNames">The names of tables which contain modified objects.</param>
        /// <returns>True if external acquisitions are updated successfully.</returns>
        public bool UpdateExternalAcquisitionValues(int dwgId, StringCollection tblNames)
        {
            if (DataLinksManager == null || CacheDatabase == null || dwgId == -1)
                return false;

            int start = Environment.TickCount;
            // The timestamp scope wraps the whole update, and it is disposed even when a trigger
            // throws. A failure only shows up as a false return.
            using (new ProjectTimestampScope(project))
            {
                Trace.WriteLine("UpdateExternalAcquisitionValues. Start");
                // Perform the operation in the table in the drawing.
                bool success = true;
                try
                {
                    // Project level update triggers, happening when PnP gets dirty
                    RuleManager.RuleEngine.ProcessTriggers(RuleManager.Project.ProjectRow, PnPTargetObject.Rule, dwgId);

                    // Drawing level update triggers, happeneing when drawing opens
                    if (CacheDatabase.Tables.Contains(DRAWINGSTABLE))
                    {
                        var drawingRow = CacheDatabase.Tables[DRAWINGSTABLE].Rows.Find(dwgId);
                        RuleManager.RuleEngine.ProcessTriggers(drawingRow, PnPTargetObject.Rule, dwgId);
                    }

                    // object level acquisition triggers
                    if (tblNames != null)            
                    {
                        // These are the tables that have been referenced during creation and
                        // deletion of model objects.
                        foreach (string trcls in tblNames)
                        {
                            if (CacheDatabase.Tables.Contains(trcls))
                            {
                                PnPRowIdArray rowids = DataLinksManager.SelectAcPpRowIds(dwgId, trcls);
                                if (rowids.Count > 0)
                                {
                                    // With caching on, rows are fetched one at a time from the
                                    // cache. Otherwise they are fetched in one Select on the
                                    // table.
                                    if (RuleManager.DataLinksManager.EnableCaching)
                                    {
                                        foreach (int rowid in rowids)
                                        {
                                            RuleManager.RuleEngine.ProcessTriggers(
                                                CacheDatabase.GetRow(rowid),
                                                PnPTargetObject.Related, dwgId);
                                        }
                                    }
                                    else
                                    {
                                        PnPRow[] rows = CacheDatabase.Tables[trcls].Select(null, rowids);
                                        foreach (PnPRow row in rows)
                                        {
                                            RuleManager.RuleEngine.ProcessTriggers(row, PnPTargetObject.Related, dwgId);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    success = false;
                }
                int end = System.Environment.TickCount;
                Trace.WriteLine("UpdateExternalAcquisitionValues. End");
                Trace.WriteLine(string.Format("UpdateExternalAcquisitionValues done in {0} ms", end - start));
                return success;
            }
        }

        /// <summary>
        /// Update the external acquisition values of modified objects in specified tables.
        /// </summary>
        /// <param name="dwgId">The ID of the drawing being updated.</param>
        /// <param name="tableName">Name of the table where the updates will be evaluated</param>
        /// <param name="relationshipName">The names of the relationship, i.e. the other object
        /// being related to the rows in the table that this function is called for</param>
        /// <param name="rowIds">Row Ids </param>
        /// <returns>True if external acquisitions are updated successfully.</returns>
        public bool UpdateExternalAcquisitionValues(int dwgId, string tableName, string relationshipName, PnPRowIdArray rowIds)
        {
            // An empty id list counts as success even before the managers are checked.
            if (rowIds.Count == 0)
                return true;

            if (DataLinksManager == null || CacheDatabase == null || dwgId == -1)
                return false;

            int start = Environment.TickCount;

            using (new ProjectTimestampScope(project))
            {
                Trace.WriteLine("UpdateExternalAcquisitionValues. Start");
                // Perform the operation in the table in the drawing.
                bool success = true;
                try
                {
                    if (CacheDatabase.Tables.Contains(tableName))
                    {
                        // Used to look up acquisition triggers/rules
                        PnPRow[] rows = CacheDatabase.Tables[tableName].Select(null, rowIds);
                        foreach (PnPRow row in rows)
                        {
                            // Walk related rows and obtain proper relationship name that was deleted earlier
                            foreach (PnPRelationship rel in CacheDatabase.SelectRowRelationships(row.RowId))
                            {
                                PnPRelationshipType relType = rel.RelationshipType;

                                // This assumes a relationship type with two roles, role 0 and role
                                // 1.
                                PpCommonRelationship commonRel = new PpCommonRelationship(
                                    rel.RelationshipId,
                                    relType.Name,
                                    relType.RoleTypes[0].Name, rel[0], // Symbol
                                    relType.RoleTypes[1].Name, rel[1]); // Line

                                RuleManager.RuleEngine.ProcessTriggers(row, PnPTargetObject.Related, dwgId, commonRel);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    success = false;
                }
                int end = System.Environment.TickCount;
                Trace.WriteLine("UpdateExternalAcquisitionValues. End");
                Trace.WriteLine(string.Format("UpdateExternalAcquisitionValues done in {0} ms", end - start));
                return success;
            }
        }
        private bool FindTrigger(string className, string propertyName, out PnPTrigger trigger)
        {
            // FindTrigger and both FindTriggerDerived overloads share triggerDerivedCache under
            // the same "Class_Property" key. FindTrigger only takes a cached trigger whose rule
            // belongs to the class itself.
            string key = className + "_" + propertyName;
            if (triggerDerivedCache.ContainsKey(key) && IsTriggerOfClass(triggerDerivedCache[key], className))
            {
                trigger = triggerDerivedCache[key];
                return true;
            }

            trigger = RuleManager.FindTrigger(className, propertyName);

            if (trigger != null)
            { // Non-null caching only
                triggerDerivedCache[key] = trigger;
            }

            return trigger != null;
        }
        private bool IsTriggerOfClass(PnPTrigger trigger, string className)
        {
            if (trigger == null || string.IsNullOrEmpty(trigger.RuleName) || !Project.Rules.Contains(trigger.RuleName))
                return false;
            PnPPropertyAcquisitionRule rule = Project.Rules[trigger.RuleName] as PnPPropertyAcquisitionRule;
            return rule != null && string.Equals(rule.Classname, className, StringComparison.OrdinalIgnoreCase);
        }
        private bool FindTriggerDerived(string className, string propertyName, out PnPTrigger trigger)
        {
            string key = className + "_" + propertyName;
            if (triggerDerivedCache.ContainsKey(key))
            {
                trigger = triggerDerivedCache[key];
                return true;
            }

            trigger = RuleManager.FindTriggerDerived(className, propertyName);

            if (trigger != null)
            { // Non-null caching only
                triggerDerivedCache[key] = trigger;
            }

            return trigger != null;
        }
        private bool FindTriggerDerived(PnPRow row, string propertyName, out PnPTrigger trigger)
        {
            // The cache is keyed on class and property name only, so the first trigger resolved
            // for a row of a table is reused for every later row of that table. Only a found
            // trigger is cached, so a miss is looked up again on the next call.
            string key = row.Table.Name + "_" + propertyName;
            if (triggerDerivedCache.ContainsKey(key))
            {
                trigger = triggerDerivedCache[key];
                return true;
            }

            trigger = RuleManager.FindTriggerDerived(row, propertyName);

            if (trigger != null)
            { // Non-null caching only
                triggerDerivedCache[key] = trigger;
            }

            return trigger != null;
        }

        private static string PROJECTTABLE = Project.PROJECTTABLE;
        private static string DRAWINGSTABLE = Project.DRAWINGSTABLE;
        private static string ACQUISITIONCOLUMN = Project.ACQUISITIONCOLUMN;

        /// <summary>
        /// Helper for power property acquisition status 
        /// </summary>
        private class AcquisitionStatusHelper
        {
            // Return value for GetAcquisitionStatus
            internal VariableOperationStatus? LastVaribleOperationStatus;
            // Acquisition status to return
            internal AcquisitionStatus? LastAcquisitionStatus;
            /// <summary>
            /// Callback to GetVariable callback, when get variable value failed.
            /// </summary>
            internal void GetVariableValueFailed(object sender, VariableOperationFailedEventArgs e)
            {
                LastVaribleOperationStatus = e.Status;
                switch (e.Status)
                {
                    case VariableOperationStatus.FailedUnassigned:
                    case VariableOperationStatus.FailedNoSource:
                        LastAcquisitionStatus = AcquisitionStatus.Acquiring | AcquisitionStatus.NoSource;
                        break;
                    case VariableOperationStatus.FailedUnresolvable:
                        LastAcquisitionStatus = AcquisitionStatus.Acquiring | AcquisitionStatus.MultipleSource;
                        break;
                    default:
                        LastAcquisitionStatus = null;
                        break;
                }
            }
        };


    }
}
