using System;
using System.Collections.Generic;
using System.IO;
using amazon.lib;

namespace Evvirel
{
    /// <summary>
    /// Builds a tree with one node per piping drawing in the current Plant project and one child
    /// per referenced file, then hashes the tree.
    /// </summary>
    public class P3D_Hierarchy_Builder : HierarchyBuilder
    {
        public Autodesk.ProcessPower.ProjectManager.Project PipingProject { get; private set; }

        private static AutocadToBeldelin autocadToEvvirel;

        public bool SetUpPipeingProject()
        {
            try
            {
                Autodesk.ProcessPower.ProjectManager.PlantProject application =
                    Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject;

                if (application != null)
                {
                    string projectFolderPath = application.ProjectFolderPath;

                    foreach (Autodesk.ProcessPower.ProjectManager.Project project in application.ProjectParts)
                    {
                        // Only the part named exactly "Piping" is used; when it is absent,
                        // PipingProject stays unset and the method returns false.
                        if (project.PartName == "Piping")
                        {
                            PipingProject = project;
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from the Plant API is logged and treated as "no piping project",
                // so callers only see false.
                Log.Write("During SetUpPipeingProject exception occured {0}", e.ToString());
            }

            return false;
        }

        public P3D_Hierarchy_Builder()
        {
            // Throws when no document is open, because CurrentDocument is dereferenced before any
            // null check.
            activeDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.CurrentDocument.Name;

            hNodes = new P3D_HNode();

            Autodesk.ProcessPower.ProjectManager.PlantProject application =
                Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject;

            // Without an open project or a piping part, the tree stays as an empty root and no
            // hash is calculated.
            if (application == null)
                return;

            string projectFolderPath = application.ProjectFolderPath;

            if (!SetUpPipeingProject())
                return;

            foreach (Autodesk.ProcessPower.ProjectManager.PnPProjectDrawing value in PipingProject.GetPnPDrawingFiles())
            {
                string fullPath = Path.Combine(projectFolderPath, value.RelativeFileName);
                P3D_HNode p3D_HNode = new P3D_HNode(fullPath, value.RelativeFileName, hNodes);
                hNodes.childs.Add(p3D_HNode);

                // Seeded with the drawing's own file name, so a reference back to the drawing
                // itself is never added as a child.
                HashSet<string> xREFfileNames = new HashSet<string>()
                {
                    Path.GetFileName(value.RelativeFileName)
                };

                List<Tuple<Autodesk.ProcessPower.ProjectManager.PnPProjectFile, string>> neue_Childs =
                    LinkListIn2022Format(PipingProject.SelectRelatedProjectFiles(value, null), false);

                foreach (Tuple<Autodesk.ProcessPower.ProjectManager.PnPProjectFile, string> val in neue_Childs)
                    BuildChildren(val, p3D_HNode, xREFfileNames);
            }

            hNodes.CalculateHash();
        }

        private void BuildChildren(Tuple<Autodesk.ProcessPower.ProjectManager.PnPProjectFile, string> xLink, P3D_HNode father, HashSet<string> xREFfileNames)
        {
            // A child is skipped when a parent already keeps that relative path. It is also
            // skipped when another reference under the same drawing has the same file name, even
            // if it sits in a different folder.
            if (!father.IsParentsKeepRelativePath(xLink.Item1.RelativeFileName)
                && xREFfileNames.Add(Path.GetFileName(xLink.Item1.RelativeFileName)))
            {
                P3D_HNode newFather = new P3D_HNode(xLink, father);
                father.childs.Add(newFather);
                // Each child is hashed when it is created; the root hash is calculated only after
                // all drawings are added.
                newFather.CalculateHash();
            }
        }

        private static List<Tuple<Autodesk.ProcessPower.ProjectManager.PnPProjectFile, string>> LinkListIn2022Format(
            List<Tuple<Autodesk.ProcessPower.ProjectManager.PnPProjectFile, string, bool, bool>> xNeue_Childs,
            bool                 ignoreOverlay)
        {
            List<Tuple<Autodesk.ProcessPower.ProjectManager.PnPProjectFile, string>> newList =
                new List<Tuple<Autodesk.ProcessPower.ProjectManager.PnPProjectFile, string>>();
            
            foreach (Tuple<Autodesk.ProcessPower.ProjectManager.PnPProjectFile, string, bool, bool> tuple in xNeue_Childs)
            {
                // When ignoreOverlay is true, only entries whose third flag is set are kept.
                if (!ignoreOverlay || tuple.Item3)
                {
                    newList.Add(new Tuple<Autodesk.ProcessPower.ProjectManager.PnPProjectFile, string>(tuple.Item1, tuple.Item2));
                }
            }

            return newList;
        }

        public static void SetUpPlant3DtStartEvent(AutocadToBeldelin _autocadToEvvirel)
        {
            autocadToEvvirel = _autocadToEvvirel;

            // Covers a project that is already open when the handler is registered, since the
            // opened event fires only for later openings.
            if (Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject != null)
            {
                ProjectOpened();
            }

            Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProjectOpenedEvent +=
                new Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProjectOpenedEventHandler(ProjectOpened);
        }

        private static void ProjectOpened()
        {
            // Does nothing until SetUpPlant3DtStartEvent has stored the sync service, or while no
            // document is active.
            if (autocadToEvvirel != null && Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager != null
                && Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.CurrentDocument != null)
            {
                autocadToEvvirel.SendDocumentInfoToService(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                    .CurrentDocument);
            }
        }
    }
}
