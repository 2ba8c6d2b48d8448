using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Xml;
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;

namespace Autodesk.ProcessPower.ProjectManager
{
    public abstract partial class Project : XmlDocument
    {
        /// <summary>
        /// Adds a workhistory row entry related to the current DWG project.
        /// </summary>
        /// <param name="dwgGuid">The GUID of the Drawing, and the not the one for the row in the WorkHistory table.</param>
        /// <param name="dh">All the entries required for a Work History table entry.</param>
        /// <returns>The GUID of the newly created entry</returns>
        public string AddDrawingHistoryEntry(string dwgGuid, DrawingHistoryEntry dh)
        {
			// No dwg guid, we return.
			if (String.IsNullOrEmpty(dwgGuid)) // No guid ?
			{
				// Without a drawing GUID no row is written; the input comes back unchanged, so
				// callers get the same null or empty string they passed in.
				return dwgGuid;
			}

			CheckInitialized();
            PnPDatabase db = m_dataLinkManager.GetPnPDatabase();

            try
            {
                CheckProjectTable(db, WORKHISTORYTABLE);
                PnPTable dataTable = db.Tables[WORKHISTORYTABLE];

                // Add the new row
                PnPRow dr;
                dr = dataTable.NewRow();
                dr[WH_COL_DWGGUID] = dwgGuid;
                // The "B" format gives a braced GUID; RemoveDrawingHistoryEntry and
                // GetDrawingHistoryEntryRow match this text exactly, so callers must pass it in
                // the same braced form.
                string strNewGuid = Guid.NewGuid().ToString("B");
                dr[WH_COL_HISTORY_GUID] = strNewGuid;
                dr[WH_COL_AUTHOR] = dh.Author;


                // Dates are stored as the decimal string of UTC ticks, not as a date column, so
                // readers must parse them back with long.TryParse and convert to local time, as
                // MakeDrawingHistoryEntry does.
                dr[WH_COL_STARTDATE] = dh.StartDate.ToUniversalTime().Ticks.ToString();
                dr[WH_COL_ENDDATE] = dh.EndDate.ToUniversalTime().Ticks.ToString();

                dr[WH_COL_STATUS] = dh.Status;
                dr[WH_COL_NOTES] = dh.Comments;

                dataTable.Rows.Add(dr);

                // Variable to keep track of all the Id that are modified so we only process those
                PnPRowIdArray arr = new PnPRowIdArray();

                // Only this row id is passed to AcceptChanges, so other pending edits in the
                // database stay uncommitted.
                arr.AddLast(dr.RowId);

                // Accepts all changes on the Rows that are in the array. The rest are left as is.
                // If null, it accept all changes, but null is not ok to us. 
                db.AcceptChanges(arr);

                return strNewGuid;
            }
            catch
            {
            }

            // Reached only when an exception was swallowed above; an empty string tells the caller
            // that no entry was stored.
            return String.Empty;
        }

        /// <summary>
        /// Gets a specific history entry row, based on the History GUID.
        /// </summary>
        public DrawingHistoryEntry GetDrawingHistoryEntry(string sHistoryGuid)
        {
            PnPRow dr = this.GetDrawingHistoryEntryRow(sHistoryGuid);
            if (dr == null)
            {
                return null;
            }
            return MakeDrawingHistoryEntry(dr);
        }

