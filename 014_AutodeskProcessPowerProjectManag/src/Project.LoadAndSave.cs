namespace Autodesk.ProcessPower.ProjectManager
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Packaging;
    using System.Xml;
    using System.Xml.XPath;

    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.ProcessPower.Common;
    using Autodesk.ProcessPower.DataLinks;
    using Autodesk.ProcessPower.DataObjects;
    using Autodesk.ProcessPower.ProjectManager.Migration;

    /// <summary>Encapsulates a project</summary>
    /// <remarks><para>A project is saved in xml format.</para></remarks>
    /// <example>
    /// <para>This sample illustrates how to open a project, and saves it with a new name:</para>
    /// <code><![CDATA[
    ///     Project prj;
    ///     if(prj.Load("c:\\temp\\myproject.pnp"))
    ///     {
    ///         prj.Save("c:\\temp\\myproject2.pnp");
    ///     }
    /// ]]></code>
    /// </example>
    public abstract partial class Project : XmlDocument
    {
        #region Properties

        /// <summary>
        /// Sets the project version property.
        /// </summary>
        /// <param name="ver">Specifies a string value containing the project XML version.</param>
        public void SetVersion(string ver)
        {
            XmlNode versionNode = DocumentElement.SelectSingleNode("ProjectVersion");
            if (versionNode == null)
            {
                versionNode = CreateElement("ProjectVersion");
                DocumentElement.AppendChild(versionNode);
            }
            versionNode.InnerText = ver;

            // Sync with DLM here :-
            try
            {
                // The version is also pushed into the data cache. If that fails, the xml node has
                // already been set, and the error is ignored.
                ProjectProperty prjVerProperty = new ProjectProperty(Project.GENERALCATEGORY, Project.PROJECTVERSIONCOLUMN);
                this.SetProjectPropertyValue(prjVerProperty, ver);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Template C# property to get or set VersionMinor.
        /// </summary>
        /// <value>The VersionMinor</value>
        public string VersionMinor
        {
            get
            {
                // Reading this property when the element is missing adds it with the current minor
                // version, so the getter can modify the document.
                XmlNode versionNode = DocumentElement.SelectSingleNode("ProjectVersionMinor");
                if (versionNode == null)
                {
                    versionNode = CreateElement("ProjectVersionMinor");
                    versionNode.InnerText = PnPProjectMigrationHelper.MINOR_VERSION_CURRENT;
                    DocumentElement.AppendChild(versionNode);
                }
                return versionNode.InnerText;
            }
        }

        /// <summary>
        /// Sets the minisversion property of the project
        /// </summary>
        /// <param name="ver"></param>
        public void SetVersionMinor(string ver)
        {
            XmlNode versionNode = DocumentElement.SelectSingleNode("ProjectVersionMinor");
            if (versionNode == null)
            {
                versionNode = CreateElement("ProjectVersionMinor");
                DocumentElement.AppendChild(versionNode);
            }
            versionNode.InnerText = ver;
        }

        /// <summary>
        /// Returns a string representation of the project standard.
        /// </summary>
        public virtual string ProjectStandardAsString
        {
            get
            {
                return string.Empty;
            }
        }

        public bool ReadOnly
        {
            get
            {
                return m_bReadOnly;
            }
        }

        public bool SchemaOrPssReadOnly
        {
            get
            {
                return m_bSchemaOrPssReadOnly;
            }
        }

        internal bool VerifyPersistentCacheVersion(string filename, string version, string username, string password)
        {
            // If a data links manager is already attached, the version is treated as verified and
            // the file is not reloaded.
            if (this.m_dataLinkManager != null)
            {
                return true;
            }
            m_strProjectXML = filename;

            // Loading the file here replaces the whole in-memory document and sets the project
            // path as a side effect.
            base.Load(m_strProjectXML);

            string dataCacheFile = DataCacheFile;
            if (string.IsNullOrEmpty(dataCacheFile))
            {
                return true;
            }

            // A dcfx cache is accepted without any version check.
            if (string.Compare(Path.GetExtension(dataCacheFile), ".dcfx", true) == 0)
            {
                return true;
            }

            return VerifyPersistentCacheVersionDcf(dataCacheFile, username, password, version);
        }

        /// <summary>
        /// Lazily creates the data links manager on first use and does nothing if one already
        /// exists. With no data cache file configured, it stays null.
        /// </summary>
        private void InitializeDataLinksManager()
        {
            if (m_dataLinkManager == null)
            {
                string dataCacheFile = DataCacheFile;
                if (string.IsNullOrEmpty(dataCacheFile))
                {
                    return;
                }

                DataLinksManager dataLinkManager = null;
                string username = null;
                string password = null;
                if (OwnerPlantProject != null)
                {
                    // In a multipart project, parts that share a cache file share one manager
                    // through the owner's dictionary.
                    dataLinkManager = OwnerPlantProject.DataLinksManagers[dataCacheFile];
                    username = OwnerPlantProject.Username;
                    password = OwnerPlantProject.Password;
                }

                if (dataLinkManager == null)
                {
                    if (string.Compare(Path.GetExtension(dataCacheFile), ".dcfx", true) == 0)
                    {
                        dataLinkManager = GetDataLinksManagerFromDcfx(dataCacheFile);
                    }
                    else
                    {
                        // A lock is taken before opening a non-dcfx cache. If opening fails, the
                        // lock is released so the failure does not leave a stale lock behind.
                        if (!CreateLock())
                        {
                            throw new DLException(DLStatus.ErrorDataServerAddFailed);
                        }
                        try
                        {
                            dataLinkManager = DataLinksManager.GetManager(dataCacheFile, username, password);
                            CacheProjectVariables(dataLinkManager);
                        }
                        catch
                        {
                            DestroyLock();
                            throw;
                        }
                    }
                }

                if (OwnerPlantProject != null)
                {
                    // The manager is registered with the owner even when it came from the owner's
                    // dictionary. The behaviour on a duplicate key depends on that collection.
                    OwnerPlantProject.DataLinksManagers.Add(dataCacheFile, dataLinkManager);
                }
                // The field must be set before RefreshProjectTables, which returns early when it
                // is null.
                this.m_dataLinkManager = dataLinkManager;
                RefreshProjectTables();
                this.InitializeTagRegistry();
                this.AddDLMEventHandler();
            }
        }

        bool VerifyPersistentCacheVersionDcf(string dcf, string userId, string password, string version)
        {
            return true;
        }

        /// <summary>
        /// Only for a remote database is the project variables table selected up front, so its rows
        /// are cached locally.
        /// </summary>
        private void CacheProjectVariables(DataLinksManager dlm)
        {
            if (dlm == null)
            {
                return;
            }

            PnPDatabase pnpDatabase = dlm.GetPnPDatabase();

            // select project variables locally
            if (!pnpDatabase.DBEngine.IsLocalDatabase && pnpDatabase.Tables.Contains(PROJECTVARIABLESTABLE))
            {
                pnpDatabase.Tables[PROJECTVARIABLESTABLE].Select();
            }
        }

        /// <summary>
        /// Re-reads the metadata tables from the cache, skipping any the schema lacks. The tag
        /// format cache is cleared after the tag formats table is refreshed, and name and
        /// description are read last because they come from the project row.
        /// </summary>
        void RefreshProjectTables()
        {
            if (m_dataLinkManager == null)
            {
                return;
            }

            PnPDatabase pnpDatabase = m_dataLinkManager.GetPnPDatabase();

            if (pnpDatabase.Tables.Contains(PROJECTCATEGORIESTABLE))
            {
                pnpDatabase.Tables[PROJECTCATEGORIESTABLE].RefreshCachedRows();
                pnpDatabase.Tables[PROJECTCATEGORIESTABLE].Select();
            }
            if (pnpDatabase.Tables.Contains(DRAWINGCATEGORIESTABLE))
            {
                pnpDatabase.Tables[DRAWINGCATEGORIESTABLE].RefreshCachedRows();
                pnpDatabase.Tables[DRAWINGCATEGORIESTABLE].Select();
            }

            if (pnpDatabase.Tables.Contains(PROJECTTABLE))
            {
                pnpDatabase.Tables[PROJECTTABLE].RefreshCachedRows();
                pnpDatabase.Tables[PROJECTTABLE].Select();
            }

            if (pnpDatabase.Tables.Contains(DRAWINGSTABLE))
            {
                pnpDatabase.Tables[DRAWINGSTABLE].RefreshCachedRows();
                pnpDatabase.Tables[DRAWINGSTABLE].Select();
            }

            if (pnpDatabase.Tables.Contains(PICKLISTTABLE))
            {
                pnpDatabase.Tables[PICKLISTTABLE].RefreshCachedRows();
                pnpDatabase.Tables[PICKLISTTABLE].Select();
            }

            if (pnpDatabase.Tables.Contains(PICKLISTVALUESTABLE))
            {
                pnpDatabase.Tables[PICKLISTVALUESTABLE].RefreshCachedRows();
                pnpDatabase.Tables[PICKLISTVALUESTABLE].Select();
            }

            this.RefreshProjectVariables();

            if (pnpDatabase.Tables.Contains(TAGFORMATSTABLE))
            {
                pnpDatabase.Tables[TAGFORMATSTABLE].RefreshCachedRows();
                pnpDatabase.Tables[TAGFORMATSTABLE].Select();
            }

            this.ClearTagFormatCache();

            LoadProjectNameFromCache();
            LoadProjectDescriptionFromCache();
        }

        /// <summary>
        /// Retrieves the datalinks repoitory. (Note: The DataLinksManager uses lazy initialization 
        /// by default, which means the instance is created when it is first accessed by code. )
        /// </summary>
        public DataLinksManager DataLinksManager
        {
            get
            {
                this.InitializeDataLinksManager();
                return m_dataLinkManager;
            }
        }

        /// <summary>
        /// A manager that is still in the owner's dictionary is closed and disposed here only when
        /// the Remove call returns false. The lock is released even when no manager is open.
        /// </summary>
        private void CloseDataLinksManager()
        {
            if (m_dataLinkManager != null)
            {
                RemoveDLMEventHandler();
                bool removed = false;
                if (OwnerPlantProject != null)
                {
                    removed = OwnerPlantProject.DataLinksManagers.Remove(DataCacheFile);
                }
                if (!removed)
                {
                    m_dataLinkManager.Close();
                    m_dataLinkManager.Dispose();
                }
            	m_dataLinkManager = null;
            }
            DestroyLock();
        }

        private PnPDatabase CacheDatabase
        {
            get
            {
                if (DataLinksManager == null)
                {
                    return null;
                }

                return DataLinksManager.GetPnPDatabase();
            }
        }

        /// <summary>
        /// A positive id is cached. Any failure, a missing table or an empty table yields -1, and
        /// because -1 is not above 0 the lookup is tried again on the next read.
        /// </summary>
        internal int ProjectRowId
        {
            get
            {
                if (m_prjId > 0)
                {
                    return m_prjId;
                }

                try
                {
                    DataLinksManager dataLinksManager = this.DataLinksManager;
                    if (dataLinksManager == null)
                    {
                        return -1;
                    }

                    PnPDatabase db = dataLinksManager.GetPnPDatabase();
                    m_prjId = -1;
                    if (db.Tables.Contains(PROJECTTABLE))
                    {
                        // Only the first row of the project table is used.
                        PnPRow[] rows = db.Tables[PROJECTTABLE].Select();
                        if (rows.Length > 0)
                        {
                            m_prjId = rows[0].RowId;
                        }
                    }
                }
                catch (Exception)
                {
                }

                return m_prjId;
            }
        }

        internal PnPRow ProjectRow
        {
            get
            {
                if (this.ProjectRowId <= 0)
                {
                    return null;
                }

                PnPDatabase db = CacheDatabase;
                if (db == null)
                {
                    return null;
                }

                if (db.Tables.Contains(PROJECTTABLE))
                {
                    // Find uses m_prjId, which the ProjectRowId read above has just filled in.
                    return (PnPRow)db.Tables[PROJECTTABLE].Rows.Find(m_prjId);
                }

                return null;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Returns the dwg file which holds the project symbols (cache file if exist otherwise
        /// look for file in designated symbol folder) 
        /// </summary>
        public Database SymbolAndStyleDwg
        {
            get
            {
                LoadSymbolAndStyleDwg();
                return m_SymbolAndStyleDwg;
            }
            // Setting this property disposes the current database, even when the same instance is
            // assigned again. The stored time follows the new file, or DateTime.MinValue when the
            // value is null or the time cannot be read.
            set
            {
                if (m_SymbolAndStyleDwg != null)
                {
                    m_SymbolAndStyleDwg.Dispose();
                }

                m_SymbolAndStyleDwg = value;

                try
                {
                    if (m_SymbolAndStyleDwg != null)
                    {
                        m_CurrentDwgTime = PnPProjectUtils.GetFileLastWriteTimeUtc(m_SymbolAndStyleDwg.Filename);
                    }
                    else
                    {
                        m_CurrentDwgTime = DateTime.MinValue;
                    }
                }
                catch (Exception)
                {
                    m_CurrentDwgTime = DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Reopens the symbol and style drawing only when its file time differs from the one
        /// recorded at the last load. Every failure is swallowed, so the property getter may return
        /// null.
        /// </summary>
        private void LoadSymbolAndStyleDwg()
        {
            try
            {
                string symbolAndStyleCacheFile = m_SymbolAndStyleDwg != null ? m_SymbolAndStyleDwg.Filename : this.SymbolAndStyleCacheFile;
                if (string.IsNullOrEmpty(symbolAndStyleCacheFile))
                {
                    return;
                }

                // While checks are suppressed and a time is already known, the recorded time is
                // reused, the comparison below always matches, and no file is touched.
                DateTime dwgtime = (m_bSuppressTimestampChecks && m_CurrentDwgTime != DateTime.MinValue) ? 
                    m_CurrentDwgTime : PnPProjectUtils.GetFileLastWriteTimeUtc(symbolAndStyleCacheFile);
                if (m_SymbolAndStyleDwg != null)
                {
                    // cache dwg changed since last load
                    if (m_CurrentDwgTime != dwgtime)
                    {
                        // Going through the property setter disposes the old database and resets
                        // the stored time before the reload below.
                        SymbolAndStyleDwg = null;
                    }
                }

                if (m_SymbolAndStyleDwg == null)
                {
                    // The database is created without default objects and with no document, so it
                    // holds only what the file brings in.
                    m_SymbolAndStyleDwg = new Database(false, true);
                    string ext;
                    try
                    {
                        ext = Path.GetExtension(symbolAndStyleCacheFile);
                    }
                    catch
                    {
                        ext = string.Empty;
                    }
                    if (string.Equals(ext, ".dxf", StringComparison.InvariantCultureIgnoreCase))
                    {
                        m_SymbolAndStyleDwg.DxfIn(symbolAndStyleCacheFile, null);
                    }
                    else
                    {
                        m_SymbolAndStyleDwg.ReadDwgFile(symbolAndStyleCacheFile, FileShare.ReadWrite, false, null);
                    }

                    // Closing input reads the whole file into memory, which releases the host's
                    // handle on it.
                    m_SymbolAndStyleDwg.CloseInput(true);
                    // The time that was compared is the one stored, so an unchanged file is never
                    // reopened.
                    m_CurrentDwgTime = dwgtime;
                }
            }
            catch (Exception)
            {
            }
        }

        public XmlDocument ProjectXmlDocument
        {
            get
            {
                // this property is being used for operations
                // that require latest xml to be loaded either from file or in memory,
                // PIF Migration code needs to use 'this' instance so can't reload from new xml document,
                // hence this :-
                assertLatestXmlState();
                return this;
            }
        }

        public string ProjectXmlFile
        {
            get
            {
                return m_strProjectXML;
            }
            set
            {
                m_strProjectXML = value;
            }
        }

        /// <summary>
        /// Get the timestamp of the xml project when it was last loaded. Useful to detect
        /// modifications made by the user after our project load.
        /// </summary>
        public DateTime PrjXmlLoadTimeStamp
        {
            get
            {
                return m_timeStamp;
            }
        }
        #endregion

        #region Methods
        #region Load

        /// <summary>sets sensible defaults for project properties that are new.</summary>
        /// <returns>true if any default value is set.</returns>
        bool setDefaultValues()
        {
            bool bModified = false;

            string verticalProjectPath = RegUtils.GetLocalMachineVerticalEnvPath();
            string myDocumentDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            if (string.IsNullOrEmpty(ProjectDwgDirectory))
            {
                ProjectDwgDirectory = myDocumentDir;
                bModified = true;
            }
            if (string.IsNullOrEmpty(ReportQueriesDirectory))
            {
                ReportQueriesDirectory = verticalProjectPath;
                bModified = true;
            }
            if (string.IsNullOrEmpty(SymbolsDirectory))
            {
                SymbolsDirectory = verticalProjectPath;
                bModified = true;
            }
            return bModified;
        }

        /// <summary>
        /// Loads the entire project
        /// </summary>
        public bool Load(string name, bool bFullLoad)
        {
            m_strProjectXML = name;
            return LoadContent(bFullLoad);
        }

        /// <summary>
        /// Loads the entire project
        /// </summary>
        public bool Load(string name)
        {
            return Load(name, true);
        }

        /// <remarks>This API is for internal use only, do not call or use.</remarks>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        public bool Reload()
        {
            bool bResult = true;
            // reload only if file timestamp is different
            if (PnPProjectUtils.GetFileLastWriteTimeUtc(m_strProjectXML) != m_timeStamp)
            {
                try
                {
                    bResult = LoadContent(true);
                }
                catch
                {
                    bResult = false;
                }
            }
            return bResult;
        }

        /// <summary>Initializes a new Content document using the specified name.
        /// [Obsolete]This should not be a public API.</summary>
        public bool InitializeNewContent(string name)
        {
            m_strProjectXML = name;
            // A partial load sets up only the xml content and import/export maps, with no data
            // cache.
            return LoadContent(false);
        }

        /// <summary>
        /// Initilializes a virtualProjects instance with an already initialized DataLinsManager.
        /// </summary>
        public virtual void InitializeWithDataLinksManager(DataLinksManager dlm)
        {
            // Attaching a manager twice is refused, since the first one would otherwise leak.
            if (m_dataLinkManager != null)
            {
                throw new Exception("DLM must be not initialized");
            }
            m_dataLinkManager = dlm;
            RefreshProjectTables();
            this.InitializeTagRegistry();
            this.AddDLMEventHandler();
        }

        /// <summary>
        /// Loads project filedata in an XML Document
        /// </summary>
        /// <param name="bFullload">
        /// If true, full project setup is done. Otherwise this method only loads information to construct ImportExportMaps
        /// </param>
        /// <returns>It returns false in case the file could not be found or the load process failed for some reason.</returns>
        protected virtual bool LoadContent(bool bFullload)
        {
            // Each TickCount below closes a phase, and the trace line subtracts adjacent marks.
            // For example, marks of 1000, 1040 and 1100 give "load xml = 40 ms" and "set default
            // values = 60 ms". A phase that is skipped reports 0 ms.
            int ticksAll = 0;
            int ticksLoad = 0;
            int ticksDefaults = 0;
            int ticksDLM = 0;
            int ticksLoadRest = 0;
            int ticksColumnOrder = 0;

            ticksAll = Environment.TickCount;

            ClearProjectSupportFilesCache();

            m_bLoaded = false;
            // An empty path fails without touching the shared file area.
            if (string.IsNullOrEmpty(m_strProjectXML))
            {
                return false;
            }
            // set current project folder
            CommonFileArea.Area.CurrentFile = m_strProjectXML;
            try
            {
                if (!File.Exists(m_strProjectXML))
                {
                    throw new FileNotFoundException(string.Format(LocalResources.IDS_ERR_PROJECT_NOT_EXISTS, m_strProjectXML));
                }
            }
            catch (Exception)
            {
                m_strProjectXML = null;
                return false;
            }

            bool prevsuppresstimestampcheck = m_bSuppressTimestampChecks;
            try
            {
                // Timestamp checks stay suppressed while loading so that the symbol and style dwg
                // keeps its recorded time and is not reopened mid-load. The finally block restores
                // the caller's setting whether the load succeeds, returns false or throws.
                m_bSuppressTimestampChecks = true;
                base.Load(m_strProjectXML);

                m_timeStamp = PnPProjectUtils.GetFileLastWriteTimeUtc(m_strProjectXML);

                // The version check runs after the xml is parsed but before anything else is set
                // up from it.
                if (!PnPProjectMigrationHelper.IsSupportedVersion(this.Version))
                {
                    throw new Exception(LocalResources.IDS_ERR_UNSUPPORTED_PROJECT_VERSION);
                }
                // Prefix "s" maps to the Autodesk.ProcessPower namespace for XPath queries through
                // m_ctx.
                m_ctx = new CustomContext((NameTable)this.NameTable);
                m_ctx.AddNamespace("s", "Autodesk.ProcessPower");

                ticksLoad = Environment.TickCount;

                setDefaultValues();

                ticksDefaults = Environment.TickCount;

                // code split for cui
                if (bFullload)
                {
                    this.ReloadPicklists();

                    InitializeDataLinksManager();
                }

                ticksDLM = Environment.TickCount;

                // m_bLoaded is set before rules, triggers, views and maps are loaded. A failure in
                // those later steps still leaves the project marked loaded even though LoadContent
                // returns false.
                m_bLoaded = true;

                // Initialize export map information
                if (ImportExportMaps == null)
                {
                    ImportExportMaps = new PnPImportExportMapCollection(this);
                }

                // code split for cui
                if (bFullload)
                {
                    MigrateAutogenProperties();

                    LoadRules();
                    LoadTriggers();
                    LoadDataViews();

                    // Load export maps information, has to be done after 
                    // migration of autogenProperties, because the maps may reference them
                    ImportExportMaps.Refresh();
                }

                ticksLoadRest = Environment.TickCount;

                // Both flags start as read-only and are cleared only when a read-write open
                // succeeds. Any failure while probing therefore leaves the project read-only.
                m_bReadOnly = true;
                m_bSchemaOrPssReadOnly = true;
                try // Try to check writeability of project xml
                {
                    // If you can't open a file for 'read-write', then it is either 'read-only', locked otherwise by another process
                    // This does not tell whether the file is open within the same process, though.
                    using (FileStream writer = new FileStream(m_strProjectXML, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        m_bReadOnly = false;
                    }
                }
                catch
                {
                }

                bool schemareadonly = true;
                if (!string.IsNullOrEmpty(SymbolAndStyleCacheFile) && File.Exists(SymbolAndStyleCacheFile)) // dwg case
                {
                    try // Try to check writeability of project DB
                    {
                        // determine if actually read-only
                        // If you can't open a file for 'read-write', then it is either 'read-only', locked otherwise by another process
                        // This does not tell whether the file is open within the same process, though.
                        using (FileStream writer = new FileStream(SymbolAndStyleCacheFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                        {
                            schemareadonly = false;
                        }
                    }
                    catch
                    {
                    }

                    // The read-write probe cannot see a drawing held by this same process.
                    // Matching it against the host's open documents covers that case.
                    bool bIsOpen = false;
                    FileInfo fi = new FileInfo(SymbolAndStyleCacheFile);

                    // open within same process?
                    foreach (Autodesk.AutoCAD.ApplicationServices.Document openDoc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                    {
                        if (string.Equals(openDoc.Name, SymbolAndStyleCacheFile, StringComparison.OrdinalIgnoreCase))
                        {
                            bIsOpen = true;
                            break;
                        }
                    }

                    // A drawing open in the host counts as writable unless the file itself has the
                    // read-only attribute, even if the probe above failed.
                    if (bIsOpen)
                    {
                        // If this file is opened in AutoCAD, then regardless of the file permission settings
                        // we should not treat the drawing as 'read-only' because we can edit the drawing.
                        // We should show 'Edit schema' menu instead of 'View schema' in context menu of the project.
                        if (!fi.IsReadOnly)
                        {
                            schemareadonly = false;
                        }
                    }
                }

                m_bSchemaOrPssReadOnly = schemareadonly;

                LoadDefaultColumnOrder();

                ticksColumnOrder = Environment.TickCount;

                // For a project without a data cache, the type name labels the trace line instead.
                string datacachename = (this.DataCacheFile != null) ? this.DataCacheFile : this.GetType().FullName;
                Trace.WriteLine(
                    $"API.Load {(bFullload ? "Full" : "Partial")} of part <{datacachename}>: total = {ticksColumnOrder - ticksAll} ms, "
                    + $"load xml = {ticksLoad - ticksAll} ms, "
                    + $"set default values = {ticksDefaults - ticksLoad} ms, "
                    + $"DLM = {ticksDLM - ticksDefaults} ms, "
                    + $"load xml parts = {ticksLoadRest - ticksDLM} ms, "
                    + $"column order = {ticksColumnOrder - ticksLoadRest} ms.");
            }
            catch (DLException)
            {
                // DLException is the only failure that escapes LoadContent; CreateLock failure in
                // InitializeDataLinksManager raises it. The file path is still cleared first, so
                // later saves and reloads see no project.
                this.m_strProjectXML = null;
                throw;
            }
            catch (Exception)
            {
                // Every other failure turns into a false return with the path cleared. Save then
                // refuses to run, because m_bLoaded is still false unless the failure came after
                // it was set.
                m_strProjectXML = null;
                return false;
            }
            finally
            {
                m_bSuppressTimestampChecks = prevsuppresstimestampcheck;
            }
            return true;
        }

        /// <summary>
        /// Closes this project.
        /// </summary>
        public virtual void Close()
        {
            // Managers are stopped before the data links manager closes, and the row id is reset
            // so a later reopen looks it up again.
            if (m_acquisitionManager != null)
            {
                m_acquisitionManager.Terminate();
            }

            if (m_ruleManager != null)
            {
                m_ruleManager.Terminate();
            }

            CloseDataLinksManager();

            m_prjId = -1;

            // Assigning null disposes the symbol and style database and resets its time.
            this.SymbolAndStyleDwg = null;
            if (m_dwgPropertyMapping != null)
            {
                m_dwgPropertyMapping.Clear();
            }
        }

        protected void CollectMetadataRowIds(string tablename, PnPRowIdArray rowids)
        {
            PnPDatabase pnpDatabase = CacheDatabase;
            if (pnpDatabase != null && pnpDatabase.Tables.Contains(tablename))
            {
                foreach (PnPRow row in pnpDatabase.Tables[tablename].Rows)
                {
                    rowids.AddLast(row.RowId);
                }
                // Deleted row ids are included too, so that accepting or rejecting covers
                // deletions.
                foreach (int rowid in pnpDatabase.Tables[tablename].SelectDeletedRowIds())
                {
                    rowids.AddLast(rowid);
                }
            }
        }

        /// <summary>
        /// Collects the row ids of all tables not associated with a view
        /// </summary>
        PnPRowIdArray CollectMetadataRowIds(bool bForAccept)
        {
            // The list is empty when no cache exists. It holds the project row, if known, and then
            // the live and deleted rows of each metadata table.
            PnPRowIdArray rowids = new PnPRowIdArray();
            if (CacheDatabase == null)
            {
                return rowids;
            }

            if (m_prjId > 0)
            {
                rowids.AddLast(m_prjId);
            }

            this.CollectMetadataRowIds(DRAWINGCATEGORIESTABLE, rowids);
            this.CollectMetadataRowIds(PROJECTCATEGORIESTABLE, rowids);
            if (bForAccept)
            {
                this.CollectMetadataRowIds(DRAWINGSTABLE, rowids);
            }

            this.CollectMetadataRowIds(PICKLISTTABLE, rowids);
            this.CollectMetadataRowIds(PICKLISTVALUESTABLE, rowids);
            this.CollectMetadataRowIds(TAGFORMATSTABLE, rowids);

            this.CollectCustomMetadataRowIds(rowids);

            return rowids;
        }

        /// <summary>Virtual function to be overridden by derived projects to collect additional metadata rowids.</summary>
        protected virtual void CollectCustomMetadataRowIds(PnPRowIdArray rowid)
        {
        }

        /// <summary>
        /// The backup sits beside the source with m_BACKUPSTRING added before the extension, and it
        /// overwrites any earlier backup of that name. Failure returns false.
        /// </summary>
        private bool MakeBackUpFile(string sSourceFile, string sDestDirectory, ref string sDestFile)
        {
            string sPrjName = Path.GetFileNameWithoutExtension(sSourceFile);
            string sExt = Path.GetExtension(sSourceFile);
            sDestFile = System.IO.Path.Combine(sDestDirectory, sPrjName + m_BACKUPSTRING + sExt);
            try
            {
                File.Copy(sSourceFile, sDestFile, true);
            }
            catch
            {
                return false;
            }
            return true;
        }

        private bool CreateBackupFileBeforeSave(string sSourceFile, ref string sDestFile)
        {
            bool res = true;

            string sDestDirectory = Path.GetDirectoryName(sSourceFile);
            res = MakeBackUpFile(sSourceFile, sDestDirectory, ref sDestFile);
            // If the project directory cannot be written, a second attempt puts the backup in the
            // user's temp folder.
            if (!res)
            {
                // Try to make backup file in user temp directory
                // if file couldn't be made in project directory
                // because of permission problem.
                sDestDirectory = Path.GetTempPath();
                res = MakeBackUpFile(sSourceFile, sDestDirectory, ref sDestFile);
            }
            return res;
        }

        private bool RestoreBackUpFilesAfterSave(string sBackUpFile, string strOriginalFile)
        {
            try
            {
                File.Copy(sBackUpFile, strOriginalFile, true);
            }
            catch
            {
                return false;
            }
            return true;
        }

        private bool DeleteBackUpFiles(string sBackUpFile)
        {
            try
            {
                File.Delete(sBackUpFile);
            }
            catch
            {
                return false;
            }
            return true;
        }

        // Save project file to backup
        void BackUp(ref Dictionary<string, string> sourceDestPair)
        {
            if (sourceDestPair == null)
                return;

            sourceDestPair.Clear();

            string sDestFile = String.Empty;

            // Create backup for project xml file 
            if (!string.IsNullOrEmpty(m_strProjectXML))
            {
                CreateBackupFileBeforeSave(m_strProjectXML, ref sDestFile);
                sourceDestPair.Add(m_strProjectXML, sDestFile);
            }
        }

        // Restore project file after error  occurred during save process
        void RestoreAndCleanBackUp(Dictionary<string, string> sourceDestPair)
        {
            if (sourceDestPair == null)
                return;

            string sDestFile = String.Empty;
            // restore project xml file.

            sourceDestPair.TryGetValue(m_strProjectXML, out sDestFile);

            // Restoring and deleting both swallow their errors, so a failed restore still removes
            // the backup.
            if (!String.IsNullOrEmpty(sDestFile))
            {
                // restore backup file
                RestoreBackUpFilesAfterSave(sDestFile, m_strProjectXML);
                // clean backup file
                DeleteBackUpFiles(sDestFile);
            }
        }

        // clean backup file after successful save process
        void CleanBackupFiles(Dictionary<string, string> sourceDestPair)
        {
            if (sourceDestPair == null)
                return;

            string sDestFile = String.Empty;

            // clean backup file in project directory.
            sourceDestPair.TryGetValue(m_strProjectXML, out sDestFile);

            if (!String.IsNullOrEmpty(sDestFile))
            {
                DeleteBackUpFiles(sDestFile);
            }
        }

        #endregion
        #region Save

        /// <summary>Saves project to the specified filepath, same as Save(). </summary>
        public override void Save(string filename)
        {
            m_strProjectXML = filename;
            Save();
        }


        /// <summary>
        /// Saves the entire project.
        /// </summary>
        /// <returns>True if project is saved otherwise False.</returns>
        public virtual bool Save()
        {
            if (!m_bLoaded)
            {
                return false;
            }

            // The xml is copied aside before anything changes. Any exception in the try block
            // copies the backup back over the project file and then deletes it.
            Dictionary<string, string> sourceDestPair = new Dictionary<string, string>();
            BackUp(ref sourceDestPair);

            try
            {
                // This repeats the m_bLoaded guard above and is always true at this point.
                if (m_bLoaded)
                {
                    // update project file properties
                    SaveProjectNameDescriptionV0();
                    SaveRules();
                    SaveTriggers();
                    SaveDataViews();
                    PnPDatabase pnpDatabase = CacheDatabase;
                    if (pnpDatabase != null)
                    {
                        // The row id is only known once ProjectRowId has been read. With m_prjId
                        // at 0 or -1, the name and description columns are left untouched.
                        if (m_prjId > 0)
                        {
                            PnPRow pnpRow = ProjectRow;
                            if (pnpRow != null)
                            {
                                object oldname = pnpRow[PROJECTNAMECOLUMN];
                                // Null name or description fields mean the value was never loaded
                                // or set, and the row is left as it is.
                                if (m_projName != null)
                                {
                                    // A column is written only when the value really differs from
                                    // the stored one, so an unchanged name does not mark the row
                                    // as modified.
                                    if (Convert.IsDBNull(oldname) || (string)oldname != m_projName)
                                    {
                                        pnpRow[PROJECTNAMECOLUMN] = m_projName;
                                    }
                                }
                                object olddescription = pnpRow[PROJECTDESCRIPTIONCOLUMN];
                                if (m_projDescription != null)
                                {
                                    if (Convert.IsDBNull(olddescription) || (string)olddescription != m_projDescription)
                                    {
                                        pnpRow[PROJECTDESCRIPTIONCOLUMN] = m_projDescription;
                                    }
                                }
                            }
                        }

                        // accept new local datacache rows, *do show flag accordingly
                        PnPRowIdArray rowids = CollectMetadataRowIds(true);
                        pnpDatabase.AcceptChanges(rowids);
                    }

                    // A read-only attribute on the project file is removed so that
                    // XmlDocument.Save can overwrite it. The attribute is not put back afterwards.
                    // A file not written yet (a save under a new name) has no attributes to clear.
                    FileAttributes fileAttr = File.Exists(m_strProjectXML) ? File.GetAttributes(m_strProjectXML) : FileAttributes.Normal;
                    if ((fileAttr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        File.SetAttributes(m_strProjectXML, fileAttr & ~FileAttributes.ReadOnly);
                    }
                    base.Save(m_strProjectXML);
                    // The new write time becomes the baseline for Reload, so a save made here does
                    // not trigger a reload of the same content.
                    m_timeStamp = PnPProjectUtils.GetFileLastWriteTimeUtc(m_strProjectXML);
                    // A dcfx copy of the metadata is written only when this environment variable
                    // is set to a non-empty value.
                    if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PnPWriteMetadataDcfx")))
                    {
                        CreateDcfx(Path.ChangeExtension(m_strProjectXML, "dcfx"), CacheDatabase, true);
                    }
                }
            }
            catch (Exception e)
            {
                // Restore project file  if error occured during save.
                RestoreAndCleanBackUp(sourceDestPair);

                ProjectErrorOccurredEventArgs args = new ProjectErrorOccurredEventArgs(this, e.Message, e);
                this.FireErrorOccurred(args);
                return false;
            }

            // Reaching this point means the save succeeded, so the backup is no longer needed.
            CleanBackupFiles(sourceDestPair);
            return true;
        }

        private void SaveProjectNameDescriptionV0()
        {
            XmlNode node = null;
            node = this.DocumentElement.SelectSingleNode("ProjectName");
            if (node == null)
            {
                node = this.CreateElement("ProjectName");
                this.DocumentElement.AppendChild(node);
            }
            // A null name or description writes an empty element.
            node.InnerText = m_projName;

            node = this.DocumentElement.SelectSingleNode("ProjectDescription");
            if (node == null)
            {
                node = this.CreateElement("ProjectDescription");
                this.DocumentElement.AppendChild(node);
            }
            node.InnerText = m_projDescription;
        }

        protected void LoadProjectNameDescriptionV0()
        {
            XmlNode node = null;

            // for 106 & 107 projects
            node = this.DocumentElement.SelectSingleNode("ProjectName");
            if (node != null)
            {
                m_projName = node.InnerText;
            }
            node = this.DocumentElement.SelectSingleNode("ProjectDescription");
            if (node != null)
            {
                m_projDescription = node.InnerText;
            }
        }

        /// <summary>   Discards changes made without saving. </summary>
        public virtual void DiscardChanges()
        {
            // erase changes
            PnPDatabase pnpDatabase = CacheDatabase;
            if (pnpDatabase != null)
            {
                PnPRowIdArray rowids = CollectMetadataRowIds(false);
                pnpDatabase.RejectChanges(rowids);
            }

            // Data cache changes are rejected first, then the managers are stopped and the project
            // is fully reloaded from disk. Name and description are not reset before the reload.
            AcquisitionManager.Terminate();
            RuleManager.Terminate();

            Load(m_strProjectXML);
        }

        private void LoadProjectNameFromCache()
        {
            PnPRow pnpRow = ProjectRow;
            if (pnpRow != null)
            {
                // A DBNull name reads as empty, as in the description loader.
                if (!pnpRow.IsNull(PROJECTNAMECOLUMN))
                {
                    m_projName = (string)pnpRow[PROJECTNAMECOLUMN];
                }
                else
                {
                    m_projName = string.Empty;
                }
            }
        }

        /// <summary>Gets/Sets project owner.</summary>
        public PlantProject OwnerPlantProject
        {
            get
            {
                return m_OwnerPlantProject;
            }
            set
            {
                m_OwnerPlantProject = value;
            }
        }

        /// <summary>Returns the project name.</summary>
        public String ProjectName
        {
            get
            {
                if (m_projName == null)
                {
                    LoadProjectNameFromCache();
                }
                return m_projName;
            }

            set
            {
                // The value goes through the property API first. Only if that throws is the field
                // set directly, without touching the cache.
                try
                {
                    ProjectProperty prjNameProp = new ProjectProperty(Project.GENERALCATEGORY, Project.PROJECTNAMECOLUMN);
                    this.SetProjectPropertyValue(prjNameProp, value);
                }
                catch
                {
                    m_projName = value;
                }
            }
        }

        private void LoadProjectDescriptionFromCache()
        {
            PnPRow pnpRow = ProjectRow;
            if (pnpRow != null)
            {
                if (!pnpRow.IsNull(PROJECTDESCRIPTIONCOLUMN))
                {
                    m_projDescription = (string)pnpRow[PROJECTDESCRIPTIONCOLUMN];
                }
                else
                {
                    m_projDescription = string.Empty;
                }
            }
        }

        /// <summary>Returns the project description.</summary>
        public String ProjectDescription
        {
            get
            {
                if (m_projDescription == null)
                {
                    LoadProjectDescriptionFromCache();
                }
                return m_projDescription;
            }

            set
            {
                try
                {
                    ProjectProperty prjDescProp = new ProjectProperty(Project.GENERALCATEGORY, Project.PROJECTDESCRIPTIONCOLUMN);
                    this.SetProjectPropertyValue(prjDescProp, value);
                }
                catch
                {
                    m_projDescription = value;
                }
            }
        }

        /// <summary>
        /// Returns the name of the project part for multipart project. Returns string.Empty if this is a single part
        /// project.
        /// </summary>
        public string PartName
        {
            get
            {
                if (this.OwnerPlantProject == null)
                {
                    return string.Empty;
                }

                return this.OwnerPlantProject.ProjectPartName(this);
            }
        }

        /// <summary>Virtual function to be overridden by derived projects to load the default column order.</summary>
        protected virtual void LoadDefaultColumnOrder()
        {
            // reset cached column order
            this.ProjectClassPropertyOrder = null;
        }

        /// <summary>
        /// This property sets the report error setting, so project report don't include some errored objects.
        /// </summary>
        /// <param name="enumReportError">
        /// The type of report error which determined whether to include this particular error in reports. 
        /// This enum can be <see cref="ReportErrorState"/>.eAllEntities, <see cref="ReportErrorState"/>.eAnnotation, 
        /// <see cref="ReportErrorState"/>.eApparentConnection, <see cref="ReportErrorState"/>.eBlock, 
        /// <see cref="ReportErrorState"/>.eCircle, <see cref="ReportErrorState"/>.eFlowDirectionConflict, <see cref="ReportErrorState"/>
        /// .eLine, <see cref="ReportErrorState"/>.eNonTerminatingLine,<see cref="ReportErrorState"/>.eOrphanedAnnotation, 
        /// <see cref="ReportErrorState"/>.ePolyline, <see cref="ReportErrorState"/>.eSizeMismatch, <see cref="ReportErrorState"/>
        /// .eSpecMismatch, <see cref="ReportErrorState"/>.eUnresolvedOffPageArrow.
        /// </param>
        /// <param name="bValue">The flag that determines whether to include the report error across the project.</param> 
        /// <remarks>
        /// This property is obsolete. Use the method <see cref="SetReportErrorStateString"/> instead.
        /// </remarks>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.Browsable(false)]
        [Obsolete("Use SetReportErrorStateString.")]
        public bool SetReportErrorState(ReportErrorState enumReportError, bool bValue)
        {
            // Values outside this list are rejected with false, and the accepted ones are
            // forwarded by their enum names.
            if (enumReportError != ReportErrorState.eAllEntities
                && enumReportError != ReportErrorState.eAnnotation
                && enumReportError != ReportErrorState.eApparentConnection
                && enumReportError != ReportErrorState.eBlock
                && enumReportError != ReportErrorState.eCircle
                && enumReportError != ReportErrorState.eFlowDirectionConflict
                && enumReportError != ReportErrorState.eLine
                && enumReportError != ReportErrorState.eNonTerminatingLine
                && enumReportError != ReportErrorState.eOrphanedAnnotation
                && enumReportError != ReportErrorState.ePolyline
                && enumReportError != ReportErrorState.eSizeMismatch
                && enumReportError != ReportErrorState.eSpecMismatch
                && enumReportError != ReportErrorState.eUnresolvedOffPageArrow
                && enumReportError != ReportErrorState.eFlippedReducer
                && enumReportError != ReportErrorState.eNonReducingReducer)
            {
                return false;
            }

            return this.SetReportErrorStateString(enumReportError.ToString(), bValue);
        }
        #endregion
        #endregion
    }

}
