/*
 * Links the export to Plant 3D projects. P3DUtils opens or reports the current project, and
 * P3D_HNode nodes describe the project, its drawings and their related files.
 * P3D_Hierarchy_Builder turns the Piping part into a tree: a root, one node per drawing, and each
 * drawing's related files below it. Static fields record whether a drawing was added since the
 * last root node and which object receives document info when a project opens.
 * ModelExportAlwaysSkipped answers true for every model.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.ProcessPower.PlantInstance;

using Autodesk.AutoCAD.DatabaseServices;
using System.IO;
using System.Collections.Generic;
using Autodesk.ProcessPower.ProjectManager;
using amazon.lib;
using Autodesk.AutoCAD.Runtime;
using vib = Service.Common;
using vim;
using Evvirel;
using System;
using PlantInstance = Autodesk.ProcessPower.PlantInstance;

namespace Evvirel
{
    class P3DUtils
    {
        public static void OpenP3DProjectByArgs(string[] args)
        {
            // Only the first argument starting with projectpath= (in any case) is used: for
            // projectpath=X the project at X is activated and the remaining arguments are ignored.
            foreach (string arg in args)
            {
                const string projPathPrefix = "projectpath=";
                if (arg.StartsWith(projPathPrefix, System.StringComparison.OrdinalIgnoreCase))
                {
                    var projectPath = arg.Substring(projPathPrefix.Length);
                    Log.Write("Plant3D Project path found: " + projectPath);
                    ActivatePlant3DProject(projectPath);
                    return;
                }
            }

        }
        public static void ActivatePlant3DProject(string path)
        {
            // Plain string comparison, so the same path written with different case or separators
            // counts as a different project and is loaded.
            if (PlantProject.DefaultProject != path)
            {
                var prj = PlantProject.LoadProject(path, true, "", "");
                if (prj != null)
                {
                    Log.Write("Plant3d project opened: " + path);
                    PlantInstance.PlantApplication.SetCurrentProject(prj, true);
                }
                else
                {
                    Log.Write("Can't open the Plant3D project: " + path);

                }

            }
            else
            {
                Log.Write("Plant3d project is already open: " + path);
            }
        }

        public static string GetPlant3DProjectPath()
        {
            try
            {
                PlantProject prj = PlantInstance.PlantApplication.CurrentProject;
                if (prj != null)
                {
                    return prj.FileName;
                }
            }
            catch (System.Exception e)
            {
                // Failures are logged and reported as null, the same result as having no current
                // project.
                Log.Write("During GetPlant3DProjectPath Exception occured: {0}", e.ToString());
            }
            return null;
        }

        public static string GetActiveProjectName()
        {
            string file_path = GetPlant3DProjectPath();
            if (file_path != null)
                return new DirectoryInfo(file_path).Parent.Name;

            return null;
        }

        /// <summary>
        /// Shows a warning box and returns false when no project is current; an exception also
        /// returns false, but without a message box.
        /// </summary>
        public static bool IsPlant3DProjectOpened()
        {
            try
            {
                if (PlantApplication.CurrentProject == null)
                {
                    System.Windows.Forms.MessageBox.Show(
                        string.Format(PellaTia.Resources.Warning_MissingProject, "Evvirel"),
                        "Evvirel Warning",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    return false;
                }
            }
            catch (System.Exception e)
            {
                Log.Write("During IsPlant3DProjectOpened exception occured: {0}", e.ToString());
                return false;
            }
            return true;
        }
    }

    class P3D_HNode: Evvirel.HierarchyNode
    {
        /// <summary>
        /// Set by the DrawingEndAdd handler and reset whenever a root node is built, so it tells
        /// whether a drawing was added since the last root node.
        /// </summary>
        public static bool isProjectUpdated = false;
        public static bool isCheckerIstalled = false;
        public P3D_HNode()
        {
            childs = new List<Evvirel.HierarchyNode>();
            father = null;
            name = MarkersApp.Instance.GetActiveProjectName();

            isProjectUpdated = false;

            // The handler is attached once per process, to whichever project is current when the
            // first root node is built with a project open.
            if (!isCheckerIstalled && PlantApplication.CurrentProject != null)
            {
                PlantApplication.CurrentProject.DrawingEndAdd += CurrentProject_DrawingEndAdd;
                isCheckerIstalled = true;
            }
        }

        private static void CurrentProject_DrawingEndAdd(object sender, DrawingEndAddEventArgs args)
        {
            isProjectUpdated = true;
        }

        public P3D_HNode(string path, string relativePath, Evvirel.HierarchyNode _father)
        {
            childs = new List<Evvirel.HierarchyNode>();
            father = _father;
            relative_path = relativePath;
            // Drawing node for a project file: file_path is the absolute path, and name is the
            // file name passed through EnsureLineHasEnding with ".dwg".
            name = vib.Utils.EnsureLineHasEnding(Path.GetFileName(path), ".dwg");
            file_path = path;

        }
        /// <summary>
        /// Node for a drawing's related file, filled from the project file's relative name, name
        /// and resolved path.
        /// </summary>
        public P3D_HNode(Tuple<PnPProjectFile, string> xLink, P3D_HNode _father)
        {
            childs = new List<Evvirel.HierarchyNode>();
            father = _father;
            relative_path = xLink.Item1.RelativeFileName;
            name = vib.Utils.EnsureLineHasEnding(xLink.Item1.Name, ".dwg");
            file_path = xLink.Item1.ResolvedFilePath;
        }


        /// <summary>
        /// Finds the first drawing in any project part whose name, after EnsureLineHasEnding,
        /// equals this node's name, and takes its last write time. With no match lastWriteTime is
        /// left unchanged, and errors are logged.
        /// </summary>
        public override void UpdateLastWriteTime()
        {
            try
            {
                var prj = PlantInstance.PlantApplication.CurrentProject;
                if (prj != null)
                {
                    foreach (var p in prj.ProjectParts)
                    {
                        foreach (var d in p.GetPnPDrawingFiles())
                        {
                            if (name == vib.Utils.EnsureLineHasEnding(d.Name, ".dwg"))
                            {
                                lastWriteTime = p.GetDwgLastWriteTime(d.Guid);

                                return;
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Log.Write("AddTimestamp Exception occurred: {0}", e.ToString());
            }
        }
    }

    public class P3D_Hierarchy_Builder : HierarchyBuilder
    {
        static AutocadToBeldelin autocadToEvvirel = null;
        /// <summary>
        /// Leaves hNodes as an empty root when no project is current or it has no Piping part; in
        /// those cases the root hash is not calculated.
        /// </summary>
        public P3D_Hierarchy_Builder()
        {
            activeDoc = Application.DocumentManager.CurrentDocument.Name;

            hNodes = new P3D_HNode();
            var curProj = PlantInstance.PlantApplication.CurrentProject;
            if (curProj == null)
            {
                return;
            }
            string prj_path = curProj.ProjectFolderPath;

            if (!SetUpPipeingProject())
            {
                return;
            }

            var pnps = PipingProject.GetPnPDrawingFiles();

            foreach (var drawing in pnps)
            {
                var _father = new P3D_HNode(Path.Combine(curProj.ProjectFolderPath, drawing.RelativeFileName), drawing.RelativeFileName, hNodes);

                hNodes.childs.Add(_father);
                // Each drawing gets its own set, seeded with its own file name. A related file
                // sharing a file name with the drawing or with an earlier related file is
                // therefore not added again under that drawing.
                HashSet<string> xREFfileNames = new HashSet<string>();
                xREFfileNames.Add(Path.GetFileName(drawing.RelativeFileName));
                foreach (var xLink in PipingProject.SelectRelatedProjectFiles(drawing))
                {
                    BuildChildren(xLink, _father, xREFfileNames);
                }
            }

            // The root hash is computed after all children exist; the related-file children
            // compute their own hashes as they are added.
            hNodes.CalculateHash();
        }

        public Project PipingProject { get; private set; }
        /// <summary>
        /// Picks the first project part whose PartName is exactly "Piping", matched
        /// case-sensitively. Returns false when there is no project, no such part, or a logged
        /// exception; PipingProject then keeps its previous value.
        /// </summary>
        public bool SetUpPipeingProject()
        {
            try
            {

                PlantProject curProj = PlantInstance.PlantApplication.CurrentProject;

                if (curProj != null)
                {
                    string prj_path = curProj.ProjectFolderPath;
                    var prParts = curProj.ProjectParts;

                    foreach (var p in prParts)
                    {
                        if (p.PartName == "Piping")
                        {
                            PipingProject = p;
                            return true;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Log.Write("During SetUpPipeingProject exception occured {0}", e.ToString());
            }

            return false;
        }

        private void BuildChildren(Tuple<PnPProjectFile, string> xLink, P3D_HNode father, HashSet<string> xREFfileNames)
        {
            // The file-name set is only updated when IsParentsKeepRelativePath returns false,
            // because && skips the Add otherwise. Children created here are not expanded further.
            if (!father.IsParentsKeepRelativePath(xLink.Item1.RelativeFileName) &&
                      xREFfileNames.Add(Path.GetFileName(xLink.Item1.RelativeFileName)))
            {
                var _f = new P3D_HNode(xLink, father);

                father.childs.Add(_f);

                _f.CalculateHash();
            }
        }
        /// <summary>
        /// Drops the last two tuple fields. With ignoreOverlay set, only entries whose Item3 is
        /// true are kept; otherwise all are kept.
        /// </summary>
        static List<Tuple<PnPProjectFile, string>> LinkListIn2022Format(List<Tuple<PnPProjectFile, string, bool, bool>> xNeue_Childs, bool ignoreOverlay)
        {

            List<Tuple<PnPProjectFile, string>> retVal = new List<Tuple<PnPProjectFile, string>>();
            foreach (var t in xNeue_Childs)
            {
                if (ignoreOverlay && !t.Item3)
                {
                    continue;
                }

                retVal.Add(new Tuple<PnPProjectFile, string>(t.Item1, t.Item2));
            }

            return retVal;
        }

        /// <summary>
        /// Stores the receiver and sends document info at once if a project is already open. It
        /// then subscribes, so every later project open sends it again.
        /// </summary>
        public static void SetUpPlant3DtStartEvent(AutocadToBeldelin _autocadToEvvirel)
        {
            autocadToEvvirel = _autocadToEvvirel;
            if (PlantApplication.CurrentProject != null)
            {
                ProjectOpened();
            }
            PlantApplication.CurrentProjectOpenedEvent += ProjectOpened;
        }

        static void ProjectOpened()
        {
            // Does nothing when no receiver is stored or no document is current.
            if (autocadToEvvirel != null && Application.DocumentManager != null && Application.DocumentManager.CurrentDocument != null)
            {
                autocadToEvvirel.SendDocumentInfoToService(Application.DocumentManager.CurrentDocument);
            }
        }
    }

    public sealed class ModelExportAlwaysSkipped : vimexp.IModelExportCanBeSkipped
    {
        /// <summary>
        /// Returns true for every model data, including null.
        /// </summary>
        public bool CanBeSkipped(vim.ModelPersistentData mpd)
        {
            return true;
        }
    }

}