        public void UpdateDrawingHistoryEntry(string sHistoryGuid, DrawingHistoryEntry dh)
        {
            PnPRow dr;
            dr = GetDrawingHistoryEntryRow(sHistoryGuid);
            if (dr == null)
            {
                return;
            }
            PnPRowIdArray arr = new PnPRowIdArray();
            // Empty or null fields in dh are treated as "leave unchanged", so this update can
            // never clear a stored author, status or note.
            if (!String.IsNullOrEmpty(dh.Author))
            {
                dr[WH_COL_AUTHOR] = dh.Author;
            }
            // DateTime.MinValue acts as "not set", so an entry built without a start date leaves
            // the stored value untouched.
            if (dh.StartDate != DateTime.MinValue)
            {
                dr[WH_COL_STARTDATE] = dh.StartDate.ToUniversalTime().Ticks.ToString();
            }
            if (dh.EndDate != DateTime.MinValue)
            {
                dr[WH_COL_ENDDATE] = dh.EndDate.ToUniversalTime().Ticks.ToString();
            }

            if (!String.IsNullOrEmpty(dh.Status))
            {
                dr[WH_COL_STATUS] = dh.Status;
            }
            if (!String.IsNullOrEmpty(dh.Comments))
            {
                dr[WH_COL_NOTES] = dh.Comments;
            }

            arr.AddLast(dr.RowId);

            // The row id was always added just above, so this count check always passes.
            if (arr.Count > 0)
            {
                PnPDatabase db = m_dataLinkManager.GetPnPDatabase();

                if (db != null)
                {
                    db.AcceptChanges(arr);
                }
            }
        }

        /// <summary>
        /// Removes an entry from the Project Work History table.
        /// </summary>
        /// <param name="sGuid">The GUID of the Drawing or the GUID of the row in the WorkHistory table.</param>
        /// <param name="bIsDwgGuid">True if sGuid is the GUID of the Drawing.</param>
        public void RemoveDrawingHistoryEntry(string sGuid, bool bIsDwgGuid)
        {
            if (string.IsNullOrEmpty(sGuid))
            {
                return;
            }

            CheckInitialized();
            PnPDatabase db = m_dataLinkManager.GetPnPDatabase();

            try
            {
                CheckProjectTable(db, WORKHISTORYTABLE);

                // The same call deletes either every history row of one drawing or a single
                // history row, depending on which column the GUID is matched against.
                PnPRow[] rgRows = db.Tables[WORKHISTORYTABLE].Select(
                                (
                                    (bIsDwgGuid) ? WH_COL_DWGGUID : WH_COL_HISTORY_GUID)
                                    + "=" +
                                    PnPDatabase.ToSQLLiteral(sGuid)
                                );
                PnPRowIdArray RowsToUpdate = new PnPRowIdArray();
                // When nothing matches, AcceptChanges is not called at all, so unrelated pending
                // changes are not committed by an empty request.
                if (rgRows.Length > 0)
                {
                    foreach (PnPRow row in rgRows)
                    {
                        // The id is recorded before Delete so the deleted row can still be named
                        // in the AcceptChanges list.
                        RowsToUpdate.AddLast(row.RowId);
                        row.Delete();
                    }
                    // Variable to keep track of all the Id that are modified so we only process those
                    db.AcceptChanges(RowsToUpdate);
                }
            }
            catch
            {
            }
        }

