using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections.Specialized;
using Autodesk.AutoCAD.Interop;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

using Autodesk.ProcessPower.AcPnPProject;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PlantInstance;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.Common;

using Autodesk.ProcessPower.ProjectManager.Migration;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Plant Project class.
    /// </summary>
    public class PlantProject
    {
        /// <summary>
        /// string table folder
        /// </summary>
        static protected string STRINGTABLES = "StringTables";

        #region private members
        /// <summary>
        /// internal picklist table name
        /// </summary>
        static internal string PICKLISTTABLE = "PnPPicklists";
        /// <summary>
        /// internal picklist table picklist name column name
        /// </summary>
        static internal string PICKLISTNAMECOLUMN = "PicklistName";
        /// <summary>
        /// internal picklist table picklist display name column name
        /// </summary>
        static internal string PICKLISTDISPLAYNAMECOLUMN = "DisplayName";
        /// <summary>
        /// internal picklist table picklist type column name
        /// </summary>
        static internal string PICKLISTTYPECOLUMN = "PicklistType";
        /// <summary>
        /// internal picklist table readonly column name
        /// </summary>
        static internal string PICKLIST_ISREADONLY_COLUMN = "IsReadOnly";
        /// <summary>
        /// internal picklist value table name
        /// </summary>
        static internal string PICKLISTVALUESTABLE = "PnPPicklistValues";
        /// <summary>
        /// internal picklist value table picklist Id column name
        /// </summary>
        static internal string PICKLISTIDCOLUMN = "PicklistId";
        /// <summary>
        /// internal picklist value table picklist value column name
        /// </summary>
        static internal string PICKLISTVALUECOLUMN = "PicklistValue";
        /// <summary>
        /// internal picklist value table picklist value description column name
        /// </summary>
        static internal string PICKLISTVALUEDESCRIPTIONCOLUMN = "PicklistValueDescription";
        /// <summary>
        /// internal project table name
        /// </summary>
        static internal string PROJECTTABLE = "PnPProject";
        /// <summary>
        /// internal project standard column name in project table
        /// </summary>
        static protected string PROJECTSTANDARDCOLUMN = "Project_Standard";
        /// <summary>
        /// internal drawings table name
        /// </summary>
        static internal string DRAWINGSTABLE = "PnPDrawings";
        /// <summary>
        /// connector's table for interlink resolution
        /// </summary>
        static internal string CONNECTORSTABLE = "Connectors";
        /// <summary>
        /// Internal title column name
        /// </summary>
        static internal string TITLECOLUMN = "Title";
        /// <summary>
        /// Internal path column name in drawings table
        /// </summary>
        static internal string PATHCOLUMN = "Path";
        /// <summary>
        /// Internal drawing name column name in drawings table
        /// </summary>
        static internal string DWGNAMECOLUMN = "Dwg Name";
        /// <summary>
        /// Internal acqusition properties column name in drawings table.
        /// </summary>
        static internal string ACQUISITIONCOLUMN = "AcquisitionProperties";

        // project standard name
        protected static string GENERALCATEGORY = "General";

        /// <summary>
        /// Document server link file name.
        /// </summary>
        static internal string DocumentServerSlnk = "DocumentServer.slnk";

        /// <summary>
        /// XDB file name.
        /// </summary>
        static internal string EDFFile = "XDB.edf";

        /// <summary>
        /// Project xml file name.
        /// </summary>
        private const string PROJECTXML = "Project.xml";

        private string m_strName;
        private string m_strDesc;
        private string m_strVersion;
        private string m_strVersionMinor;

        ///////////////////////////////////////////////////////////
        //
        //  This is the full path file name for the Project.xml file.
        //
        private string m_strFileName;

        ///////////////////////////////////////////////////////////
        //
        //  This member keeps track of all the project parts in the
        //  project. Each project part can be a project type (PnId, Piping, 
        //  ortho plant, or isometric drawing) or can be a drawing set.
        //
        private ProjectPartCollection m_projParts;

        ///////////////////////////////////////////////////////////
        //
        //  The project can have pnid data link manager, piping data link
        //  manager, or orthodrawing data link manager.
        //
        private DataLinksManagerCollection m_dlms;

        ///////////////////////////////////////////////////////
        //
        //  The dictionary member keeps track of all the project part directories.
        //  
        //
        private Dictionary<string, FileHelper> m_projPartDirs;

        // contains all the string tables stored in the xml files that
        // are associated with this project as of now
        private AppStringTableReader m_stringTable;

        private bool m_bIsStringTableLoaded;

        private string m_username;
        private string m_password;

        private bool m_bMixedMetric;

        private bool m_bMappingModified;

        private string m_LocalProjectId;
        private string m_ServerProjectId;

        private string m_StringsTableDirectory = string.Empty;

        /// <summary>
        /// Occurs when an error has been encountered such as when data link query table failed.
        /// </summary>
        private ProjectErrorEventHandler m_errorOccurredEvent;

        /// <summary>
        /// Occurs when drawing is about to be added to the database.
        /// </summary>
        private DrawingBeginAddEventHandler m_beginAddHandler;

        /// <summary>
        /// Occurs when drawing is already added to the database.
        /// </summary>
        private DrawingEndAddEventHandler m_endAddHandler;

        /// <summary>
        /// Occurs when document service is failed to sign in.
        /// </summary>
        private static UnableToSignInDocumentManagerEventHandler m_unableToSignInHandler;

        /// <summary>
        /// Occurs when a document file is to be downloaded.
        /// </summary>
        private DocFileDownloadingEventHandler m_docDwonloadingEvent;

        /// <summary>
        /// Occurs when a document file downloading progress will be displayed.
        /// </summary>
        private ShowDownloadProgressEvenHandler m_ShowDownloadProgressEvent;

        /// <summary>
        /// Occurs when a document file downloading progress will be hide.
        /// </summary>
        private HideDownloadProgressEvenHandler m_HideDownloadProgressEvent;

        #endregion

        /// <summary>
        /// Downloads ISO style files from server.
        /// </summary>
        /// <returns>the folder where ISO style files are downloaded.</returns>
        public string DownloadIsoStyles() 
        {
            string strFolder = null;
            // Both calls return null for a default server or on any server failure.
            if (m_docsrv != null && !(m_docsrv is DocumentServerDefault))
            {
                try
                {
                    // for iso projects, style files are located on server side.
                    DocProject prj = m_docsrv.GetDocProject(this);
                    string projfolder = this.ProjectFolderPath;
                    strFolder = m_docsrv.DownloadIsoStyles(prj, projfolder);
                }
                catch 
                {
                    // fail to download style files
                }
            }
            return strFolder;
        }

        /// <summary>
        /// Gets style folder URN in data storage in server.
        /// </summary>
        /// <param name="styleName">Style file name</param>
        /// <returns>Style folder URN in data storage</returns>
        public string GetProjectStyleFolderURN(string styleName)
        {
            string urn = null;
            if (m_docsrv != null && !(m_docsrv is DocumentServerDefault))
            {
                try
                {
                    urn = m_docsrv.GetProjectStyleFolderURN(styleName);
                }
                catch
                {
                }
            }
            return urn;
        }

        /// <summary>
        /// Gets value indicating whether project is based on cloud.
        /// </summary>
        /// <returns>True if project is based on cloud, otherwise false.</returns>
        public bool IsCloudProject()
        {
            // Name match ignores case.
            if (this.DocumentService != null && string.Compare(this.DocumentService.Name, "cloud", true) == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Gets or sets mapping modified indicator
        /// </summary>
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public bool IsMappingModified
        {
            get { return m_bMappingModified; }
            set { m_bMappingModified = value; }
        }

        #region public methods

        /// <summary>
        /// constructor
        /// MakePlantProject is supposed to be the only client of this method
        /// </summary>
        PlantProject()
        {
            m_projParts = new ProjectPartCollection();
            m_projPartDirs = new Dictionary<string, FileHelper>();
            m_dlms = new DataLinksManagerCollection();
        }

        /// <summary>
        /// A static member function that returns a new PlantProject instance.
        /// </summary>
        /// <param name="def">Deprecated</param>
        /// <returns>PlantProject instance</returns>
        public static PlantProject MakePlantProject( string def )
        {
            // The argument is ignored; every call returns a new empty project.
            def = null;
            return new PlantProject();
        }

        /// <summary>
        /// Occurs when an error has been encountered such as when data link query table failed.
        /// </summary>
        public event ProjectErrorEventHandler ErrorOccurred
        {
            add { m_errorOccurredEvent += value; }
            remove{ m_errorOccurredEvent -= value; }
        }

        /// <summary>
        /// Fires error occurred event.
        /// </summary>
        /// <param name="args">The event arguments.</param>
        internal void FireErrorOccurred(ProjectErrorOccurredEventArgs args)
        {
            if (m_errorOccurredEvent != null)
            {
                m_errorOccurredEvent(this, args);
            }
        }

        /// <summary>
        /// Occurs when drawing is about to be added to the database.
        /// </summary>
        public event DrawingBeginAddEventHandler DrawingBeginAdd
        {
            add { m_beginAddHandler += value; }
            remove { m_beginAddHandler -= value; }
        }

        /// <summary>
        /// Fires drawing begin add event.
        /// </summary>
        /// <param name="args">The event arguments.</param>
        internal void FireDrawingBeginAdd(Project prj, string dwgname)
        {
            if (m_beginAddHandler == null)
            {
                return;
            }

            DrawingBeginAddEventArgs args = new DrawingBeginAddEventArgs(prj, dwgname);
            m_beginAddHandler(this, args);
        }

        /// <summary>
        /// Occurs when drawing is already added to the database.
        /// </summary>
        public event DrawingEndAddEventHandler DrawingEndAdd
        {
            add { m_endAddHandler += value; }
            remove { m_endAddHandler -= value; }
        }

        /// <summary>
        /// Fires drawing end add event.
        /// </summary>
        /// <param name="args">The event arguments.</param>
        internal void FireDrawingEndAdd(Project prj, string dwgname, bool bSuccess)
        {
            if (m_endAddHandler == null)
            {
                return;
            }

            DrawingEndAddEventArgs args = new DrawingEndAddEventArgs(prj, dwgname, bSuccess);
            m_endAddHandler(this, args);
        }

        /// <summary>
        /// Occurs when document service is failed to sign in.
        /// </summary>
        public static event UnableToSignInDocumentManagerEventHandler UnableToSignInDocumentManager
        {
            add { m_unableToSignInHandler += value; }
            remove { m_unableToSignInHandler -= value; }
        }

        /// <summary>
        /// Fires document server unable to sign in event.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="args">The event arguments.</param>
        internal void FireUnableToSignIn(object sender, UnableToSignInEventArgs args)
        {
            if (m_unableToSignInHandler == null)
            {
                return;
            }
            m_unableToSignInHandler(sender, args);
        }

        /// <summary>
        /// Occurs when DocFile downloading event.
        /// </summary>
        public event DocFileDownloadingEventHandler DocFileDownloading
        {
            add { m_docDwonloadingEvent += value; }
            remove { m_docDwonloadingEvent -= value; }
        }

        /// <summary>
        /// Fires DocFile downloding event.
        /// </summary>
        /// <param name="args">The event arguments.</param>
        internal virtual void FireDocFileDownloading(DocFileDownloadingEventArgs args)
        {
            if (m_docDwonloadingEvent != null)
            {
                m_docDwonloadingEvent(this, args);
            }
        }

        /// <summary>
        /// Occurs when DocFile downloading progress will be displayed.
        /// </summary>
        public event ShowDownloadProgressEvenHandler ShowDownloadProgress
        {
            add { m_ShowDownloadProgressEvent += value; }
            remove { m_ShowDownloadProgressEvent -= value; }
        }

        /// <summary>
        /// Fires show download progress event.
        /// </summary>
        /// <param name="args">The event arguments.</param>
        internal virtual void FireShowDownloadProgress(DownloadProgressEventArgs args)
        {
            if (m_ShowDownloadProgressEvent != null)
            {
                m_ShowDownloadProgressEvent(this, args);
            }
        }

        /// <summary>
        /// Occurs when DocFile downloading progress will be hide.
        /// </summary>
        public event HideDownloadProgressEvenHandler HideDownloadProgress
        {
            add { m_HideDownloadProgressEvent += value; }
            remove { m_HideDownloadProgressEvent -= value; }
        }

        /// <summary>
        /// Fires hide download progress event.
        /// </summary>
        /// <param name="args">The event arguments.</param>
        internal virtual void FireHideDownloadProgress(DownloadProgressEventArgs args)
        {
            if (m_HideDownloadProgressEvent != null)
            {
                m_HideDownloadProgressEvent(this, args);
            }
        }

        /// <summary>
        /// Gets or sets project name.
        /// </summary>
        public string Name
        {
            get{ return m_strName; } 
            set{ m_strName = value;} 
        }

        /// <summary>
        /// Gets or sets project description.
        /// </summary>
        public string Description 
        {
            get { return m_strDesc;  } 
            set { m_strDesc = value; } 
        }

        /// <summary>
        /// Gets or sets project version.
        /// </summary>
        public string Version 
        { 
            get { return m_strVersion; } 
            set { m_strVersion = value; } 
        }

        /// <summary>
        /// Gets or sets project minor version
        /// </summary>
        public string VersionMinor 
        {
            get 
            {
                return m_strVersionMinor;
            }
            set 
            {
                m_strVersionMinor = value; 
            }
        }

        /// <summary>
        /// Gets or sets project file name. It is in full path.
        /// </summary>
        public string FileName 
        { 

            get { return m_strFileName; } 
            set { m_strFileName = value; } 
        }

        /// <summary>
        /// Gets project folder path.
        /// </summary>
        public string ProjectFolderPath
        {
            get { return System.IO.Path.GetDirectoryName(FileName); }
        }

        /// <summary>
        /// Gets a value indicates if this project section is mixed metric.
        /// </summary>
        public bool MixedMetric 
        { 
            get { return m_bMixedMetric; } 
            private set { m_bMixedMetric = value; } 
        }

        /// <summary>
        /// The project part collection
        /// </summary>
        public ProjectPartCollection ProjectParts { get { return m_projParts; } }

        /// <summary>
        /// The data link manager collection.
        /// </summary>
        public DataLinksManagerCollection DataLinksManagers { get { return m_dlms; } }

        /// <summary>
        /// The project part directories.
        /// </summary>
        public Dictionary<string, FileHelper> ProjectPartDirectories { get { return m_projPartDirs; } }

        /// <summary>
        /// Get project part name of given project.
        /// </summary>
        /// <param name="prj">Project object.</param>
        /// <returns>Project part name.</returns>
        public string ProjectPartName(Project prj)
        {
            string strPjName = string.Empty;
            if (prj != null)
            {
              strPjName = m_projParts.ProjectPartName(prj);
            }
            
            return strPjName;
        }

        /// <summary>
        /// Gets username of who loads project.
        /// </summary>
        public string Username { get { return m_username; } }

        /// <summary>
        /// Gets password of who loads project.
        /// </summary>
        public string Password { get { return m_password; } }

        #region Document Server

        private DocumentServer m_docsrv = new DocumentServerDefault();

        /// <summary>
        /// Gets or sets the document server used to manage the project.
        /// </summary>
        public DocumentServer DocumentService
        {
            get
            {
                if (m_docsrv == null)
                    m_docsrv = new DocumentServerDefault();
                return m_docsrv;
            }
            [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
            set
            {
                m_docsrv = value;
            }
        }

        #endregion

        static private string ReadProjectPathFromRegistry()
        {
            // The current project is stored per process id, so several running hosts can each keep
            // their own project.
            string strPid = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
            string strDefProj = HostApplicationServices.Current.UserRegistryProductRootKey + "\\ProcessPower\\CurrentProject";

            // CreateSubKey opens the key, creating it if absent, so the lookup never fails on a
            // missing key.
            using (Autodesk.AutoCAD.Runtime.RegistryKey key = Registry.CurrentUser.CreateSubKey(strDefProj))
            {
                object val = key.GetValue(strPid);
                if (val == null)
                    return string.Empty;
                return val.ToString();
            }
        }
        /// <summary>
        /// Get full path to project file that was set as default project in
        /// Windows registry. This property can return empty if no project was set as default.
        /// </summary>
        static public string DefaultProject
        {
            get
            {
                string strDefRegKey = HostApplicationServices.Current.UserRegistryProductRootKey + "\\ProcessPower\\CurrentProject";

                // Falls back to the key's default value when this process has no entry.
                string project = ReadProjectPathFromRegistry();
                if (string.IsNullOrEmpty(project))
                {
                    using (Autodesk.AutoCAD.Runtime.RegistryKey key = Registry.CurrentUser.CreateSubKey(strDefRegKey))
                    {
                        object val = key.GetValue(null);
                        if (val != null)
                            project = val.ToString();
                    }
                }
     
                return project;
            }
        }   
        /// <summary>
        /// Determine if a given project XML file is a correctly formed project xml. If a project xml
        /// is not formed correct one common mistake is that some drawings may have moved around in the file
        /// system for pnid, ppp, ortho, iso ... etc drawings. Another is that the xml file may not be correctly
        /// formed.
        /// </summary>
        /// <param name="strFileName"></param>
        /// <returns></returns>
        static public bool IsValidProjectFile(string strFileName, out string strVersion)
        {
            return IsValidProjectFile(strFileName, out strVersion, string.Empty, string.Empty);
        }
        static public bool IsValidProjectFile(string strFileName, out string strVersion, string username, string password)
        {
            bool bInvalid = false;
            // Loads the full project, which can purge the cache and sign in; an exception from
            // loading propagates instead of returning false.
            PlantProject plantProj = LoadProject(strFileName, true, username, password);
            strVersion = plantProj.Version;
            // A project with no parts counts as valid.
            if (plantProj.ProjectParts.Count > 0)
            {
                foreach (Project project in plantProj.ProjectParts)
                {
                    if (!project.IsValidProjectFile())
                    {
                        bInvalid = true;
                        break;
                    }
                }
            }
            plantProj.Close();

            return !bInvalid;
        }
        /// <summary>
        /// Determine if a given project XML file is a correctly formed project xml. If a project xml
        /// is not formed correct one common mistake is that some drawings may have moved around in the file
        /// system for pnid, ppp, ortho, iso ... etc drawings. Another is that the xml file may not be correctly
        /// formed.
        /// </summary>
        /// <param name="strFileName"></param>
        /// <returns></returns>
        static public bool IsValidProjectFile(string strFileName)
        {
            string strVersion = string.Empty;
            return IsValidProjectFile(strFileName, out strVersion);
        }

        /// <summary>
        /// Get the project version. The first value is version. The second value is minor version.
        /// </summary>
        /// <param name="strFileName"></param>
        /// <returns></returns>
        static public Tuple<string, string> GetProjectVersion(string strFileName)
        {
            const int timeOut = 3000;
            if (!FileExistsChecker.FileExists(strFileName, timeOut))
                return new Tuple<string, string>(string.Empty, string.Empty);
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(strFileName);
                return new Tuple<string, string>(GetDocElement(xmlDoc, "ProjectVersion", "0"),
                    GetDocElement(xmlDoc, "ProjectVersionMinor", "0"));
            }
            catch
            {
                // suppress any exceptions, just return nothing. The file
                // may be invalid ... but at least a user can see it and
                // can delete it (possibly)
            }

            return new Tuple<string, string>(string.Empty, string.Empty);
        }
        /// <summary>
        /// Create a plant project, the project can have one or more project parts (PnId, Piping, Orthodrawing)
        /// and can have one or more drawing sets. A drawing set refers to PnId drawings, Piping Drawings, etc.
        /// ActiveProjectEvent event is called after a plant project is created. ProjectInitialized event is 
        /// fired after all the project categories in PictDb.arx, ComponentDb.arx are loaded into memory.
        /// 
        /// Client must connect to various events such as:
        /// 1. ActiveProjectChanged
        /// 2. ProjectInitInitalized
        /// 3. ErrorOccurred
        /// 4. BeginAddDrawings
        /// 5. EndAddDrawings
        /// </summary>
        /// <param name="strProjName"></param>
        /// <param name="strProjDesc"></param>
        /// <param name="strProjDir"></param>
        /// <param name="bMetric"></param>
        /// <param name="dwgDirs"></param>
        /// <returns></returns>
        public static PlantProject CreateProject(string strProjName, 
            string strProjDesc, 
            string strProjDir, 
            bool bMixedMetric,
            Dictionary<string, string> dwgDirs,
            Dictionary<string, PnPDatabaseLink> sCacheDatabases,
            PlantProject tmpProj)
        {
            PlantProject plantProject = null;

            try
            {
                plantProject = new PlantProject();
                plantProject.Name = strProjName;
                plantProject.Description = strProjDesc;
                plantProject.FileName = Path.Combine(strProjDir, PROJECTXML);
                plantProject.Version = PnPProjectMigrationHelper.VERSION_CURRENT;
                plantProject.VersionMinor = tmpProj.VersionMinor;
                plantProject.MixedMetric = bMixedMetric;

                // copy over the template documents over
                foreach (Project xTmpProj in tmpProj.ProjectParts)
                {
                    PnPDatabaseLink dwgDatabaseLink = null;
                    string dwgFolder = string.Empty;

                    string partName = tmpProj.ProjectPartName(xTmpProj);

                    // caching databases with alias as the key is what
                    // serves us well during all databases reushing.
                    // also note that PnPpart name is stored as the name
                    // of the database in the form of XXXX_PnPPartname,
                    // therefore, further confirms that keying databases
                    // with alias is the preferred way.
                    sCacheDatabases.TryGetValue(partName, out dwgDatabaseLink);

                    // because we use dictionary, so TryGetValue
                    // won't throw any exceptions.
                    dwgDirs.TryGetValue(partName, out dwgFolder);
                    if (string.IsNullOrEmpty(dwgFolder))
                        dwgFolder = strProjDir;

                    PnPProjectPartFactory factory = PnPProjectPartFactoryRegistry.GetFactory(partName);
                    if (factory != null)
                    {
                        CreateProjectSettings settings = new CreateProjectSettings();
                        settings.Name = strProjName;
                        settings.Description = strProjDesc;
                        settings.ProjectFolder = strProjDir;
                        settings.DrawingFolder = dwgFolder;
                        settings.DatabaseLink = dwgDatabaseLink;
                        settings.Template = xTmpProj;
                        settings.Owner = plantProject;

                        Project prj = factory.CreateProject(settings);
                        plantProject.ProjectParts.Add(partName, prj);                    
                    }
                }

                // save the project xml file after everything is done correctly!
                plantProject.Save(plantProject.FileName);

                // reset cache area
                CommonFileArea.Area.Clear();
            }
            catch (System.Exception)
            {
                throw;
            }

            return plantProject;
        }

        /// <summary>
        /// Load a project XML file off from the disk. The XML file must contain Name and Description section in its root
        /// and it can also contain an array of project parts. A project part has a name like PnId, Piping, Orthodrawing, 
        /// etc. The project part has a directory name attribute where the PnProjectPart.xml file resides. Ex.
        /// 
        /// Project.xml
        /// 
        /// <Project>  
        ///   <Name>AcPPITest1</Name>  
        ///   <Description>Test Project 1 Desc</Description>  
        ///   <ProjectParts>    
        ///     <ProjectPart name="PnId" directoryName="PnId" fileName="PnPProjectPart.xml" />    
        ///     <ProjectPart name="Piping" directoryName="Piping" fileName="PnPProjectPart.xml" />    
        ///     <ProjectPart name="Orthodrawing" directoryName="Orthodrawing" fileName="PnPProjectPart.xml" />  
        ///   </ProjectParts></Project>
        /// 
        /// </summary>
        /// <param name="strFileName"></param>
        /// <returns></returns>
        public static PlantProject LoadProject( string strFileName, bool bFullLoad, string username, string password )
        {
            return LoadProject(strFileName, bFullLoad, username, password, null, null);
        }

        /// <summary>
        /// Load a project XML file off from the disk. The XML file must contain Name and Description section in its root
        /// and it can also contain an array of project parts. A project part has a name like PnId, Piping, Orthodrawing, 
        /// etc. The project part has a directory name attribute where the PnProjectPart.xml file resides. Ex.
        /// 
        /// Project.xml
        /// 
        /// <Project>  
        ///   <Name>AcPPITest1</Name>  
        ///   <Description>Test Project 1 Desc</Description>  
        ///   <ProjectParts>    
        ///     <ProjectPart name="PnId" directoryName="PnId" fileName="PnPProjectPart.xml" />    
        ///     <ProjectPart name="Piping" directoryName="Piping" fileName="PnPProjectPart.xml" />    
        ///     <ProjectPart name="Orthodrawing" directoryName="Orthodrawing" fileName="PnPProjectPart.xml" />  
        ///   </ProjectParts></Project>
        /// 
        /// </summary>
        /// <param name="strFileName"></param>
        /// <returns></returns>
        public static PlantProject LoadProject(string strFileName, bool bFullLoad, string username, string password, DocLogIn login, string docauth)
        {
            PlantProject plantProj = null;
            int fullLoadStart = Environment.TickCount;

            System.Diagnostics.Trace.WriteLine("==================================================");
            System.Diagnostics.Trace.WriteLine(
                string.Format("API.PlantProject.Loading <{0}> {1} .....",
                strFileName, bFullLoad ? "Full" : "Partial"));

            try
            {
                plantProj = new PlantProject();
                plantProj.Load(strFileName, bFullLoad, username, password, login, docauth);
            }
            catch (System.Exception)
            {
                // plantProj is never null here, since the constructor runs before Load can throw.
                try { plantProj.Close(); }
                catch { }
                plantProj = null;
                throw; // throw to the upper layer
            }

            int fullLoadEnd = Environment.TickCount;

            System.Diagnostics.Trace.WriteLine(
                string.Format("API.PlantProject.Load {0} = {1} ms.",
                bFullLoad ? "Full" : "Partial",
                fullLoadEnd - fullLoadStart));

            System.Diagnostics.Trace.WriteLine("==================================================");
            System.Diagnostics.Trace.Flush();

            return plantProj;
        }

        #region "Support for DBlink Frame work and Clear Plant Instance features in Arx"

        /// <summary>
        /// Reload XML files from disk.
        /// </summary>
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public void ReloadProject()
        {
            // use this feature to support the DBLink Framework without affecting the existing functionality

            foreach (Project prj in ProjectParts)
            {
                prj.DiscardChanges();
            }
        }
        #endregion

        /// <summary>
        /// Gets or sets string table directory.
        /// The string table folder is typically the string 'StringTable'
        /// under project's folder. This is used by many standard tables.
        /// This value should only be used by other components 'PnPCommon',
        /// 'PnxxxxxxxRegistration' for retrieving strings.
        /// </summary>
        public string StringsTableDirectory
        {
            get { return m_StringsTableDirectory; }
            internal set { m_StringsTableDirectory = value; }
        }

        #region String Tables

        /// <summary>
        /// InitializeStringReader - builds the strings tables reader and loads
        ///                          the files in the ProjectDir\StringTables*xml
        /// </summary>
        /// <returns></returns>
        private bool InitializeStringReader(XmlDocument oXmlDoc,
                                            string sPlantProjectXmlFile)
        {
            DirectoryInfo oDI = Directory.GetParent(sPlantProjectXmlFile);

            StringsTableDirectory = $"{oDI.FullName}\\{STRINGTABLES}";

            // save the project name
            m_strFileName = sPlantProjectXmlFile;

            // try to create the string tables directory if it doesn't exist
            CreateStringTableDir();

            return LoadStringsTableFile();
        }

        /// <summary>
        /// CreateStringTableDir - if this directory exists, 
        ///                        we will try to read strings from this 
        ///                        directory, otherwise create it.
        /// </summary>
        /// <returns>true on success, false on failure</returns>
        private bool CreateStringTableDir()
        {
            if (string.IsNullOrEmpty(StringsTableDirectory))
                return false;

            string projectPath = System.IO.Path.GetDirectoryName(m_strFileName);
            string configPath = RegUtils.GetLocalMachineVerticalEnvPath();
            if (!string.IsNullOrEmpty(configPath))
            {
                configPath = configPath.TrimEnd(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            }
            // When the project sits in the machine's configuration folder, no StringTables folder
            // is created there.
            if (String.Equals(configPath, projectPath, StringComparison.InvariantCultureIgnoreCase))
                return false;

            // try to create the string tables folder
            DirectoryInfo oDI = Directory.GetParent(m_strFileName);
            string strTableDir = $"{oDI.FullName}\\{STRINGTABLES}";

            try
            {
                if (!Directory.Exists(strTableDir))
                {
                    // try to create it
                    Directory.CreateDirectory(strTableDir);
                }
            }
            catch (System.Exception) // NIS 191470, fail to create arbitary folder will cause exception
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// GetStringTableReader - gets the apps string table reader
        /// </summary>
        /// <returns></returns>
        public AppStringTableReader GetStringTableReader()
        {
            return m_stringTable;
        }

        /// <summary>
        /// LoadStringsTableFile - loads the strings table files
        /// </summary>
        /// <returns></returns>
        private bool LoadStringsTableFile()
        {
            // Runs once per project; GetSettingsFromDocumentServer clears m_bIsStringTableLoaded
            // first to force a fresh reader.
            if (!m_bIsStringTableLoaded && !string.IsNullOrEmpty(StringsTableDirectory))
            {
                CultureInfo oCI = CultureInfo.CurrentUICulture;

                string translationFile = RegUtils.GetLocalMachineVerticalEnvPath();
                translationFile = System.IO.Path.Combine(translationFile, oCI.Name, "DisplayNames.xml");

                string strUICultureStrTb = System.IO.Path.Combine(StringsTableDirectory, oCI.Name + ".xml");

                m_stringTable = new AppStringTableReader();
                m_stringTable.RepoCallback = new BaseTablesCallbackImp(this);
                // calculate the override string
                string strOverride = string.Empty;
                string strDataPrjStandard = string.Empty;
                if (m_projParts.Contains("PnId"))
                {

                    // Contains is called with "PnId" but the indexer with "pnid"; the standard is
                    // read only when both lookups find the part.
                    Project pnidPrj = m_projParts["pnid"];
                    if (pnidPrj != null)
                    {
                        strDataPrjStandard = pnidPrj.ProjectStandardAsString;
                    }
                }

                // Only the four listed standards set an override; any other or empty standard
                // leaves the reader without one.
                switch (strDataPrjStandard.ToLower())
                {
                    case "edin_metric":
                        strOverride = "DIN";
                        break;
                    case "eisa_imperial":
                        strOverride = "ISA";
                        break;
                    case "eiso_metric":
                        strOverride = "ISO";
                        break;
                    case "ejis_metric":
                        strOverride = "JIS";
                        break;
                }

                if (!string.IsNullOrEmpty(strOverride))
                    m_stringTable.Override = strOverride;

                m_stringTable.TranslationFile = translationFile;
                m_stringTable.CustomizationFile = strUICultureStrTb;
                m_bIsStringTableLoaded = true;
                return true;
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Loads the project.
        /// </summary>
        /// <param name="strFileName"></param>
        public void Load(string strFileName, bool bFullLoad, string username, string password)
        {
            Load(strFileName, bFullLoad, username, password, null, null);
        }

        /// <summary>
        /// Loads the project.
        /// </summary>
        /// <param name="strFileName"></param>
        public void Load(string strFileName, bool bFullLoad, string username, string password, DocLogIn login, string docurl)
        {
            int loadstart = 0;
            int loadend = 0;
            int stringtabend = 0;
            int partend = 0;
            int dirend = 0;

            m_username = username;
            m_password = password;

            // file exists?
            if (!File.Exists(strFileName))
            {
                throw new System.Exception(String.Format(LocalResources.IDS_ERR_PROJECT_NOT_EXISTS, strFileName));
            }

            loadstart = Environment.TickCount;

            // open xml doc
            XmlDocument oXmlDoc = new XmlDocument();
            oXmlDoc.Load(strFileName);

            if (IsDocumentManagementEnabled(oXmlDoc))
            {
                CommonFileArea.Area.Clear();
                CommonFileArea.Area.CollectingResolvedPaths = false;
                CommonFileArea.Area.StopCollectUnresolvedPaths();
            }

            XmlNode xNode = null;

            xNode = oXmlDoc.DocumentElement.SelectSingleNode("ProjectName");
            m_strName = xNode.InnerText;

            //load xml
            // Get the project description
            xNode = oXmlDoc.DocumentElement.SelectSingleNode("ProjectDescription");
            m_strDesc = xNode.InnerText;

            //project version
            xNode =oXmlDoc.DocumentElement.SelectSingleNode("ProjectVersion");
            if (xNode != null)
            {
                m_strVersion = xNode.InnerText;
            }
            else
            {
                m_strVersion = "0";//project.xml without project version tag, it is version 0 project
            }

            //project minor version (for P&ID Domain)
            xNode = oXmlDoc.DocumentElement.SelectSingleNode("ProjectVersionMinor");
            if (xNode != null)
            {
                m_strVersionMinor = xNode.InnerText;
            }

            // path should exist
            string strProjectDir = Path.GetDirectoryName(strFileName);

            dirend = Environment.TickCount;

            // Parts, document server, part directories and string tables are read only for
            // versions other than PRJ_VERSION_0 and PRJ_VERSION_1; older files stop after name,
            // description and version, and the file name is still recorded below.
            if (m_strVersion != PnPProjectUtils.PRJ_VERSION_0 && 
                m_strVersion != PnPProjectUtils.PRJ_VERSION_1)
            {
                if (bFullLoad)
                {
                    // Done before the parts load so that an outdated persistent cache is purged
                    // before any part reads it.
                    ValidatePersistentCache(oXmlDoc, strFileName, strProjectDir, m_strVersion, username, password);
                }

                XmlNodeList xNodeList = oXmlDoc.DocumentElement.SelectNodes("ProjectParts/ProjectPart");
                foreach (XmlNode childNode in xNodeList)
                {
                    XmlAttribute attrib = null;

                    attrib = (XmlAttribute)childNode.Attributes.GetNamedItem("name");
                    if (attrib != null) // proceed
                    {
                        CommonFileArea.Area.CurrentFile = strFileName;
                        // it is possible the given file name is a UNC path.
                        // therefore, we want to resolve it and update it
                        // think moving a UNC project online and back offline...
                        string strFileNameOut = FileHelper.ResolveFileName(strProjectDir, childNode);
                        // A resolved name with no directory part is taken as relative to the
                        // project folder.
                        if (string.IsNullOrEmpty(Path.GetDirectoryName(strFileNameOut)))
                        {
                            // relative path, combine it
                            strFileNameOut = Path.Combine(strProjectDir, strFileNameOut);
                        }

                        // create a project part
                        string strPijectPartName = attrib.Value;
                        Project iPrj = null;

                        PnPProjectPartFactory factory = PnPProjectPartFactoryRegistry.GetFactory(strPijectPartName);
                        if (factory != null)
                        {
                            iPrj = factory.CreateInstance();
                        }

                        try
                        {
                            if (iPrj != null)
                            {
                                iPrj.OwnerPlantProject = this;
                                // A part whose Load returns false, or whose name has no registered
                                // factory, is left out of the project.
                                if (iPrj.Load(strFileNameOut, bFullLoad))
                                {
                                    m_projParts.Add(strPijectPartName, iPrj);
                                }
                            }
                        }
                        catch (System.IO.FileNotFoundException)
                        {
                            // ignore, missing documents
                        }
                    }
                }

                try
                {
                    // document management
                    xNode = oXmlDoc.DocumentElement.SelectSingleNode("DocumentServer");

                    // default name
                    string strServerName = "Default";
                    string strServerUrl = string.Empty;
                    if (xNode != null)
                    {
                        XmlAttribute attrib;
                        attrib = xNode.Attributes["Name"];
                        if (attrib != null)
                            strServerName = attrib.Value;

                        attrib = xNode.Attributes["Url"];
                        if (attrib != null)
                            strServerUrl = attrib.Value;
                    }

                    PnPDocumentServerFactory factory = PnPDocumentServerFactoryRegistry.GetFactory(strServerName);
                    if (factory == null)
                    {
                        factory = new DocumentServerDefaultFactory();
                    }

                    string strPrjFolder = Path.GetDirectoryName(strFileName);
                    // With no Url attribute the path combines to the project folder itself.
                    m_docsrv = factory.Load(Path.Combine(strPrjFolder, strServerUrl));
                }
                catch
                {
                    throw;
                }

                if (bFullLoad)
                {
                    // Sign in happens only on a full load with a login or URL; ManageProject runs
                    // in finally so the project is handed to the server even when sign in fails.
                    if (!string.IsNullOrEmpty(docurl) || login != null)
                    {
                        if (m_docsrv != null && !(m_docsrv is DocumentServerDefault))
                        {
                            try
                            {
                                // The handler is attached only for the duration of SignIn and
                                // removed in finally, so each load subscribes at most once.
                                m_docsrv.UnableToSignIn += new UnableToSignInEventHandler(docsrvUnableToSignIn);
                                m_docsrv.SignIn(login, docurl);
                            }
                            catch (System.Exception err)
                            {
                                FireErrorOccurred(new ProjectErrorOccurredEventArgs(null, @"Failed to sign in document server", err));
                            }
                            finally
                            {
                                m_docsrv.UnableToSignIn -= new UnableToSignInEventHandler(docsrvUnableToSignIn);
                                m_docsrv.ManageProject(this);
                            }
                        }
                    }
                }

                partend = Environment.TickCount;

                // Now, go thru and record all of the project part directories.
                CommonFileArea.Area.CurrentFile = strFileName;
                xNodeList = oXmlDoc.DocumentElement.SelectNodes("ProjectPartDirectories/ProjectPartDirectory");
                foreach (XmlNode childNode in xNodeList)
                {
                    XmlAttribute attrib = null;

                    attrib = (XmlAttribute)childNode.Attributes.GetNamedItem("name");
                    if (attrib != null)
                    {
                        string strDirectoryNameOut = FileHelper.ResolveDirectoryName(strProjectDir, childNode);
                        if (!string.IsNullOrEmpty(strDirectoryNameOut))
                        {
                            FileHelper helper = new FileHelper(strProjectDir, strDirectoryNameOut);
                            // Add throws on a duplicate directory name, which aborts the load.
                            m_projPartDirs.Add(attrib.Value, helper);
                        }
                    }
                }

                loadend = Environment.TickCount;

                // Should we load the string tables?
                if (bFullLoad)
                {
                    InitializeStringReader(oXmlDoc, strFileName);
                }

                stringtabend = Environment.TickCount;

                System.Diagnostics.Trace.WriteLine(
                    string.Format("Load total = {0} ms, xml doc = {1} ms, prj parts = {2} ms, resolve dirs = {3} ms, string tab = {4} ms",
                    stringtabend - loadstart,
                    dirend - loadstart,
                    partend - dirend,
                    loadend - partend,
                    stringtabend - loadend));
                System.Diagnostics.Trace.Flush();
            }

            // everything is fine, so proceed
            m_strFileName = strFileName;
        }

        internal void ValidatePersistentCache(XmlDocument oXmlDoc, 
            string strFileName, 
            string strProjectDir,
            string version,
            string username,
            string password)
        {
            XmlNodeList xNodeList = oXmlDoc.DocumentElement.SelectNodes("ProjectParts/ProjectPart");
            foreach (XmlNode childNode in xNodeList)
            {
                XmlAttribute attrib = null;

                attrib = (XmlAttribute)childNode.Attributes.GetNamedItem("name");
                if (attrib != null) // proceed
                {
                    string strProjectType = attrib.Value;
                    if (string.Compare(strProjectType, "PnId", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        CommonFileArea.Area.CurrentFile = strFileName;
                        // it is possible the given file name is a UNC path.
                        // therefore, we want to resolve it and update it
                        // think moving a UNC project online and back offline...
                        string strFileNameOut = FileHelper.ResolveFileName(strProjectDir, childNode);
                        if (string.IsNullOrEmpty(Path.GetDirectoryName(strFileNameOut)))
                        {
                            // relative path, combine it
                            strFileNameOut = Path.Combine(strProjectDir, strFileNameOut);
                        }

                        // create a project part
                        string strPijectPartName = attrib.Value;
                        Project iPrj = null;

                        PnPProjectPartFactory factory = PnPProjectPartFactoryRegistry.GetFactory(strPijectPartName);
                        if (factory != null)
                        {
                            iPrj = factory.CreateInstance();
                        }

                        try
                        {
                            if (iPrj != null)
                            {
                                iPrj.OwnerPlantProject = this;
                                if (!iPrj.VerifyPersistentCacheVersion(strFileNameOut, version, username, password))
                                {
                                    // project persistent cache is not up to date.
                                    // purge all cache files
                                    PurgeCache();
                                }
                            }
                        }
                        catch (System.IO.FileNotFoundException)
                        {
                            // ignore, missing documents
                        }
                        // Only the first PnId part entry is checked; further entries are skipped.
                        break;
                    }
                }
            }
        }

        internal static void PurgeCache()
        {
            string dir = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), @"Autodesk\PnPPersistentCache");
            if (!Directory.Exists(dir))
                return;

            DirectoryInfo dir1 = new DirectoryInfo(dir);
            FileInfo[] info = dir1.GetFiles();
            foreach (FileInfo file in info)
            {
                if (file.Extension.ToLower() == ".plc")
                {
                    try
                    {
                        file.Delete();
                    }
                    catch
                    {
                    }
                }
            }
        }

        internal bool IsDocumentManagementEnabled(XmlDocument oXmlDoc)
        {
            // document management
            XmlNode xNode = oXmlDoc.DocumentElement.SelectSingleNode("DocumentServer");
            if (xNode != null)
            {
                XmlAttribute attrib = xNode.Attributes["Name"];
                if (attrib != null && string.Compare(attrib.Value, "Default", StringComparison.OrdinalIgnoreCase) != 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Proceed when document server is failed to sign in.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="args">The event arguments.</param>
        private void docsrvUnableToSignIn(object sender, UnableToSignInEventArgs args)
        {
            FireUnableToSignIn(sender, args);
        }

        public void Close()
        {
            try
            {
                if (CommonFileArea.Area != null)
                {
                    CommonFileArea.Area.Clear();
                    CommonFileArea.Area.CollectingResolvedPaths = true;
                }
                foreach (Project prj in ProjectParts)
                {
                    prj.Close();
                }
                m_projParts.Clear();
            }
            catch { }
            try
            {
                if (DocumentService != null)
                {
                    DocumentService.SignOut();
                }
            }
            catch { }
        }
        /// <summary>
        /// Loads the project partially as defined in Acquisitor mode.
        /// </summary>
        /// <param name="strFileName"></param>
        public static PlantProject LoadProjectPartial(string strFileName)
        {
            PlantProject plsPrj = new PlantProject();
            plsPrj.LoadPartial(strFileName);
            return plsPrj;
        }

        private static string GetDocElement(XmlDocument doc, string elementName, string defval)
        {
            XmlNode node = null;
            node = doc.DocumentElement.SelectSingleNode(elementName);
            if (node != null)
            {
                return node.InnerText;
            }
            return defval;
        }
        /// <summary>
        /// Loads the project partially as defined in Acquisitor mode.
        /// Only loads name, description and part name and directory.
        /// </summary>
        /// <param name="strFileName"></param>
        internal void LoadPartial(string strFileName)
        {
            //this is for acquition project data
            //file not exists
            if (!File.Exists(strFileName))
            {
                throw new System.Exception(String.Format(LocalResources.IDS_ERR_PROJECT_NOT_EXISTS, strFileName));
            }

            XmlDocument oXmlDoc = new XmlDocument();
            oXmlDoc.Load(strFileName);

            XmlNode xNode = null;

            xNode = oXmlDoc.DocumentElement.SelectSingleNode("ProjectName");
            m_strName = xNode.InnerText;

            // Get the project description
            xNode = oXmlDoc.DocumentElement.SelectSingleNode("ProjectDescription");
            m_strDesc = xNode.InnerText;

            //project version
            xNode = oXmlDoc.DocumentElement.SelectSingleNode("ProjectVersion");
            if (xNode != null)
            {
                m_strVersion = xNode.InnerText;
            }
            else
            {
                m_strVersion = "0";//project.xml without project version tag, it is version 0 project
            }

            //project minor version (for P&ID Domain)
            xNode = oXmlDoc.DocumentElement.SelectSingleNode("ProjectVersionMinor");
            if (xNode != null)
            {
                m_strVersionMinor = xNode.InnerText;
            }
            else
            {
                m_strVersionMinor = "0";
            }

            XmlNodeList xNodeList = oXmlDoc.DocumentElement.SelectNodes("ProjectParts/ProjectPart");
            foreach (XmlNode childNode in xNodeList)
            {
                XmlAttribute attrib = null;

                attrib = (XmlAttribute)childNode.Attributes.GetNamedItem("name");
                if (attrib != null)
                {
                    string strPijectPartName = attrib.Value;
                    m_projParts.Add(strPijectPartName, null, childNode);
                }
            }
            // loading over and proceed
            m_strFileName = strFileName;
        }

        public void Save()
        {
            try
            {
                // Failures are swallowed here; use Save(string) to see errors.
                Save(m_strFileName);
            }
            catch { }
        }
        public void Save(string strFileName)
        {
            XmlDocument oXmlDoc = new XmlDocument();
            oXmlDoc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><Project xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />");
            XmlNode root = null;
            XmlNode elem1 = null;
            XmlNode elem2 = null;

            // Save the name
            elem1 = oXmlDoc.CreateElement("ProjectName");
            elem1.InnerText = m_strName;
            oXmlDoc.DocumentElement.AppendChild(elem1);

            // Save the project description
            elem1 = oXmlDoc.CreateElement("ProjectDescription");
            elem1.InnerText = m_strDesc;
            oXmlDoc.DocumentElement.AppendChild(elem1);

            // Save the project version
            elem1 = oXmlDoc.CreateElement("ProjectVersion");
            elem1.InnerText = m_strVersion;
            oXmlDoc.DocumentElement.AppendChild(elem1);

            // Save the project minor version (for P&ID domain)
            elem1 = oXmlDoc.CreateElement("ProjectVersionMinor");
            elem1.InnerText = m_strVersionMinor;
            oXmlDoc.DocumentElement.AppendChild(elem1);

            // Create array attribute
            root = oXmlDoc.CreateElement("ProjectParts");
            oXmlDoc.DocumentElement.AppendChild(root);
            foreach (Project prj in m_projParts)
            {
                elem1 = oXmlDoc.CreateElement("ProjectPart");
                root.AppendChild(elem1);

                string strName = "PnId";
                strName = ProjectPartName(prj);

                XmlAttribute attrib = oXmlDoc.CreateAttribute("name");
                attrib.Value = strName; elem1.Attributes.Append(attrib);

                FileHelper.SetPathInXmlnode(oXmlDoc, prj.ProjectDirectory, ref elem1, prj.ProjectXmlFile);

                // Each part's own file is saved as its entry is written, so a failure part way
                // leaves some parts saved and Project.xml unwritten.
                prj.Save();
            }

            // Create the ProjectPartDictionaries
            elem1 = oXmlDoc.CreateElement("ProjectPartDirectories");
            oXmlDoc.DocumentElement.AppendChild(elem1);
            string strDir = Path.GetDirectoryName(strFileName);
            foreach (KeyValuePair<string, FileHelper> item in m_projPartDirs)
            {
                elem2 = oXmlDoc.CreateElement("ProjectPartDirectory");
                elem1.AppendChild(elem2);

                XmlAttribute attrib = oXmlDoc.CreateAttribute("name");
                attrib.Value = item.Key;
                elem2.Attributes.Append(attrib);

                FileHelper helper = item.Value;
                FileHelper.SetDirectoryInXmlnode(oXmlDoc, strDir, ref elem2, helper.FileName);
            }

            // document management
            if (m_docsrv != null && !(m_docsrv is DocumentServerDefault))
            {
                // The document is built fresh above, so this node is always null and the element
                // is always added; the else branch likewise never finds one.
                XmlNode xNode = oXmlDoc.DocumentElement.SelectSingleNode("DocumentServer");
                if (xNode == null)
                {
                    xNode = oXmlDoc.CreateElement("DocumentServer");
                    oXmlDoc.DocumentElement.AppendChild(xNode);

                    XmlAttribute aName = oXmlDoc.CreateAttribute("Name");
                    aName.Value = m_docsrv.Name;
                    xNode.Attributes.Append(aName);


                    XmlAttribute aUrl = oXmlDoc.CreateAttribute("Url");
                    aUrl.Value = DocumentServerSlnk;
                    xNode.Attributes.Append(aUrl);
                }
            }
            else
            {
                XmlNode xNode = oXmlDoc.DocumentElement.SelectSingleNode("DocumentServer");
                if (xNode != null)
                {
                    oXmlDoc.DocumentElement.RemoveChild(xNode);
                }
            }

            oXmlDoc.Save(strFileName);

            m_strFileName = strFileName;
        }

        public void RemovePaths(Dictionary<string, StringCollection> unresolvedPaths)
        {
            foreach (KeyValuePair<string, StringCollection> item in unresolvedPaths)
            {
                try
                {
                    XmlDocument oXmlDoc = new XmlDocument();
                    oXmlDoc.Load(item.Key);
                    XmlNode root = oXmlDoc.DocumentElement;
                    if (root != null)
                    {
                        foreach (string unresolvedPath in item.Value)
                        {
                            RemovePath(root, unresolvedPath);
                        }
                    }

                    // A file that fails to load or save is skipped silently and the remaining
                    // files are still processed.
                    oXmlDoc.Save(item.Key);
                }
                catch (System.Exception)
                {
                }
            }
        }

        private void RemovePath(XmlNode node, string unresolvedPath)
        {
            bool bCont = false;
            if (node.Attributes != null)
            {
                XmlAttribute attrib = node.Attributes["uncFileName"];
                if (attrib != null && string.Compare(attrib.Value, unresolvedPath, true) == 0)
                {
                    // get the file name
                    attrib.Value = Path.GetFileName(unresolvedPath);
                    bCont = true;
                }
                attrib = node.Attributes["fileName"];
                if (attrib != null && string.Compare(attrib.Value, unresolvedPath, true) == 0)
                {
                    // get the file name
                    attrib.Value = Path.GetFileName(unresolvedPath);
                    bCont = true;
                }

                // Directory attributes are checked only when no file attribute matched, and a
                // match stops the descent into children.
                if (!bCont)
                {
                    attrib = node.Attributes["uncDirectoryName"];
                    if (attrib != null && string.Compare(attrib.Value, unresolvedPath, true) == 0)
                    {
                        attrib.Value = System.String.Empty;
                        bCont = true;
                    }
                    attrib = node.Attributes["directoryName"];
                    if (attrib != null && string.Compare(attrib.Value, unresolvedPath, true) == 0)
                    {
                        attrib.Value = System.String.Empty;
                        bCont = true;
                    }
                }
            }

            if (!bCont && node.HasChildNodes)
            {
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    RemovePath(childNode, unresolvedPath);
                }
            }
        }

        /// <summary>
        /// Enables document management to the project.
        /// </summary>
        /// <param name="docserver">Document management system.</param>
        /// <param name="masterdb"></param>
        /// <param name="docFolder"></param>
        /// <param name="assoc"></param>
        public void EnableDocumentManagement(DocumentServer docserver, 
                                             string masterdb, 
                                             string docFolder, 
                                             object data,
                                             Dictionary<PnPProjectFile, 
                                             List<ProjectFileAssociation>> assoc,
                                             System.Threading.CancellationToken ct)
        {
            try
            {
                m_docsrv = docserver;
                docserver.EnableProject(this, masterdb, docFolder, data, assoc, ct);

                if (string.IsNullOrEmpty(VersionMinor))
                {
                    // make it current version if minor version is empty
                    VersionMinor = PnPProjectMigrationHelper.MINOR_VERSION_CURRENT;
                }

                // disable first
                m_docsrv = null;
                Save();

                m_docsrv = docserver;
                string projfolder = System.IO.Path.GetDirectoryName(this.FileName);
                // The link file is written only after the plain save, and the second Save then
                // adds a DocumentServer element whose Url points at this file.
                m_docsrv.Serialize(System.IO.Path.Combine(projfolder, DocumentServerSlnk));

                // save it again
                Save();
            }
            catch (System.Exception)
            {
                // Any failure during enabling leaves the project without a document server; the
                // getter of DocumentService then falls back to a default server.
                m_docsrv = null;
                throw;
            }
        }

        /// <summary>
        /// Uploads file content to document server.
        /// </summary>
        /// <param name="srv"></param>
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public void UploadFilesContentToDocumentServer(DocumentServer srv)
        {
            // create string table folder
            string strFolder = "StringTables";
            DocFolder parent = srv.GetProjectFolder();
            DocFolder sub = srv.CreateFolder(parent, strFolder);
            if (sub != null)
            {
                DirectoryInfo info = new DirectoryInfo(System.IO.Path.Combine(this.ProjectFolderPath, strFolder));
                foreach (FileInfo file in info.GetFiles("*.xml"))
                {
                    try
                    {
                        srv.AddFile(sub, file.Name, file.FullName, String.Empty);
                    }
                    catch (System.Exception)
                    {
                        // fail to add the xml file
                    }
                }
            }

            string strEDF = "XDB.edf";
            string strEDFFile = System.IO.Path.Combine(this.ProjectFolderPath, strEDF);
            if (System.IO.File.Exists(strEDFFile))
            {
                try
                {
                    srv.AddFile(parent/*project folder in data storage*/, strEDF, strEDFFile, String.Empty);
                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// Disables document management from the project.
        /// </summary>
        public void DisableDocumentManagement()
        {
            // Comparison is by server name, unlike the type checks elsewhere.
            if (m_docsrv == null || string.Compare(m_docsrv.Name, "Default", StringComparison.OrdinalIgnoreCase) == 0)
                // document manager is already default, return directly
                return;

            m_docsrv.DisableProject(this);
            // The old server is disposed after DisableProject and replaced by a default one before
            // the project is saved without the server element.
            m_docsrv.Dispose();
            m_docsrv = new DocumentServerDefault();
            Save();
        }

        /// <summary>
        /// Loads a project from server.
        /// Download all files to given local location.
        /// </summary>
        /// <param name="srv">Document management system.</param>
        /// <param name="prj">Project from document management system.</param>
        /// <param name="localworkspace">Local location to keep the project.</param>
        /// <returns></returns>
        public static PlantProject LoadProjectFromServer(DocumentServer srv, DocProject prj, string localworkspace)
        {
            return LoadProjectFromServer(srv, prj, localworkspace, false);
        }

        /// <summary>
        /// Loads a project from server.
        /// Download all files to given local location.
        /// </summary>
        /// <param name="srv">Document management system.</param>
        /// <param name="docprj">Project id from document management system.</param>
        /// <param name="localworkspace">Local location to keep the project.</param>
        /// <param name="bShallow">True loads essentials like projects xml &amp; s, otherwise false</param>
        /// <returns></returns>
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public static PlantProject LoadProjectFromServer(DocumentServer srv, DocProject docprj, string localworkspace, bool bShallow/*if shallow*/)
        {
            // The link file is written next to the downloaded Project.xml before saving, so the
            // saved file can refer to it.
            PlantProject proj = srv.DownloadProject(docprj, localworkspace);

            // save the local id to Project.slnk
            string strFolder = System.IO.Path.GetDirectoryName(proj.FileName);
            srv.Serialize(System.IO.Path.Combine(strFolder, DocumentServerSlnk));
            // save it again
            proj.Save();
            return proj;
        }

        /// <summary>
        /// Downloads file content from document server.
        /// </summary>
        /// <param name="srv"></param>
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public void DownloadFilesContentFromDocumentServer(DocumentServer srv)
        {
            // create string table folder
            string strFolder = "StringTables";
            Project.CreateLocalFolder(this.ProjectFolderPath, strFolder);

            // download string tables
            DocFolder stringTableFolder = srv.GetDocFolder(strFolder);
            if (stringTableFolder != null)
            {
                DocItem[] docItems = srv.GetDocItems(stringTableFolder);
                foreach (DocItem item in docItems)
                {
                    string strLocalFile = System.IO.Path.Combine(this.ProjectFolderPath, strFolder, item.Name);
                    if (item is DocFile)
                    {
                        DocFile file = item as DocFile;

                        DocVersion version = srv.GetLatestDocumentVersion(file);
                        if (version != null)
                        {
                            srv.DownloadDocVersion(file, version, strLocalFile);
                        }

                    }
                }
            }
        }

        public void GetSettingsFromDocumentServer(MetadataSyncHandler handler)
        {
            if (DocumentService == null)
                return;

            DocumentService.DownloadProjectMetadata(this, handler);

            // string tables have been changed, just reload them
            m_bIsStringTableLoaded = false;
            LoadStringsTableFile();

            foreach (Project part in ProjectParts)
            {
                part.ClearProjectSupportFilesCache(); // trigger M project import export maps to reload
                part.ImportExportMaps.Refresh();
                part.ReloadPicklists();
            }
        }

        public void SubmitSettingsToDocumentServer(string comments, MetadataSyncHandler handler)
        {
            if (DocumentService == null)
                return;

            DocumentService.SubmitProjectMetadata(this, comments, handler);
        }
        public void CollectChangedSettingFiles(ChangedFiles changes)
        {
            foreach (Project part in ProjectParts)
            {
                part.CollectChangedSettingFiles(changes, CollectChangedSettingFilesSetting.Unknown);
            }
            CollectStringTables(changes);
        }

        public void CollectStringTables(ChangedFiles changes)
        {
            // check string tables
            DocumentServer srv = DocumentService;
            string strProjectFolder = this.ProjectFolderPath;

            string strFolder = "StringTables";
            List<DocFile> localFiles = new List<DocFile>();
            // With no folder on the server, every local xml file is reported as missing on the
            // server.
            DocFolder stringTableFolder = srv.GetDocFolder(strFolder);
            if (stringTableFolder != null)
            {
                DocItem[] docItems = srv.GetDocItems(stringTableFolder);
                foreach (DocItem item in docItems)
                {
                    if (item is DocFile)
                    {
                        DocFile file = item as DocFile;
                        localFiles.Add(file);
                    }
                }
            }

            StringCollection stringTableFiles = new StringCollection();
            // GetFiles throws if the local StringTables folder does not exist.
            DirectoryInfo info = new DirectoryInfo(System.IO.Path.Combine(strProjectFolder, strFolder));
            foreach (FileInfo file in info.GetFiles("*.xml"))
            {
                stringTableFiles.Add(file.Name);
            }

            CollectChangedFiles(stringTableFolder, localFiles.ToArray(), strFolder, stringTableFiles, changes);
        }

        public void CollectXDBFile(ChangedFiles changes)
        {
            // check XDB.edf
            DocumentServer srv = DocumentService;
            string strEDFFile = System.IO.Path.Combine(this.ProjectFolderPath, EDFFile);
            DocFile localfile = srv.GetDocFile(EDFFile);
            DocFolder prjfolder = srv.GetProjectFolder();
            if (localfile == null)
            {
                if (System.IO.File.Exists(strEDFFile))
                    // exist locally, but not on server
                    changes.AddNoServerFile(new ChangedFile(prjfolder, null, String.Empty, EDFFile));
            }
            else
            {
                if (!System.IO.File.Exists(strEDFFile))
                    // exist on server, but not locally
                    changes.AddNoLocalFile(new ChangedFile(prjfolder, localfile, String.Empty, EDFFile));
                else if (!srv.IsLocalFileTheSame(localfile, strEDFFile))
                    // exist on both server and locally, but modified locally
                    changes.AddUpdatedFile(new ChangedFile(prjfolder, localfile, String.Empty, EDFFile));
            }
        }

        /// <summary>
        /// Collects changed files. This method will be called when editing project's settings.
        /// </summary>
        /// <param name="localFiles"></param>
        /// <param name="docFiles"></param>
        /// <param name="changes"></param>
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public void CollectChangedFiles(DocFolder folder, DocFile[] docfiles, string localdir, StringCollection localfiles, ChangedFiles changes)
        {
            DocumentServer srv = DocumentService;
            // Names match without regard to case on both sides.
            Dictionary<string, string> localNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in localfiles)
            {
                // Example: "a\\en-US.xml" is stored under that key with value "en-US.xml".
                localNames[file] = System.IO.Path.GetFileName(file);
            }

            Dictionary<string, DocFile> docNames = new Dictionary<string, DocFile>(StringComparer.OrdinalIgnoreCase);
            foreach (DocFile file in docfiles)
            {
                docNames[file.Name] = file;
                string strLocalFile = System.IO.Path.Combine(localdir, file.Name);
                string localFile = null;

                if (!localNames.TryGetValue(file.Name, out localFile))
                {
                    // local file not found
                    changes.AddNoLocalFile(new ChangedFile(folder, file, localdir, strLocalFile));
                }
                else
                {
                    // name match
                    string strCurrentFile = System.IO.Path.Combine(this.ProjectFolderPath, localdir, localFile);
                    if (!srv.IsLocalFileTheSame(file, strCurrentFile))
                    {
                        //local files has been updated, changed or delete
                        changes.AddUpdatedFile(new ChangedFile(folder, file, localdir, strLocalFile));
                    }
                }
            }

            foreach (string localFile in localfiles)
            {
                // Keys here are the full local entries, so an entry with a directory part never
                // matches a server name and is always reported as missing on the server.
                if (!docNames.ContainsKey(localFile))
                {
                    // server doc file does not exist
                    string strLocalFile = System.IO.Path.Combine(localdir, localFile);
                    changes.AddNoServerFile(new ChangedFile(folder, null, localdir, strLocalFile));
                }
            }
        }

        #endregion

        /// <summary>
        /// Make a MSSQL database name with given configuration key and name.
        /// </summary>
        /// <param name="prefix">The configuration prefix key.</param>
        /// <param name="partname">The project part name.</param>
        /// <returns>MSSQL database name.</returns>
        public static string MakeSQLServerDatabaseName(string prefix, string partname)
        {
            return string.Format("{0}_{1}", prefix, partname);
        }

        public string LocalProjectId
        {
            get
            {
                // Cached after the first non null read; a missing PnId part leaves it null, so it
                // is looked up again on the next call.
                if (m_LocalProjectId == null)
                {
                    Project pnidPart = this.ProjectParts["PnId"];
                    if (pnidPart != null)
                    {
                        ProjectProperty prop = new ProjectProperty("General", "PnPGuid");
                        m_LocalProjectId = pnidPart.GetProjectPropertyValue(prop);
                    }
                }
                return m_LocalProjectId;
            }
        }

        /// <summary>
        /// Gets the server project id. Caches the server project id when accessing first time.
        /// </summary>
        public string ServerProjectId
        {
            get
            {
                // A failed or empty lookup is not cached, so later calls try the server again.
                if (m_ServerProjectId == null)
                {
                    if (m_docsrv != null && !(m_docsrv is DocumentServerDefault))
                    {
                        try
                        {
                            DocProject serverPrj = m_docsrv.GetDocProject(this);
                            if (serverPrj != null)
                            {
                                m_ServerProjectId = serverPrj.Id;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                return m_ServerProjectId;
            }
        }


        #region Compare & Merge

        /// <summary>
        /// Progress indicator used by compare and merge operations.
        /// </summary>
        public interface CompareProgress
        {
            void Step();
        }

        /// <summary>
        /// Gets the maximum compare progress range.
        /// </summary>
        /// <returns>The maximum progress range.</returns>
        public int GetCompareProgressRange()
        {
            // These ranges are fixed at 5 whatever the number of parts, so callers should not
            // assume one Step per part fills the range exactly.
            return 5;
        }

        /// <summary>
        /// Gets the maximum progress range for selecting dependencies.
        /// </summary>
        /// <param name="diffs">The diffs found by compare operation.</param>
        /// <returns>The maximum progress range.</returns>
        public int GetSelectDependenciesProgressRange(PlantProjectDiffs diffs)
        {
            return 5;
        }

        /// <summary>
        /// Gets the maximum merge progress range.
        /// </summary>
        /// <param name="diffs">The diffs to merge.</param>
        /// <returns>The maximum progress range.</returns>
        public int GetMergeProgressRange(PlantProjectDiffs diffs)
        {
            return 5;
        }

        /// <summary>
        /// Compare this project with given template project, this project is treated as a existing project while the template is always a new project.
        /// </summary>
        /// <param name="templatePrj">The template project to compare.</param>
        /// <param name="bIgnoreDeleted">True to ignore data deleted in template file, otherwise false.</param>
        /// <param name="progress">The progress indicator.</param>
        public PlantProjectDiffs Compare(PlantProject templatePrj, bool bIgnoreDeleted, PlantProject.CompareProgress progress)
        {
            PlantProjectDiffs diffs = new PlantProjectDiffs();
            foreach (string strPartName in this.ProjectParts.Names)
            {
                Project existProject = this.ProjectParts[strPartName];
                Project templateProject = templatePrj.ProjectParts[strPartName];
                // Only parts present in both projects are compared; parts found in just one are
                // left out of the diffs.
                if (existProject != null && templateProject != null)
                {
                    // The cached symbol and style drawing is cleared on both sides before
                    // comparing, and again after merging.
                    existProject.SymbolAndStyleDwg = null;
                    templateProject.SymbolAndStyleDwg = null;

                    ProjectDiffs projdiffs = new ProjectDiffs() { Parent = diffs, PartName = strPartName, IgnoreDeleted = bIgnoreDeleted };
                    existProject.Compare(templateProject, projdiffs);
                    diffs.Diffs[strPartName] = projdiffs;

                    if (progress != null) progress.Step();
                }
            }

            return diffs;
        }

        /// <summary>
        /// Checks some rules and selects additional dependencies to merge.
        /// </summary>
        /// <param name="templatePrj">The template project.</param>
        /// <param name="diffs">The compared diffs.</param>
        /// <param name="progress">The progress indicator.</param>
        public void SelectDependenciesToMerge(PlantProject templatePrj, PlantProjectDiffs diffs, PlantProject.CompareProgress progress)
        {
            foreach (KeyValuePair<string, ProjectDiffs> item in diffs.Diffs)
            {
                string strPartName = item.Key;
                Project templateProject = templatePrj.ProjectParts[strPartName];
                if (templateProject != null)
                {
                    templateProject.SelectDependenciesToMerge(item.Value);
                    if (progress != null) progress.Step();
                }
            }

            // check categories
            if (diffs.Diffs.ContainsKey("PnId"))
            {
                List<Conflict> pidCategories = diffs.Diffs["PnId"].DrawingCategoryConflicts;
                if (diffs.Diffs.ContainsKey("Piping"))
                {
                    // Piping and Ortho category selections follow PnId so that drawing categories
                    // stay consistent across parts.
                    SyncDrawingCategories(pidCategories, diffs.Diffs["Piping"].DrawingCategoryConflicts);
                }

                if (diffs.Diffs.ContainsKey("Ortho"))
                {
                    SyncDrawingCategories(pidCategories, diffs.Diffs["Ortho"].DrawingCategoryConflicts);
                }
            }
        }

        internal void SyncDrawingCategories(List<Conflict> pidCategories, List<Conflict> p3dCategories)
        {
            foreach (Conflict p3dCat in p3dCategories)
            {
                Conflict pidCat = pidCategories.FirstOrDefault(x => string.Compare(x.Name, p3dCat.Name, true) == 0);
                if (pidCat == null)
                {
                    // A category absent from PnId is deselected, and so is any child conflict PnId
                    // lacks.
                    p3dCat.Selected = false;
                    continue;
                }

                p3dCat.Selected = pidCat.Selected;
                foreach (Conflict c in p3dCat.ChildConflicts.Values)
                {
                    Conflict c2 = null;
                    if (pidCat.ChildConflicts.TryGetValue(c.Name, out c2) == false)
                    {
                        c.Selected = false;
                    }
                    else
                    {
                        c.Selected = c2.Selected;
                    }
                }
            }
        }

        /// <summary>
        /// Merge this project with specific compare results.
        /// </summary>
        /// <param name="templatePrj">The template project to merge from.</param>
        /// <param name="diffs">The specific compare results.</param>
        /// <param name="progress">The progress indicator.</param>
        public void Merge(PlantProject templatePrj, PlantProjectDiffs diffs, PlantProject.CompareProgress progress)
        {
            diffs.StringTableChanged = false;
            diffs.MergeErrorsCount = 0;
            diffs.LogFile = System.IO.Path.Combine(this.ProjectFolderPath, "ProjectMerge.log");
            diffs.WriteToLog(string.Format(LocalResources.IDS_PROJECT_MERGE_PROJECT, DateTime.Now.ToString(), templatePrj.Name), 0);
            foreach (KeyValuePair<string, ProjectDiffs> item in diffs.Diffs)
            {
                string strPartName = item.Key;
                Project existProject = this.ProjectParts[strPartName];
                Project templateProject = templatePrj.ProjectParts[strPartName];
                if (existProject != null && templateProject != null)
                {
                    diffs.WriteToLog(string.Format(LocalResources.IDS_PROJECT_MERGE_PROJECT_PART, strPartName), 1);
                    item.Value.PSSChanged = false;
                    item.Value.XmlChanged = false;
                    try
                    {
                        existProject.Merge(templateProject, item.Value, true);
                        // Per part error counts are summed here; the total is reset to zero at the
                        // start of each merge.
                        diffs.MergeErrorsCount += item.Value.MergeErrorsCount;
                    }
                    catch
                    {
                        // A failing part rolls back its own changes, but parts merged before it
                        // stay merged.
                        existProject.RejectChanges(item.Value);
                        throw;
                    }

                    existProject.SymbolAndStyleDwg = null;
                    templateProject.SymbolAndStyleDwg = null;
                    if (progress != null) progress.Step();
                }
            }

            // String tables are written once after all parts, and only when some part marked them
            // changed.
            if (diffs.StringTableChanged)
            {
                this.GetStringTableReader().SaveStringTables();
            }

            diffs.WriteToLog(LocalResources.IDS_PROJECT_MERGE_FINISHED, 0);
        }

        #endregion

        /// <summary>
        /// Resolves the base tables that hold a column inherited by a table.
        /// </summary>
        private class BaseTablesCallbackImp : AppStringTableReader.BaseTablesCallback
        {
            private PlantProject m_prj;

            public BaseTablesCallbackImp(PlantProject prj)
            {
                m_prj = prj;
            }

            public StringCollection GetBaseTables(AppStringTableReader.StringTableType type, string table, string column)
            {
                if (string.IsNullOrEmpty(table) || string.IsNullOrEmpty(column))
                    return null;

                Project prj = null;
                // Types other than PnId and Piping find no part and return null.
                switch (type)
                {
                    case AppStringTableReader.StringTableType.PnId:
                        prj = m_prj.ProjectParts["PnId"];
                        break;
                    case AppStringTableReader.StringTableType.Piping:
                        prj = m_prj.ProjectParts["Piping"];
                        break;
                }

                PnPTable tbl = null;
                if (prj != null)
                {
                    DataLinksManager dlm = prj.DataLinksManager;
                    if (dlm != null)
                    {
                        PnPDatabase db = dlm.GetPnPDatabase();
                        if (db != null && db.Tables.Contains(table))
                        {
                            tbl = db.Tables[table];
                        }
                    }
                }

                // only columns inherited from a base table are resolved
                if (tbl == null || !tbl.AllColumns.Contains(column) || tbl.Columns.Contains(column))
                    return null;

                StringCollection baseTables = new StringCollection();
                // Example: column defined in C, with table A based on B based on C, gives [B, C],
                // ending at the first table that declares the column.
                for (tbl = tbl.BaseTable; tbl != null; tbl = tbl.BaseTable)
                {
                    baseTables.Add(tbl.Name);
                    if (tbl.Columns.Contains(column))
                        break;
                }
                return baseTables;
            }
        }

    }
}
