using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager;
using Evvirel;
namespace Evvirel
{
    /// <summary>
    /// The hirarchy node of loaded and activated Plant3D project
    /// </summary>
    class P3D_HNode : HierarchyNode
    {
        /// <summary>
        /// Set when the current project reports a drawing added; each root node construction resets
        /// it to false.
        /// </summary>
        static public bool isProjectUpdated = false;
        static public bool isCheckerIstalled = false;
        public P3D_HNode() : base()
        {
            childs = new List<HierarchyNode>();
            father = null;
            name = MarkersApp.Instance.GetActiveProjectName();
            isProjectUpdated = false;
            // The handler is static and hooked only once per process, so later root nodes never
            // subscribe twice; if no project is current, hooking is retried on the next root node.
            if (!isCheckerIstalled && Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject != null)
            {
                Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject.DrawingEndAdd += new DrawingEndAddEventHandler(CurrentProject_DrawingEndAdd);
                isCheckerIstalled = true;
            }
        }

        static void CurrentProject_DrawingEndAdd(object sender, DrawingEndAddEventArgs args)
        {
            // something has been added to project
            isProjectUpdated = true;
        }

        /// <summary>
        /// //The hirarchy node for each linked Plant3D component
        /// </summary>
        /// <param name="path">absolute path to file</param>
        /// <param name="relativePath">project relative path to file</param>
        /// <param name="_father">hirarchy node parent</param>
        public P3D_HNode(string path, string relativePath, HierarchyNode _father)
        {
            childs = new List<HierarchyNode>();
            father = _father;
            relative_path = relativePath;
            // Adds ".dwg" to the file name when it lacks that ending, so names match the project
            // drawing names used in UpdateLastWriteTime.
            name = ralveto.Utils.EnsureLineHasEnding(Path.GetFileName(path), ".dwg");
            file_path = path;
        }

        /// <summary>
        /// The hirarchy node for each linked Plant3D component
        /// </summary>
        /// <param name="xLink">xLink containg file data</param>
        /// <param name="_father">hirarchy node parent</param>
        public P3D_HNode(Tuple<PnPProjectFile, string> xLink, P3D_HNode _father)
        {
            childs = new List<HierarchyNode>();
            father = _father;
            relative_path = xLink.Item1.RelativeFileName;
            name = ralveto.Utils.EnsureLineHasEnding(xLink.Item1.Name, ".dwg");
            file_path = xLink.Item1.ResolvedFilePath;
        }

        /// <summary>
        /// Add time stamp with getting from project
        /// </summary>
        override public void UpdateLastWriteTime()
        {
            try
            {
                PlantProject currentProject = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject;

                if (currentProject != null)
                {
                    foreach (var project in currentProject.ProjectParts)
                    {
                        foreach (PnPProjectFile pnpfile in project.GetPnPDrawingFiles())
                        {
                            if (name == ralveto.Utils.EnsureLineHasEnding(pnpfile.Name, ".dwg"))
                            {
                                lastWriteTime = project.GetDwgLastWriteTime(pnpfile.Guid);
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures are only logged; the node keeps its previous time stamp.
                amazon.lib.Log.Write("AddTimestamp Exception occurred: {0}", e.ToString());
            }
        }
    }

}
