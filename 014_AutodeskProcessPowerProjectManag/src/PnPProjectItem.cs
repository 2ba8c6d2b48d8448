using System;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.AutoCAD.Interop;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    ///This defines the base class that would be implemented by all classes defining a P&ID project item.
    /// </summary>
    abstract public class PnPProjectItem
    {
        // Channel Names used when retrieving items out of the Content Directory Channel
        public const string ITEMNAME = "Dwg Name";
        /// <summary>
        /// The column names below are kept as they stand. Changing the text breaks lookups of
        /// existing content rows.
        /// </summary>
        public const string ITEMTYPECOL = "PnPType";
        public const string ITEMGUID = "PnPDrawingGuid";
        public const string ITEMPARENTGUID = "PnPParentGuid";
        public const string ITEMABSPATH = "Path";
        public const string ITEMRELPATH = "PnPRelativePath";
        public const string ITEMUNCPATH = "PnPUnc";
        public const string ITEMTITLE = "Title";
        public const string ITEMPROMPTTEMPLATE = "PnPPromptForTemplate";
        public const string ITEMTEMPABSPATH = "PnPTemplateFile";
        public const string ITEMTEMPRELPATH = "PnPTemplateFileRelative";
        public const string ITEMTEMPUNCPATH = "PnPTemplateFileUnc";

        //Used when defining the type of the items to search for in FindItems method.
        public const String ITEMTYPE = "PnPType";
        /// <summary>
        /// Type values compared against the ITEMTYPE column. They are case-sensitive strings.
        /// </summary>
        public const string DWGTYPE = "DWG";
        public const string FOLDERTYPE = "FOLDER";
        public const string MISCTYPE = "MISC";
        public const string SPECTYPE = "SPEC";

        /// <summary>
        /// Name of the item
        /// </summary>
        abstract public string Name { get; set; }

        /// <summary>
        /// Returns the ItemType of the object.
        /// </summary>
        abstract public PnPProjectItemType ItemType { get; }


        // Holds the name to this Item
        protected string m_name = null;

        //Holds the folder where this item resides
        protected string m_folder;

        //Holds the project this item was created from.
        protected Project m_project;

        //Holds the projtbl_drawings ID
        protected Int32 m_id;

        // Contains the Unique guid for this Project Item
        protected String m_guid;

        // Contains the rowguid for this drawing
        protected Guid m_rowguid;

        /// <summary>
        /// Virtual function that would be implemented by the inherited classes to
        /// update the data based on the row values passed in. This would mean that the values
        /// are already filled in by the caller and would be directly copied to the member variables.
        /// </summary>
        /// <param name="row">DataModel row object to update from</param>
        abstract public void UpdateRow(PnPRow row);

        /// <summary>
        /// Initializes a project Item.
        /// </summary>
        public PnPProjectItem()
        {
            m_project = null;
            // An Id of -1 and an empty Guid mark an item that has no stored row yet.
            m_id = -1;
            m_guid = String.Empty;
        }

        /// <summary>
        /// Initializes and set the project property..
        /// </summary>
        /// <param name="prj">Project where this item is from.</param>
        internal PnPProjectItem( Project prj)
        {
            // Same defaults as the parameterless constructor, but the item is bound to the given
            // project.
            m_id = -1;
            m_guid = String.Empty;
            m_project = prj;
        }

        /// <summary>
        /// Scope: Assembly
        /// Reads the data from a row into a variable. If the data is DBNull it will return the defval as the 
        /// value instead.
        /// </summary>
        /// <param name="row">PnPRow to extract the data from</param>
        /// <param name="propname">Property to extract from row</param>
        /// <param name="defval">Default value to assign field if not set</param>
        /// <returns></returns>
        internal string GetString(PnPRow row, string propname, string defval)
        {
            // Any failure, such as a missing column, is swallowed and gives defval, just as DBNull
            // does.
            try
            {
                object val = row[propname];
                if (val != DBNull.Value)
                    return Convert.ToString(val);
            }
            catch{}
            return defval;
        }

        /// <summary>
        /// Folder of the current PnPProject Item
        /// </summary>
        public string Folder
        {
            get
            {
                return m_folder;
            }
        }

        /// <summary>
        /// Owner project of the current item.
        /// </summary>
        public Project OwnerProject
        {
            get
            {
                return m_project;
            }
        }

        /// <summary>
        /// Holds the projtbl_drawings ID
        /// </summary>
        public Int32 Id
        {
            get { return m_id; }
            // Only code in this assembly assigns identity values. Outside callers can only read
            // them.
            internal set { m_id = value; }
        }

        /// <summary>
        /// Holds the unique guid of a project item
        /// </summary>
        public String Guid
        {
            get { return m_guid; }
            internal set { m_guid = value; }
        }

        /// <summary>
        /// Holds the rowguid for the item.
        /// </summary>
        public System.Guid RowGuid
        {
            // Stays Guid.Empty until assigned, because neither constructor sets it.
            get { return m_rowguid; }
            internal set { m_rowguid = value; }
        }

    }

}