        private PnPRow GetDrawingHistoryEntryRow(string sHistoryGuid)
        {
            if (string.IsNullOrEmpty(sHistoryGuid))
            {
                return null;
            }

            CheckInitialized();
            PnPDatabase db = m_dataLinkManager.GetPnPDatabase();

            try
            {
                CheckProjectTable(db, WORKHISTORYTABLE);

                PnPRow[] rgRows = db.Tables[WORKHISTORYTABLE].Select(
                                String.Format("{0}={1}",
                                    WH_COL_HISTORY_GUID,
                                    PnPDatabase.ToSQLLiteral(sHistoryGuid))
                                );
                // History GUIDs are expected to be unique; if several rows match, only the first
                // is returned.
                if (rgRows == null || rgRows.Length == 0)
                {
                    return null;
                }
                return rgRows[0];
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Creates a drawing history entry based on a PnpRow from a Dataset.
        /// </summary>
        private DrawingHistoryEntry MakeDrawingHistoryEntry(PnPRow row)
        {
            long ticks;
            // A missing or unparsable stored value falls back to the current UTC time rather than
            // failing the whole read.
            if (!long.TryParse(row[WH_COL_STARTDATE].ToString(), out ticks))
            {
                ticks = DateTime.UtcNow.Ticks;
            }
            long endTicks;
            if (!long.TryParse(row[WH_COL_ENDDATE].ToString(), out endTicks))
            {
                endTicks = DateTime.UtcNow.Ticks;
            }

            // Stored ticks are UTC, so they are converted back to local time here to mirror the
            // ToUniversalTime call used when writing.
            var startDate = new DateTime(ticks).ToLocalTime();
            var endDate = new DateTime(endTicks).ToLocalTime();

            var guid = row[WH_COL_HISTORY_GUID].ToString();

            var author = row[WH_COL_AUTHOR].ToString();

            var status = row[WH_COL_STATUS].ToString();

            var comments = row[WH_COL_NOTES].ToString();


            return new DrawingHistoryEntry(guid, author, startDate, endDate, status, comments);
        }

        [EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
        void CopyFileFormats(Project tmpProj)
        {
            PnPDatabase db1 = tmpProj.DataLinksManager.GetPnPDatabase();
            PnPDatabase db2 = this.DataLinksManager.GetPnPDatabase();

            // The source project may not have the table; the target table is assumed to exist,
            // since db2.Tables[TB_FNF] is not checked.
            if (db1.Tables.Contains(TB_FNF))
            {
                PnPTable tb = db2.Tables[TB_FNF];
                foreach (PnPRow tr in db1.Tables[TB_FNF].Select())
                {
                    PnPRow rt = tb.NewRow();
                    foreach (PnPColumn cl in tb.Columns)
                    {
                        // Columns are copied by name from the target's column list, so every
                        // target column must also exist in the source table.
                        rt[cl] = tr[cl.Name];
                    }
                    tb.Rows.Add(rt);
                }
            }
        }

        /// <summary>
        /// Adds a "FileNameFormat" table to the database if the name doesn't exist
        /// </summary>
        /// <returns></returns>
        [EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
        public bool CreateFileNameFormatTable()
        {
            PnPDatabase db = this.DataLinksManager.GetPnPDatabase();
            PnPTable tbBase = db.Tables[PnPDatabase.PnPBase];
            // Returns true only when the table was created now; an existing table is left as it is
            // and false is returned.
            if (!db.Tables.Contains(TB_FNF))
            {
                // The table is built on the PnPBase table passed in as its base.
                PnPTable tb = new PnPTable(TB_FNF, tbBase, false);
                db.Tables.Add(tb);
                tb.SetTableAttribute("ISSYSTEM", "TRUE", "String");

                PnPColumn cl = new PnPColumn("Name", typeof(string), PnPDatabase.MaxStringValueLength);
                // Format names must be unique within the table; adding a duplicate name is refused
                // by the database.
                cl.IsUnique = true;
                tb.Columns.Add(cl);
                PnPColumn cln = new PnPColumn(CL_TYPE, typeof(string), PnPDatabase.MaxStringValueLength);
                tb.Columns.Add(cln);
                PnPColumn clln = new PnPColumn(CL_Length, typeof(int), 4);
                tb.Columns.Add(clln); 
                PnPColumn cldl = new PnPColumn(CL_Delimiter, typeof(string), PnPDatabase.MaxStringValueLength);
                tb.Columns.Add(cldl);
                PnPColumn clis = new PnPColumn(CL_IsSelectionList, typeof(bool), 1);
                tb.Columns.Add(clis);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the list of available FileNameFormat
        /// </summary>
        /// <returns>The list of available FileNameFormat.</returns>
        public List<FileNameFormat> GetFileFormatNames()
        {
            CheckInitialized();
            PnPDatabase db = this.DataLinksManager.GetPnPDatabase();
            List<FileNameFormat> ls = new List<FileNameFormat>();
            if (!db.Tables.Contains(TB_FNF))
            {
                return ls;
            }
            PnPTable tb = db.Tables[TB_FNF];

            List<PnPSortItem> sortlist = new List<PnPSortItem>();
            // Sorting by PnPID keeps the formats in the order they were added.
            sortlist.Add(new PnPSortItem(PnPDatabase.PnPID, ListSortDirection.Ascending));
            var qr = tb.PrepareFilter(null, sortlist).Execute();
            foreach (PnPRow r in qr)
            {
                string sName = r["Name"] as string;
                string sType = r[CL_TYPE] as string;
                // The casts assume Length and IsSelectionList are never null; a null value would
                // throw here.
                int length = (int)r[CL_Length];
                string delimiter = r[CL_Delimiter] as string;
                bool isSelectionList = (bool)r[CL_IsSelectionList];
                // Rows without a name are silently left out of the returned list.
                if (!string.IsNullOrEmpty(sName))
                {
                    FileNameFormat fnf = new FileNameFormat(r.RowId, sName, sType, length, delimiter, isSelectionList);
                    ls.Add(fnf);
                }
            }
            return ls;
        }

        public void RemoveAllFileFormatNames()
        {
            CheckInitialized();
            PnPDatabase db = this.DataLinksManager.GetPnPDatabase();
            if (!db.Tables.Contains(TB_FNF))
            {
                return;
            }
            // Rows are only marked deleted here; nothing calls AcceptChanges, so the removal is
            // committed by whoever saves the database.
            PnPRow[] rrs = db.Tables[TB_FNF].Select();
            if (rrs != null)
            {
                foreach (PnPRow r in rrs)
                {
                    r.Delete();
                }
            }
        }

        /// <summary>
        /// Adds a new row with the table information in the plant project database
        /// </summary>
        /// <param name="fnformat"></param>
        public void AddFileFormatEntry(FileNameFormat fnformat)
        {
            CheckInitialized();
            PnPDatabase db = this.DataLinksManager.GetPnPDatabase();
            // If the table is missing the format is dropped silently and fnformat.RowId keeps its
            // old value.
            if (!db.Tables.Contains(TB_FNF))
            {
                return;
            }
            PnPTable tb = db.Tables[TB_FNF];
            PnPRow r = tb.NewRow();

            AssignTableFormatToRow(fnformat, r);

            tb.Rows.Add(r);
            // The new row id is written back so that later Update and Remove calls can find this
            // row.
            fnformat.RowId = r.RowId;
        }

        /// <summary>
        /// Removes a FileNameFormat entry.
        /// </summary>
        /// <param name="fnformat"></param>
        public void RemoveFileFormatEntry(FileNameFormat fnformat)
        {
            PnPRow r = GetFileFormatNameRow(fnformat.RowId);
            if (r != null)
            {
                r.Delete();
            }
        }

        /// <summary>
        /// Function to assign the values of the FileNameFormat class to the Row object.
        /// </summary>
        /// <param name="fnformat">The FileNameFormat class container.</param>
        /// <param name="r">Row to be assigned the values to</param>
        private void AssignTableFormatToRow(FileNameFormat fnformat, PnPRow r)
        {
            r["Name"] = fnformat.Name;
            r[CL_TYPE] = fnformat.Type;
            r[CL_Length] = fnformat.Length;
            r[CL_Delimiter] = fnformat.Delimiter;
            // Only the SelectionList name type is stored; every other name type is saved as false.
            r[CL_IsSelectionList] = fnformat.NameType == FileNameFormatNameType.SelectionList;
        }

        /// <summary>
        /// Updates the values of the Row in the table with the values of the class.
        /// </summary>
        /// <param name="fnformat"></param>
        public void UpdateFileFormatEntry(FileNameFormat fnformat)
        {
            PnPRow r = GetFileFormatNameRow(fnformat.RowId);
            if (r != null)
            {
                AssignTableFormatToRow(fnformat, r);
            }
        }

        private PnPRow GetFileFormatNameRow(int rowid)
        {
            CheckInitialized();
            PnPDatabase db = this.DataLinksManager.GetPnPDatabase();
            if (!db.Tables.Contains(TB_FNF))
            {
                return null;
            }

            // Row ids of zero or less mean the format was never added to the table, so no lookup
            // is made.
            if (rowid <= 0)
            {
                return null;
            }
            return db.Tables[TB_FNF].Rows.Find(rowid);
        }

        //-------------PicklistCollection-----------------
        #region PicklistCollection

        /// <summary>
        /// The Picklist provider manager property.
        /// </summary>
        public PnPPicklistProvidersManager PicklistProvidersManager
        {
            get { return m_picklistManager; }
        }

        public void ReloadPicklists()
        {
            // Clearing the cache makes the next Picklists access rebuild the collection from the
            // database.
            m_picklists = null;
        }
        /// <summary>
        /// The collection of picklist for the database
        /// </summary>
        public PnPPicklistCollection Picklists
        {
            get
            {
                if (m_picklists != null)
                {
                    return m_picklists;
                }
                PnPQueryResults picklistrs = null;
                try
                {
                    // The collection is assigned before loading, so if loading fails it is cached
                    // partly filled and later reads do not retry until ReloadPicklists is called.
                    m_picklists = new PnPPicklistCollection(this);

                    CheckInitialized();
                    PnPDatabase db = this.DataLinksManager.GetPnPDatabase();

                    CheckProjectTable(db, PICKLISTTABLE);
                    CheckProjectTable(db, PICKLISTVALUESTABLE);


                    PnPTable picklisttable = db.Tables[PICKLISTTABLE];

                    bool isreadonlyok = false;
                    // Older databases may lack the read-only column, so it is only queried when
                    // present.
                    if (picklisttable.Columns.Contains(PICKLIST_ISREADONLY_COLUMN))
                    {
                        isreadonlyok = true;
                    }
                    PnPTable picklistvaluetable = db.Tables[PICKLISTVALUESTABLE];

                    AppStringTableReader stringtable = m_OwnerPlantProject.GetStringTableReader();

                    // query the Picklist value table
                    PnPTableQuerySpecification picklistvalueTQS =
                        new PnPTableQuerySpecification(PICKLISTVALUESTABLE, null);

                    // query the Picklist table
                    PnPTableQuerySpecification picklistTQS =
                        new PnPTableQuerySpecification(PICKLISTTABLE, null);

                    StringCollection picklistrowidcolumn = new StringCollection();
                    picklistrowidcolumn.Add(PICKLISTIDCOLUMN);

                    StringCollection photomachinerowidcgolumn = new StringCollection();
                    photomachinerowidcgolumn.Add(PnPDatabase.PnPID);


                    // A left outer join keeps picklists that have no values, such as ones added
                    // through AddPicklist, each giving one row with null value columns.
                    PnPJoinQuerySpecification opjs =
                        new PnPEqualJoinQuerySpecification(JoinType.LeftOuter,
                        photomachinerowidcgolumn, picklistrowidcolumn,
                        picklistTQS, picklistvalueTQS);


                    // here we'll constract the Definition for this query. Picklist table is the main or parent table
                    // To identify a column in the CLASS table unambiguiously 

                    string pvrowidcol = string.Format("{0}.{1}",
                        PICKLISTVALUESTABLE, PnPDatabase.PnPID);

                    StringCollection columnlist = new StringCollection();
                    columnlist.Add(PnPDatabase.PnPID);
                    columnlist.Add(PICKLISTIDCOLUMN);
                    columnlist.Add(PICKLISTNAMECOLUMN);
                    columnlist.Add(PICKLISTTYPECOLUMN);
                    columnlist.Add(PICKLISTDISPLAYNAMECOLUMN);
                    if (isreadonlyok)
                    {
                        columnlist.Add(PICKLIST_ISREADONLY_COLUMN);
                    }
                    columnlist.Add(PICKLISTVALUECOLUMN);
                    columnlist.Add(PICKLISTVALUEDESCRIPTIONCOLUMN);
                    columnlist.Add(pvrowidcol);

                    // Sorting on the picklist id groups every value row of one picklist together,
                    // which the loop below relies on to build each picklist once.
                    List<PnPSortItem> join_list = new List<PnPSortItem>() {
                     new PnPSortItem(PnPDatabase.PnPID,ListSortDirection.Ascending) };

                    PnPQueryDefinition query_def =
                        new PnPQueryDefinition(columnlist, opjs, null, join_list);

                    AppStringTableReader.StringTableType ptbType = GetStringTableTypeForPickListName();
                    AppStringTableReader.StringTableType pvtbType = GetStringTableTypeForPickLisValue();
                    AppStringTableReader.StringTableType pvdtbType = GetStringTableTypeForPickListDescription();

                    // Get/Instantiate the PnPQuery object  
                    PnPQuery op_query = new PnPQuery(this.CacheDatabase, query_def);

                    // here's the result var
                    picklistrs = op_query.Execute();
                    PnPPicklist currentpicklist = null;
                    while (picklistrs.Next())
                    {
                        PnPRow currentRow = picklistrs.CurrentRow;
                        int picklistid = -1;
                        picklistid = Convert.ToInt32(currentRow[PnPDatabase.PnPID]);
                        string picklistname = string.Empty;
                        string picklisttype = string.Empty;
                        string val = string.Empty;
                        string locVal = string.Empty;

                        // A new picklist starts only when the id changes; the rows after it with
                        // the same id add values to the same picklist.
                        if (currentpicklist == null || currentpicklist.RowId != picklistid)
                        {
                            #region picklist

                            //------------------------
                            //Create the Picklist
                            //------------------------
                            // picklistname  for localised value
                            if (!currentRow.IsNull(PICKLISTNAMECOLUMN))
                                picklistname = (string)currentRow[PICKLISTNAMECOLUMN];

                            // Picklists without a name are skipped
                            if (string.IsNullOrEmpty(picklistname))
                            {
                                // The values of a skipped picklist also go, because
                                // currentpicklist is not changed to it; if no earlier picklist
                                // exists they are dropped, and if one does, this check runs again
                                // for each of those rows.
                                continue;
                            }

                            string pldisplayname = string.Empty;

                            // picklistname  for localised value
                            if (!currentRow.IsNull(PICKLISTDISPLAYNAMECOLUMN))
                                pldisplayname = (string)currentRow[PICKLISTDISPLAYNAMECOLUMN];


                            picklisttype = PicklistRegular;
                            if (!currentRow.IsNull(PICKLISTTYPECOLUMN))
                                picklisttype = (string)currentRow[PICKLISTTYPECOLUMN];

                            // A null or empty type falls back to the regular picklist type.
                            if (string.IsNullOrEmpty(picklisttype))
                                picklisttype = PicklistRegular;

                            // Lookup the string table to determine if the picklist value is in the
                            // string table.  If it is we will use the localised value
                            if (stringtable.FindLocalizedString(ptbType,
        				picklistname, ref locVal))
                                pldisplayname = locVal;

                            PicklistProvider provider = PicklistProvidersManager.Find(picklisttype);
                            PnPPicklist pl = null;
                            if (provider != null)
                            {
                                bool isro = false;
                                if (isreadonlyok)
                                {
                                    if (!currentRow.IsNull(PICKLIST_ISREADONLY_COLUMN))
                                        isro = (bool)currentRow[PICKLIST_ISREADONLY_COLUMN];
                                }
                                pl = provider.CreateInstance(picklisttype, picklistname, pldisplayname,
                                    isro, picklistid);
                            }
                            else
                            {
                                // Picklists whose type has no registered provider are left out of
                                // the collection.
                                continue;
                            }
                            if (pl == null)
                            {
                                continue;
                            }
                            // On a duplicate name the first picklist found wins, and
                            // currentpicklist is not moved to this one.
                            if (m_picklists.Contains(pl.Name))
                            {
                                continue;
                            }

                            m_picklists.Add(pl, true);
                            // Set the reference to the current picklist.
                            currentpicklist = pl;

                            #endregion picklist
                        }

                        // Get the row id for the picklist value
                        // we need this to keep track of parent/child relationship


                        picklistname = currentpicklist.Name;
                        picklisttype = currentpicklist.Type;

                        val = string.Empty;
                        if (!currentRow.IsNull(PICKLISTVALUECOLUMN))
                            val = (string)currentRow[PICKLISTVALUECOLUMN];


                        // Empty values come from the null side of the outer join, so nothing is
                        // added for picklists without values.
                        if (!string.IsNullOrEmpty(val))
                        {

                            // for the picklist value
                            string desc = string.Empty;
                            if (!currentRow.IsNull(PICKLISTVALUEDESCRIPTIONCOLUMN))
                                desc = (string)currentRow[PICKLISTVALUEDESCRIPTIONCOLUMN];


                            // Lookup the string table to determine if the picklist value is in the
                            // string table.  If it is we will use the localised value
                            if (stringtable.FindLocalizedString(pvdtbType, picklistname, val, ref locVal))
                                desc = locVal;


                            // locVal is reset so a value missing from the string table cannot pick
                            // up the description found by the lookup above.
                            locVal = string.Empty;
                            if (stringtable.FindLocalizedString(pvtbType, picklistname, val, ref locVal))
                                val = locVal;

                            // Set all the addtional items for the picklist value
                            // then add it to the picklist
                            if (picklisttype == PicklistRegular)
                            {
                                // The value row id is stored on the item so later edits and
                                // deletes can find the database row.
                                currentpicklist.Add(val, desc, true).RowId = Convert.ToInt32(currentRow[pvrowidcol]);
                            }
                            else if (picklisttype == PicklistSymbol)
                            {
                                // need to find out what the symbol is 
                                string symbol = string.Empty;
                                PnPSwitch pnpswitch = null;
                                try
                                {
                                    // The symbol comes from a class rule named after the picklist:
                                    // the case matching the value assigns a literal, and that
                                    // literal is the symbol.
                                    pnpswitch = (PnPSwitch)((PnPClassRule)Rules[picklistname]).Operator;
                                    if (pnpswitch != null)
                                    {
                                        PnPCase sc = pnpswitch.FindCase(val);
                                        if (sc != null)
                                        {
                                            symbol = (string)((PnPLiteral)((PnPAssignment)sc.Action).Source).Value;
                                        }
                                    }
                                }
                                catch
                                {
                                    // Any cast or lookup failure in the rule drops this value,
                                    // leaving the picklist itself loaded.
                                    continue;
                                }
                                PnPPicklistItem pli = currentpicklist.Add(val, symbol, true);
                                pli.RowId = Convert.ToInt32(currentRow[pvrowidcol]);
                                pli.SetDescriptionLocal(desc);
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    #region Error Notifications
                    ProjectErrorOccurredEventArgs errorevent = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                   	// Load errors are reported through the error event instead of being thrown, so
                   	// callers still get the picklists loaded so far.
                   	FireErrorOccurred(errorevent);
                    #endregion
                }
                finally
                {
                    //Close the reader.
                    if (picklistrs != null)
                    {
                        // The query reader is closed whether or not loading succeeded.
                        picklistrs.Close();
                    }
                }
                return m_picklists;
            }
        }
        
        // This function is for both editable and non-editable picklists that don't
        // have values in them i.e. Schedule Title, Schedule ID etc.
        internal int AddPicklist(string strName, string strDisplayName, string strType, bool bReadOnly = false)
        {
            int row = -1;

            // Names already in the collection are refused; -1 then means nothing was added, the
            // same value returned when an error occurs.
            if (Picklists.Contains(strName))
            {
                return row;
            }
            try
            {
                CheckInitialized();
                PnPDatabase db = this.DataLinksManager.GetPnPDatabase();

                CheckProjectTable(db, PICKLISTTABLE);
                PnPTable dt = db.Tables[PICKLISTTABLE];
                PnPRow dr = dt.NewRow();
                dr[PICKLISTNAMECOLUMN] = strName;
                dr[PICKLISTTYPECOLUMN] = strType;
                dr[PICKLISTDISPLAYNAMECOLUMN] = strDisplayName;

                // The read-only column is only written when present, since older databases may
                // lack it.
                if (dt.Columns.Contains(PICKLIST_ISREADONLY_COLUMN))
                {
                    dr[PICKLIST_ISREADONLY_COLUMN] = bReadOnly;
                }

                dt.Rows.Add(dr);
                // The row id is read after the add, so it refers to the inserted row.
                row = dr.RowId;

                // Add the new Picklist as localized value
                AppStringTableReader.StringTableType optbType =
                    GetStringTableTypeForPickListName();

                AppStringTableReader strtb = m_OwnerPlantProject.GetStringTableReader();
                // The display name is registered in the string table so that reloading uses it as
                // the localized name.
                strtb.SetLocalizedString(optbType, strName, null, strDisplayName);

            }
            catch (Exception)
            {
            }
            return row;
        }

        // This function is for both editable and non-editable picklists that don't
        // have values in them i.e. Schedule Title, Schedule ID etc.
        internal bool RemovePickList(string picklistname)
        {
            try
            {
                // The cached collection is not updated here; call ReloadPicklists so the removed
                // picklist disappears from Picklists.
                PnPPicklistCollection pc = this.Picklists;

                if (!pc.Contains(picklistname))
                {
                    return false;
                }

                CheckInitialized();

                PnPDatabase db = this.DataLinksManager.GetPnPDatabase();

                // Delete the name of the picklist from the picklist table.
                CheckProjectTable(db, PICKLISTTABLE);

                // Delete the contents of the picklist from the picklist values table.
                CheckProjectTable(db, PICKLISTVALUESTABLE);

                PnPTable tbPicklisttable = db.Tables[PICKLISTTABLE];
                PnPTable tbPicklistvaluetable = db.Tables[PICKLISTVALUESTABLE];

                PnPPicklist pl = pc[picklistname];
                // The picklist is looked up by the row id that was stored when the collection was
                // loaded.
                PnPRow rwPicklist = tbPicklisttable.Rows.Find(pl.RowId);

                if (rwPicklist == null)
                {
                    return false;
                }

                // Delete the picklist name
                rwPicklist.Delete();

                // Delete the items in the picklist
                foreach (PnPRow r in tbPicklistvaluetable.Select(
                    PICKLISTIDCOLUMN + "=" + pl.RowId.ToString()))
                {
                    r.Delete();
                }

            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        internal int AddPickListValue(string picklistname, string val, string desc)
        {
            int row = -1;
            try
            {
                PnPPicklistCollection pc = this.Picklists;
                if (!pc.Contains(picklistname))
                {
                    return row;
                }
                PnPPicklist pl = pc[picklistname];

                PnPDatabase db = this.DataLinksManager.GetPnPDatabase();

                CheckProjectTable(db, PICKLISTVALUESTABLE);
                PnPTable dt = db.Tables[PICKLISTVALUESTABLE];
                PnPRow dr = dt.NewRow();
                dr[PICKLISTVALUEDESCRIPTIONCOLUMN] = desc;
                dr[PICKLISTVALUECOLUMN] = val;
                // The link holds the picklist's row id, not its name, which matches the join
                // column used when loading.
                dr[PICKLISTIDCOLUMN] = pl.RowId; // note this is the row id

                // The new value is not added to the cached picklist; it shows only after
                // ReloadPicklists.
                dt.Rows.Add(dr);
                row = dr.RowId;

                // Add the new Picklist as localized value
                AppStringTableReader.StringTableType optbType =
                    GetStringTableTypeForPickLisValue();

                AppStringTableReader.StringTableType optbDesType =
                    GetStringTableTypeForPickListDescription();

                AppStringTableReader strtb = m_OwnerPlantProject.GetStringTableReader();

                // The value and its description are entered in the string table under the picklist
                // name, so reloading returns them as the localized text.
                strtb.SetLocalizedString(optbType, picklistname, val, val);

                strtb.SetLocalizedString(optbDesType, picklistname, val, desc);
            }
            catch (Exception)
            {
            }
            return row;
        }
        #endregion
    }
}
