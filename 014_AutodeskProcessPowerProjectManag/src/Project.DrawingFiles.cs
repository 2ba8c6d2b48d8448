/*
 * Looks up, adds and checks the drawing files recorded in the project's drawings table. Lookups go
 * through GetProjectItemsByType, which selects rows of the drawings table by entry type and turns
 * them into project items. The name, path and guid finders then filter that list with
 * case-insensitive comparisons, and many of them report exceptions through the project's error
 * event and return null. IsDrawingOutOfSync compares the save-timestamp guid cached for a drawing
 * with the one stored in the drawing itself, reading the file from disk when no database is passed
 * in. Every AddPnPDrawingFile overload ends in the virtual eight-argument one, which validates
 * xrefs, fingerprints and parents the drawing, and raises the static add/remove event, while the
 * blank-tag pair first collects rows with empty tags and then rebuilds them from each class's tag
 * format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.PnPProject;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using System.Xml;
using System.IO;
using System.Collections;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.PnPCommonDbx;
using Autodesk.ProcessPower.PlantInstance;
using System.Collections.Specialized;

namespace Autodesk.ProcessPower.ProjectManager
{
    public abstract partial class Project : XmlDocument
    {
        #region fields

        /// <summary>
        /// Collects the external files a drawing database refers to, excluding drawings that belong
        /// to the project, as (path, "XREF") pairs. The sources are DWF, PDF and DGN underlay
        /// definitions, non-embedded raster images, the models returned by the two
        /// PnPCommonUtilsDbxMgd collectors, and loaded external-reference blocks whose resolved
        /// path matches no file in any project part. ownerPath is the drawing's own path, used to
        /// resolve relative xref paths. Nothing is deduplicated, so a file reached through two
        /// sources appears twice.
        /// </summary>
        protected List<Tuple<string, string>>  CollectNonDwgXrefsForDatabase(string ownerPath, Database db)
        {
            // Gathers pairs from every source below; the second item of each pair is the literal
            // "XREF".
            var internalReferencedModels = new List<Tuple<string, string>>();
            // Everything is opened ForRead inside this OpenCloseTransaction, which is committed
            // just before the list is returned.
            using (OpenCloseTransaction tr = new OpenCloseTransaction())
            {
                DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);

                // Each underlay type has its own dictionary under the named objects dictionary,
                // and a drawing without that underlay type has no such key, so Contains is checked
                // before GetAt.
                if (nod.Contains(UnderlayDefinition.GetDictionaryKey(typeof(DwfDefinition))))
                {
                    foreach (DBDictionaryEntry de in (DBDictionary)tr.GetObject(nod.GetAt(UnderlayDefinition.GetDictionaryKey(typeof(DwfDefinition))), OpenMode.ForRead))
                    {
                        DwfDefinition myDef = (DwfDefinition)tr.GetObject(de.Value, OpenMode.ForRead);
                        
                        // ActiveFileName is the path the definition currently resolves to, and
                        // that path is what gets recorded.
                        internalReferencedModels.Add(new Tuple<string, string>(myDef.ActiveFileName, "XREF"));
                    }
                }

                if (nod.Contains(UnderlayDefinition.GetDictionaryKey(typeof(PdfDefinition))))
                {
                    foreach (DBDictionaryEntry de in (DBDictionary)tr.GetObject(nod.GetAt(UnderlayDefinition.GetDictionaryKey(typeof(PdfDefinition))), OpenMode.ForRead))
                    {
                        PdfDefinition myDef = (PdfDefinition)tr.GetObject(de.Value, OpenMode.ForRead);
                        internalReferencedModels.Add(new Tuple<string, string>(myDef.ActiveFileName, "XREF"));
                    }
                }


                if (nod.Contains(UnderlayDefinition.GetDictionaryKey(typeof(DgnDefinition))))
                {
                    foreach (DBDictionaryEntry de in (DBDictionary)tr.GetObject(nod.GetAt(UnderlayDefinition.GetDictionaryKey(typeof(DgnDefinition))), OpenMode.ForRead))
                    {
                        DgnDefinition myDef = (DgnDefinition)tr.GetObject(de.Value, OpenMode.ForRead);
                        internalReferencedModels.Add(new Tuple<string, string>(myDef.ActiveFileName, "XREF"));
                    }
                }


                // Raster image definitions sit in a separate dictionary found through
                // GetImageDictionary; a null id means the drawing has none.
                ObjectId id = RasterImageDef.GetImageDictionary(db);
                if (!id.IsNull)
                {
                    foreach (DBDictionaryEntry de in (DBDictionary)tr.GetObject(id, OpenMode.ForRead))
                    {
                        RasterImageDef myDef = (RasterImageDef)tr.GetObject(de.Value, OpenMode.ForRead);
                        // Embedded images keep their data inside the drawing and have no external
                        // file, so only linked images are recorded.
                        if ((myDef != null) && myDef.IsEmbedded == false)
                        {
                            internalReferencedModels.Add(new Tuple<string, string>(myDef.ActiveFileName, "XREF"));
                        }
                    }
                }

                // A null collection from the helper is treated as no models.
                StringCollection collectedModels = PnPCommonUtilsDbxMgd.CollectRefrencedNWModels(db);
                if (collectedModels != null)
                {
                    foreach (String myModel in collectedModels)
                    {
                        internalReferencedModels.Add(new Tuple<string, string>(myModel, "XREF"));
                    }
                }

                StringCollection pointCloudModels = PnPCommonUtilsDbxMgd.CollectRefrencedPointCloudModels(db);
                if (pointCloudModels != null)
                {
                    foreach (String myModel in pointCloudModels)
                    {
                        internalReferencedModels.Add(new Tuple<string, string>(myModel, "XREF"));
                    }
                }


                // Walks every block table record to find attached external references.
                using (BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead, false) as BlockTable)
                {
                    foreach (ObjectId btrId in bt)
                    {
                        using (BlockTableRecord btr = tr.GetObject(btrId, OpenMode.ForRead, false) as BlockTableRecord)
                        {
                            // Skip the anonymous blocks and layouts
                            if (btr.IsAnonymous || btr.IsLayout)
                                continue;
                            // Cannot save reference info on non-reference blocks
                            if (!btr.IsFromExternalReference && !btr.IsFromOverlayReference)
                                continue;

                            // Unloaded references are skipped along with anonymous blocks, layouts
                            // and ordinary blocks.
                            if (btr.IsUnloaded)
                                continue;
                            // resolvedPath is declared outside the loop so the last value computed
                            // survives it and can be recorded.
                            string resolvedPath = null;
                            PnPProjectFile dwg = null;
                            // Tries each project part in turn: the xref path is resolved against
                            // the owner drawing, then looked up among that part's files, and the
                            // loop stops at the first part that owns it. If no part owns it, the
                            // path resolved by the last part tried is the one recorded.
                            foreach (Project project in this.OwnerPlantProject.ProjectParts)
                            {
                                resolvedPath = project.GetXrefLocalResolvedPath(ownerPath, btr.PathName);
                                dwg = project.GetDwgByLocalResolvedPath(resolvedPath);
                                if (dwg != null) break;
                            }
                            // Only references that point outside the project are reported; xrefs
                            // to project files are left out.
                            if (dwg == null)
                            {
                                internalReferencedModels.Add(new Tuple<string, string>(resolvedPath, "XREF"));
                            }
                        }
                    }
                }
                
                tr.Commit();
                return internalReferencedModels;
            }
        }
        #endregion

        #region internal/private method

        /// <summary>
        /// Check whether the string can be parsed as a guid
        /// </summary>
        /// <param name="bStr"></param>
        /// <returns></returns>
        private bool IsGuid(string bStr)
        {
            bool isGuid = true;
            try
            {
                // Relies on the Guid constructor throwing for null or badly formatted text; any
                // exception makes the result false, e.g. "P-001.dwg" gives false.
                new Guid(bStr);
            }
            catch
            {
                isGuid = false;
            }
            return isGuid;
        }

        #endregion

        /// <summary>
        /// Event notifies listener of Drawing Add or Remove 
        /// </summary>
        public static event AddOrRemoveDrawingEventHandler AddOrRemoveDrawingEvent
        {
            add
            {
                // Handlers go into the static s_AddOrRemoveDwgEvent, so they are shared by every
                // Project instance; AddPnPDrawingFile invokes it after a drawing is added.
                s_AddOrRemoveDwgEvent += value;
            }
            remove
            {
                s_AddOrRemoveDwgEvent -= value;
            }
        }

        /// <summary>
        /// Check if a drawing file is a guid format, 
        /// then call different method to retrieve drawing file from the project
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        public PnPProjectDrawing GetDwgFile(string guid)
        {
            // Null or empty input returns null without raising the error event.
            if (string.IsNullOrEmpty(guid))
                return null;
            try
            {
                // Text that parses as a guid is treated as a drawing fingerprint and mapped to a
                // row id through DataLinksManager; anything else, such as a path, goes to the name
                // lookup. For example "C:\Proj\PID\A.dwg" fails guid parsing and is matched by its
                // file names.
                if (IsGuid(guid))
                    return GetDwgFile(DataLinksManager.GetDrawingId(guid)); // get by  drawing id
                else
                    return GetDwgFileByName(guid); // get by  drawing path name
            }
            catch (System.Exception ex)
            {
                // Errors are reported through the project's error event instead of being thrown,
                // and the caller receives null.
                var ea = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(ea);
            }
            return null;
        }

        

        /// <summary>
        /// Get Drawing file by sFile name, compared with the local resolved, absolute, universal
        /// and relative file names of the project drawings.
        /// </summary>
        /// <param name="sFile"></param>
        /// <returns></returns>
        public PnPProjectDrawing GetDwgFileByName(string sFile)
        {
            List<PnPProjectDrawing> oPnpDwgs = null;
            try
            {
                // Scans the DWG-type drawings in the order the table selection returns them and
                // returns the first match.
                oPnpDwgs = GetPnPDrawingFiles();
                if (oPnpDwgs != null)
                {
                    foreach (var oPnpDwg in oPnpDwgs)
                    {
                        // The local resolved path is tried first, then the absolute, universal and
                        // relative names, all ignoring case, so input in any of these forms finds
                        // the drawing.
                        string localfile = GetLocalResolvedFilePath(oPnpDwg);
                        if (String.Compare(localfile, sFile, StringComparison.OrdinalIgnoreCase) == 0)
                            return oPnpDwg;
                        else if (String.Compare(oPnpDwg.AbsoluteFileName, sFile, StringComparison.OrdinalIgnoreCase) == 0 ||
                                  String.Compare(oPnpDwg.UniversalFileName, sFile, StringComparison.OrdinalIgnoreCase) == 0 ||
                                  String.Compare(oPnpDwg.RelativeFileName, sFile, StringComparison.OrdinalIgnoreCase) == 0)
                            return oPnpDwg;
                    }
                }
            }
            catch (System.Exception ex)
            {
                var ea = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(ea);
            }
            return null;
        }


        /// <summary>
        /// Retrieve DwgFile by comparing the local resolved path.
        /// </summary>
        /// <param name="localPath"></param>
        /// <returns></returns>
        public PnPProjectFile GetDwgByLocalResolvedPath(string localPath)
        {
            try
            {
                // Misc projects keep their files under the MISC entry type and other projects
                // under DWG, so the query type follows the kind of project.
                foreach (var item in GetProjectItemsByType(this is MiscProject? "MISC" : "DWG"))
                {
                    PnPProjectFile oProjectFile = item as PnPProjectFile;
                    if (oProjectFile == null)
                        continue;
                    // Matching uses the local resolved path and ignores case, so the caller must
                    // pass a path resolved the same way, as CollectNonDwgXrefsForDatabase does
                    // with GetXrefLocalResolvedPath.
                    string projectFilePath = GetLocalResolvedFilePath(oProjectFile);
                    if (String.Compare(projectFilePath, localPath, StringComparison.OrdinalIgnoreCase) == 0)
                        return oProjectFile;
                }
            }
            catch (System.Exception ex)
            {
                var ea = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(ea);
            }
            return null;
        }
        /// <summary>
        /// Get Drawing file by drawing name only
        /// </summary>
        /// <param name="dwgname">file name without path</param>
        /// <returns></returns>
        public PnPProjectDrawing GetDwgByName(string dwgname)
        {
            try
            {
                var drawings = GetPnPDrawingFiles();
                if (drawings != null)
                {
                    foreach (var oPnpDwg in drawings)
                    {
                        // Only the file name without extension is compared, so "Area1" matches
                        // "Area1.dwg"; when drawings in different folders share a name, the first
                        // one found is returned.
                        if (String.Compare(Path.GetFileNameWithoutExtension(oPnpDwg.Name), dwgname, StringComparison.OrdinalIgnoreCase) == 0)
                            return oPnpDwg;
                    }
                }
            }
            catch (System.Exception ex)
            {
                var ea = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(ea);
            }

            return null;
        }
        /// <summary>
        /// Get child file by name in the folder with the given id, or in the project root if the id is not positive.
        /// </summary>
        /// <param name="ifolder"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public PnPProjectFile GetChildFileByName(int ifolder, string name)
        {
            try
            {
                PnPProjectFolder oParentFolder = null;
                // A folder id of zero or less means the project root and is passed on as a null
                // folder. A positive id that names no folder returns null instead of falling back
                // to the root.
                if (ifolder > 0)
                {
                    oParentFolder = GetFolder(ifolder);
                    if (oParentFolder == null)
                        return null;
                }

                return GetChildFileByName(oParentFolder, name);
            }
            catch (System.Exception ex)
            {
                var ea = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(ea);
            }
            return null;
        }


        /// <summary>
        /// Get child project items by name
        /// </summary>
        /// <param name="fguid"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public PnPProjectFile GetChildFileByName(string fguid, string name)
        {
            try
            {
                PnPProjectFolder oParentFolder = null;
                // An empty guid means the project root; a guid that names no folder returns null.
                if (!String.IsNullOrEmpty(fguid))
                {
                    oParentFolder = GetFolder(fguid);
                    if (oParentFolder == null)
                        return null;
                }

                return GetChildFileByName(oParentFolder, name);
            }
            catch (System.Exception ex)
            {
                var ea = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(ea);
            }

            return null;
        }

        public PnPProjectFile GetChildFileByName(PnPProjectFolder folder, string name)
        {
            try
            {
                // A null folder searches the top-level project items; otherwise only the folder's
                // direct children are searched, not nested folders.
                var oChildren = (folder == null) ? ProjectItems : folder.Children;
                foreach (var item in oChildren)
                {
                    var oDwgFile = item as PnPProjectFile;
                    // Compares the file-name part of Name, extension included, ignoring case, so
                    // "p-001.DWG" matches an item named "P-001.dwg".
                    if (oDwgFile != null && String.Compare(Path.GetFileName(oDwgFile.Name), name, StringComparison.OrdinalIgnoreCase) == 0)
                        return oDwgFile;
                }
            }
            catch (System.Exception ex)
            {
                var ea = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(ea);
            }

            return null;
        }

 
        /// <summary>
        /// Looks up by database row id; the as cast gives null when the item is not a
        /// PnPProjectDrawing.
        /// </summary>
        public PnPProjectDrawing GetDwgFile(int dwgid)
        {
            return GetProjectItem(dwgid) as PnPProjectDrawing;
        }

        /// <summary>
        /// Get PnP drawing items
        /// </summary>
        public virtual List<PnPProjectDrawing> GetPnPDrawingFiles()
        {
            // This implementation returns a list even when the lookup fails, empty if nothing was
            // gathered.
            List<PnPProjectDrawing> oDrawings = new List<PnPProjectDrawing>();
            try
            {
                // Only DWG entry rows are read, so MISC items are excluded here.
                var oArray = GetProjectItemsByType("DWG");
                foreach (var item in oArray)
                {
                    // Items that CreateProjectItem builds as other kinds are dropped by the cast.
                    var oDwg = item as PnPProjectDrawing;
                    if (oDwg != null)
                        oDrawings.Add(oDwg);
                }
            }
            catch (System.Exception ex)
            {
                var ea = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(ea);
            }

            return oDrawings;
        }

        /// <summary>
        /// Retrieve projects items by type and also Dwg items for project part except for Misc
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public List<PnPProjectItem> GetProjectItemsByType(string type)
        {
            List<PnPProjectItem> oProjectItems = new List<PnPProjectItem>();

            try
            {
                // Queries the drawings table of the project database directly; DRAWINGSTABLE and
                // DWGENTRYTYPE name the table and its entry-type column.
                PnPTable tab = DataLinksManager.GetPnPDatabase().Tables[DRAWINGSTABLE];
                string cond = null;

                // Misc entry type query is used to get non drawing items
                if (!String.IsNullOrEmpty(type))
                {
                    // The column is quoted with ToSQLIdentifier and the value with ToSQLLiteral,
                    // giving an equality test such as the entry-type column against 'DWG'. A null
                    // or empty type leaves cond null, and Select is then called without a filter.
                    cond = String.Format("{0}={1}",
                                    PnPDatabase.ToSQLIdentifier(DWGENTRYTYPE),
                                    PnPDatabase.ToSQLLiteral(type));
                }

                // Select rows using query
                PnPRow[] oPnpRows = tab.Select(cond);
                
                if (oPnpRows != null)
                {
                    foreach (var item in oPnpRows)
                    {
                        // Rows that CreateProjectItem cannot convert come back null and are
                        // skipped.
                        var oItem = CreateProjectItem(item);
                        if (oItem != null) oProjectItems.Add(oItem);
                    }
                }
            }
            catch (System.Exception)
            {
            }

            // Failures are swallowed here without raising the error event, so callers receive
            // whatever items were gathered before the failure, possibly none.
            return oProjectItems;
        }


        /// <summary>
        /// Convert PnPRowIdArray to PnPProject Items.
        /// </summary>
        /// <param name="rids"></param>
        internal List<PnPProjectItem> RowIdsToItems(PnPRowIdArray rids)
        {
            // Each row id is fetched from the project database; missing rows and rows that cannot
            // become items are skipped, a null array gives an empty list, and exceptions are not
            // caught.
            List<PnPProjectItem> items = new List<PnPProjectItem>();
            PnPDatabase pnpdb = DataLinksManager.GetPnPDatabase();
            if (rids!=null)
            {

                foreach (int rid in rids)
                {
                    PnPRow pnprow = pnpdb.GetRow(rid);
                    if (pnprow != null)
                    {
                        PnPProjectItem item = CreateProjectItem(pnprow);

                        if (item != null)
                            items.Add(item);
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Get timestamp GUID for the specified Drawing GUID.
        /// </summary>
        /// <param name="sDwgGuid"></param>
        /// <returns></returns>
        public string GetDwgLastWriteTime(string sDwgGuid)
        {
            try
            {
                // The drawing guid is mapped to its row id, and a row id of zero or less means the
                // drawing is unknown, giving an empty string.
                int drawingId = DataLinksManager.GetDrawingId(sDwgGuid);
                if (drawingId <= 0)
                    return string.Empty;
                // The value comes from the DataLinksManager cache of save-timestamp guids; null
                // means none is cached for this drawing and yields an empty string.
                var guid = DataLinksManager.GetDwgSaveTimestampGuidFromCache(drawingId);
                if (guid == null)
                    return string.Empty;
                return guid.ToString();                
            }
            catch (System.Exception ex)
            {
                var ea = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(ea);
            }
            return string.Empty;
        }


        public bool UpdateDwgLastWriteTime(string sDwgGuid, string sTimeGuid)
        {
            return false;
        }

        /// <summary>
        /// Reports whether a drawing differs from the project's record by comparing two
        /// save-timestamp guids, one cached for the drawing's row and one stored in the drawing.
        /// With an enlisted database the row id comes from the database; otherwise the drawing is
        /// found by path among the project drawings and, if no database was given, read from
        /// sDwgName into a temporary one. Missing data usually gives false, but a drawing with no
        /// stored guid on the path-based route counts as out of sync.
        /// </summary>
        public bool IsDrawingOutOfSync(string sDwgName, Database pnpDb)
        {
            try
            {
                int rowid = -1;
                if (null != pnpDb)
                {
                    // try DBReactor, if the drawing is open or associate with the project
                    rowid = DataLinksManager.GetDrawingId(pnpDb);
                    // -1 means the database is not enlisted with the project, and control falls
                    // through to the path-based check below.
                    if (rowid != -1)
                    {
                        // the sDwgName must be local resolved path.
                        var dwg = GetDwgFile(rowid);
                        if (dwg == null )
                        {
                            return false;
                        }
                        // The project's recorded workspace path for this row must equal sDwgName,
                        // ignoring case.
                        string localFile = GetResolvedWorkspaceFilePath(dwg, false);
                        // If the enlisted database is opened under another path than the one
                        // recorded, it is unenlisted and reported as in sync; e.g. sDwgName
                        // "D:\Copy\A.dwg" against a recorded "C:\Proj\A.dwg" unenlists the
                        // database and returns false.
                        if (String.Compare(sDwgName, localFile, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            if (DataLinksManager.GetDrawingId(pnpDb) > 0)
                            {
                                DataLinksManager.UnenlistDrawing(pnpDb);
                            }
                            return false;
                        }
                        var guid1 = DataLinksManager.GetDwgSaveTimestampGuidFromCache(rowid);
                        if (guid1 == null)
                        {
                            return false;
                        }
                        var guid2 = DataLinksManager.GetDwgSaveTimestampGuidFromDrawing(pnpDb);
                        if (guid2 == null)
                        {
                            return false;
                        }
                        // Any difference between the cached guid and the drawing's guid counts as
                        // out of sync; only equality is tested.
                        return (guid1.Value.CompareTo(guid2.Value) != 0);
                    }
                }
            }
            catch
            {
            }

            ////////////////////////////
            // the pnpDb is null or is not associate with the project
            //////////////////////////
            if (string.IsNullOrEmpty(sDwgName))
            {
                return false;
            }
            // Reached when no database was given, it is not enlisted, or the enlisted check threw.
            // disposeDB records whether this method opened a database of its own that it must
            // dispose.
            bool disposeDB = false;

            Guid? guid = null;
            List<PnPProjectDrawing> oPnpDwgs = GetPnPDrawingFiles();
            if (oPnpDwgs != null)
            {
                foreach (var oPnpDwg in oPnpDwgs)
                {
                    // A file-name match filters candidates before the full resolved path is
                    // compared, both ignoring case through the ignoreCase flag.
                    if (String.Compare(Path.GetFileName(oPnpDwg.AbsoluteFileName), Path.GetFileName(sDwgName), true) == 0)
                    {
                        if (String.Compare(oPnpDwg.ResolvedFilePath, sDwgName, true) == 0)
                        {
                            // A drawing without a cached timestamp guid is reported as in sync.
                            string strGuid = GetDwgLastWriteTime(oPnpDwg.Guid);
                            if (!String.IsNullOrEmpty(strGuid))
                                guid = new Guid(strGuid);
                            else
                            {
                                return false;
                            }

                            // With no database supplied, the file is read from disk into a new
                            // database with no default drawing and no document; FileShare.Read
                            // lets others keep reading the file.
                            if (null == pnpDb)
                            {
                                try               
                                {
                                    disposeDB = true;
                                    pnpDb = new Database(false, true);
                                    pnpDb.ReadDwgFile(sDwgName, FileShare.Read, true, null);
                                }
                                catch (System.Exception)
                                {
                                    // If reading fails, the partly built database is disposed and
                                    // the drawing is reported as in sync.
                                    if (pnpDb != null)
                                    {
                                        pnpDb.Dispose();
                                        return false;
                                    }
                                }
                            }
                            var guid2 = DataLinksManager.GetDwgSaveTimestampGuidFromDrawing(pnpDb);
                            // A drawing that carries no timestamp guid of its own counts as out of
                            // sync here, unlike the enlisted route above, which returns false in
                            // the same case.
                            if (guid2 == null)
                            {
                                if (disposeDB)
                                    pnpDb.Dispose();
                                return true;
                            }

                            // The temporary database is disposed before returning so the file is
                            // not left open.
                            if (disposeDB)
                                pnpDb.Dispose();
                            return (guid.Value.CompareTo(guid2.Value) != 0);
                        }
                    }
                }
            }
            // No project drawing with a matching resolved path gives false.
            return false;
        }

        public string ComposeDwgName(PnPProjectDrawing pnpDwg)
        {
            // Takes the resolved file path's name without extension, e.g. "C:\Proj\PID\P-001.dwg"
            // gives "P-001".
            return System.IO.Path.GetFileNameWithoutExtension(pnpDwg.ResolvedFilePath);
        }

        #region BackupAndRestoreOfBlankTags

        /******
         * This pair of methods is used to fixup graphics which have blank tags.
         ******/

        /*
         * This routine collects all rows for a particular drawing that should be checked for
         * missing tags before a drawing is closed and/or being synched.
         */
        internal ArrayList CollectRowsWithBlankTags(int dwgId)
        {
            ArrayList rows = new ArrayList();
            PnPDatabase pnpdatabase = DataLinksManager.GetPnPDatabase();
            // Each pair names a tag-enlisted table (Key) and its tag column (Value); tables
            // missing from the database are skipped.
            KeyValuePair<string, string>[] ashkv = DataLinksManager.GetTagEnlistedColumns("PnPTagRegistry");
            for (int i = 0; i < ashkv.Length; ++i)
            {
                try  // may need to protect from missing tables etc.
                {
                    KeyValuePair<string, string> kv = (KeyValuePair<string, string>)ashkv[i];
                    String tabName = kv.Key;
                    if (!pnpdatabase.Tables.Contains(tabName))
                        continue;

                    PnPTable table = pnpdatabase.Tables[tabName];
                    if (table == null)
                        continue;

                    // Limits the search to the rows belonging to drawing dwgId, then keeps rows
                    // whose tag column is an empty string or null.
                    PnPRowIdArray rids = DataLinksManager.SelectAcPpRowIds(dwgId, tabName);
                    string cond = String.Format("{0}={1} or {0} is null", PnPDatabase.ToSQLIdentifier(kv.Value),
                         PnPDatabase.ToSQLLiteral(String.Empty));
                    foreach (PnPRow row in table.Select(cond, rids, false))
                    {
                        // Row ids, not rows, go into the untyped ArrayList; RebuildBlankTags reads
                        // them back as ints.
                        rows.Add(row.RowId);
                    }
                }
                catch (System.SystemException)  // trap table not found or filter problems
                {
                }
            }
            // add PipeLines, because, though, is not enlisted
            if (pnpdatabase.Tables.Contains("PipeLines"))
            {
                PnPTable pipelinesTab = pnpdatabase.Tables["PipeLines"];
                try // may need to protect from missing tables etc.
                {
                    // PipeLines rows are checked the same way, using the fixed Tag column.
                    PnPRowIdArray rids = DataLinksManager.SelectAcPpRowIds(dwgId, "PipeLines");
                    string cond = String.Format("{0}={1} or {0} is null", PnPDatabase.ToSQLIdentifier("Tag"),
                            PnPDatabase.ToSQLLiteral(String.Empty));
                    foreach (PnPRow row in pipelinesTab.Select(cond, rids, false))
                    {
                        rows.Add(row.RowId);
                    }
                }
                catch (System.SystemException)  // trap table not found or filter problems
                {}

            }
            return rows;
        }

        /*
         * This method is to recreate possible blank tags on objects. This method uses the tag format of
         * each class to rebuild the tags and makes them unique if needed. 
         */
        internal void RebuildBlankTags(int dwgId)
        {
            try // protect from any issues that should not affect the current transaction
            {
                // Row ids come from CollectRowsWithBlankTags. The whole rebuild sits in one try,
                // so an unexpected error stops the remaining rows and is reported through the
                // error event without reaching the caller.
                ArrayList entityList = CollectRowsWithBlankTags(dwgId);
                PnPDatabase db = DataLinksManager.GetPnPDatabase();
                FormatToolsUtil formatToolsUtil = new FormatToolsUtil();
                PnPCommonUtilsDbxMgd pnpCommonUtilsDbxMgd = new PnPCommonUtilsDbxMgd();
                // Caches each class's tag format so the table attribute and format lookup run once
                // per class; a class with no table is not cached and is looked up again each time.
                Dictionary<string, string> tableTagFormats = new Dictionary<string, string>();
                StringCollection tagValues = new StringCollection();
                StringCollection colNames = new StringCollection();
                // SetProperties takes parallel collections of names and values, and only the Tag
                // column is written.
                colNames.Add("Tag");

                foreach (int entityId in entityList)
                {
                    // The object's class name is also used as its table name in the database.
                    string classname = DataLinksManager.GetObjectClassname(entityId);
                    string tagFormat = null;

                    if (tableTagFormats.ContainsKey(classname))
                        tagFormat = tableTagFormats[classname];
                    else
                    {
                        // The tag format is read from the project part that this project is
                        // registered under in the owning plant project.
                        Project pnpDwgArray = OwnerPlantProject.ProjectParts[OwnerPlantProject.ProjectPartName(this)];
                        
                        PnPTable table = db.Tables[classname];  // we need to get this table's attribute
                        if (table != null)
                        {
                            // The table's TagFormatName attribute names the format, and
                            // GetTagFormat resolves it to the format string; the description is
                            // discarded.
                            string name = table.GetTableAttributeValue("TagFormatName");
                            pnpDwgArray.GetTagFormat(name, out tagFormat, out string description);
                            tableTagFormats.Add(classname, tagFormat);
                        }
                    }

                    // A class with no format, or an empty one, keeps its blank tag.
                    if (tagFormat != null && tagFormat.Length > 0)  // only need to set if tag format  exists
                    {
                        // Builds a tag value for entityId from the class format.
                        string tagValue = formatToolsUtil.RebuildTagValue(tagFormat, "", entityId, DataLinksManager);

                        // before setting the final new name, we must ensure it is unique, not guaranteed to be at this point.
                        int pnpdocId = -1;
                        int pnpdwgId = -1;
                        // When the rebuilt tag is not unique, "?" is appended, e.g. "P-101"
                        // becomes "P-101?"; the suffixed value is not checked again.
                        if (!pnpCommonUtilsDbxMgd.isTagUnique(DataLinksManager, tagValue, ref pnpdocId, ref pnpdwgId, entityId))
                            tagValue += "?";

                        tagValues.Clear();
                        tagValues.Add(tagValue);
                        // The value returned by setTagIsBeingAssigned is passed back to it after
                        // the write, restoring the earlier setting whether the write succeeds or
                        // throws DLException.
                        int txBeforeSet = pnpCommonUtilsDbxMgd.setTagIsBeingAssigned(entityId);
                        try
                        {
                            DataLinksManager.SetProperties(entityId, colNames, tagValues);
                        }
                        catch (DLException)
                        {
                            // A failed write leaves that row's tag blank and moves on to the next
                            // row.
                            pnpCommonUtilsDbxMgd.setTagIsBeingAssigned(txBeforeSet);
                            continue;
                        }
                        pnpCommonUtilsDbxMgd.setTagIsBeingAssigned(txBeforeSet);
                    }
                }
            }
            catch (System.Exception ex)
            {
                var ea = new ProjectErrorOccurredEventArgs(this, ex.Message, ex);
                FireErrorOccurred(ea);
            }
        }

        // end of internal code for fix of blank tags in project containers

        /// <summary>
        /// Add Drawing file to current project
        /// </summary>
        /// <param name="sFile">Drawing file name</param>
        /// <param name="sParentGuid">Guid of parent folder</param>
        /// <param name="sTitle"></param>
        /// <returns>The guid of the new saved drawing, if return string.Empty, the drawing is saved unsucessfully</returns>
        public string AddPnPDrawingFile(string sFile, string sParentGuid,
            string sTitle
            , ref bool FileAlreadyExists, ref bool IllegalXrefs)
        {
            // Overload kept so that there are no regressions in API.
            PnPSyncConflicts conflicts = null;
            // Passes a null conflicts holder and discards the out-of-sync ids; the seven-argument
            // overload then turns xref validation on.
            PnPRowIdArray dwgOutOfSync;
            return AddPnPDrawingFile(sFile, sParentGuid, sTitle, ref FileAlreadyExists, ref IllegalXrefs, ref conflicts, out dwgOutOfSync);
        }

        /// <summary>
        /// [NOV-09-2007]
        /// This method is just an updated version of the above method to accommodate changes required for the new
        /// synchronization engine.
        /// </summary>
        /// <param name="sFile"></param>
        /// <param name="sParentGuid"></param>
        /// <param name="sTitle"></param>
        /// <param name="FileAlreadyExists"></param>
        /// <param name="IllegalXrefs"></param>
        /// <param name="conflicts"></param>
        /// <param name="dwgOutOfSync"></param>
        /// <returns></returns>
        public string AddPnPDrawingFile(string sFile, string sParentGuid,
            string sTitle
            , ref bool FileAlreadyExists, ref bool IllegalXrefs
            , ref PnPSyncConflicts conflicts, out PnPRowIdArray dwgOutOfSync)
        {
            // Xref validation is on for this overload.
            return this.AddPnPDrawingFile(sFile, sParentGuid, sTitle, true, ref FileAlreadyExists, ref IllegalXrefs, ref conflicts, out dwgOutOfSync);
        }

        /// <summary>
        /// [NOV-09-2007]
        /// </summary>
        /// <param name="sFile"></param>
        /// <param name="sParentGuid"></param>
        /// <param name="sTitle"></param>
        /// <param name="bValidateXref"></param>
        /// <param name="FileAlreadyExists"></param>
        /// <param name="IllegalXrefs"></param>
        /// <returns></returns>
        public string AddPnPDrawingFile(string sFile, string sParentGuid,
            string sTitle, bool bValidateXref
            , ref bool FileAlreadyExists, ref bool IllegalXrefs)
        {
            // Lets the caller turn off xref validation while dropping the conflicts and
            // out-of-sync results.
            PnPSyncConflicts conflicts = null;
            PnPRowIdArray dwgOutOfSync;
            return AddPnPDrawingFile(sFile, sParentGuid, sTitle, bValidateXref, ref FileAlreadyExists, ref IllegalXrefs, ref conflicts, out dwgOutOfSync);
        }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="sFile"></param>
        /// <param name="sParentGuid"></param>
        /// <param name="sTitle"></param>
        /// <param name="bValidateXref"></param>
        /// <param name="FileAlreadyExists"></param>
        /// <param name="IllegalXrefs"></param>
        /// <param name="conflicts"></param>
        /// <param name="dwgIdsOutOfSync"></param>
        /// <returns></returns>
        public virtual string AddPnPDrawingFile(string sFile, string sParentGuid,
            string sTitle, bool bValidateXref
            , ref bool FileAlreadyExists, ref bool IllegalXrefs
            , ref PnPSyncConflicts conflicts, out PnPRowIdArray dwgIdsOutOfSync)
        {
            // assertLatestXmlState runs before anything is validated or changed.
            assertLatestXmlState();
            dwgIdsOutOfSync = null;
            // With validation on, illegal xrefs end the add with an empty result before
            // FireDrawingBeginAdd, so no begin/end event pair is raised; the xrefs are checked
            // without conversion.
            if (bValidateXref)
            {
                bool bConvertXrefs = false;
                IllegalXrefs = !AllXrefsAreLegal(sFile, bConvertXrefs);
                if (IllegalXrefs)
                {
                    return String.Empty;
                }
            }
            string strFingerPrint = String.Empty;
            bool bEnlisted = false;
            // From here FireDrawingEndAdd always runs in finally, carrying bEnlisted, which
            // becomes true only after the drawing row has been parented.
            FireDrawingBeginAdd(sFile);
            try
            {
                #region Check if the sFile is already exists in the project

                // Collect all running 'out of sync' drawings, so we can determine whether the current list
                // of drawings O-o-S in the project may get affected due to the below action.
                Dictionary<int, bool> setDwgsOutOfSync = GetOutOfSyncDwgSet();

                // GetFingerprintGuid returns the drawing's fingerprint guid and sets
                // FileAlreadyExists and conflicts; an existing file or an empty guid ends the
                // method with that value and no add event.
                strFingerPrint = GetFingerprintGuid(sFile, sTitle, ref FileAlreadyExists, ref conflicts);

                // The set taken before the call is compared with the state after it, and the
                // difference is handed back in dwgIdsOutOfSync.
                dwgIdsOutOfSync = GetOutOfSyncDiff(setDwgsOutOfSync);

                // if the file already exists in the database, so there is no need to add it again.
                if (FileAlreadyExists || String.IsNullOrEmpty(strFingerPrint))
                    return strFingerPrint;   // no event notifications if item already exists?

                #endregion

                // The fingerprint is mapped to its row id, and the row is placed under the folder
                // whose guid is sParentGuid.
                int rowid = DataLinksManager.GetDrawingId(strFingerPrint);
                SetItemParent(rowid, sParentGuid, true);
                bEnlisted = true;

                // Invoke event handler
                if (s_AddOrRemoveDwgEvent != null)
                {
                    string projectPart = string.Empty;
                    {
                        projectPart = OwnerPlantProject.ProjectPartName(this);
                    }
                    // Listeners are notified only when this project has a non-empty part name in
                    // the owning plant project; the last argument is true on this add path.
                    if (!string.IsNullOrEmpty(projectPart))
                        s_AddOrRemoveDwgEvent.Invoke(this, new AddOrRemoveDrawingEventArgs(strFingerPrint, projectPart, true));
                }
                return strFingerPrint;
            }
            finally
            {
                FireDrawingEndAdd(sFile, bEnlisted);
            }
        }


        /// <summary>
        /// Updates the drawing's project record from db under the file name name, keeps its folder,
        /// rebuilds the stored names if the file name changed, then accepts changes for the ids in
        /// the out-of-sync diff and returns them.
        /// </summary>
        public PnPRowIdArray UpdatePnPDrawing(Database db, string name, ref PnPSyncConflicts conflicts)
        {
            // The parent folder guid is read before the update so it can be reapplied afterwards.
            string strParentFolderGuid = null;
            PnPProjectDrawing pnpdwg = GetDwgFile(db.FingerprintGuid);
            if (pnpdwg != null)
                 strParentFolderGuid = pnpdwg.Folder;

            // Collect all running 'out of sync' drawings, so we can determine whether the current list
            // of drawings O-o-S in the project may get affected due to the below action.
            Dictionary<int, bool> setDwgsOutOfSync = GetOutOfSyncDwgSet();

            // Update the drawing
            DataLinksManager.UpdateDrawing(db, name, ref conflicts);
            // The drawing is fetched again by fingerprint after the update, and its folder is set
            // back to the saved guid.
            pnpdwg = GetDwgFile(db.FingerprintGuid);
            // restore the folder
            if (pnpdwg != null && !string.IsNullOrEmpty(strParentFolderGuid))
            {
                if (pnpdwg != null && !string.IsNullOrEmpty(strParentFolderGuid))
                    DataLinksManager.SetItemParent(pnpdwg.Id, strParentFolderGuid);
            }

            // check proj file name 
            string sFName = Path.GetFileName(name);
            // When the file name differs, e.g. the file is saved as P-002.dwg over a record named
            // P-001.dwg, every stored name is rebuilt from name: absolute, relative to the project
            // XML's folder, and as a UNC path.
            if (pnpdwg != null && String.Compare(pnpdwg.Name, sFName, StringComparison.OrdinalIgnoreCase) != 0)
            {
                string dir = Path.GetDirectoryName(this.m_strProjectXML);
                pnpdwg.Name = sFName;
                pnpdwg.AbsoluteFileName = name;
                pnpdwg.RelativeFileName = FileHelper.RelativePathTo(dir, name);
                pnpdwg.UniversalFileName = ShareCollection.PathToUnc(name);
                UpdateProjectDrawing(pnpdwg, false);
            }

            PnPRowIdArray dwgOutOfSync = GetOutOfSyncDiff(setDwgsOutOfSync);
            // AcceptChanges is given only the ids in the diff, and the same ids are returned to
            // the caller.
            DataLinksManager.GetPnPDatabase().AcceptChanges(dwgOutOfSync);
            return dwgOutOfSync;
        }

        #endregion
    }


  

    

   
}
