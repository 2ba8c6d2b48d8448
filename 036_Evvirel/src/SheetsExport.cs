/*
 * Gathers drawing sheets into a SheetContainer tree from the current Plant 3D project, every sheet
 * set open in the sheet set manager, and the layouts of the active drawing, and can also list the
 * sheets of an AEC project. When given a list of requested sheets it opens each matching drawing,
 * plots the chosen layout to a file, records its viewports, and adds an SSheetImport record to
 * VSHEETS. Plotting goes through a plot engine first and falls back to publishing a single PDF
 * when that yields no file. Two static fields are shared: OpentSheetSets remembers a sheet set
 * path that GetSheetsLit reopens when no sheet set is open, and GetSheetsLit stores the progress
 * bar that all the walkers read to report steps and stop on cancel. The Identify methods turn the
 * active drawing and layout into a sheet marker, and the OpenSheet methods take such a marker back
 * to its drawing and layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Aec.Project;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using SharedGui.Cads.Sheets.Components;
using ACSMCOMPONENTS24Lib;
using vim;
using System.IO;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.PlantInstance;
using System.Xml.Serialization;
using Autodesk.AutoCAD.Geometry;
using System.Drawing;
using Autodesk.AutoCAD.PlottingServices;
using System.Drawing.Imaging;
using Autodesk.AutoCAD.Runtime;
using System.Runtime.InteropServices;
using System.Reflection;
using Autodesk.AutoCAD;
using SharedGui.Design;
using vimexp;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Vector3d = Autodesk.AutoCAD.Geometry.Vector3d;


namespace Evvirel
{
    /// <summary>
    /// Has only static members, so every caller shares the same progress bar and the same
    /// remembered sheet set path.
    /// </summary>
    class SheetsExport
    {
        /// <summary>
        /// Set on each GetSheetsLit call and read by all the sheet walkers; it may be null, and
        /// every use is guarded. Each loop returns early once isCanceled is set, and each matched
        /// sheet advances the bar by one step.
        /// </summary>
        private static ProgressBar m_progressBar;
        /// <summary>
        /// Path of the sheet set file most recently opened by OpentSheetSets. When several entries
        /// open sheet sets, only the last one is kept. GetSheetsLit reopens this file when the
        /// manager reports no open sheet set.
        /// </summary>
        private static string sheet_set_night_path = null;

        /// <summary>
        /// Searches depth first: this container's own Sheets list comes before any child, and
        /// children are searched in order. The first sheet with the given id wins, so with
        /// duplicate ids the one nearest the root, or earliest in its list, is returned. Gives null
        /// when no container holds the id.
        /// </summary>
        public static SSheet SearchIdInsideSSheets(SheetContainer sheet_cont, int id)
        {
            SSheet res = sheet_cont.Sheets.Find(delegate (SSheet sheet) { return sheet.id == id; });
            if (res != null) return res;
            foreach (SheetContainer c in sheet_cont.Children)
            {
                res = SearchIdInsideSSheets(c, id);
                if (res != null) return res;
            }
            return null;
        }

        /// <summary>
        /// Lists every open sheet set database under the keys SHEETSET_0, SHEETSET_1 and so on, in
        /// enumeration order, each mapped to its file name. Those keys contain "SHEETSET", which is
        /// what OpentSheetSets looks for, so this dictionary can be passed back through
        /// descriptions to reopen the same sets. With nothing open the result is empty. After an
        /// exception it keeps the entries added so far.
        /// </summary>
        public static Dictionary<string, string> GetSheetSetBasePath()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            try
            {
                AcSmSheetSetMgr mgr = new AcSmSheetSetMgrClass();

                IAcSmEnumDatabase iter = mgr.GetDatabaseEnumerator();

                AcSmDatabase currentDB = iter.Next() as AcSmDatabase;
                int counter = 0;
                while (currentDB != null)
                {
                    // Post-increment, so the first database gets SHEETSET_0 and a second one
                    // SHEETSET_1.
                    result.Add(("SHEETSET_" + (counter++).ToString()).ToString(), currentDB.GetFileName());
                    currentDB = iter.Next() as AcSmDatabase;
                }
            }
            catch (System.Exception e)
            {
                amazon.lib.Log.Write("During GetSheetSetBasePath Exception occured: {0}", e.ToString());
            }
            return result;
        }


        /// <summary>
        /// Reopens sheet sets and, for Plant 3D, the project named in a description list. A null
        /// argument does nothing. One exception is logged and skips all remaining entries, so
        /// entries after a failing one are not processed.
        /// </summary>
        public static void OpentSheetSets(ObjectDescripData vdescrip)
        {
            if (vdescrip != null)
            {
                try
                {
                    foreach (EntryStringString desc in vdescrip.descriptions)
                    {
                        // Matches any key containing SHEETSET, including the SHEETSET_n keys that
                        // GetSheetSetBasePath produces.
                        if (desc.key.Contains("SHEETSET"))
                        {
                            // Opens only files that exist and that the IsSheetSetLoaded check does
                            // not report as loaded already.
                            if (File.Exists(desc.value) && !Utils.IsSheetSetLoaded(desc.value))
                            {
                                AcSmSheetSetMgr mgr = new AcSmSheetSetMgrClass();
                                mgr.OpenDatabase(desc.value, true);
                                // Overwritten each time a set is opened, so after several SHEETSET
                                // entries only the last path can be reopened later by
                                // GetSheetsLit.
                                SheetsExport.sheet_set_night_path = desc.value;
                                amazon.lib.Log.Write("SheetSet opened: {0}", desc.value);
                            }
                        }
                        // This check runs for every entry, so a PLAN3D_PROJECT_PATH key is
                        // honoured wherever it appears in the list and only when its file exists.
                        if (Evvirel.Export.CadFamily == CadFamily.Plant3D)
                        {
                            if (desc.key.Contains("PLAN3D_PROJECT_PATH") && File.Exists(desc.value))
                            {
                                Evvirel.P3DUtils.ActivatePlant3DProject(desc.value);
                            }
                        }
                    }
                }
                catch (System.Exception e)
                {
                    amazon.lib.Log.Write("During OpentSheetSets Exception occured: {0}", e.ToString());
                }
            }
        }


        /// <summary>
        /// Builds the Root container in one of two modes. With sheets null it only lists sheets.
        /// With sheets given, the walkers export every requested sheet into vsheets as a side
        /// effect. The order is fixed: the Plant 3D project category, then the sheet sets category,
        /// then either the open drawing's layouts or an export of the active view. Each category is
        /// added only when non-empty. The whole call gives null if anything throws, and the error
        /// is logged.
        /// </summary>
        public static SheetContainer GetSheetsLit(VSHEETS vsheets, bool is_all_sheets, List<SSheet> sheets, ProgressBar _exportProgress)
        {
            // Must be stored before any walker runs, because they read it for cancellation and
            // progress.
            SheetsExport.m_progressBar = _exportProgress;
            List<string> dwgNames = new List<string>();
            try
            {
                Document activeDocument = Application.DocumentManager.MdiActiveDocument;
                Database database = activeDocument.Database;

                // Exporting switches the current layout, so its name is saved here and written
                // back once the sheet sets have been processed.
                LayoutManager lm = LayoutManager.Current;
                string currentLayoutName = lm.CurrentLayout;

                SheetContainer sheet_cont = new SheetContainer("Root");
                if (Evvirel.Export.CadFamily == CadFamily.Plant3D)
                {
                    // is_all_sheets reaches only the Plant 3D path here. In export mode that
                    // container stays empty, so it is not added to the tree.
                    SheetContainer ccan = TryOpenPlant3DProject(vsheets, sheets, is_all_sheets);
                    if (ccan != null && !ccan.isEmpty())
                    {
                        sheet_cont.Add(ccan);
                    }
                }

                AcSmSheetSetMgr mgr = new AcSmSheetSetMgrClass();

                IAcSmEnumDatabase iter = mgr.GetDatabaseEnumerator();
                // Starts the enumeration from the first open database.
                iter.Reset();
                AcSmDatabase currentDB = iter.Next() as AcSmDatabase;
                // No open sheet set: fall back to the path OpentSheetSets remembered, if it still
                // exists, and start a fresh enumerator over the reopened database.
                if (currentDB == null)
                {
                    amazon.lib.Log.Write("Opened SheetSet wasn't found");
                    if (SheetsExport.sheet_set_night_path != null && File.Exists(SheetsExport.sheet_set_night_path))
                    {
                        mgr.OpenDatabase(SheetsExport.sheet_set_night_path, true);
                        iter = mgr.GetDatabaseEnumerator();
                        iter.Reset();
                        currentDB = iter.Next() as AcSmDatabase;
                        amazon.lib.Log.Write("ReOpened SheetSet: {0}", SheetsExport.sheet_set_night_path);
                    }
                }
                else
                {
                    // Logs the sheet set's name, or its file name when the name is empty.
                    amazon.lib.Log.Write("Opened SheetSet was found: {0}", (string.IsNullOrEmpty(currentDB.GetName()) ? currentDB.GetFileName() : currentDB.GetName()));
                }
                // One category groups all sheet sets. Each set gets its own child container named
                // after the set.
                SheetContainer sheetsSheetSetsCategory = new SheetContainer(PellaTia.Resources.Filter_SheetSets);
                while (currentDB != null)
                {
                    AcSmSheetSet sheetSet = currentDB.GetSheetSet();

                    amazon.lib.Log.Write("Sheets == null2 :{0}", sheets == null);
                    SheetContainer category_cont = new SheetContainer(sheetSet.GetName());
                    sheetsSheetSetsCategory.Add(category_cont);

                    // Fills the set's container with its subsets and sheets and, in export mode,
                    // exports the requested ones.
                    ProcessSheetEnumerator(sheetSet.GetSheetEnumerator(), category_cont, vsheets, sheets);
                    currentDB = iter.Next() as AcSmDatabase;
                }
                if (!sheetsSheetSetsCategory.isEmpty())
                {
                    sheet_cont.Add(sheetsSheetSetsCategory);
                }

                lm.CurrentLayout = currentLayoutName;

                // Listing mode adds the active drawing's own layouts as sheets. Export mode
                // instead exports the active drawing's requested layouts and adds no container.
                if (sheets == null)
                {
                    SheetContainer ccopened = ReckonCurrentDocumentAsSheet();
                    if (!ccopened.isEmpty())
                    {
                        sheet_cont.Add(ccopened);
                    }
                }
                else
                {
                    ExportCurrentViewAsSheet(Application.DocumentManager.MdiActiveDocument, vsheets, sheets);
                }
                return sheet_cont;
            }
            catch (System.Exception e)
            {
                amazon.lib.Log.Write("During GetSheetsList Exception occured: {0}", e.ToString());
            }
            return null;
        }

        /// <summary>
        /// Lists every layout except Model in the working database under an "Opened Sheets"
        /// container. Each id comes from vim.Hash.Int of the layout name with seed 0.
        /// ExportCurrentViewAsSheet and IdentifyWith_OpenedSheet use the same formula, so ids made
        /// here can be found there.
        /// </summary>
        private static SheetContainer ReckonCurrentDocumentAsSheet()
        {
            SheetContainer sheetsOpened2DCategory = new SheetContainer("Opened Sheets");
            using (Transaction acTrans = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                Database acCurDb = HostApplicationServices.WorkingDatabase;
                DBDictionary layoutsDictionary = (DBDictionary)acTrans.GetObject(acCurDb.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry layoutEntry in layoutsDictionary)
                {
                    if (layoutEntry.Key != "Model")
                    {
                        int val = (int)vim.Hash.Int(layoutEntry.Key, 0);
                        SSheet newSheet = new SSheet(layoutEntry.Key, val);
                        sheetsOpened2DCategory.Add(newSheet);
                    }
                }
            }
            return sheetsOpened2DCategory;
        }

        /// <summary>
        /// Walks one sheet set level. A subset with a non-empty name becomes a child container and
        /// is walked recursively; an unnamed subset is skipped together with every sheet inside it.
        /// A sheet is listed only when its layout's drawing file exists. Its id is vim.Hash.Int of
        /// the sheet's object handle with seed 0, and it is then passed to OpenSheet for export.
        /// Other component types are ignored.
        /// </summary>
        private static void ProcessSheetEnumerator(IAcSmEnumComponent iter, SheetContainer sheet_cont, VSHEETS vsheets, List<SSheet> sheets)
        {
            String dwgFileName;
            IAcSmComponent comp = iter.Next();
            while (comp != null)
            {
                String typeName = comp.GetTypeName();
                if (typeName == "AcSmSubset")
                {
                    AcSmSubset subset = (AcSmSubset)comp;
                    String subsetName = subset.GetName();
                    if (!String.IsNullOrEmpty(subsetName))
                    {
                        SheetContainer cont = new SheetContainer(subsetName);
                        sheet_cont.Add(cont);
                        ProcessSheetEnumerator(subset.GetSheetEnumerator(), cont, vsheets, sheets);
                    }
                }
                else if (typeName == "AcSmSheet")
                {
                    AcSmSheet sheet = (AcSmSheet)comp;
                    AcSmAcDbLayoutReference _ref = sheet.GetLayout();
                    // A sheet may have no layout reference. A null name makes File.Exists return
                    // false, so such sheets are left out.
                    if (_ref == null)
                    {
                        dwgFileName = null;
                    }
                    else
                    {
                        dwgFileName = _ref.GetFileName();
                    }
                    if (File.Exists(dwgFileName))
                    {
                        // Hashing the handle gives the same id that OpenSheet and
                        // IdentifyWith_AcSmSheet compute for this sheet.
                        int val = (int)vim.Hash.Int(sheet.GetObjectId().GetHandle(), 0);
                        SSheet newSheet = new SSheet(sheet.GetName(), val);
                        sheet_cont.Add(newSheet);
                        OpenSheet(sheet, vsheets, sheets);
                    }
                }
                // Checked after each component. A return inside a recursive call ends only that
                // level, but the caller checks the same flag on its next step and stops too.
                if (m_progressBar != null && m_progressBar.isCanceled) return;
                comp = iter.Next();
            }
        }

        /// <summary>
        /// Climbs the owner chain from a sheet and collects container names. A sheet just moves to
        /// its owner. A subset adds its name and moves to its owner. A sheet set adds its name and
        /// ends the climb; any other type ends it without adding a name. Names come out innermost
        /// first, for example a sheet in subset B inside subset A of set S gives [B, A, S]. The
        /// list passed in is the one filled and returned.
        /// </summary>
        private static List<string> GetDirForAcSmSheet(IAcSmPersist smPersist, List<string> dir)
        {
            switch (smPersist.GetTypeName())
            {
                case "AcSmSheet":
                    dir = GetDirForAcSmSheet(smPersist.GetOwner(), dir);
                    break;
                case "AcSmSheetSet":
                    AcSmSheetSet sheetSet = (AcSmSheetSet)smPersist;
                    dir.Add(sheetSet.GetName());
                    break;
                case "AcSmSubset":
                    AcSmSubset subSet = (AcSmSubset)smPersist;
                    dir.Add(subSet.GetName());
                    dir = GetDirForAcSmSheet(smPersist.GetOwner(), dir);
                    break;
            }
            return dir;
        }

        /// <summary>
        /// Exports one sheet set sheet when it appears in the requested list, and does nothing in
        /// listing mode. The first requested entry that matches by name, or by id hashed from the
        /// handle string, is used. The drawing is opened read-only, the layout is plotted, the
        /// record is added to vsheets, and the drawing is closed with changes discarded.
        /// </summary>
        private static void OpenSheet(AcSmSheet asheet, VSHEETS vsheets, List<SSheet> sheets)
        {
            if (sheets == null) return;

            string name = asheet.GetName();
            string guid = asheet.GetObjectId().GetHandle().ToString();
            string layoutName = asheet.GetLayout().GetName();

            amazon.lib.Log.Write("OpenSheet: {0}, guid: {1}, layout Name: {2}", new object[]
            {
                name,
                guid,
                layoutName
            });

            foreach (SSheet sheet in sheets)
            {
                // Cancellation is checked before each comparison, so a cancel leaves the remaining
                // requested sheets untouched.
                if (m_progressBar != null && m_progressBar.isCanceled) return;

                if ((sheet.name == name || sheet.id == (int)vim.Hash.Int(guid, 0u)))
                {
                    if (m_progressBar != null) m_progressBar.PerformStep(sheet.name);

                    // The layout reference is assumed non-null here, which holds because
                    // ProcessSheetEnumerator calls this only when the layout file exists.
                    FileInfo loadFile = new FileInfo(asheet.GetLayout().GetFileName());
                    string layName = layoutName;
                    // If the file is missing, the loop moves on to later requested entries instead
                    // of returning.
                    if (File.Exists(loadFile.FullName))
                    {
                        Document doc = Application.DocumentManager.Open(loadFile.FullName, true);
                        List<string> dir = new List<string>();

                        // OwningFilename defaults to the active project's file name. When the
                        // owner chain produced names, the last one, the sheet set name, takes its
                        // place, and the remaining subset names are reversed to run outermost
                        // first. For example [B, A, S] gives OwningFilename S and dir [A, B].
                        string coordName = Path.GetFileName(Export.m_active_project_name);
                        dir = GetDirForAcSmSheet(asheet, dir);
                        if (dir.Any() == true)
                        {
                            int index = dir.Count - 1;
                            coordName = dir[index];
                            dir.RemoveAt(index);
                            dir.Reverse();
                        }

                        // The sheet set name of the sheet is stored as number while name stays
                        // empty. The viewport list is filled later by ExportViewports, which
                        // DWF_Plot calls.
                        SSheetImport sSheet = new SSheetImport()
                        {
                            name = "",
                            number = name,
                            id = (int)vim.Hash.Int(guid, 0u),
                            guid = guid,
                            desc = new ObjectDescripData { descriptions = new List<EntryStringString>(0) },
                            dir = dir,
                            cad_creator = (Evvirel.Export.CadFamily == CadFamily.Plant3D) ? (int)SSheet.cadCreator.Plant3D : (int)SSheet.cadCreator.ACAD,
                            viewPorts = new List<SViewPort>(1),
                            OwningFilename = coordName
                        };
                        // Binding data is attached only when a scene is current.
                        if (Evvirel.Export.sceneManager.CurrentScene != null) sSheet.SetBindingData(Evvirel.Export.sceneManager.CurrentScene.BindData);


                        // The drawing's revision number becomes a description entry only when it
                        // is non-empty.
                        if (!String.IsNullOrEmpty(doc.Database.SummaryInfo.RevisionNumber))
                            sSheet.desc.descriptions.Add(new EntryStringString() { key = "Revision Number", value = doc.Database.SummaryInfo.RevisionNumber });

                        if (vsheets != null)
                        {
                            string filepath = vsheets.MakeSheetFilePath(sSheet);
                            // DWF_Plot is tried first and DWF_Export is used only when it returns
                            // false. Both write to the same path and thumbnail. The sheet is added
                            // to vsheets whichever route was taken.
                            if (!DWF_Plot(doc, filepath, vsheets.GetThumbPath(filepath), layName, sSheet))
                            {
                                DWF_Export(doc, filepath, vsheets.GetThumbPath(filepath), layName);
                            }
                            vsheets.Add(sSheet);
                        }
                        // The drawing was opened only for export, so it is closed without saving,
                        // which also drops the layout switch made while plotting. A failure to
                        // close is logged and not rethrown.
                        try
                        {
                            string docname = doc.Name;
                            doc.CloseAndDiscard();
                            amazon.lib.Log.Write("DWG was close: {0}", docname);
                        }
                        catch (System.Exception ec)
                        {
                            amazon.lib.Log.WriteError("Exception: Can't close opened DWG: {0}", ec);
                        }
                        // Stops after the first matching entry whose drawing exists, so a sheet is
                        // exported at most once per call.
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a container named after the current Plant 3D project, or gives null when there is
        /// no project. In listing mode it adds one SSheet per project drawing with that drawing's
        /// Id. In export mode it adds nothing to the container and instead exports every non-Model
        /// layout of each requested drawing. A cancel returns the container as it stands, and an
        /// exception is logged and returns whatever was built before it.
        /// </summary>
        private static SheetContainer TryOpenPlant3DProject(VSHEETS vsheets, List<SSheet> sheets, bool is_all_sheets)
        {
            SheetContainer plantProject = null;
            try
            {
                PlantProject cPrj = PlantApplication.CurrentProject;
                if (cPrj != null)
                {
                    plantProject = new SheetContainer(cPrj.Name);
                    foreach (Autodesk.ProcessPower.ProjectManager.Project project in cPrj.ProjectParts)
                    {
                        List<PnPProjectDrawing> pnpdrawings = project.GetPnPDrawingFiles();
                        if (sheets != null)
                        {
                            foreach (PnPProjectDrawing dewing in pnpdrawings)
                            {
                                foreach (SSheet sheet in sheets)
                                {
                                    // Checked for every drawing and requested sheet pair, so
                                    // cancelling stops the whole project walk.
                                    if (m_progressBar != null && m_progressBar.isCanceled) return plantProject;

                                    // Matches by drawing name or drawing Id. Each requested entry
                                    // that matches triggers its own open and export of the
                                    // drawing.
                                    if (sheet.name == dewing.Name || sheet.id == dewing.Id)
                                    {
                                        if (m_progressBar != null) m_progressBar.PerformStep(sheet.name);

                                        // Drawing paths are stored relative to the project folder.
                                        string filePath = Path.Combine(cPrj.ProjectFolderPath, dewing.RelativeFileName);
                                        if (File.Exists(filePath))
                                        {
                                            Document doc = Application.DocumentManager.Open(filePath, true);
                                            // Layout ids are gathered in a separate transaction
                                            // before this one opens them.
                                            List<ObjectId> layIds = GetLayoutIds(doc.Database);

                                            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                                            {
                                                foreach (ObjectId layId in layIds)
                                                {
                                                    Layout lay = tr.GetObject(layId, OpenMode.ForRead) as Layout;
                                                    if (lay != null)
                                                    {
                                                        // The Model layout is never exported as a sheet.
                                                        if (lay.LayoutName != "Model")
                                                        {
                                                            // All layouts of one drawing share its name as
                                                            // number and its Id as id. The guid joins the
                                                            // drawing guid and the layout name to tell them
                                                            // apart. OwningFilename falls back to the active
                                                            // project's file name when the project name is
                                                            // empty.
                                                            SSheetImport sSheet = new SSheetImport()
                                                            {
                                                                name = lay.LayoutName,
                                                                number = dewing.Name,
                                                                id = dewing.Id,
                                                                guid = string.Format("{0} Layout: {1}", dewing.Guid, lay.LayoutName),
                                                                desc = new ObjectDescripData { descriptions = new List<EntryStringString>(0) },
                                                                viewPorts = new List<SViewPort>(1),
                                                                OwningFilename = String.IsNullOrEmpty(cPrj.Name) ? Path.GetFileName(Export.m_active_project_name) : cPrj.Name
                                                            };
                                                            if (Evvirel.Export.sceneManager.CurrentScene != null) sSheet.SetBindingData(Evvirel.Export.sceneManager.CurrentScene.BindData);

                                                            if (!String.IsNullOrEmpty(doc.Database.SummaryInfo.RevisionNumber))
                                                                sSheet.desc.descriptions.Add(new EntryStringString() { key = "Revision Number", value = doc.Database.SummaryInfo.RevisionNumber });

                                                            if (vsheets != null)
                                                            {
                                                                string filepath = vsheets.MakeSheetFilePath(sSheet);
                                                                // The layout's own name is passed, so DWF_Plot and
                                                                // DWF_Export pick exactly this layout.
                                                                if (!DWF_Plot(doc, filepath, vsheets.GetThumbPath(filepath), lay.LayoutName, sSheet))
                                                                {
                                                                    DWF_Export(doc, filepath, vsheets.GetThumbPath(filepath), lay.LayoutName);
                                                                }
                                                                vsheets.Add(sSheet);
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            // Closes without saving once every layout of the
                                            // drawing is exported. A failure is logged and the
                                            // walk continues.
                                            try
                                            {
                                                doc.CloseAndDiscard();
                                            }
                                            catch (System.Exception ec)
                                            {
                                                amazon.lib.Log.WriteError("Exception: Can't close opened DWG: {0}", ec);
                                            }
                                        }

                                    }
                                }
                            }
                        }
                        else
                        {
                            foreach (PnPProjectDrawing dewing in pnpdrawings)
                            {
                                SSheet sheet = new SSheet(dewing.Name, dewing.Id);
                                plantProject.Add(sheet);
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                amazon.lib.Log.Write("During TryOpenPlant3DProject Exception occured: {0}", e.ToString());
            }

            return plantProject;
        }


        /// <summary>
        /// Lists the sheets of the current AEC project into a new list, or gives null when no
        /// project is current or an exception occurs. The project is opened for read from the
        /// current project file path, and its sheet files are handed to GetAecSheetsContaner.
        /// </summary>
        private static List<SSheet> TryOpenAECProject(VSHEETS vsheets, List<SSheet> sheets, bool is_all_sheets)
        {
            List<SSheet> sheetsComponents = null;
            try
            {
                ProjectBaseManager mgrBase = ProjectBaseServices.Service.ProjectManager;
                if (mgrBase.HasCurrentProject == true)
                {
                    Autodesk.Aec.Project.Project project = mgrBase.OpenProject(OpenMode.ForRead, mgrBase.CurrentProjectFileName.Path);
                    sheetsComponents = new List<SSheet>();
                    ProjectFile[] sheetFiles = project.GetSheets();
                    GetAecSheetsContaner(sheetsComponents, vsheets, sheets, sheetFiles, is_all_sheets);

                    return sheetsComponents;
                }
            }
            catch (System.Exception e)
            {
                sheetsComponents = null;
                amazon.lib.Log.Write("During TryOpenAECProject Exception occured: {0}", e.ToString());
            }

            return sheetsComponents;
        }

        /// <summary>
        /// Handles only project files that have a drawing and are not categories. In listing mode
        /// each becomes an SSheet whose id is vim.Hash.Int of the logical path with seed 0. In
        /// export mode each file is compared with the requested list: the first entry that matches,
        /// or any entry when si_all_sheets is set, causes one export of that file, and the search
        /// then moves to the next file.
        /// </summary>
        private static void GetAecSheetsContaner(List<SSheet> sheetsComponents, VSHEETS vsheets, List<SSheet> sheets, ProjectFile[] pfiles, bool si_all_sheets)
        {
            foreach (ProjectFile pf in pfiles)
            {
                // Checked once per project file, before any work on it.
                if (m_progressBar != null && m_progressBar.isCanceled) return;

                if (pf.DwgExists == true && pf.IsCategory == false)
                {
                    if (sheets != null)
                    {
                        foreach (SSheet sheet in sheets)
                        {
                            // Advances the bar for each requested entry that is compared, whether
                            // or not it matches.
                            if (m_progressBar != null) m_progressBar.PerformStep(sheet.name);

                            // With si_all_sheets set, the first requested entry already matches,
                            // so every project file with a drawing is exported.
                            if (si_all_sheets || (sheet.name == pf.Name || sheet.id == (int)vim.Hash.Int(pf.FileLogicalPath.ToString(), 0u)))
                            {
                                // Opened read-only. The file's project name is then passed as the
                                // layout name, and when no layout has that name both plot routes
                                // fall back to the first non-Model layout.
                                Document doc = Application.DocumentManager.Open(pf.DrawingFullPath, true);

                                // The same logical path hash is used as the id here and in
                                // IdentifyWith_AecSheet, so the two agree.
                                SSheetImport sSheet = new SSheetImport()
                                {
                                    name = "",
                                    number = pf.Name,
                                    id = (int)vim.Hash.Int(pf.FileLogicalPath.ToString(), 0u),
                                    guid = pf.Name,
                                    desc = new ObjectDescripData { descriptions = new List<EntryStringString>(0) },
                                    viewPorts = new List<SViewPort>(1)
                                };
                                if (Evvirel.Export.sceneManager.CurrentScene != null) sSheet.SetBindingData(Evvirel.Export.sceneManager.CurrentScene.BindData);

                                if (!String.IsNullOrEmpty(doc.Database.SummaryInfo.RevisionNumber))
                                    sSheet.desc.descriptions.Add(new EntryStringString() { key = "Revision Number", value = doc.Database.SummaryInfo.RevisionNumber });

                                if (vsheets != null)
                                {
                                    string filepath = vsheets.MakeSheetFilePath(sSheet);
                                    if (!DWF_Plot(doc, filepath, vsheets.GetThumbPath(filepath), pf.Name, sSheet))
                                    {
                                        DWF_Export(doc, filepath, vsheets.GetThumbPath(filepath), pf.Name);
                                    }
                                    vsheets.Add(sSheet);
                                }
                                // Both the success path and the catch break out of the requested
                                // list, so a file is exported at most once even when its close
                                // fails.
                                try
                                {
                                    doc.CloseAndDiscard();
                                    break;
                                }
                                catch (System.Exception ec)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        SSheet sheet = new SSheet(pf.Name, (int)vim.Hash.Int(pf.FileLogicalPath.ToString(), 0u));
                        sheetsComponents.Add(sheet);
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Exports the layouts of an already open drawing whose hashed name is in the requested
        /// list. The id is vim.Hash.Int of the layout name with seed 0, as in
        /// ReckonCurrentDocumentAsSheet. Find is called on sheets directly, so the list must be
        /// non-null; GetSheetsLit calls this only in export mode. The drawing stays open
        /// afterwards, and no revision entry is added.
        /// </summary>
        public static void ExportCurrentViewAsSheet(Document doc, VSHEETS vsheets, List<SSheet> sheets)
        {
            using (Transaction acTrans = doc.Database.TransactionManager.StartTransaction())
            {
                Database acCurDb = HostApplicationServices.WorkingDatabase;
                DBDictionary layoutsDictionary = (DBDictionary)acTrans.GetObject(acCurDb.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry layoutEntry in layoutsDictionary)
                {
                    if (layoutEntry.Key != "Model")
                    {

                        int _id = (int)vim.Hash.Int(layoutEntry.Key, 0);
                        SSheet sh = sheets.Find(delegate (SSheet sheet) { return sheet.id == _id; });

                        if (sh != null)
                        {
                            // An untitled drawing is named "unnamed". The guid joins this file
                            // name and the layout name, so a drawing Plan.dwg with layout A1 gives
                            // "PlanA1".
                            string name = Path.GetFileNameWithoutExtension(String.IsNullOrEmpty(doc.Name) ? "unnamed" : doc.Name);
                            SSheetImport sSheet = new SSheetImport()
                            {
                                name = "",
                                number = layoutEntry.Key,
                                id = _id,
                                guid = name + layoutEntry.Key,
                                desc = new ObjectDescripData { descriptions = new List<EntryStringString>(0) },
                                viewPorts = new List<SViewPort>(1),
                                OwningFilename = Path.GetFileName(Export.m_active_project_name)
                            };
                            if (Evvirel.Export.sceneManager.CurrentScene != null) sSheet.SetBindingData(Evvirel.Export.sceneManager.CurrentScene.BindData);

                            if (vsheets != null)
                            {
                                string filepath = vsheets.MakeSheetFilePath(sSheet);
                                if (!DWF_Plot(doc, filepath, vsheets.GetThumbPath(filepath), layoutEntry.Key, sSheet))
                                {
                                    DWF_Export(doc, filepath, vsheets.GetThumbPath(filepath), layoutEntry.Key);
                                }
                                vsheets.Add(sSheet);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first installed image decoder whose format id equals the given format's
        /// Guid, or null when none matches.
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
        /// Fallback output route that publishes one layout of the drawing as a single-sheet PDF
        /// through the Publisher, using the "DWG To PDF.pc3" device. The target path is split into
        /// a folder for ProjectPath and a name for DestinationName. Returns true only when the file
        /// exists at the requested path afterwards, and then requests previews into the thumbnail
        /// path. Returns false when no layout qualifies or no file appears.
        /// </summary>
        private static bool DWF_Export(Document acDoc, string file_path, string path_thumb, string layout_name)
        {
            string file_name = Path.GetFileName(file_path);
            file_path = Path.GetDirectoryName(file_path);
            DsdEntry acDsdEntry = null;
            // Background plotting is switched off so the publish finishes before the file checks
            // below run.
            short bgPlotState = (short)Application.GetSystemVariable("BACKGROUNDPLOT");
            Application.SetSystemVariable("BACKGROUNDPLOT", 0);
            List<ObjectId> layIds = GetLayoutIds(acDoc.Database);
            string docName = Path.GetFileName(acDoc.Name);
            string docpath = Path.GetDirectoryName(acDoc.Name);
            {
                using (Transaction tr = acDoc.Database.TransactionManager.StartTransaction())
                {
                    DsdEntryCollection dsdEntries = new DsdEntryCollection();
                    bool isSuccess = false;
                    foreach (ObjectId layId in layIds)
                    {
                        Layout lay = tr.GetObject(layId, OpenMode.ForRead) as Layout;
                        // && binds tighter than ||, so a layout qualifies when its name equals a
                        // non-empty layout_name, or whenever layout_name is empty. With an empty
                        // name the first layout in dictionary order is taken, which may be Model.
                        if (lay != null && !string.IsNullOrEmpty(layout_name) && lay.LayoutName == layout_name || lay != null && string.IsNullOrEmpty(layout_name))
                        {
                            {
                                acDsdEntry = new DsdEntry();
                                acDsdEntry.DwgName = acDoc.Name;
                                acDsdEntry.Layout = lay.LayoutName;
                                acDsdEntry.Title = file_name;
                                dsdEntries.Add(acDsdEntry);
                                isSuccess = true;
                                break;
                            }
                        }
                    }
                    // No layout matched the name: take the first layout that is not Model instead.
                    if (!isSuccess)
                    {
                        foreach (ObjectId layId in layIds)
                        {
                            Layout lay = tr.GetObject(layId, OpenMode.ForRead) as Layout;
                            if (lay.LayoutName != "Model")
                            {
                                isSuccess = true;
                                acDsdEntry = new DsdEntry();
                                acDsdEntry.DwgName = acDoc.Name;
                                acDsdEntry.Layout = lay.LayoutName;
                                acDsdEntry.Title = file_name;
                                dsdEntries.Add(acDsdEntry);
                                isSuccess = true;
                                break;
                            }
                        }
                    }
                    if (isSuccess)
                    {
                        docName = Path.GetFileNameWithoutExtension(docName);
                        DsdData acPlSetDat = new DsdData();
                        // One DSD entry published as a single PDF, so the output holds exactly the
                        // chosen layout.
                        acPlSetDat.SheetType = SheetType.SinglePdf;
                        acPlSetDat.ProjectPath = file_path;
                        acPlSetDat.DestinationName = file_name;
                        if (File.Exists(acPlSetDat.DestinationName))
                        {
                            File.Delete(acPlSetDat.DestinationName);
                        }
                        acPlSetDat.SetDsdEntryCollection(dsdEntries);
                        acPlSetDat.PromptForDwfName = false;
                        // If no configured folder holds the file, the bare device name is passed
                        // to SetCurrentConfig unchanged.
                        var pdfDevConfigName = "DWG To PDF.pc3";
                        try
                        {
                            var app = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;

                            // The printer configuration path is read through late-bound COM
                            // properties (Preferences, Files, PrinterConfigPath), so no COM type
                            // library is referenced. A failure is logged and the bare device name
                            // is kept.
                            var preferences = app.GetType().InvokeMember("Preferences", BindingFlags.GetProperty, null, app, null);
                            var files = preferences.GetType().InvokeMember("Files", BindingFlags.GetProperty, null, preferences, null);

                            string printerConfigPath = (string)files.GetType().InvokeMember("PrinterConfigPath", BindingFlags.GetProperty, null, files, null);
                            if (!String.IsNullOrEmpty(printerConfigPath))
                            {
                                // The path holds several folders separated by semicolons, and the
                                // first folder that contains the device file wins.
                                Array array = printerConfigPath.Split(new char[] { ';' });
                                foreach (string configDir in array)
                                {
                                    if (File.Exists(Path.Combine(configDir, pdfDevConfigName)))
                                    {
                                        pdfDevConfigName = Path.Combine(configDir, pdfDevConfigName);
                                        break;
                                    }
                                }
                            }

                        }
                        catch (System.Exception e)
                        {
                            amazon.lib.Log.Write("By getting PrinterConfigPath Exception occured: {0}", e.ToString());
                        }

                        PlotConfig acPlConfig = PlotConfigManager.SetCurrentConfig(pdfDevConfigName);
                        Application.Publisher.PublishExecute(acPlSetDat, acPlConfig);
                        string path = Path.Combine(file_path, file_name);

                        // The publisher may add a .pdf extension to the destination name. If so,
                        // the file is renamed to the exact requested path, for example S1.pdf
                        // becomes S1, so callers find it under the name they asked for.
                        if (File.Exists(path + ".pdf"))
                        {
                            File.Move(path + ".pdf", path);
                        }
                        if (File.Exists(path))
                        {
                            MarkersApp.Instance.Previews_Request(path, path_thumb);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Main output route: plots one layout to a file with the plot engine and records that
        /// layout's viewports on the sheet. Layout choice follows the same rules as DWF_Export: the
        /// exact name, or the first layout when the name is empty, otherwise the first non-Model
        /// layout. Gives false when the plotted file is missing or an exception is thrown, which
        /// makes callers try DWF_Export.
        /// </summary>
        private static bool DWF_Plot(Document acDoc, string file_path, string path_thumb, string layout_name, SSheetImport sheet)
        {
            string file_name = Path.GetFileName(file_path);
            file_path = Path.GetDirectoryName(file_path);
            short bgPlotState = (short)Application.GetSystemVariable("BACKGROUNDPLOT");
            // Foreground plotting keeps the file check after EndPlot valid.
            Application.SetSystemVariable("BACKGROUNDPLOT", 0);
            List<ObjectId> layIds = GetLayoutIds(acDoc.Database);
            string docName = Path.GetFileName(acDoc.Name);
            string docpath = Path.GetDirectoryName(acDoc.Name);
            try
            {
                using (Transaction tr = acDoc.Database.TransactionManager.StartTransaction())
                {
                    string fileName = Path.Combine(file_path, file_name);
                    DsdEntryCollection dsdEntries = new DsdEntryCollection();
                    Layout currentLayout = null;
                    bool isSuccess = false;
                    foreach (ObjectId layId in layIds)
                    {
                        currentLayout = tr.GetObject(layId, OpenMode.ForRead) as Layout;
                        // Same precedence as in DWF_Export: a name match when layout_name is
                        // non-empty, or any layout when it is empty.
                        if (currentLayout != null && !string.IsNullOrEmpty(layout_name) && currentLayout.LayoutName == layout_name || currentLayout != null && string.IsNullOrEmpty(layout_name))
                        {
                            isSuccess = true;
                            break;
                        }
                    }
                    if (!isSuccess)
                    {
                        foreach (ObjectId layId in layIds)
                        {
                            currentLayout = tr.GetObject(layId, OpenMode.ForRead) as Layout;
                            if (currentLayout.LayoutName != "Model")
                            {
                                isSuccess = true;
                                break;
                            }
                        }
                    }
                    if (isSuccess)
                    {
                        docName = Path.GetFileNameWithoutExtension(docName);


                        // The layout is made current in the active document before its viewports
                        // are read and the plot settings are taken from it.
                        LayoutManager acLayoutMgr = LayoutManager.Current;
                        if (acLayoutMgr.CurrentLayout != currentLayout.LayoutName)
                        {
                            acLayoutMgr.CurrentLayout = currentLayout.LayoutName;
                        }

                        // Viewports are recorded before plotting, so the sheet carries them even
                        // if the plot later fails.
                        ExportViewports(currentLayout, sheet);

                        using (PlotInfo plotInfo = new PlotInfo())
                        {
                            plotInfo.Layout = currentLayout.Id;
                            using (PlotSettings ps = new PlotSettings(currentLayout.ModelType))
                            {
                                // The layout's own page setup is copied into the override, so the
                                // plot uses the device, media and scale stored with the layout.
                                ps.CopyFrom(currentLayout);
                                amazon.lib.Log.Write("Set Media name: {0}", currentLayout.CanonicalMediaName);

                                plotInfo.OverrideSettings = ps;

                                using (PlotInfoValidator plV = new PlotInfoValidator())
                                {
                                    // Lets the validator choose the closest media when the
                                    // layout's media name is not an exact fit for the device.
                                    plV.MediaMatchingPolicy = MatchingPolicy.MatchEnabled;

                                    plV.Validate(plotInfo);
                                    // Plots only when no other plot is in progress. Otherwise
                                    // nothing is written and the missing-file check below returns
                                    // false.
                                    if (PlotFactory.ProcessPlotState == ProcessPlotState.NotPlotting)
                                    {
                                        using (PlotEngine pe = PlotFactory.CreatePublishEngine())
                                        {
                                            // The dialog is set up for a single sheet, matching
                                            // the one page sent to the engine.
                                            using (PlotProgressDialog ppd = new PlotProgressDialog(false, 1, true))
                                            {
                                                pe.BeginPlot(ppd, null);
                                                // The last two arguments make the engine write to
                                                // fileName instead of sending output to a device.
                                                pe.BeginDocument(plotInfo, acDoc.Name, null, 1, true, fileName);

                                                PlotPageInfo ppi = new PlotPageInfo();
                                                pe.BeginPage(ppi, plotInfo, true, null);

                                                // Page graphics are produced between these two
                                                // calls. The begin and end calls must stay in this
                                                // nested order: plot, document, page, graphics.
                                                pe.BeginGenerateGraphics(null);
                                                pe.EndGenerateGraphics(null);

                                                pe.EndPage(null);
                                                pe.EndDocument(null);
                                                pe.EndPlot(null);
                                            }
                                        }

                                    }
                                }
                            }
                        }
                        // A missing file returns false so the caller falls back to DWF_Export.
                        if (File.Exists(fileName) == false) return false;
                        MarkersApp.Instance.Previews_Request(fileName, path_thumb);
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ec)
            {
                amazon.lib.Log.Write("Durign ploting a sheet Exception occured: {0}", ec.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stores each floating viewport of the layout on the sheet, together with the paper limits
        /// as the sheet outline. Coordinates are converted from drawing units to feet. Each
        /// viewport yields a paper-space rectangle, a crop box sized to the viewport with X for
        /// width and Z for height, a view transform from the view direction and twist, and an
        /// origin taken from the view centre and target. An exception is logged, and viewports
        /// added before it stay on the sheet.
        /// </summary>
        private static void ExportViewports(Layout layout, SSheet sheet)
        {
            try
            {
                // Row-major 4x4 matrix that maps a point (x, y, z) to (-x, z, -y). The crop box
                // origin below is remapped the same way.
                Matrix3d mx = new Matrix3d(new double[] { -1, 0, 0, 0, 0, 0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1 });
                Matrix3d mx_inv = mx.Inverse();
                int viewportNumber = 0;

                // Set here as well, so sheets built without a creator value still get one.
                sheet.cad_creator = (Evvirel.Export.CadFamily == CadFamily.Plant3D) ? (int)SSheet.cadCreator.Plant3D : (int)SSheet.cadCreator.ACAD;
                Document activeDocument = Application.DocumentManager.MdiActiveDocument;
                // Factor from the drawing's insertion units to feet; for a drawing in millimetres
                // it is 1/304.8, about 0.00328.
                double unitsConversion = Autodesk.AutoCAD.DatabaseServices.UnitsConverter.GetConversionFactor(activeDocument.Database.Insunits, UnitsValue.Feet);
                double length_conv = Autodesk.AutoCAD.DatabaseServices.UnitsConverter.GetConversionFactor(activeDocument.Database.Insunits, UnitsValue.Millimeters);
                using (Transaction tr = activeDocument.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId viewportId in layout.GetViewports())
                    {
                        viewportNumber++;
                        // The first id returned by GetViewports is the paper space viewport of the
                        // layout itself, so only later ones describe views into model space.
                        if (viewportNumber == 1) continue;
                        Viewport viewport = tr.GetObject(viewportId, OpenMode.ForRead) as Viewport;

                        // The outline is the paper limits of the layout's database, the same for
                        // every viewport, and rewritten on each pass.
                        sheet.outline = new BoundingBox2()
                        {
                            maxPt = new vim.Vector2d { x = layout.Database.Plimmax.X, y = layout.Database.Plimmax.Y },
                            minPt = new vim.Vector2d { x = layout.Database.Plimmin.X, y = layout.Database.Plimmin.Y },
                        };

                        Point3d center = viewport.CenterPoint;
                        // Paper-space corners from the centre and half sizes. For example, centre
                        // (100, 50) with width 40 and height 20 gives a = (80, 40) and b = (120,
                        // 60).
                        vim.Vector2d a = new vim.Vector2d { x = center.X - viewport.Width / 2, y = center.Y - viewport.Height / 2 };
                        vim.Vector2d b = new vim.Vector2d { x = center.X + viewport.Width / 2, y = center.Y + viewport.Height / 2 };
                        Vector3d normal = viewport.ViewDirection;

                        Point3d viewCenter = viewport.ViewCenter;
                        Point3d viewTarget = viewport.ViewTarget;
                        double angle = viewport.TwistAngle;

                        // Rotation from the view plane, given by the view direction, to world. The
                        // zero displacement leaves it unchanged. The twist is then applied as a
                        // rotation by minus the twist angle about the view direction through the
                        // origin.
                        Matrix3d ocs2wcsMat = Matrix3d.PlaneToWorld(normal);
                        ocs2wcsMat = ocs2wcsMat.PreMultiplyBy(Matrix3d.Displacement(new Vector3d(0, 0, 0)));
                        Matrix3d transform = ocs2wcsMat.PreMultiplyBy(Matrix3d.Rotation(-angle, normal, Point3d.Origin));
                        // Crop box from the origin to the viewport size in paper units, with width
                        // on X and height on Z. The 40 by 20 viewport above gives maxPt (40, 0,
                        // 20). The transform is converted with the feet factor.
                        BoundingBoxXYZ cropBox = new BoundingBoxXYZ
                        {
                            minPt = new vim.Vector3d(0, 0, 0),
                            maxPt = new vim.Vector3d(Math.Abs(b.x - a.x), 0, Math.Abs(b.y - a.y)),
                            transform = Utils.ToTransformD(transform, unitsConversion)
                        };
                        Matrix3d tr_inv = mx * transform * mx_inv;
                        // One drawing unit above the highest extent, used below to lift a plan
                        // view above the model.
                        double extents_maxz = activeDocument.Database.Extmax.Z + 1;
                        Vector3d min_corner = new Vector3d(-a.x / viewport.CustomScale, -a.y / viewport.CustomScale, 0);

                        // The view centre is rotated into world space. Half the viewport size
                        // divided by CustomScale is the half extent in model units; for example,
                        // 40 by 20 at scale 0.5 gives (40, 20) before rotation. The target is
                        // moved back by that rotated half extent, and the sum with the centre,
                        // scaled to feet, becomes the origin.
                        Vector3d vpCenter = transform * new Vector3d(viewport.ViewCenter.X, viewport.ViewCenter.Y, 0);
                        Vector3d AwayFromViewShift = transform * new Vector3d(viewport.Width / (2 * viewport.CustomScale), viewport.Height / (2 * viewport.CustomScale), 0);
                        Vector3d viewTargetShifted = new Vector3d(viewport.ViewTarget.X - AwayFromViewShift.X, viewport.ViewTarget.Y - AwayFromViewShift.Y, viewport.ViewTarget.Z - AwayFromViewShift.Z);
                        Vector3d viewportOrigin = (vpCenter + viewTargetShifted) * unitsConversion;
                        // An identity transform means a plain top view without twist. The origin
                        // is then placed at the height just above the extents, converted to feet.
                        if (cropBox.transform.IsIdentity == true)
                        {
                            viewportOrigin = new Vector3d(viewportOrigin.X, viewportOrigin.Y, extents_maxz * unitsConversion);
                        }
                        // Stored with the same axis remap as the matrix above: (x, y, z) becomes
                        // (-x, z, -y).
                        cropBox.transform.Orig = new vim.Vector3d(-viewportOrigin.X, viewportOrigin.Z, -viewportOrigin.Y);

                        var newViewpPort = new SViewPort()
                        {
                            Id = viewport.Id.Handle.ToString(),
                            cropBox = cropBox,
                            boxMax = new vim.Vector3() { x = (float)(b.x), y = (float)(b.y), z = 0 },
                            boxMin = new vim.Vector3() { x = (float)(a.x), y = (float)(a.y), z = 0 },
                            cropBoxScale = (float)(unitsConversion / viewport.CustomScale)
                        };
                        sheet.viewPorts.Add(newViewpPort);

                        DorviLin.SLog.Write("ViewPort added: id= {0}\ncropBox minPt = {1}\ncropBox.maxPt = {2}\ncropBoxScale =  {3}\nboxMin = {4}\nboxMax = {5}\ntransform = {6}\n",
                        new Object[] {
                            newViewpPort.Id,
                            cropBox.minPt,
                            cropBox.maxPt,
                            newViewpPort.cropBoxScale,
                            newViewpPort.boxMin,
                            newViewpPort.boxMax,
                            newViewpPort.cropBox.transform
                            });
                    }
                }
            }
            catch (System.Exception ec)
            {
                amazon.lib.Log.Write("Durign ExportViewports Exception occured: {0}", ec.ToString());
            }
        }

        /// <summary>
        /// Collects the ids of all layouts in the drawing, Model included, in dictionary order. The
        /// ids are read inside a short transaction and stay usable after it ends, since it changes
        /// nothing.
        /// </summary>
        private static List<ObjectId> GetLayoutIds(Database db)
        {
            List<ObjectId> objIds = new List<ObjectId>();
            using (Transaction trx = db.TransactionManager.StartTransaction())
            {
                DBDictionary layoutsDictionary = trx.GetObject(db.LayoutDictionaryId, OpenMode.ForRead, false) as DBDictionary;
                foreach (DBDictionaryEntry entry in layoutsDictionary)
                {
                    objIds.Add(entry.Value);
                }
            }
            return objIds;
        }

        /// <summary>
        /// Saves two captures of the drawing: one at twice the display size at file_path, and a 248
        /// by 176 thumbnail at thumb_path, each with ".png" appended to the given path.
        /// </summary>
        public static void PNG_export(Document acDoc, string file_path, string thumb_path)
        {
            Bitmap bmpLarge = acDoc.CapturePreviewImage((uint)acDoc.GraphicsManager.DeviceIndependentDisplaySize.Width * 2, (uint)acDoc.GraphicsManager.DeviceIndependentDisplaySize.Height * 2);
            Bitmap bmpThumb = acDoc.CapturePreviewImage(248, 176);
            ImageCodecInfo encoder = GetEncoder(ImageFormat.Png);
            bmpLarge.Save(file_path + ".png");
            bmpThumb.Save(thumb_path + ".png");
        }

        /// <summary>
        /// Looks for the sheet set sheet shown in the active drawing, matched by its drawing file
        /// name without extension and the current layout name. Open sheet sets are searched in
        /// enumeration order and the first hit wins. Gives null when no sheet matches. The id is
        /// hashed from the sheet's handle, the same value ProcessSheetEnumerator gave the listed
        /// sheet.
        /// </summary>
        public static SMarker.Sheet IdentifyWith_AcSmSheet(Document active_doc)
        {
            SMarker.Sheet result = null;
            string current_layout = LayoutManager.Current.CurrentLayout;

            AcSmSheetSetMgr mgr = new AcSmSheetSetMgrClass();
            IAcSmEnumDatabase iter = mgr.GetDatabaseEnumerator();
            AcSmDatabase currentDB = iter.Next() as AcSmDatabase;
            while (currentDB != null)
            {
                result = TryGetSheetAs_AcSmSheet(currentDB.GetSheetSet().GetSheetEnumerator(), Path.GetFileNameWithoutExtension(active_doc.Name), current_layout);
                if (result != null) break;
                currentDB = iter.Next() as AcSmDatabase;
            }

            return result;
        }

        /// <summary>
        /// Recursive search of one sheet set level, using the same subset rules as
        /// ProcessSheetEnumerator: unnamed subsets are skipped with their sheets. The first sheet
        /// whose layout file and layout name both match is returned. Only file names without
        /// folders are compared, so two drawings with the same name in different folders both
        /// match.
        /// </summary>
        private static SMarker.Sheet TryGetSheetAs_AcSmSheet(IAcSmEnumComponent iter, string fname, string current_layout)
        {
            IAcSmComponent comp = iter.Next();
            while (comp != null)
            {
                String typeName = comp.GetTypeName();
                if (typeName == "AcSmSubset")
                {
                    AcSmSubset subset = (AcSmSubset)comp;
                    String subsetName = subset.GetName();
                    if (!String.IsNullOrEmpty(subsetName))
                    {
                        SMarker.Sheet sheet_res = TryGetSheetAs_AcSmSheet(subset.GetSheetEnumerator(), fname, current_layout);
                        if (sheet_res != null) return sheet_res;
                    }
                }
                else if (typeName == "AcSmSheet")
                {
                    AcSmSheet sheet = (AcSmSheet)comp;
                    // The null-conditional call keeps sheets without a layout from throwing; they
                    // get a null FileInfo and are passed over.
                    string layoutFile = sheet.GetLayout()?.GetFileName();
                    FileInfo loadFile = string.IsNullOrEmpty(layoutFile) ? null : new FileInfo(layoutFile);

                    if (loadFile != null && (Path.GetFileNameWithoutExtension(loadFile.FullName) == fname) && sheet.GetLayout().GetName() == current_layout)
                    {
                        return new SMarker.Sheet()
                        {
                            name = sheet.GetName(),
                            number = sheet.GetNumber(),
                            id = (int)vim.Hash.Int(sheet.GetObjectId().GetHandle(), 0u),
                            guid = sheet.GetObjectId().GetHandle()
                        };
                    }
                }
                comp = iter.Next();
            }
            return null;
        }

        /// <summary>
        /// Finds the AEC project sheet file whose drawing name, without extension, equals the
        /// active drawing's. The current layout is not considered. The marker's number is the
        /// file's Id text and its id is the logical path hash that GetAecSheetsContaner uses, so
        /// the marker can be fed back to OpenSheet_AecSheet. Gives null without a current project
        /// or match.
        /// </summary>
        public static SMarker.Sheet IdentifyWith_AecSheet(Document active_doc)
        {
            string currentDoc = Path.GetFileNameWithoutExtension(active_doc.Name);

            ProjectBaseManager mgrBase = ProjectBaseServices.Service.ProjectManager;
            if (mgrBase.HasCurrentProject == true)
            {
                Autodesk.Aec.Project.Project project = mgrBase.OpenProject(OpenMode.ForRead, mgrBase.CurrentProjectFileName.Path);
                ProjectFile[] sheetFiles = project.GetSheets();
                foreach (ProjectFile pf in sheetFiles)
                {
                    if (pf.DwgExists && !pf.IsCategory && Path.GetFileNameWithoutExtension(pf.FileFullPath) == currentDoc)
                    {
                        return new SMarker.Sheet()
                        {
                            name = pf.Name,
                            number = pf.Id.ToString(),
                            id = (int)vim.Hash.Int(pf.FileLogicalPath.ToString(), 0u),
                            guid = pf.Name
                        };
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Always returns a marker for the active drawing, so it suits drawings outside any sheet
        /// set or project. The id hashes the current layout name the same way
        /// ReckonCurrentDocumentAsSheet does, and an absent layout manager hashes an empty string.
        /// Untitled drawings are named "unnamed".
        /// </summary>
        public static SMarker.Sheet IdentifyWith_OpenedSheet(Document active_doc)
        {
            string currentLayout = LayoutManager.Current == null ? "" : LayoutManager.Current.CurrentLayout;
            string currentDoc = Path.GetFileNameWithoutExtension(String.IsNullOrEmpty(active_doc.Name) ? "unnamed" : active_doc.Name);
            return new SMarker.Sheet()
            {
                name = currentDoc,
                number = "0",
                id = (int)vim.Hash.Int(currentLayout, 0),
                guid = currentDoc
            };
        }

        /// <summary>
        /// Opens the drawing of the AEC sheet that matches the marker's name and number, the pair
        /// written by IdentifyWith_AecSheet. A drawing that is already active is not opened again,
        /// and the call still reports true. Returns false without a current project, without a
        /// match, or when opening throws.
        /// </summary>
        public static bool OpenSheet_AecSheet(SMarker.Sheet mar)
        {
            ProjectBaseManager mgrBase = ProjectBaseServices.Service.ProjectManager;
            if (mgrBase.HasCurrentProject == true)
            {
                Autodesk.Aec.Project.Project project = mgrBase.OpenProject(OpenMode.ForRead, mgrBase.CurrentProjectFileName.Path);
                ProjectFile[] sheetFiles = project.GetSheets();
                foreach (ProjectFile pf in sheetFiles)
                {
                    if (pf.DwgExists && !pf.IsCategory && pf.Name == mar.name && pf.Id.ToString() == mar.number)
                    {
                        try
                        {
                            if (pf.DrawingFullPath != Application.DocumentManager.MdiActiveDocument.Name)
                            {
                                Application.DocumentManager.Open(pf.DrawingFullPath, true);
                            }
                            return true;
                        }
                        catch (System.Exception e)
                        {
                            return false;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Searches each open sheet set in enumeration order for the marker's sheet and stops at
        /// the first that TryFind_AcSmSheet reports as found. Gives false when no open set holds
        /// it.
        /// </summary>
        public static bool OpenSheet_AcSmSheet(SMarker.Sheet mar)
        {
            string current_layout = LayoutManager.Current.CurrentLayout;

            AcSmSheetSetMgr mgr = new AcSmSheetSetMgrClass();
            IAcSmEnumDatabase iter = mgr.GetDatabaseEnumerator();
            AcSmDatabase currentDB = iter.Next() as AcSmDatabase;
            while (currentDB != null)
            {
                if (TryFind_AcSmSheet(currentDB.GetSheetSet().GetSheetEnumerator(), mar))
                {
                    return true;
                }
                currentDB = iter.Next() as AcSmDatabase;
            }
            return false;
        }

        /// <summary>
        /// Recursive search over subsets, skipping unnamed ones, for a sheet whose name and number
        /// equal the marker's. On a match it opens the layout's drawing unless that is already
        /// active, then locks the active document and makes the sheet's layout current. Returns
        /// false if the layout switch throws and true otherwise. Name and number are the pair
        /// IdentifyWith_AcSmSheet stored.
        /// </summary>
        private static bool TryFind_AcSmSheet(IAcSmEnumComponent iter, SMarker.Sheet mar)
        {
            IAcSmComponent comp = iter.Next();
            while (comp != null)
            {
                String typeName = comp.GetTypeName();
                if (typeName == "AcSmSubset")
                {
                    AcSmSubset subset = (AcSmSubset)comp;
                    String subsetName = subset.GetName();
                    if (!String.IsNullOrEmpty(subsetName))
                    {
                        if (TryFind_AcSmSheet(subset.GetSheetEnumerator(), mar)) return true;
                    }
                }
                else if (typeName == "AcSmSheet")
                {
                    AcSmSheet sheet = (AcSmSheet)comp;
                    if (sheet.GetName() == mar.name && sheet.GetNumber() == mar.number )
                    {
                        FileInfo loadFile = new FileInfo(sheet.GetLayout().GetFileName());
                        if (loadFile.FullName != Application.DocumentManager.MdiActiveDocument.Name)
                        {
                            Application.DocumentManager.Open(loadFile.FullName, true);
                        }
                        // Changing the current layout modifies the document from outside a
                        // command, so the document is locked first.
                        using (DocumentLock lck = Application.DocumentManager.MdiActiveDocument.LockDocument())
                        {
                            LayoutManager mng = LayoutManager.Current;
                            try
                            {
                                mng.CurrentLayout = sheet.GetLayout().GetName();
                            }
                            catch (System.Exception e)
                            {
                                return false;
                            }
                        }
                        return true;
                    }
                }
                comp = iter.Next();
            }
            return false;
        }

        /// <summary>
        /// Flattens the tree into the given list, adding each container's own sheets before those
        /// of its children, so Root holding X with a child holding Y gives [X, Y]. The same list is
        /// appended to and returned. A null node leaves it unchanged, and duplicates are kept.
        /// </summary>
        public static List<SSheet> GetAllSheetsRecurse(SheetContainer node, List<SSheet> sheets)
        {
            if (node != null)
            {
                foreach (SSheet s in node.Sheets)
                {
                    sheets.Add(s);
                }
                foreach (SheetContainer c in node.Children)
                {
                    sheets = GetAllSheetsRecurse(c, sheets);
                }
            }
            return sheets;
        }
    }
}
