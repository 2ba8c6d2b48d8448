/*
 * Collects drawing sheets from the open AutoCAD sheet sets, a current Plant 3D project, an AEC
 * project and the layouts of the active drawing, and arranges them in a SheetContainer tree. For
 * each requested SSheet that matches, it opens the drawing, records viewport crop boxes, plots the
 * chosen layout to a file whose path VSHEETS supplies, publishes a PDF instead when plotting
 * reports failure, and adds the sheet record to VSHEETS. GetSheetsLit is the entry point: with a
 * null sheets list it only builds the tree, and with a list it also exports the matches. Static
 * fields carry the progress bar and the last sheet-set path opened by OpentSheetSets into later
 * GetSheetsLit calls, so OpentSheetSets should run first when the sheet set may have been closed.
 * The Identify methods map the active document back to a marker sheet, and the OpenSheet methods
 * reopen a marker's drawing and layout.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;
using System.Drawing.Imaging;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.Aec.Project;
using vimexp;
using vim;
using amazon.lib;
using Autodesk.AutoCAD.Interop;
using ACSMCOMPONENTS24Lib;
using SharedGui.Cads.Sheets.Components;
using PellaTia;
using BoundingBoxXYZ = vim.BoundingBoxXYZ;
using CadCreator = vim.SSheet.CadCreator;


namespace Evvirel
{
    /// <summary>
    /// Every member is static, so the progress bar and the remembered sheet-set path are shared by
    /// all callers and all export runs.
    /// </summary>
    class SheetsExport
    {
        // ----------------------------------------------------------------
        //                             S H E E T
        // ----------------------------------------------------------------

        // Returns SSheet from sheet_cont by id, or NULL if not found
        public static SSheet SearchIdInsideSSheets(SheetContainer sheet_cont, int id)
        {
            // Find checks only this container's own sheets and returns the first one with the id,
            // so a match here wins over any sheet with the same id deeper in the tree.
            SSheet sheet = sheet_cont.Sheets.Find(delegate (SSheet sheet) {
                return sheet.id == id;
            });
            if (sheet != null)
                return sheet;

            // Depth-first search: children are tried in list order, and the first child subtree
            // that yields a sheet ends the search.
            foreach (SheetContainer child in sheet_cont.Children)
            {
                sheet = SearchIdInsideSSheets(child, id);
                if (sheet != null)
                    return sheet;
            }

            // Returned when neither this container nor any descendant holds the id.
            return null;
        }


        /// <summary>
        /// Set by GetSheetsLit and read by the enumerator and export helpers to report steps and to
        /// stop early when isCanceled is set; null disables both. It keeps its value after
        /// GetSheetsLit returns.
        /// </summary>
        private static ProgressBar m_progressBar = null;

        // sheet set path for repening futher
        private static string sheet_set_night_path = null;


        /// <summary>
        /// Builds key/value pairs "SHEETSET_0", "SHEETSET_1", … mapped to each open sheet-set file,
        /// in enumerator order; OpentSheetSets later reopens any entry whose key contains
        /// "SHEETSET", so the two methods form a save/restore pair.
        /// </summary>
        public static Dictionary<string, string> GetSheetSetBasePath()
        {
            Dictionary<string, string> paths = new Dictionary<string, string>();
            // A failure part way through is only logged, so the caller receives the pairs gathered
            // before the failure, possibly none.
            try
            {   
                AcSmSheetSetMgr smSheetSetMgr = new AcSmSheetSetMgrClass();
                IAcSmEnumDatabase enumDB = smSheetSetMgr.GetDatabaseEnumerator();
                AcSmDatabase smDB = enumDB.Next();
                int i = 0;
                while (smDB != null)
                {
                    // The postfix increment makes the first key "SHEETSET_0"; the counter keeps
                    // keys unique, so Add cannot meet a duplicate key.
                    paths.Add("SHEETSET_" + i++, smDB.GetFileName());
                    smDB = enumDB.Next();
                }

            } catch (Exception ex) { Log.Write("During GetSheetSetBasePath Exception occured: {0}", ex.ToString()); }

            return paths;
        }

        // Opens saved with the scene SheetSet-s and Projeect-s
        // For plant3d it open project file
        public static void OpentSheetSets(ObjectDescripData vdescrip)
        {
            // A null descriptor means nothing was saved, so nothing is opened.
            if (vdescrip == null)
                return;

            try
            {
                // Each saved entry is checked for both kinds of key, so one descriptor can reopen
                // several sheet sets and also activate a Plant 3D project.
                foreach (var data in vdescrip.descriptions)
                {
                    // The file must still exist and must not already be loaded, so a sheet set
                    // that is already open is not opened a second time.
                    if (data.key.Contains("SHEETSET") && File.Exists(data.value) && !Utils.IsSheetSetLoaded(data.value))
                    {
                        AcSmSheetSetMgr smSheetSetMgr = new AcSmSheetSetMgrClass();
                        // The path is remembered in the static field right after this call; when
                        // several sheet sets are reopened, the last one opened is the one
                        // GetSheetsLit can reopen later.
                        smSheetSetMgr.OpenDatabase(data.value, true);
                        // protect for closing sheet set for allow export to finish
                        sheet_set_night_path = data.value;
                        Log.Write("SheetSet opened: {0}", data.value);
                    }
                    // Only in the Plant 3D CAD family, and only when the saved project file still
                    // exists.
                    if (Export.CadFamily == CadFamily.Plant3D && data.key.Contains("PLAN3D_PROJECT_PATH") && File.Exists(data.value))
                        P3DUtils.ActivatePlant3DProject(data.value);
                }
            }
            catch (Exception ex) { Log.Write("During OpentSheetSets Exception occured: {0}", ex.ToString()); }
        }

        //Get sheets from AutoCad.
        //If a sheet from sheets is found, the sheet in VSHEETS will be exported
        public static SheetContainer GetSheetsLit(VSHEETS vsheets, bool is_all_sheets, List<SSheet> sheets = null, ProgressBar _exportProgress = null)
        {
            // Stored statically so that ProcessSheetEnumerator, OpenSheet, TryOpenPlant3DProject
            // and GetAecSheetsContaner can step and cancel without taking the bar as a parameter.
            m_progressBar = _exportProgress;
            List<string> fileNameList = new List<string>();

            try
            {
                Database acCurDb = Application.DocumentManager.MdiActiveDocument.Database;
                LayoutManager acLayoutMgr = LayoutManager.Current;
                // Remembered because the export helpers switch the current layout while plotting;
                // it is written back once the sheet sets have been processed.
                string str_currentLayout = acLayoutMgr.CurrentLayout;

                
                // The root can receive up to three children, in this order: the Plant 3D project,
                // the sheet-set group and the opened-drawing layouts, each only when its isEmpty
                // check returns false.
                SheetContainer sheetsCont = new SheetContainer("Root");

                if (Export.CadFamily == CadFamily.Plant3D)
                {
                    // With a sheets list this exports matching project drawings; with a null list
                    // it only lists them.
                    var viewModel = TryOpenPlant3DProject(vsheets, sheets, is_all_sheets);
                    if (viewModel != null && !viewModel.isEmpty())
                        sheetsCont.Add(viewModel);
                }

                // Iterate the Databases of the SheetSetManager
                AcSmSheetSetMgr acadSheetSetManager = new AcSmSheetSetMgrClass();
                // Reset and Next give the first open sheet-set database; null means the Sheet Set
                // Manager has none open.
                var dbIterator = acadSheetSetManager.GetDatabaseEnumerator();
                dbIterator.Reset();
                AcSmDatabase acadDataBase = dbIterator.Next();
                if (acadDataBase == null)
                {
                    Log.Write("Opened SheetSet wasn't found");

                    // Falls back to the path remembered by OpentSheetSets, so a sheet set closed
                    // since then is opened again before the walk.
                    if (sheet_set_night_path != null && File.Exists(sheet_set_night_path))
                    {
                        acadSheetSetManager.OpenDatabase(sheet_set_night_path, true);

                        // A new enumerator is taken because the previous one was obtained before
                        // this database was opened.
                        dbIterator = acadSheetSetManager.GetDatabaseEnumerator();
                        dbIterator.Reset();
                        acadDataBase = dbIterator.Next();

                        Log.Write("ReOpened SheetSet: {0}", sheet_set_night_path);
                    }
                }
                else
                {
                    // Logs the sheet set's name, or its file name when the name is empty.
                    Log.Write("Opened SheetSet was found: {0}", !string.IsNullOrEmpty(acadDataBase.GetName()) ? acadDataBase.GetName() : acadDataBase.GetFileName());
                }

                // Groups one child container per open sheet-set database; the group joins the root
                // only when its isEmpty check returns false.
                SheetContainer sheetSetsCont = new SheetContainer(Resources.Filter_SheetSets);
                // Each open database is processed in enumerator order; the loop ends when Next
                // returns null.
                while (acadDataBase != null)
                {
                    // Process the Opened AutoCAD Sheet Set
                    AcSmSheetSet acadSheetSet = acadDataBase.GetSheetSet();
                    Log.Write("Sheets == null2 :{0}", sheets == null);
                    SheetContainer sheetSetCont = new SheetContainer(acadSheetSet.GetName());
                    sheetSetsCont.Add(sheetSetCont);
                    
                    // Fills the sheet set's container recursively and, when a sheets list is
                    // given, exports the matching sheets on the way.
                    ProcessSheetEnumerator(acadSheetSet.GetSheetEnumerator(), sheetSetCont, vsheets, sheets);

                    // Iterate the Next Databases in the SheetSetManager
                    acadDataBase = dbIterator.Next();
                }
                // Leaves the sheet-set group out of the tree when its isEmpty check returns true.
                if (!sheetSetsCont.isEmpty())
                    sheetsCont.Add(sheetSetsCont);

                // restore current layout to avoid some issues
                acLayoutMgr.CurrentLayout = str_currentLayout;

                // A null sheets list selects listing mode: the active drawing's paper layouts are
                // added as their own container. With a list, those layouts are exported instead
                // and nothing more is added to the tree.
                if (sheets == null)
                {
                    var opendedSheets = ReckonCurrentDocumentAsSheet();
                    if (!opendedSheets.isEmpty())
                        sheetsCont.Add(opendedSheets);
                }
                else
                {
                    // Matching here relies on the layout-name ids produced by
                    // ReckonCurrentDocumentAsSheet, so a sheet chosen from that listing is found
                    // again on export.
                    ExportCurrentViewAsSheet(Application.DocumentManager.MdiActiveDocument, vsheets, sheets);
                }
                return sheetsCont;
            }
            catch (Exception ex) { Log.Write("During GetSheetsList Exception occured: {0}", ex.ToString()); }

            // Any exception in the steps above yields null, so callers must tell a failed run
            // (null) apart from a run that found nothing (an empty root).
            return null;
        }

        /// <summary>
        /// Lists the paper layouts of the working database as SSheets, each with an id hashed from
        /// the layout name.
        /// </summary>
        private static SheetContainer ReckonCurrentDocumentAsSheet()
        {
            SheetContainer sheets = new SheetContainer("Opened Sheets");

            // The transaction only reads and is never committed; disposing it ends it.
            using (var transaction = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                DBDictionary dbDict = (DBDictionary)transaction.GetObject(HostApplicationServices.WorkingDatabase.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry entry in dbDict)
                {
                    // The model-space layout is never listed as a sheet.
                    if (entry.Key == "Model")
                        continue;
                    // The id depends on the layout name alone, so layouts with the same name in
                    // different drawings get the same id.
                    int id = (int)Hash.Int(entry.Key);
                    SSheet sheet = new SSheet(entry.Key, id);
                    
                    sheets.Add(sheet);
                }
            }

            return sheets;
        }

        // Iterates Acad Sheets recursively
        //  for each SSheet from sheets is found and exports sheet to vsheet
        private static void ProcessSheetEnumerator(IAcSmEnumComponent iter, SheetContainer sheet_cont, VSHEETS vsheets, List<SSheet> sheets)
        {
            // Walks one level of the sheet set; Next returns null when the level is exhausted.
            for (var component = iter.Next(); component != null; component = iter.Next())
            {
                string componentType = component.GetTypeName();
                switch (componentType)
                {
                   
                    // Subsets become nested containers, so the tree mirrors the subset hierarchy
                    // of the sheet set.
                    case "AcSmSubset":
                        {
                            var subset = (AcSmSubset)component;
                            string subsetName = subset.GetName();
                            // process only subsets that have a name; unnamed subsets are always empty
                            if (!string.IsNullOrEmpty(subsetName))
                            {
                                SheetContainer subset_cont = new SheetContainer(subsetName);
                                sheet_cont.Add(subset_cont);
                                // The recursion returns early when the bar is canceled; the check
                                // at the end of this loop then stops the outer level as well.
                                ProcessSheetEnumerator(subset.GetSheetEnumerator(), subset_cont, vsheets, sheets);
                            }
                        } break;
                    // A sheet is listed, and possibly exported, only when its layout file exists
                    // on disk.
                    case "AcSmSheet":
                        {
                            var sheet = (AcSmSheet)component;
                            // A sheet without a layout gives a null file name; File.Exists returns
                            // false for null, so such a sheet is skipped entirely.
                            string layoutFileName = sheet.GetLayout()?.GetFileName() ?? null;
                            if (File.Exists(layoutFileName))
                            {
                                // The id is hashed from the sheet's object handle; OpenSheet
                                // hashes the same handle to match requested sheets.
                                int id = (int)Hash.Int(sheet.GetObjectId().GetHandle());
                                SSheet s = new SSheet(sheet.GetName(), id);
                                sheet_cont.Add(s);
                                // Does nothing in listing mode because OpenSheet returns at once
                                // for a null list.
                                OpenSheet(sheet, vsheets, sheets);
                            }
                        }
                        break;
                    
                }
                
                // Checked after each component, including after a subset's recursion has returned,
                // so a cancel propagates up through every level.
                if (m_progressBar != null && m_progressBar.isCanceled)
                    return;
            }
        }

        /// <summary>
        /// Walks the owner chain from a sheet upward, appending each subset name and finally the
        /// sheet-set name; a sheet adds nothing itself. For a sheet in subset B inside subset A of
        /// sheet set S the result is [B, A, S]. Any other owner type ends the walk.
        /// </summary>
        private static List<string> GetDirForAcSmSheet(IAcSmPersist smPersist, List<string> dir)
        {
            switch (smPersist.GetTypeName())
            {
                case "AcSmSheet":
                    dir = GetDirForAcSmSheet(smPersist.GetOwner(), dir);
                    break;
                case "AcSmSheetSet":
                    dir.Add(((AcSmSheetSet)smPersist).GetName());
                    break;
                case "AcSmSubset":
                    dir.Add(((AcSmSubset)smPersist).GetName());
                    dir = GetDirForAcSmSheet(smPersist.GetOwner(), dir);
                    break;
            }
            return dir;
        }

        /// <summary>
        /// Exports one sheet-set sheet when its name, or the hash of its handle, matches a
        /// requested SSheet. After the first match the drawing is closed and the search stops, so
        /// each AcSmSheet is exported at most once.
        /// </summary>
        private static void OpenSheet(AcSmSheet asheet, VSHEETS vsheets, List<SSheet> sheets)
        {
            // Listing mode: nothing to export.
            if (sheets == null)
                return;

            string name = asheet.GetName();
            string guid = asheet.GetObjectId().GetHandle();
            // The layout is taken as present because ProcessSheetEnumerator calls this only after
            // the layout file has been found.
            string LayoutName = asheet.GetLayout().GetName();
            Log.Write("OpenSheet: {0}, guid: {1}, layout Name: {2}", name, guid, LayoutName);
            foreach (SSheet s in sheets)
            {
                if (m_progressBar != null && m_progressBar.isCanceled)
                    return;
                // Either match is enough: the name covers sheets chosen by name, and the hashed
                // handle covers the ids built in ProcessSheetEnumerator.
                if (s.name == name || s.id == (int)Hash.Int(guid))
                {
                    if (m_progressBar != null)
                        m_progressBar.PerformStep(s.name);

                    // The layout file is checked again here, and the drawing is opened only when
                    // the file exists.
                    FileInfo fileInfo = new System.IO.FileInfo(asheet.GetLayout().GetFileName());
                    string sheetLayout = LayoutName;
                    if (File.Exists(fileInfo.FullName))
                    {
                        Autodesk.AutoCAD.ApplicationServices.Document acDoc = Application.DocumentManager.Open(fileInfo.FullName);

                        List<string> dir = new List<string>();
                        // Default owner name, used when the sheet has no sheet-set ancestry.
                        string owningFName = System.IO.Path.GetFileName(Export.m_active_project_name);
                        dir = GetDirForAcSmSheet(asheet, dir);
                        // GetDirForAcSmSheet puts the sheet-set name last, so it becomes the
                        // owning name and the remaining subset names are reversed to root-first
                        // order. Example: [B, A, S] gives owner S and dir [A, B].
                        if (dir.Any())
                        {
                            int lenght = dir.Count - 1;
                            owningFName = dir[lenght];
                            dir.RemoveAt(lenght);
                            dir.Reverse();
                        }
                        // The sheet name goes into number and name stays empty; the id repeats the
                        // handle hash so it equals the id the tree listed.
                        SSheetImport sheetinfo = new SSheetImport
                        {
                            name = "",
                            number = name,
                            id = (int)Hash.Int(guid),
                            guid = guid,
                            desc = new ObjectDescripData
                            {
                                descriptions = new List<EntryStringString>(0)
                            },
                            dir = dir,
                            cad_creator = Export.CadFamily == CadFamily.Plant3D ? (int)CadCreator.AutoCadPlant : (int)CadCreator.AutoCad,
                            viewPorts = new List<SViewPort>(1),
                            OwningFilename = owningFName
                        };
                        // Binding data is attached only when a scene is current.
                        if (Export.sceneManager.CurrentScene != null)
                        {
                            sheetinfo.SetBindingData(Export.sceneManager.CurrentScene.BindData);
                        }

                        // The drawing's summary revision number becomes a description entry only
                        // when it is non-empty.
                        if (!string.IsNullOrEmpty(acDoc.Database.SummaryInfo.RevisionNumber))
                        {
                            sheetinfo.desc.descriptions.Add(new EntryStringString()
                            {
                                key = "Revision Number",
                                value = acDoc.Database.SummaryInfo.RevisionNumber
                            });
                        }

                        // Without VSHEETS nothing is written or recorded, but the drawing is still
                        // opened and then closed.
                        if (vsheets != null)
                        {
                            string file_path = vsheets.MakeSheetFilePath(sheetinfo);
                            // Plotting is tried first and publishing is the fallback; the record
                            // is added whatever the outcome of either.
                            if (!DWF_Plot(acDoc, file_path, vsheets.GetThumbPath(file_path), sheetLayout, sheetinfo))
                                DWF_Export(acDoc, file_path, vsheets.GetThumbPath(file_path), sheetLayout);

                            vsheets.Add(sheetinfo);
                        }
                        
                        // Closing discards changes, so the layout switch made during plotting is
                        // not saved. Both paths break out, ending the search after the first
                        // match.
                        try
                        {
                            string fileName = acDoc.Name;
                            acDoc.CloseAndDiscard();
                            Log.Write("DWG was close: {0}", fileName);
                            break;
                        }
                        catch (System.Exception ex)
                        {
                            Log.WriteError("Exception: Can't close opened DWG: {0}", ex);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lists or exports the drawings of the current Plant 3D project. In export mode every
        /// non-Model layout of a matching drawing becomes its own sheet record, and no SSheet is
        /// added to the returned container.
        /// </summary>
        private static SheetContainer TryOpenPlant3DProject(VSHEETS vsheets, List<SSheet> sheets, bool is_all_sheets)
        {
            SheetContainer viewModel = null;

            try
            {
                // Without a current project the method returns null and GetSheetsLit adds nothing.
                var project = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject;
                if (project != null)
                {
                    viewModel = new SheetContainer(project.Name);
                    foreach (var prjItem in project.ProjectParts)
                    {
                        var drawingFileList = prjItem.GetPnPDrawingFiles();
                        // With a list, each drawing is tested against each requested sheet; with
                        // null, every drawing is only listed.
                        if (sheets != null)
                        {
                            foreach (var item in drawingFileList)
                            {
                                foreach (SSheet s in sheets)
                                {
                                    // Cancelling returns the container built so far.
                                    if (m_progressBar != null && m_progressBar.isCanceled)
                                        return viewModel;

                                    // Matches by drawing name or by the project item's id, which
                                    // is the id the listing branch gives the SSheet.
                                    if (s.name == item.Name || s.id == item.Id)
                                    {
                                        if (m_progressBar != null)
                                            m_progressBar.PerformStep(s.name);

                                        // Drawing paths are relative to the project folder.
                                        string filename = Path.Combine(project.ProjectFolderPath, item.RelativeFileName);

                                        if (!File.Exists(filename))
                                        {
                                            // A missing drawing is downloaded first; if it is
                                            // still absent, this requested sheet is skipped and
                                            // the loop continues.
                                            CloudPlant3D.DownloadProject(item.RelativeFileName);
                                            if (!File.Exists(filename))
                                            {
                                                Log.Write("Can't Download or finde the DWG: {0}", filename);
                                                continue;
                                            }
                                        }
                                        
                                        Autodesk.AutoCAD.ApplicationServices.Document acDoc = Application.DocumentManager.Open(filename);

                                        // Layout ids are read in a separate transaction before
                                        // this one starts.
                                        List<ObjectId> lIds = GetLayoutIds(acDoc.Database);

                                        using (Transaction tr = acDoc.Database.TransactionManager.StartTransaction())
                                        {
                                            foreach (ObjectId id in lIds)
                                            {
                                                var layout = tr.GetObject(id, OpenMode.ForRead) as Layout;

                                                // Each paper layout is exported separately; all
                                                // share the item's id and name and differ by layout
                                                // name in name and guid, e.g. "<item guid> Layout:
                                                // Sheet1".
                                                if (layout != null && layout.LayoutName != "Model")
                                                {
                                                    SSheetImport sheetinfo = new SSheetImport
                                                    {
                                                        name = layout.LayoutName,
                                                        number = item.Name,
                                                        id = item.Id,
                                                        guid = string.Format("{0} Layout: {1}", item.Guid, layout.LayoutName),
                                                        desc = new ObjectDescripData { descriptions = new List<EntryStringString>(0) },
                                                        viewPorts = new List<SViewPort>(1),
                                                        OwningFilename = string.IsNullOrEmpty(project.Name) ? System.IO.Path.GetFileName(Export.m_active_project_name) : project.Name
                                                    };
                                                    if (Export.sceneManager.CurrentScene != null)
                                                    {
                                                        sheetinfo.SetBindingData(Export.sceneManager.CurrentScene.BindData);
                                                    }

                                                    if (!string.IsNullOrEmpty(acDoc.Database.SummaryInfo.RevisionNumber))
                                                    {
                                                        sheetinfo.desc.descriptions.Add(new EntryStringString()
                                                        {
                                                            key = "Revision Number",
                                                            value = acDoc.Database.SummaryInfo.RevisionNumber
                                                        });
                                                    }

                                                    if (vsheets != null)
                                                    {
                                                        string file_path = vsheets.MakeSheetFilePath(sheetinfo);
                                                        // The layout name is passed so the plot targets this
                                                        // exact layout.
                                                        if (!DWF_Plot(acDoc, file_path, vsheets.GetThumbPath(file_path), layout.LayoutName, sheetinfo))
                                                            DWF_Export(acDoc, file_path, vsheets.GetThumbPath(file_path), layout.LayoutName);

                                                        vsheets.Add(sheetinfo);
                                                    }

                                                }
                                            }
                                        }

                                        // The drawing is closed only after all its layouts are
                                        // processed; a failed close is logged and the loop goes
                                        // on.
                                        try
                                        {
                                            acDoc.CloseAndDiscard();
                                        }
                                        catch (System.Exception ex)
                                        {
                                            Log.WriteError("Exception: Can't close opened DWG: {0}", ex);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Listing mode: one SSheet per drawing, using the item's name and id.
                            foreach (var item in drawingFileList)
                            {
                                SSheet newSheet = new SSheet(item.Name, item.Id);
                                viewModel.Add(newSheet);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Log.Write("During TryOpenPlant3DProject Exception occured: {0}", ex.ToString()); }

            return viewModel;
        }

        /// <summary>
        /// Returns the AEC project's sheets as a flat list, or null when no project is current or
        /// when an exception occurs.
        /// </summary>
        private static List<SSheet> TryOpenAECProject(VSHEETS vsheets, List<SSheet> sheets, bool is_all_sheets)
        {
            List<SSheet> viewModel = null;

            try
            {
                Autodesk.Aec.Project.ProjectBaseManager prjBsManager = Autodesk.Aec.Project.ProjectBaseServices.Service.ProjectManager;
                if (prjBsManager.HasCurrentProject)
                {
                    // The project is opened read-only from its current project file path.
                    Autodesk.Aec.Project.Project prj = prjBsManager.OpenProject(OpenMode.ForRead, prjBsManager.CurrentProjectFileName.Path);

                    viewModel = new List<SSheet>();
                    var pf = prj.GetSheets();
                    GetAecSheetsContaner(viewModel, vsheets, sheets, pf, is_all_sheets);
                    return viewModel;
                }
            }
            catch (Exception ex) {
                viewModel = null;
                Log.Write("During TryOpenAECProject Exception occured: {0}", ex.ToString());
            }

            return viewModel;
        }

        /// <summary>
        /// Only project entries that have a drawing and are not categories are considered. In
        /// export mode, si_all_sheets true makes the first requested sheet match every entry, so
        /// each entry is exported once; otherwise an entry is exported for the first requested
        /// sheet whose name or logical-path hash matches.
        /// </summary>
        private static void GetAecSheetsContaner(List<SSheet> sheetsComponents, VSHEETS vsheets, List<SSheet> sheets, ProjectFile[] pfiles, bool si_all_sheets)
        {
            foreach (ProjectFile sitem in pfiles)
            {
                // Cancellation is checked once per project entry.
                if (m_progressBar != null && m_progressBar.isCanceled)
                    return;
                if (sitem.DwgExists && !sitem.IsCategory)
                {
                    if (sheets != null)
                    {
                        foreach (SSheet s in sheets)
                        {
                            // A step is reported for every requested sheet examined, before the
                            // match test, not only for matches.
                            if (m_progressBar != null)
                                m_progressBar.PerformStep(s.name);

                            // The id is hashed from the entry's logical path, the same value the
                            // listing branch and IdentifyWith_AecSheet use.
                            if (si_all_sheets || s.name == sitem.Name || s.id == (int)Hash.Int(sitem.FileLogicalPath.ToString()))
                            {
                                Autodesk.AutoCAD.ApplicationServices.Document acDoc = Application.DocumentManager.Open(sitem.DrawingFullPath);
                                // guid is the entry name here, and no owning file name is set.
                                SSheetImport sheetinfo = new SSheetImport
                                {
                                    name = "",
                                    number = sitem.Name,
                                    id = (int)Hash.Int(sitem.FileLogicalPath.ToString()),
                                    guid = sitem.Name,
                                    desc = new ObjectDescripData { descriptions = new List<EntryStringString>(0) },
                                    viewPorts = new List<SViewPort>(1)
                                };

                                if (Export.sceneManager.CurrentScene != null)
                                {
                                    sheetinfo.SetBindingData(Export.sceneManager.CurrentScene.BindData);
                                }

                                if (!string.IsNullOrEmpty(acDoc.Database.SummaryInfo.RevisionNumber))
                                {
                                    sheetinfo.desc.descriptions.Add(new EntryStringString()
                                    {
                                        key = "Revision Number",
                                        value = acDoc.Database.SummaryInfo.RevisionNumber
                                    });
                                }

                                if (vsheets != null)
                                {
                                    string file_path = vsheets.MakeSheetFilePath(sheetinfo);
                                    // The entry name is passed as the layout name; when no layout
                                    // has that name, DWF_Plot falls back to the first non-Model
                                    // layout.
                                    if (!DWF_Plot(acDoc, file_path, vsheets.GetThumbPath(file_path), sitem.Name, sheetinfo))
                                        DWF_Export(acDoc, file_path, vsheets.GetThumbPath(file_path), sitem.Name);

                                    vsheets.Add(sheetinfo);
                                }

                                // The break ends the requested-sheet loop whether or not closing
                                // succeeds, so each entry is opened at most once.
                                try
                                {
                                    acDoc.CloseAndDiscard();
                                    break;
                                }
                                catch (System.Exception) { break; }
                            }
                        }
                    }
                    else
                    {
                        
                        // Listing mode: the id matches the one computed in export mode above.
                        SSheet newSheet = new SSheet(sitem.Name, (int)Hash.Int(sitem.FileLogicalPath.ToString()));
                        sheetsComponents.Add(newSheet);
                    }
                }
            }

            return;
        }

        /// <summary>
        /// Exports the layouts of an already open drawing whose layout-name hash matches a
        /// requested SSheet. The list must not be null; GetSheetsLit calls this only with a list.
        /// The drawing is left open.
        /// </summary>
        public static void ExportCurrentViewAsSheet(Autodesk.AutoCAD.ApplicationServices.Document doc, VSHEETS vsheets, List<SSheet> sheets)
        {
            using (Transaction transaction = doc.Database.TransactionManager.StartTransaction())
            {
                // The layout dictionary comes from the working database, read through a
                // transaction of the given document.
                DBDictionary dbDict = (DBDictionary)transaction.GetObject(HostApplicationServices.WorkingDatabase.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry entry in dbDict)
                {                   
                    if (entry.Key == "Model")
                        continue;

                    // Same hash of the layout name as ReckonCurrentDocumentAsSheet, so the ids
                    // line up.
                    int _id = (int)Hash.Int(entry.Key);
                    SSheet sheet = sheets.Find(delegate (SSheet sh) {
                        return sh.id == _id;
                    });
                    if (sheet != null)
                    {
                        // The guid joins the drawing's base name and the layout name, e.g.
                        // "C:\p\Plan.dwg" with layout "A1" gives "PlanA1"; an unnamed document
                        // uses "unnamed".
                        string docName = System.IO.Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(doc.Name) ? "unnamed" : doc.Name);
                        SSheetImport sheetinfo = new SSheetImport
                        {
                            name = "",
                            number = entry.Key,
                            id = _id,
                            guid = docName + entry.Key,
                            desc = new ObjectDescripData()
                            {
                                descriptions = new List<EntryStringString>(0)
                            },
                            viewPorts = new List<SViewPort>(1),
                            OwningFilename = System.IO.Path.GetFileName(Export.m_active_project_name)
                        };
                        if (Export.sceneManager.CurrentScene != null)
                        {
                            sheetinfo.SetBindingData(Export.sceneManager.CurrentScene.BindData);
                        }
                        
                        if (vsheets != null)
                        {
                            string file_path = vsheets.MakeSheetFilePath(sheetinfo);
                            // Plot first, with a publish fallback on failure; the record is added
                            // in both cases.
                            if (!DWF_Plot(doc, file_path, vsheets.GetThumbPath(file_path), entry.Key, sheetinfo))
                                DWF_Export(doc, file_path, vsheets.GetThumbPath(file_path), entry.Key);
                            vsheets.Add(sheetinfo);
                        }
                        
                        
                    }

                }
            }

        }

        /// <summary>
        /// Linear search for the codec whose FormatID equals the format's Guid; returns null when
        /// no codec matches.
        /// </summary>
        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        /// <summary>
        /// Publishes one layout of the drawing as a single PDF into the directory of file_path,
        /// named by its file name. Returns true only when the output file exists afterwards, in
        /// which case previews are also requested.
        /// </summary>
        private static bool DWF_Export(Autodesk.AutoCAD.ApplicationServices.Document acDoc, string file_path, string path_thumb, string layout_name)
        {
            string fileName = Path.GetFileName(file_path);
            file_path = Path.GetDirectoryName(file_path);

            DsdEntry dsdEntry = null;
            // BACKGROUNDPLOT 0 makes plotting run in the foreground, so the output exists when the
            // call returns and can be checked right after.
            short bgPlot = (short)Application.GetSystemVariable("BACKGROUNDPLOT");

            Application.SetSystemVariable("BACKGROUNDPLOT", 0);

            List<ObjectId> lIds = GetLayoutIds(acDoc.Database);

            string postfix = Path.GetFileName(acDoc.Name);
            string basePath = Path.GetDirectoryName(acDoc.Name);
            using (Transaction tr = acDoc.Database.TransactionManager.StartTransaction())
            {
                DsdEntryCollection DsdCol = new DsdEntryCollection();
                bool has_layout = false;

                foreach (ObjectId id in lIds)
                {
                    var acLyt = tr.GetObject(id, OpenMode.ForRead) as Layout;
                    // With a layout name, only that layout matches; with an empty name, the first
                    // layout in dictionary order matches, which may be Model.
                    if ((acLyt != null && !string.IsNullOrEmpty(layout_name) && acLyt.LayoutName == layout_name) || (acLyt != null && string.IsNullOrEmpty(layout_name)))
                    {
                        dsdEntry = new DsdEntry();
                        dsdEntry.DwgName = acDoc.Name;
                        dsdEntry.Layout = acLyt.LayoutName;
                        dsdEntry.Title = fileName;

                        DsdCol.Add(dsdEntry);
                        has_layout = true;
                        break;
                    }
                }
                if (!has_layout)
                {
                    // No layout matched the requested name, so the first non-Model layout is used
                    // instead.
                    foreach (ObjectId id in lIds)
                    {
                        var acLyt = tr.GetObject(id, OpenMode.ForRead) as Layout;
                        if (acLyt.LayoutName != "Model")
                        {
                            has_layout = true;
                            dsdEntry = new DsdEntry();
                            dsdEntry.DwgName = acDoc.Name;
                            dsdEntry.Layout = acLyt.LayoutName;
                            dsdEntry.Title = fileName;

                            DsdCol.Add(dsdEntry);
                            has_layout = true;
                            break;
                        }
                    }
                }

                if (has_layout)
                {
                    postfix = Path.GetFileNameWithoutExtension(postfix);

                    // ProjectPath is the output directory and DestinationName the bare file name.
                    DsdData dsdData = new DsdData
                    {
                        SheetType = SheetType.SinglePdf,
                        ProjectPath = file_path,
                        DestinationName = fileName
                    };

                    if (File.Exists(dsdData.DestinationName))
                        File.Delete(dsdData.DestinationName);

                    dsdData.SetDsdEntryCollection(DsdCol);
                    // Prevents the publisher from asking the user for a file name.
                    dsdData.PromptForDwfName = false;

                    // Default plotter configuration, replaced by a full path when it is found in
                    // one of the configured printer folders.
                    string path = "DWG To PDF.pc3";
                    try
                    {
                        object acadApp = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                        // Preferences.Files.PrinterConfigPath is read through late-bound COM
                        // reflection; a failure only leaves the default name in place.
                        object pref = acadApp.GetType().InvokeMember("Preferences", System.Reflection.BindingFlags.GetProperty, null, acadApp, null);
                        object filesPref = pref.GetType().InvokeMember("Files", System.Reflection.BindingFlags.GetProperty, null, pref, null);
                        string pcPath = (string)filesPref.GetType().InvokeMember("PrinterConfigPath", System.Reflection.BindingFlags.GetProperty, null, filesPref, null);
                        if (!string.IsNullOrEmpty(pcPath))
                        {
                            // The path list is semicolon-separated; the first folder that contains
                            // the file wins.
                            foreach (string _path in pcPath.Split(';'))
                            {
                                if (File.Exists(System.IO.Path.Combine(_path, path)))
                                {
                                    path = System.IO.Path.Combine(_path, path);
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write("By getting PrinterConfigPath Exception occured: {0}", ex.ToString());
                    }

                    PlotConfig PlotCfg = PlotConfigManager.SetCurrentConfig(path);

                    Application.Publisher.PublishExecute(dsdData, PlotCfg);

                    // Handles output written with an extra ".pdf" extension by renaming it: with
                    // folder "C:\out" and name "s1", "C:\out\s1.pdf" is moved to "C:\out\s1".
                    string finalPath = Path.Combine(file_path, fileName);
                    if (File.Exists(finalPath + ".pdf"))
                    {                        
                        File.Move(finalPath + ".pdf", finalPath);
                    }
                    if (File.Exists(finalPath))
                    {
                        MarkersApp.Instance.Previews_Request(finalPath, path_thumb);
                        return true;
                    }
                }
            }
            // Reached when no layout was found or no output file appeared.
            return false;

        }

        /// <summary>
        /// Plots one layout to the file_path file through a publish engine. The layout is chosen as
        /// in DWF_Export, made current, and its viewports are recorded on the sheet first. Returns
        /// false when the file is missing after a plot attempt or when an exception occurs.
        /// </summary>
        private static bool DWF_Plot(Autodesk.AutoCAD.ApplicationServices.Document acDoc, string file_path, string path_thumb, string layout_name, SSheetImport sheet)
        {
            string fileName = Path.GetFileName(file_path);
            file_path = Path.GetDirectoryName(file_path);

            short bgPlot = (short)Application.GetSystemVariable("BACKGROUNDPLOT");

            Application.SetSystemVariable("BACKGROUNDPLOT", 0);

            List<ObjectId> lIds = GetLayoutIds(acDoc.Database);

            string postfix = Path.GetFileName(acDoc.Name);
            string basePath = Path.GetDirectoryName(acDoc.Name);

            try
            {
                using (Transaction tr = acDoc.Database.TransactionManager.StartTransaction())
                {
                    string fullName = Path.Combine(file_path, fileName);
                    DsdEntryCollection DsdCol = new DsdEntryCollection();
                    Layout acLyt = null;
                    bool has_layout = false;

                    foreach (ObjectId id in lIds)
                    {
                        // acLyt keeps the last layout read, so after a successful break it holds
                        // the matching layout.
                        acLyt = tr.GetObject(id, OpenMode.ForRead) as Layout;
                        if ((acLyt != null && !string.IsNullOrEmpty(layout_name) && acLyt.LayoutName == layout_name) || (acLyt != null && string.IsNullOrEmpty(layout_name)))
                        {
                            has_layout = true;
                            break;
                        }
                    }
                    if (!has_layout)
                    {
                        foreach (ObjectId id in lIds)
                        {
                            acLyt = tr.GetObject(id, OpenMode.ForRead) as Layout;
                            if (acLyt.LayoutName != "Model")
                            {
                                has_layout = true;
                                break;
                            }
                        }
                    }

                    if (has_layout)
                    {
                        postfix = Path.GetFileNameWithoutExtension(postfix);
                        // The layout is made current before viewports are read and the plot runs;
                        // GetSheetsLit puts the original layout name back afterwards.
                        LayoutManager plm = LayoutManager.Current;
                        if (plm.CurrentLayout != acLyt.LayoutName)
                        {
                            plm.CurrentLayout = acLyt.LayoutName;
                        }
                        // Viewports are stored before plotting, so they stay on the sheet even
                        // when the plot then fails and the publish fallback runs.
                        ExportViewports(acLyt, sheet);
                        using (PlotInfo pi = new PlotInfo())
                        {
                            pi.Layout = acLyt.Id;

                            using (PlotSettings ps = new PlotSettings(acLyt.ModelType))
                            {
                                // Copies the layout's own plot settings and uses them as an
                                // override for this plot.
                                ps.CopyFrom(acLyt);
                                Log.Write("Set Media name: {0}", acLyt.CanonicalMediaName);

                                pi.OverrideSettings = ps;
                                using (PlotInfoValidator piv = new PlotInfoValidator())
                                {

                                    // Media matching is enabled so validation can pick a matching
                                    // paper size when the stored one is not available.
                                    piv.MediaMatchingPolicy = MatchingPolicy.MatchEnabled;
                                    piv.Validate(pi);

                                    // Nothing is plotted while another plot is running; the
                                    // missing file then makes this method return false, which
                                    // triggers the publish fallback.
                                    if (PlotFactory.ProcessPlotState == ProcessPlotState.NotPlotting)
                                    {
                                        using (PlotEngine pe2 = PlotFactory.CreatePublishEngine())
                                        {
                                            using (PlotProgressDialog ppd =
                                              new PlotProgressDialog(false, 1, true))
                                            {
                                                pe2.BeginPlot(ppd, null);
                                                // Plots to a file at fullName, with one sheet in the
                                                // document.
                                                pe2.BeginDocument(pi, acDoc.Name, null, 1, true, fullName);

                                                PlotPageInfo ppi = new PlotPageInfo();
                                                // Begin and End calls must run in this nested order:
                                                // plot, document, page, graphics, then closing in
                                                // reverse.
                                                pe2.BeginPage(ppi, pi, true, null);
                                                pe2.BeginGenerateGraphics(null);
                                                pe2.EndGenerateGraphics(null);

                                                // Finish the sheet and document
                                                pe2.EndPage(null);
                                                pe2.EndDocument(null);

                                                // And finish the plot
                                                pe2.EndPlot(null);
                                            }

                                        }
                                    }
                                }
                            }
                        }
                        // The file check decides success; no preview is requested for a missing
                        // file.
                        if (!File.Exists(fullName))
                        {
                            return false;
                        }
                        MarkersApp.Instance.Previews_Request(fullName, path_thumb);
                    }
                    tr.Commit();
                }
            }
            catch(Exception ex)
            {
                Log.Write("Durign ploting a sheet Exception occured: {0}", ex.ToString());
                return false;
            }

            return true;

        }

        /// <summary>
        /// Adds one SViewPort per floating viewport, with a crop box in meters and its paper-space
        /// rectangle, and sets the sheet's outline and CAD creator. Units and the transaction come
        /// from the active document; exceptions are logged and keep any viewports already added.
        /// </summary>
        private static void ExportViewports(Layout layout, SSheet sheet)
        {
            try
            {
                // Row-major matrix mapping (x, y, z) to (-x, z, -y), e.g. (1, 2, 3) to (-1, 3,
                // -2); the crop box origin below uses the same axis order.
                var mo = new Autodesk.AutoCAD.Geometry.Matrix3d(new double[] { -1, 0, 0, 0,  0, 0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1 });
                var mi = mo.Inverse();

                int num = 0;
                sheet.cad_creator = Export.CadFamily == CadFamily.Plant3D ? (int)CadCreator.AutoCadPlant : (int)CadCreator.AutoCad;
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                
                // Factor from the drawing's insertion units to meters, e.g. 0.001 when units are
                // millimeters.
                double toMeters = UnitsConverter.GetConversionFactor(doc.Database.Insunits, UnitsValue.Meters);
                double toInch = UnitsConverter.GetConversionFactor(doc.Database.Insunits, UnitsValue.Inches);
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in layout.GetViewports())
                    {
                        num++;
                        // The first id of GetViewports is skipped; for a paper layout that is the
                        // layout's own paper-space viewport.
                        if (num == 1) continue;
                        Autodesk.AutoCAD.DatabaseServices.Viewport vp = tr.GetObject(id, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Viewport;
                        // The outline is the database's paper limits, so each viewport writes the
                        // same value.
                        sheet.outline = new BoundingBox2()
                        {
                            maxPt = new Vector2d()
                            {
                                x = layout.Database.Plimmax.X,
                                y = layout.Database.Plimmax.Y
                            },
                            minPt = new Vector2d()
                            {
                                x = layout.Database.Plimmin.X,
                                y = layout.Database.Plimmin.Y
                            }
                        };

                        Autodesk.AutoCAD.Geometry.Point3d c = vp.CenterPoint;
                        // The viewport's paper-space rectangle from its centre and size, e.g.
                        // centre (100, 50), width 80, height 40 gives min (60, 30) and max (140,
                        // 70).
                        Vector2d vMin = new Vector2d { x = c.X - vp.Width / 2.0, y = c.Y - vp.Height / 2.0 };
                        Vector2d vMax = new Vector2d { x = c.X + vp.Width / 2.0, y = c.Y + vp.Height / 2.0 };
                        Autodesk.AutoCAD.Geometry.Vector3d dirOpp = vp.ViewDirection;
                        Autodesk.AutoCAD.Geometry.Point3d view_center = vp.ViewCenter;
                        Autodesk.AutoCAD.Geometry.Point3d tar = vp.ViewTarget;
                        double twist = vp.TwistAngle;
                        // PlaneToWorld gives a frame whose z axis is the view direction; the zero
                        // displacement leaves it unchanged, and the rotation by minus the twist
                        // angle about that direction turns it to match the viewport's twist.
                        var l2d = Autodesk.AutoCAD.Geometry.Matrix3d.PlaneToWorld(dirOpp);
                        l2d = l2d.PreMultiplyBy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(new Autodesk.AutoCAD.Geometry.Vector3d(0, 0, 0)));
                        var m = l2d.PreMultiplyBy(Autodesk.AutoCAD.Geometry.Matrix3d.Rotation(-twist, dirOpp, Autodesk.AutoCAD.Geometry.Point3d.Origin));
                            
                        // The local box runs from the origin to (width, 0, height) in paper units:
                        // x spans the width, z the height, and y has no depth; the transform
                        // carries the meter factor.
                        BoundingBoxXYZ cb = new BoundingBoxXYZ
                        {
                            minPt = new Vector3d { x = 0, y = 0, z = 0 },
                            maxPt = new Vector3d { x = Math.Abs(vMax.x - vMin.x), y = 0, z = Math.Abs(vMax.y - vMin.y) },
                            transform = Utils.ToTransformD(m, toMeters)
                        };

                        var mt = mo * m * mi;
                        // One unit above the drawing's extents, used as the height of plan-view
                        // boxes.
                        double maxZAdjust = doc.Database.Extmax.Z + 1;

                        double dirX = -vMin.x / vp.CustomScale;
                        double dirY = -vMin.y / vp.CustomScale;

                        Autodesk.AutoCAD.Geometry.Vector3d v = m * new Autodesk.AutoCAD.Geometry.Vector3d(vp.ViewCenter.X, vp.ViewCenter.Y, 0);
                        // Half the viewport's model-space size, e.g. width 80 at scale 0.5 gives a
                        // model width of 160 and a half-width of 80, turned into the view frame.
                        Autodesk.AutoCAD.Geometry.Vector3d centerOfTarget = m * new Autodesk.AutoCAD.Geometry.Vector3d(vp.Width / (2 * vp.CustomScale), vp.Height / (2 * vp.CustomScale), 0);

                        // Moves from the view target to the lower-left corner of the visible model
                        // area.
                        Autodesk.AutoCAD.Geometry.Vector3d cCenter = new Autodesk.AutoCAD.Geometry.Vector3d(vp.ViewTarget.X - centerOfTarget.X, vp.ViewTarget.Y - centerOfTarget.Y, vp.ViewTarget.Z - centerOfTarget.Z);
                        
                        // The view-centre offset in the frame is added and the result scaled to
                        // meters.
                        Autodesk.AutoCAD.Geometry.Vector3d ccenter = (v + cCenter)* toMeters;

                        // An identity transform means a plan view with no twist; its height is
                        // replaced by the extents top plus one, so the box sits above the model.
                        if (cb.transform.IsIdentity)
                            ccenter = new Autodesk.AutoCAD.Geometry.Vector3d(ccenter.X, ccenter.Y, maxZAdjust * toMeters);

                        // Stored in the axis order (-X, Z, -Y), matching the mapping of the matrix
                        // built at the top.
                        cb.transform.Orig = new Vector3d(-ccenter.X, ccenter.Z, -ccenter.Y);

                        SViewPort sVP = new SViewPort
                        {
                            Id = vp.Id.Handle.ToString(),
                            cropBox = cb,
                            boxMax = new Vector3() { x = (float)vMax.x, y = (float)vMax.y, z = 0 },
                            boxMin = new Vector3() { x = (float)vMin.x, y = (float)vMin.y, z = 0 },
                            cropBoxScale = (float)(toMeters / vp.CustomScale)
                        };
                        sheet.viewPorts.Add(sVP);
                        DorviLin.SLog.Write("ViewPort added: id= {0}\ncropBox minPt = {1}\ncropBox.maxPt = {2}\ncropBoxScale =  {3}\nboxMin = {4}\nboxMax = {5}\ntransform = {6}\n",
                            sVP.Id, cb.minPt, cb.maxPt, sVP.cropBoxScale, sVP.boxMin, sVP.boxMax, sVP.cropBox.transform);
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Write("Durign ExportViewports Exception occured: {0}", ex.ToString());
            }

        }

        /// <summary>
        /// Returns the ids of all layouts, Model included, in dictionary order; the transaction
        /// only reads.
        /// </summary>
        private static List<ObjectId> GetLayoutIds(Database db)
        {
            List<ObjectId> lIds = new List<ObjectId>();

            using (Transaction transaction = db.TransactionManager.StartTransaction())
            {
                DBDictionary lays = transaction.GetObject(db.LayoutDictionaryId, OpenMode.ForRead, false) as DBDictionary;

                foreach (DBDictionaryEntry entry in lays)
                {
                    lIds.Add(entry.Value);
                }
            }

            return lIds;
        }
        
        //Export the document as PNG and make a thumbnail from it.
        public static void PNG_export(Autodesk.AutoCAD.ApplicationServices.Document acDoc, string file_path, string thumb_path)
        {
            // The full image is captured at twice the display size; the thumbnail has a fixed size
            // of 248 by 176.
            uint width = (uint)acDoc.GraphicsManager.DeviceIndependentDisplaySize.Width * 2;
            uint heigth = (uint)acDoc.GraphicsManager.DeviceIndependentDisplaySize.Height * 2;
            Bitmap bitmap = acDoc.CapturePreviewImage(width, heigth);
            Bitmap thumb = acDoc.CapturePreviewImage(248u, 176u);
            ImageCodecInfo jgpEncoder = GetEncoder(ImageFormat.Png);
            // ".png" is appended to both given paths, so callers pass paths without an extension.
            string pngFile = file_path + ".png";
            bitmap.Save(pngFile);
            thumb.Save(thumb_path + ".png");
        }


        //-------------------------
        //    IDENTIFY
        //-------------------------


        public static vim.SMarker.Sheet IdentifyWith_AcSmSheet(Autodesk.AutoCAD.ApplicationServices.Document active_doc)
        {
            // Returns the sheet-set sheet whose layout file base name equals the active document's
            // and whose layout name equals the current layout; the first match across open sheet
            // sets wins, and null means none matched.
            SMarker.Sheet sheet = null;

            string current_layout = LayoutManager.Current.CurrentLayout;

            AcSmSheetSetMgr smSheetSetMgr = new AcSmSheetSetMgrClass();

            // Iterate the Databases of the SheetSetManager
            var dbIterator = smSheetSetMgr.GetDatabaseEnumerator();
            AcSmDatabase acadDataBase = dbIterator.Next();
            
            while (acadDataBase != null)
            {
                // Process the Opened AutoCAD Sheet Set
                AcSmSheetSet acadSheetSet = acadDataBase.GetSheetSet();
                

                // The comparison uses only the file base name, without folder or extension.
                sheet = TryGetSheetAs_AcSmSheet(acadSheetSet.GetSheetEnumerator(), Path.GetFileNameWithoutExtension(active_doc.Name), current_layout);
                if (sheet != null)
                    break;

                // Iterate the Next Databases in the SheetSetManager
                acadDataBase = dbIterator.Next();
            }


            return sheet;
        }

        /// <summary>
        /// Depth-first search through named subsets; returns the first match, or null.
        /// </summary>
        private static SMarker.Sheet TryGetSheetAs_AcSmSheet(IAcSmEnumComponent iter, string fname, string current_layout)
        {
            for (var component = iter.Next(); component != null; component = iter.Next())
            {
                string componentType = component.GetTypeName();
                switch (componentType)
                {
                    
                    case "AcSmSubset":
                        {
                            var subset = (AcSmSubset)component;
                            string subsetName = subset.GetName();
                            // process only subsets that have a name; unnamed subsets are always empty
                            if (!string.IsNullOrEmpty(subsetName))
                            {
                                SMarker.Sheet found_sheet = TryGetSheetAs_AcSmSheet(subset.GetSheetEnumerator(), fname, current_layout);
                                if (found_sheet != null)
                                    return found_sheet;
                            }
                        } break;
                    case "AcSmSheet":
                        {
                            var sheet = (AcSmSheet)component;
                            string layoutFile = sheet.GetLayout()?.GetFileName();
                            // A sheet without a layout file gets no FileInfo and cannot match.
                            FileInfo fileInfo = string.IsNullOrEmpty(layoutFile) ? null : new System.IO.FileInfo(layoutFile);

                            // Base names alone are compared, so "C:\a\Plan.dwg" and
                            // "D:\b\Plan.dwg" both match "Plan".
                            if (fileInfo != null && Path.GetFileNameWithoutExtension(fileInfo.FullName) == fname && sheet.GetLayout().GetName() == current_layout)
                            {
                                // The id hashes the object handle exactly as
                                // ProcessSheetEnumerator does, so the marker's id equals the id
                                // listed for the sheet.
                                return new SMarker.Sheet
                                {
                                    name = sheet.GetName(),
                                    number = sheet.GetNumber(),
                                    id = (int)Hash.Int(sheet.GetObjectId().GetHandle()),
                                    guid = sheet.GetObjectId().GetHandle()
                                };
                            }
                        } break;
                    
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the AEC project sheet whose drawing base name equals the active document's; number
        /// holds the project file's Id as text, which OpenSheet_AecSheet compares later. Returns
        /// null when no project is current or no entry matches.
        /// </summary>
        public static vim.SMarker.Sheet IdentifyWith_AecSheet(Autodesk.AutoCAD.ApplicationServices.Document active_doc)
        {
            var curdb = active_doc;
            string fname = Path.GetFileNameWithoutExtension(active_doc.Name);

             // AEC Project
            Autodesk.Aec.Project.ProjectBaseManager prjBsManager = Autodesk.Aec.Project.ProjectBaseServices.Service.ProjectManager;
            if (prjBsManager.HasCurrentProject)
            {
                Autodesk.Aec.Project.Project prj = prjBsManager.OpenProject(OpenMode.ForRead, prjBsManager.CurrentProjectFileName.Path);
                SMarker.Sheet s = null;
                ProjectFile[] pfiles = prj.GetSheets();
                foreach (ProjectFile sitem in pfiles)
                {
                    if (sitem.DwgExists && !sitem.IsCategory && System.IO.Path.GetFileNameWithoutExtension(sitem.FileFullPath) == fname)
                    {
                        // The id hashes the logical path, the same value GetAecSheetsContaner
                        // assigns.
                        s = new SMarker.Sheet() { name = sitem.Name, number = sitem.Id.ToString(), id = (int)Hash.Int(sitem.FileLogicalPath.ToString()), guid = sitem.Name};
                        
                        break;
                    }
                }
                return s;
            }

            return null;
        }

        /// <summary>
        /// No lookup is done: the marker is built from the document's base name ("unnamed" when the
        /// name is empty) and an id hashed from the current layout name, the same hash the
        /// opened-sheet listing and export use.
        /// </summary>
        public static vim.SMarker.Sheet IdentifyWith_OpenedSheet(Autodesk.AutoCAD.ApplicationServices.Document active_doc)
        {
            var curdb = active_doc;
            // Without a layout manager the layout name is empty, and the id is hashed from that.
            string current_layout = LayoutManager.Current == null ? "" : LayoutManager.Current.CurrentLayout;

            string fname = Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(active_doc.Name) ? "unnamed" : active_doc.Name);

            SMarker.Sheet s = new SMarker.Sheet()
            {
                name = fname,
                number = "0",
                id = (int)Hash.Int(current_layout),
                guid = fname
            };
            return s;
        }


        /// <summary>
        /// Opens the project sheet whose name and Id text match the marker built by
        /// IdentifyWith_AecSheet. Returns true when it is found, including when it is already the
        /// active document, and false when nothing matches or opening throws.
        /// </summary>
        public static bool OpenSheet_AecSheet(vim.SMarker.Sheet mar)
        {
            // AEC Project
            Autodesk.Aec.Project.ProjectBaseManager prjBsManager = Autodesk.Aec.Project.ProjectBaseServices.Service.ProjectManager;
            if (prjBsManager.HasCurrentProject)
            {
                Autodesk.Aec.Project.Project prj = prjBsManager.OpenProject(OpenMode.ForRead, prjBsManager.CurrentProjectFileName.Path);
                ProjectFile[] pfiles = prj.GetSheets();
                foreach (ProjectFile item in pfiles)
                {
                    if (item.DwgExists && !item.IsCategory && item.Name == mar.name)
                    {
                        // An entry with the right name but another Id does not stop the loop;
                        // later entries are still checked.
                        if (item.Id.ToString() == mar.number)
                        {
                            try
                            {
                                if (item.DrawingFullPath != Application.DocumentManager.MdiActiveDocument.Name)
                                    Application.DocumentManager.Open(item.DrawingFullPath);
                                return true;
                            }
                            catch (System.Exception) { return false; }
                        }
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Tries each open sheet set in turn and returns true at the first one that finds and
        /// activates the marker's sheet.
        /// </summary>
        public static bool OpenSheet_AcSmSheet(vim.SMarker.Sheet mar)
        {
            string current_layout = LayoutManager.Current.CurrentLayout;

            AcSmSheetSetMgr smSheetSetMgr = new AcSmSheetSetMgrClass();

            // Iterate the Databases of the SheetSetManager
            var dbIterator = smSheetSetMgr.GetDatabaseEnumerator();
            AcSmDatabase acadDataBase = dbIterator.Next();

            while (acadDataBase != null)
            {
                // Process the Opened AutoCAD Sheet Set
                AcSmSheetSet acadSheetSet = acadDataBase.GetSheetSet();


                if (TryFind_AcSmSheet(acadSheetSet.GetSheetEnumerator(), mar))
                    return true;

                // Iterate the Next Databases in the SheetSetManager
                acadDataBase = dbIterator.Next();
            }


            return false;
        }


        /// <summary>
        /// Finds the sheet whose name and number equal the marker's (as set by
        /// IdentifyWith_AcSmSheet), opens its drawing unless it is already active, and makes its
        /// layout current. A layout switch that throws returns false, which leaves the search to
        /// the other subsets and sheet sets.
        /// </summary>
        private static bool TryFind_AcSmSheet(IAcSmEnumComponent iter, vim.SMarker.Sheet mar)
        {
            for (var component = iter.Next(); component != null; component = iter.Next())
            {
                string componentType = component.GetTypeName();
                switch (componentType)
                {
                    case "AcSmSubset":
                        {
                            var subset = (AcSmSubset)component;
                            string subsetName = subset.GetName();
                            // process only subsets that have a name; unnamed subsets are always empty
                            if (!string.IsNullOrEmpty(subsetName))
                            {
                                if (TryFind_AcSmSheet(subset.GetSheetEnumerator(), mar))
                                    return true;
                            }
                        } break;
                    case "AcSmSheet":
                        {
                            var sheet = (AcSmSheet)component;
                            if (sheet.GetName() == mar.name && sheet.GetNumber() == mar.number)
                            {
                                FileInfo fileInfo = new System.IO.FileInfo(sheet.GetLayout().GetFileName());
                                if (fileInfo.FullName != Application.DocumentManager.MdiActiveDocument.Name)
                                    Application.DocumentManager.Open(fileInfo.FullName);

                                // The active document is locked around the layout change.
                                using (Autodesk.AutoCAD.ApplicationServices.DocumentLock docLock = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.LockDocument())
                                {
                                    LayoutManager acLayoutMgr = LayoutManager.Current;
                                    try
                                    {
                                        acLayoutMgr.CurrentLayout = sheet.GetLayout().GetName();
                                        return true;
                                    } catch (System.Exception) { return false; }
                                }
                            }
                        } break;

                }
            }

            return false;
        }

        /// <summary>
        /// Flattens a container tree depth-first: a node's own sheets come first, then each child's
        /// in order. A root with sheet a and one child with sheet b gives [a, b]. The given list is
        /// appended to and returned; a null node leaves it unchanged.
        /// </summary>
        public static List<SSheet> GetAllSheetsRecurse(SheetContainer node, List<SSheet> sheets)
        {
            if (node != null)
            {
                foreach (SSheet s in node.Sheets)
                {
                    sheets.Add(s);
                }

                foreach (SheetContainer iterator in node.Children)
                {
                    sheets = GetAllSheetsRecurse(iterator, sheets);
                }
            }

            return sheets;
        }
    }
}
