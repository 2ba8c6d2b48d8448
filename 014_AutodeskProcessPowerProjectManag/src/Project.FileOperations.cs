using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Interop;
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.ObjectManager;
using Autodesk.ProcessPower.PnP3dObjectManager;
using Autodesk.ProcessPower.PnPDataLinks;
using Autodesk.ProcessPower.PnPObjectManager;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Xml;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Runtime.CompilerServices;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using Autodesk.ProcessPower.PnPDataObjects;

namespace Autodesk.ProcessPower.ProjectManager
{
    //***********************************************************************
    /// <summary>
    /// This abstract class represents a PlantProjectPart definition
    /// as read from a PnP definition file
    /// </summary>
    //***********************************************************************
    public abstract partial class Project : XmlDocument
    {
        #region Methods

        //***********************************************************************
        /// <summary>
        /// Recursively walk xref tests and determine if x-refs are valid
        /// </summary>
        /// <param name="sProjType"> Name of current project type (used to exclude other project file types like spiral) </param>
        /// <param name="bTreatNonProjectFileAsValid"> Should non-project files be considered legal? </param>
        /// <param name="bNonProject"> Was a non project file discovered? </param>
        /// <param name="bCrossPart"> Was non conforming project part discovered? </param>
        /// <param name="xrefPath"> Used to track if we've already checked this cross ref </param>
        /// <returns>FALSE if non-project file is encountered, TRUE if all x-refs are legal</returns>
        //***********************************************************************
        protected bool NestedXRefsAreLegal(Database db, string sProjType, bool bTreatNonProjectFileAsValid, ref bool bNonProject, ref bool bCrossPart, StringCollection xrefPath)
        {
            bool bRet = true;
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = trans.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;

                foreach (ObjectId btrId in bt)
                {
                    BlockTableRecord btr = trans.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;

                    if (btr.IsFromExternalReference || btr.IsFromOverlayReference)
                    {

                        string sPath;
                        // The xref path is resolved against the host drawing's folder, so a
                        // relative PathName becomes absolute; an absolute PathName is returned
                        // unchanged by Path.Combine.
                        sPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(db.Filename), btr.PathName));

                        // A missing file or a path already on the visited list skips only this
                        // xref; later xrefs in the same drawing are still examined.
                        if (String.IsNullOrEmpty(sPath) || !System.IO.File.Exists(sPath) || xrefPath.Contains(sPath.ToLower()))
                        {
                            bRet = true;
                            //nothing to see here, or it was already checked
                            continue;
                        }

                        // Paths are stored lower-cased so the visited check is case-insensitive;
                        // this list is what stops a cycle of xrefs from recursing forever.
                        xrefPath.Add(sPath.ToLower());

                        //  Open the candidate xref database read-only.
                        using (Database xRefDwg = new Database(false, true))
                        {
                            try
                            {
                                // The xref is read as a side database without opening it in the
                                // editor; FileShare.ReadWrite lets the read succeed while another
                                // session has the file open.
                                xRefDwg.ReadDwgFile(sPath, System.IO.FileShare.ReadWrite, true, null);
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception)
                            {
                                // An unreadable xref is treated as legal and, like the
                                // missing-file case, ends the scan of the current drawing.
                                bRet = true;
                                break;
                            }
                            bool bHasNoVersion = false;

                            //
                            //  Get its fingerprint guid and determine if it it was opened as a project file.
                            //

                            string itemFingerPrint = xRefDwg.FingerprintGuid;
                            int dwgID = DataLinksManager.GetDrawingId(itemFingerPrint);
                            // An empty part type means the drawing carries no part tag; it is then
                            // split by whether it carries a version.
                            string sTemp = PnPProjectUtils.GetProjectPartTypeFromDrawingFile(xRefDwg);
                            if (String.IsNullOrEmpty(sTemp))
                            {
                                if (PnPProjectUtils.DoesDrawingHaveVersion(xRefDwg))
                                {
                                    // A versioned drawing without a part tag only counts as
                                    // same-part when the current project type is PnId.
                                    if (String.Compare(sProjType, "PnId", true) != 0)
                                        bCrossPart = true;
                                    // In .NET you can only refer to Xref P&IDs
                                }
                                else
                                {
                                    bHasNoVersion = true;
                                }
                            }
                            else
                            {
                                if (String.Compare(sTemp, sProjType, true) != 0)
                                    bCrossPart = true;
                            }

                            // A cross-part xref fails the whole check at once; nothing further
                            // down the tree is visited.
                            bRet = !bCrossPart;
                            if (bCrossPart)
                                break;

                            // When non-project files are allowed, bNonProject is reset here, so a
                            // value set by an earlier sibling or a deeper level is cleared.
                            if (bTreatNonProjectFileAsValid)
                                bNonProject = false;
                            else
                            {
                                // Piping rejects any unversioned drawing and any drawing unknown
                                // to the DataLinksManager (id -1); other non-PnId types reject
                                // only versioned drawings that are unknown.
                                if (String.Compare(sProjType, "Piping", true) == 0)
                                    bNonProject = (bHasNoVersion || (dwgID == -1));
                                else if (String.Compare(sProjType, "PnId", true) == 0)
                                {
                                    bNonProject = false;
                                    // In .NET we treat all .dwgs as legal for PnID
                                }
                                else
                                    bNonProject = !bHasNoVersion && (dwgID == -1);
                            }
                            bRet = !(bNonProject);
                            if (bNonProject)
                                break;

                            // Recursion shares the same ref flags and visited list, so the flags
                            // hold the result of the deepest failing xref.
                            bRet = NestedXRefsAreLegal(xRefDwg, sProjType, bTreatNonProjectFileAsValid, ref bNonProject, ref bCrossPart, xrefPath);
                            if (!bRet)
                                break;
                        }
                    }
                }
            }
            // True means every reachable xref was legal, missing, unreadable or already visited.
            return bRet;
        }

        //***********************************************************************
        /// <summary>
        /// This function is called to recursively test xrefs to see
        /// if they are legal for the current project type
        /// </summary>
        /// <param name="sFile"> Full file name path </param>
        /// <param name="bTreatNonProjectFileAsValid"> Should non-project files be considered legal? </param>
        /// <returns>FALSE if non-project file is encountered, TRUE if all x-refs are legal</returns>
        //***********************************************************************
        public virtual bool AllXrefsAreLegal(string sFile, bool bTreatNonProjectFileAsValid)
        {
            bool bRet = true;

            //
            //  Get the current project type
            //

            string sProjType = string.Empty;
            // The project type is taken from this part's name in the owning plant project, e.g.
            // "Piping" or "PnId".
            sProjType = OwnerPlantProject.ProjectPartName(this);

            if (String.Compare(sProjType, "PnId", true) == 0)
            {
                // PnId always allows non-project drawings, whatever the caller passed.
                bTreatNonProjectFileAsValid = true;
                // In .NET we treat all .dwgs as legal for PnID
            }

            using (Database sourceDwg = new Database(false, true))
            {
                try
                {
                    sourceDwg.ReadDwgFile(sFile, System.IO.FileShare.ReadWrite, true, null);
                }
                catch (Exception)
                {
                    // A source drawing that cannot be read is reported as legal rather than
                    // blocking the caller.
                    return true;
                }

                bool bNonProject = false;
                bool bCrossPart = false;
                StringCollection xrefPath = new StringCollection();
                // The source drawing is seeded into the visited list so an xref back to it is
                // skipped instead of recursed into.
                xrefPath.Add(sFile.ToLower());
                bRet = NestedXRefsAreLegal(sourceDwg, sProjType, bTreatNonProjectFileAsValid, ref bNonProject, ref bCrossPart, xrefPath);
            }
            return bRet;
        }

        //***********************************************************************
        /// <summary>
        /// Move an existing file within the same project
        /// if parentid is less than or equal to 0 then we are moving the drawing to the project root folder
        /// </summary>
        /// <param name="id"></param>
        /// <param name="parentid"></param>
        /// <returns></returns>
        //***********************************************************************
        public bool MoveProjectFile(int id, int parentid, string rootRelPath, bool bCommit, bool bMoveFile)
        {
            // Ids of zero or less never name a stored item.
            if (id <= 0)
                return false;

            PnPProjectFile f = GetProjectItem(id) as PnPProjectFile;
            if (f == null)
                return false;

            PnPDatabase pnpdb = DataLinksManager.GetPnPDatabase();
            PnPRowIdArray pRowIdArray = new PnPRowIdArray();
            pRowIdArray.AddLast(id);

            PnPProjectFolder parentFolder = null;
            string strParentGuid = string.Empty;

            // A parentid of zero or less means the project root; strParentGuid then stays empty
            // and is passed as the root parent.
            if (parentid > 0)
            {
                parentFolder = GetFolder(parentid);
                if (parentFolder == null)
                    return false;

                strParentGuid = parentFolder.Guid;
            }

            try
            {
                //
                //  Move the drawing on disk if requested
                //
                if (bMoveFile)
                {
                    string sNewDir = string.Empty;
                    if (parentFolder == null)
                        sNewDir = ResolvedProjectDwgDirectory;
                    else
                        sNewDir = GetLocalResolvedFolderPath(parentFolder);

                    if (String.IsNullOrEmpty(sNewDir))
                        return false;

                    string sOldFile = GetLocalResolvedFilePath(f);
                    string sMovedFile = System.IO.Path.Combine(sNewDir, f.Name);

                    // Full paths are compared case-insensitively so a move to the same folder,
                    // written differently, does not touch the disk.
                    if (String.Compare(System.IO.Path.GetFullPath(sOldFile), System.IO.Path.GetFullPath(sMovedFile), true) != 0)
                    {
                        // RenameFile is called with bCommit false so the row change is committed,
                        // if at all, together with the parent change below.
                        if (!RenameFile(f, sMovedFile, false))
                            return false;
                    }
                }
                //
                //  Just calculate a new relative path without physically moving anything
                //
                else
                {
                    string sPath = string.Empty;
                    if (parentFolder == null)
                        sPath = rootRelPath;
                    else
                        sPath = parentFolder.RelativeFolderPath;

                    // With no physical move, an empty rootRelPath for a root move is a failure,
                    // not a move to an empty relative path.
                    if (String.IsNullOrEmpty(sPath))
                        return false;

                    string sOldRelPath = f.RelativeFileName;
                    string sMovedRelPath = System.IO.Path.Combine(sPath, f.Name);

                    if (String.Compare(sOldRelPath, sMovedRelPath, true) != 0)
                    {
                        f.RelativeFileName = System.IO.Path.Combine(sPath, f.Name);
                        if (!UpdateProjectItem(f, false))
                            return false;
                    }
                }

                // Update the parent folder id
                DataLinksManager.SetItemParent(id, strParentGuid);

                // Only the moved item's row is accepted; when bCommit is false the caller owns
                // committing or rolling back.
                if (bCommit)
                    pnpdb.AcceptChanges(pRowIdArray);
            }
            catch (Exception e)
            {
                ProjectErrorOccurredEventArgs args = new ProjectErrorOccurredEventArgs(this, e.Message, e);
                FireErrorOccurred(args);

                // Rollback errors are swallowed so the original error is the one reported.
                try
                {
                    if (bCommit)
                        pnpdb.RejectChanges(pRowIdArray);
                }
                catch { }

                return false;
            }
            return true;
        }


        //***********************************************************************
        /// <summary>
        /// Move an existing folder within the same project
        /// if parentid is less than or equal to 0 then we are moving the folder to the project root folder
        /// </summary>
        /// <param name="id"></param>
        /// <param name="parentid"></param>
        /// <param name="bCommit"></param>
        /// <param name="bMoveOnDisk"></param>
        /// <param name="bPhysicallyMove"></param>
        /// <returns></returns>
        //***********************************************************************
        public bool MoveProjectFolder(int id, int parentid, string rootRelPath, bool bCommit, bool bMoveOnDisk, bool bPhysicallyMove)
        {
            // Same id and parent rules as MoveProjectFile: zero or less fails for the folder, and
            // means root for the parent.
            if (id <= 0)
                return false;

            PnPProjectFolder f = GetFolder(id);
            if (null == f)
                return false;

            PnPDatabase pnpdb = DataLinksManager.GetPnPDatabase();
            PnPRowIdArray pRowIdArray = new PnPRowIdArray();
            pRowIdArray.AddLast(id);

            PnPProjectFolder parentFolder = null;
            string parentGuid = string.Empty;

            if (parentid > 0)
            {
                parentFolder = GetFolder(parentid);
                if (parentFolder == null)
                    return false;

                parentGuid = parentFolder.Guid;
            }

            try
            {
                //
                //  Update the folder and all its children on disk
                //
                if (bMoveOnDisk)
                {
                    //
                    //  Move the folder on disk if requested
                    //

                    if (bPhysicallyMove)
                    {
                        string sRootDir = string.Empty;
                        if (parentFolder == null)
                            sRootDir = ResolvedProjectDwgDirectory;
                        else
                            sRootDir = GetLocalResolvedFolderPath(parentFolder);

                        if (string.IsNullOrEmpty(sRootDir))
                            return false;

                        string sOldDwgPath = GetLocalResolvedFolderPath(f);
                        string sNewDwgPath = System.IO.Path.Combine(sRootDir, f.Name);

                        //  If they differ
                        if (String.Compare(sOldDwgPath, sNewDwgPath, StringComparison.InvariantCultureIgnoreCase) != 0)
                        {
                            //  Make sure the new path doesn't already exist
                            if (System.IO.Directory.Exists(sNewDwgPath))
                                return false;

                            //  Move the file and folder on disk
                            if (System.IO.Directory.Exists(sOldDwgPath))
                                System.IO.Directory.Move(sOldDwgPath, sNewDwgPath);
                        }

                        //  Update the root of the updated folder structure
                        FileHelper fh = new FileHelper(System.IO.Path.GetDirectoryName(m_strProjectXML), sNewDwgPath);

                        f.RelativeFolderPath = fh.RelativeFileName;
                        f.UniversalFileName = fh.UNCFileName;
                        f.AbsoluteFolderPath = sNewDwgPath;
                    }
                    //
                    //  Just calculate a new relative path without physically moving anything
                    //
                    else
                    {
                        string sPath = parentFolder == null ? rootRelPath : parentFolder.RelativeFolderPath;
                        if (string.IsNullOrEmpty(sPath))
                            return false;

                        f.RelativeFolderPath = System.IO.Path.Combine(sPath, f.Name);
                    }

                    // The return value is ignored here; a failed row update does not stop the
                    // child updates.
                    UpdateProjectItem(f, false);

                    // Breadth-first walk of the subtree: each folder's paths are rebuilt from its
                    // parent's already updated paths, so a parent must be dequeued before its
                    // children.
                    Queue<PnPProjectFolder> folders = new Queue<PnPProjectFolder>();
                    folders.Enqueue(f);

                    //  Update all the children absolute and relative file paths
                    while (folders.Count > 0)
                    {
                        PnPProjectFolder cf = folders.Dequeue();
                        string sRelParentFolder = cf.RelativeFolderPath;
                        string sAbsParentFolder = cf.AbsoluteFolderPath;
                        string sUNCParentFolder = cf.UniversalFileName;

                        foreach (PnPProjectItem i in cf.Children)
                        {
                            //  Are we dealing with a folder?
                            PnPProjectFolder if1 = i as PnPProjectFolder;

                            //
                            //  Process any child folders
                            //
                            if (if1 != null)
                            {
                                //  Add this child folder to our list to process all of its children
                                folders.Enqueue(if1);

                                // The child's current name is read from its resolved path before
                                // that path is rewritten below.
                                string sCurrentName = System.IO.Path.GetFileName(GetLocalResolvedFolderPath(if1));

                                // Empty parent values leave the child's matching path as it was;
                                // in the non-physical branch only the relative path is set, so
                                // absolute and UNC paths can stay stale.
                                if (!string.IsNullOrEmpty(sRelParentFolder))
                                    if1.RelativeFolderPath = System.IO.Path.Combine(sRelParentFolder, sCurrentName);
                                if (!string.IsNullOrEmpty(sAbsParentFolder))
                                    if1.AbsoluteFolderPath = System.IO.Path.Combine(sAbsParentFolder, sCurrentName);
                                if (!string.IsNullOrEmpty(sUNCParentFolder))
                                    if1.UniversalFileName = System.IO.Path.Combine(sUNCParentFolder, sCurrentName);
                            }
                            else
                            {
                                PnPProjectFile ifile = i as PnPProjectFile;

                                //
                                //  Process any child drawings
                                //
                                if (ifile != null)
                                {
                                    string sCurrentName = ifile.Name;

                                    if (!string.IsNullOrEmpty(sRelParentFolder))
                                        ifile.RelativeFileName = System.IO.Path.Combine(sRelParentFolder, sCurrentName);
                                    if (!string.IsNullOrEmpty(sAbsParentFolder))
                                        ifile.AbsoluteFileName = System.IO.Path.Combine(sAbsParentFolder, sCurrentName);
                                    if (!string.IsNullOrEmpty(sUNCParentFolder))
                                        ifile.UniversalFileName = System.IO.Path.Combine(sUNCParentFolder, sCurrentName);
                                }
                            }

                            //  Update each child
                            pRowIdArray.AddLast(i.Id);
                            // Each child row is added to the commit set so that AcceptChanges or
                            // RejectChanges covers the whole subtree with the folder.
                            UpdateProjectItem(i, false);
                        }
                    }
                }

                // Finally update the parent folder id
                DataLinksManager.SetItemParent(id, parentGuid);

                if (bCommit)
                    pnpdb.AcceptChanges(pRowIdArray);
            }
            catch (Exception e)
            {
                ProjectErrorOccurredEventArgs args = new ProjectErrorOccurredEventArgs(this, e.Message, e);
                FireErrorOccurred(args);

                try
                {
                    if (bCommit)
                        pnpdb.RejectChanges(pRowIdArray);
                }
                catch { }

                return false;
            }
            return true;
        }

        //***********************************************************************
        /// <summary>
        /// set the parent id of a project item
        /// </summary>
        /// <param name="id"></param>
        /// <param name="parentid"></param>
        /// <returns></returns>
        //***********************************************************************
        [Browsable(false)]
        protected bool SetItemParent(int id, string parentguid, bool bCommit)
        {
            PnPDatabase pnpdb = DataLinksManager.GetPnPDatabase();
            PnPRowIdArray pRowIdArray = new PnPRowIdArray();
            pRowIdArray.AddLast(id);

            try
            {
                // The parent is given by guid; an empty guid is what the move methods pass for the
                // project root.
                DataLinksManager.SetItemParent(id, parentguid);
                if (bCommit)
                    pnpdb.AcceptChanges(pRowIdArray);
            }
            catch (Exception e)
            {
                ProjectErrorOccurredEventArgs args = new ProjectErrorOccurredEventArgs(this, e.Message, e);
                FireErrorOccurred(args);

                try
                {
                    if (bCommit)
                        pnpdb.RejectChanges(pRowIdArray);
                }
                catch { }

                return false;
            }
            return true;
        }

        //***********************************************************************
        /// <summary>
        /// Removes and re-adds the drawing to the DLM
        /// </summary>
        /// <param name="pdwg"></param>
        /// <returns></returns>
        //***********************************************************************
        public PnPProjectFile UpdateDrawing(PnPProjectFile pdwg)
        {
            try
            {
                // The drawing is dropped from the DataLinksManager before it is read again, so it
                // is re-added as a new entry.
                PnPProjectUtils.RemoveDrawingFromDataLinksManager(pdwg.OwnerProject, pdwg.Guid, pdwg.ResolvedFilePath, pdwg.Id);

                using (Database db = new Database(false, true))
                {
                    db.ReadDwgFile(pdwg.AbsoluteFileName, System.IO.FileShare.ReadWrite, true, null);
                    PnPSyncConflicts conflicts = null;

                    // bForceNewGuid true gives the drawing a fresh fingerprint so it cannot
                    // collide with its old entry; the file is then saved under that guid.
                    string guid = AddDrawingToProject(null, db, pdwg.AbsoluteFileName, pdwg.Name, pdwg.OwnerProject.PartName, false, ref conflicts, true);
                    // The lookup uses the new guid; an empty guid from a failed add leads to
                    // whatever GetDwgFile returns for it.
                    return GetDwgFile(guid);
                }
            }
            catch (Exception e)
            {
                ProjectErrorOccurredEventArgs args = new ProjectErrorOccurredEventArgs(this, e.Message, e);
                FireErrorOccurred(args);
            }
            // Any failure, including one after the removal succeeded, ends here with null.
            return null;
        }

        //***********************************************************************
        /// <summary>
        /// Creates the specified directory (if it's not already there)
        /// </summary>
        /// <param name="path"></param>
        //***********************************************************************
        internal void VerifyCreateFolder(string path)
        {
            // Null or empty paths are ignored, so a file name with no directory part creates
            // nothing.
            if (!string.IsNullOrEmpty(path) && !System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }

        }

        //***********************************************************************
        /// <summary>
        /// Rename a PnP drawing file.
        /// </summary>
        /// <param name="pdwg"></param>
        /// <param name="newDwgName"></param>
        //***********************************************************************
        public bool RenameFile(PnPProjectFile pdwg, string newDwgName, bool bCommit)
        {
            if (pdwg == null)
                return false;

            string sOldDwgPath = GetLocalResolvedFilePath(pdwg);

            // When the old file is missing on disk, only the stored names are updated below.
            if (System.IO.File.Exists(sOldDwgPath))
            {
                System.IO.FileAttributes eAttribOld = System.IO.FileAttributes.Normal;

                try
                {
                    eAttribOld = System.IO.File.GetAttributes(sOldDwgPath);

                    // The read-only bit is cleared first because File.Move can fail on a read-only
                    // source.
                    if ((eAttribOld & System.IO.FileAttributes.ReadOnly) != 0)
                        System.IO.File.SetAttributes(sOldDwgPath, eAttribOld & ~(System.IO.FileAttributes.ReadOnly));

                    // Create the destination folder if it doesn't exist yet.
                    VerifyCreateFolder(System.IO.Path.GetDirectoryName(newDwgName));


                    //  Move the file on disk.
                    System.IO.File.Move(sOldDwgPath, newDwgName);

                    // The read-only bit is put back on the moved file; a failure to do so does not
                    // fail the rename.
                    if ((eAttribOld & System.IO.FileAttributes.ReadOnly) != 0)
                    {
                        try
                        {
                            System.IO.File.SetAttributes(newDwgName, eAttribOld);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                    // On a failed move the original attributes are restored on the source so it is
                    // left as found.
                    if ((eAttribOld & System.IO.FileAttributes.ReadOnly) != 0)
                    {
                        try
                        {
                            System.IO.File.SetAttributes(sOldDwgPath, eAttribOld);
                        }
                        catch
                        {
                        }
                    }

                    return false;
                }
            }

            // Relative names are stored against the folder that holds the project XML.
            string sDir = System.IO.Path.GetDirectoryName(m_strProjectXML);

            // These stored values are set even when no file was moved, so the record always
            // follows newDwgName.
            pdwg.Name = System.IO.Path.GetFileName(newDwgName);
            pdwg.AbsoluteFileName = newDwgName;
            pdwg.RelativeFileName = FileHelper.RelativePathTo(sDir, newDwgName);
            pdwg.UniversalFileName = ShareCollection.PathToUnc(newDwgName);

            return UpdateProjectItem(pdwg, bCommit);
        }

        //***********************************************************************
        /// <summary>
        /// Rename a file identified by id.
        /// </summary>
        /// <param name="dwgid"></param>
        /// <param name="newDwgName"></param>
        /// <returns></returns>
        //***********************************************************************
        public bool RenameFile(int dwgid, string newDwgName)
        {
            return RenameFile(GetProjectItem(dwgid) as PnPProjectFile, newDwgName, true);
        }

        //***********************************************************************
        /// <summary>
        /// Rename a file identified by the guid.
        /// </summary>
        /// <param name="dwgGuid"></param>
        /// <param name="newDwgName"></param>
        /// <returns></returns>
        //***********************************************************************
        public bool RenameFile(string dwgGuid, string newDwgName)
        {
            return RenameFile(GetProjectItem(dwgGuid) as PnPProjectFile, newDwgName, true);
        }

        //***********************************************************************
        /// <summary>
        /// Remove a PnP drawing from this project.
        /// </summary>
        /// <param name="drawinguId"></param>
        //***********************************************************************
        public virtual bool RemovePnPDrawingFile(string drawinguid)
        {
            PnPProjectDrawing drawing = GetDwgFile(drawinguid);
            if (drawing == null)
                return false;
            // The drawing found by guid is passed on as a project file, so both overloads run the
            // same removal steps.
            return RemovePnPDrawingFile((PnPProjectFile)drawing);
        }

        //***********************************************************************
        /// <summary>
        /// Remove a PnP drawing from this project.
        /// </summary>
        /// <param name="drawinguId"></param>
        //***********************************************************************
        public virtual bool RemovePnPDrawingFile(PnPProjectFile pdwg)
        {
            // The id is read before removal; the drawing's database is fetched next because it is
            // no longer reachable after the delete.
            int dwgid = pdwg.Id;

            //
            //  Call the callback if the caller registered interest while the drawing
            //  is still in the project so the caller can perform any cleanup or other
            //  actions.
            //
            Database db = null;
            try
            {
                //  Get the Drawing since it will be invalid after the delete
                db = DataLinksManager.GetDrawing(dwgid);
            }
            catch { /*nothing to do, this is just an extra*/ }

            // Listeners are told before removal so they can still use the drawing, which is passed
            // as null if it could not be loaded.
            if (m_DrawingToBeRemovedEvent != null)
            {
                m_DrawingToBeRemovedEvent(this, new DrawingToBeRemovedEventArgs(dwgid, db));
            }

            //
            //  Call the callback if the caller registered interest while the drawing
            //  is still in the project so the caller can perform any cleanup or other
            //  actions.
            //  
            if ((s_AddOrRemoveDwgEvent != null) && (OwnerPlantProject != null))
            {
                string sPartName = string.Empty;
                sPartName = OwnerPlantProject.ProjectPartName(this);

                // The add-or-remove event is raised only when the part name is known; false marks
                // a removal.
                if (!String.IsNullOrEmpty(sPartName))
                    s_AddOrRemoveDwgEvent(this, new AddOrRemoveDrawingEventArgs(pdwg.Guid, sPartName, false));
            }

            //
            //  Remove the drawing from the project's DataLinksManager.
            //

            string sDwgPath = pdwg.ResolvedFilePath;

            if (!PnPProjectUtils.RemoveDrawingFromDataLinksManager(this, pdwg.Guid, sDwgPath, dwgid))
                return false;

            return true;
        }


        //***********************************************************************
        /// <summary>
        /// Update PnP drawing file.
        /// </summary>
        /// <param name="pdwg"></param>
        //***********************************************************************
        public bool UpdateProjectDrawing(PnPProjectDrawing pdwg, bool bCommit)
        {
            return UpdateProjectItem(pdwg, bCommit);
        }

        //***********************************************************************
        /// <summary>
        /// Update PnP drawing file.
        /// </summary>
        /// <param name="pdwg"></param>
        //***********************************************************************
        public bool UpdateProjectItem(PnPProjectItem pdwg, bool bCommit)
        {
            // An item without a stored id has no row to update.
            if (pdwg.Id <= 0)
                return false;

            PnPDatabase pnpdb = DataLinksManager.GetPnPDatabase();
            PnPRow row = pnpdb.GetRow(pdwg.Id);
            if (row == null)
                return false;

            PnPRowIdArray pRowIdArray = new PnPRowIdArray();
            pRowIdArray.AddLast(pdwg.Id);

            try
            {
                // UpdateRow copies the item's values into the database row; bCommit false leaves
                // the change pending for the caller.
                pdwg.UpdateRow(row);

                if (bCommit)
                    pnpdb.AcceptChanges(pRowIdArray);

                return true;
            }
            catch (Exception e)
            {
                ProjectErrorOccurredEventArgs args = new ProjectErrorOccurredEventArgs(this, e.Message, e);
                FireErrorOccurred(args);

                if (bCommit)
                {
                    try
                    {
                        pnpdb.RejectChanges(pRowIdArray);
                    }
                    catch { }
                }
            }

            return false;
        }

        //***********************************************************************
        /// <summary>
        /// This will register the caller with the DwgToBeRemoved event 
        /// found in the project class
        /// </summary>
        /// <param name="del"></param>
        //***********************************************************************
        public static event DrawingToBeRemovedEventHandler DrawingToBeRemovedEvent
        {
            // The event is static, so handlers registered here apply to every project instance.
            add { m_DrawingToBeRemovedEvent += value; }
            remove { m_DrawingToBeRemovedEvent -= value; }
        }

        //***********************************************************************
        /// <summary>
        /// get the fingerprint guid from the file and stuff it into the definition file.
        /// the project root variable has also already been added by the method that 
        /// calls this method.
        /// </summary>
        /// <param name="sFile"></param>
        /// <param name="sTitle"></param>
        /// <returns></returns>
        //***********************************************************************
        public virtual string GetFingerprintGuid(string sFile, string sTitle, ref bool bSameFileAlreadyExists, ref PnPSyncConflicts conflicts)
        {
            // The base class adds nothing; derived parts override this and supply their part type.
            return string.Empty;
        }

        protected internal string GetFingerprintGuid(string sFile, string sTitle, string sProjectPartType, ref bool bSameFileAlreadyExists, ref PnPSyncConflicts conflicts)
        {
            //
            //  Search the open Application documents looking for a match for the inbound file path.
            //

            foreach (Document doc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
            {
                // Only writable open documents are reused, so their in-memory state is what gets
                // fingerprinted and saved; read-only or unopened files are read from disk instead.
                if (!doc.IsReadOnly && (String.Compare(doc.Name, sFile, true) == 0))
                {
                    try
                    {
                        // For an open document, bForceNewGuid is left false, so an existing valid
                        // fingerprint may be kept.
                        return AddDrawingToProject(doc, doc.Database, sFile, sTitle, sProjectPartType, bSameFileAlreadyExists, ref conflicts);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception e)
                    {
                        HandleAcadException(e, sFile);
                        return string.Empty;
                    }
                }
            }


            //
            //  If we did not find a match in the already open documents then just open it
            //
            using (Database db = new Database(false, true))
            {
                try
                {
                    db.ReadDwgFile(sFile, System.IO.FileShare.ReadWrite, true, null);

                    return AddDrawingToProject(null, db, sFile, sTitle, sProjectPartType, bSameFileAlreadyExists, ref conflicts);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception e)
                {
                    HandleAcadException(e, sFile);
                    return string.Empty;
                }
                catch (Exception e)
                {
                    ProjectErrorOccurredEventArgs args = new ProjectErrorOccurredEventArgs(this, e.Message, e);
                    FireErrorOccurred(args);

                    return string.Empty;
                }
            }
        }


        //***********************************************************************
        /// <summary>
        /// Add a drawing to the PnP project.
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="db"></param>
        /// <param name="sFile"></param>
        /// <param name="sTitle"></param>
        /// <returns></returns>
        //***********************************************************************
        private string AddDrawingToProject(Document doc, Database db, string sFile, string sTitle, string sProjectPartType, bool bSameFileAlreadyExists, ref PnPSyncConflicts conflicts, bool bForceNewGuid = false)
        {
            //
            //  Step One: Determine if this drawing is already in the DrawingManager's database.
            //      
            //  Step 2: Update the DWGPATH Table, if it has not been updated already, and set the boolean to TRUE
            //
            bool bUpdateDLM = false;
            // bUpdateLastWrite is true only when the DataLinksManager accepted the drawing; it
            // decides both the save and the return value.
            bool bUpdateLastWrite = false;
            string sFingerprint = string.Empty;

            if (bForceNewGuid)
            {
                // The "B" format wraps the guid in braces.
                sFingerprint = Guid.NewGuid().ToString("B");
                if (doc != null)
                {
                    // An open document must be locked before its database is written.
                    using (doc.LockDocument())
                    {
                        db.FingerprintGuid = sFingerprint;
                    }
                }
                else
                {
                    db.FingerprintGuid = sFingerprint;
                }
            }
            else
            {
                //
                //  Determine if this drawing is already in the DrawingManager's database
                //
                sFingerprint = DefineDrawingGuid(db, doc, ref bForceNewGuid, sProjectPartType, sTitle);
            }

            //
            //  Step Two: Update the DWGPATH Table, if it has not been updated already, and set the boolean to TRUE 
            //
            if (!bSameFileAlreadyExists)
            {
                // When bSameFileAlreadyExists is true the drawing is not added or saved and an
                // empty string is returned, but listeners below may still be told.
                bUpdateLastWrite = AddDrawingToDLMWriteHint(db, doc, sTitle, sFile, sProjectPartType, bForceNewGuid, ref conflicts);
                bUpdateDLM = bUpdateLastWrite;
            }

            // The document service is told about the file only if the fingerprint already resolves
            // to a project item.
            if (OwnerPlantProject != null && OwnerPlantProject.DocumentService != null)
            {
                PnPProjectFile file = GetProjectItem(sFingerprint) as PnPProjectFile;
                if (file != null)
                {
                    OwnerPlantProject.DocumentService.ProjectFileAdded(file);
                }
            }

            //
            //  Step Three: Save Drawing 
            //
            if (bUpdateDLM && !SaveDrawing(doc, db, sFile))
                return string.Empty;

            if (bUpdateLastWrite)
                return sFingerprint;

            // An empty return means the drawing was not newly added or the save failed.
            return string.Empty;
        }

        private string DefineDrawingGuid(Database db, Document doc, ref bool bNewGuid, String sProjectPartType, String sTitle)
        {
            string sFingerprint = db.FingerprintGuid;

            bool validFingerprint = true;
            try
            {
                //fpguid may contain something that isnt a guid
                Guid f = new Guid(sFingerprint);
            }
            catch
            {
                validFingerprint = false;
            }

            //drawing already exists in the dlm
            bNewGuid = (!validFingerprint || DataLinksManager.GetDrawingId(db.FingerprintGuid) > 0);

            //generate cacheonly savings
            if (!bNewGuid && OwnerPlantProject != null && OwnerPlantProject.DocumentService != null && !(OwnerPlantProject.DocumentService is DocumentServerDefault))
            {
                // With a non-default document service, a fingerprint is kept only for a cloud PnId
                // or Piping drawing whose cached drawing names all match sTitle; any other case or
                // any error gets a new guid.
                try
                {
                    if (OwnerPlantProject.IsCloudProject())
                    {
                        if (sProjectPartType == "PnId" || sProjectPartType == "Piping")
                        {
                            PnPDatabase cacheBlob = DataLinksManager.ReadCacheBlob(db);
                            if (cacheBlob != null)
                            {
                                foreach (PnPRow pRow in cacheBlob.Tables["PnPDrawings"].Select())
                                {
                                    string itemDwgName = pRow["Dwg Name"].ToString();
                                    // The extension is removed before comparing, e.g. "A-101.dwg"
                                    // becomes "A-101"; a name without a dot would make LastIndexOf
                                    // return -1 and throw, which the catch turns into a new guid.
                                    itemDwgName = itemDwgName.Substring(0, itemDwgName.LastIndexOf('.'));
                                    if (itemDwgName != sTitle)
                                    {
                                        bNewGuid = true;
                                    }
                                }

                            }
                            else
                            {
                                bNewGuid = true;
                            }
                        }
                        else
                        {
                            bNewGuid = true;
                        }
                    }
                    else
                    {
                        bNewGuid = true;
                    }
                }
                catch
                {
                    bNewGuid = true;
                }
            }


            //this drawing is NOT in the DLM, create a new GUID for it
            if (bNewGuid)
            {
                sFingerprint = Guid.NewGuid().ToString("B");
                if (doc != null)
                {
                    using (doc.LockDocument())
                    {
                        db.FingerprintGuid = sFingerprint;
                    }
                }
                else
                {
                    db.FingerprintGuid = sFingerprint;
                }
            }
            return sFingerprint;
        }

        private bool AddDrawingToDLMWriteHint(Database db, Document doc, String sTitle, String sFile, String sProjectPartType, bool bNewGuid, ref PnPSyncConflicts conflicts)
        {
            DocumentLock dlock = null;
            bool bUpdateLastWrite = false;
            try
            {
                // The lock is taken only for an open document and is held for both the
                // DataLinksManager add and the dictionary write.
                if (doc != null)
                {
                    dlock = doc.LockDocument();
                }
                // The later steps run only when the add succeeded; otherwise the drawing is left
                // untouched.
                bUpdateLastWrite = PnPProjectUtils.AddDrawingToDataLinksManager(this, db, sTitle, sFile, bNewGuid, ref conflicts);
                if (bUpdateLastWrite)
                {
                    string sFingerprint = db.FingerprintGuid;
                    using (Transaction trans = db.TransactionManager.StartTransaction())
                    {
                        WriteHintToDictionary(trans, db, sFingerprint, sFile, sProjectPartType);
                        // with the high level .NET classes dictionaries are always loaded and thus should always be up to date with "LastWriteNonProject"
                        // we will set the Hint to False 
                        PnPDrawingHintInfo hint = new PnPDrawingHintInfo(trans, db);
                        // The hint is marked as not written outside a project, since this write
                        // happened through the project.
                        hint.LastWriteNonProject = false;
                        trans.Commit();
                    }
                }
            }
            finally
            {
                if (dlock != null)
                {
                    dlock.Dispose();
                }
            }
            return bUpdateLastWrite;
        }

        private bool SaveDrawing(Document doc, Database db, string sFile)
        {
            bool success = true;
            try
            {
                if (doc != null)
                {
                    string cmd = string.Empty;
                    // The COM document lets the save run at once; without it a qsave command is
                    // queued and runs after this method returns.
                    AcadDocument acDoc = doc.GetAcadDocument() as AcadDocument;
                    if(acDoc == null)
                    {
                        cmd = "_.qsave\n";
                    }
                    else
                    {
                        acDoc.Save();
                        cmd = null;
                    }
                    
                    if (cmd != null)
                        doc.SendStringToExecute(cmd, false, false, false);
                }
                else if (db != null)
                {
                    // Saving files via the Database object can sometimes cause
                    // the thumbnail bitmap to get hosed up,
                    //
                    // Trick AutoCAD into saving its original thumbnail.
                    _ = db.ThumbnailBitmap;
                    // Reading ThumbnailBitmap before setting this flag keeps the drawing's
                    // existing preview in the saved file.
                    db.RetainOriginalThumbnailBitmap = true;

                    // also make sure the database cache is flushed to disk after save by bringing the dcf page cache down
                    using (var _fptg = new DatabaseForceDcfCommitOnSave(db))
                    {
                        // Sometimes we need to load a work Database as a current
                        // db when we do a savaAs on an empty db.
                        // Use a temp Database object to hold the current workDatabase
                        // object, so we can restore it.
                        Database workDB = null;
                        try
                        {
                            // SaveAs needs a working database; a temporary one is set only when
                            // none exists and is removed again afterwards.
                            if (HostApplicationServices.WorkingDatabase == null)
                            {
                                workDB = new Database();
                                HostApplicationServices.WorkingDatabase = workDB;
                            }
                            // Somehow accessing db.ThumbnailBitmap above makes this work!!!!
                            db.SaveAs(sFile, DwgVersion.Newest);
                        }
                        finally
                        {
                            if(workDB != null)
                            {
                                HostApplicationServices.WorkingDatabase = null;
                                workDB.Dispose();
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any save error is reported only as false; no error event is raised.
                success = false;
            }
            return success;
        }

        //***********************************************************************
        /// <summary>
        /// trap autocad exceptions and pass them to plantproject for display
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="sFile"></param>
        //***********************************************************************
        private void HandleAcadException(Autodesk.AutoCAD.Runtime.Exception ex, string sFile)
        {
            string sError = string.Empty;

            if (ex.ErrorStatus == Autodesk.AutoCAD.Runtime.ErrorStatus.FileNotFound)
            {
                sError = string.Format(LocalResources.IDS_ERR_FILE_NOT_FOUND, sFile);
            }
            else if ((int)ex.ErrorStatus == 0x00be)
            {
                // This status value selects the needs-recovery message for the file.
                sError = string.Format(LocalResources.IDS_ERR_DWG_NEEDS_RECOVERY, sFile);
            }
            else
            {
                sError = ex.Message;
            }

            ProjectErrorOccurredEventArgs args = new ProjectErrorOccurredEventArgs(this, sError, ex);
            FireErrorOccurred(args);
        }

        #endregion
        #region DrawingHistoryStatus
        public List<DrawingHistoryStatus> DrawingHistoryStatuses
        {
            get { return GetDrawingHistoryStatusMetadata(); }
        }

        private List<DrawingHistoryStatus> GetDrawingHistoryStatusMetadata()
        {
            // Every reader and writer of the status list first brings the XML up to date.
            assertLatestXmlState();
            List<DrawingHistoryStatus> stats = new List<DrawingHistoryStatus>();

            XmlNode tempNode = DocumentElement.SelectSingleNode("DrawingHistoryStatus");
            if (tempNode != null)
            {
                // The "//StatusItem" path searches the whole document from its root, not just this
                // node, so StatusItem elements elsewhere are also returned.
                foreach (XmlNode node in tempNode.SelectNodes("//StatusItem"))
                {
                    string value = node.InnerText;
                    // Empty items are skipped here, unlike in the obsolete string list.
                    if (!string.IsNullOrEmpty(value))
                    {
                        string localizedString = null;
                        OwnerPlantProject.GetStringTableReader().FindLocalizedString(AppStringTableReader.StringTableType.DrawingHistoryStatus, value, ref localizedString);
                        // When no localized text is found, the stored value is also used as the
                        // display text.
                        DrawingHistoryStatus status = new DrawingHistoryStatus(value, string.IsNullOrEmpty(localizedString) ? value : localizedString);
                        stats.Add(status);
                    }
                }
            }
            return stats;
        }

        [Obsolete("Use Project.DrawingHistoryStatuses property instead")]
        public StringCollection GetDrawingHistoryStatuses()
        {
            assertLatestXmlState();
            XmlNode statusesNode = DocumentElement.SelectSingleNode("DrawingHistoryStatus");
            StringCollection returnCollection = new StringCollection();

            if (statusesNode != null)
            {
                foreach (XmlNode node in statusesNode.SelectNodes("//StatusItem"))
                {
                    returnCollection.Add(node.InnerText);
                }
            }

            return returnCollection;
        }

        //--------------------------------------------------------------+
        //
        //   Clears all drawing history statuses from the project
        //
        public void ClearDrawingHistoryStatuses()
        {
            assertLatestXmlState();

            XmlNode statusesNode = DocumentElement.SelectSingleNode("DrawingHistoryStatus");

            if (statusesNode != null)
            {
                // The whole container is removed; AddDrawingHistoryStatus creates it again when
                // needed.
                statusesNode.ParentNode.RemoveChild(statusesNode);
            }
        }

        //***********************************************************************
        /// <summary>
        /// Add a new drawing history status entry into the project
        /// </summary>
        /// <param name="stat"></param>
        //***********************************************************************
        public void AddDrawingHistoryStatus(string stat)
        {
            assertLatestXmlState();

            XmlNode parent = DocumentElement.SelectSingleNode("DrawingHistoryStatus");
            if (parent == null)
            {
                parent = CreateElement("DrawingHistoryStatus");
                DocumentElement.AppendChild(parent);
            }
            XmlNode node = CreateElement("StatusItem");
            // Duplicates are not checked; adding the same status twice stores it twice.
            node.InnerText = stat;
            parent.AppendChild(node);
        }
        #endregion

        #region folder cmds
        //***********************************************************************
        /// <summary>
        /// Create a new folder
        /// </summary>
        /// <param name="idParentFolder"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        //***********************************************************************
        public string CreateFolder(string parentFolder, PnPProjectFolder folder)
        {
            int id = DataLinksManager.CreateFolder(parentFolder, folder.Name);
            // A negative id means the DataLinksManager did not create the folder.
            if (id < 0)
                return string.Empty; // invalid id, the folder was not created

            PnPDatabase pnpdb = DataLinksManager.GetPnPDatabase();
            PnPRow row = pnpdb.GetRow(id);
            if (row == null)
                return string.Empty;

            PnPRowIdArray pRowIdArray = new PnPRowIdArray();
            pRowIdArray.AddLast(id);

            try
            {
                // The guid and id assigned by the database are copied into the folder before its
                // other values are written to the row.
                string guid = Convert.ToString(row["PnPDrawingGuid"]);
                folder.Guid = guid;
                folder.Id = row.RowId;
                folder.UpdateRow(row);

                // Folder creation always commits at once; there is no deferred mode as in the move
                // methods.
                pnpdb.AcceptChanges(pRowIdArray);

                return guid;
            }
            catch (Exception e)
            {
                ProjectErrorOccurredEventArgs args = new ProjectErrorOccurredEventArgs(this, e.Message, e);
                FireErrorOccurred(args);

                try
                {
                    pnpdb.RejectChanges(pRowIdArray);
                }
                catch { }
            }
            return string.Empty;
        }
        #endregion
    }
}
