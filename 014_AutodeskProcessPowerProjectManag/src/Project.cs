/*
 * Keeps a project's settings as an XML document and builds new projects from a template project.
 * assertLatestXmlState compares the project file's last write time with the stored timestamp; when
 * they differ it reloads the XML and then the tables, data views, rules, triggers and
 * import/export maps, in that order. CreateCommonProject copies template files into subfolders of
 * the new project and builds its data cache database. It then copies the table hierarchy,
 * relationship types, rules, triggers and views while the owner plant project is temporarily
 * swapped. The display-name helpers try the string table first, then the DisplayName attribute,
 * then the column's own display name. Their "unique" variants append the internal name when two
 * entries share a display name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

using db = Autodesk.ProcessPower.DataObjects;
using System.ComponentModel;
using Autodesk.ProcessPower.ProjectManager.Migration;
using Autodesk.ProcessPower.SyncExtension;
using Autodesk.ProcessPower.SyncExtension.SolutionSpecific;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.Common;
using System.Collections.Specialized;

using System.Linq;



namespace Autodesk.ProcessPower.ProjectManager
{
    public abstract partial class Project : XmlDocument
    {
        //
        // Project API abstraction layer
        //
        private string  m_strProjectXML;
        /// <summary>
        /// Isloaded reports true only when this flag is set, a document element exists and the
        /// project XML path is non-empty.
        /// </summary>
        private bool m_bLoaded;
        /// <summary>
        /// The constructor starts every project as read-only.
        /// </summary>
        private bool m_bReadOnly;
        private bool m_bSchemaOrPssReadOnly;
        /// <summary>
        /// Cleared by the constructor; nothing here reads it.
        /// </summary>
        private CustomContext m_ctx;
        private string m_projName;
        private string m_projDescription;
        private string m_toolPaletteGroupNameForPnid;
        private string m_toolPaletteGroupNameForPiping;
        private string m_substPalettesFile;
        /// <summary>
        /// Last write time in UTC that the loaded XML matches; assertLatestXmlState reloads
        /// whenever the file's current time differs from this value in either direction.
        /// </summary>
        private System.DateTime m_timeStamp;

        // Data links manager
        protected Autodesk.ProcessPower.DataLinks.DataLinksManager m_dataLinkManager;
        
        // Collection of Project Data View
        private int m_prjId = -1;
        /// <summary>
        /// The view, trigger and rule collections start empty rather than null, so
        /// assertLatestXmlState and CreateCommonProject can fill or enumerate them on a fresh
        /// instance.
        /// </summary>
        private List<ProjectDataView> m_dataviews = new List<ProjectDataView>();
        private PnPTriggersCollection m_triggers = new PnPTriggersCollection();
        private PnPRulesCollection m_rules = new PnPRulesCollection();

        // Project column order and visibility
        private PnPDataGridColumnPersist m_projectDefaultColumnOrder =null;

        // Project Import Export Maps

        private PnPImportExportMapCollection m_importExportMaps = null;

        private PlantProject m_OwnerPlantProject;
        /// <summary>
        /// Backing field for SuppressTimestampChecks; while it is true, assertLatestXmlState
        /// neither reads the file time nor reloads anything.
        /// </summary>
        private bool m_bSuppressTimestampChecks;
        /// <summary>
        /// Cached spec sheets directory; null means the value has not been read from the XML yet,
        /// and the setter resets it to null.
        /// </summary>
        private string m_sSpecSheetsDirectory;

        // Audit work off objects
        string m_auditDrawingName = string.Empty;
        string m_auditTagRegistry = string.Empty;

        /// <summary>
        /// All three checks must pass, so a project with a parsed document but no file path still
        /// counts as not loaded, and assertLatestXmlState will not try to read a file time for it.
        /// </summary>
        public bool Isloaded()
        {
            if (!m_bLoaded || DocumentElement == null)
                return false;
            if (string.IsNullOrEmpty(m_strProjectXML))
                return false;
            return true;
        }

        // Project constructor
        protected Project()
        {
            // Register custom rule constructor
            RegisterCustomRule(typeof(PnPPropertyAcquisitionRule));
            // The constructor resets the load state, context and column order, so Isloaded returns
            // false until content is loaded.
            m_strProjectXML = null;
            m_bLoaded = false;
            m_ctx = null;
            m_bReadOnly = true;
            m_projectDefaultColumnOrder = null;
            
            // clean up any old picklist instance.
            m_picklists = null;
            // The picklist manager is created once per instance and bound to this project.
            m_picklistManager = new PnPPicklistProvidersManager(this);
        }

        //
        // Project Backstop Properties
        //
        public virtual object ConnectionManager
        {
            get
            {
                // The base class has no connection manager; overrides supply one.
                return null;
            }
        }

        public virtual Autodesk.ProcessPower.ProjectManager.ProjectUnitsType ProjectUnitsType
        {
            get
            {
                // The base class reports unknown units, and its setter ignores the value.
                return ProjectUnitsType.eUnknown;
            }
            set
            {
            }
        }

        //
        // Getters and Setters for project diectories.
        //
        public string SpecSheetsDirectory
        {
            get
            {
                // The freshness check runs before the cache is read, so an external edit to the
                // project file triggers a reload first.
                assertLatestXmlState();
                if (m_sSpecSheetsDirectory == null)
                {
                    // Lazy read: the relative XPath is resolved only on the first get after
                    // construction or after a set.
                    m_sSpecSheetsDirectory = getProjectDirectory("ProjectDirectories/SpecSheetsDirectory");
                }
                return m_sSpecSheetsDirectory;
            }
            set
            {
                // Clearing the cache before writing makes the next get re-read the stored value
                // instead of returning the old one; the setter passes only the element name, while
                // the getter uses the full ProjectDirectories path.
                m_sSpecSheetsDirectory = null;
                setProjectDirectory("SpecSheetsDirectory", value);
            }
        }

        //
        // Get All Spec Names
        //
        public virtual System.Collections.Specialized.StringCollection GetSpecNames()
        {
            // The base returns an empty collection rather than null, so callers can enumerate the
            // result without a check.
            return new StringCollection();
        }

        public virtual string GetSpecFileName(string name)
        {
            // The base has no spec files, so every name maps to an empty string.
            return string.Empty;
        }

       

        //
        // Suppress xml XmlState evaluation check performed during the Project Getter.
        //
        [Browsable(false),
        EditorBrowsable(EditorBrowsableState.Never)]
        public bool SuppressTimestampChecks
        {
            get { return m_bSuppressTimestampChecks; }
            set { m_bSuppressTimestampChecks = value; }
        }

        //
        // Make sure updated and intact data is loaded in the xml according to project xml file.
        //
        [Browsable(false),
        EditorBrowsable(EditorBrowsableState.Never)]
        public bool assertLatestXmlState()
        {
            // Returns true when no reload was needed or the reload succeeded, and false when
            // LoadContent fails or any step throws; exceptions never leave this method.
            bool bRet = true;
            try
            {
                if (!m_bSuppressTimestampChecks && Isloaded())
                {
                    // Comparing UTC times means a change of time zone or daylight saving does not
                    // look like a file change.
                    DateTime currenTimeStamp = PnPProjectUtils.GetFileLastWriteTimeUtc(m_strProjectXML);
                    if (currenTimeStamp != this.m_timeStamp)
                    {
                        // Only the XML is reloaded first; the dependent collections are rebuilt
                        // only if that succeeds, so a failed load leaves them as they were.
                        bRet = this.LoadContent(false);
                        if (bRet)
                        {
                            // Load Tag Registries
                            RefreshProjectTables();

                            // Data views, rules and triggers are reloaded after the project
                            // tables, in the same order the project loads them from the refreshed
                            // XML.
                            LoadDataViews();

                            LoadRules();
                            LoadTriggers();
                            // An exception here, as from any earlier step, is caught below and
                            // turns the result into false.
                            ImportExportMaps.Refresh();
                        }
                    }
                }
            }
            catch
            {
                bRet = false;
            }
            return bRet;
        }

        //
        // Sets project xml file write time to the current time. 
        // This ensures consistency in assertLatestXmlState.
        // MUST USE ONLY if the project xml was saved directly to file 
        //
        public void SetWriteTimeToCurrentUtc()
        {
            // Only the file's write time changes here; the stored m_timeStamp is not touched by
            // this method.
            PnPProjectUtils.SetFileWriteTimeToCurrentUtc(m_strProjectXML);
        }

        //
        // Database mode
        //
        public Autodesk.ProcessPower.DataObjects.PnPDatabaseMode Mode
        {
            get
            {
                // A write lock maps to read-write; a read lock or any other lock state maps to
                // read-only.
                if (LockType.WriteLock == LockType)
                    return Autodesk.ProcessPower.DataObjects.PnPDatabaseMode.eReadWrite;
                else if (LockType.ReadLock == LockType)
                    return Autodesk.ProcessPower.DataObjects.PnPDatabaseMode.eReadOnly;
                return Autodesk.ProcessPower.DataObjects.PnPDatabaseMode.eReadOnly;
            }
            set
            {
                // An enum value other than the two handled cases leaves retval false, so it throws
                // just like a failed lock change.
                bool retval = false;
                switch (value)
                {
                    case Autodesk.ProcessPower.DataObjects.PnPDatabaseMode.eReadOnly:
                        retval = DowngradeLock();
                        break;
                    case Autodesk.ProcessPower.DataObjects.PnPDatabaseMode.eReadWrite:
                        retval = UpgradeLock();
                        break;
                }
                if (!retval)
                {
                    // Raised when DowngradeLock or UpgradeLock returns false, so callers learn
                    // that the requested mode was not reached.
                    throw new DLException(DLStatus.InetrnalError);
                }
            }
        }

        //
        // Project Version
        //
        [Browsable(false),
        EditorBrowsable(EditorBrowsableState.Never)]
        public string MajorVersion
        {
            get
            {
                string sMajorVersion = string.Empty;
                // When the variable is missing, the getter returns an empty string rather than
                // null.
                if (GetProjectVariable(VarVersionMajor, out sMajorVersion))
                    return sMajorVersion;
                return string.Empty;
            }
            set
            {
                // Writes through to the project variable store; the getter reads the same key
                // back.
                SetProjectVariable(VarVersionMajor, value);
            }
        }
        [Browsable(false),
        EditorBrowsable(EditorBrowsableState.Never)]
        public string MinorVersion
        {
            get
            {
                string sMinorVersion = string.Empty;
                // The minor version follows the same missing-means-empty rule as the major
                // version.
                if (GetProjectVariable(VarVersionMinor, out sMinorVersion))
                    return sMinorVersion;
                return string.Empty;
            }
            set
            {
                SetProjectVariable(VarVersionMinor, value);
            }
        }

        //
        // Previous Version Getter for 2007
        //

        [Browsable(false),
        EditorBrowsable(EditorBrowsableState.Never)]
        public string MajorPreviousVersion
        {
            get
            {
                string sMajorPreviousVersion = string.Empty;
                // The previous-version pair uses separate variable keys, so setting the current
                // version leaves these values untouched.
                if (GetProjectVariable(VarVersionMajorPrevious, out sMajorPreviousVersion))
                    return sMajorPreviousVersion;
                return string.Empty;
            }
            set
            {
                SetProjectVariable(VarVersionMajorPrevious, value);
            }
        }
        [Browsable(false),
        EditorBrowsable(EditorBrowsableState.Never)]
        public string MinorPreviousVersion
        {
            get
            {
                string sMinorPreviousVersion = string.Empty;
                // An absent value again returns an empty string.
                if (GetProjectVariable(VarVersionMinorPrevious, out sMinorPreviousVersion))
                    return sMinorPreviousVersion;
                return string.Empty;
            }
            set
            {
                SetProjectVariable(VarVersionMinorPrevious, value);
            }
        }

        /// <summary>
        /// The base implementation does nothing; CreateCommonProject calls it as its last
        /// versioning step, so overrides can add product-specific values.
        /// </summary>
        [Browsable(false),
        EditorBrowsable(EditorBrowsableState.Never)]
            public void SetProductVersion()
        {
        }


        // Project Import Export Maps
        public PnPImportExportMapCollection ImportExportMaps { get { return m_importExportMaps; } set { m_importExportMaps = value; } }



        //
        // Create a new project
        //
        protected static void CreateCommonProject(string sProjDir, Project resPrj,
                                                            Autodesk.ProcessPower.DataObjects.PnPDatabaseLink sCacheDatabase, Project tmpProj)
        {
            // The data cache path is read before any copying, because CreateProjectDatabase needs
            // it after the report and map settings have changed.
            string prjDataCacheFile = resPrj.DataCacheFile;
            // Report Queries.
            string sReportTemplatesDir = sProjDir + "\\ReportTemplates";

            // Import Export Settings/
            string sImportExportSettingsDir = sProjDir + "\\ImportExportSettings";

            // Copy string tables
            string sNewStringTablesDir = sProjDir + "\\StringTables";
            // Each subfolder follows the same pattern: create it if it is absent, and if creation
            // throws, fall back to the project directory itself. For example, <dir>\StringTables
            // becomes <dir> when it cannot be created.
            if (!Directory.Exists(sNewStringTablesDir))
            {
                try
                {
                    Directory.CreateDirectory(sNewStringTablesDir);
                }
                catch (Exception)
                {
                    sNewStringTablesDir = sProjDir;
                }
            }
            // String tables come from the template project's own directory; if it has no
            // StringTables folder, this step copies nothing.
            string sStringTablesDir = Path.Combine(tmpProj.ProjectDirectory, "StringTables");
            if (Directory.Exists(sStringTablesDir))
            {
                // Only .xml files at the top level of the folder are copied.
                string[] sStringTables = Directory.GetFiles(sStringTablesDir, "*.xml");
                string sFileName = string.Empty;
                string sNewFileName = string.Empty;
                foreach(string sStringTable in sStringTables)
                {
                    sFileName = Path.GetFileName(sStringTable);
                    sNewFileName = Path.Combine(sNewStringTablesDir, sFileName);
                    // Existing files in the new project are kept, so a rerun never overwrites
                    // string tables that were already edited.
                    if (!File.Exists(sNewFileName))
                    {
                        File.Copy(sStringTable, sNewFileName);
                    }
                }

            }

            if (!Directory.Exists(sReportTemplatesDir))
            {
                try
                {
                    Directory.CreateDirectory(sReportTemplatesDir);
                }
                catch (Exception)
                {
                    sReportTemplatesDir = sProjDir;
                }
            }

            // The report directory is set before any report is re-added, so the new entries refer
            // to the folder that actually exists.
            resPrj.ReportQueriesDirectory = sReportTemplatesDir;
            foreach (string sReportName in tmpProj.GetReportNames())
            {
                string sQueryName = tmpProj.GetReportFileName(sReportName);
                // A template report with no file name is dropped from the new project instead of
                // being copied.
                if (string.IsNullOrEmpty(sQueryName))
                {
                    resPrj.EraseReport(sReportName);
                }
                else
                {
                    // The copy keeps the template's file name but lives in the new project's
                    // report folder.
                    string sNewReportFileName = sReportTemplatesDir + "\\" + sQueryName;
                    string sReportFileName = tmpProj.GetReportResolvedPathName(sReportName);

                    // If the template's resolved file is missing, the new project's report entry
                    // is left unchanged.
                    if (File.Exists(sReportFileName))
                    {
                        // Unlike string tables, report files overwrite any existing copy.
                        File.Copy(sReportFileName, sNewReportFileName, true);

                        // The report is erased and added again so its entry points at the copied
                        // file, and it keeps the template's system-report flag.
                        resPrj.EraseReport(sReportName);
                        bool bIsSystemReport = tmpProj.IsReportSystem(sReportName);
                        resPrj.AddReport(sReportName, sNewReportFileName, bIsSystemReport);
                    }
                }
            }

            if (!Directory.Exists(sImportExportSettingsDir))
            {
                try
                {
                    Directory.CreateDirectory(sImportExportSettingsDir);
                }
                catch (Exception)
                {
                    sImportExportSettingsDir = sProjDir;
                }
            }
            // As with reports, the directory is set before the maps are copied.
            resPrj.ImportExportSettingsDirectory = sImportExportSettingsDir;

            foreach (PnPMap map in tmpProj.ImportExportMaps)
            {
                // Removing before adding keeps one entry per map instead of a duplicate when the
                // new project already holds it.
                resPrj.ImportExportMaps.Remove(map);
                resPrj.ImportExportMaps.Add(map);
            }

            // Create New PnPDatabase
            resPrj.CreateProjectDatabase(prjDataCacheFile, sCacheDatabase);
            // The new project's owner is saved and temporarily replaced with the template's owner
            // for the database steps; the finally block puts it back even when a step throws.
            PlantProject refPlantPrj = resPrj.OwnerPlantProject;
            try
            {
                resPrj.OwnerPlantProject = tmpProj.OwnerPlantProject;

                Autodesk.ProcessPower.DataObjects.PnPDatabase newProjDb = resPrj.DataLinksManager.GetPnPDatabase();

                // 14.5 Changes for Completion Coordinator
                // Create ObjectDefintion tables with appropriate columns in the DataCache
                resPrj.CreateObjectDefinitonTablesInDataCache(tmpProj);

                // 2007 Add Common metadata section to DataCache
                resPrj.CreateProjectMetadataInDataCache();

                // Copy FileFormats
                resPrj.CopyFileFormats(tmpProj);

                // Copy properties
                resPrj.CopyProperties(tmpProj);

                // Copy TagRegistry Definitions
                resPrj.CopyTagRegistryDefinitions(tmpProj);

                // Set appropriate data cache version number
                resPrj.SetVersion(PnPProjectMigrationHelper.VERSION_CURRENT);
                // The data cache major and minor versions are set to the current migration
                // constants, so a new project does not look like it needs migration.
                resPrj.SetVersionMinor(PnPProjectMigrationHelper.MINOR_VERSION_CURRENT);

                // Create New PnPDrawings in new project
                resPrj.CreateDrawingsStorage();

                // Create HistoryStatus column.
                //
                resPrj.CreateHistoryStatus(); 

                // Copy PnPRules collection
                resPrj.Rules.Clear();
                // Rules are cloned so that editing them in the new project does not change the
                // template's rule objects.
                foreach (PnPRule curRule in tmpProj.Rules)
                {
                    resPrj.Rules.Add((PnPRule)curRule.Clone());
                }

                // Copy PnPTrigger collection
                resPrj.Triggers.Clear();
                // Triggers are cleared and cloned the same way as rules.
                foreach (PnPTrigger curTrigger in tmpProj.Triggers)
                {
                    resPrj.Triggers.Add((PnPTrigger)curTrigger.Clone());
                }    

                // Set Product version

                 resPrj.MajorVersion = PnPProjectUtils.PRJ_VERSION_CURRENT;
                 // The project-level version strings are stored as project variables, separate
                 // from the data cache version set above.
                 resPrj.MinorVersion = PnPProjectUtils.PRJ_MINOR_VERSION_CURRENT;
                
                resPrj.SetProductVersion();
            }
            catch (Exception)
            {
                // Rethrowing keeps the original stack trace; the catch only exists so the finally
                // block restores the owner.
                throw;
            }
            finally
            {
                resPrj.OwnerPlantProject = refPlantPrj;
            }
            
            // Copy Views
            resPrj.Views.Clear();
            // Views are copied after the owner has been restored, again as clones.
            foreach (ProjectDataView refView in tmpProj.Views)
            {
                resPrj.Views.Add((ProjectDataView)refView.Clone());
            }

        }

        //
        // Copy Table Hierarchy
        //
        internal static void AddDerivedTables(Autodesk.ProcessPower.DataObjects.PnPDatabase db,
            Autodesk.ProcessPower.DataObjects.PnPDatabase sourceDb, Autodesk.ProcessPower.DataObjects.PnPTable tab)
        {
            try
            {
                // The system table set is built once per process and then reused; its bool values
                // are never read, and only key lookup with case ignored matters.
                if (s_systemTables == null)
                {
                    s_systemTables = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
                    s_systemTables.Add("PnPDataLinks", false);
                    s_systemTables.Add("PnPDrawings", false);
                    s_systemTables.Add("PnPTagRegistries", false);
                    s_systemTables.Add("PnPTagEnlistedColumns", false);
                    s_systemTables.Add(TAGREGISTRYTABLE, false);
                    s_systemTables.Add(PROJECTCATEGORIESTABLE, false);
                    s_systemTables.Add(PROJECTTABLE, false);
                    s_systemTables.Add(DRAWINGCATEGORIESTABLE, false);
                    s_systemTables.Add(PICKLISTTABLE, false);
                    s_systemTables.Add(PICKLISTVALUESTABLE, false);
                    s_systemTables.Add(PROJECTVARIABLESTABLE, false);
                    s_systemTables.Add(TAGFORMATSTABLE, false);
                }

                // The tree is walked from tab downward; a system table is skipped along with its
                // whole subtree, because the recursive call sits inside the check.
                foreach (string tabname in tab.DerivedTables)
                {

                    //Copy derived table
                    if (!s_systemTables.ContainsKey(tabname))
                    {
                        Autodesk.ProcessPower.DataObjects.PnPTable sourceTab = sourceDb.Tables[tabname];
                        // The target base defaults to PnPBase unless the source names another
                        // base. That base already exists in the target, because each parent is
                        // copied before its derived tables are visited.
                        string sBaseTableName = sourceTab.BaseTableName;
   
                        Autodesk.ProcessPower.DataObjects.PnPTable baseTab = db.Tables[Autodesk.ProcessPower.DataObjects.PnPDatabase.PnPBase];
                        if (!String.IsNullOrEmpty(sBaseTableName) && String.Compare(sBaseTableName,
                            Autodesk.ProcessPower.DataObjects.PnPDatabase.PnPBase, true) != 0)
                        {
                            baseTab = db.Tables[sBaseTableName];
                        }

                        Autodesk.ProcessPower.DataObjects.PnPTable newTab = null;

                        // A table that already exists in the target is reused, so repeated calls
                        // merge into it instead of failing on a duplicate name.
                        if (db.Tables.Contains(tabname))
                        {
                            newTab = db.Tables[tabname];
                        }
                        else
                        {
                            newTab = new Autodesk.ProcessPower.DataObjects.PnPTable(tabname,
                                baseTab, sourceTab.IsAbstract);
                            db.Tables.Add(newTab);
                        }
                        if (newTab != null)
                        {
                            //Copy all local columns
                            foreach (Autodesk.ProcessPower.DataObjects.PnPColumn col in sourceTab.Columns)
                            {
                                // Only columns missing from the target are added, as clones;
                                // columns that already exist keep their current definition.
                                if (!newTab.Columns.Contains(col.Name))
                                {
                                    newTab.Columns.Add((Autodesk.ProcessPower.DataObjects.PnPColumn)col.Clone());
                                }
                            }

                            //copy all column attributes
                            Autodesk.ProcessPower.DataObjects.PnPColumn sourceCol = null;
                            string sColName = string.Empty;
                            // Attributes are walked over AllColumns, but only the attribute names
                            // defined locally on the source table are copied, and system or
                            // unnamed columns are skipped.
                            int nColCount = sourceTab.AllColumns.Count;
                            for (int index = 0; index < nColCount; ++index)
                            {
                                sourceCol = sourceTab.AllColumns[index];
                                if (sourceCol != null)
                                {
                                    sColName = sourceCol.Name;
                                    if (!string.IsNullOrEmpty(sColName) && !sourceCol.IsSystem)
                                    {
                                        foreach (string attr in sourceTab.GetColumnAttributeNamesLocal(sColName))
                                        {
                                            if (!string.IsNullOrEmpty(attr))
                                            {
                                                // SetColumnAttribute overwrites the target's value,
                                                // so here the source wins even for columns that
                                                // already existed.
                                                newTab.SetColumnAttribute(sColName, attr, sourceTab.GetColumnAttribute(sColName, attr));
                                            }
                                        }
                                    }
                                }
                            }

                            // Copy local attributes for this table
                            foreach (string attr in sourceTab.GetTableAttributeNamesLocal())
                            {
                                if (!string.IsNullOrEmpty(attr))
                                {
                                    // Table-level attributes carry their type across as well as
                                    // their value.
                                    newTab.SetTableAttribute(attr, sourceTab.GetTableAttributeValue(attr), sourceTab.GetTableAttributeType(attr));
                                }
                            }

                            // Depth-first recursion: each table's derived tables are processed
                            // right after it, so every base is in place before its children.
                            AddDerivedTables(db, sourceDb, sourceTab);
                        }
                    }
                }
                return;
            }
            catch (Exception)
            {
                // Rethrow without wrapping, so a lookup failure such as an unknown base table
                // reaches the caller unchanged.
                throw;
            }

        }

        //
        // Copy Relationship Types
        //
        internal static void CopyRelationshipTypes(Autodesk.ProcessPower.DataObjects.PnPDatabase db, Autodesk.ProcessPower.DataObjects.PnPDatabase sourceDb)
        {
            Autodesk.ProcessPower.DataObjects.PnPRelationshipType newRelType = null;
            Autodesk.ProcessPower.DataObjects.PnPDatabase toDb = db;
            foreach (Autodesk.ProcessPower.DataObjects.PnPRelationshipType relType in sourceDb.RelationshipTypes)
            {
                // Relationship types are matched by name; an existing type in the target is left
                // as it is, including its roles and properties.
                if (!toDb.RelationshipTypes.Contains(relType.Name))
                {
                    newRelType = new Autodesk.ProcessPower.DataObjects.PnPRelationshipType(relType.Name);
                    foreach (Autodesk.ProcessPower.DataObjects.PnPRoleType srcOleType in relType.RoleTypes)
                    {
                        string RelatedTable = srcOleType.RelatedTable;
                        // If a role's related table was not copied into the target, the role is
                        // pointed at PnPBase so the relationship can still be added.
                        if (!toDb.Tables.Contains(srcOleType.RelatedTable))
                        {
                            // Set it to PnPBase and cause the user is
                            // on his his own with this!
                            RelatedTable = Autodesk.ProcessPower.DataObjects.PnPDatabase.PnPBase;
                        }

                        // Each role is rebuilt with its name, its (possibly redirected) related
                        // table and its cardinality.
                        Autodesk.ProcessPower.DataObjects.PnPRoleType roleType = new Autodesk.ProcessPower.DataObjects.PnPRoleType
                            (srcOleType.Name, RelatedTable, srcOleType.Cardinality);
                        newRelType.RoleTypes.Add(roleType);
                    }
                    foreach (Autodesk.ProcessPower.DataObjects.PnPRelationshipProperty srcProp in relType.Properties)
                    {
                        Autodesk.ProcessPower.DataObjects.PnPRelationshipProperty relProp = 
                            new Autodesk.ProcessPower.DataObjects.PnPRelationshipProperty(srcProp.Name,
                            srcProp.PropertyType, srcProp.Length);
                        newRelType.Properties.Add(relProp);
                    }
                    toDb.RelationshipTypes.Add(newRelType);
                }
            }
        }

        public abstract string GetTagRegistryName(string tabname, string colname);

      

        protected abstract void TagRegistryEventHandler(object sender, Autodesk.ProcessPower.DataLinks.TagRegistryEventArgs e);

        //
        // Project Column display properties, derive them from project resource file.
        //
        [Browsable(false),
        EditorBrowsable(EditorBrowsableState.Never)]
        public virtual Autodesk.ProcessPower.Common.AppStringTableReader.StringTableType GetStringTableType()
        {
            // The base class reads display strings from the generic project string table;
            // overrides choose their own table.
            return Autodesk.ProcessPower.Common.AppStringTableReader.StringTableType.StringTableForXProject;
        }

        [Browsable(false),
        EditorBrowsable(EditorBrowsableState.Never)]
        public virtual Autodesk.ProcessPower.Common.AppStringTableReader.StringTableType GetStringTableTypeForPickListName()
        {
            // Picklist names, values and descriptions each have their own string table type, which
            // subclasses can redirect separately.
            return Autodesk.ProcessPower.Common.AppStringTableReader.StringTableType.StringTableForXXProjectPickListName;
        }

        [Browsable(false),
        EditorBrowsable(EditorBrowsableState.Never)]
        public virtual Autodesk.ProcessPower.Common.AppStringTableReader.StringTableType GetStringTableTypeForPickLisValue()
        {
            return Autodesk.ProcessPower.Common.AppStringTableReader.StringTableType.StringTableForXXProjectPickListValue;
        }

        [Browsable(false),
        EditorBrowsable(EditorBrowsableState.Never)]
        public virtual Autodesk.ProcessPower.Common.AppStringTableReader.StringTableType GetStringTableTypeForPickListDescription()
        {
            return Autodesk.ProcessPower.Common.AppStringTableReader.StringTableType.StringTableForXXProjectPickListDescription;
        }

        [Browsable(false),
        EditorBrowsable(EditorBrowsableState.Never)]
        public string GetUniqueColumnDisplayName(string className, string colName)
        {
            // Without a data links manager or database, the raw column name is the answer.
            Autodesk.ProcessPower.DataObjects.PnPDatabase db = null;
            if (this.DataLinksManager == null ||
                ((db = DataLinksManager.GetPnPDatabase()) == null))
                return colName;

            try
            {
                Autodesk.ProcessPower.DataObjects.PnPTable classTab = db.Tables[className];
                // The count includes the column itself, so a count above one means another column
                // in the class shares this display name. For example, if Size and NominalSize both
                // display as "Size", this returns "Size-NominalSize".
                string curDisplayName = this.GetColumnDisplayName(classTab, colName);
                StringCollection dispNames = this.GetAllColumnDisplayNames(className);
                int count = 0;
                foreach (string displayName in dispNames)
                {
                    if (displayName == curDisplayName)
                        count++;
                }
                if (count > 1)
                    curDisplayName = string.Format("{0}-{1}", curDisplayName, colName);
                return curDisplayName;
            }
            catch (Exception)
            {
                // Any failure, such as an unknown class name, falls back to the raw column name.
                return colName;
            }
        }

        [Browsable(false),
        EditorBrowsable(EditorBrowsableState.Never)]
        public StringCollection GetAllColumnDisplayNames(string className)
        {
            // An empty collection is returned instead of null when no database is available.
            StringCollection column_display_names = new StringCollection();
            if (this.DataLinksManager == null)
                return column_display_names;

            Autodesk.ProcessPower.DataObjects.PnPDatabase db = DataLinksManager.GetPnPDatabase();
            if (db == null)
                return column_display_names;

            try
            {
                Autodesk.ProcessPower.DataObjects.PnPTable classTab = db.Tables[className];
                // There is one entry per column in AllColumns, and duplicates are kept, because
                // GetUniqueColumnDisplayName counts them.
                foreach (Autodesk.ProcessPower.DataObjects.PnPColumn colInfo in classTab.AllColumns)
                {
                    string colName = colInfo.Name;
                    string dispName = this.GetColumnDisplayName(classTab, colName);
                    // If an exception stops the loop, the names collected so far are still
                    // returned.
                    column_display_names.Add(dispName);
                }
            }
            catch (Exception)
            {
            }

            return column_display_names;
        }

        [Browsable(false),
        EditorBrowsable(EditorBrowsableState.Never)]
        public string GetColumnDisplayName(Autodesk.ProcessPower.DataObjects.PnPTable pnptab, string colname)
        {
            // Order of resolution: the tag number column uses a fixed resource string; an empty
            // name or the key column stays as given; any other column tries the string table, then
            // the DisplayName attribute, then the column's own display name.
            string strRes = colname;
            if (!String.IsNullOrEmpty(colname) && 
                String.Compare(colname, Autodesk.ProcessPower.DataObjects.PnPDatabase.TagNumberColumn, true) == 0)
            {
                strRes = ProjectManager.LocalResources.IDS_DrawingNo;
            }
            else if (String.IsNullOrEmpty(colname) ||
                String.Compare(colname, Autodesk.ProcessPower.DataObjects.PnPDatabase.DBKeyColumn, true) == 0)
            {
                strRes = colname;
            }
            else
            {
                // Without a table, there is nothing to look up, so the raw name is returned.
                if (pnptab == null)
                    return colname;
                try
                {
                    Autodesk.ProcessPower.Common.AppStringTableReader rdr = OwnerPlantProject.GetStringTableReader();
                    AppStringTableReader.StringTableType type = this.GetStringTableType();
                    // A name that is not a column of this table keeps the raw name.
                    if (pnptab.AllColumns.Contains(colname))
                    {
                        // FindLocalizedString writes the result into strRes through ref; the
                        // attribute is read only when no localized entry exists.
                        if (!rdr.FindLocalizedString(type, pnptab.Name, colname, ref strRes))
                        {
                            strRes = pnptab.GetColumnAttribute(colname,
                                Autodesk.ProcessPower.DataObjects.PnPDatabase.DisplayNameAttribute);
                        }

                        // Fallback case for servicepacks and upgrades
                        if (string.IsNullOrEmpty(strRes))
                        {
                            Autodesk.ProcessPower.DataObjects.PnPColumn pnpcol = pnptab.AllColumns[colname];
                            if (pnpcol != null)
                            {
                                strRes = pnpcol.Displayname;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // If the string table reader or attribute lookup fails, the result reverts to
                    // the raw column name.
                    strRes = colname;
                }
            }
            return strRes;
        }

        /// <summary>
        /// Adds display names depth-first for every derived class below tab, with no system-table
        /// filter at this level. Exceptions are not caught here, so they propagate to the caller.
        /// </summary>
        private void GetDerivedClassDisplayNames(Autodesk.ProcessPower.DataObjects.PnPTable tab, ref StringCollection classDisplayNames)
        {
            if (this.DataLinksManager == null || tab == null)
                return;
            Autodesk.ProcessPower.DataObjects.PnPDatabase db = DataLinksManager.GetPnPDatabase();
            if (db == null)
                return;

            Autodesk.ProcessPower.Common.AppStringTableReader rdr = OwnerPlantProject.GetStringTableReader();
            AppStringTableReader.StringTableType type = this.GetStringTableType();
            foreach (string className in tab.DerivedTables)
            {
                Autodesk.ProcessPower.DataObjects.PnPTable classTab = db.Tables[className];
                string strRes = className;
                // try for the localized string in the stringtable
                if (!rdr.FindLocalizedString(type, className, ref strRes))
                {
                    // Without a localized string, the DisplayName attribute is used, even when it
                    // is empty.
                    strRes = classTab.GetTableAttributeValue(Autodesk.ProcessPower.DataObjects.PnPDatabase.DisplayNameAttribute);
                }
                classDisplayNames.Add(strRes);

                // recurse
                GetDerivedClassDisplayNames(classTab, ref classDisplayNames);
            }
        }

        [Browsable(false),
        EditorBrowsable(EditorBrowsableState.Never)]
        public StringCollection GetAllClassDisplayNames()
        {
            //Avoid crash while upgrading
            StringCollection class_display_names = new StringCollection();
            // Without a data links manager or database, the result is an empty collection.
            if (this.DataLinksManager == null)
                return class_display_names;

            Autodesk.ProcessPower.DataObjects.PnPDatabase db = DataLinksManager.GetPnPDatabase();
            if (db == null)
                return class_display_names;

            try
            {
                Autodesk.ProcessPower.Common.AppStringTableReader rdr = OwnerPlantProject.GetStringTableReader();
                AppStringTableReader.StringTableType type = this.GetStringTableType();

                // Only root tables, those with no BaseTable, start a walk; their whole hierarchy
                // is then reached through recursion.
                foreach (Autodesk.ProcessPower.DataObjects.PnPTable tab in db.Tables)
                {
                    // The root hierarchy is what we want - let the recrusion do the job
                    if (tab.BaseTable == null)
                    {
                        foreach (string className in tab.DerivedTables)
                        {
                            // Do not show anything in the system table category
                            if (DataLinksManager.IsSystemTable(className) == false)
                            {
                                Autodesk.ProcessPower.DataObjects.PnPTable classTab = db.Tables[className];
                                string strRes = className;
                                // try for the localized string in the stringtable
                                if (!rdr.FindLocalizedString(type, className, ref strRes))
                                {
                                    strRes = classTab.GetTableAttributeValue(Autodesk.ProcessPower.DataObjects.PnPDatabase.DisplayNameAttribute);
                                }

                                // Fallback in case of servicepacks and upgrades
                                if (string.IsNullOrEmpty(strRes))
                                {
                                    // The fallback looks up a column named after the class itself
                                    // and uses that column's display name.
                                    Autodesk.ProcessPower.DataObjects.PnPColumn pnpcol = classTab.Columns[className];
                                    if (pnpcol != null)
                                    {
                                        strRes = pnpcol.Displayname;
                                    }
                                }

                                // The parent's name is added before its descendants, so the list
                                // follows the hierarchy depth-first.
                                class_display_names.Add(strRes);

                                // recurse
                                GetDerivedClassDisplayNames(classTab, ref class_display_names);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // just return what we have got so far
            }
            // A failure partway through returns the names gathered up to that point.
            return class_display_names;
        }

        [Browsable(false),
        EditorBrowsable(EditorBrowsableState.Never)]
        public string GetClassDisplayName(string className)
        {
            //Avoid crash while upgrading
            string strRes = className;
            try
            {
                // The string table is tried first; the database is consulted only when no
                // localized entry exists.
                Autodesk.ProcessPower.Common.AppStringTableReader rdr = OwnerPlantProject.GetStringTableReader();
                AppStringTableReader.StringTableType type = this.GetStringTableType();

                // try for the localized string in the stringtable
                if (!rdr.FindLocalizedString(type, className, ref strRes))
                {
                    Autodesk.ProcessPower.DataObjects.PnPDatabase db = null;
                    if (this.DataLinksManager == null ||
                        ((db = DataLinksManager.GetPnPDatabase()) == null))
                        return className;

                    // An unknown class name throws here and is caught below, so the class name
                    // itself is returned.
                    strRes = db.Tables[className].GetTableAttributeValue(Autodesk.ProcessPower.DataObjects.PnPDatabase.DisplayNameAttribute);
                }
            }
            catch
            {
                strRes = className;
            }
            return strRes;
        }

        [Browsable(false),
        EditorBrowsable(EditorBrowsableState.Never)]
        public string GetUniqueClassDisplayName(string className)
        {
            // Same counting rule as for columns: when more than one class shows this display name,
            // the internal class name is appended after a hyphen. The whole class list is rebuilt
            // on every call.
            string curDisplayName = this.GetClassDisplayName(className);
            StringCollection dispNames = this.GetAllClassDisplayNames();
            int count = 0;
            foreach (string displayName in dispNames)
            {
                if (displayName == curDisplayName)
                    count++;
            }
            if (count > 1)
                curDisplayName = string.Format("{0}-{1}", curDisplayName, className);
            return curDisplayName;
        }

        //
        // Create a project database file.
        //
        protected void CreateProjectDatabase(string sDataCacheFile, Autodesk.ProcessPower.DataObjects.PnPDatabaseLink sCacheDatabase)
        {
            // register this file as data source
            Autodesk.ProcessPower.DataLinks.DataLinksManager dlm = null;
            // An existing data links manager registered on the owner under this data cache path is
            // reused; otherwise a new one is created from the path and database link.
            if (OwnerPlantProject != null)
                dlm = OwnerPlantProject.DataLinksManagers[sDataCacheFile];
            if (dlm == null)
                dlm = Autodesk.ProcessPower.DataLinks.DataLinksManager.Create(sDataCacheFile, sCacheDatabase);
            // The manager is registered under the data cache path, so later lookups by the same
            // path find it.
            if (OwnerPlantProject != null)
                OwnerPlantProject.DataLinksManagers.Add(sDataCacheFile, dlm);
            // This project's DataLinksManager is set here, and later steps in CreateCommonProject
            // rely on it to reach the new database.
            m_dataLinkManager = dlm;

            // Write the database only if the file doesnt exist
            if (!File.Exists(sDataCacheFile))
            {
                // An existing data cache file is kept as it is; the database is written to XML
                // only when the file is new.
                sCacheDatabase.ToXmlFile(sDataCacheFile, true);                
            }
        }        

        //
        // Project db setup code
        //

        //
        // Create if it doesnt already exist
        //
        protected void CreateDrawingsStorage()
        {
            // Always selete the PnPDrawingFiles
            System.Xml.XmlNode prjNode = DocumentElement;
            // Builds an absolute XPath from the root element's name, such as "/Root/", so the
            // lookup matches only a direct child of the root.
            string path = string.Format("/{0}/", prjNode.Name);


            string path2 = path + "ProjectName";

            path2 = path + "PnPDrawingFiles";
            // Any existing PnPDrawingFiles element is removed first, so afterwards exactly one
            // element exists and it is empty.
            System.Xml.XmlNode nodepath2 = SelectSingleNode(path2);
            if (nodepath2 != null)
                nodepath2.ParentNode.RemoveChild(nodepath2);

            // The element is created with no namespace and appended as the root's last child.
            nodepath2 = CreateNode(XmlNodeType.Element, "PnPDrawingFiles", string.Empty);
            prjNode.AppendChild(nodepath2);

           
        }

        private bool CreateObjectDefinitonTablesInDataCache(Project prj)
        {
            // Returns false when there is no source project, no manager or database, or no PnPBase
            // table; failures during the copy itself are rethrown.
            if (prj == null)
                return false;

            Autodesk.ProcessPower.DataObjects.PnPDatabase sourceDb = null;
            try
            {
                if (prj.DataLinksManager == null)
                    return false;

                sourceDb = prj.DataLinksManager.GetPnPDatabase();
            }
            catch (Exception)
            {
                return false;
            }

            try
            {
                if (!sourceDb.Tables.Contains(Autodesk.ProcessPower.DataObjects.PnPDatabase.PnPBase))
                    return false;
                Autodesk.ProcessPower.DataObjects.PnPTable pbc = sourceDb.Tables[Autodesk.ProcessPower.DataObjects.PnPDatabase.PnPBase];
                if (pbc == null)
                    return false;

                // The target is this project's database, so CreateProjectDatabase must already
                // have set the data links manager.
                Autodesk.ProcessPower.DataObjects.PnPDatabase targetDb = DataLinksManager.GetPnPDatabase();
                // Tables are copied before relationship types, because role targets are checked
                // against the target's tables; in the reverse order, every role would be
                // redirected to PnPBase.
                AddDerivedTables(targetDb, sourceDb, pbc);
                CopyRelationshipTypes(targetDb, sourceDb);

            }
            catch (Exception)
            {
                throw;
            }
            return true;
        }

   
        /// <summary>
        /// These cached paths start as null and are filled only when read.
        /// </summary>
        private string m_sSymbolAndStyleCacheFile = null;
        private string m_sDataCacheFile = null;
        private string m_sAnnotationStyleCacheFile = null;
        private string m_sDwtTemplateFile = null;
        private string m_sProjectDwfSettingsFile = null;
        private string m_sProjectDirectory = null;
        private string m_sProjectDwgDirectory = null;

        /// <summary>
        /// Static, so the one handler field is shared by every project instance.
        /// </summary>
        private static AddOrRemoveDrawingEventHandler s_AddOrRemoveDwgEvent;

        // Symbols and Styles caching
        private DateTime m_CurrentDwgTime;
        private string m_SymbolsDirectory = null;
        private string m_SymbolsDirectoryRegistry = null;
        /// <summary>
        /// Holds the AutoCAD database that serves as the symbol and style cache.
        /// </summary>
        private Autodesk.AutoCAD.DatabaseServices.Database m_SymbolAndStyleDwg =null;
        
        private string m_sReportQueriesDirectory = null;
        private string m_sImportExportSettingsDirectory = null;
        private string m_sToolPaletteDirectory = null;

        /// <summary>
        /// Tag format cache keyed by string; it starts as null.
        /// </summary>
        internal Dictionary<String, CachedTagFormat> m_TagFormatCache = null;

        //
        // .BAK string
        //
        private const string m_BACKUPSTRING = ".BAK";


        /// <summary>
        /// Project variable map; it starts as null.
        /// </summary>
        private Dictionary<string, string> m_projvars = null;
        private Autodesk.ProcessPower.Common.FileLock m_prjLock;
        private RuleManager m_ruleManager = null;
        private AcquisitionManager m_acquisitionManager = null;
        private Dictionary<String, string> m_dwgPropertyMapping;

        private static DrawingToBeRemovedEventHandler m_DrawingToBeRemovedEvent;
        private static PnPObjectPropertyEventHandler s_objectPropertyEvent;


        //*********************************************
        //* Project auditing support                  *
        //*********************************************


        // Audit work - cache the count of rows already returned 
        // from the target database in min... this is so we can 
        // comput a starting point for the ::::ESF mechanism
        int m_auditRowCount = 0;
        private PnPProjectAuditionEventHandler s_auditEventHandler;

        // Drawing auto generated properties
        public const string DWGAUTOGENTABLENAME = "PnPAutoGenProperties";
        public const string DWGAUTOGENPROPGUIDCOLUMN = "PnPDrawingGuid";
        public const string DWGAUTOGENPROPNAMECOLUMN = "Name";
        public const string DWGAUTOGENPROPDESCCOLUMN = "Description";
        public const string DWGAUTOGENPROPDISPCOLUMN = "DisplayName";
        public const string DWGAUTOGENPROPLASTUSEDCOLUMN = "LastUsedValue";
        public const string DWGAUTOGENPROPINCCOLUMN = "Increment";
        public const string DWGAUTOGENPROPIDXNAME = "PnPAutoGenPropIdx";
        private const string PROJECTDWGGUID = "PROJECT";

        // Drawing custom properties
        public const string DWGCUSTOMTABLENAME = "PnPDrawingCustomProperties";
        public const string DWGCUSTPROPGUIDCOLUMN = "PnPDrawingGuid";
        public const string DWGCUSTPROPNAMECOLUMN = "Name";
        public const string DWGCUSTPROPDESCCOLUMN = "Description";
        public const string DWGCUSTPROPVALUECOLUMN = "Value";
        public const string DWGCUSTPROPIDXNAME = "PnPDrawingCustomPropertiesIdx";

        //*********************************************************************************
        // Project Tags formatting [from 11.0 onwards]
        //*********************************************************************************
        public abstract string TagColumnNameForTable(string tabname);


        //
        // Picklist finctionality start
        //
        #region Picklist Metadata Reading


        private const string TB_FNF = "FileNameFormat";
        /// <summary>
        /// Column names read from the picklist metadata table.
        /// </summary>
        private const string CL_Name = "Name";
        private const string CL_TYPE = "Type";
        private const string CL_Length = "Length";
        private const string CL_Delimiter = "Delimiter";
        private const string CL_IsSelectionList = "IsSelectionList";
        /// <summary>
        /// Reset to null in the constructor.
        /// </summary>
        private PnPPicklistCollection m_picklists;
        /// <summary>
        /// Created in the constructor and bound to this project.
        /// </summary>
        private PnPPicklistProvidersManager m_picklistManager;
        #endregion
    }
}
