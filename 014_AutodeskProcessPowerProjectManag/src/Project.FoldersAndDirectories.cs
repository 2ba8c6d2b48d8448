/*
 * Manages project folders and other project items, which are stored as rows in the PnP database
 * reached through DataLinksManager. It also reads and writes the paths of support files and
 * directories kept in the project XML document. Renaming a folder can move its directory on disk,
 * then walks the folder tree breadth-first to rebuild the paths of every descendant, collecting
 * their row ids so the whole subtree is accepted or rejected together. File and directory
 * properties cache resolved paths in fields: a null field means not yet read, setters clear their
 * field, and ClearProjectSupportFilesCache resets the support-file and directory fields. Tag
 * formats are read through a case-insensitive dictionary that also remembers misses, and any
 * successful write drops that dictionary. Most failures from the database are caught and reported
 * through FireErrorOccurred rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Management;
using System.Xml;

using Autodesk.ProcessPower.PnPAcDbMgd;
using Autodesk.ProcessPower.PnPClassSystem;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.AutoCAD.DatabaseServices;
using System.IO;

namespace Autodesk.ProcessPower.ProjectManager
{
    public abstract partial class Project : XmlDocument
    {
        /// <summary>
        /// Maps the string id to a row id and returns silently if the id is not positive or no row
        /// exists for it. Otherwise it copies the folder's values into the row with UpdateRow and
        /// commits only that row. On failure it reports the error and tries to roll the row back,
        /// and it swallows any exception from the rollback itself.
        /// </summary>
        public void UpdateFolder(String fid, PnPProjectFolder folder)
        {
            assertLatestXmlState();

            int rid = this.DataLinksManager.GetFolderId(fid);
            if (rid <= 0)
                return;

            PnPDatabase database = this.DataLinksManager.GetPnPDatabase();
            PnPRow row = database.GetRow(rid);
            if (row == null)
                return;

            // Limiting the id list to this one row means AcceptChanges and RejectChanges touch
            // only this folder's row.
            PnPRowIdArray rows = new PnPRowIdArray();
            rows.AddLast(rid);

            try
            {
                folder.UpdateRow(row);
                database.AcceptChanges(rows);
            }
            catch (Exception ex)
            {
                ProjectErrorOccurredEventArgs errorEventArgs = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                this.FireErrorOccurred(errorEventArgs);
                try
                {
                    database.RejectChanges(rows);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A non-positive id means the folder was not found, so nothing is removed. The bool from
        /// RemoveProjectItem is discarded here, so a failure only shows through the error event.
        /// </summary>
        public void RemoveFolder(String fid)
        {
            int rid = this.DataLinksManager.GetFolderId(fid);
            if (rid <= 0)
                return;

            this.RemoveFolder(rid);
        }

        /// <summary>
        /// Forwards to RemoveProjectItem(int), which reports exceptions instead of throwing them.
        /// </summary>
        public void RemoveFolder(int rid)
        {
            RemoveProjectItem(rid);
        }

        /// <summary>
        /// With bRenameOnDisk false, only the row's "DWG NAME" column is set. Otherwise the
        /// folder's name and paths are rewritten, the directory is optionally moved, and the paths
        /// of all descendants are rebuilt. bCommit decides whether the collected rows are accepted
        /// here or left pending for the caller. Returns false when the row or the folder is
        /// missing, or when any step throws.
        /// </summary>
        public bool RenameFolder(
            int rid,
            String newname,
            bool bCommit,
            bool bRenameOnDisk,
            bool bPhysicallyRename)
        {
            PnPDatabase database = this.DataLinksManager.GetPnPDatabase();
            PnPRow row = database.GetRow(rid);
            if (row == null)
                return false;

            // The list starts with the folder's own row and gains the id of every descendant
            // visited below, so a single AcceptChanges or RejectChanges covers the whole subtree.
            PnPRowIdArray rows = new PnPRowIdArray();
            rows.AddLast(rid);

            try
            {
                if (bRenameOnDisk)
                {
                    PnPProjectFolder folder = GetFolder(rid);
                    if (folder == null)
                        return false;

                    // The physical rename keeps the parent directory and swaps the last segment;
                    // for example, C:\P\Dwg\A renamed to "B" gives C:\P\Dwg\B.
                    if (bPhysicallyRename)
                    {
                        string oldpath = this.GetLocalResolvedFolderPath(folder);
                        string dirname = Path.GetDirectoryName(oldpath);
                        String newdirpath = Path.Combine(dirname, newname);
                        // The move is skipped when the new path equals the old one ignoring case
                        // (a change of letter case only) or when the old directory does not exist;
                        // the stored paths are updated either way. If Directory.Move throws, for
                        // instance because the target already exists, the catch below runs before
                        // any folder property has been changed.
                        if (string.Compare(oldpath, newdirpath, StringComparison.InvariantCultureIgnoreCase) != 0
                            && Directory.Exists(oldpath))
                            Directory.Move(oldpath, newdirpath);

                        // If there was a relative path it is now invalid. build a new one.
                        FileHelper newHelper = new FileHelper(Path.GetDirectoryName(m_strProjectXML), newdirpath);

                        // FileHelper is given the project XML directory and the new absolute path,
                        // and its RelativeFileName and UNCFileName supply the other two path
                        // forms.
                        folder.Name = newname;
                        folder.AbsoluteFolderPath = newdirpath;
                        folder.RelativeFolderPath = newHelper.RelativeFileName;
                        folder.UniversalFileName = newHelper.UNCFileName;
                    }
                    else
                    {
                        // Without a physical rename, only the name and the relative path change;
                        // the absolute path and the universal name keep their old values.
                        folder.Name = newname;
                        // If there was a relative path it is now invalid. build a new one.
                        string dirname = Path.GetDirectoryName(folder.RelativeFolderPath);
                        // The parent part of the old relative path is kept; for example, "Dwg\A"
                        // becomes "Dwg\B". A relative path with no directory part yields just the
                        // new name.
                        folder.RelativeFolderPath = Path.Combine(dirname, newname);
                    }
                    // Update Folder Pnp Row
                    UpdateProjectItem(folder, false);

                    // Now Rename all item's path for this folder and all it's children
                    Queue<PnPProjectFolder> queue = new Queue<PnPProjectFolder>();
                    // Breadth-first walk. Each dequeued folder already carries its new paths,
                    // because a child folder is enqueued and then updated in the same pass, before
                    // it is dequeued later. Its own children can therefore be built from it.
                    queue.Enqueue(folder);

                    while (queue.Count > 0)
                    {
                        PnPProjectFolder current = queue.Dequeue();

                        // The parent's three path forms are read once. A form that is null or
                        // empty on the parent is left unchanged on every child.
                        String relativePath = current.RelativeFolderPath;
                        String absolutePath = current.AbsoluteFolderPath;
                        String uniPath = current.UniversalFileName;

                        foreach (PnPProjectItem item in current.Children)
                        {
                            if (item is PnPProjectFolder)
                            {
                                // For a subfolder, the last segment of its locally resolved path
                                // serves as the file name; for example, parent C:\P\Dwg\B and
                                // child C:\P\Dwg\A\Sub gives C:\P\Dwg\B\Sub.
                                queue.Enqueue(item as PnPProjectFolder);
                                //Children String Appending
                                String fname = Path.GetFileName(GetLocalResolvedFolderPath(item as PnPProjectFolder));
                                if (!string.IsNullOrEmpty(relativePath))
                                    (item as PnPProjectFolder).RelativeFolderPath = Path.Combine(relativePath, fname);
                                if (!string.IsNullOrEmpty(absolutePath))
                                    (item as PnPProjectFolder).AbsoluteFolderPath = Path.Combine(absolutePath, fname);
                                if (!string.IsNullOrEmpty(uniPath))
                                    (item as PnPProjectFolder).UniversalFileName = Path.Combine(uniPath, fname);
                            }
                            else if (item is PnPProjectFile)
                            {
                                // Files use their Name property as the last segment instead of a
                                // resolved path.
                                String fname = (item as PnPProjectFile).Name;
                                if (!string.IsNullOrEmpty(relativePath))
                                    (item as PnPProjectFile).RelativeFileName = Path.Combine(relativePath, fname);
                                if (!string.IsNullOrEmpty(absolutePath))
                                    (item as PnPProjectFile).AbsoluteFileName = Path.Combine(absolutePath, fname);
                                if (!string.IsNullOrEmpty(uniPath))
                                    (item as PnPProjectFile).UniversalFileName = Path.Combine(uniPath, fname);
                            }
                            // Every direct child of each visited folder, whether file or folder,
                            // adds its row id so the commit or rollback below includes it.
                            rows.AddLast(item.Id);

                            // Update each item pnp rows
                            UpdateProjectItem(item, false);
                        }
                    }
                }
                else
                    row["DWG NAME"] = newname;

                // When bCommit is false, the edits made above stay pending in the database for the
                // caller to accept or reject.
                if (bCommit)
                {
                    database.AcceptChanges(rows);
                }
            }
            catch (Exception ex)
            {
                // Cancels the edit on the folder's own row. The collected rows are rejected only
                // when bCommit was requested. Exceptions during this cleanup are swallowed, so the
                // method still returns false.
                ProjectErrorOccurredEventArgs errorEventArgs
                    = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(errorEventArgs);
                try
                {
                    row.CancelEdit();
                    if (bCommit)
                        database.RejectChanges(rows);
                }
                catch
                {
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null when the id does not resolve to an item or the item is not a folder, since
        /// the "as" cast yields null.
        /// </summary>
        public PnPProjectFolder GetFolder(int folderid)
        {
            return GetProjectItem(folderid) as PnPProjectFolder;
        }

        /// <summary>
        /// Returns null without a data links manager; otherwise converts the GUID string to an item
        /// id and looks it up like the int overload.
        /// </summary>
        public PnPProjectFolder GetFolder(String fguid)
        {
            if (this.DataLinksManager == null)
                return null;

            return GetFolder(this.DataLinksManager.GetItemId(fguid));
        }

        /// <summary>
        /// An empty GUID means searching top-level project items. A non-empty GUID that does not
        /// resolve returns null instead of falling back to the top level.
        /// </summary>
        public PnPProjectFolder GetChildFolder(String folderguid, String fname)
        {
            PnPProjectFolder parent = null;
            if (!string.IsNullOrEmpty(folderguid))
            {
                parent = GetFolder(folderguid);
                if (parent == null)
                    return null;
            }
            return GetChildFolder(parent, fname);
        }

        /// <summary>
        /// A non-positive id means searching top-level project items; a positive id with no
        /// matching folder returns null.
        /// </summary>
        public PnPProjectFolder GetChildFolder(int fid, string fname)
        {
            PnPProjectFolder parent = null;
            if (fid > 0)
            {
                parent = GetFolder(fid);
                if (parent == null)
                    return null;
            }
            return GetChildFolder(parent, fname);
        }

        /// <summary>
        /// Scans linearly and skips items that are not folders. It returns the first folder whose
        /// Name equals fname under ordinal, case-insensitive comparison, or null if none matches or
        /// the child list is null.
        /// </summary>
        public PnPProjectFolder GetChildFolder(PnPProjectFolder folder, String fname)
        {
            List<PnPProjectItem> children = null;

            if (folder == null)
                children = this.ProjectItems;
            else
                children = folder.Children;

            if (children != null)
            {
                foreach (PnPProjectItem file in children)
                {
                    PnPProjectFolder childFolder = file as PnPProjectFolder;
                    if (childFolder == null)
                        continue;

                    if (string.Compare(childFolder.Name, fname, StringComparison.OrdinalIgnoreCase) == 0)
                        return childFolder;
                }
            }

            return null;
        }

        public PnPProjectItem GetProjectItem(int id)
        {
            return CreateProjectItem(id);
        }

        public PnPProjectItem GetProjectItem(Guid guid)
        {
            return CreateProjectItem(guid);
        }

        /// <summary>
        /// Returns null when no data links manager is present; otherwise resolves the GUID string
        /// to an id first.
        /// </summary>
        public PnPProjectItem GetProjectItem(String guid)
        {
            if (this.DataLinksManager != null)
                return GetProjectItem(this.DataLinksManager.GetItemId(guid));

            return null;
        }

        /// <summary>
        /// Returns true only when RemoveItem returns without throwing. Exceptions are reported
        /// through the error event and turned into false, and false is also returned without a
        /// manager.
        /// </summary>
        public bool RemoveProjectItem(String guid)
        {
            if (this.DataLinksManager == null)
                return false;

            try
            {
                this.DataLinksManager.RemoveItem(guid);
                return true;
            }
            catch (Exception ex)
            {
                ProjectErrorOccurredEventArgs errorEventArgs
                    = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                this.FireErrorOccurred(errorEventArgs);
            }

            return false;
        }

        /// <summary>
        /// Same contract as the GUID overload, but it removes by row id.
        /// </summary>
        public bool RemoveProjectItem(int rid)
        {
            if (this.DataLinksManager == null)
                return false;

            try
            {
                this.DataLinksManager.RemoveItem(rid);
                return true;
            }
            catch (Exception ex)
            {
                ProjectErrorOccurredEventArgs errorEventArgs
                    = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                this.FireErrorOccurred(errorEventArgs);
            }

            return false;
        }

        /// <summary>
        /// The XPath is evaluated against the document element, and FileHelper resolves the node
        /// relative to the directory of the project XML file. If no project XML path is set, the
        /// result is an empty string, not null.
        /// </summary>
        protected string getProjectFile(string xPath)
        {
            string sFileName = string.Empty;
            if (!string.IsNullOrEmpty(m_strProjectXML))
                sFileName = FileHelper.ResolveFileName(Path.GetDirectoryName(m_strProjectXML), this.DocumentElement.SelectSingleNode(xPath));

            return sFileName;
        }
        /// <summary>
        /// Returns the trimmed relativeFileName attribute as stored, without resolving it. Null
        /// means the node or the attribute is missing, or reading it threw.
        /// </summary>
        protected string getProjectFileRelative(string xPath)
        {
            try
            {
                XmlNode xmlNode = this.DocumentElement.SelectSingleNode(xPath);

                if (xmlNode == null)
                    return null;

                XmlAttribute relativeAttrib = (XmlAttribute)xmlNode.Attributes.GetNamedItem("relativeFileName");
                if (relativeAttrib != null)
                    return relativeAttrib.Value.Trim();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Does nothing unless the project is loaded. Otherwise it makes sure a ProjectFiles
        /// element and an element named sFile exist, then lets FileHelper store the path relative
        /// to the project XML directory.
        /// </summary>
        protected void setProjectFile(string sFile, string value)
        {
            assertLatestXmlState();

            if (Isloaded() == true)
            {
                string path = Path.GetDirectoryName(m_strProjectXML);
                XmlNode node = null;

                // "//ProjectFiles" searches the whole document, so an existing element anywhere is
                // reused; a new one is appended under the root.
                node = this.DocumentElement.SelectSingleNode("//ProjectFiles");
                if (node == null)
                {
                    node = this.CreateElement("ProjectFiles");
                    this.DocumentElement.AppendChild(node);
                }
                if (node != null)
                {
                    // An XPath starting with // is evaluated from the document root even when
                    // called on a node, so a matching element elsewhere is found too. Only when
                    // none exists is a new element appended under ProjectFiles.
                    XmlNode fileNode = node.SelectSingleNode("//" + sFile);
                    if (fileNode == null)
                    {
                        fileNode = this.CreateElement(sFile);
                        node.AppendChild(fileNode);
                    }
                    FileHelper.SetPathInXmlnode(this, path, ref fileNode, value);
                }
            }
        }

        /// <summary>
        /// When the node resolves to null or empty, the directory of the project XML file is
        /// returned instead; for example, C:\P\Project.xml gives C:\P. Any exception yields an
        /// empty string.
        /// </summary>
        protected string getProjectDirectory(string xPath)
        {
            try
            {
                string xmlPath = Path.GetDirectoryName(m_strProjectXML);
                string sDictory = FileHelper.ResolveDirectoryName(xmlPath, this.DocumentElement.SelectSingleNode(xPath));
                if (string.IsNullOrEmpty(sDictory))
                    return xmlPath;
                else
                    return sDictory;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Mirrors getProjectFileRelative but reads the relativeDirectoryName attribute. Null means
        /// it is absent or reading it failed.
        /// </summary>
        protected string getProjectDirectoryRelative(string xPath)
        {
            try
            {
                XmlNode xmlNode = this.DocumentElement.SelectSingleNode(xPath);

                if (xmlNode == null)
                    return null;

                XmlAttribute relativeAttrib = (XmlAttribute)xmlNode.Attributes.GetNamedItem("relativeDirectoryName");
                if (relativeAttrib != null)
                    return relativeAttrib.Value.Trim();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Mirrors setProjectFile for directories: it ensures a ProjectDirectories element and an
        /// element named sFile exist, then FileHelper writes the directory relative to the project
        /// XML location.
        /// </summary>
        protected void setProjectDirectory(string sFile, string value)
        {
            assertLatestXmlState();

            if (Isloaded() == true)
            {
                string path = Path.GetDirectoryName(m_strProjectXML);
                XmlNode node = null;

                node = this.DocumentElement.SelectSingleNode("//ProjectDirectories");
                if (node == null)
                {
                    node = this.CreateElement("ProjectDirectories");
                    this.DocumentElement.AppendChild(node);
                }

                if (node != null)
                {
                    XmlNode fileNode = node.SelectSingleNode("//" + sFile);
                    if (fileNode == null)
                    {
                        fileNode = this.CreateElement(sFile);
                        node.AppendChild(fileNode);
                    }

                    FileHelper.SetDirectoryInXmlnode(this, path, ref fileNode, value);
                }
            }
        }
        #region ProjectMetaData
        #region Cache SubProject Files
        // Cache to minimize lookup of files: Call this function if xml object is refreshed
        public virtual void ClearProjectSupportFilesCache()
        {
            // Setting the fields to null makes each matching getter resolve its value from the XML
            // again on its next call.
            m_sSymbolAndStyleCacheFile = null;
            m_sDataCacheFile = null;
            m_sAnnotationStyleCacheFile = null;
            m_sDwtTemplateFile = null;
            m_sProjectDwfSettingsFile = null;
            m_sProjectDirectory = null;
            m_sProjectDwgDirectory = null;
            m_SymbolsDirectory = null;
            m_SymbolsDirectoryRegistry = null;
            m_sReportQueriesDirectory = null;
            m_sImportExportSettingsDirectory = null;
            m_sToolPaletteDirectory = null;
        }
        /// <summary>
        /// Null means not yet resolved, so an empty string returned by getProjectFile stays cached
        /// and is not re-read. The setter clears the cache before writing, so the next get resolves
        /// the new value from the XML.
        /// </summary>
        public virtual string SymbolAndStyleCacheFile
        {
            get
            {
                assertLatestXmlState();

                if (m_sSymbolAndStyleCacheFile == null)
                {
                    m_sSymbolAndStyleCacheFile = getProjectFile("ProjectFiles/SymbolAndStyleCacheFile");
                }
                return m_sSymbolAndStyleCacheFile;
            }
            set
            {
                m_sSymbolAndStyleCacheFile = null;
                setProjectFile("SymbolAndStyleCacheFile", value);
            }
        }

        /// <summary>
        /// Uses the same lazy-cache pattern as SymbolAndStyleCacheFile, keyed on the DataCacheFile
        /// element.
        /// </summary>
        public string DataCacheFile
        {
            get
            {
                assertLatestXmlState();

                if (m_sDataCacheFile == null)
                {
                    m_sDataCacheFile = getProjectFile("ProjectFiles/DataCacheFile");
                }
                return m_sDataCacheFile;
            }
            set
            {
                m_sDataCacheFile = null;
                setProjectFile("DataCacheFile", value);
            }
        }
        /// <summary>
        /// Not cached; it reads the stored relative attribute from the XML on every call and does
        /// not call assertLatestXmlState first.
        /// </summary>
        public string DataCacheFileRelativePath
        {
            get
            {
                return getProjectFileRelative("ProjectFiles/DataCacheFile");
            }
        }
        /// <summary>
        /// Uses the lazy-cache pattern; the getter resolves the path and caches it, and the setter
        /// clears the cache and writes to the XML.
        /// </summary>
        public string AnnotationStyleCacheFile
        {
            get
            {
                assertLatestXmlState();

                if (m_sAnnotationStyleCacheFile == null)
                {
                    m_sAnnotationStyleCacheFile = getProjectFile("ProjectFiles/AnnotationStyleCacheFile");
                }
                return m_sAnnotationStyleCacheFile;
            }
            set
            {
                m_sAnnotationStyleCacheFile = null;
                setProjectFile("AnnotationStyleCacheFile", value);
            }
        }

        /// <summary>
        /// The XML element is named ProjectDwtTemplateFile, not DwtTemplateFile, in both the getter
        /// and the setter.
        /// </summary>
        public string DwtTemplateFile
        {
            get
            {
                assertLatestXmlState();

                if (m_sDwtTemplateFile == null)
                {
                    m_sDwtTemplateFile = getProjectFile("ProjectFiles/ProjectDwtTemplateFile");
                }
                return m_sDwtTemplateFile;
            }
            set
            {
                m_sDwtTemplateFile = null;
                setProjectFile("ProjectDwtTemplateFile", value);
            }
        }
        /// <summary>
        /// Uncached; it returns the raw relativeFileName attribute of the template element.
        /// </summary>
        public string DwtTemplateRelativePath
        {
            get
            {
                assertLatestXmlState();
                return getProjectFileRelative("ProjectFiles/ProjectDwtTemplateFile");
            }
        }

        /// <summary>
        /// Uses the lazy-cache pattern over the ProjectDwfSettingsFile element.
        /// </summary>
        public string ProjectDwfSettingsFile
        {
            get
            {
                assertLatestXmlState();

                if (m_sProjectDwfSettingsFile == null)
                {
                    m_sProjectDwfSettingsFile = getProjectFile("ProjectFiles/ProjectDwfSettingsFile");
                }
                return m_sProjectDwfSettingsFile;
            }
            set
            {
                m_sProjectDwfSettingsFile = null;
                setProjectFile("ProjectDwfSettingsFile", value);
            }
        }
        #endregion
        #region ProjectFiles
        /// <summary>
        /// The base class returns false; derived projects may override this.
        /// </summary>
        public virtual bool SupportRevisionClouds { get { return false; } }

        /// <summary>
        /// Null marks the path as not yet read; once resolved, the value is kept until the setter
        /// clears it.
        /// </summary>
        public string SubstitutionPalettesFile
        {
            get
            {
                assertLatestXmlState();

                if (m_substPalettesFile == null)
                {   // read from project file if not previously loaded.
                    m_substPalettesFile = getProjectFile("ProjectFiles/SubstitutionPalettesFile");
                }

                return m_substPalettesFile;
            }
            set
            {
                m_substPalettesFile = null;
                setProjectFile("SubstitutionPalettesFile", value);
            }
        }
        #endregion
        #region Project Directories
        /// <summary>
        /// Via getProjectDirectory, a missing or empty entry resolves to the project XML's own
        /// directory, and that value is then cached.
        /// </summary>
        public string ProjectDirectory
        {
            get
            {
                assertLatestXmlState();

                if (m_sProjectDirectory == null)
                {
                    m_sProjectDirectory = getProjectDirectory("ProjectDirectories/ProjectDirectory");
                }
                return m_sProjectDirectory;
            }
            set
            {
                m_sProjectDirectory = null;
                setProjectDirectory("ProjectDirectory", value);
            }
        }
        /// <summary>
        /// Raw relativeDirectoryName attribute of the DWG directory entry. It is uncached and null
        /// when absent.
        /// </summary>
        public string ProjectDwgDirectoryRelative
        {
            get
            {
                return getProjectDirectoryRelative("ProjectDirectories/ProjectDwgDirectory");
            }
        }
        /// <summary>
        /// Cached like ProjectDirectory, so it also falls back to the project XML's directory when
        /// the entry is empty.
        /// </summary>
        public string ProjectDwgDirectory
        {
            get
            {
                assertLatestXmlState();

                if (m_sProjectDwgDirectory == null)
                {
                    m_sProjectDwgDirectory = getProjectDirectory("ProjectDirectories/ProjectDwgDirectory");
                }
                return m_sProjectDwgDirectory;
            }
            set
            {
                m_sProjectDwgDirectory = null;
                setProjectDirectory("ProjectDwgDirectory", value);
            }
        }
        /// <summary>
        /// Uncached. It joins the XML file's directory with the stored relative attribute; if that
        /// attribute holds a rooted path, Path.Combine returns it unchanged, and a null attribute
        /// makes Path.Combine throw.
        /// </summary>
        public string ResolvedProjectDwgDirectory
        {
            get
            {
                return (System.IO.Path.Combine(Path.GetDirectoryName(this.ProjectXmlFile),
                                               this.ProjectDwgDirectoryRelative));
            }
        }

        /// <summary>
        /// Two caches are used: the XML entry is read only while both are null, and a non-empty XML
        /// value wins. Otherwise the SymbolLibrary registry value under the current user's product
        /// root key is read on every call and returned, which may be null or empty.
        /// </summary>
        public string SymbolsDirectory
        {
            get
            {
                assertLatestXmlState();

                if (m_SymbolsDirectory == null && m_SymbolsDirectoryRegistry == null)
                {
                    string xmlPath = Path.GetDirectoryName(m_strProjectXML);
                    m_SymbolsDirectory = FileHelper.ResolveDirectoryName(xmlPath, this.DocumentElement.SelectSingleNode("ProjectDirectories/SymbolsDirectory"));
                }

                if (!string.IsNullOrEmpty(m_SymbolsDirectory))
                    return m_SymbolsDirectory;


                // Read from registry
                try
                {
                    // Registry.GetValue needs a full key name that starts with the hive name,
                    // which is why HKEY_CURRENT_USER is prefixed. It returns null when the key is
                    // missing and the "" default when only the value is missing.
                    string regPath = "HKEY_CURRENT_USER\\" + HostApplicationServices.Current.UserRegistryProductRootKey;
                    m_SymbolsDirectoryRegistry = (string)Microsoft.Win32.Registry.GetValue(regPath, "SymbolLibrary", "");
                }
                catch { }

                return m_SymbolsDirectoryRegistry;
            }
            // Both caches are cleared so the next get consults the XML again before the registry.
            set
            {
                m_SymbolsDirectory = null;
                m_SymbolsDirectoryRegistry = null;
                setProjectDirectory("SymbolsDirectory", value);
            }
        }

        /// <summary>
        /// Uses the lazy-cache directory pattern; an empty entry falls back to the project XML
        /// directory.
        /// </summary>
        public string ReportQueriesDirectory
        {
            get
            {
                assertLatestXmlState();

                if (m_sReportQueriesDirectory == null)
                {
                    m_sReportQueriesDirectory = getProjectDirectory("ProjectDirectories/ReportQueriesDirectory");
                }
                return m_sReportQueriesDirectory;
            }
            set
            {
                m_sReportQueriesDirectory = null;
                setProjectDirectory("ReportQueriesDirectory", value);
            }
        }
        /// <summary>
        /// Uses the lazy-cache directory pattern for the import/export settings entry.
        /// </summary>
        public string ImportExportSettingsDirectory
        {
            get
            {
                assertLatestXmlState();

                if (m_sImportExportSettingsDirectory == null)
                {
                    m_sImportExportSettingsDirectory = getProjectDirectory("ProjectDirectories/ImportExportSettingsDirectory");
                }
                return m_sImportExportSettingsDirectory;
            }
            set
            {
                m_sImportExportSettingsDirectory = null;
                setProjectDirectory("ImportExportSettingsDirectory", value);
            }
        }
        /// <summary>
        /// Uses the lazy-cache directory pattern for the tool palette entry.
        /// </summary>
        public string ToolPaletteDirectory
        {
            get
            {
                assertLatestXmlState();

                if (m_sToolPaletteDirectory == null)
                {
                    m_sToolPaletteDirectory = getProjectDirectory("ProjectDirectories/ToolPaletteDirectory");
                }
                return m_sToolPaletteDirectory;
            }
            set
            {
                m_sToolPaletteDirectory = null;
                setProjectDirectory("ToolPaletteDirectory", value);
            }
        }
        /// <summary>
        /// Null or empty both count as not loaded, so an empty stored value is looked up again on
        /// each call. GetPropertyValue leaves an empty string when the project property is missing.
        /// </summary>
        public string ToolPaletteGroupNameForPnid
        {
            get
            {
                if (string.IsNullOrEmpty(m_toolPaletteGroupNameForPnid) == true)
                {
                    this.GetPropertyValue(CategoryType.eProject, GENERALCATEGORY, PROJECTTOOLPALETTEGROUPNAME, out m_toolPaletteGroupNameForPnid);
                    return m_toolPaletteGroupNameForPnid;
                }
                else
                    return m_toolPaletteGroupNameForPnid;
            }
            // Updates the project property if it exists, otherwise adds it; the cache is then set
            // directly to the new value.
            set
            {
                ProjectProperty prop = new ProjectProperty(GENERALCATEGORY, PROJECTTOOLPALETTEGROUPNAME);
                if (this.IsProjectPropertyExist(prop))
                    this.SetProjectPropertyValue(prop, value);
                else
                    this.AddProperty(CategoryType.eProject, GENERALCATEGORY, PROJECTTOOLPALETTEGROUPNAME, value, false);

                m_toolPaletteGroupNameForPnid = value;
            }
        }

        /// <summary>
        /// Same pattern as the P&amp;ID group name, using the piping property name.
        /// </summary>
        public string ToolPaletteGroupNameForPiping
        {
            get
            {
                if (string.IsNullOrEmpty(m_toolPaletteGroupNameForPiping) == true)
                {
                    this.GetPropertyValue(CategoryType.eProject, GENERALCATEGORY, PROJECTTOOLPALETTEGROUPNAMEFORPIPING, out m_toolPaletteGroupNameForPiping);
                    return m_toolPaletteGroupNameForPiping;
                }
                else
                    return m_toolPaletteGroupNameForPiping;
            }
            set
            {
                ProjectProperty prop = new ProjectProperty(GENERALCATEGORY, PROJECTTOOLPALETTEGROUPNAMEFORPIPING);
                if (this.IsProjectPropertyExist(prop))
                    this.SetProjectPropertyValue(prop, value);
                else
                    this.AddProperty(CategoryType.eProject, GENERALCATEGORY, PROJECTTOOLPALETTEGROUPNAMEFORPIPING, value, true);

                m_toolPaletteGroupNameForPiping = value;
            }
        }

        #endregion
        #endregion

        #region Layout Column Support
        /// <summary>
        /// Only derived classes can replace the column order, through the protected setter.
        /// </summary>
        public PnPDataGridColumnPersist ProjectClassPropertyOrder
        {
            get { return m_projectDefaultColumnOrder; }
            protected set { m_projectDefaultColumnOrder = value; }
        }

        /// <summary>
        /// Returns null for an empty node name or when no column order is set; otherwise it
        /// delegates the lookup for the mode and node.
        /// </summary>
        public virtual DataGridPersistNode GetDefaultPropertyOrder(
            string modeId,
            string node)
        {
            if (String.IsNullOrEmpty(node))
                return null;

            PnPDataGridColumnPersist columns = this.ProjectClassPropertyOrder;
            if (columns != null)
                return columns.GetColumnOrderNode(modeId, node);

            return null;
        }


        #endregion

        /// <summary>
        /// Matching is case-insensitive, so "efileopen" gives eFileOpen. Null, empty or
        /// unrecognized text gives eUnknown.
        /// </summary>
        public static WorkHistoryPromptType GetWorkHistoryPromptTypeEnumFromString(string sType)
        {
            WorkHistoryPromptType type = Autodesk.ProcessPower.ProjectManager.WorkHistoryPromptType.eUnknown;

            if (string.IsNullOrEmpty(sType))
                return type;

            if (string.Compare(sType, "eFileOpen", true) == 0)
                type = Autodesk.ProcessPower.ProjectManager.WorkHistoryPromptType.eFileOpen;
            else if (string.Compare(sType, "eFileClose", true) == 0)
                type = Autodesk.ProcessPower.ProjectManager.WorkHistoryPromptType.eFileClose;
            else if (string.Compare(sType, "eNoAutoPrompt", true) == 0)
                type = Autodesk.ProcessPower.ProjectManager.WorkHistoryPromptType.eNoAutoPrompt;

            return type;
        }

        /// <summary>
        /// Only the three concrete prompt types pass; eUnknown and any other value give false.
        /// </summary>
        public static bool ValidateWorkHistoryPromptType(WorkHistoryPromptType type)
        {
            if ((type == Autodesk.ProcessPower.ProjectManager.WorkHistoryPromptType.eFileOpen) ||
                (type == Autodesk.ProcessPower.ProjectManager.WorkHistoryPromptType.eFileClose) ||
                (type == Autodesk.ProcessPower.ProjectManager.WorkHistoryPromptType.eNoAutoPrompt))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Only eProject, eDrawing and ePickList pass; eProjectVariable, which GetPropertyValue
        /// does handle, returns false.
        /// </summary>
        public static bool ValidateCategoryType(CategoryType type)
        {
            if ((type == CategoryType.eProject)
                || (type == CategoryType.eDrawing)
                || (type == CategoryType.ePickList))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Inverse of GetWorkHistoryPromptTypeEnumFromString, so "eFileClose" round-trips to the
        /// same text. Any other value gives an empty string.
        /// </summary>
        public static string GetWorkHistoryPromptTypeStringFromEnum(WorkHistoryPromptType type)
        {
            if (type == Autodesk.ProcessPower.ProjectManager.WorkHistoryPromptType.eFileOpen)
                return "eFileOpen";
            else if (type == Autodesk.ProcessPower.ProjectManager.WorkHistoryPromptType.eFileClose)
                return "eFileClose";
            else if (type == Autodesk.ProcessPower.ProjectManager.WorkHistoryPromptType.eNoAutoPrompt)
                return "eNoAutoPrompt";

            return string.Empty;
        }

        /// <summary>
        /// Category types other than the three handled fall through to false. Exceptions are
        /// reported through the error event and also give false.
        /// </summary>
        public bool IsCategoryExists(CategoryType type, string name)
        {
            try
            {
                switch (type)
                {
                    case CategoryType.eProject:
                        return ProjectCategoryExists(name);

                    case CategoryType.eDrawing:
                        return DrawingCategoryExists(name);

                    case CategoryType.ePickList:
                        return Picklists.Contains(name);
                }
            }
            catch (Exception ex)
            {
                ProjectErrorOccurredEventArgs errorEventArgs = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(errorEventArgs);
            }

            return false;
        }

        /// <summary>
        /// For picklists, CategoryName names the picklist and PropertyName an entry in it. An
        /// unknown picklist gives false without an exception.
        /// </summary>
        public bool IsPropertyExists(CategoryType type, string CategoryName, string PropertyName)
        {
            try
            {
                switch (type)
                {
                    case CategoryType.eProject:
                        ProjectProperty projProp = new ProjectProperty(CategoryName, PropertyName);
                        return IsProjectPropertyExist(projProp);

                    case CategoryType.eDrawing:
                        DrawingProperty drawingProp = new DrawingProperty(CategoryName, PropertyName);
                        return IsDrawingPropertyExist(drawingProp);

                    case CategoryType.ePickList:
                        bool boolFound = false;
                        if (Picklists.Contains(CategoryName))
                            boolFound = Picklists[CategoryName].Contains(PropertyName);
                        return boolFound;
                }
            }
            catch (Exception ex)
            {
                ProjectErrorOccurredEventArgs errorEventArgs = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(errorEventArgs);
            }

            return false;
        }

        /// <summary>
        /// PropertyValue starts as an empty string and is returned as-is on every failure path. For
        /// drawing properties and picklist entries, the text returned is the Description, not a
        /// stored value. A project property whose value is null gives false.
        /// </summary>
        public bool GetPropertyValue(CategoryType type, string CategoryName, string PropertyName, out string PropertyValue)
        {
            PropertyValue = string.Empty;

            try
            {
                switch (type)
                {
                    case CategoryType.eProject:
                        {
                            ProjectProperty projProp = GetProjectPropertyMetadata(CategoryName, PropertyName);
                            if (projProp != null)
                            {
                                string sValue = GetProjectPropertyValue(projProp);
                                if (sValue != null)
                                {
                                    PropertyValue = sValue;
                                    return true;
                                }
                            }
                            break;
                        }
                    case CategoryType.eDrawing:
                        {
                            DrawingProperty drawingProp = GetDrawingPropertyMetadata(CategoryName, PropertyName);
                            if (drawingProp != null)
                            {
                                PropertyValue = drawingProp.Description;
                                return true;
                            }
                            break;
                        }
                    case CategoryType.ePickList:
                        {
                            if (Picklists.Contains(CategoryName) == true)
                            {
                                PnPPicklist objPipList = Picklists[CategoryName];
                                if (objPipList.Contains(PropertyName) == true)
                                {
                                    PropertyValue = objPipList[PropertyName].Description;
                                    return true;
                                }
                            }
                            break;
                        }

                    case CategoryType.eProjectVariable:
                        {
                            // Checks initialization and makes sure the project-variables table
                            // exists before the lookup. This branch returns true whatever
                            // GetProjectVariable finds, unless something throws.
                            CheckInitialized();
                            PnPDatabase db = DataLinksManager.GetPnPDatabase();
                            CheckProjectTable(db, PROJECTVARIABLESTABLE);
                            PnPTable table = db.Tables[PROJECTVARIABLESTABLE];

                            GetProjectVariable(PropertyName, out PropertyValue);
                            return true;
                        }
                }
            }
            catch (Exception ex)
            {
                ProjectErrorOccurredEventArgs errorEventArgs = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(errorEventArgs);
            }

            return false;
        }

        #region TagFormats

        /// <summary>
        /// Creates the cache lazily with case-insensitive keys, so "TagA" and "taga" share one
        /// entry.
        /// </summary>
        internal void InitTagFormatCache()
        {
            if (m_TagFormatCache == null)
                m_TagFormatCache = new Dictionary<string, CachedTagFormat>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Dropping the dictionary discards every entry, including remembered misses; the next
        /// GetTagFormat recreates it.
        /// </summary>
        internal void ClearTagFormatCache()
        {
            m_TagFormatCache = null;
        }

        /// <summary>
        /// On a cache hit it answers without touching the database; a null entry is a remembered
        /// miss and gives false. On a miss it reads the row once and caches either the found values
        /// or null.
        /// </summary>
        public virtual bool GetTagFormat(string strName, out string strValue, out string strBaseClass)
        {
            strValue = string.Empty;
            strBaseClass = string.Empty;

            InitTagFormatCache();

            // first check cache
            CachedTagFormat cachedasset;
            if (m_TagFormatCache.TryGetValue(strName, out cachedasset))
            {
                if (cachedasset == null)
                    return false;

                strValue = cachedasset.TagFormat;
                strBaseClass = cachedasset.BaseClass;
                return true;
            }


            PnPRow row = GetTagFormatRow(strName);
            if (row == null)
            {
                // Storing null records that the name has no row, so repeated lookups of a missing
                // name skip GetTagFormatRow.
                m_TagFormatCache[strName] = null;
                return false;
            }

            strValue = row[TAGFORMATSVALUECOLUMN].ToString();
            strBaseClass = row[TAGFORMATSCLASSNAMECOLUMN].ToString();
            m_TagFormatCache[strName] = new CachedTagFormat(strValue, strBaseClass);
            return true;
        }

        /// <summary>
        /// Returns false for an empty name or class. It updates the existing row or adds a new one,
        /// commits only when bCommit is set, and clears the tag format cache whenever it succeeds,
        /// even without a commit. Exceptions are reported and give false.
        /// </summary>
        public virtual bool SetTagFormat(string strName, string strValue, string strClassName, bool bCommit)
        {
            if (string.IsNullOrEmpty(strName) || string.IsNullOrEmpty(strClassName))
                return false;

            CheckInitialized();
            PnPDatabase database = m_dataLinkManager.GetPnPDatabase();

            try
            {
                PnPRowIdArray rowIdList = new PnPRowIdArray();
                PnPRow row = GetTagFormatRow(strName);
                if (row != null)
                {
                    row[TAGFORMATSVALUECOLUMN] = strValue;
                    // The stored class column is kept when it appears, ignoring case, among the
                    // names GetNamesInClassHierarchy returns for the new class. For example, names
                    // {A, B} with stored B keep B, while stored C is replaced by the new class
                    // name.
                    StringCollection namesInHierarchy = GetNamesInClassHierarchy(strClassName);

                    // TagFormats should reflect the base most class name in the tag format table
                    string baseClassName = row[TAGFORMATSCLASSNAMECOLUMN].ToString();
                    bool bIsInHierarchy = false;
                    foreach (string sClassName in namesInHierarchy)
                    {
                        if (string.Compare(sClassName, baseClassName, true) == 0)
                        {
                            bIsInHierarchy = true;
                            break;
                        }
                    }
                    if (!bIsInHierarchy)
                        row[TAGFORMATSCLASSNAMECOLUMN] = strClassName;

                    rowIdList.AddLast(row.RowId);
                }
                else
                {
                    PnPTable table = database.Tables[TAGFORMATSTABLE];
                    PnPRow newRow = table.NewRow();
                    newRow[TAGFORMATSNAMECOLUMN] = strName;
                    newRow[TAGFORMATSVALUECOLUMN] = strValue;
                    newRow[TAGFORMATSCLASSNAMECOLUMN] = strClassName;
                    table.Rows.Add(newRow);
                    rowIdList.AddLast(newRow.RowId);
                }

                // Exactly one id is in the list at this point, either the updated row or the new
                // one.
                if (bCommit && rowIdList.Count > 0)
                {
                    database.AcceptChanges(rowIdList);
                }
                ClearTagFormatCache();
                return true;
            }
            catch (Exception ex)
            {
                ProjectErrorOccurredEventArgs errorEventArgs
                    = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(errorEventArgs);
            }

            return false;
        }

        // This function gets tag format names for a particular class. If base class is also specified, tag formats
        // are returned for the specified class as well as classes derived from the base class
        public virtual StringCollection GetTagFormats(string sInputClassName, bool bIncludeInherited)
        {
            // Returns an empty collection for an empty class name, a null database, or a class
            // that has no table of its own. Otherwise every tag format row is scanned, and the
            // break ensures each row's name is added at most once.
            StringCollection ret = new StringCollection();

            if (string.IsNullOrEmpty(sInputClassName))
                return ret;

            CheckInitialized();
            PnPDatabase database = m_dataLinkManager.GetPnPDatabase();
            if (database == null)
                return ret;

            if (!database.Tables.Contains(sInputClassName))
                return ret;

            // Makes sure the tag formats table exists before Select reads from it.
            CheckProjectTable(database, TAGFORMATSTABLE);

            StringCollection inputClasses = new StringCollection();
            // With bIncludeInherited, every name from GetNamesInClassHierarchy counts as a match;
            // otherwise only the given class does.
            if (bIncludeInherited)
            {
                inputClasses = GetNamesInClassHierarchy(sInputClassName);
            }
            else
                inputClasses.Add(sInputClassName);

            string sClassName = String.Empty;
            foreach (PnPRow row in database.Tables[TAGFORMATSTABLE].Select())
            {
                sClassName = row[TAGFORMATSCLASSNAMECOLUMN].ToString();
                foreach (string sName in inputClasses)
                {
                    // Class names are compared case-insensitively, matching how SetTagFormat
                    // checks the hierarchy.
                    if (string.Compare(sClassName, sName, true) == 0)
                    {
                        ret.Add(row[TAGFORMATSNAMECOLUMN].ToString());
                        break;
                    }
                }
            }

            return ret;
        }
        #endregion
    }
}
