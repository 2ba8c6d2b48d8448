/*
 * Sets up and copies a project's metadata tables in the PnP data cache, and maps drawing
 * properties to columns of the drawings table. CreateProjectMetadataInDataCache builds each
 * metadata table only when it is missing, and CopyProperties merges another project's categories,
 * properties, picklists, variables and tag formats into this project's tables. Drawing properties
 * are stored as string columns tagged with "DrawingCategory" and "DrawingProperty" attributes.
 * FindColumnNameByDrawingPropertyName and TableColumnToDrawingProperty use those attributes to map
 * between a property and its column, falling back to naming rules when the attributes are absent.
 * An optional cache (m_dwgPropertyMapping) holds mappings that were already found, and the update
 * and remove methods clear it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Data;
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.ProjectManager.Migration;
using System.Globalization;
using System.Linq;

namespace Autodesk.ProcessPower.ProjectManager
{
	/// <summary>
	/// Project object class.
	/// </summary>
	public abstract partial class Project : XmlDocument 
	{
		#region Project Table Creation Routines

		/// <summary>
		/// Builds every project metadata table that does not yet exist, and then always calls the
		/// four Create*Table helpers at the end. Because each block checks Contains first, running
		/// this on a cache that already has a table leaves that table and its rows as they are.
		/// </summary>
		protected void CreateProjectMetadataInDataCache()
		{
			PnPDatabase database = DataLinksManager.GetPnPDatabase();
			// Every metadata table below is created with this PnPBase table as its second
			// constructor argument.
			PnPTable dictionaryTable = database.Tables[PnPDatabase.PnPBase];//This table was create when the cache was created
			//Create project categories metadata table
			if (!database.Tables.Contains(PROJECTCATEGORIESTABLE))
			{
				// Category names and display names are strings of at most 255 characters. The
				// General row is written only when the table is first created, so an existing
				// table never gets a second General row.
				PnPTable table = new PnPTable(PROJECTCATEGORIESTABLE, dictionaryTable, false);
				//Create table columns
				PnPColumn column;
				column = new PnPColumn(CATEGORYNAME, typeof(string),255);
				table.Columns.Add(column);
				column = new PnPColumn(DISPLAYNAME, typeof(string),255);
				table.Columns.Add(column);
				database.Tables.Add(table);

				//Write data for essential General category
				PnPRow row;
				row = table.NewRow();
				row[CATEGORYNAME] = GENERALCATEGORY;
                row[DISPLAYNAME] = Autodesk.ProcessPower.ProjectManager.LocalResources.IDS_GENERAL_CATEGORY_DISPLAY_NAME;
                table.Rows.Add(row);
			}
			//Create project properties metadata table
			if (!database.Tables.Contains(PROJECTTABLE))
			{
				// The table is added to the database before AddProjectProperty is called for the
				// built-in properties. Each of these properties goes in the General category with
				// an empty final argument.
				PnPTable table = new PnPTable(PROJECTTABLE, dictionaryTable, false);
				database.Tables.Add(table);
				//Write metadata records for project table in project properties table
				ProjectProperty projprop;
				projprop = new ProjectProperty(GENERALCATEGORY,
                    PROJECTNAMECOLUMN, 
                    LocalResources.IDS_ROJECT_NAME_DISPLAY_NAME, string.Empty);
				AddProjectProperty(projprop);
				projprop = new ProjectProperty(GENERALCATEGORY, 
                    PROJECTDESCRIPTIONCOLUMN, 
                    LocalResources.IDS_PROJECT_DESCRIPTION_DISPLAY_NAME, string.Empty);
				AddProjectProperty(projprop);
				projprop = new ProjectProperty(GENERALCATEGORY, 
                    PROJECTNUMBERCOLUMN, 
                    LocalResources.IDS_PROJECT_NUMBER_DISPLAY_NAME, string.Empty);
				AddProjectProperty(projprop);
                projprop = new ProjectProperty(GENERALCATEGORY,
                    PROJECTVERSIONCOLUMN, 
                    LocalResources.IDS_PROJECT_VERSION_DISPLAY_NAME, string.Empty);
				AddProjectProperty(projprop);
				projprop = new ProjectProperty(GENERALCATEGORY, 
                    PROJECTSTANDARDCOLUMN, 
                    LocalResources.IDS_PROJECT_STANDARD_DISPLAY_NAME, string.Empty);
				AddProjectProperty(projprop);
				//Add ToolPalette properties
				projprop = new ProjectProperty(GENERALCATEGORY, 
                    PROJECTTOOLPALETTEGROUPNAME, 
                    PROJECTTOOLPALETTEGROUPNAME, string.Empty);
				AddProjectProperty(projprop);
				projprop = new ProjectProperty(GENERALCATEGORY, 
                    PROJECTTOOLPALETTEGROUPNAMEFORPIPING, 
                    PROJECTTOOLPALETTEGROUPNAMEFORPIPING, string.Empty);
                AddProjectProperty(projprop);

                //Create the row for this project. The project drawing database will be related to this row
                PnPRow row;
				// The single project row is added after all property definitions are in place.
				// m_prjId is captured from it only on this first creation, so on later calls it
				// keeps whatever value it had before.
				row = table.NewRow();
				table.Rows.Add(row);
                m_prjId = row.RowId;
			}
			//Create drawing categories table
			if (!database.Tables.Contains(DRAWINGCATEGORIESTABLE))
			{
				PnPTable table = new PnPTable(DRAWINGCATEGORIESTABLE, dictionaryTable, false);
				//Create table columns
				PnPColumn column;
				column = new PnPColumn(CATEGORYNAME, typeof(string),255);
				table.Columns.Add(column);
				column = new PnPColumn(DISPLAYNAME, typeof(string),255);
				table.Columns.Add(column);
				database.Tables.Add(table);
			}
			//Create picklists metadata table
			if (!database.Tables.Contains(PICKLISTTABLE))
			{
				PnPTable table = new PnPTable(PICKLISTTABLE, dictionaryTable, false);
				PnPColumn column;
				column = new PnPColumn(PICKLISTNAMECOLUMN, typeof(string),255);
				table.Columns.Add(column);
				column = new PnPColumn(PICKLISTDISPLAYNAMECOLUMN, typeof(string),255);
				table.Columns.Add(column);
				column = new PnPColumn(PICKLISTTYPECOLUMN, typeof(string),255);
				table.Columns.Add(column);
                // The read-only flag is a one-byte Boolean column. Older caches created before
                // this column existed will not have it, which CopyProperties checks for.
                column = new PnPColumn(PICKLIST_ISREADONLY_COLUMN, typeof(Boolean), 1);
                table.Columns.Add(column);
                database.Tables.Add(table);
			}
			//Create picklist valuse table
			if (!database.Tables.Contains(PICKLISTVALUESTABLE))
			{
				PnPTable table = new PnPTable(PICKLISTVALUESTABLE, dictionaryTable, false);
				PnPColumn column;
				column = new PnPColumn(PICKLISTVALUECOLUMN, typeof(string),255);
				table.Columns.Add(column);
				// Each value row points at its owning picklist by that picklist's RowId, stored as
				// an int. The -1 length is passed for this non-string column.
				column = new PnPColumn(PICKLISTIDCOLUMN, typeof(int), -1);
				table.Columns.Add(column);
				column = new PnPColumn(PICKLISTVALUEDESCRIPTIONCOLUMN, typeof(string),255);
				table.Columns.Add(column);
				database.Tables.Add(table);
			}
			if (!database.Tables.Contains(PROJECTVARIABLESTABLE))
			{
				PnPTable table = new PnPTable(PROJECTVARIABLESTABLE, dictionaryTable, false);
				PnPColumn column = new PnPColumn(PROJECTVARIABLESNAMECOLUMN,typeof(string),255);
				table.Columns.Add(column);
                column = new PnPColumn(PROJECTVARIABLESVALUECOLUMN, typeof(string), 255);
				table.Columns.Add(column);
				database.Tables.Add(table);
			}

			//Tag format table
			if (!database.Tables.Contains(TAGFORMATSTABLE))
			{
				PnPTable table = new PnPTable(TAGFORMATSTABLE, dictionaryTable, false);
				PnPColumn column = new PnPColumn(TAGFORMATSNAMECOLUMN,typeof(string),255);
				table.Columns.Add(column);
				column = new PnPColumn(TAGFORMATSVALUECOLUMN,typeof(string),255);
				table.Columns.Add(column);
				column = new PnPColumn(TAGFORMATSCLASSNAMECOLUMN,typeof(string),255);
				table.Columns.Add(column);
				database.Tables.Add(table);
			}

			
			//Create project workhistory table
			this.CreateWorkHistoryTable();

			//Create filename format table
			this.CreateFileNameFormatTable();

			//Create properties auto generation table
			this.CreateAutoGenPropertiesTable();

			//Create drawing custom properties table
			this.CreateDrawingCustomPropertiesTable();
        }


		/// <summary>
		/// Merges prj's metadata into this project's cache, with names compared case-insensitively.
		/// For each source category missing here, a category row is added. Properties that do not
		/// exist here are added, and source property values that are not empty are then written.
		/// Drawing properties go through the same merge, and then picklists, project variables and
		/// tag formats are appended as new rows.
		/// </summary>
		protected void CopyProperties(Project prj)
		{
			//Copy project categories and properties
			PnPDatabase database = DataLinksManager.GetPnPDatabase();
			PnPTable tablecat = database.Tables[PROJECTCATEGORIESTABLE];
			List<ProjectProperty> existingProps;
			foreach(ProjectCategory cat in prj.GetProjectCategoryMetadata())
			{
				existingProps = new List<ProjectProperty>();
				// Finds the category row by exact name. The identifier and the literal are escaped
				// and formatted with the invariant culture, so the filter text is the same on any
				// locale.
				PnPRow[] rows = tablecat.Select(string.Format(CultureInfo.InvariantCulture, 
					"{0}={1}", 
					PnPDatabase.ToSQLIdentifier(CATEGORYNAME), 
					PnPDatabase.ToSQLLiteral(cat.Name)));
				// For a new category existingProps stays empty, so every source property in it is
				// added. For a category that already exists, the properties already defined here
				// are loaded so duplicates can be skipped.
				if(rows == null || rows.Length == 0)
				{
					PnPRow newrow = tablecat.NewRow();
					newrow[CATEGORYNAME] = cat.Name;
					newrow[DISPLAYNAME] = cat.DisplayName;
					tablecat.Rows.Add(newrow);
				}
				else
				{
					existingProps = GetProjectPropertyMetadata(cat.Name);
                }
				foreach(ProjectProperty prop in prj.GetProjectPropertyMetadata(cat.Name))
				{
					bool skip = false;
					foreach(ProjectProperty eprop in existingProps)
					{
						if(string.Compare(prop.Name, eprop.Name, true) == 0)
						{
							skip = true;
							break;
						}
					}
					if(!skip)
					{
						AddProjectProperty(prop);
					}
					string val;
					// The source value is copied even when the property already existed here, so
					// source values overwrite target values whenever the source value is not
					// empty.
					if(prj.GetPropertyValue(CategoryType.eProject, cat.Name, prop.Name, out val))
					{
						if(!string.IsNullOrEmpty(val))
						{
							SetProjectPropertyValueV1(prop, val);
						}
					}

				}
			}

			// The drawing list is taken once, before any drawing property is added, and reused for
			// every new property below.
			List<PnPProjectDrawing> drawings = GetPnPDrawingFiles();


			//Copy drawing categories and properties
			PnPTable tableDwgProp = database.Tables[DRAWINGCATEGORIESTABLE];
			
			foreach(DrawingCategory cat in prj.GetDrawingCategoryMetadata())
			{
				List<DrawingProperty> existingDwgProps = new List<DrawingProperty>();
				PnPRow[] rows = tableDwgProp.Select(string.Format(CultureInfo.InvariantCulture, 
					"{0}={1}", 
					PnPDatabase.ToSQLIdentifier(CATEGORYNAME), 
					PnPDatabase.ToSQLLiteral(cat.Name)));
				if(rows == null || rows.Length == 0)
				{
					PnPRow newrow = tableDwgProp.NewRow();
					newrow[CATEGORYNAME] = cat.Name;
					newrow[DISPLAYNAME] = cat.DisplayName;
					tableDwgProp.Rows.Add(newrow);
				}
				// Unlike the project branch, existing drawing properties are loaded for every
				// category, including one that was just inserted, which has no properties yet.
				existingDwgProps = GetDrawingPropertyMetadata(cat.Name);
				
				foreach(DrawingProperty prop in prj.GetDrawingPropertyMetadata(cat.Name))
				{
					bool skip = false;
					foreach(DrawingProperty dwgprop in existingDwgProps)
					{
						if(string.Compare(prop.Name, dwgprop.Name, true) == 0)
						{
							skip = true;
							break;
						}	
					}
					if(!skip)
					{
						// For a newly added drawing property, each drawing already in this project
						// is read through GetDrawingPropertyValue and written back through
						// SetDrawingPropertyValue whenever that value is not empty.
						AddDrawingProperty(prop);
						//Now also add column to existing drawings
						foreach(PnPProjectDrawing dwg in drawings)
						{
							string val;
							if(GetDrawingPropertyValue(dwg.Guid, cat.Name, prop.Name, out val))
							{
								if(!string.IsNullOrEmpty(val))
								{
									SetDrawingPropertyValue(dwg.Guid, cat.Name, prop.Name, val);
								}
							}
						}
					}
					else  //The property is in new project as well as the old project, the old display name is to be used
					{
						UpdateDrawingProperty(prop);
					}

				}
			}

            // From here on, database refers to the source project prj. The unqualified
            // DataLinksManager calls still refer to this project, so the "new*" tables are read
            // from prj and the "old*" tables are written in this project.
            database = prj.DataLinksManager.GetPnPDatabase();
            #region copy picklist values
            {
                PnPTable newTablePickList = database.Tables[PICKLISTTABLE];
                {
                    PnPTable newTablePickListValues = database.Tables[PICKLISTVALUESTABLE];
                    PnPTable oldTablePickList = DataLinksManager.GetPnPDatabase().Tables[PICKLISTTABLE];
                    {
                        PnPTable oldTablePickListValues = DataLinksManager.GetPnPDatabase().Tables[PICKLISTVALUESTABLE];
                        {
                            //go through all the picklist parm defs used
                            Dictionary<int, int> oldPickListIDToNewPickListIDMapping = new Dictionary<int, int>();
                            // A source cache without the read-only column gets false written for
                            // that flag.
                            bool hasReadOnlyColumn = newTablePickList.Columns.Contains(PICKLIST_ISREADONLY_COLUMN);

                            foreach (PnPRow oldrow in newTablePickList.Select())
                            {
                                // Each source picklist becomes a new row here with a freshly
                                // generated RowId. The map records sourceRowId -> newRowId, so
                                // value rows can be pointed at the right picklist. For example,
                                // source picklist 7 added here as row 42 gives the entry 7 -> 42.
                                PnPRow newrow = oldTablePickList.NewRow();
                                newrow[PICKLISTNAMECOLUMN] = oldrow[PICKLISTNAMECOLUMN];
                                newrow[PICKLISTTYPECOLUMN] = oldrow[PICKLISTTYPECOLUMN];
                                newrow[PICKLISTDISPLAYNAMECOLUMN] = oldrow[PICKLISTDISPLAYNAMECOLUMN];
                                newrow[PICKLIST_ISREADONLY_COLUMN] = hasReadOnlyColumn ? oldrow[PICKLIST_ISREADONLY_COLUMN] : false;
                                //This will generate new rowid
                                oldTablePickList.Rows.Add(newrow);
                                oldPickListIDToNewPickListIDMapping[(int)oldrow.RowId] = (int)newrow.RowId;
                            }

                            foreach (PnPRow oldrow in newTablePickListValues.Select())
                            {
                                // A value row whose picklist id has no entry in the map is not
                                // copied. A value row that is copied takes the new id; with the
                                // example above, a value referring to 7 is stored with 42.
                                int oldpickListID = Convert.ToInt32(oldrow[PICKLISTIDCOLUMN]);
                                int newpickListID = -1;
                                if(oldPickListIDToNewPickListIDMapping.TryGetValue(oldpickListID, out newpickListID))
                                {
                                    PnPRow newrow = oldTablePickListValues.NewRow();
                                    newrow[PICKLISTVALUEDESCRIPTIONCOLUMN] = oldrow[PICKLISTVALUEDESCRIPTIONCOLUMN];
                                    newrow[PICKLISTVALUECOLUMN] = oldrow[PICKLISTVALUECOLUMN];
                                    newrow[PICKLISTIDCOLUMN] = newpickListID;
                                    oldTablePickListValues.Rows.Add(newrow);
                                }
                            }

                        }
                    }
                }

            }
            #endregion

			
			
			#region copy project variables
			{
				// Project variables are copied only if the source cache has the table. Every
				// source row is appended as a new row here, with no check against names that
				// already exist.
				PnPTables tables = prj.DataLinksManager.GetPnPDatabase().Tables;
				if(tables.Contains(PROJECTVARIABLESTABLE))
				{
					PnPTable newTable = tables[PROJECTVARIABLESTABLE];
					PnPTable oldTable = DataLinksManager.GetPnPDatabase().Tables[PROJECTVARIABLESTABLE];
					foreach(PnPRow newrow in newTable.Select())
					{
						PnPRow oldrow = oldTable.NewRow();
						oldrow[PROJECTVARIABLESNAMECOLUMN] = newrow[PROJECTVARIABLESNAMECOLUMN];
						oldrow[PROJECTVARIABLESVALUECOLUMN] = newrow[PROJECTVARIABLESVALUECOLUMN];
						oldTable.Rows.Add(oldrow);
					}
				}
			}
			#endregion
			#region copy tag formats
			{
				// Tag formats follow the same rule: copied only when the source table exists, and
				// appended row by row with name, value and class name.
				PnPTables tables = prj.DataLinksManager.GetPnPDatabase().Tables;
				if(tables.Contains(TAGFORMATSTABLE))
				{
					PnPTable newTable = tables[TAGFORMATSTABLE];
					PnPTable oldTable = DataLinksManager.GetPnPDatabase().Tables[TAGFORMATSTABLE];
					foreach(PnPRow newrow in newTable.Select())
					{
						PnPRow oldrow = oldTable.NewRow();
						oldrow[TAGFORMATSNAMECOLUMN] = newrow[TAGFORMATSNAMECOLUMN];
						oldrow[TAGFORMATSVALUECOLUMN] = newrow[TAGFORMATSVALUECOLUMN];
						oldrow[TAGFORMATSCLASSNAMECOLUMN] = newrow[TAGFORMATSCLASSNAMECOLUMN];
						oldTable.Rows.Add(oldrow);
					}
				}
			}
			#endregion
        }


		/// <summary>
		/// Recreates each tag registry from tmpProj in this project and enlists the same key/value
		/// column pairs in it. A registry whose creation or enlisting throws is silently passed
		/// over, and the loop moves on to the next name. Changes are accepted once after all
		/// registries are processed, and then InitializeTagRegistry reloads this project's tag
		/// registry state.
		/// </summary>
		internal void CopyTagRegistryDefinitions(Project  tmpProj)
		{
			CheckInitialized();
			DataLinksManager oldDLM = tmpProj.DataLinksManager;
			DataLinksManager newDLM = this.DataLinksManager;
			foreach(string name in oldDLM.TagRegistryNames)
			{
				try
				{
					newDLM.CreateTagRegistry(name);
					//enlist all columns 
					foreach(KeyValuePair<string, string> pair in
						oldDLM.GetTagEnlistedColumns(name))
					{
						newDLM.EnlistColumnInTagRegistry(name, pair.Key, pair.Value);
					}
				}
				catch
				{
				}
			}
			newDLM.AcceptChanges();
			InitializeTagRegistry();
		}
		#endregion
		
		#region Drawing History Routines
		/// <summary>
		/// Create drawing history status elements
		/// </summary>
		public void CreateHistoryStatus()
		{
			// Returns early when the DrawingHistoryStatus element already exists, so the status
			// list is added at most once per document.
			if(DocumentElement.SelectSingleNode("DrawingHistoryStatus")!=null) return;
			string[] StatusArray = {"<Unassigned>","In progress","For review","Revision 1","Revision 2","Revision 3","Revision 4","Final","Archive"};
			XmlNode statusNode = CreateElement("DrawingHistoryStatus");
			DocumentElement.AppendChild(statusNode);
			// One StatusItem child is appended for each of the nine fixed status strings, kept in
			// array order.
			for(int i=0; i<StatusArray.Length; i++)
			{
				XmlNode node = CreateElement("StatusItem");
				node.InnerText = StatusArray[i];
				statusNode.AppendChild(node);
			}
		}		
		#endregion

        #region drawing property management APIs


        /// <summary>
        /// Translates a cat.prop pair to its corresponding table colum name
        /// </summary>
        /// <param name="cat"></param>
        /// <param name="prop"></param>
        /// <returns></returns>
        string DrawingPropertyNameToTableName(string cat, string prop)
        {
            // Maps a category and property pair to a column name. In the General category the
            // XMLDWGTITLE property maps to TITLECOLUMN and any other property keeps its own name;
            // every other category gives cat + "_" + prop. For example, ("General","Author") gives
            // "Author" and ("Proc","Line") gives "Proc_Line".
            string colname;
            if (string.Compare(GENERALCATEGORY, cat, true) == 0)
            {
                //special mapping
                if (PnPDatabase.CompareIdentifiers(prop, XMLDWGTITLE) == 0)
                {
                    colname = TITLECOLUMN;
                }
                else
                {
                    //This is to support old drawing databases
                    //General category is the default category,
                    // it might just store columns that aren't associated with
                    //a list of drawing properties, in other words the drawings
                    // property listing might not list all the columns in General Category
                    colname = prop;
                }
            }
            else
            {
                colname = cat + "_" + prop;
            }
            return colname;
        }


        /// <summary>
        /// Creates column for cat.prop drawing property
        /// </summary>
        /// <param name="cat"></param>
        /// <param name="prop"></param>
        /// <returns></returns>
        string MakeColumnNameFromDrawingPropertyName(string cat, string prop)
        {
            // Produces a column name that is unique in the drawings table. If there is no database
            // or no drawings table, the unmodified mapped name is returned without truncation or
            // deduplication.
            string colname = DrawingPropertyNameToTableName(cat,prop);
            PnPDatabase database = DataLinksManager.GetPnPDatabase();
            if (database != null && database.Tables.Contains(DRAWINGSTABLE))
            {
                PnPTable drawsTable = database.Tables[DRAWINGSTABLE];
                //make sure column has valid max length
                if (colname.Length > PnPDatabase.MaxColumnNameLength)
                {
                    // The base name is cut to MaxColumnNameLength before the uniqueness loop runs.
                    colname = colname.Substring(0, PnPDatabase.MaxColumnNameLength);
                }

                // Each collision appends the current counter to the name built so far, so the
                // suffixes pile up. For example, if "Area" and "Area1" exist, the loop gives
                // "Area1" and then "Area12". When the appended digits would pass the maximum
                // length, the name is cut first so that name plus digits fits exactly.
                int sup = 1;
                while (drawsTable.Columns.Contains(colname) == true)
                {
                    //Expand column name
                    //column name is too long, cut it down
                    if (colname.Length + sup.ToString().Length > PnPDatabase.MaxColumnNameLength)
                    {
                        colname = colname.Substring
                            (0, PnPDatabase.MaxColumnNameLength - sup.ToString().Length);
                    }

                    colname = colname + sup.ToString();
                    sup++;
                }

            }
            return colname;
        }

        public void enableDWGPropertyCache()
        {
            // Turns the lookup cache on with a new empty dictionary, which replaces and drops any
            // mappings cached earlier.
            m_dwgPropertyMapping = new Dictionary<string, string>();
        }

        public void disableDWGPropertyCache()
        {
            // With the cache null, FindColumnNameByDrawingPropertyName scans the table columns on
            // every call and stores nothing.
            if (m_dwgPropertyMapping != null)
            {
                m_dwgPropertyMapping.Clear();
            }
            m_dwgPropertyMapping = null;

        }

        /// <summary>
        /// Derive column name from the name of the dwg property
        /// </summary>
        /// <param name="cat"></param>
        /// <param name="prop"></param>
        /// <returns></returns>
        string FindColumnNameByDrawingPropertyName(string cat, string prop)
        {
            // The cache key joins category and property with a NUL character. The dictionary uses
            // the default ordinal comparer, so pairs that differ only in letter case get separate
            // entries, even though the column search below ignores case.
            string key = string.Format("{0}\0{1}",cat,prop);
            string colname = string.Empty;
            if (m_dwgPropertyMapping != null)
            {
                // Cache hits return at once, including names cached from the fallback rule below.
                // A cached name can therefore go stale until Update or Remove clears the cache.
                if (m_dwgPropertyMapping.TryGetValue(key, out colname))
                {
                    return colname;
                }
            }
            PnPDatabase database = DataLinksManager.GetPnPDatabase();
            if (database != null && database.Tables.Contains(DRAWINGSTABLE))
            {
                PnPTable drawsTable = database.Tables[DRAWINGSTABLE];
                // A linear scan over all columns that picks the first one whose DrawingCategory
                // and DrawingProperty attributes match, ignoring case. Add cannot hit a duplicate
                // key here, because it is only reached after TryGetValue missed.
                foreach (PnPColumn col in drawsTable.Columns)
                {
                    string db_cat = drawsTable.GetColumnAttribute(col.Name, "DrawingCategory");
                    string db_prop = drawsTable.GetColumnAttribute(col.Name, "DrawingProperty");
                    if (string.Compare(cat, db_cat, true) == 0 && string.Compare(prop, db_prop, true) == 0)
                    {
                        colname = col.Name;
                        if (m_dwgPropertyMapping != null)
                        {
                            m_dwgPropertyMapping.Add(key, colname);
                        }
                        return colname;
                    }
                }
            }
            //for backward compatibility with project version that does not have attributes yet
            if (string.Compare(GENERALCATEGORY, cat, true) == 0)
            {
                //special mapping
                if (PnPDatabase.CompareIdentifiers(prop, XMLDWGTITLE) == 0)
                {
                    colname = TITLECOLUMN;
                }
                else
                {
                    colname = prop;
                }
            }
            else
            {
                colname = cat + "_" + prop;
            }

            if (m_dwgPropertyMapping != null)
            {
                m_dwgPropertyMapping.Add(key, colname);
            }
            return colname;
        }

        /// <summary>
        /// Rebuilds a DrawingProperty from a drawings-table column, or returns null for a column
        /// that is not a user property. It reads the category and property from the column
        /// attributes first. When both are empty, it falls back to matching the column name against
        /// the known category names.
        /// </summary>
        DrawingProperty TableColumnToDrawingProperty(PnPColumn col)
        {
            string cat = string.Empty, prop = string.Empty;
            //For new build, we don't really need to use this since the attributes are populated.
            //For backward compat we will keep these heuristics.
            if (col.Table != null)
            {
                cat = col.Table.GetColumnAttribute(col.Name, "DrawingCategory");
                prop = col.Table.GetColumnAttribute(col.Name, "DrawingProperty");
            }
            if (string.IsNullOrEmpty(cat) == true && string.IsNullOrEmpty(prop) == true)
            {
                string colName = col.Name;
                //Check each available category, if it is the first part of
                // the column name, then we will assume the rest of the column name
                //is the prop
                foreach (DrawingCategory testCat in GetDrawingCategoryMetadata())
                {
                    cat = string.Empty;
                    prop = string.Empty;
                    // A category matches when its name occurs in the column name (ignoring case),
                    // is shorter than it, and the character right after the category name's length
                    // is '_'. For example, with category "Proc", column "Proc_Line" gives cat
                    // "Proc" and prop "Line". The first matching category wins.
                    if (colName.IndexOf(testCat.Name, StringComparison.InvariantCultureIgnoreCase) >= 0 &&
                        testCat.Name.Length < colName.Length                         &&
                        colName[testCat.Name.Length] == '_')
                    {
                        //this is it.
                        //first part is the category
                        cat = testCat.Name;
                        //rest of it is the prop
                        prop = colName.Substring(testCat.Name.Length + 1);
                        break;
                    }
                }
            }
            if (string.IsNullOrEmpty(cat))
            {
                //no category, so we will assume this is a general
                if (s_GenaralDwgProperties == null)
                {
                    // A column with no category is treated as a General property only if its name
                    // is one of these five, compared ignoring case; any other name returns null.
                    // The static set is built on first use and shared across all instances.
                    s_GenaralDwgProperties = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
                    s_GenaralDwgProperties.Add("PnID", false);
                    s_GenaralDwgProperties.Add(TITLECOLUMN, false);
                    s_GenaralDwgProperties.Add("Area", false);
                    s_GenaralDwgProperties.Add("Author", false);
                    s_GenaralDwgProperties.Add("Description", false);
                }
                if (s_GenaralDwgProperties.ContainsKey(col.Name) == false)
                {
                    //It might be the System Dwg property skip it
                    return null;
                }
                cat = GENERALCATEGORY;
                prop = col.Name;
                // The stored title column is reported under the XMLDWGTITLE property name,
                // reversing the mapping used when the column name is built.
                if (PnPDatabase.CompareIdentifiers(prop, TITLECOLUMN) == 0)
                {
                    prop = XMLDWGTITLE;
                }
            }
            else
            {
                //We've got a category, let's see if this is a system column
                if (s_SystemDwgColumns == null)
                {
                    // Columns with a category whose property name is in this static set, compared
                    // ignoring case, are excluded by returning null.
                    s_SystemDwgColumns = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
                    //the following columns are skipped
                    //cloud, vault part of the product
                    s_SystemDwgColumns.Add("CloudMasterId", false);
                    s_SystemDwgColumns.Add("CloudSequenceId", false);
                    s_SystemDwgColumns.Add("CloudCheckedOut", false);
                    s_SystemDwgColumns.Add("VaultFileMasterId", false);
                    s_SystemDwgColumns.Add("VaultFileId", false);
                    s_SystemDwgColumns.Add("VaultSyncId", false);
                    s_SystemDwgColumns.Add("VaultCheckedOut", false);
                    s_SystemDwgColumns.Add("VaultCloaked", false);
                }
                if (s_SystemDwgColumns.ContainsKey(prop) == true)
                {
                    //It might be the System Dwg property skip it
                    return null;
                }
            }
            DrawingProperty dwgprop = new DrawingProperty();
            dwgprop.Name = prop;
            dwgprop.Category = cat;
            dwgprop.Description = "";
            //Now try get the localized string
            string localizedPropertyName = string.Empty;
            // Display name precedence: a localized string for the category and property from the
            // project's string table, then the column's display-name attribute, then the property
            // name itself. An empty localized string counts as not found.
            if (
                m_OwnerPlantProject.GetStringTableReader().FindLocalizedString(
                AppStringTableReader.StringTableType.Drawing,
                cat,
                prop,
                out localizedPropertyName) == true
                &&
                string.IsNullOrEmpty(localizedPropertyName) == false
                )
            {
                //we have a display name
                dwgprop.DisplayName = localizedPropertyName;
            }
            //Now try to see if the table has the proper values or use defaults
            if (col.Table != null)
            {
                if (string.IsNullOrEmpty(dwgprop.DisplayName) == true)
                {
                    //take overridden version of this column.
                    dwgprop.DisplayName = col.Table.GetColumnAttribute(col.Name, PnPDatabase.DisplayNameAttribute);
                }
                // The description comes from the column attribute whenever the column has a table,
                // replacing the empty default set above.
                dwgprop.Description = col.Table.GetColumnAttribute(col.Name, "Description");
            }
            if (string.IsNullOrEmpty(dwgprop.DisplayName) == true)
            {
                //do the final aggressive defaulting
                dwgprop.DisplayName = prop;
            }
            return dwgprop;
        }
        #region Methods for Drawing Property Adding/Deleting/Updating

        /// <summary>
        /// Adds a 255-character string column for the property and tags it with category, property,
        /// display name and description attributes. The tags let
        /// FindColumnNameByDrawingPropertyName locate the column even when its name was truncated
        /// or given a number suffix. Returns true only when a column was created. Any exception,
        /// including from CheckInitialized or CheckProjectTable, is swallowed and gives false.
        /// </summary>
        public bool AddDrawingProperty(DrawingProperty dwgprop)
        {
            try
            {
                CheckInitialized();
                PnPDatabase database = DataLinksManager.GetPnPDatabase();
                CheckProjectTable(database, DRAWINGSTABLE);
                PnPTable table = database.Tables[DRAWINGSTABLE];
                PnPColumn newcol = null;
                string colname = MakeColumnNameFromDrawingPropertyName(dwgprop.Category, dwgprop.Name);
                if (table.Columns.Contains(colname) == false)
                {
                    newcol = new PnPColumn(colname, typeof(string), 255);
                    table.Columns.Add(newcol);
                    table.SetColumnAttribute(newcol.Name, "DrawingCategory", dwgprop.Category);
                    table.SetColumnAttribute(newcol.Name, "DrawingProperty", dwgprop.Name);
                    table.SetColumnAttribute(newcol.Name, PnPDatabase.DisplayNameAttribute, dwgprop.DisplayName);
                    table.SetColumnAttribute(newcol.Name, "Description", dwgprop.Description);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Changes only the display-name and description attributes of the property's existing
        /// column; its category and property tags and its name stay the same. Returns false if no
        /// column matches or if any step throws.
        /// </summary>
        public bool UpdateDrawingProperty(DrawingProperty dwgprop)
        {
            try
            {
                CheckInitialized();
                PnPDatabase database = DataLinksManager.GetPnPDatabase();
                CheckProjectTable(database, DRAWINGSTABLE);
                PnPTable table = database.Tables[DRAWINGSTABLE];
                PnPColumn newcol = null;
                string colname = FindColumnNameByDrawingPropertyName(dwgprop.Category, dwgprop.Name);
                if (table.Columns.Contains(colname) == true)
                {
                    // The mapping cache is emptied on a successful match so later lookups rescan
                    // the table.
                    if (m_dwgPropertyMapping != null)
                    {
                        m_dwgPropertyMapping.Clear(); //reset
                    }
                    newcol = table.Columns[colname];
                    table.SetColumnAttribute(newcol.Name, PnPDatabase.DisplayNameAttribute, dwgprop.DisplayName);
                    table.SetColumnAttribute(newcol.Name, "Description", dwgprop.Description);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Drops the property's column and all its stored values. The cache is cleared first so a
        /// mapping to the removed column is not returned later. Returns false when no column
        /// matches or on any exception.
        /// </summary>
        public bool RemoveDrawingProperty(DrawingProperty dwgprop)
        {
            try
            {
                CheckInitialized();
                PnPDatabase database = DataLinksManager.GetPnPDatabase();
                CheckProjectTable(database, DRAWINGSTABLE);
                PnPTable table = database.Tables[DRAWINGSTABLE];
                string colname = FindColumnNameByDrawingPropertyName(dwgprop.Category, dwgprop.Name);
                if (table.Columns.Contains(colname) == true)
                {
                    if (m_dwgPropertyMapping != null)
                    {
                        m_dwgPropertyMapping.Clear(); //reset
                    }
                    table.Columns.Remove(colname);
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;         
        }

        #endregion

        #endregion

        #region interop grouper for clr version 1.2


        /// <summary>
        /// Reading the version has a side effect. If the document has no ProjectVersion element,
        /// one is appended holding PnPProjectMigrationHelper.VERSION_0 and that value is returned,
        /// so later reads find the element.
        /// </summary>
        public string Version
        {
            get
            {
                XmlNode versionNode = DocumentElement.SelectSingleNode("ProjectVersion");
                if (versionNode == null)
                {
                    versionNode = CreateElement("ProjectVersion");
                    versionNode.InnerText = PnPProjectMigrationHelper.VERSION_0;
                    DocumentElement.AppendChild(versionNode);
                }
                return versionNode.InnerText;
            }
        }
        #endregion

    }
}
