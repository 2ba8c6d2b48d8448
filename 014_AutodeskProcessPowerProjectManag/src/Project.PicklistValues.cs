/*
 * Declares the name constants for the tables, columns, XML elements and project variables used by
 * the partial Project class, which is an XmlDocument, together with two picklist operations.
 * RemovePickListValue deletes one row from the picklist-values table of the project database
 * obtained through DataLinksManager. AddSymbolSelectPicklist creates a symbol-select picklist for
 * a class column. It then replaces any rule of the same name with a class rule that switches on
 * that column, optionally assigning a default graphical style, and registers a self trigger for
 * it.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Xml;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.Common;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using ProjectDataViews = System.Collections.Specialized.StringCollection;
using ProjectTriggers = System.Collections.Specialized.StringCollection;
using ProjectRules = System.Collections.Specialized.StringCollection;
using Autodesk.ProcessPower.ProjectManager.SymbolPicklists;

namespace Autodesk.ProcessPower.ProjectManager
{
    public abstract partial class Project : XmlDocument
    {
        #region Constants
        internal static string PROJECTTABLE = "PnPProject";

        /// <summary>
        /// XPath tests relative to the project root: a ProjectName whose text is not blank after
        /// whitespace normalization, a ProjectFiles element, and its DataCacheFile child.
        /// </summary>
        private static string[] ProjectElements = {
						   @"ProjectName[normalize-space(.) != """"]",
						   @"ProjectFiles",
						   @"ProjectFiles/DataCacheFile"
        };

        private static string PROJECTVARIABLESTABLE			  = "PnPProjectVariables";
		private static string WORKHISTORYTABLE		      	  = "PnPWorkHistory";
		private static string WH_COL_HISTORY_GUID		      = "HistoryGuid";
		private static string WH_COL_DWGGUID				  = "DwgGuid";
		private static string WH_COL_AUTHOR				  	  = "Author";
		private static string WH_COL_STARTDATE				  = "Startdate";
		private static string WH_COL_ENDDATE			  	  = "Enddate";
		private static string WH_COL_STATUS				  	  = "Status";
		private static string WH_COL_NOTES				  	  = "Notes";

        private static string PROJECTNAMECOLUMN				  = "Project_Name";
        private static string PROJECTDESCRIPTIONCOLUMN		  = "Project_Description";
        private static string PROJECTNUMBERCOLUMN			  = "Project_Number";
        private static string PROJECTVERSIONCOLUMN            = "Version";
        /// <summary>
        /// Protected, unlike most names here, so derived project classes can use it; the same holds
        /// for the general category and tool palette group names below.
        /// </summary>
        protected static string PROJECTSTANDARDCOLUMN          = "Project_Standard";
        private static string PROJECTDATAVIEWS                = "ProjectDataViews";
        private static string PROJECTTRIGGERS                 = "ProjectTriggers";
        private static string PROJECTRULES                    = "ProjectRules";
        private static string PROJECTCATEGORIESTABLE          = "PnPProjectCategories";
        private static string DRAWINGCATEGORIESTABLE          = "PnPDrawingCategories";
        internal static string DRAWINGSTABLE                  = "PnPDrawings";
        internal static string DWGGUIDPROP                    = "PnPDrawingGuid";
        internal static string DWGPARENTGUIDPROP              = "PnPParentGuid";
        internal static string DWGENTRYTYPE                   = "PnPType";  // Normal Plant documents only.
        internal static string CONNECTORSTABLE                = "Connectors";
        private static string XMLDWGTITLE                     = "DWG_Title";
        internal static string TITLECOLUMN                    = "Title";
        internal static string PATHCOLUMN                     = "Path";
        internal static string RELATIVEPATHCOLUMN             = "PnPRelativePath";
        internal static string UNCCOLUMN                      = "PnPUnc";
        internal static string DWGNAMECOLUMN                  = "Dwg Name";
        internal static string ACQUISITIONCOLUMN              = "AcquisitionProperties";
        private static string CATEGORYNAME                    = "CategoryName";
        private static string DISPLAYNAME                     = "DisplayName";
        protected static string GENERALCATEGORY                = "General";
        protected static string PROJECTTOOLPALETTEGROUPNAME = "ToolPaletteGroupName";
		protected static string PROJECTTOOLPALETTEGROUPNAMEFORPIPING = "ToolPaletteGroupNameForPiping";
        /// <summary>
        /// Public, static and not readonly, so any code can change this limit at run time for every
        /// project.
        /// </summary>
        public static int   MaxCategoryNameLength            = 255;

		#region PicklistConstants
        private static string PROJECTVARIABLESNAMECOLUMN      = "Name";
        private static string PROJECTVARIABLESVALUECOLUMN     = "Value";

        /// <summary>
        /// PnPPicklists describes each picklist through name, display name, type and read-only
        /// columns; PnPPicklistValues holds the values and their descriptions, linked back through
        /// a PicklistId column.
        /// </summary>
        internal static string PICKLISTTABLE                  = "PnPPicklists";
        internal static string PICKLISTNAMECOLUMN             = "PicklistName";
        internal static string PICKLISTDISPLAYNAMECOLUMN      = "DisplayName";
        internal static string PICKLISTTYPECOLUMN             = "PicklistType";
        internal static string PICKLIST_ISREADONLY_COLUMN     = "IsReadOnly";
        internal static string PICKLISTVALUESTABLE            = "PnPPicklistValues";
        internal static string PICKLISTIDCOLUMN               = "PicklistId";
        internal static string PICKLISTVALUECOLUMN            = "PicklistValue";
        internal static string PICKLISTVALUEDESCRIPTIONCOLUMN = "PicklistValueDescription";
        /// <summary>
        /// Picklist type strings; AddSymbolSelectPicklist passes PicklistSymbol as the type to
        /// AddPicklist.
        /// </summary>
        public static string PicklistRegular                  = "Regular";
        public static string PicklistSymbol                   = "SymbolSelect";
        public static string PicklistEndConnection            = "EndConnections";

        // Tag Formats ancillery classes
        internal class CachedTagFormat
        {
            /// <summary>
            /// Pairs a tag format string with a base class name; both are set once by the
            /// constructor and exposed read-only, though derived classes can still change the
            /// protected fields.
            /// </summary>
            protected string m_TagFormat;
            protected string m_BaseClass;
            public CachedTagFormat(string tagFormat, string baseClass)
            {
                m_TagFormat = tagFormat;
                m_BaseClass = baseClass;
            }
            public string TagFormat { get { return m_TagFormat; } }
            public string BaseClass { get { return m_BaseClass; } }
        }

        private static string TAGFORMATSTABLE                 = "PnPTagFormat";
        private static string TAGFORMATSNAMECOLUMN            = "Name";
        private static string TAGFORMATSVALUECOLUMN           = "Value";
        private static string TAGFORMATSCLASSNAMECOLUMN       = "ClassName";

        private static string TAGREGISTRYTABLE                = "PnPTagRegistry";
        private static string TAGREGISTRIES                   = "PnPTagRegistries";
        private static string TAGENLISTEDCOLUMNS              = "PnPTagEnlistedColumns";

        private static string VarVersionMajor          = "VersionMajor";
        private static string VarVersionMinor          = "VersionMinor";
        private static string VarVersionMajorPrevious  = "VersionMajorPrevious";
        private static string VarVersionMinorPrevious  = "VersionMinorPrevious";
        #endregion // PicklistConstants

		/// <summary>
		/// Built once, when the Project type is initialized, from the host's user registry product
		/// root; e.g. root R gives HKEY_CURRENT_USER\R\FixedProfile\General.
		/// HostApplicationServices.Current must be available at that moment.
		/// </summary>
		protected static string sRegUserFixedProfile = "HKEY_CURRENT_USER\\" + HostApplicationServices.Current.UserRegistryProductRootKey + "\\FixedProfile\\General";

        /// <summary>
        /// Fixed lists of legacy RES names, split into AutoCAD entity names and plant object names;
        /// both are static collections shared by every Project.
        /// </summary>
        private static StringCollection s_legacyAcadObjectRESNames = new StringCollection()
        {
            "allEntities", "annotation", "block", "circle", "line", "polyline"
        };
        private static StringCollection s_legacyPnPObjectRESNames = new StringCollection()
        {
            "apparentConnection", "flowDirectionConflict", "nonTerminatingLine", "orphanedAnnotation",
            "sizeMismatch", "specMismatch", "unresolvedOffPageArrow", "flippedReducer", "nonReducingReducer"
        };
        /// <summary>
        /// These lookups start as null, so code reading them must allow for null until they are
        /// assigned.
        /// </summary>
        private static Dictionary<string, bool> s_systemTables = null;
        private static Dictionary<string, bool> s_GenaralDwgProperties = null;
        private static Dictionary<string, bool> s_SystemDwgColumns = null;

        public static string DataCacheRelationshipID = "DataCacheFile";
        public static string DataCacheRelationshipType = "http://schemas.vendor.example/opc/2006/Project/DataCache";

        private static string[] s_Synctabs = { "PnPDrawingCustomProperties", "PnPAutoGenProperties" };
        /// <summary>
        /// Entries are read when the type initializes, so every constant used here must be declared
        /// above it in this file; one moved below would be captured as null. The list includes both
        /// tables named in s_Synctabs.
        /// </summary>
        private static string[] s_MetadataTables = {
            DRAWINGCATEGORIESTABLE,
            PROJECTCATEGORIESTABLE,
            PROJECTVARIABLESTABLE,
            TAGFORMATSTABLE,
            "FileNameFormat",
            PlantProject.PICKLISTTABLE,
            PlantProject.PICKLISTVALUESTABLE,
            PROJECTTABLE,
            "PnPAutoGenProperties",
            "PnPDrawingCustomProperties"
        };
		#endregion // Constants

        /// <summary>
        /// Values are explicit, so the numbers stay the same if members are reordered; only eOk
        /// means success.
        /// </summary>
        public enum CompressAuditError
        {
            eOk = 0,
            eCannotOpenInExclusiveMode = 1,
            eCompressionFailed = 2,
            eOutstandingChanges = 3,
            eAuditFailed = 4,
        }

		#region Picklists and Rules
        internal bool RemovePickListValue(int nRowId)
        {
            // Negative ids are rejected at once; otherwise the row is looked up with Rows.Find and
            // deleted. Any exception is swallowed and reported as false, as is an id with no
            // matching row.
            if (nRowId < 0) return false;

            try
            {
                //delete the value from the picklist
                PnPDatabase db = DataLinksManager.GetPnPDatabase();
                CheckProjectTable(db, PICKLISTVALUESTABLE);
                PnPRow row = db.Tables[PICKLISTVALUESTABLE].Rows.Find(nRowId);
                if (row != null)
                {
                    row.Delete();
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        internal int AddSymbolSelectPicklist(string classname, string colname, string defaultStyle, bool bReadOnly)
        {
            // The picklist name is derived from the class and column names, and the rule created
            // below uses the same name, tying one picklist and one rule to each class/column pair.
            string pickListName = PnPSymbolPicklistHelper.
                GetPicklistName(classname, colname);
            // A value of -1 or less means the picklist was not created; the rules are then left
            // untouched and that value is returned as is.
            int nPicklistId = AddPicklist(pickListName, "", PicklistSymbol, bReadOnly);

            if (nPicklistId > -1)
            {
                // An existing rule with this name is removed first, so the new class rule replaces
                // it instead of sitting beside it.
                if (Rules.Contains(pickListName))
                {
                    Rules.Remove(pickListName);
                }

                PnPClassRule classRule = new PnPClassRule(pickListName, classname);

                PnPOperator defaultAssignment = null;
                // With a null or empty default style the switch gets a null default; otherwise the
                // default assigns the literal style name to the object's Styles/GraphicalStyle
                // property.
                if (!string.IsNullOrEmpty(defaultStyle))
                {
                    defaultAssignment = new PnPAssignment(
                        new PnPObjectProperty(PnPObjectProperty.Styles, PnPObjectProperty.GraphicalStyle),
                        new PnPLiteral(defaultStyle)
                     );
                }

                // The rule's operator is a switch over the table column colname with
                // defaultAssignment as its second argument; no cases are added here.
                PnPSwitch sw = new PnPSwitch(
                    new PnPTableColumn(colname),
                    defaultAssignment);
                classRule.Operator = sw;

                Rules.Add(classRule);

                // To set the RESname property, we have to add a "trigger" to ourselves.
                RuleManager.AddSelfTrigger(classRule);
            }

            return nPicklistId;
        }
        #endregion // Picklists and Rules
    }
}
