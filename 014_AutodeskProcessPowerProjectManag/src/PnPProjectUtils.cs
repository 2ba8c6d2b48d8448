namespace Autodesk.ProcessPower.ProjectManager
{
    using System;
    using System.IO;
    using System.Xml;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Interop;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.Runtime;
    using System.Xml.Serialization;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using Autodesk.ProcessPower.Common;
    using System.Management;
    using Autodesk.ProcessPower.DataLinks;
    using Autodesk.ProcessPower.DataObjects.Synchronization;
    using Autodesk.ProcessPower.PlantInstance;


    /// <summary>
    /// This class encapsulates static methods for operations on DWG drawings with either 
    /// no project or the current project. It is created to maintain previous compiled version (for VAR) 
    /// so the namespace must be kept same
    /// </summary>
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Always)]
    public class PnPProjectUtils
    {
        #region ProjectVersionrelatedtasks

        public static string PRJ_VERSION_0 = "0"; // AP2007 project version
        public static string PRJ_VERSION_1 = "1"; //AP2008 project version
        public static string PRJ_VERSION_2 = "2"; //AP2009 project version
        public static string PRJ_VERSION_3 = "3"; // AP2010 project version
        public static string PRJ_VERSION_4 = "4";
        public static string PRJ_VERSION_5 = "5";
        public static string PRJ_VERSION_6 = "6";
        public static string PRJ_VERSION_7 = "7";
        public static string PRJ_VERSION_8 = "8";
        public static string PRJ_VERSION_9 = "9";
        /// <summary>
        /// From here on the version strings continue as "91" and "92". Any new value must still
        /// sort after the previous one under string comparison, because the drawing version checks
        /// rely on that order.
        /// </summary>
        public static string PRJ_VERSION_10 = "91";
        public static string PRJ_VERSION_11 = "92";
        public static string PRJ_VERSION_CURRENT = PRJ_VERSION_11;

        public static string PRJ_MINOR_VERSION_6_0 = "0";
        public static string PRJ_MINOR_VERSION_6_1 = "1";
        public static string PRJ_MINOR_VERSION_7_0 = "0";
        public static string PRJ_MINOR_VERSION_7_1 = "1";
        public static string PRJ_MINOR_VERSION_7_2 = "2";
        public static string PRJ_MINOR_VERSION_8_0 = "0";
        public static string PRJ_MINOR_VERSION_8_1 = "1";
        public static string PRJ_MINOR_VERSION_9_0 = "0";
        public static string PRJ_MINOR_VERSION_10_0 = "0";
        public static string PRJ_MINOR_VERSION_10_1 = "1";
        public static string PRJ_MINOR_VERSION_11_0 = "0";
        public static string PRJ_MINOR_VERSION_11_1 = "1";
        public static string PRJ_MINOR_VERSION_11_2 = "2";
        public static string PRJ_MINOR_VERSION_CURRENT = PRJ_MINOR_VERSION_11_2;

        public static string DWG_VERSION_0 = "0";
        public static string DWG_VERSION_1 = "1";
        public static string DWG_VERSION_2 = "2";
        public static string DWG_VERSION_3 = "3";
        public static string DWG_VERSION_4 = "4";
        public static string DWG_VERSION_5 = "5";
        public static string DWG_VERSION_6 = "6";
        public static string DWG_VERSION_7 = "7";
        public static string DWG_VERSION_8 = "8";
        public static string DWG_VERSION_9 = "9";
        /// <summary>
        /// Must stay ordered under string comparison with the values around it.
        /// IsDwgVersionRequireMigration and IsDwgVersionNewerThanCurrent compare these as strings.
        /// </summary>
        public static string DWG_VERSION_10 = "91";
        public static string DWG_VERSION_11 = "92";
        public static string DWG_VERSION_CURRENT = DWG_VERSION_11;

        /// <summary>
        /// Lists drawing versions that IsDwgVersionRequireMigration treats as not needing
        /// migration, even though they sort below DWG_VERSION_CURRENT.
        /// </summary>
        public static string[] DWGOlderVersionsNoMigration = new string[] { DWG_VERSION_9, DWG_VERSION_10 };

        public static bool MigrationInProgress = false;

        public static string DWGHIST_UNASSIGNED = "<Unassigned>";



        // Method used tp get the Project Name version
        // Returns empty string if project version is not known
        public static string GetProjectNameVersionString(string sPrjVersion)
        {
            // Exact ordinal match, so an unknown or null version gives an empty string.
            if (string.Compare(sPrjVersion, PRJ_VERSION_0) == 0)
            {
                return "2007";
            }
            else if (string.Compare(sPrjVersion, PRJ_VERSION_1) == 0)
            {
                return "2008";
            }
            else if (string.Compare(sPrjVersion, PRJ_VERSION_2) == 0)
            {
                return "2009";
            }

            else if (string.Compare(sPrjVersion, PRJ_VERSION_3) == 0)
            {
                return "2010";
            }

            else if (string.Compare(sPrjVersion, PRJ_VERSION_4) == 0)
            {
                return "2011";
            }

            else if (string.Compare(sPrjVersion, PRJ_VERSION_5) == 0)
            {
                return "2012";
            }

            else if (string.Compare(sPrjVersion, PRJ_VERSION_6) == 0)
            {
                return "2013";
            }

            else if (string.Compare(sPrjVersion, PRJ_VERSION_7) == 0)
            {
                return "2014";
            }

            else if (string.Compare(sPrjVersion, PRJ_VERSION_8) == 0)
            {
                return "2015";
            }
            else if (string.Compare(sPrjVersion, PRJ_VERSION_9) == 0)
            {
                return "2016";
            }
            else if (string.Compare(sPrjVersion, PRJ_VERSION_10) == 0)
            {
                return "2017";
            }
            else if (string.Compare(sPrjVersion, PRJ_VERSION_11) == 0)
            {
                return "2018";
            }
            else
            {
                return string.Empty;
            }

        }

        // Returns the project part for the current document
        public static Project GetProjectPartForCurrentDocument()
        {
            Project prj = null;
            try
            {
                // Part lookup order: the part named in the active drawing's hint comes first, then
                // "PnId", then "AsFkCore". Any exception leaves the result null.
                if (Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject != null)
                {
                    string sPrjPartType = GetActiveDocumentType();
                    if (!string.IsNullOrEmpty(sPrjPartType))
                    {
                        prj = Autodesk.ProcessPower.PlantInstance.PlantApplication.ProjectPart(sPrjPartType);

                    }
                    if (prj == null)
                    {
                        prj = Autodesk.ProcessPower.PlantInstance.PlantApplication.ProjectPart("PnId");

                    }
                    if (prj == null)
                    {
                        prj = Autodesk.ProcessPower.PlantInstance.PlantApplication.ProjectPart("AsFkCore");

                    }
                }
            }
            catch { }
            return prj;

        }

        /// <summary>
        /// This method can be used to find out whether drawing doesn't belongs to current project or <br/>
        /// belongs to place where drawing was never saved-or was not saved astd. plant project structure<br/>
        /// or belongs to currenct project<br/>
        /// If drawing belongs to current project then it returns eOk and gets the name of project part <br/>
        /// </summary>
        /// <param name="oDoc"></param>
        /// <param name="sProjectPartName"></param>
        /// <returns></returns>
        public static DwgProject DoesDocumentBelongToCurrentProject(Autodesk.AutoCAD.ApplicationServices.Document oDoc,
            out string sProjectPartName, out string sOtherProject)
        {
            sProjectPartName = string.Empty;
            sOtherProject = string.Empty;
            // The order matters: a null document, then an unsaved drawing, then no current project
            // are each settled before any part is searched.
            if ((Autodesk.AutoCAD.ApplicationServices.Document)null == oDoc)
            {
                return DwgProject.eDwgNotInProject;
            }
            string sDwgName = oDoc.Name;


            // Drawing has never been saved.
            if (string.Compare(System.IO.Path.GetFileName(oDoc.Name), sDwgName, true) == 0)
            {
                return DwgProject.eDwgNotSaved;
            }
            PlantProject proj = PlantApplication.CurrentProject;
            if (proj == null)
            {
                return DwgProject.eDwgNotInProject;
            }
            using (oDoc.LockDocument())
            {
                foreach (Project prjPart in proj.ProjectParts)
                {
                    DwgProject result = DwgProject.eDwgNotInProject;
                    if (prjPart != null)
                    {
                        // Check if the drawing belong to the project
                        if ((result = DoesProjectContainDrawing(prjPart, oDoc.Name, oDoc.Database.FingerprintGuid)) == DwgProject.eOk)
                        {
                            sProjectPartName = prjPart.OwnerPlantProject.ProjectPartName(prjPart);
                            return DwgProject.eOk;
                        }
                        else if (result == DwgProject.eDwgGUIDMatch)
                        {
                            return DwgProject.eDwgGUIDMatch;
                        }
                    }
                }
                // The other-project test reads the drawing hint again for each part. It runs only
                // after no part of the current project claimed the drawing.
                foreach (Project prjPart in proj.ProjectParts)
                {
                    if (prjPart != null && DoesDrawingBelongToOtherProject(prjPart, oDoc.Name, oDoc.Database, out sOtherProject))
                    {
                        return DwgProject.eDwgInOtherProject;
                    }
                }
            }
            return DwgProject.eDwgNotInProject;
        }


        /// <summary>
        /// This method can be used to find out whether current  drawing doesn't belongs to project or <br/>
        /// belongs to place where drawing was never saved-or was not saved astd. plant project structure<br/>
        /// or belongs to currenct project<br/>
        /// If drawing belongs to current project then it returns eOk and gets the name of project part <br/>
        /// </summary>
        /// <param name="sProjectPartName"></param>
        /// <param name="sOtherProject">If drawing doesn't belong to current project , it might belong to some other project then return the project name</param>
        /// <returns></returns>
        public static DwgProject DoesCurrentDwgBelongtoCurrentProject(out string sProjectPartName, out string sOtherProject)
        {
            sProjectPartName = string.Empty;
            sOtherProject = string.Empty;
            Document oDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (null == oDoc)
            {
                // eNoDocument is returned only here. The document overload reports a null document
                // as eDwgNotInProject.
                return DwgProject.eNoDocument;
            }
            return DoesDocumentBelongToCurrentProject(oDoc, out sProjectPartName, out sOtherProject);
        }

        /// <summary>
        /// This method can be used to find out whether drawing belongs to current project  <br/>
        /// If drawing belongs to current project then it returns eOk and gets the name of project part <br/>
        /// </summary>
        /// <param name="prj"></param>
        /// <param name="dwgPath"></param>
        /// <param name="dwgGUID"></param>
        /// <returns></returns>
        public static DwgProject DoesProjectContainDrawing(Project prj, string dwgPath, string dwgGUID)
        {
            // Each of a null part, an empty path, or an empty fingerprint gives eDwgNoMatch
            // without a lookup.
            if (prj == null || string.IsNullOrEmpty(dwgPath) || string.IsNullOrEmpty(dwgGUID))
            {
                return DwgProject.eDwgNoMatch;
            }

            PnPProjectFile file = prj.GetProjectItem(dwgGUID) as PnPProjectFile;
            if (file != null)
            {
                string fileName = file.Name;
                // If the fingerprint is found but the file name differs, the result is
                // eDwgGUIDMatch rather than eOk. This typically means a copy of a project drawing
                // saved under a new name.
                if (string.Compare(Path.GetFileName(fileName), Path.GetFileName(dwgPath), true) != 0)
                {
                    return DwgProject.eDwgGUIDMatch;
                }

                string relativeFileName = file.RelativeFileName;
                string projFolder = System.IO.Path.GetDirectoryName(prj.ProjectXmlFile);

                string sRelativePath = string.Empty;
                try
                {
                    // The relative path may fail to compute, for example across drives. It is then
                    // left empty, and the empty check below stops it from matching an empty
                    // RelativeFileName.
                    sRelativePath = FileHelper.RelativePathTo(projFolder, dwgPath);


                }
                catch
                {
                    // Somehow relative path to calculation throws an exception. 
                    // So, just continue to work on other attribute matching
                }

                if ((string.Compare(relativeFileName, sRelativePath, true) == 0) && sRelativePath != "")
                {
                    return DwgProject.eOk;
                }

                if (string.Compare(fileName, dwgPath, true) == 0)
                {
                    return DwgProject.eOk;
                }

                // Absolute, universal and locally resolved names are tried only when the record
                // has no relative name. When a relative name is stored, only the name and UNC
                // checks below can still match.
                if (String.IsNullOrEmpty(relativeFileName))
                {
                    if ((string.Compare(dwgPath, file.AbsoluteFileName, true) == 0) ||
                        (string.Compare(dwgPath, file.UniversalFileName, true) == 0) || (string.Compare(dwgPath, prj.GetLocalResolvedFilePath(file), true) == 0))
                    {
                        return DwgProject.eOk;

                    }
                }
                // check UNC, it should work with AP2007 project
                string fileUniversalName = file.UniversalFileName;
                if (!String.IsNullOrEmpty(fileUniversalName) && (string.Compare(fileUniversalName, (ShareCollection.PathToUnc(dwgPath)), true) == 0))
                {
                    return DwgProject.eOk;
                }
            }
            // A record found by fingerprint whose path matched none of the forms is still reported
            // as eDwgGUIDMatch, not as no match.
            if (file != null)
            {
                return DwgProject.eDwgGUIDMatch;
            }
            return DwgProject.eDwgNoMatch;
        }

        /// <summary>
        /// Thje method can be used to find if misc drawing belongs to misc project 
        /// </summary>
        /// <param name="prj"></param>
        /// <param name="dwgPath"></param>
        /// <returns></returns>
        public static DwgProject DoesMiscProjectContainDrawing(Project prj, string dwgPath)
        {

            // A null part or an empty path gives eDwgNoMatch.
            if (prj == null || string.IsNullOrEmpty(dwgPath))
            {
                return DwgProject.eDwgNoMatch;
            }
            // An empty type string is passed to fetch the items to scan. Only PnPProjectMiscItem
            // entries are considered, and only those whose file name matches the drawing's.
            List<PnPProjectItem> projectItemRecords = prj.GetProjectItemsByType(string.Empty);
            List<PnPProjectMiscItem> matchingItemsRecords = new List<PnPProjectMiscItem>();
            
                foreach (PnPProjectItem projectItem in projectItemRecords)
                {

                    PnPProjectMiscItem miscItem = projectItem as PnPProjectMiscItem;
                if (miscItem != null)
                {
                    if (string.Compare(Path.GetFileName(miscItem.Name), Path.GetFileName(dwgPath), true) == 0)
                    {


                        // We should first check with relative filename before going with other name
                        // Yet, we have to compare with the other names just in case if these files were appended to a project
                        // previously.
                        string sRelativePath = string.Empty;
                        try
                        {
                            sRelativePath = FileHelper.RelativePathTo(System.IO.Path.GetDirectoryName(prj.ProjectXmlFile), dwgPath);
                            if (string.Compare(miscItem.RelativeFileName, sRelativePath, true) == 0)
                            {
                                return DwgProject.eOk;
                            }

                        }
                        catch
                        {
                            // Somehow relative path to calculation throws an exception. 
                            // So, just continue to work on other attribute matching
                        }
                        // We should first check with absolute name and universal filename before going with local name
                        if ((string.Compare(miscItem.AbsoluteFileName, dwgPath, StringComparison.OrdinalIgnoreCase) == 0) ||
                            (string.Compare(miscItem.UniversalFileName, dwgPath, StringComparison.OrdinalIgnoreCase) == 0))
                        {
                            return DwgProject.eOk;

                        }
                        // There is file of the requested name in the project, but it's not it

                        matchingItemsRecords.Add(miscItem);
                    }
                }
                }
                // Local resolved paths are checked only after every candidate has failed the
                // relative, absolute and universal checks. The UNC form of the path is tried last
                // of all.
                foreach (PnPProjectMiscItem file in matchingItemsRecords)
                {
                if (string.Compare(prj.GetLocalResolvedFilePath(file), dwgPath, true) == 0)
                    {
                        return DwgProject.eOk;

                    }
                }

                foreach (PnPProjectMiscItem file in matchingItemsRecords)
                {
                if (string.Compare(file.UniversalFileName,ShareCollection.PathToUnc(dwgPath), true) == 0)
                    {
                        return DwgProject.eOk;
                    }
                }
            
            return DwgProject.eDwgNoMatch;
        }

        /// <summary>
        /// This method gets the project part PID/AF associated with project part of drawing
        /// </summary>
        /// <param name="dwgPath">path of drawing</param>
        /// <returns></returns>
        public static string GetProjectPartTypeFromDrawingFile(string dwgPath)
        {
            string sPartType = string.Empty;

            if (string.IsNullOrEmpty(dwgPath))
            {
                return sPartType;
            }
            bool isOpen;
            Database db = GetDatabase(dwgPath, out isOpen);

            sPartType = GetProjectPartTypeFromDrawingFile(db);
            // Only a database loaded here is disposed. An open document's database stays with the
            // editor.
            if (!isOpen && db != null)
            {
                db.Dispose();
            }
            return sPartType;
        }

        public static bool DoesCurrentDwgIsTempOrthoDwg()
        {
            Document oDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (oDoc == null || String.IsNullOrEmpty(oDoc.Name))
            {
                return false;
            }
            Project prjPart = PlantApplication.ProjectPart("Ortho");
            if (prjPart == null)
            {
                return false;
            }
            // The fixed file name "Orthographic View Selection.dwg" in the Ortho part's drawing
            // folder marks the temporary drawing. The match ignores case.
            string orthoFile = prjPart.ProjectDwgDirectory + "\\Orthographic View Selection.dwg";

            if (string.Compare(oDoc.Name, orthoFile, true) == 0)
            {
                return true;
            }
            return false;
            
        }

        /// <summary>
        /// This method can be used to check if file is dwt file or not
        /// </summary>
        /// <returns></returns>
        public static bool IsCurrentDwgTemplate()
        {
            Document oDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (null == oDoc || String.IsNullOrEmpty(oDoc.Name))
            {
                return false;
            }
            if (string.Compare(System.IO.Path.GetExtension(oDoc.Name), ".dwt", true) == 0)
            {
                return true;
            }
            return false;
        }
        public static string GetProjectPartTypeFromDrawingFile(Database db)
        {
            string sPartType = string.Empty;

            if (null == db)
            {
                return sPartType;
            }
            using (OpenCloseTransaction tr = new OpenCloseTransaction())
            {
                PnPDrawingHintInfo hint = new PnPDrawingHintInfo(tr, db);
                sPartType = hint.FileType;
                tr.Commit();
            }
            return sPartType;

        }



        public static bool DoesDrawingHaveVersion(string dwgPath)
        {
            bool found = false;
            bool isOpen;
            Database db = GetDatabase(dwgPath, out isOpen);
            if (db == null)
            {
                return false;
            }
            found = DoesDrawingHaveVersion(db);
            if (!isOpen)
            {
                db.Dispose();
            }
            return found;
        }

        public static bool DoesDrawingHaveVersion(Database db)
        {
            bool bVersion = false;
            if (db == null)
            {
                return false;
            }
            using (OpenCloseTransaction tr = new OpenCloseTransaction())
            {
                PnPDrawingHintInfo hint = new PnPDrawingHintInfo(tr, db);
                // Only a non-empty version in the hint counts. A drawing whose version is missing
                // or empty gives false.
                if (!string.IsNullOrEmpty(hint.Version))
                {
                    bVersion = true;
                }
                tr.Commit();
            }
            return bVersion;
        }



        #endregion


        #region FunctionsForPnPDrawings

        /// <summary>
        /// This method can be used to find out whether the drawing passed belongs to other project that what was passed in that case it will return true
        /// </summary>
        /// <param name="prj"></param>
        /// <param name="dwgPath"></param>
        /// <param name="sProject"></param>
        /// <returns></returns>
        public static bool DoesDrawingBelongToOtherProject(Project prj, string dwgPath, out string sProject)
        {
            sProject = "";
            if (string.IsNullOrEmpty(dwgPath))
            {
                return false;
            }
            bool isOpen;
            Database db = GetDatabase(dwgPath, out isOpen);

            bool result = DoesDrawingBelongToOtherProject(prj, dwgPath, db, out sProject);
            if (!isOpen && db != null)
            {
                db.Dispose();
            }
            return result;
        }

        public static bool DoesDrawingBelongToOtherProject(Project prj, string dwgPath, Database db, out string sProject)
        {
            sProject = string.Empty;

            if (string.IsNullOrEmpty(dwgPath) || db == null || prj == null)
            {
                return false;
            }
            using (OpenCloseTransaction tr = new OpenCloseTransaction())
            {
                PnPDrawingHintInfo hint = new PnPDrawingHintInfo(tr, db);
                string sPlantXml = hint.PlantProjectXML;
                string sPnpXml = hint.ProjectXML;
                tr.Commit();

                // Only a hint that names a project file other than this part's counts as a
                // mismatch. The path comparison ignores case.
                if ((String.Compare(sPnpXml, prj.ProjectXmlFile, true) != 0))
                {
                    // The plant project file is preferred over the per-part project file when
                    // reporting the other project.
                    if (!string.IsNullOrEmpty(sPlantXml))
                    {
                        sProject = sPlantXml;
                    }
                    else
                    {
                        sProject = sPnpXml;
                    }

                    return (!string.IsNullOrEmpty(sPlantXml) || !string.IsNullOrEmpty(sPnpXml)) ? true : false;
                }
            }
            return false;
        }

        /// <summary>
        /// This method updated the title associated with drawing
        /// </summary>
        /// <param name="prj"></param>
        /// <param name="sDwgName"></param>
        /// <returns></returns>
        public static string GetDwgTitleFromProjectDataBase(Project prj, string sDwgName)
        {
            string sTitle = string.Empty;
            bool isOpen = false;
            // A missing data links manager or a failed load gives an empty title.
            if (prj == null || null == prj.DataLinksManager)
            {
                return sTitle;
            }
            Database db = null;
            try
            {
                db = GetDatabase(sDwgName, out isOpen);
                sTitle = Autodesk.ProcessPower.DataLinks.DataLinksManager.GetTitleFromDrawing(db);

            }
            catch (System.Exception)
            {
            }
            finally
            {
                
                if (!isOpen && null != db)
                {
                    db.Dispose();
                }
            }
            return sTitle;

        }

        /// <summary>
        /// This method gets the legacy stored pnp path in specific drawing hint
        /// </summary>
        /// <param name="oDoc"></param>
        /// <returns></returns>
        public static string GetDwgProjectPath(Document oDoc)
        {
            if ((Autodesk.AutoCAD.ApplicationServices.Document)null == oDoc)
            {
                return string.Empty;
            }
            string sProject = string.Empty;
            Database db = oDoc.Database;
            using (OpenCloseTransaction tr = new OpenCloseTransaction())
            {
                PnPDrawingHintInfo hint = new PnPDrawingHintInfo(tr, db);
                if (hint != null)
                {
                    sProject = hint.PlantProjectXML;
                }
                tr.Commit();
            }
            return sProject;
        }

        /// <summary>
        /// This method checks if a drawing with the given title already exists in the project
        /// </summary>
        /// <param name="prj"></param>
        /// <param name="sDwgTitle"></param>
        /// <param name="sFileName"></param>
        /// <returns></returns>
        public static bool DoesDwgTitleExistInProject(Project prj, string sDwgTitle, out string sFileName)
        {
            sFileName = string.Empty;
            // Assumes prj is not null. sFileName is set only when a drawing with that title
            // exists.
            PnPProjectDrawing drawing = prj.GetDwgByName(sDwgTitle);
            if (null == drawing)
            {
                return false;
            }
            sFileName = drawing.AbsoluteFileName;
            return true;
        }
        #endregion

        #region ManagedFunctions
        public static bool FullLoadContent(Project p)
        {
            return p.Reload();
        }

        public static bool InitialiseProjectContent(Project p)
        {
            return p.InitializeNewContent(p.ProjectXmlFile);
        }
        #endregion

        #region HelperFunctions
        /// <summary>
        /// 
        /// This method gets the database for a dwg path. Finds out if drawing is already loaded, if it is it
        /// gets the database from that. If it is not already loaded, it loads it. It also updates 
        /// boolean variable associated with whether drawing was opened
        /// </summary>
        /// <param name="dwgPath"></param>
        /// <param name="isOpen"></param>
        /// <returns></returns>
        public static Database GetDatabase(string dwgPath, out bool isOpen)
        {
            return GetDatabase(dwgPath, FileShare.Read, out isOpen);
        }

        public static Database GetDatabase(string dwgPath, FileShare fileShare, out bool isOpen)
        {
            isOpen = false;
            Database db = null;
            if (string.IsNullOrEmpty(dwgPath))
            {
                return db;
            }

            // An open document is matched by full path, ignoring case. Its database belongs to the
            // editor, so isOpen tells the caller not to dispose it.
            foreach (Document oDocument in Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager)
            {
                if (string.Compare(oDocument.Name, dwgPath, true) == 0)
                {
                    try
                    {
                        db = oDocument.Database;
                    }
                    catch
                    {
                        db = null;
                        return db;
                    }
                    isOpen = true;
                    return db;
                }
            }
            // The extension decides the reader. A ".dxf" path, in any letter case, is read with
            // DxfIn, and every other path is read as DWG with the given sharing mode.
            bool bDxf = dwgPath.ToLower().EndsWith(".dxf");
            db = new Database(false, true);
            try
            {
                if (bDxf)
                {
                    db.DxfIn(dwgPath, null);
                }
                else
                {
                    db.ReadDwgFile(dwgPath, fileShare, true, null);
                }
            }
            catch
            {
                db.Dispose();
                db = null;
            }

            return db;
        }

        /// <summary>
        /// This method checks if current project version is pre 2009
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public static bool IsProjectVersion2009OrOlder(string version)
        {
            // Only "0", "1" and "2" count. Equality is exact, so a version string with extra
            // whitespace does not match.
            return (version == PRJ_VERSION_0 ||
                version == PRJ_VERSION_1 ||
                version == PRJ_VERSION_2);
        }

        /// <summary>
        /// This method checks to see if project version is the current one
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public static bool IsProjectVersionCurrent(string version)
        {
            // Exact match against PRJ_VERSION_CURRENT only, with no ordering.
            return (version == PRJ_VERSION_CURRENT);
        }


        /// <summary>
        /// This method needs to check if this is a plant drawing which was wblocked
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static bool IsPlantDrawingWblocked(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            if (null == doc)
            {
                return false;
            }
            bool wblocked = false;
            try
            {
                Database db = doc.Database;
                using (OpenCloseTransaction tr = new OpenCloseTransaction())
                {
                    DBDictionary dict = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    DBDictionary dictPnp = (DBDictionary)tr.GetObject(dict.GetAt("Autodesk_PNP"), OpenMode.ForRead);
                    // The drawing counts as wblocked when the Autodesk_PNP dictionary has styles
                    // or a 3D network entry but neither cache blob entry. A missing Autodesk_PNP
                    // entry throws, and the drawing is then reported as not wblocked.
                    if (dictPnp.Contains("PNP_STYLES") || dictPnp.Contains("PnP3dNetwork"))
                    {
                        if (!dictPnp.Contains("PNP_CACHEBLOB") && !dictPnp.Contains("PNP_CACHEBLOB" + "2"))
                        {
                            wblocked = true;
                        }

                    }
                    tr.Commit();
                }
            }
            catch { }
            return wblocked;
        }

        /// <summary>
        /// This method checks to see if drawing is read only or not. Returns true if drawing is read only
        /// </summary>
        /// <param name="sFile"></param>
        /// <returns></returns>
        public static bool IsDrawingReadOnly(string sFile, out Document doc)
        {
            doc = null;
            bool result = false;

            try
            {
                // Opening with ReadWrite access is a probe for writability, and the stream is
                // closed at once. Any failure, including a missing file, counts as read only.
                using (FileStream oStream = new FileStream(sFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    // This means we are able to open it for read/write exclusively
                    result = false;
                }
            }
            catch
            {
                // We are here because we could not grab the file stream in read/write, thus it means not writable.
                result = true;
            }
            //Code below has been added for bug 9129 so that we can check if drawing is already open in ACAD
            //and the read only flag.
            foreach (Document oDoc in Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager)
            {
                if (string.Compare(oDoc.Name, sFile, true) == 0)
                {
                    doc = oDoc;
                    result = oDoc.IsReadOnly;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// This method returns trus if any drawing in the folder is readonly
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static bool IsFolderReadOnly(PnPProjectFolder folder, out Document doc)
        {
            bool bReturn = false;
            doc = null;
            foreach (PnPProjectItem item in folder.Children)
            {
                if (item is PnPProjectFolder)
                {
                    // Subfolders are searched recursively. The doc out parameter is overwritten by
                    // each child, so the value that stops the loop reflects the most recent child.
                    if (IsFolderReadOnly(item as PnPProjectFolder, out doc))
                    {
                        bReturn = true;
                    }
                }
                else if (item is PnPProjectDrawing)
                {
                    PnPProjectDrawing proj = item as PnPProjectDrawing;
                    if (IsDrawingReadOnly(folder.OwnerProject.GetLocalResolvedFilePath(proj), out doc))
                    {
                        bReturn = true;
                    }
                }
                // The loop stops at the first drawing found open in the editor, even if nothing
                // read only was found yet. Drawings after that one are not checked.
                if (doc != null)
                {
                    break;
                }
            }
            return bReturn;
        }

        /// <summary>
        /// Gets the version of the drawing, provided a path 
        /// The database associated with the path is freed up
        /// </summary>
        /// <param name="dwgPath"></param>
        /// <returns></returns>
        public static string GetDwgVersion(string dwgPath)
        {
            bool isOpen = false;
            Database db = GetDatabase(dwgPath, out isOpen);
            if (db == null)
            {
                // Returns null, not empty, when the drawing cannot be loaded. This differs from
                // the database overload, which never returns null or empty.
                return null;
            }
            string sDwgVersion = GetDwgVersion(db);
            if (!isOpen)
            {
                db.Dispose();
            }
            return sDwgVersion;
        }

        /// <summary>
        /// Gets the version of the drawing, provided a database
        /// </summary>
        /// <param name="db"></param>
        /// <returns></returns>
        public static string GetDwgVersion(Database db)
        {
            string sDwgVersion = string.Empty;

            using (OpenCloseTransaction tr = new OpenCloseTransaction())
            {
                PnPDrawingHintInfo dhHint = new PnPDrawingHintInfo(tr, db);
                sDwgVersion = dhHint.Version;
                if (string.IsNullOrEmpty(sDwgVersion))
                {
                    // A drawing with no version in its hint is reported as current. The caller
                    // therefore cannot tell a drawing with no version from an up-to-date one, so
                    // DoesDrawingHaveVersion exists for that check.
                    sDwgVersion = DWG_VERSION_CURRENT;
                }
                tr.Commit();
            }
            return sDwgVersion;
        }

        /// <summary>
        /// This method checks to see if drawing version needs migration
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public static bool IsDwgVersionRequireMigration(string version)
        {
            bool bRequireMigration = false;
            if (!string.IsNullOrEmpty(version))
            {
                // Versions are compared as strings, not numbers, so the order depends on the
                // characters. "8" sorts before "92", and "9" sorts before "91" because it is a
                // prefix of it. This is why every value up to and including "92" counts as older
                // than current.
                if (string.Compare(version, DWG_VERSION_CURRENT) < 0)
                {
                    bRequireMigration = true;
                    // Kept some drawing version that were not updated durign project migration because we needed to migrate drawing and project independently
                    foreach (string sDWGVersion in DWGOlderVersionsNoMigration)
                    {
                        if (string.Compare(version, sDWGVersion) == 0)
                        {
                            bRequireMigration = false;
                            break;
                        }
                    }
                }
            }
            return bRequireMigration;
        }

        /// <summary>
        /// This method checks is drawing version is newer than current 
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public static bool IsDwgVersionNewerThanCurrent(string version)
        {
            // This uses the same string ordering as the migration check. For example, "93" is
            // newer than "92". A null version never counts as newer, while an empty string sorts
            // before every version and so is never newer either.
            if (version != null && string.Compare(version, DWG_VERSION_CURRENT) > 0)
            {
                return true;
            }
            return false;
        }

        // Method used tp get the Project Name version
        // Returns empty string if project version is not known
        public static string GetDrawingVersionString(string sDwgVersion)
        {
            // An unknown or null version gives an empty string.
            if (string.Compare(sDwgVersion, DWG_VERSION_0) == 0)
            {
                return "2007";
            }
            else if (string.Compare(sDwgVersion, DWG_VERSION_1) == 0)
            {
                return "2008";
            }
            else if (string.Compare(sDwgVersion, DWG_VERSION_2) == 0)
            {
                return "2009";
            }

            else if (string.Compare(sDwgVersion, DWG_VERSION_3) == 0)
            {
                return "2010";
            }

            else if (string.Compare(sDwgVersion, DWG_VERSION_4) == 0)
            {
                return "2011";
            }

            else if (string.Compare(sDwgVersion, DWG_VERSION_5) == 0)
            {
                return "2012";
            }

            else if (string.Compare(sDwgVersion, DWG_VERSION_6) == 0)
            {
                return "2013";
            }

            else if (string.Compare(sDwgVersion, DWG_VERSION_7) == 0)
            {
                return "2014";
            }

            else if (string.Compare(sDwgVersion, DWG_VERSION_8) == 0)
            {
                return "2015";
            }

            else if (string.Compare(sDwgVersion, DWG_VERSION_9) == 0)
            {
                return "2016";
            }
            else if (string.Compare(sDwgVersion, DWG_VERSION_10) == 0)
            {
                return "2017";
            }
            else if (string.Compare(sDwgVersion, DWG_VERSION_11) == 0)
            {
                return "2018";
            }
            else
            {
                return string.Empty;
            }

        }

        /// <summary>
        /// This method updates the hints associated with the drawings.
        /// Even if the project profile file is deleted SavePnPHintAs should always work to fill up the dictionary, as all information is available
        /// </summary>
        /// <param name="prj"></param>
        /// <param name="pdwg"></param>
        /// <returns></returns>
        public static bool UpdatePPHint(Project prj, PnPProjectDrawing pdwg)
        {
            DocumentCollection docsCol = Application.DocumentManager;
            string sDwgPath = string.Empty;

            // A drawing without a Guid, or without a resolved path, is never touched.
            if (string.IsNullOrEmpty(pdwg.Guid))
            {
                return false;
            }

            sDwgPath = pdwg.ResolvedFilePath;
            if (string.IsNullOrEmpty(sDwgPath))
            {
                return false;
            }
            Document doc = null;

            // A drawing that is read only, including one open read only in the editor, is never
            // rewritten, and false is returned.
            if (IsDrawingReadOnly(sDwgPath, out doc))
            {
                return false;
            }
            // If doc is not null, it means file was already open
            bool wasAlreadyOpen = false;
            if (doc != null)
            {
                wasAlreadyOpen = true;
            }
            string sProjectPartName = string.Empty;
            // The part name is written into the hint together with the Guid and the absolute file
            // name.
            sProjectPartName = prj.OwnerPlantProject.ProjectPartName(prj);
            // A drawing that is not open is read from disk with ReadWrite sharing and saved in
            // place, but only if the hint actually changed. The thumbnail is retained so that
            // saving from a side database keeps the existing preview.
            if (!wasAlreadyOpen)
            {
                using (Database db = new Database(false, true))
                {
                    try
                    {
                        db.ReadDwgFile(sDwgPath, FileShare.ReadWrite, true, null);
                        using (OpenCloseTransaction tr = new OpenCloseTransaction())
                        {
                            bool bModified = prj.WriteHintToDictionary(tr, db, pdwg.Guid, pdwg.AbsoluteFileName, sProjectPartName);
                            tr.Commit();
                            if (bModified)
                            {
                                db.RetainOriginalThumbnailBitmap = true;
                                db.SaveAs(sDwgPath, DwgVersion.Current);
                            }
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    {
                        // A message is written only when a document exists to supply an editor.
                        // With no documents open, the error is silently absorbed.
                        if (Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.Count > 0)
                        {
                            Editor oEdt = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor;

                            if (ex.ErrorStatus == ErrorStatus.FileNotFound)
                            {
                                oEdt.WriteMessage(Autodesk.ProcessPower.ProjectManager.LocalResources.IDS_ERR_FILE_NOT_FOUND, sDwgPath);
                            }
                            else
                            {
                                oEdt.WriteMessage(ex.ToString());
                            }
                        }
                    }
                }
                // Returns true even when reading or saving failed in the catch above. The only
                // false results come from a missing Guid, a missing path, or a read-only file.
                return true;
            }

            Database oDb = doc.Database;
            using (doc.LockDocument())
            {
                using (OpenCloseTransaction tr = new OpenCloseTransaction())
                {
                    bool bModified = prj.WriteHintToDictionary(tr, oDb, pdwg.Guid, pdwg.AbsoluteFileName, sProjectPartName);
                    tr.Commit();
                    if (bModified)
                    {
                        // An open document is saved through a queued QSAVE command instead of
                        // SaveAs, so the save happens later, after this method has returned.
                        doc.SendStringToExecute("_.qsave\n", true, false, false);
                    }
                }
            }

            return true;
        }
        #endregion

        #region PrivatePublicHelperMethods
        /// <summary>
        /// This method is used to find the proejct part associated with the active document.
        /// </summary>
        /// <returns></returns>
        public static string GetActiveDocumentType()
        {
            return GetDocumentProjectPartType(Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument);
        }

        /// <summary>
        /// This method is used to find the proejct part associated with the provided document.
        /// This method checks for drawing hint and if that doesn't exists then we use else and tries to check if this is misc project drawing
        /// </summary>
        /// <returns></returns>
        public static string GetDocumentProjectPartType(Document doc)
        {
            if (null == doc)
            {
                return string.Empty;
            }
            string sPartType = GetDatabaseProjectPartType(doc.Database);
            // Without a part type in the hint, the drawing is tested against the "Misc" part by
            // path. Misc drawings carry no file type in their hint.
            if (string.IsNullOrEmpty(sPartType))
            {
                // If there is no part type, then this can be some other second project - Misc
                // Let us find out if this is Misc
                Project prj = PlantApplication.ProjectPart("Misc");
                if (prj != null)
                {

                    if (DwgProject.eOk == DoesMiscProjectContainDrawing(prj, doc.Name))
                    {
                        sPartType = "Misc";
                    }
                }
            }
            return sPartType;
        }

        /// <summary>
        /// This method is used to find the project part associated with the provided database
        /// </summary>
        /// <returns></returns>
        public static string GetDatabaseProjectPartType(Database db)
        {
            if (null == db)
            {
                return string.Empty;
            }
            string sPartType = string.Empty;
            using (OpenCloseTransaction tr = new OpenCloseTransaction())
            {
                PnPDrawingHintInfo hint = new PnPDrawingHintInfo(tr, db);
                // An empty result means the hint carries no file type. GetDocumentProjectPartType
                // then falls back to the Misc check.
                sPartType = hint.FileType;
                tr.Commit();
            }
            return sPartType;
        }
        #endregion

        #region OtherHelperFunctions
        /// <summary>
        /// This method converts a XmlElement of a sepecific type to an object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="elem"></param>
        /// <returns></returns>
        internal static T XmlNodeToEnumerableObject<T>(XmlElement elem) where T : class, IEnumerable
        {
            if (null == elem || string.IsNullOrEmpty(elem.Name))
            {
                return default(T);
            }
            T obj = default(T);

            MemoryStream stream = null;
            try
            {
                System.Text.Encoding encoding = System.Text.Encoding.UTF8;
                XmlDeclaration dec = null;
                // When the owner document's declaration names an encoding, that encoding is used
                // for writing. An unknown name keeps UTF-8.
                if (elem.OwnerDocument != null)
                {
                    dec = elem.OwnerDocument.FirstChild as XmlDeclaration;
                }
                if (dec != null)
                {
                    try
                    {
                        encoding = System.Text.Encoding.GetEncoding(dec.Encoding);
                    }
                    catch
                    {
                    }
                }
                stream = new MemoryStream();
                XmlTextWriter writer = new XmlTextWriter(stream, encoding);
                elem.WriteTo(writer);
                writer.Flush();
                stream.Position = 0;
                // The element's own name is used as the serializer root, so T can be read from any
                // element name.
                XmlRootAttribute root = new XmlRootAttribute(elem.Name);
                XmlSerializer computationSerializer = new XmlSerializer(typeof(T), root);
                // Any failure returns null, the default for a class type, so null covers bad
                // input, bad XML, and serializer errors alike.
                obj = computationSerializer.Deserialize(stream) as T;
                stream.Close();
            }
            catch (System.Exception)
            {
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
            return obj;
        }

        /// <summary>
        /// This method converts an enumerable object to an XmlELement
        /// </summary>
        /// <param name="enumObject"></param>
        /// <param name="elemName"></param>
        /// <returns></returns>
        internal static XmlElement EnumerableObjectToXmlElement(IEnumerable enumObject, string elemName)
        {
            XmlElement elem = null;
            if (null == enumObject)
            {
                return elem;
            }
            MemoryStream stream = null;
            try
            {
                XmlRootAttribute root = new XmlRootAttribute(elemName);
                stream = new MemoryStream();
                XmlSerializer computationSerializer = new XmlSerializer(enumObject.GetType(), root);
                computationSerializer.Serialize(stream, enumObject);
                stream.Position = 0;
                XmlDocument doc = new XmlDocument();
                doc.Load(stream);
                elem = doc.DocumentElement;
                if (elem != null)
                {
                    // The attributes added by the serializer, such as namespace declarations, are
                    // removed from the root element.
                    elem.RemoveAllAttributes();
                }
            }
            catch (System.Exception)
            {
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
            return elem;

        }

        /// <summary>
        /// This method gets the string value of an xml attribute
        /// </summary>
        /// <param name="node"></param>
        /// <param name="attname"></param>
        /// <returns></returns>
        public static string GetXmlAttributeValue(XmlNode node, string attname)
        {
            if (null == node)
            {
                return string.Empty;
            }
            // Assumes the node has an attribute collection. A missing attribute gives an empty
            // string.
            XmlAttribute att = node.Attributes[attname];
            if (att == null)
            {
                return string.Empty;
            }
            return att.Value;
        }

        /// <summary>
        /// This method can be used to set xml attribyte value
        /// </summary>
        /// <param name="node"></param>
        /// <param name="name"></param>
        /// <param name="ovalue"></param>
        public static void SetXmlAttributeValue(XmlDocument doc, XmlNode node, string name, object ovalue)
        {
            if (ovalue == null)
            {
                return ;
            }
            string value = ovalue.ToString();
            // Null values and values whose text is empty are never written. An existing attribute
            // keeps its old value in that case.
            if (string.IsNullOrEmpty(value))
            {
                return ;
            }
            XmlNode att = node.Attributes.GetNamedItem(name);
            if (att != null)
            {
                att.Value = value;
            }
            else
            {
                att = doc.CreateAttribute(name);
                (att as XmlAttribute).Value = value;
                node.Attributes.Append(att as XmlAttribute);
            }
        }
        #endregion
        /// <summary>
        /// This methoid removes the drawing file from the project.
        /// </summary>
        /// <param name="dwgPath"></param>
        /// <returns></returns>
        public static bool RemoveDrawing(string dwgPath)
        {
            bool result = false;
            Project prj = null;
            bool isOpen = false;
            Database db = GetDatabase(dwgPath, out isOpen);
            if (null != db)
            {
                string sGUID = db.FingerprintGuid;
                string sPart = GetDatabaseProjectPartType(db);
                // The database is released before the project is looked up, and only the values
                // read from it are used afterwards.
                if (!isOpen)
                {
                    db.Dispose();
                }

                prj = PlantApplication.ProjectPart(sPart);
                // Nothing is removed unless the part named in the drawing's hint is loaded. A
                // drawing without a fingerprint is never removed.
                if (prj == null || !prj.Isloaded())
                {
                    return false;
                }

                if (!string.IsNullOrEmpty(sGUID))
                {
                    result = prj.RemovePnPDrawingFile(sGUID);
                    if (result)
                    {
                        // The write time changes only after a successful removal.
                        prj.SetWriteTimeToCurrentUtc();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// This method is internal synconize with datalinks manager
        /// </summary>
        /// <param name="prj"></param>
        /// <param name="db"></param>
        /// <param name="sTitle"></param>
        /// <param name="sFile"></param>
        /// <param name="bMergeBlobAsNew"></param>
        /// <returns></returns>
        internal static bool AddDrawingToDataLinksManager(Project prj, Database db, string sTitle, string sFile,
            bool bMergeBlobAsNew, ref PnPSyncConflicts conflicts)
        {
            bool bResult = false;
            DataLinksManager dataLinksMgr = null;
            if (prj == null || !prj.Isloaded())
            {
                return false;
            }
            // The current undo state is captured before recording is disabled, so that both the
            // success path and the failure path can restore it.
            bool undo = !db.UndoRecording;
            try
            {
                db.DisableUndoRecording(true);
                dataLinksMgr = prj.DataLinksManager;
                if (null == dataLinksMgr)
                {
                    return false;
                }

                // Computed before AddDrawing, so a failure here leaves nothing to undo.
                string sRelativePath  = FileHelper.RelativePathTo(System.IO.Path.GetDirectoryName(prj.ProjectXmlFile), sFile);
                string sUniversalPath = ShareCollection.PathToUnc(sFile);

                dataLinksMgr.AddDrawing(db, sFile, true, bMergeBlobAsNew, ref conflicts);
                bResult = true;
                // Code has been added to set the title and filename. Title is required for migration to 2011
                PnPProjectDrawing drw = prj.GetDwgFile(db.FingerprintGuid);
                if (null != drw)
                {
                    int nId = drw.Id;
                    // Needs the record's Id, so it runs only after GetDwgFile has found the
                    // drawing that was just added.
                    prj.RebuildBlankTags(nId);
                    bool bExistingTitle = false;
                    // A title is written only when neither the caller nor the existing record has
                    // one, and it then defaults to the file name without extension. For example,
                    // "P-101.dwg" gets the title "P-101". A title already stored on the record is
                    // never overwritten.
                    if (string.IsNullOrEmpty(sTitle) && string.IsNullOrEmpty(drw.Title))
                    {
                        bExistingTitle = true;
                    }
                    string sNewTitle = null;
                    if (bExistingTitle)
                    {
                        if (string.IsNullOrEmpty(sTitle))
                        {
                            sNewTitle = System.IO.Path.GetFileNameWithoutExtension(sFile);
                        }
                        else
                        {
                            sNewTitle = sTitle;
                        }
                    }
                    System.Collections.Specialized.StringCollection props_to_remove2007 = new System.Collections.Specialized.StringCollection();

                    System.Collections.Specialized.StringCollection props_to_remove2009 = new System.Collections.Specialized.StringCollection();
                    if (bExistingTitle)
                    {
                        drw.Title = sNewTitle;
                    }
                    // All four name forms are rewritten from sFile, because the lookups in
                    // DoesProjectContainDrawing match against each of them.
                    drw.Name = Path.GetFileName(sFile);
                    drw.AbsoluteFileName = sFile;
                    drw.RelativeFileName = sRelativePath;
                    drw.UniversalFileName = sUniversalPath;
                    prj.UpdateProjectDrawing(drw, false);
                }
                else
                {
                    // A null can be dangerous, because it means that the drawings might not have
                    // been added to project, while sync has happened. For instance the drawing being synched may 
                    // not have valid tags. Then sync happens, but we do not add the drawing to project.
                    throw new System.Exception("Cannot get drawing that was just added");
                }
            }
            catch (System.Exception ex)
            {
                // bResult becomes true only after AddDrawing returns. A failure after that point,
                // including a missing project drawing record, takes the drawing back out of the
                // data links manager. A failure before it leaves nothing to undo.
                if (bResult == true)
                {
                    dataLinksMgr.RemoveDrawing(db);
                }
                db.DisableUndoRecording(undo);
                return false;
            }
            db.DisableUndoRecording(undo);
            return true;
        }
        
        /// <summary>
        /// This method can be used to remove drawing identified with a guid, from the datalink manager
        /// </summary>
        /// <param name="prj"></param>
        /// <param name="sGuid"></param>
        /// <param name="sFile"></param>
        /// <returns></returns>
        public static bool RemoveDrawingFromDataLinksManager(Project prj, string sGuid, string sFile, int dwgId)
        {
            try
            {
                if (prj == null || !prj.Isloaded())
                {
                    return false;
                }
                DataLinksManager dataLinksMgr = prj.DataLinksManager;
                if (null == dataLinksMgr)
                {
                    return false;
                }
                foreach (Document doc in Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager)
                {
                    if (doc.IsReadOnly)
                    {
                        continue;
                    }
                    Database db = doc.Database;
                    if (null == db || string.IsNullOrEmpty(db.FingerprintGuid))
                    {
                        continue ;
                    }

                    // A drawing open in the editor is updated inside its document lock and then
                    // saved through COM. Read-only documents and documents without a fingerprint
                    // are skipped, so such a drawing falls through to the closed-file path below.
                    if (string.Compare(doc.Name, sFile,true) == 0)
                    {
                        bool bModified = false;
                        using (doc.LockDocument())
                        {
                            try
                            {
                                // A positive dwgId selects removal by id. Zero or a negative value
                                // falls back to removal by Guid.
                                if (dwgId > 0)
                                {
                                    dataLinksMgr.RemoveDrawing(dwgId);
                                }
                                else
                                {
                                    dataLinksMgr.RemoveDrawing(sGuid);
                                }
                                prj.RemoveDrawingHistoryEntry(sGuid, true);
                                // Remove dependencies data from datamanager itself
                                prj.RemoveDrawingAutogenProperties(sGuid);
                                prj.RemoveDrawingCustomProperties(sGuid);
                            }
                            catch (Autodesk.ProcessPower.DataLinks.DLException dlException)
                            {
                                // Every data links error ends the method with false. Only the
                                // linked-drawing status also writes a message, and nothing after
                                // the removal call runs in either case.
                                if (dlException.ErrorCode == Autodesk.ProcessPower.DataLinks.DLStatus.eDLDrawingIsLinked)
                                {
                                    Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(LocalResources.IDS_ERR_DWG_CANNOT_REMOVE + "\n",sFile);

                                }
                                return false;
                            }
                            bModified = true;
                            using (OpenCloseTransaction tr = new OpenCloseTransaction())
                            {
                                // The hint change is made with undo recording off, and the
                                // previous state is restored afterwards.
                                bool undo = !db.UndoRecording;
                                db.DisableUndoRecording(true);
                                PnPDrawingHintInfo hint = new PnPDrawingHintInfo(tr, db);
                                hint.UpdateHint_OnDrawingRemovedFromProject();
                                tr.Commit();
                                db.DisableUndoRecording(undo);
                            }//Need to Save the doc to not confuse savesync on next code
                            // The document is saved straight away so that the removed-from-project
                            // hint is on disk before any later save synchronisation reads it.
                            AcadDocument acDoc = doc.GetAcadDocument()as AcadDocument;
                            if (acDoc != null && !acDoc.Saved)
                            {
                                acDoc.Save();
                            }
                        }
                        return bModified;
                    }

                }
                if (dwgId > 0)
                {
                    dataLinksMgr.RemoveDrawing(dwgId);
                }
                else
                {
                    dataLinksMgr.RemoveDrawing(sGuid);
                }
                prj.RemoveDrawingHistoryEntry(sGuid, true);
                prj.RemoveDrawingAutogenProperties(sGuid);
                prj.RemoveDrawingCustomProperties(sGuid);

                // The project records are removed first. If the file no longer exists there is no
                // hint to clear, and the result is still success.
                if (!System.IO.File.Exists(sFile))
                {
                    return true;
                }
                using (Database dbx = new Database(false, true))
                {
                    // The closed file is opened with ReadWrite sharing and saved over itself only
                    // if the hint changed. The thumbnail is kept as it was.
                    dbx.ReadDwgFile(sFile, FileShare.ReadWrite, true, null);
                    using (OpenCloseTransaction tr = new OpenCloseTransaction())
                    {
                        PnPDrawingHintInfo hint = new PnPDrawingHintInfo(tr, dbx);
                        bool bModified = hint.UpdateHint_OnDrawingRemovedFromProject();
                        tr.Commit();
                        if (bModified)
                        {
                            dbx.RetainOriginalThumbnailBitmap = true;
                            dbx.SaveAs(sFile, DwgVersion.Current);
                        }
                    }
                }
                return true;
            }
            catch
            {   
                return false;
            }
        }

        /// <summary>
        /// This method creates a new project dwg for the project
        /// </summary>
        /// <param name="prjType">project type</param>
        /// <param name="mustClose">parameter is needed to be certain about the behavior</param>
        /// <returns></returns> 
        public static bool cchNewProjectDwgRun(string prjType, bool mustClose = true)
        {
            // Assumes an active document, since the prompts run in its editor.
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            Project prj = PlantApplication.ProjectPart(prjType);
            if (prj != null)
            {
                AcadApplication oApp = Application.AcadApplication as AcadApplication;

                PromptStringOptions oStrOptions = null;
                PromptResult oRes = null;
                string dwgName;
                string dwgPath;

                while (true)
                {
                    oStrOptions = new PromptStringOptions(string.Format("\nFilename:"));
                    oRes = ed.GetString(oStrOptions);
                    if (oRes.Status != PromptStatus.OK)
                    {
                        return false;
                    }
                    dwgName = oRes.StringResult.Trim();

                    // The ".dwg" suffix is removed whatever its letter case, so the title is
                    // stored without it and the path always gets a lowercase ".dwg". The prompt
                    // repeats until the name is new in the drawing folder, and cancelling returns
                    // false.
                    if (dwgName.EndsWith(".dwg", true, null))
                    {
                        dwgName = dwgName.Substring(0, dwgName.Length - 4);
                    }
                    dwgPath = Path.Combine(prj.ProjectDwgDirectory, dwgName + ".dwg");
                    if (!File.Exists(dwgPath))
                    {
                        break;
                    }
                    ed.WriteMessage("\nDrawing already exists");
                }

                string dwtFileName = prj.DwtTemplateFile;
                string sRasterPath = string.Empty;
                AcadDocument newDoc = oApp.Documents.Add(dwtFileName);
                // The document is saved to its final path before it is registered, so the project
                // entry always points to an existing file.
                newDoc.SaveAs(dwgPath, Type.Missing, Type.Missing);

                bool bAdded = false;
                bool bCopied = false;
                prj.AddPnPDrawingFile(dwgPath, sRasterPath, dwgName, ref bAdded, ref bCopied);
                if (mustClose)
                {
                    newDoc.Close(Type.Missing, Type.Missing);
                }
                // The project is saved after registration, and the project manager refresh is
                // queued on the active document.
                prj.Save();

                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.SendStringToExecute("_.REFRESHPMESW\n", true, false, false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// This method returns the path to the lock file for this project
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public static string GetProjectLockPath(PlantProject project)
        {
            if (null == project)
            {
                // A null project or an empty project file name throws instead of returning a path.
                throw new System.ArgumentNullException();
            }
            if (string.IsNullOrEmpty(project.FileName))
            {
                throw new System.InvalidOperationException();
            }
            // The lock file is the project file path with ".lock" appended, for example
            // "Project.xml" becomes "Project.xml.lock".
            return (project.FileName) + ".lock";
        }

        /// <summary>
        /// This method returns utc time stamp if file has been updated
        /// </summary>
        /// <param name="fname"></param>
        /// <returns></returns>
        public static System.DateTime GetFileLastWriteTimeUtc(string fname)
        {
            try
            {
                System.IO.FileInfo info = new System.IO.FileInfo(fname);
                info.Refresh();
                return info.LastWriteTimeUtc;
            }
            catch
            {
                // Any failure to read the time returns ticks zero, which is earlier than any real
                // write time.
                return new System.DateTime(0);
            }
        }

        /// <summary>
        /// This method can be used to set the file time timestamp
        /// </summary>
        /// <param name="fname"></param>
        /// <returns></returns>
        public static System.DateTime SetFileWriteTimeToCurrentUtc(string fname)
        {
            // The same instant is both written and returned, so callers can compare against it
            // later.
            System.DateTime dw = System.DateTime.UtcNow;
            System.IO.File.SetLastWriteTime(fname, dw);
            return dw;
        }
    };
}
