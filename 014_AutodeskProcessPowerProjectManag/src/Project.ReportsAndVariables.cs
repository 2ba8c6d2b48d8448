/*
 * Acts on the project's XML document and its DataLinks database. It adds, removes and lists
 * categories and their properties for project, drawing and picklist kinds, and keeps report query
 * file references under /Project/ReportQueryFiles. It loads and saves data views, and reads and
 * writes project variables in a database table through DataLinksManager, caching single lookups in
 * m_projvars until a write or refresh clears them. It also writes the Autodesk_PNP hint
 * dictionaries into drawings and manages a shared lock file next to the project XML. Errors are
 * passed on to the owning plant project as events.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.XPath;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.AutoCAD.ApplicationServices;
using acApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.PnPCommon.Xml;
using Autodesk.ProcessPower.ProjectManager.Migration;

using System.ComponentModel;
using Autodesk.AutoCAD.Interop;
using Autodesk.ProcessPower.PnPCommon;





namespace Autodesk.ProcessPower.ProjectManager
{
    public abstract partial class Project : XmlDocument
    {
        /// <summary>
        /// Builds name/value pairs for one category. Project properties pair each name with its
        /// current value, with null turned into an empty string. Drawing properties pair each name
        /// with its Description, not a value. Picklist items pair Value with Description. Any
        /// exception is reported through FireErrorOccurred and the pairs gathered so far are still
        /// returned, so a failure can yield a partial or empty list rather than throwing.
        /// </summary>
        public List<KeyValuePair<string, string>> GetCategoryDetails(CategoryType type, string sCategoryName)
        {
            List<KeyValuePair<string, string>> properties = new List<KeyValuePair<string, string>>();
            try
            {
                switch (type)
                {
                    case CategoryType.eProject:
                        {
                            // A null metadata list means the category is unknown, and the result
                            // stays empty.
                            List<ProjectProperty> projProps = GetProjectPropertyMetadata(sCategoryName);
                            if (projProps != null)
                            {
                                foreach (ProjectProperty prop in projProps)
                                {
                                    string propValue = GetProjectPropertyValue(prop);
                                    if (propValue == null)
                                        propValue = string.Empty;
                                    properties.Add(new KeyValuePair<string, string>(prop.Name, propValue));
                                }
                            }
                        }
                        break;
                    case CategoryType.eDrawing:
                        {
                            List<DrawingProperty> propMetadata = GetDrawingPropertyMetadata(sCategoryName);
                            if (propMetadata != null)
                            {
                                foreach (DrawingProperty drawProp in propMetadata)
                                {
                                    properties.Add(new KeyValuePair<string, string>(drawProp.Name, drawProp.Description));
                                }
                            }
                        }
                        break;
                    case CategoryType.ePickList:
                            // An unknown picklist name gives an empty result, not an error.
                            if (Picklists.Contains(sCategoryName))
                            {
                                foreach (PnPPicklistItem pItem in Picklists[sCategoryName])
                                {
                                    properties.Add(new KeyValuePair<string,string>(pItem.Value,pItem.Description));
                                }
                            }    
                        break;
                }
            }
            catch (Exception ex)
            {
                ProjectErrorOccurredEventArgs errorArg = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(errorArg);
            }

                return properties;
        }


        /// <summary>
        /// Returns false when the category already exists and bReplaceExisting is false, or when
        /// removing the old category fails. Replacing therefore removes the old category first and
        /// then creates a fresh one with an empty description. Nothing from the old category is
        /// carried over.
        /// </summary>
        public bool AddCategory(CategoryType type, string sCategoryName, bool bReplaceExisting)
        {

            try
            {
                if (IsCategoryExists(type, sCategoryName))
                {
                    if (!bReplaceExisting)
                        return false;

                    // Removal must succeed before re-adding; otherwise the add below could collide
                    // with the category that is still present.
                    if (!RemoveCategory(type, sCategoryName))
                        return false;
                }
                switch (type)
                {
                    case CategoryType.eProject:
                        ProjectCategory pCategory = new ProjectCategory(sCategoryName, string.Empty);
                        return AddProjectCategory(pCategory);

                    case CategoryType.eDrawing:
                        DrawingCategory drawCatgegory = new DrawingCategory(sCategoryName, string.Empty);
                        return AddDrawingCategory(drawCatgegory);

                    case CategoryType.ePickList:
                        // Picklist add failures are swallowed and reported only as a false return,
                        // without raising ErrorOccurred.
                        bool bRet = false;
                        try
                        {
                            Picklists.Add(sCategoryName, string.Empty);
                            bRet = true;
                        }
                        catch
                        {
                        }
                        return bRet;
                }
            }
            catch (Exception ex)
            {
                ProjectErrorOccurredEventArgs errorArg = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(errorArg);
            }
            // Reached after a caught exception, or when the type matches no case.
            return false;
        }

        /// <summary>
        /// Builds a throwaway category object carrying only the name, so the removal helpers can
        /// match on the name. Returns false for a type that matches no case.
        /// </summary>
        public bool RemoveCategory(CategoryType type, string sName)
        {
            switch (type)
            {
                case CategoryType.eProject:
                {
                    ProjectCategory pCategory = new ProjectCategory(sName, string.Empty);
                    return RemoveProjectCategory(pCategory);
                }
                case CategoryType.eDrawing:
                {
                    DrawingCategory driCategory = new DrawingCategory(sName, string.Empty);
                    return RemoveDrawingCategory(driCategory);
                }
                case CategoryType.ePickList:
                    return Picklists.Remove(sName);
            }
            return false;

        }

        /// <summary>
        /// Like AddCategory, an existing property is kept when bReplaceExisting is false, or
        /// removed first when it is true. A failed removal returns false before anything is added.
        /// </summary>
        public bool AddProperty(CategoryType type, string sCategoryName, string sPropName, string sValue, bool bReplaceExisting)
        {
            
            if (IsPropertyExists(type, sCategoryName, sPropName))
            {
                if (!bReplaceExisting)
                    return false;

                if (!RemoveProperty(type, sCategoryName, sPropName))
                    return false;
            }
            switch (type)
            {
                case CategoryType.eProject:
                {
                    ProjectProperty projProperty = new ProjectProperty(sCategoryName, sPropName);
                    // The value is set only after the property definition is added; if the add
                    // fails, control falls to the break and the method returns false.
                    if(AddProjectProperty(projProperty))
                        return SetProjectPropertyValue(projProperty, sValue);
                }
                break;

                case CategoryType.eDrawing:
                {
                        
                    // Drawing properties carry the value in their fourth constructor argument with
                    // an empty third argument, so no separate set call is needed.
                    DrawingProperty drawProperty = new DrawingProperty(sCategoryName, sPropName, string.Empty, sValue);
                    return AddDrawingProperty(drawProperty);
                }

                case CategoryType.ePickList:
                    bool bRet = false;
                    try
                    {
                        // Throws, and so returns false, when the picklist is missing or when its
                        // Add rejects the item.
                        Picklists[sCategoryName].Add(sPropName, sValue);
                        bRet = true;
                    }
                    catch
                    {
                    }
                    return bRet;
                
            }
            return false;

        }

        public bool RemoveProperty(CategoryType type, string sCategoryName, string sPropName)
        {
            switch (type)
            {
                case CategoryType.eProject:
                    {
                    ProjectProperty projProperty = new ProjectProperty(sCategoryName, sPropName);
                    return RemoveProjectProperty(projProperty);
                    }

                case CategoryType.eDrawing:
                    {
                    DrawingProperty drawProperty = new DrawingProperty(sCategoryName, sPropName);
                    return RemoveDrawingProperty(drawProperty);
                    }
                case CategoryType.ePickList:
                    bool bRet = false;
                    // Checked before indexing, so a missing picklist yields false instead of an
                    // exception.
                    if (Picklists.Contains(sCategoryName))
                    {
                        bRet = Picklists[sCategoryName].Remove(sPropName);
                    }
                    return bRet;
                
            }
            return false;
        }

        //  Contains the import export section
        public virtual bool ContainsImportExportSection()
        {
            return false;
        }


        //  Contains the report section
        public virtual bool ContainsReportSection()
        {
            return false;
        }


        //  Returns a list of report query file names.
        public StringCollection GetReportNames()
        {
            // Runs before reading the XML so the names reflect the current document state.
            assertLatestXmlState();
            StringCollection namelist = new StringCollection();
            if (Isloaded())
            {
                // A missing ReportQueryFiles section gives an empty collection.
                XmlNode reportQueryFilesNode = SelectSingleNode("/Project/ReportQueryFiles");
                if (reportQueryFilesNode != null)
                {
                    if (reportQueryFilesNode.HasChildNodes)
                    {
                        foreach (XmlNode queryfileRef in reportQueryFilesNode.ChildNodes)
                        {
                            XmlAttributeCollection qfA = queryfileRef.Attributes;
                            // Each child is read for a name attribute; the collection keeps
                            // document order.
                            namelist.Add(qfA.GetNamedItem("name").Value);
                        }
                    }
                }
            }
            return namelist;
        }


        //  Retrieves the query files given the pathname reference.
        public string GetReportFileName(string name)
        {
            // Returns only the file-name part of the stored fileName attribute, with any directory
            // stripped. It returns null when no report has that name.
            XmlNode report = FindReport(name);
            if (report != null)
            {
                return Path.GetFileName(report.Attributes.GetNamedItem("fileName").Value);
            }
            return null;
        }


        //  Returns the fully pathed qualified pathname.
        public string GetReportResolvedPathName(string name)
        {
            XmlNode report = FindReport(name);
            if (report != null)
            {
                // Resolves first against the directory of the project XML file. If no file exists
                // there, it resolves again against the AutoCAD application folder. That second
                // result is returned even if it also does not exist.
                string filename = FileHelper.ResolveFileName(Path.GetDirectoryName(m_strProjectXML), report);
                if (!File.Exists(filename))
                {
                    filename = FileHelper.ResolveFileName(((AcadApplication)acApp.AcadApplication).Path, report);
                }
                return filename;
            }
            return null;
        }


        //  Returns the pathname relative to the project XML file or DWG path
        public string GetReportRelativePathName(string name)
        {
            XmlNode report = FindReport(name);
            if (report != null)
            {
                // Returns null when the report has no relativeFileName attribute; otherwise the
                // stored value with surrounding whitespace trimmed.
                XmlAttribute node = (XmlAttribute)report.Attributes.GetNamedItem("relativeFileName");
                if (node != null)
                {
                    return node.Value.Trim();
                }
            }
            return null;
        }


        //  Returns true when the reference file is a system query file.
        public bool IsReportSystem(string name)
        {
            bool bIsSys = false;
            XmlNode report = FindReport(name);
            if (report != null)
            {
                XmlAttributeCollection attrs = report.Attributes;
                // The isSystem attribute is compared to "true" ignoring case, so "TRUE" or "True"
                // also counts as a system report.
                if (string.Compare("true", attrs.GetNamedItem("isSystem").Value, true) == 0)
                {
                    bIsSys = true;
                }
            }
            return bIsSys;
        }


        //  Adds a new query file reference.
        public bool AddReport(string name, string pathName, bool bSystem)
        {
            // Fails without changes when the project is not loaded or the name is already used.
            // FindReport matches names ignoring case, so "Bom" and "BOM" collide.
            if (!Isloaded())
                return false;

            XmlNode report = FindReport(name);
            if (report != null)
            {
                return false;
            }

            //Get the ReportQueryFiles element
            XmlNode reportQueryFilesNode = SelectSingleNode("/Project/ReportQueryFiles");
            if (reportQueryFilesNode == null)
            {
                // The section element must already exist; this method does not create it.
                return false;
            }

            report = CreateElement("ReportFile");
            XmlAttribute attr = CreateAttribute("name");
            attr.Value = name;
            report.Attributes.Append(attr);

            string strPrjDir = Path.GetDirectoryName(m_strProjectXML);
            // The path attributes are written through FileHelper relative to the project XML
            // directory, between the name and isSystem attributes.
            FileHelper.SetPathInXmlnode(this, strPrjDir, ref report, pathName);
            
            attr = CreateAttribute("isSystem");
            attr.Value = bSystem ? "true" : "false";
            report.Attributes.Append(attr);

            // Only the in-memory document changes here; persisting it to disk is left to whatever
            // saves the project XML.
            reportQueryFilesNode.AppendChild(report);
            return true;
        }


        //  Removes the named query file reference.
        public bool EraseReport(string name)
        {
            XmlNode report = FindReport(name);
            if (report != null)
            {
                // Detaches the element from its parent; returns false when no report of that name
                // exists.
                report.ParentNode.RemoveChild(report);
                return true;
            }
            return false;
        }


        //	Finds a query file reference and returns its XmlNode.
        public XmlNode FindReport(string name)
        {
            assertLatestXmlState();
            //  Get the ReportQueryFile element.
            if (Isloaded())
            {
                XmlNode queryFileListNode = SelectSingleNode("/Project/ReportQueryFiles");
                if (queryFileListNode != null && queryFileListNode.HasChildNodes)
                {
                    foreach (XmlNode queryFileNode in queryFileListNode.ChildNodes)
                    {
                        XmlAttributeCollection attrs = queryFileNode.Attributes;
                        // Case-insensitive match; the first matching child in document order wins.
                        if (string.Compare(name, attrs.GetNamedItem("name").Value, true) == 0)
                        {
                            return queryFileNode;
                        }
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Gets the Set of DataViewProperties
        /// </summary>
        public System.Collections.Generic.List<ProjectDataView> Views
        {
            get
            {
                // Created lazily so callers never see a null list.
                if (m_dataviews == null)
                    m_dataviews = new List<ProjectDataView>();
                return m_dataviews;
            }
            set
            {
                //Empty it or assign it
                if (null == value)
                {
                    // Assigning null empties the existing list in place instead of dropping it, so
                    // references already held to that list see it become empty.
                    if (null == m_dataviews)
                        m_dataviews = new List<ProjectDataView>();
                    m_dataviews.Clear();
                }
                else
                {
                    m_dataviews = value;
                }
            }
        }

        /// <summary>
        /// Load the Data Views
        /// </summary>
        private void LoadDataViews()
        {
            try
            {
                // The list is cleared before reading. If the section is missing or deserialization
                // throws, which is swallowed, the project is left with no views.
                Views.Clear();
                XmlElement xmlRoot = (XmlElement)DocumentElement.SelectSingleNode(PROJECTDATAVIEWS);
                if (null == xmlRoot) return;
                // Replaces the list instance with the deserialized one rather than filling the
                // cleared list.
                Views = PnPProjectUtils.XmlNodeToEnumerableObject<List<ProjectDataView>>(xmlRoot);
            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Save the Data views
        /// </summary>
        private void SaveDataViews()
        {
            try
            {

                // The current Views list is serialized into a detached element named
                // PROJECTDATAVIEWS.
                XmlElement dataViewsElement = PnPProjectUtils.EnumerableObjectToXmlElement(Views, PROJECTDATAVIEWS);

                XmlNode viewsNode = DocumentElement.SelectSingleNode(PROJECTDATAVIEWS);
                if (null != viewsNode)
                {
                    // An existing section is swapped for the imported new element. ImportNode is
                    // needed because the element may belong to a different XmlDocument. If
                    // serialization produced nothing, the old section is only emptied and its
                    // element is kept.
                    if (null != dataViewsElement)
                        viewsNode.ParentNode.ReplaceChild(ImportNode(dataViewsElement, true), viewsNode);
                    else
                        viewsNode.RemoveAll();
                }
                else
                {
                    // With no existing section, the new one is appended under the root; when there
                    // is nothing to write, the document is left untouched.
                    if (null != dataViewsElement)
                        DocumentElement.AppendChild(ImportNode(dataViewsElement, true));
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Guard used by every database-backed method below; it throws a localized error when no
        /// DataLinksManager is attached.
        /// </summary>
        protected virtual void CheckInitialized()
        {
            if (null == DataLinksManager)
                throw new Exception(LocalResources.IDS_ERR_PROJECT_NOT_INITALIZED);

        }

        /// <summary>
        /// Throws when the project database lacks the expected table, which is treated as an
        /// incompatible project format.
        /// </summary>
        protected void CheckProjectTable(PnPDatabase db, string tabname)
        {
            if (!db.Tables.Contains(tabname))
                throw new Exception(LocalResources.IDS_ERR_INCOMPATIBLE_PROJECT_FORMAT);

        }


        /// <summary>
        /// Each call commits through AcceptChanges right away, so registry changes are not batched
        /// with other pending edits.
        /// </summary>
        public void CreateTagRegistry(string tagregistry)
        {
            CheckInitialized();
            DataLinksManager dlkMgr = DataLinksManager;
            dlkMgr.CreateTagRegistry(tagregistry);
            dlkMgr.AcceptChanges();


        }
        public void EnlistColumnInTagRegistry(string tagregistry, string tabname, string colname)
        {
            CheckInitialized();
            DataLinksManager dlkMgr = DataLinksManager;
            dlkMgr.EnlistColumnInTagRegistry(tagregistry, tabname, colname);
            dlkMgr.AcceptChanges();

        }


        /// <summary>
        /// Subscribes to tag registry events of the current manager; TerminateTagRegistry must run
        /// against the same manager to undo it.
        /// </summary>
        private void InitializeTagRegistry()
        {
            if (null != m_dataLinkManager)
            {
                m_dataLinkManager.TagRegistryEventOccurred += new TagRegistryEventHandler(dataLinkManager_TagRegistryEventOccurred);
            }
        }
        private void TerminateTagRegistry()
        {
            if (null != m_dataLinkManager)
            {
                // Unsubscribing with a new delegate works because delegates compare equal when
                // they have the same target and method.
                m_dataLinkManager.TagRegistryEventOccurred -= new TagRegistryEventHandler(dataLinkManager_TagRegistryEventOccurred);
            }
        }


        /// <summary>
        /// Forwards the manager's tag registry event, unchanged, to TagRegistryEventHandler.
        /// </summary>
        void dataLinkManager_TagRegistryEventOccurred(object sender, TagRegistryEventArgs e)
        {
            TagRegistryEventHandler(sender, e);
        }


        //  Returns true when it detects the required project nodes.
        public virtual bool HasAllProjectElements(XmlDocument doc)
        {
            // Starts false, so an empty ProjectElements list makes the result false.
            bool bIsFound = false;
            foreach (string name in ProjectElements)
            {
                // The "//" prefix matches the element at any depth, not only as a direct child of
                // the root. The loop stops at the first name that is not found.
                bIsFound = doc.DocumentElement.SelectSingleNode("//" + name) != null;
                if (!bIsFound)
                    break;
            }
            return bIsFound;
        }

        /// <summary>
        /// Reads the project file fresh from disk into a separate document, so edits not yet saved
        /// in this instance do not affect the check. A missing or malformed file throws from Load.
        /// </summary>
        public bool IsValidProjectFile()
        {
            string prjfile = ProjectXmlFile;
            bool bIsValid = false;

            XmlDocument doc = new XmlDocument();
            doc.Load(prjfile);


            //Determine the version based on the xml content
            //if no version element is found then the version should be the first version.
            string version;
            // A root with no ProjectVersion child is treated as the first version, VERSION_0.
            XmlNode projectVersionNode = doc.DocumentElement.SelectSingleNode("ProjectVersion");
            if (null == projectVersionNode)
            {
                version = PnPProjectMigrationHelper.VERSION_0;
            }
            else
            {
                version = projectVersionNode.InnerText;
            }

            // An unsupported version throws rather than returning false, so callers must handle
            // both outcomes.
            if (!PnPProjectMigrationHelper.IsSupportedVersion(version))
                throw new Exception(LocalResources.IDS_ERR_UNSUPPORTED_PROJECT_VERSION);

            // The root must be named exactly "Project" (case-sensitive) before the element check
            // runs.
            bIsValid = doc.DocumentElement.Name == "Project";
            if (bIsValid)
                bIsValid = HasAllProjectElements(doc);
            return bIsValid;
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void MigrateRulesToTriggers()
        {
            // Does nothing unless the project reports VERSION_1.
            if (Version != PnPProjectMigrationHelper.VERSION_1)
                return;
            foreach (PnPRule rule in Rules)
            {
                // GetType compares exact runtime types, so only rules whose type is exactly
                // PnPClassRule reach the trigger call; subclasses are skipped.
                if (rule.GetType() != typeof(PnPClassRule))
                {
                    continue;
                }
                if (rule.GetType() == typeof(PnPPropertyAcquisitionRule))
                {
                    continue;
                }

                RuleManager.AddSelfTrigger((PnPClassRule)rule);
            }
        }


        /// <summary>
        /// With no manager attached, only the early return happens and the cache is left as is.
        /// </summary>
        private void RefreshProjectVariables()
        {
            if (null == m_dataLinkManager) return;
            PnPDatabase db = m_dataLinkManager.GetPnPDatabase();
            // Rows are refreshed only when the database does not use a persistent local cache and
            // the table exists. The following Select reloads them.
            if (!db.UsingPersistentLocalCache && db.Tables.Contains(PROJECTVARIABLESTABLE))
            {
                db.Tables[PROJECTVARIABLESTABLE].RefreshCachedRows();
                db.Tables[PROJECTVARIABLESTABLE].Select();
            }

            // Dropping the dictionary makes the next GetProjectVariable read from the database
            // again.
            m_projvars = null;

        }
        /// <summary>
        /// Lookup with a case-insensitive cache in front of the database. A cached null records a
        /// name already found missing, so repeated misses skip the query. Example: the first call
        /// for "Area" with no row stores null and returns false; a later call for "AREA" hits that
        /// null entry and returns false with an empty string without querying.
        /// </summary>
        public bool GetProjectVariable(string strName, out string strValue)
        {
            if (null == m_projvars)
            {
                m_projvars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            if (m_projvars.TryGetValue(strName, out strValue))
            {
                if (null == strValue)
                {
                    strValue = string.Empty;
                    return false;
                }
                else
                {
                    return true;
                }
            }

            PnPRow row = GetProjectVariableRow(strName);

            if (null != row)
            {
                // The cell value is converted with ToString and cached under the requested name,
                // so a later lookup differing only in case reuses it.
                strValue = row[PROJECTVARIABLESVALUECOLUMN].ToString();
                m_projvars[strName] = strValue;
                return true;
            }
            else
            {
                m_projvars[strName] = null;
                strValue = string.Empty;
                return false;
            }

        }

        /// <summary>
        /// Updates the value of an existing row or inserts a new name/value row, then commits only
        /// that row id. Clearing m_projvars afterwards keeps cached reads from returning the old
        /// value.
        /// </summary>
        public bool SetProjectVariable(string strName, string strValue)
        {
            PnPDatabase db = m_dataLinkManager.GetPnPDatabase();
            PnPRow row = GetProjectVariableRow(strName);

            PnPRowIdArray ids = new PnPRowIdArray();

            if (null != row)
            {
                row[PROJECTVARIABLESVALUECOLUMN] = strValue;
                ids.AddLast(row.RowId);
            }
            else
            {
                PnPTable tab = db.Tables[PROJECTVARIABLESTABLE];
                PnPRow newrow = tab.NewRow();
                newrow[PROJECTVARIABLESNAMECOLUMN] = strName;
                newrow[PROJECTVARIABLESVALUECOLUMN] = strValue;
                tab.Rows.Add(newrow);
                ids.AddLast(newrow.RowId);
            }

            if (ids.Count > 0)
                db.AcceptChanges(ids);
            m_projvars = null;
            return true;

        }

        public Dictionary<string, string> GetProjectVariables(string pvarwcard)
        {
            // A null or empty pattern passes a null filter, which selects every row. Otherwise the
            // name column is quoted as an identifier, the pattern as a literal, and they are
            // joined in a SQL LIKE test.
            string filter = string.IsNullOrEmpty(pvarwcard) ? null :
                string.Format("{0} like {1}", PnPDatabase.ToSQLIdentifier(PROJECTVARIABLESNAMECOLUMN),
                PnPDatabase.ToSQLLiteral(pvarwcard));
            return GetProjectVariablesByFilter(filter);
        }

        /// <summary>
        /// Updates many variables in one commit. Rows whose names match keys of vals are updated;
        /// every other key becomes a new row. Matched keys are removed from the caller's dictionary
        /// as rows are updated, so after the call vals holds only the names that were inserted.
        /// </summary>
        public void SetProjectVariables(Dictionary<string, string> vals)
        {
            if (null == vals || vals.Count == 0)
                return;

            CheckInitialized();

            PnPDatabase db = m_dataLinkManager.GetPnPDatabase();
            CheckProjectTable(db, PROJECTVARIABLESTABLE);
            PnPTable variabletable = db.Tables[PROJECTVARIABLESTABLE];


            // Builds a filter of the form "<name column> in (<literal>,<literal>)", quoting each
            // key with ToSQLLiteral. For keys A and B this gives "<column> in (<A>,<B>)".
            StringBuilder filter = new StringBuilder(1024);
            filter.Append(string.Format("{0} in (", PROJECTVARIABLESNAMECOLUMN));
            bool bFirst = false;
            foreach (string strvar in vals.Keys)
            {
                // Despite its name, bFirst becomes true after the first literal, so a comma is
                // written before every literal except the first.
                if (bFirst) filter.Append(",");
                filter.Append(PnPDatabase.ToSQLLiteral(strvar));
                bFirst = true;
            }
            filter.Append(")");


            PnPRowIdArray ids = new PnPRowIdArray();

            foreach (PnPRow row in GetProjectVariablesRows(filter.ToString()))
            {
                string rvname = row[PROJECTVARIABLESNAMECOLUMN] as string;
                string newval = null;
                // The lookup uses the comparer of the caller's dictionary, so whether case is
                // ignored depends on how vals was built.
                if (vals.TryGetValue(rvname, out newval))
                {
                    row[PROJECTVARIABLESVALUECOLUMN] = newval;
                    ids.AddLast(row.RowId);
                    vals.Remove(rvname);
                }
            }

            // Whatever keys remain had no existing row and are added as new rows.
            foreach (KeyValuePair<string, string> nvpair in vals)
            {
                PnPRow newrow = variabletable.NewRow();
                newrow[PROJECTVARIABLESNAMECOLUMN] = nvpair.Key;
                newrow[PROJECTVARIABLESVALUECOLUMN] = nvpair.Value;
                variabletable.Rows.Add(newrow);
                ids.AddLast(newrow.RowId);

            }

            // Existing and new rows are committed together in one AcceptChanges call over the
            // collected row ids. The cached m_projvars is then cleared, as in
            // SetProjectVariable.
            if (ids.Count > 0)
                db.AcceptChanges(ids);
            m_projvars = null;
        }

        /// <summary>
        /// Returns the rows of the variables table that match the filter; a null filter is passed
        /// straight to Select, which GetProjectVariables relies on to return all rows.
        /// </summary>
        internal PnPRow[] GetProjectVariablesRows(string filter)
        {
            CheckInitialized();
            PnPDatabase db = m_dataLinkManager.GetPnPDatabase();
            CheckProjectTable(db, PROJECTVARIABLESTABLE);
            PnPTable variabletable = db.Tables[PROJECTVARIABLESTABLE];
            return variabletable.Select(filter);

        }

        internal Dictionary<string, string> GetProjectVariablesByFilter(string filter)
        {

            PnPRow[] rows = GetProjectVariablesRows(filter);

            return GetProjectVariablesFromRows(rows);


        }

        /// <summary>
        /// Builds a plain case-sensitive dictionary, unlike the m_projvars cache. A later row with
        /// the same name overwrites an earlier one. A row whose read or insert throws is skipped
        /// silently; a null name, for instance, fails on the dictionary key and is dropped.
        /// </summary>
        internal Dictionary<string, string> GetProjectVariablesFromRows(PnPRow[] rows)
        {
            Dictionary<string, string> vals = new Dictionary<string, string>();
            if (null != rows)
            {
                foreach (PnPRow row in rows)
                {

                    try
                    {
                        string rvname = row[PROJECTVARIABLESNAMECOLUMN] as string;
                        string rvval = row[PROJECTVARIABLESVALUECOLUMN] as string;
                        vals[rvname] = rvval;
                    }
                    catch
                    {
                    }
                }
            }
            return vals;

        }
        internal PnPRow GetProjectVariableRow(string strName)
        {
            CheckInitialized();
            PnPDatabase db = m_dataLinkManager.GetPnPDatabase();
            CheckProjectTable(db, PROJECTVARIABLESTABLE);
            // Uses an exact equality filter on the name column, with both sides quoted by
            // PnPDatabase.
            PnPRow[] rows = db.Tables[PROJECTVARIABLESTABLE].Select(
                string.Format("{0}={1}",
                PnPDatabase.ToSQLIdentifier(PROJECTVARIABLESNAMECOLUMN),
                PnPDatabase.ToSQLLiteral(strName)));

            // When several rows share the name, only the first one returned is used.
            if (null != rows && rows.Length > 0)
                return rows[0];
            return null;
        }

        /// <summary>
        /// Walks from the given class table up through BaseTable links, collecting names from the
        /// most derived class upward. It stops before a table named pnpbase, compared ignoring
        /// case, or at the end of the chain. Example: a chain A, then B, then PnPBase gives [A, B].
        /// An empty name or an unknown table returns an empty collection.
        /// </summary>
        public StringCollection GetNamesInClassHierarchy(string strClassName)
        {
            StringCollection names = new StringCollection();
            if (string.IsNullOrEmpty(strClassName))
                return names;
            CheckInitialized();
            PnPDatabase db = m_dataLinkManager.GetPnPDatabase();
            if (!db.Tables.Contains(strClassName))
                return names;

            PnPTable table = db.Tables[strClassName];
            while (null != table)
            {

                if (string.Compare(table.Name, "pnpbase", true) == 0) break;

                names.Add(table.Name);
                table = table.BaseTable;

            }
            return names;
        }

        /// <summary>
        /// Get List of listed drawing Ids that are out of sync with the database
        /// </summary>
        private Dictionary<int, bool> GetOutOfSyncDwgSet()
        {
            // Snapshot of the out-of-sync drawing ids, meant to be passed to GetOutOfSyncDiff
            // later; only the keys matter, and every value is false.
            Dictionary<int, bool> dwgids = new Dictionary<int, bool>();
            PnPRowIdArray ids = DataLinksManager.GetDrawingIdsOutOfSync();
            foreach (int dwgid in ids)
            {
                dwgids[dwgid] = false;
            }
            return dwgids;

        }

        /// <summary>
        /// Get the new drawing Ids
        /// </summary>
        private PnPRowIdArray GetOutOfSyncDiff(Dictionary<int, bool> dwgBeforeSet)
        {
            // Returns ids that are out of sync now but were not in the earlier snapshot. Example:
            // snapshot {3, 5} and current {3, 5, 8} give {8}. Ids that have since come back in
            // sync are not reported.
            PnPRowIdArray dwgAfters = DataLinksManager.GetDrawingIdsOutOfSync();
            PnPRowIdArray newIDs = new PnPRowIdArray();

            foreach (int dwgid in dwgAfters)
            {
                if (!dwgBeforeSet.ContainsKey(dwgid))
                    newIDs.AddLast(dwgid);

            }
            return newIDs;
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public virtual bool WriteHintToDictionary(Autodesk.AutoCAD.DatabaseServices.Transaction ta, Autodesk.AutoCAD.DatabaseServices.Database db,
            string dwgguid, string filename, string sProjectPartType)
        {
            bool bModified = false;
            // Stores the negation of the current undo state so the finally block can restore it.
            // If recording was on, bUndoState is false, and DisableUndoRecording(false) turns
            // recording back on.
            bool bUndoState = !db.UndoRecording;

            try
            {
                db.DisableUndoRecording(true);
                // Makes sure the named objects dictionary holds an Autodesk_PNP dictionary,
                // creating and registering it with the transaction when absent.
                DBDictionary nod = ta.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;
                DBDictionary entry = null;

                if (!nod.Contains("Autodesk_PNP"))
                {
                    entry = new DBDictionary();
                    nod.SetAt("Autodesk_PNP", entry);
                    ta.AddNewlyCreatedDBObject(entry, true);
                    bModified = true;
                }
                else
                {
                    entry = ta.GetObject(nod.GetAt("Autodesk_PNP"), OpenMode.ForWrite) as DBDictionary;
                }

                string[] namedEntries =
				{
					"PNP_PROJECTMGR",
					"PNP_STYLES",
					"PNP_TAGFORMAT",
				};

                // Adds each fixed sub-dictionary that is missing; existing ones are left
                // untouched.
                foreach (string entryName in namedEntries)
                {
                    if (!entry.Contains(entryName))
                    {
                        DBDictionary namedEntry = new DBDictionary();
                        entry.SetAt(entryName, namedEntry);
                        ta.AddNewlyCreatedDBObject(namedEntry, true);
                        bModified = true;
                    }
                }

                //Create the DrawingHintInfo Object
                PnPDrawingHintInfo phintObj = new PnPDrawingHintInfo(ta, db);

                // The hint records the drawing's identity, its path, the project and plant project
                // XML files, the part type and the current drawing format version. This requires
                // m_OwnerPlantProject to be set.
                phintObj.FileGuid = dwgguid;
                phintObj.FilePath = filename;
                phintObj.ProjectXML = this.m_strProjectXML;
                phintObj.PlantProjectXML = this.m_OwnerPlantProject.FileName;
                phintObj.FileType = sProjectPartType;
                phintObj.Version = PnPProjectUtils.DWG_VERSION_CURRENT;

                // Marks the drawing modified whenever the hint object was written, even if all
                // dictionaries already existed.
                bModified = true;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception e)
            {
                // Only AutoCAD runtime exceptions are caught; the message goes to the active
                // document's editor when any document is open, and false is returned. Other
                // exceptions propagate after the finally block restores undo recording.
                if (acApp.DocumentManager.Count > 0)
                {
                    acApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage(e.ToString());
                }
                bModified = false;
            }
            finally
            {
                db.DisableUndoRecording(bUndoState);
            }


            return bModified;
        }

        /// <summary>
        /// Subscribes to the current manager's errors; RemoveDLMEventHandler must run before the
        /// manager is replaced so that the handler is detached from the same instance.
        /// </summary>
        private void AddDLMEventHandler()
        {
            if (m_dataLinkManager != null)
                m_dataLinkManager.ErrorOccurred += new ErrorOccurredEventHandler(m_dataLinkManager_ErrorOccurred);
        }

        private void RemoveDLMEventHandler()
        {
            if (m_dataLinkManager != null)
                m_dataLinkManager.ErrorOccurred -= new ErrorOccurredEventHandler(m_dataLinkManager_ErrorOccurred);
        }

        void m_dataLinkManager_ErrorOccurred(object sender, Autodesk.ProcessPower.DataLinks.ErrorOccurredEventArgs e)
        {
            // Wraps the DataLinks error and routes it through the same path as the project's own
            // errors.
            ProjectErrorOccurredEventArgs errorArg = new ProjectErrorOccurredEventArgs(this, e);
            FireErrorOccurred(errorArg);
        }

        /// <summary>
        /// Errors are raised on the owning plant project; with no owner they are dropped.
        /// </summary>
        protected void FireErrorOccurred(ProjectErrorOccurredEventArgs args)
        {
            if (OwnerPlantProject != null)  
                OwnerPlantProject.FireErrorOccurred(args);

        }

      

        /// <summary>
        /// Add-drawing notifications are forwarded to the owning plant project with this project as
        /// the source; with no owner nothing is raised.
        /// </summary>
        internal void FireDrawingBeginAdd(string dwgname)
        {
            if (OwnerPlantProject != null)
            {
                OwnerPlantProject.FireDrawingBeginAdd(this, dwgname);
            }
        }

        internal void FireDrawingEndAdd(string dwgname, bool bSuccess)
        {
            if (OwnerPlantProject != null)
                OwnerPlantProject.FireDrawingEndAdd(this, dwgname, bSuccess);
        }

        /// <summary>
        /// Takes a shared lock on the lock file named by LockFileName. If the lock is not obtained,
        /// the FileLock is disposed and the field reset, so m_prjLock is non-null only while a lock
        /// is held. Returns false also when there is no project XML path.
        /// </summary>
        internal bool CreateLock()
        {
            string lockfile = LockFileName;
            if (string.IsNullOrEmpty(lockfile))
                return false;
            m_prjLock = new FileLock(lockfile, LockType.Shared);
            if (!m_prjLock.Locked)
            {
                m_prjLock.Dispose();
                m_prjLock = null;
                return false;
            }
            return true;
        }

        internal void DestroyLock()
        {
            if (null != m_prjLock)
            {
                // Calls DropFile on the lock before disposing it and clearing the field, so
                // repeated calls are harmless.
                m_prjLock.DropFile();
                m_prjLock.Dispose();
                m_prjLock = null;
            }
        }

        /// <summary>
        /// With no lock held there is nothing to upgrade, and true is returned; otherwise the
        /// FileLock decides.
        /// </summary>
        internal bool UpgradeLock()
        {
            if (null == m_prjLock)
                return true;
            return m_prjLock.UpgradeLock();
        }
        /// <summary>
        /// Same convention as UpgradeLock: no lock counts as success.
        /// </summary>
        internal bool DowngradeLock()
        {
            if (null == m_prjLock)
                return true;
            return m_prjLock.DowngradeLock();
        }

        /// <summary>
        /// Reports None when no lock is held, else the FileLock's current type.
        /// </summary>
        internal LockType LockType
        {
            get
            {
                if (null == m_prjLock)
                    return LockType.None;
                return m_prjLock.LockType;
            }

        }



        /// <summary>
        /// Appends ".plck" to the full project XML path; for example "Project.xml" gives
        /// "Project.xml.plck" in the same folder.
        /// </summary>
        private string LockFileName
        {
            get
            {
                if (string.IsNullOrEmpty(m_strProjectXML))
                    return string.Empty;
                return string.Format("{0}.{1}", m_strProjectXML, "plck");
            }
        }


        /// <summary>
        /// Base implementation returns an empty id array; derived project types may override it.
        /// </summary>
        public virtual PnPRowIdArray GetGroupIds(Database dwg, bool hasItems)
        {
            return new PnPRowIdArray();
        }

        /// <summary>
        /// Base projects report spec checking as disabled for every object.
        /// </summary>
        public virtual OffSpecCheckingStatus IsOnSpec(ObjectId id, DataLinksManager dlMgr)
        {
            return OffSpecCheckingStatus.Disabled;
        }

        public virtual bool IsSpecDrivenProject()
        {
            return false;
        }


        /// <summary>
        /// Clears the existing cache.
        /// </summary>
        public virtual void ClearCache()
        {

        }

        public event SpecDrivenPnIdProjectTypeChangedEventHandler SpecDrivenPnIdProjectTypeChanged;

        public event PipeSpecsModifiedEventHandler PipeSpecsModified;

        /// <summary>
        /// Raises PipeSpecsModified with this project as sender when any handlers are attached.
        /// </summary>
        protected virtual void RaisePipeSpecsModifiedEvent(PipeSpecsEventArgs args)
        {
            if (PipeSpecsModified != null)
            {
                PipeSpecsModified(this, args);
            }
        }   

        /// <summary>
        /// Raises SpecDrivenPnIdProjectTypeChanged with this project as sender when any handlers
        /// are attached.
        /// </summary>
        protected virtual void RaiseSpecDrivenPnIdProjectTypeChangedEvent(SpecDrivenPnIdProjectTypeEventArgs args)
        {
            if (SpecDrivenPnIdProjectTypeChanged != null)
            {
                SpecDrivenPnIdProjectTypeChanged(this, args);
            }
        }

        /// <summary>
        /// Created on first access, bound to this project, and reused afterwards.
        /// </summary>
        internal RuleManager RuleManager
        {
            get
            {
                if (null == m_ruleManager)
                {
                    m_ruleManager = new RuleManager(this);
                }
                return m_ruleManager;
            }
        }

        
        /// <summary>
        /// Resumes event handling in the rule engine; it pairs with DisableRules and creates the
        /// RuleManager if needed.
        /// </summary>
        public void EnableRules()
        {
            RuleManager.RuleEngine.ResumeHandlingEvents();
        }

        /// <summary>
        /// Stops the rule engine from handling events until EnableRules is called.
        /// </summary>
        public void DisableRules()
        {
            RuleManager.RuleEngine.StopHandlingEvents();
        }
    }
}
