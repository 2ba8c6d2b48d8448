using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Autodesk.ProcessPower.DataObjects;


namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Class used to represent a project folder. Project folders are not folders on your hardrive.
    /// Project folders are "Sub-Projects" that contain drawings and other folders.
    /// </summary>
	public class PnPProjectFolder : PnPProjectItem
    {
        protected string m_abspath;
        protected string m_relpath;
        protected string m_uncpath;
        protected string m_promptfortemplate;
        protected string m_tempfile;
        protected string m_temprelfile;
        protected string m_tempuncfile;

        /// <summary>
        /// Default constructor
        /// </summary>
        public PnPProjectFolder() : base()
        {
            m_id = -1;
            m_name = String.Empty;
            m_guid = String.Empty;
            m_abspath = String.Empty;
            m_relpath = String.Empty;
            m_uncpath = String.Empty;
            m_promptfortemplate = String.Empty;
            m_tempfile = String.Empty;
            m_temprelfile = String.Empty;
            m_tempuncfile = String.Empty;
            // New objects get their own row guid. Objects loaded from a row take the row's guid
            // instead.
            m_rowguid = System.Guid.NewGuid();
        }

        /// <summary>
        /// Constructor used internally to build the object from a PnPRow
        /// </summary>
        /// <param name="prj"></param>
        /// <param name="row"></param>
        internal PnPProjectFolder(Project prj, PnPRow row) : base(prj)
        {
            m_name = String.Empty;
            m_guid = String.Empty;
            m_abspath = String.Empty;
            m_relpath = String.Empty;
            m_uncpath = String.Empty;
            m_promptfortemplate = String.Empty;
            m_tempfile = String.Empty;
            m_temprelfile = String.Empty;
            m_tempuncfile = String.Empty;
            // A fresh row guid is set first, so an object built from a null row still has one. A
            // real row overwrites it.
            m_rowguid = System.Guid.NewGuid();

            // With a null row every field stays empty. m_id keeps whatever the base constructor
            // set, since it is not reset here.
            if (row != null)
            {
                m_id = row.RowId;
                m_rowguid = row.RowGuid;
                m_guid = (String)GetString(row, ITEMGUID, String.Empty);
                m_folder = (String)GetString(row, ITEMPARENTGUID, String.Empty);
                m_name = (String)GetString(row, ITEMNAME, String.Empty);
                m_abspath = (String)GetString(row, ITEMABSPATH, String.Empty);
                m_relpath = (String)GetString(row, ITEMRELPATH, String.Empty);
                m_uncpath = (String)GetString(row, ITEMUNCPATH, String.Empty);

                // a little bit of nonsense to force a string boolean
                object oPromptTemplate = row[ITEMPROMPTTEMPLATE];
                bool bPromptTemplate = false;
                if (oPromptTemplate != DBNull.Value)
                {
                    bPromptTemplate = Convert.ToBoolean(oPromptTemplate);
                }
                m_promptfortemplate = (bPromptTemplate ? "1" : "0");
                m_tempfile = (String)GetString(row, ITEMTEMPABSPATH, String.Empty);
                m_temprelfile = (String)GetString(row, ITEMTEMPRELPATH, String.Empty);
                m_tempuncfile = (String)GetString(row, ITEMTEMPUNCPATH, String.Empty);
            }
        }

        /// <summary>
        /// Updates the PnPRow with information from this object. This MUST match the database schema exactly
        /// </summary>
        /// <param name="row"></param>
        public override void UpdateRow(PnPRow row)
        {
            // Field order here must follow the database schema exactly. The folder's item guid and
            // parent guid are not written back.
            row.BeginEdit();
            try
            {
                row[ITEMNAME] = this.Name;
                row[ITEMABSPATH] = this.AbsoluteFolderPath;
                row[ITEMRELPATH] = this.RelativeFolderPath;
                row[ITEMUNCPATH] = this.UniversalFileName;
                // Converts back to a boolean. Anything other than exactly "0" is stored as true,
                // including an empty string.
                row[ITEMPROMPTTEMPLATE] = (String.Compare(this.PromptForTemplate, "0") != 0);
                row[ITEMTEMPABSPATH] = this.TemplateFile;
                row[ITEMTEMPRELPATH] = m_temprelfile;
                row[ITEMTEMPUNCPATH] = m_tempuncfile;
                // The type column decides which item class is created when the row is read back.
                // Each subclass writes its own type constant.
                row["PnPType"] = FOLDERTYPE;
                row.EndEdit();
            }
            catch
            {
                row.CancelEdit();
                throw;
            }
        }

        /// <summary>
        /// Retrieves a list of all child project items
        /// </summary>
        /// <remarks>This can get very slow for large projects since this method may load
        /// many PnPRows to create the returned list</remarks>
        public List<PnPProjectItem> Children
        {
            // Builds a new list on every read and loads one row per child id. Ids whose row is not
            // found are skipped silently. Without an owning project, the list is empty.
            get
            {
                List<PnPProjectItem> itemList = new List<PnPProjectItem>();

                if (m_project != null)
                {
                    PnPRowIdArray childids = m_project.DataLinksManager.GetChildrenItemIds(this.Guid);
                    PnPDatabase pnpdb = m_project.DataLinksManager.GetPnPDatabase();
                    foreach (int rowid in childids)
                    {
                        PnPRow row = pnpdb.GetRow(rowid);
                        if (row != null)
                        {
                            itemList.Add(m_project.CreateProjectItem(row));
                        }
                    }
                }
                return itemList;
            }
        }

        /// <summary>
        /// Retrieves the number of child items with the option of whether to include
        /// other project folders or whether to include sub-children of project folders
        /// </summary>
        /// <param name="bCountFolders">True means count the PnPType == "ProjectFolder";
        /// False means don't count project folders, just children whose PnPTypes are
        /// "Autodesk Autocad Drawing", "ProjectMiscFile", or "ProjectSpecFile"</param>
        /// <param name="bCountInSubFolders">True means count item and all children (recursively).
        /// False means only count children of this object and not recursively call lower folders.</param>
        /// <returns>The number of items</returns>
        public int GetChildrenCount(Boolean bCountFolders, Boolean bCountInSubFolders)
        {
            // Any exception while reading the tables yields 0 rather than propagating. This
            // includes a null m_project.
            try
            {
                PnPRowIdArray childids = m_project.DataLinksManager.GetChildrenItemIds(this.Guid);
                PnPTable drTbl = m_project.DataLinksManager.GetPnPDatabase().Tables["PnPDrawings"];
                if (childids == null || childids.Count == 0)
                {
                    return 0;
                }
                else if (bCountFolders == true && bCountInSubFolders == false)
                {
                    return childids.Count;
                }

                int count = 0;
                // Loads each child row only to exclude folders by type. The type is compared
                // ignoring case.
                if (bCountFolders == false && bCountInSubFolders == false)
                {
                    foreach (int rid in childids)
                    {
                        PnPRow chrow = drTbl.Rows.Find(rid);
                        if (String.Compare((String)GetString(chrow, "PnPType", String.Empty), FOLDERTYPE, StringComparison.OrdinalIgnoreCase) != 0)
                            ++count;
                    }
                    return count;
                }

                // OK, we're going to sub-children
                count = CountChildrenRecursive(childids, bCountFolders);
                return count;
            }
            catch (Exception)
            {
            }

            // Default to "no count"
            return 0;
        }

        /// <summary>
        /// Counts items under the given row ids, descending into every folder. Folders at this
        /// level are counted only when bCountFolders is true. The recursive call passes bCountFolders
        /// on, so folders at every depth follow the same rule. Rows not found in PnPDrawings
        /// read as empty type and are counted as files.
        /// </summary>
        internal int CountChildrenRecursive(PnPRowIdArray rids, Boolean bCountFolders)
        {
            PnPTable drTbl = m_project.DataLinksManager.GetPnPDatabase().Tables["PnPDrawings"];

            int count = 0;
            foreach (int rid in rids)
            {
                PnPRow row = drTbl.Rows.Find(rid);
                if (String.Compare((String)GetString(row, "PnPType", String.Empty), FOLDERTYPE, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    // Dwg, Spec, or Misc file. Count it
                    ++count;
                }
                else
                {
                    // Folder. OK, 2 possibilities, count it, and/or get it's children count
                    if (bCountFolders)
                        ++count;

                    string guid = (String)GetString(row, ITEMGUID, String.Empty);
                    PnPRowIdArray childids = m_project.DataLinksManager.GetChildrenItemIds(guid);
                    // Children of a folder are added whether or not the folder itself was counted,
                    // so file totals include every depth.
                    count += CountChildrenRecursive(childids, bCountFolders);
                }
            }

            return count;
        }


        /// <summary>
        /// DEPRACATED - Use the Guid member in the base class PnPProjectItem
        /// </summary>
        [Obsolete("PnPProjectItem.Guid")]
        public string FolderGuid
        {
            get { return Guid; }
            set { Guid = value; }
        }

        /// <summary>
        /// Returns the resolved file path represented in this object
        /// </summary>
        public string ResolvedFolderPath
        {
            get
            {
                // Tries the relative, absolute and UNC forms against the directory of the project
                // file. If none resolve, it falls back to the project's drawing directory, so the
                // result is never empty unless that directory is empty too.
                string folderpath = FileHelper.ResolveDirectoryName(System.IO.Path.GetDirectoryName(OwnerProject.ProjectXmlFile), RelativeFolderPath, AbsoluteFolderPath, UniversalFileName);
                if (String.IsNullOrEmpty(folderpath))
                    folderpath = OwnerProject.ProjectDwgDirectory;
                return folderpath;
            }
        }

        /// <summary>
        /// Returns the resolved path to the template in this object
        /// </summary>
        public string TemplatePath
        {
            get
            {
                string projdir = System.IO.Path.GetDirectoryName(OwnerProject.ProjectXmlFile);

                // The existence flag is required by the resolver. Its result is ignored here.
                bool bFileExists = true;
                string templatepath = FileHelper.ResolveFileName(projdir, TemplateFile, TemplateRelativePath, TemplateUniversalPath, ref bFileExists);
                // An empty result falls back to the project-wide drawing template.
                if (String.IsNullOrEmpty(templatepath))
                    templatepath = OwnerProject.DwtTemplateFile;
                return templatepath;
            }
        }

        /// <summary>
        /// Getter / setter for Template File
        /// </summary>
        public string TemplateFile
        {
            get { return m_tempfile; }
            set { m_tempfile = value; }
        }

        /// <summary>
        /// Getter / setter for Template Relative Path
        /// </summary>
        public string TemplateRelativePath
        {
            get { return m_temprelfile; }
            set { m_temprelfile = value; }
        }

        /// <summary>
        /// Getter / setter for Template Universal Path
        /// </summary>
        public string TemplateUniversalPath
        {
            get { return m_tempuncfile; }
            set { m_tempuncfile = value; }
        }

        /// <summary>
        /// Getter/Setter for folder absolute path
        /// </summary>
        public string AbsoluteFolderPath
        {
            get { return m_abspath; }
            set { m_abspath = value; }
        }

        /// <summary>
        /// Getter/Setter for the folder relative path
        /// </summary>
        public string RelativeFolderPath
        {
            get { return m_relpath; }
            set { m_relpath = value; }
        }

        /// <summary>
        /// Getter/Setter for folder UNC Path
        /// </summary>
        public string UniversalFileName
        {
            get { return m_uncpath; }
            set { m_uncpath = value; }
        }

        /// <summary>
        /// Getter/Setter for prompt for template
        /// </summary>
        public string PromptForTemplate
        {
            get { return m_promptfortemplate; }
            set { m_promptfortemplate = value; }
        }

        public override string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        /// <summary>
        /// Returns an enum(PnPProjectItemType) that describes the type of this project item as an enum
        /// </summary>
        public override PnPProjectItemType ItemType
        {
            get { return PnPProjectItemType.Folder; }
        }
    }

    /// <summary>
    /// A class to represent project files, which could be drawings, spec files, or
    /// miscellaneous file types.
    /// </summary>
    public abstract class PnPProjectFile : PnPProjectItem
    {
        protected string m_abspath;
        protected string m_relpath;
        protected string m_uncpath;
        protected string m_title;

        /// <summary>
        /// Default constructor
        /// </summary>
        public PnPProjectFile() 
            : base()
        {
        }

        /// <summary>
        /// Constructor used to create this object from a PnPRow
        /// </summary>
        /// <param name="prj"></param>
        /// <param name="row"></param>
        public PnPProjectFile(Project prj, PnPRow row)
            : base(prj)
        {
            // m_id is -1 until a row supplies its id. -1 marks an item not yet backed by a row.
            m_id = -1;
            m_guid = String.Empty;
            m_name = String.Empty;
            m_guid = String.Empty;
            m_abspath = String.Empty;
            m_relpath = String.Empty;
            m_uncpath = String.Empty;
            m_title = String.Empty;
            m_rowguid = System.Guid.NewGuid();

            if (row != null)
            {
                m_id = row.RowId;
                m_rowguid = row.RowGuid;
                m_guid = (String)GetString(row, ITEMGUID, String.Empty);
                m_folder = (String)GetString(row, ITEMPARENTGUID, String.Empty);
                m_name = (String)GetString(row, ITEMNAME, String.Empty);
                m_abspath = (String)GetString(row, ITEMABSPATH, String.Empty);
                m_relpath = (String)GetString(row, ITEMRELPATH, String.Empty);
                m_uncpath = (String)GetString(row, ITEMUNCPATH, String.Empty);
                m_title = (String)GetString(row, ITEMTITLE, String.Empty);
            }
        }

         /// <summary>
        /// Returns the resolved file name represented in this object
        /// </summary>
        public virtual string ResolvedFilePath
        {
            get
            {
                // Existence is not reported through this property. Call ResolveFileName to learn
                // whether the file was found.
                bool bExists = true;
                return ResolveFileName(ref bExists);
            }
        }

        /// <summary>
        /// Resolves the absolute file name based on the 3 paths in this object.
        /// </summary>
        /// <param name="fileExists">True if the file exists, false if not</param>
        /// <returns>The file name as a string</returns>
        public string ResolveFileName(ref bool fileExists)
        {
            // Resolution is relative to the directory that holds the project file. An item without
            // an owning project cannot resolve.
            return FileHelper.ResolveFileName(System.IO.Path.GetDirectoryName(OwnerProject.ProjectXmlFile), AbsoluteFileName, RelativeFileName, UniversalFileName, ref fileExists);
        }

        /// <summary>
        /// Getter/Setter for AbsoluteFilePath of file object
        /// </summary>
        public string AbsoluteFileName
        {
            get { return m_abspath; }
            set { m_abspath = value; }
        }
        /// <summary>
        /// Getter/Setter for Relative File Path of file object
        /// </summary>
        public string RelativeFileName
        {
            get { return m_relpath; }
            set { m_relpath = value; }
        }
        /// <summary>
        /// Getter/Setter for UNC File Path of file object
        /// </summary>
        public string UniversalFileName
        {
            get { return m_uncpath; }
            set { m_uncpath = value; }
        }

        /// <summary>
        /// Getter/Setter for the Name of the item without extension.
        /// </summary>
        public override string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }
        /// <summary>
        /// Getter/Setter for the Title of this object
        /// </summary>
        public string Title
        {
            get { return m_title; }
            set { m_title = value; }
        }
    }


    /// <summary>
    /// A class used to represent an AutoCAD drawing(DWG) file in your project.
    /// </summary>
	public class PnPProjectDrawing : PnPProjectFile
    {
        /// <summary>
        /// A list of all AUTOGEN properties for this drawing
        /// </summary>
        protected List<AutogenProperty> m_autogen;

        /// <summary>
        /// A list of all custom properties for this drawing
        /// </summary>
        protected List<DrawingCustomProperty> m_customProperties;

        /// <summary>
        /// Default constructor
        /// </summary>
        public PnPProjectDrawing() : base()
        {
        }

        /// <summary>
        /// Constructor used to create the object from the PnPRow
        /// </summary>
        /// <param name="prj"></param>
        /// <param name="row"></param>
        public PnPProjectDrawing(Project prj, PnPRow row)
            : base(prj, row)
        {
            m_autogen = null;
            m_customProperties = null;
        }


        /// <summary>
        /// Updates the specified PnPRow object with the information in this drawing item
        /// </summary>
        /// <param name="row"></param>
        public override void UpdateRow(PnPRow row)
        {
            if (row != null)
            {
                try
                {
                    row.BeginEdit();
                    row[ITEMNAME] = this.Name;
                    // The item guid is written here, so it must already be set before the row is
                    // saved.
                    row[ITEMGUID] = this.Guid;
                    row[ITEMABSPATH] = this.AbsoluteFileName;
                    row[ITEMRELPATH] = this.RelativeFileName;
                    row[ITEMUNCPATH] = this.UniversalFileName;
                    row[ITEMTITLE] = this.Title;
                    row["PnPType"] = DWGTYPE;
                    row.EndEdit();
                }
                catch
                {
                    // Cancelling discards the partial edit so the row keeps its earlier values,
                    // and the exception is rethrown to the caller.
                    row.CancelEdit();
                    throw;
                }
            }
        }

        /// <summary>
        /// DEPRACATED - Use Guid member
        /// </summary>
        [Obsolete("PnPProjectItem.Guid")]
        public string DrawingGuid
        {
            get { return Guid; }
            set { Guid = value; }
        }

        /// <summary>
        /// Returns the type of item this object is based on ProjectItemType enum
        /// </summary>
        public override PnPProjectItemType ItemType
        {
            get { return PnPProjectItemType.DwgFile; }
        }

        /// <summary>
        /// Getter method for the list of autogenerated properties for this drawing.
        /// </summary>
        /// <remarks>This method will attempt to create the list of autogenerated
        /// properties when called. The returned value could be an empty list</remarks>
        public List<AutogenProperty> AutogeneratedProperties
        {
            get
            {
                if (m_autogen != null)
                    return m_autogen;

                // The fetched list is cached. Callers that modify it change what later reads
                // return.
                m_autogen = OwnerProject.GetDrawingAutogenPropertiesAsList(this.Guid);
                return m_autogen;
            }
        }

        private PnPRow[] SelectAutogenRows()
        {
            return OwnerProject.SelectAutogenRows(this.Guid);
        }

        /// <summary>
        /// Gets all custom drawing properties for this drawing
        /// </summary>
        /// <returns>The list of drawing custom properties</returns>
        public List<DrawingCustomProperty> DrawingCustomProperties
        {
            get
            {
                // Unlike the autogen list, this is fetched fresh on every read.
                return OwnerProject.GetDrawingCustomPropertiesAsList(this.Guid);
            }
        }

        /// <summary>
        /// Must override comparison operator so that collections
        /// of this object can be compared in the dataview
        /// </summary>
        /// <param name="obj">The object to compare to</param>
        /// <returns>True if this object is the same as the parameter object, false if not</returns>
        public override bool Equals(object obj)
        {
            // Equality is by item guid only. Two drawings with the same guid are equal even if
            // their paths or names differ.
            if (obj == null)
                return false;

            PnPProjectDrawing pnppdobj = obj as PnPProjectDrawing;
            if (pnppdobj == null)
                return false;

            return this.Guid.Equals(pnppdobj.Guid);
        }
        /// <summary>
        /// Compares this PnPProjectDrawing with the given PnPProjectDrawing for equality
        /// </summary>
        /// <param name="PnPProDrawing"></param>
        /// <returns></returns>
        public bool Equals(PnPProjectDrawing PnPProDrawing)
        {
            if (PnPProDrawing == null)
                return false;

            return this.Guid.Equals(PnPProDrawing.Guid);
        }
        /// <summary>
        /// Returns the hashcode of this object used for equality comparison which is the Guid of the item
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // An empty guid falls back to reference hashing, so unsaved drawings without a guid
            // hash by identity. Two such drawings still compare equal through Equals because their
            // guids match.
            if (!String.IsNullOrEmpty(this.Guid))
                return this.Guid.GetHashCode();
            return base.GetHashCode();
        }
    }


    /// <summary>
    /// Represents a project file that is not a drawing or a spec. May be Word, Excel, PDF, Visio, or something else. Lots of other potential extensions.
    /// </summary>
    public class PnPProjectMiscItem : PnPProjectFile
    {
        public PnPProjectMiscItem() : base() { }

        internal PnPProjectMiscItem(Project prj, PnPRow row) : base(prj, row) { }

        public override void UpdateRow(PnPRow row)
        {
            if (row != null)
            {
                try
                {
                    row.BeginEdit();
                    row[ITEMNAME] = this.Name;
                    // The spec and misc items write their guid through ItemGuid. It reads the same
                    // field as Guid.
                    row[ITEMGUID] = this.ItemGuid;
                    row[ITEMABSPATH] = this.AbsoluteFileName;
                    row[ITEMRELPATH] = this.RelativeFileName;
                    row[ITEMUNCPATH] = this.UniversalFileName;
                    row[ITEMTITLE] = this.Title;
                    row["PnPType"] = MISCTYPE;
                    row.EndEdit();
                }
                catch
                {
                    row.CancelEdit();
                    throw;
                }
            }
        }

        /// <summary>
        /// Getter/Setter for Misc Items
        /// </summary>
        public string ItemGuid
        {
            get { return m_guid; }
            internal set { m_guid = value; }
        }

        /// <summary>
        /// DEPRACATED. Use the Guid member
        /// </summary>
        [Obsolete("PnPProjectItem.Guid")]
        public string MiscItemGuid
        {
            get { return Guid; }
            set { Guid = value; }
        }

        /// <summary>
        /// Returns the type of item this object is based on ProjectItemType enum
        /// </summary>
        public override PnPProjectItemType ItemType
        {
            get { return PnPProjectItemType.MiscFile; }
        }
    }

    /// <summary>
    /// A class used to represent a Specification file(XML File). Represents the actual XML file, not the Project Specification Catalog contents
    /// </summary>
    public class PnPProjectSpecItem : PnPProjectFile
    {
        public PnPProjectSpecItem() : base() { }

        internal PnPProjectSpecItem(Project prj, PnPRow row) : base(prj, row) { }

        [System.ComponentModel.Browsable(false)]
        /// <summary>
        /// Updates the specified PnPRow object with the information in this spec item
        /// </summary>
        /// <param name="row"></param>
        public override void UpdateRow(PnPRow row)
        {
            if (row != null)
            {
                try
                {
                    row.BeginEdit();
                    row[ITEMNAME] = this.Name;
                    row[ITEMGUID] = this.ItemGuid;
                    row[ITEMABSPATH] = this.AbsoluteFileName;
                    row[ITEMRELPATH] = this.RelativeFileName;
                    row[ITEMUNCPATH] = this.UniversalFileName;
                    row[ITEMTITLE] = this.Title;
                    row["PnPType"] = SPECTYPE;
                    row.EndEdit();
                }
                catch
                {
                    row.CancelEdit();
                    throw;
                }
            }
        }

        /// <summary>
        /// Spec item guid
        /// </summary>
        public string ItemGuid
        {
            get { return m_guid; }
            internal set { m_guid = value; }
        }

        /// <summary>
        /// Returns the type of this object as a ProjectItemType
        /// </summary>
        public override PnPProjectItemType ItemType
        {
            get { return PnPProjectItemType.SpecFile; }
        }

        /// <summary>
        /// Get the spec name that this object is based on.
        /// </summary>
        public string SpecName
        {
            // The spec name is the item name with its extension removed. For example, "CS150.pspx"
            // gives "CS150".
            get { return System.IO.Path.GetFileNameWithoutExtension(Name); }
        }
    }

    /// <summary>
    /// A class that will help track PnP projects part folders.
    /// </summary>
    public class ProjectPartCollection : System.Collections.Generic.IEnumerable<Project>
    {
        private Dictionary<string, Project> m_projParts;
        private Dictionary<string, System.Xml.XmlNode> m_projPartPath;

        /// <summary>
        /// This is a parameterless constructor for the collection. 
        /// </summary>
        public ProjectPartCollection()
        {
            // Part names are matched ignoring case in both maps, so "Piping" and "PIPING" are the
            // same key.
            m_projParts = new Dictionary<string, Project>(StringComparer.OrdinalIgnoreCase);
            m_projPartPath = new Dictionary<string, System.Xml.XmlNode>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Simple property to return the number of items in the collection
        /// </summary>
        public int Count
        {
            get { return m_projParts.Count; }
        }
        /// <summary>
        /// This object is never read only. Same functionality as the C#
        /// Dictionary object, just adding some convient methods to add and remove elements with an added string argument
        /// </summary>
        public bool IsReadOnly
        {
            get { return false; }
        }
        /// <summary>
        /// Simple add method
        /// </summary>
        /// <param name="item"></param>
        public void Add(string strName, Project item)
        {
            // Empty names and null projects are ignored rather than rejected. A duplicate name
            // throws from the dictionary.
            if (String.IsNullOrEmpty(strName) || item == null)
            {
                return;
            }
            Add(strName, item, null);
        }
        /// <summary>
        /// Internal add method to track project part paths
        /// </summary>
        /// <param name="strName">The name of the part folder</param>
        /// <param name="item">The project object</param>
        /// <param name="n">The xml node that describes this project part folder configuration</param>
        internal void Add(string strName, Project item, System.Xml.XmlNode n)
        {
            if (String.IsNullOrEmpty(strName))
            {
                return;
            }
            // The project is added before the path node. A duplicate name throws before the path
            // map is touched.
            m_projParts.Add(strName, item);
            if (n != null)
            {
                m_projPartPath[strName] = n;
            }
        }
        /// <summary>
        /// The simple CLEAR method to clear this object of all its objects
        /// </summary>
        public void Clear()
        {
            // Only the project map is emptied. Stored path nodes remain, so GetPartRelativePath
            // can still answer for cleared names.
            m_projParts.Clear();
        }

        /// <summary>
        /// Determines if this collection contains the specified key name
        /// </summary>
        /// <param name="strName">The name of the part folder (part name)</param>
        /// <returns></returns>        
        public bool Contains(string strName)
        {
            if (String.IsNullOrEmpty(strName))
            {
                return false;
            }
            return m_projParts.ContainsKey(strName);
        }
        /// <summary>
        /// This method will remove a element from the collection based
        /// on the string argument, which is the name of the relative path so
        /// that the Project instance can be found with the [""] operator
        /// </summary>
        /// <param name="strName"></param>
        /// <returns></returns>
        public bool Remove(string strName)
        {
            if (String.IsNullOrEmpty(strName))
            {
                return false;
            }
            // Removes only the project entry. The stored path node for that name stays.
            return m_projParts.Remove(strName);
        }
        /// <summary>
        /// This method is required for the IEnumerable implementation
        /// and returns an enumerator to an empty list if this object has no
        /// elements to enumerate through
        /// </summary>
        /// <returns></returns>
        public System.Collections.Generic.IEnumerator<Project> GetEnumerator()
        {
            return m_projParts.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_projParts.Values.GetEnumerator();
        }

        /// <summary>
        /// This indexer returns the project based on a string value. Meant to used
        /// for the callback events with the path name. If the value isn't
        /// found, it returns a null reference.
        /// </summary>
        /// <param name="strName">key to index</param>
        /// <returns>A reference to the appropriate project, or null</returns>
        public Project this[string strName]
        {
            get
            {
                if (string.IsNullOrEmpty(strName))
                {
                    return null;
                }
                if (!Contains(strName))
                {
                    return null;
                }
                return m_projParts[strName];
            }
            // The setter only fills a slot that already exists and is null. It never adds a new
            // name or replaces a project already set.
            set
            {
                if (string.IsNullOrEmpty(strName))
                {
                    return;
                }
                if (!Contains(strName))
                {
                    return;
                }
                if (m_projParts[strName] != null)
                {
                    return;
                }
                m_projParts[strName] = value;
            }
        }

        /// <summary>
        /// Perform a reverse lookup and find the owning name of "this" project
        /// </summary>
        /// <param name="prj">The Project object to find the project part name for</param>
        /// <returns>The name of the part folder</returns>
        public string ProjectPartName(Project prj)
        {
            // Matches by reference, not by Equals. Returns an empty string when prj is null or not
            // in the collection.
            string strName = string.Empty;
            if (prj != null)
            {
                foreach (string n in m_projParts.Keys)
                {
                    if ((object)this[n] == (object)prj)
                    {
                        return n;
                    }
                }
            }
            return strName;
        }
        /// <summary>
        /// Just provides the names of the various Project components in a container where they
        /// can be easily enumerated AND be a real type StringCollection as well.
        /// </summary>
        public StringCollection Names
        {
            get
            {
                // Returns a copy, so later changes to the collection do not show in it.
                StringCollection names = new StringCollection();
                foreach (string s in m_projParts.Keys)
                {
                    names.Add(s);
                }
                return names;
            }
        }
        /// <summary>
        /// Gets the relative path that the part project folder lives in.
        /// </summary>
        /// <param name="strName">The name of the part folder</param>
        /// <returns>The relative path (if any)</returns>
        public string GetPartRelativePath(string strName)
        {
            if (string.IsNullOrEmpty(strName))
                return null;
            // Null means either no path node was stored for the name, or the node has no
            // relativeFileName attribute. Parts added through the public Add never have a path
            // node.
            if (!m_projPartPath.ContainsKey(strName))
                return null;
            System.Xml.XmlNode n = m_projPartPath[strName];
            System.Xml.XmlAttribute a = (System.Xml.XmlAttribute)n.Attributes.GetNamedItem("relativeFileName");
            if (a != null)
                return a.Value.Trim();
            return null;
        }
    }



    /// <summary>
    /// This class is used to track rule to prevent cycles. It is not meant to be used outside the library
    /// and is useful only in the SET DATA value thunk.
    /// </summary>
    internal class RuleRowIdEntry : IComparable
    {
        /// <summary>
        /// Identifies one rule applied to one row. The rule engine's in-process set is keyed by
        /// these pairs.
        /// </summary>
        string m_rulename;
        int m_rowid;

        public RuleRowIdEntry(string rulename, int rowid)
        {
            m_rulename = rulename;
            m_rowid = rowid;
        }

        public string RuleName
        {
            get { return m_rulename; }
        }

        public int RowId
        {
            get { return m_rowid; }
        }

        /// <summary>
        /// Builds the cycle-tracking key for a rule applied to a target row. When the target row is
        /// missing, the key falls back to whichever of the two candidate ids is not the source
        /// row's id. With source id 12, rid1 12 and rid2 40, the key uses 40.
        /// </summary>
        public static RuleRowIdEntry MakeTargetRowRuleEntry(string rulename, PnPRow srcrow, PnPRow tgtrow, int rid1, int rid2)
        {
            int rowid = -1;
            if (tgtrow != null)
                rowid = tgtrow.RowId;

            // A target row with RowId -1 takes the same fallback as a null target. If srcrow is
            // null here, this throws.
            if (rowid == -1)
            {
                // Okay, we have to make a guess. There's no RowId
                // (TargetItemGuid in IdMapped table) that is "this"
                // row. We know two candidates. Let's choose the
                // one that is not this object's RowId
                if (srcrow.RowId == rid1)
                    rowid = rid2;
                else
                    rowid = rid1;
            }

            return new RuleRowIdEntry(rulename, rowid);
        }

        public override string ToString()
        {
            string val = string.Format("{0} - {1}", RowId, RuleName);
            return val;
        }

        /// <summary>
        /// Two entries are equal when their row ids match and their rule names match ignoring case.
        /// Keep this in step with CompareTo and GetHashCode so sorted and hashed collections agree.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is RuleRowIdEntry)
            {
                RuleRowIdEntry e = obj as RuleRowIdEntry;
                return ((RowId == e.RowId) && (string.Compare(RuleName, e.RuleName, StringComparison.OrdinalIgnoreCase) == 0));
            }
            return false;
        }

        /// <summary>
        /// Hashing only the row id stays consistent with the case-insensitive name comparison.
        /// Entries that differ only by name share a bucket and are separated by Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return RowId;
        }

        #region IComparable Members

        /// <summary>
        /// Orders by row id first, then by rule name ignoring case. Any non-entry, including null,
        /// sorts before this one.
        /// </summary>
        public int CompareTo(object obj)
        {
            RuleRowIdEntry e = obj as RuleRowIdEntry;
            if (e == null)
                return 1;         // We're greater!
            int val = RowId - e.RowId;
            if (val == 0)
                val = String.Compare(RuleName, e.RuleName, StringComparison.OrdinalIgnoreCase);
            return val;
        }

        #endregion
    }

    /// <summary>
    /// Simple helper class to handle re-entrance within a rule. This class
    /// is *not* meant to be used outside of the library.
    /// </summary>
    internal class RuleStackHelper : IDisposable
    {
        RuleRowIdEntry m_rentry;
        RuleEngine m_rengine;

        public RuleStackHelper(RuleEngine rengine, RuleRowIdEntry rentry)
        {
            m_rentry = null;
            m_rengine = null;
            // The entry is claimed only when no one holds it yet. A nested helper for the same
            // rule and row leaves both fields null. Its Dispose then does nothing, so the outer
            // holder's claim stays in place until the outer helper is disposed.
            if (!rengine.IsRuleInProcess(rentry))
            {
                m_rengine = rengine;
                m_rentry = rentry;
                rengine.AddRuleInProcess(rentry);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Removes the entry only if this instance added it. Use the helper in a using block so the
        /// entry is released even when the rule throws.
        /// </summary>
        public void Dispose()
        {
            if ((m_rengine != null) && (m_rentry != null))
                m_rengine.RemoveRuleInProcess(m_rentry);
        }

        /// <summary>
        /// True only for the helper that added the entry. Callers check this to decide whether to
        /// run the rule, so a re-entrant call for the same rule and row skips the work instead of
        /// cycling.
        /// </summary>
        public bool IsRuleSet
        {
            get
            {
                return ((m_rengine != null) && (m_rentry != null));
            }
        }

        #endregion
    }
}
