using System;
using System.Xml;
using System.Collections.Generic;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// Project manages PnP work project of AutoCAD Plant 3D.
    /// </summary>
    public abstract partial class Project : XmlDocument
    {
        /// <summary>
        /// Returns a collection of Tag Formats for the current project.
        /// </summary>
        /// <returns></returns>
        public virtual Dictionary<string, Tuple<string, string>> GetAllTagFormats()
        {
            // Names are keyed case-insensitively. Rows whose names differ only in case collapse to
            // one entry, and the last row read wins.
            Dictionary<string, Tuple<string, string>> tagFormats = new Dictionary<string, Tuple<string, string>>(StringComparer.CurrentCultureIgnoreCase);

            CheckInitialized();
            PnPDatabase db = m_dataLinkManager.GetPnPDatabase();
            // A missing database gives an empty collection instead of an exception.
            if (db == null)
                return tagFormats;

            CheckProjectTable(db, TAGFORMATSTABLE);

            foreach (PnPRow row in db.Tables[TAGFORMATSTABLE].Select())
                tagFormats[row[TAGFORMATSNAMECOLUMN].ToString()] = new Tuple<string, string>(row[TAGFORMATSCLASSNAMECOLUMN].ToString(), row[TAGFORMATSVALUECOLUMN].ToString());

            return tagFormats;
        }

        /// <summary>
        /// Tries to remove a tag format from the database.
        /// </summary>
        /// <param name="tagFormatName"></param>
        /// <param name="bCommit">true is commited; otherwise not commited.</param>
        /// <returns></returns>
        public bool DeleteTagFormat(string tagFormatName, bool bCommit)
        {
            // The row id is added to the list before Delete, because AcceptChanges needs the ids
            // of the rows it should commit.
            PnPRow row = GetTagFormatRow(tagFormatName);
            PnPRowIdArray rowIds = new PnPRowIdArray();

            if (row == null)
                return false;

            rowIds.AddLast(row.RowId);
            row.Delete();

            // Without commit, the deletion stays pending in the database. The cache is still
            // cleared, so the next read reloads from the pending state.
            if (bCommit)
            {
                DataLinksManager db_role_manager = m_dataLinkManager;
                PnPDatabase ProjectDB = db_role_manager.GetPnPDatabase();
                ProjectDB.AcceptChanges(rowIds);
            }

            ClearTagFormatCache(); // force reload
            return true;
        }

        //*** PnP Tag Format Methods ***

        internal PnPRow GetTagFormatRow(string strName)
        {
            CheckInitialized();
            PnPDatabase db = m_dataLinkManager.GetPnPDatabase();
            CheckProjectTable(db, TAGFORMATSTABLE);

            // The name goes through ToSQLLiteral and the column through ToSQLIdentifier before
            // being put into the filter text. Only the first match is returned, and null means
            // none.
            PnPRow[] rows = db.Tables[TAGFORMATSTABLE].Select(string.Format("{0}={1}", PnPDatabase.ToSQLIdentifier(TAGFORMATSNAMECOLUMN), PnPDatabase.ToSQLLiteral(strName)));
            PnPRow row = null;

            if (rows != null && rows.Length > 0)
                row = rows[0];
            return row;
        }

        /// <summary>
        /// This method reads metadata of all project categories.
        /// </summary>
        /// <returns>The collection of project property categories of the builtin project database table.</returns>
        public List<ProjectCategory> GetProjectCategoryMetadata()
        {
            CheckInitialized();
            List<ProjectCategory> projcat = new List<ProjectCategory>();
            try
            {
                // Errors are reported through FireErrorOccurred. The caller then gets the
                // categories read so far, which may be an empty list.
                var db = CacheDatabase;
                //
                // Make sure the project database in CachedProjDb contains project database tables
                //
                CheckProjectTable(db, PROJECTCATEGORIESTABLE);
                //
                // Loop through all rows in the ProjectPropertyCategory table.
                //
                foreach (PnPRow row in db.Tables[PROJECTCATEGORIESTABLE].Select())
                {
                    // The cast assumes CATEGORYNAME is never DBNull. A null cell throws and stops
                    // the list at that row.
                    string catname = (string)row[CATEGORYNAME];
                    // Get an optional localized category name 
                    string localizedCatName = string.Empty;
                    // The localized name is used when it is found and not empty. Otherwise the
                    // DISPLAYNAME column is used.
                    m_OwnerPlantProject.GetStringTableReader().FindLocalizedString(Common.AppStringTableReader.StringTableType.ProjectProperty, catname, ref localizedCatName);
                    // Create a ProjectCategory object for each row
                    var newcat = new ProjectCategory(catname, string.IsNullOrEmpty(localizedCatName) ? (string)row[DISPLAYNAME] : localizedCatName);
                    // Make the new ProjectCategory the next item in the project prperty category collection to return
                    projcat.Add(newcat);
                }
            }
            catch (Exception ex)
            {
                var ev = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(ev);
            }
            return projcat;
        }

        /// <summary>
        /// This function indicates if there are any project categories.
        /// </summary>
        /// <returns>True if there are any project categories defined. Otherwise, false is returned.</returns>
        public bool HasProjectCategories()
        {
            // It suffices to retrieve all project categories, see if there are any
            return GetProjectCategoryMetadata().Count > 0;
        }

        /// <summary>
        /// Indicates whether a project category name already exists in the project category database.
        /// </summary>
        /// <param name="catname">A string of project category name.</param>
        /// <returns>True if catname matches an existing project category; otherwise, false is returned.</returns>
        public bool ProjectCategoryExists(string catname)
        {
            // Retrieve all project categories, and compare their name with catname, wheter there is a match.
            var catlist = GetProjectCategoryMetadata();
            foreach (var cat in catlist)
            {
                if (string.Compare(cat.Name, catname, true) == 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Adds a project category to project categories table.
        /// </summary>
        /// <param name="cat">A category object represents the project category to add.</param>
        /// <returns>True if the project category is successfully added; Otherwise, false is returned.</returns>
        public bool AddProjectCategory(ProjectCategory cat)
        {
            try
            {
                CheckInitialized();
                var db = CacheDatabase;
                // Make sure the AcPnPCacheProjects.pnpdm has the built-in ProjectPropertyCategory table
                CheckProjectTable(db, PROJECTCATEGORIESTABLE);
                // If the table is still missing after the check, nothing is added, yet the method
                // returns true.
                if (db != null && db.Tables.Contains(PROJECTCATEGORIESTABLE))
                {
                    // Retrive the Project Property Category table
                    var projcatTable = db.Tables[PROJECTCATEGORIESTABLE];
                    // Make a new row, and fill in the project property category name and its DISPLAYNAME
                    var newRow = projcatTable.NewRow();
                    newRow[CATEGORYNAME] = cat.Name;
                    newRow[DISPLAYNAME] = cat.DisplayName;
                    // Make the new row in the project property category table
                    // This row will be accepted or rollbacked upon a call to project.commit or project.undo
                    projcatTable.Rows.Add(newRow);
                }
                return true;
            }
            catch (Exception ex)
            {
                var ev = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(ev);
            }
            return false;
        }

        /// <summary>
        /// Removes a project category from project categories table.
        /// </summary>
        /// <param name="cat">A category object represents the project category to remove.</param>
        /// <returns>True if the project category is successfully removed; Otherwise, false is returned.</returns>
        public bool RemoveProjectCategory(ProjectCategory cat)
        {
            try
            {
                CheckInitialized();
                var db = CacheDatabase;
                // Make sure the project database in CachedProjDb contains project database tables
                CheckProjectTable(db, PROJECTCATEGORIESTABLE);
                // Remove all project properties for the project category first
                foreach (var prop in GetProjectPropertyMetadata(cat.Name))
                {
                    RemoveProjectProperty(prop);
                }
                // Find all project property category named cat.Name
                // catrows is a collection of 0 or 1 row
                var catrows = db.Tables[PROJECTCATEGORIESTABLE].Select(string.Format("{0}={1}", PnPDatabase.ToSQLIdentifier(CATEGORYNAME), PnPDatabase.ToSQLLiteral(cat.Name)));
                foreach (var row in catrows)
                {
                    // This each row will be accepted or rollbacked upon a call to project.commit or project.undo
                    row.Delete();
                }
                return true;
            }
            catch (Exception ex)
            {
                var ev = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(ev);
            }
            return false;
        }

        /// <summary>
        /// This function updates the metadata of an existing project property category. Only
        /// DisplayName metadata element is updated.
        /// </summary>
        /// <param name="cat">The new category metadata information</param>
        /// <returns>A boolean indicating success (true) or failure (false).</returns>
        public bool UpdateProjectCategory(ProjectCategory cat)
        {
            try
            {
                CheckInitialized();
                var db = CacheDatabase;
                // Make sure the project database in CachedProjDB contains project database tables
                CheckProjectTable(db, PROJECTCATEGORIESTABLE);
                // Find all rows with a category name of cat.Name
                // catrows is a colleciton of 0 or 1 row
                var catrows = db.Tables[PROJECTCATEGORIESTABLE].Select(string.Format("{0}={1}", PnPDatabase.ToSQLIdentifier(CATEGORYNAME), PnPDatabase.ToSQLLiteral(cat.Name)));
                foreach (var row in catrows)
                {
                    // Update each row with new display name
                    row.BeginEdit();
                    row[DISPLAYNAME] = cat.DisplayName;
                    row.EndEdit();
                }
                return true;
            }
            catch (Exception ex)
            {
                var ev = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(ev);
            }
            return false;
        }

        /// <summary>
        /// A function to see whether the given project property exists in current project.
        /// </summary>
        /// <param name="prop">ProjectProperty object to check.</param>
        /// <returns>True if the project property exists. Otherwise, false is returned.</returns>
        public bool IsProjectPropertyExist(ProjectProperty prop)
        {
            return GetProjectPropertyMetadata(prop.Category, prop.Name) != null;
        }

        /// <summary>
        /// This function removes the project property tuple denoted by its category name and
        /// project property name from the built-in project properties database table PnPProject.
        /// </summary>
        /// <param name="prop">ProjectProperty object to remove from project database table.</param>
        /// <returns>A boolean indicating the function succeeded (true) or failed (false)</returns>
        public bool RemoveProjectProperty(ProjectProperty prop)
        {
            try
            {
                CheckInitialized();
                var db = DataLinksManager.GetPnPDatabase();
                // Make sure the project database in CachedProjDb has built-in project database tables 
                CheckProjectTable(db, PROJECTTABLE);
                var projectTable = db.Tables[PROJECTTABLE];
                string colname = FindColumnNameByProjectPropertyName(prop.Category, prop.Name);
                // Removing a column drops the property's values for every row of the project
                // table. An unknown property returns false.
                if (projectTable.Columns.Contains(colname))
                {
                    projectTable.Columns.Remove(colname);
                    return true;
                }
            }
            catch (Exception ex)
            {
                var ev = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(ev);
            }
            return false;
        }

        /// <summary>
        /// This function adds a project property in the build-in database table for a project.
        /// </summary>
        /// <param name="prjprop">The ProjectProperty metadata representing the project property to add</param>
        /// <returns>A boolean indicating the function succeeded (true) or failed (false)</returns>
        public bool AddProjectProperty(ProjectProperty prjprop)
        {
            try
            {
                CheckInitialized();
                var db = DataLinksManager.GetPnPDatabase();
                // Make sure the project database in CachedProjDB contains project database tables
                CheckProjectTable(db, PROJECTTABLE);
                var projectTable = db.Tables[PROJECTTABLE];
                PnPColumn newcol = null;
                string colname = MakeColumnNameFromProjectPropertyName(prjprop.Category, prjprop.Name);
                // An existing column is never overwritten. MakeColumnNameFromProjectPropertyName
                // already returns a free name, so this holds unless the table changes in between.
                if (!projectTable.Columns.Contains(colname))
                {
                    // Every project property is stored as a string column of the database's
                    // largest string length.
                    newcol = new PnPColumn(colname, typeof(String), PnPDatabase.MaxStringValueLength);
                    projectTable.Columns.Add(newcol);
                    // These attributes let FindColumnNameByProjectPropertyName find the column
                    // even when its name was cut or numbered.
                    projectTable.SetColumnAttribute(newcol.Name, "ProjectCategory", prjprop.Category);
                    projectTable.SetColumnAttribute(newcol.Name, "ProjectProperty", prjprop.Name);
                    projectTable.SetColumnAttribute(newcol.Name, PnPDatabase.DisplayNameAttribute, prjprop.DisplayName);
                    projectTable.SetColumnAttribute(newcol.Name, "Description", prjprop.Description);
                    return true;
                }
            }
            catch (Exception ex)
            {
                var ev = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(ev);
            }
            return false;
        }

        /// <summary>
        /// TThis function updates the metadata of an existing project property. The project property
        /// matches exsiting project property tuple by comparing and matching the category and name
        /// of both.
        /// </summary>
        /// <param name="prop">The new project property metadata information</param>
        /// <returns>A boolean indicating the function succeeded (true) or failed (false)</returns>
        public bool UpdateProjectProperty(ProjectProperty prop)
        {
            try
            {
                CheckInitialized();
                var db = DataLinksManager.GetPnPDatabase();
                // Make sure the project database in CachedProjDB contains project database tables 
                CheckProjectTable(db, PROJECTTABLE);
                var projectTable = db.Tables[PROJECTTABLE];
                string colname = FindColumnNameByProjectPropertyName(prop.Category, prop.Name);
                // Only the column attributes change. The column name stays as it was made, so
                // lookups must go through the attributes.
                if (projectTable.Columns.Contains(colname))
                {
                    // Update the ProjectCategory, ProjectProperty, DisplayName and Description column attribute for the column
                    projectTable.SetColumnAttribute(colname, "ProjectCategory", prop.Category);
                    projectTable.SetColumnAttribute(colname, "ProjectProperty", prop.Name);
                    projectTable.SetColumnAttribute(colname, PnPDatabase.DisplayNameAttribute, prop.DisplayName);
                    projectTable.SetColumnAttribute(colname, "Description", prop.Description);
                    return true;
                }
            }
            catch (Exception ex)
            {
                var ev = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(ev);
            }
            return false;
        }

        /// <summary>
        /// A function fetches metadata of all project properties within a category in project.
        /// </summary>
        /// <param name="catname">The name of the category</param>
        /// <returns>A collection of all project properties within the category</returns>
        /// <remarks>
        /// Returned don not include the value of the project property, if any exists. In
        /// order to get the value of a project property metadata, use the GetProjectPropertyValue
        /// method.
        /// </remarks>
        public List<ProjectProperty> GetProjectPropertyMetadata(string catname)
        {
            CheckInitialized();
            var db = DataLinksManager.GetPnPDatabase();
            // Make sure the project database in CachedProjDB contains project databse tables
            CheckProjectTable(db, PROJECTTABLE);
            var tab = db.Tables[PROJECTTABLE];
            var projproplist = new List<ProjectProperty>();
            foreach (PnPColumn col in tab.Columns)
            {
                ProjectProperty newprop = TableColumnToProjectProperty(col);
                // Category names are compared ignoring case. Every column in the table is turned
                // into a property, including ones without attributes.
                if (string.Compare(newprop.Category, catname, true) == 0)
                {
                    projproplist.Add(newprop);
                }
            }
            return projproplist;
        }

        /// <summary>
        /// A function fetches metadata of a project property denoted by the category and name.
        /// </summary>
        /// <param name="catname">The name of the category</param>
        /// <param name="propname">The project property name of the category</param>
        /// <returns>A project property metadata object</returns>
        public ProjectProperty GetProjectPropertyMetadata(string catname, string propname)
        {
            var list = GetProjectPropertyMetadata(catname);
            foreach (var item in list)
            {
                if (string.Compare(propname, item.Name, true) == 0)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// A function retrieves the value of a project property.
        /// </summary>
        /// <param name="prop">The project property metadata</param>
        /// <returns>The string value of the project property value</returns>
        public string GetProjectPropertyValue(ProjectProperty prop)
        {
            CheckInitialized();
            var prow = ProjectRow;
            // With no project row, every value reads as an empty string, the same as a null cell.
            if (prow == null)
                return string.Empty;
            string colname = FindColumnNameByProjectPropertyName(prop.Category, prop.Name);
            try
            {
                // An unknown column throws inside the try and is read as an empty string.
                if (!prow.IsNull(colname))
                {
                    return prow[colname].ToString();
                }
            }
            catch (Exception)
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// A function sets the value of a project property.
        /// </summary>
        /// <param name="prop">The project property metadata</param>
        /// <param name="value">The string value of the project property value</param>
        /// <returns>A boolean flag indicating success (true) or failure (false)</returns>
        public bool SetProjectPropertyValue(ProjectProperty prop, string value)
        {
            // The cached project name and description are updated before the database write. They
            // stay changed even if SetProjectPropertyValueV1 returns false.
            if (string.Compare(prop.Category, GENERALCATEGORY, true) == 0 && string.Compare(prop.Name, PROJECTNAMECOLUMN, true) == 0)
            {
                m_projName = value;
            }
            if (string.Compare(prop.Category, GENERALCATEGORY, true) == 0 && string.Compare(prop.Name, PROJECTDESCRIPTIONCOLUMN, true) == 0)
            {
                m_projDescription = value;

                // Also update the Description of the PlantProject
                if (this.OwnerPlantProject != null)
                {
                    this.OwnerPlantProject.Description = value;
                }
            }
            // Derived classes can change the storage step through this virtual call. The
            // cached-field handling above always runs first.
            return SetProjectPropertyValueV1(prop, value);
        }

        /// <summary>
        /// Sets the value of a project property given by its category name and property name.
        /// </summary>
        /// <param name="sCategoryName"></param>
        /// <param name="sPropertyName"></param>
        /// <param name="sPropertyValue"></param>
        public bool SetProjectPropertyValue(string sCategoryName, string sPropertyName, string sPropertyValue)
        {
            var prop = new ProjectProperty(sCategoryName, sPropertyName);
            return SetProjectPropertyValue(prop, sPropertyValue);
        }

        //set ProjectPropertyValue in v1 style
        protected virtual bool SetProjectPropertyValueV1(ProjectProperty prop, string value)
        {
            CheckInitialized();
            var prow = ProjectRow;
            if (prow  == null)
                return false;
            string colname = FindColumnNameByProjectPropertyName(prop.Category, prop.Name);
            try
            {
                // An unknown column throws here and the method returns false.
                object curval = prow[colname];
                // delete the value if value is null
                if (value == null)
                {
                    if (!Convert.IsDBNull(curval))
                        prow[colname] = DBNull.Value;
                }
                // set value if different.
                else if (string.Compare(value, Convert.ToString(curval)) != 0)
                    prow[colname] = value;

                return true;
            }
            catch
            {
                return false;
            }
        }

        //converts the category name and project property name to a column name in ProjectPropertyDetails
        private string ProjectPropertyNameToTableName(string cat, string prop)
        {
            string retn;
            if (string.Compare(GENERALCATEGORY, cat, true) == 0)
                retn = prop;
            else
                retn = string.Format("{0}_{1}", cat, prop);
            return retn;
        }

        //
        //converts the category name and project property name to a column name in Project table
        //
        private string MakeColumnNameFromProjectPropertyName(string cat, string prop)
        {
            // General properties map to the bare property name and others to "Category_Property".
            // This is the same rule FindColumnNameByProjectPropertyName falls back to.
            string colname = ProjectPropertyNameToTableName(cat, prop);
            var db = DataLinksManager.GetPnPDatabase();
            // Make sure the project database in CachedDB has the built-in project table
            // Make sure the project database in CachedProjDB contains project database tables
            if (db != null && db.Tables.Contains(PROJECTTABLE))
            {
                var table = db.Tables[PROJECTTABLE];
                // The general name is cut to the database limit before the uniqueness loop, so two
                // long names that share a prefix end up apart only through the running number.
                if (colname.Length > PnPDatabase.MaxColumnNameLength)
                {
                    colname = colname.Substring(0, PnPDatabase.MaxColumnNameLength);
                }
                // Append a running number to diit the column name length not exceeding PnPDatabase.MaxColumnNameLength
                int n = 1;
                // A taken name gets a running number added to the name already built, not to the
                // base name. "Size" becomes "Size1", then "Size12", then "Size123" while each one
                // exists.
                while (table.Columns.Contains(colname))
                {
                    // When adding the digits would go past MaxColumnNameLength, the name is cut
                    // first so the result still fits.
                    if (colname.Length + n.ToString().Length > PnPDatabase.MaxColumnNameLength)
                    {
                        colname = colname.Substring(0, PnPDatabase.MaxColumnNameLength - n.ToString().Length);
                    }
                    colname = colname + n.ToString();
                    ++n;
                }
            }
            return colname;
        }

        //find the column name from the given category name and project property name in ProjectPropertyDetails
        private string FindColumnNameByProjectPropertyName(string cat, string prop)
        {
            // Find an existing column attributed with cat and prop inside the cache db, if any
            var db = DataLinksManager.GetPnPDatabase();
            if  (db != null && db.Tables.Contains(PROJECTTABLE))
            {
                var projectTable = db.Tables[PROJECTTABLE];
                foreach (PnPColumn col in projectTable.Columns)
                {
                    string projcat = projectTable.GetColumnAttribute(col.Name, "ProjectCategory");
                    string projprop = projectTable.GetColumnAttribute(col.Name, "ProjectProperty");
                    if (string.Compare(cat, projcat, true) == 0 && string.Compare(prop, projprop, true) == 0)
                    {
                        return col.Name;
                    }
                }
            }
           
            // With no matching column, the name is built from the naming rule. The caller then
            // checks Columns.Contains or catches the failed access.
            string retn;
            if (string.Compare(GENERALCATEGORY, cat, true) == 0)
            {
                // Return a calcuated column name if it is general, as the columns are not yet in local database cache
                retn = prop;
            }
            else
            {
                retn = string.Format("{0}_{1}", cat, prop);   
            }
            return retn;
        }

        // Convert a CachedColumn object to a ProjectProperty object
        private ProjectProperty TableColumnToProjectProperty(PnPColumn col)
        {
            string projcat = string.Empty;
            string projprop = string.Empty;
            if (col.Table != null)
            {
                projcat = col.Table.GetColumnAttribute(col.Name, "ProjectCategory");
                projprop = col.Table.GetColumnAttribute(col.Name, "ProjectProperty");
            }
  
            // A column with neither ProjectCategory nor ProjectProperty attribute gets its
            // category from its name. With a category named "Pipe", the column "Pipe_Size" becomes
            // category "Pipe" and property "Size".
            if (string.IsNullOrEmpty(projcat) && string.IsNullOrEmpty(projprop))
            {
                // non-PnP column inside Project table... determine category based on naming convention.
                string colname = col.Name;
                foreach (ProjectCategory cate in GetProjectCategoryMetadata())
                {
                    // Both values are reset on each pass, so a category that does not match leaves
                    // them empty for the check below.
                    projcat = string.Empty;
                    projprop = string.Empty;
                    // A category matches only when the character right after its length is '_'.
                    // The length check stops the index from running past the end of a column name
                    // that equals the category name.
                    if (colname.IndexOf(cate.Name, StringComparison.InvariantCultureIgnoreCase) >= 0 &&
                        cate.Name.Length < colname.Length &&
                        colname[cate.Name.Length] == '_')
                    {
                        projcat = cate.Name;
                        projprop = colname.Substring(cate.Name.Length + 1);
                        break;
                    }
                }
                // A column that matches no category falls into the general category, with the
                // whole column name as the property name.
                if (string.IsNullOrEmpty(projcat))
                {
                    projcat = GENERALCATEGORY;
                    projprop = colname;
                }
            }
            var projprop2 = new ProjectProperty();
            projprop2.Name = projprop;
            projprop2.Category = projcat;
            projprop2.Description = "";//default-- nothing
            // Retrieve localized name
            // try to lookup the localized name matching current language:
            string localizedPropName = string.Empty;
            if (m_OwnerPlantProject.GetStringTableReader().FindLocalizedString(Common.AppStringTableReader.StringTableType.ProjectPropertyRef, projprop, ref localizedPropName) && !string.IsNullOrEmpty(localizedPropName))
            {
                projprop2.DisplayName = localizedPropName;
            }

            if (col.Table != null)
            {
                if (string.IsNullOrEmpty(projprop2.DisplayName))
                {
                    projprop2.DisplayName = col.Table.GetColumnAttribute(col.Name, PnPDatabase.DisplayNameAttribute);
                }
                projprop2.Description = col.Table.GetColumnAttribute(col.Name, "Description");
            }
            if (string.IsNullOrEmpty(projprop2.DisplayName))
            {
                projprop2.DisplayName = projprop;
            }
            return projprop2;
        }

        /* Drawing Property table functions start here */
        /// <summary>
        /// This function indicates if there are any Drawing property categories.
        /// </summary>
        /// <returns>True if there are any Drawing categories defined. Otherwise, false is returned.</returns>
        public bool HasDrawingPropertyCategories
        {
            get
            {
                // A null or empty category list both count as having no drawing categories.
                var cat = GetDrawingCategoryMetadata();
                return (cat != null && cat.Count > 0);
            }
        }
        /* Returns the metadata of a drawing property denoted by its category and name */
        public DrawingProperty GetDrawingPropertyMetadata(string catname, string propname)
        {
            var list = GetDrawingPropertyMetadata(catname);
            foreach (var item in list)
            {
                if (string.Compare(propname, item.Name, true) == 0)
                    return item;
            }
            return null;
        }
        /// <summary>
        /// This method reads metadata of all Drawing categories.
        /// </summary>
        /// <returns>The collection of Drawing property categories of the builtin Drawing database table.</returns>
        public List<DrawingCategory> GetDrawingCategoryMetadata()
        {
            var cat = new List<DrawingCategory>();
            var db = m_dataLinkManager.GetPnPDatabase();
            //
            // Make sure the Drawing database in CachedProjDb contains Drawing database tables
            //
            CheckProjectTable(db, DRAWINGCATEGORIESTABLE);
            //
            // Loop through all rows in the DrawingPropertyCategory table.
            //
            foreach (PnPRow row in db.Tables[DRAWINGCATEGORIESTABLE].Select())
            {
                string catname = (string)row[CATEGORYNAME];
                // Get an optional localized category name 
                string localizedCatName = string.Empty;
                m_OwnerPlantProject.GetStringTableReader().FindLocalizedString(Common.AppStringTableReader.StringTableType.DrawingProperty, catname, ref localizedCatName);
                // Create a DrawingCategory object for each row
                var newcat = new DrawingCategory(catname, string.IsNullOrEmpty(localizedCatName) ? (string)row[DISPLAYNAME] : localizedCatName);
                // Make the new DrawingCategory the next item in the Drawing prperty category collection to return
                cat.Add(newcat);
            }
            return cat;
        }

        /// <summary>
        /// Indicates whether a Drawing category name already exists in the Drawing category database.
        /// </summary>
        /// <param name="catname">A string of Drawing category name.</param>
        /// <returns>True if catname matches an existing Drawing category; otherwise, false is returned.</returns>
        public bool DrawingCategoryExists(string catname)
        {
            // Retrieve all Drawing categories, and compare their name with catname, wheter there is a match.
            var catlist = GetDrawingCategoryMetadata();
            foreach (var cat in catlist)
            {
                if (string.Compare(cat.Name, catname, true) == 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Adds a Drawing category to Drawing categories table.
        /// </summary>
        /// <param name="cat">A category object represents the Drawing category to add.</param>
        /// <returns>True if the Drawing category is successfully added; Otherwise, false is returned.</returns>
        public bool AddDrawingCategory(DrawingCategory cat)
        {
            try
            {
                var projectDB = m_dataLinkManager.GetPnPDatabase();
                // Make sure the project contains Drawing property category database table
                if (projectDB != null)
                {
                    // Retrive the Drawing Property Category table
                    var draccTable = projectDB.Tables[DRAWINGCATEGORIESTABLE];
                    // Make a new row, and fill in the Drawing property category name and its display name
                    var row = draccTable.NewRow();
                    row[CATEGORYNAME] = cat.Name;
                    row[DISPLAYNAME] = cat.DisplayName;
                    // Make the new row in the Drawing property category table
                    // This row will be accepted or rollbacked upon a call to project.commit or project.undo
                    draccTable.Rows.Add(row);
                }
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Removes a Drawing category from Drawing categories table.
        /// </summary>
        /// <param name="cat">A category object represents the Drawing category to remove.</param>
        /// <returns>True if the Drawing category is successfully removed; Otherwise, false is returned.</returns>
        public bool RemoveDrawingCategory(DrawingCategory cat)
        {
            try
            {
                CheckInitialized();
                var db = CacheDatabase;
                // Make sure the Drawing database in CachedProjDb contains Drawing database tables
                CheckProjectTable(db, DRAWINGCATEGORIESTABLE);
                // Remove all Drawing properties for the Drawing category first
                foreach (var prop in GetDrawingPropertyMetadata(cat.Name))
                {
                    RemoveDrawingProperty(prop);
                }
                // Find all Drawing property category named cat.Name
                // catrows is a collection of 0 or 1 row
                var catrows = db.Tables[DRAWINGCATEGORIESTABLE].Select(string.Format("{0}={1}", PnPDatabase.ToSQLIdentifier(CATEGORYNAME), PnPDatabase.ToSQLLiteral(cat.Name)));
                foreach (var row in catrows)
                {   // each row will be accepted or rollbacked upon a call to project.commit or project.undo
                    row.Delete();
                }
                return true;
            }
            catch (Exception ex)
            {
                var ev = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(ev);
            }
            return false;
        }

        /// <summary>
        /// This function updates the metadata of an existing Drawing property category. Only
        /// DisplayName metadata element is updated.
        /// </summary>
        /// <param name="cat">The new category metadata information</param>
        /// <returns>A boolean indicating success (true) or failure (false).</returns>
        public bool UpdateDrawingCategory(DrawingCategory cat)
        {
            try
            {
                CheckInitialized();
                var db = CacheDatabase;
                // Make sure the Drawing database in CachedProjDB contains Drawing database tables
                CheckProjectTable(db, DRAWINGCATEGORIESTABLE);
                var catrows = db.Tables[DRAWINGCATEGORIESTABLE].Select(string.Format("{0}={1}", PnPDatabase.ToSQLIdentifier(CATEGORYNAME), PnPDatabase.ToSQLLiteral(cat.Name)));
                // catrows is a colleciton of 0 or 1 row
                foreach (var row in catrows)
                {
                    // Update each row with new display name
                    row.BeginEdit();
                    row[DISPLAYNAME] = cat.DisplayName;
                    row.EndEdit();
                }
                return true;
            }
            catch (Exception ex)
            {
                var ev = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(ev);
            }
            return false;
        }

        /// <summary>
        /// A function to see whether the given Drawing property exists in current project.
        /// </summary>
        /// <param name="prop">DrawingProperty object to check.</param>
        /// <returns>True if the Drawing property exists. Otherwise, false is returned.</returns>
        public bool IsDrawingPropertyExist(DrawingProperty prop)
        {
            return GetDrawingPropertyMetadata(prop.Category, prop.Name) != null;
        }

        /// <summary>
        /// A function fetches metadata of all Drawing properties within a category in Drawing.
        /// </summary>
        /// <param name="catname">The name of the category</param>
        /// <returns>A collection of all Drawing properties within the category</returns>
        /// <remarks>
        /// Returned don not include the value of the Drawing property, if any exists. In
        /// order to get the value of a Drawing property metadata, use the GetDrawingPropertyValue
        /// method.
        /// </remarks>
        public List<DrawingProperty> GetDrawingPropertyMetadata(string catname)
        {
            CheckInitialized();
            var dwgProps = new List<DrawingProperty>();
            var CacheDatabase = DataLinksManager.GetPnPDatabase();
            // Make sure the drawing database in CachedProjDB contains drawing databse tables
            CheckProjectTable(CacheDatabase, DRAWINGSTABLE);
            var tab = CacheDatabase.Tables[DRAWINGSTABLE];
            foreach (PnPColumn col in tab.Columns)
            {
                var newProp = TableColumnToDrawingProperty(col);
                // A null from TableColumnToDrawingProperty means the column is not a drawing
                // property and is skipped.
                if (newProp != null && string.Compare(newProp.Category, catname, true) == 0)
                {
                    dwgProps.Add(newProp);
                }
            }
            return dwgProps;
        }

        /// <summary>
        /// A function fetches metadata of all Drawing properties within a category in Drawing.
        /// </summary>
        /// <param name="sDrawing">drawing name, with or without extension.</param>
        /// <param name="sCategoryName">The name of the category</param>
        /// <returns>A collection of all Drawing properties within the category</returns>
        /// <remarks>
        /// Returned don not include the value of the Drawing property, if any exists. In
        /// order to get the value of a Drawing property metadata, use the GetDrawingPropertyValue
        /// method.
        /// </remarks>
        public List<KeyValuePair<string, string>> GetDrawingProperties(string sDrawing, string sCategoryName)
        {
            var retn = new List<KeyValuePair<string, string>>();
            try
            {
                CheckInitialized();

                string sDwgGuid = string.Empty;
                // A drawing can be given by GUID or by name. A name that matches no drawing yields
                // an empty list.
                if (IsGuid(sDrawing))
                    sDwgGuid = sDrawing;
                else
                {
                    PnPProjectDrawing dwg = GetDwgFile(sDrawing);
                    if (dwg == null)
                        return retn;
                    sDwgGuid = dwg.Guid;
                }

                var dataLinkManager = DataLinksManager;
                int dwgid = dataLinkManager.GetDrawingId(sDwgGuid);
                
                var db = dataLinkManager.GetPnPDatabase();
                // Make sure the project database in CachedProjDB contains project database tables
                CheckProjectTable(db, DRAWINGSTABLE);
                var tab = db.Tables[DRAWINGSTABLE];
                // The drawings table row is keyed by the drawing id from DataLinksManager.
                var row = tab.Rows.Find(dwgid);
                if (row == null)
                    return retn;

                foreach (PnPColumn col in tab.Columns)
                {
                    DrawingProperty newProp = TableColumnToDrawingProperty(col);
                    if (newProp != null && string.Compare(newProp.Category, sCategoryName, true) == 0)
                    {
                        try
                        {
                            // A null cell is reported as an empty string. A cell that fails to
                            // convert is left out without raising the error event.
                            string sPropertyValue = row.IsNull(col.Name) ? string.Empty : Convert.ToString(row[col.Name]);
                            retn.Add(new KeyValuePair<string, string>(newProp.Name, sPropertyValue));
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var ev = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(ev);
            }
            return retn;
        }
        /// <summary>
        /// A function retrieves the value of a Drawing property.
        /// </summary>
        /// <param name="sDrawing">The Drawing name</param>
        /// <param name="sCategoryName">The category name of the Drawing property</param>
        /// <param name="sPropertyName">The name of the Drawing property</param>
        /// <param name="sPropertyValue">The string value of the Drawing property value</param>
        /// <returns>A boolean flag indicating success (true) or failure (false)</returns>
        public bool GetDrawingPropertyValue(string sDrawing, string sCategoryName, string sPropertyName, out string sPropertyValue)
        {
            sPropertyValue = string.Empty;
            try
            {
                CheckInitialized();

                PnPProjectDrawing dwg = GetDwgFile(sDrawing);
                if (dwg == null)
                    return false;

                return GetDrawingPropertyValue(dwg, sCategoryName, sPropertyName, out sPropertyValue);
            }
            catch (Exception)
            {
            }
            return false;
        }

        public bool GetDrawingPropertyValue(PnPProjectDrawing pdwg, string sCategoryName, string sPropertyName, out string sPropertyValue)
        {
            sPropertyValue = string.Empty;
            try
            {
                CheckInitialized();

                var dataLinkManager = DataLinksManager;

                int dwgid = dataLinkManager.GetDrawingId(pdwg.Guid);

                // Get the column name of the sought for Drawing property 
                var db = dataLinkManager.GetPnPDatabase();
                // Make sure the project database in CachedProjDb contains project database tables
                CheckProjectTable(db, DRAWINGSTABLE);
                var tab = db.Tables[DRAWINGSTABLE];
                string colname = FindColumnNameByDrawingPropertyName(sCategoryName, sPropertyName);
                // A property with no column returns false and leaves the output empty.
                if (!tab.Columns.Contains(colname))
                    return false;
                // Find is given only this column, so only the needed property is loaded for the
                // drawing row.
                var pk = new System.Collections.Specialized.StringCollection();
                pk.Add(colname);
                // Retreive the Cached row correspond to the active drawing
                var row = tab.Rows.Find(dwgid, pk);
                if (row == null)
                    return false;
                // The cast expects a string column. Any other type throws and is turned into a
                // false return by the catch.
                sPropertyValue = row.IsNull(colname) ? string.Empty : (string)row[colname];
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// A function sets the value of a Drawing property.
        /// </summary>
        /// <param name="sDwgFileName">The Drawing file name</param>
        /// <param name="sCategory">The category name of the Drawing property</param>
        /// <param name="properties">The list of Drawing property names and values</param>
        public void SetDrawingProperties(string sDwgFileName, string sCategory, List<KeyValuePair<string, string>> properties)
        {
            // Each pair is written on its own. A failure on one pair does not stop the rest, and
            // nothing is reported.
            foreach (var pair in properties)
                SetDrawingPropertyValue(sDwgFileName, sCategory, pair.Key, pair.Value);
        }

        /// <summary>
        /// A function sets the value of a Drawing property.
        /// </summary>
        /// <param name="sDrawing">The Drawing name</param>
        /// <param name="sCategoryName">The category name of the Drawing property</param>
        /// <param name="sPropertyName">The name of the Drawing property</param>
        /// <param name="sPropertyValue">The string value of the Drawing property value</param>
        /// <returns>A boolean flag indicating success (true) or failure (false)</returns>
        public bool SetDrawingPropertyValue(string sDrawing, string sCategoryName, string sPropertyName, string sPropertyValue)
        {
            PnPProjectDrawing dwg = GetDwgFile(sDrawing);
            if (dwg == null)
                return false;

            var dataLinksManager = DataLinksManager;

            int dwgid = dataLinksManager.GetDrawingId(dwg.Guid);
            var colnames = new System.Collections.Specialized.StringCollection();
            var values = new System.Collections.Specialized.StringCollection();
            // The column name comes from the category and property name, so a property that does
            // not exist yields a name that matches no column.
            string colname = FindColumnNameByDrawingPropertyName(sCategoryName, sPropertyName);
            colnames.Add(colname);
            values.Add(sPropertyValue);

            // The value is written through DataLinksManager and is not committed here.
            // AcceptDrawingProperties commits it.
            dataLinksManager.SetDrawingProperties(dwgid, colnames, values);
            return true;
        }

        /// <summary>
        /// This function commits new drawing property data.
        /// </summary>
        /// <param name="sDrawing">The Drawing name</param>
        /// <returns>A boolean flag indicating success (true) or failure (false)</returns>
        public bool AcceptDrawingProperties(string sDrawing)
        {
            PnPProjectDrawing dwg = GetDwgFile(sDrawing);
            if (dwg == null)
                return false;

            var dataLinksManager = DataLinksManager;

            int dwgid = dataLinksManager.GetDrawingId(dwg.Guid);
            // Ids of zero or less are treated as "no such drawing" and nothing is committed.
            if (dwgid <= 0)
                return false;
            return AcceptDrawingProperties(dwgid);
        }

        /// <summary>
        /// This function commits new drawing property data.
        /// </summary>
        /// <param name="dwgid">DrawingID</param>
        /// <returns>A boolean flag indicating success (true) or failure (false)</returns>
        public bool AcceptDrawingProperties(int dwgid)
        {
            if (dwgid <= 0)
                return false;
            var CachedProjDB = DataLinksManager.GetPnPDatabase();
            var rowids = new PnPRowIdArray();
            rowids.AddLast(dwgid);
            // The drawing id is passed as the row id, so only that drawing's row in the drawings
            // table is committed.
            CachedProjDB.AcceptChanges(rowids, true);
            return true;
        }

        public List<string> GetCategoryNames(CategoryType type)
        {
            List<string> retn = new List<string>();
            try
            {
                switch (type)
                {
                    case CategoryType.eProject:
                        {
                            var categories = GetProjectCategoryMetadata();
                            if (categories != null)
                            {
                                foreach (var cat in categories)
                                    retn.Add(cat.Name);
                            }
                        }
                        break;
                    case CategoryType.eDrawing:
                        {
                            var categories = GetDrawingCategoryMetadata();
                            if (categories != null)
                            {
                                foreach (var cat in categories)
                                    retn.Add(cat.Name);
                            }
                        }
                        break;
                    case CategoryType.ePickList:
                        // Picklist names are read straight from Picklists. Any exception raises
                        // the error event and returns the names gathered so far.
                        foreach (PnPPicklist p in this.Picklists)
                            retn.Add(p.Name);
                        break;
                }
            }
            catch (Exception ex)
            {
                var ev = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(ev);
            }
            return retn;
        }
    }
}
