/*
 * Helpers for Plant 3D projects. They download cloud drawings into the local project folder, open
 * a project named by a `projectpath=` argument, make a project current when it differs from the
 * default, and report the current project's file and folder name. They also show a warning when no
 * project is open. Most failures are logged and swallowed, except in `ActivatePlant3DProject`.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.ProcessPower.PnP3dObjects;
using Autodesk.ProcessPower.PlantInstance;
using amazon.lib;
using PellaTia;
using ralveto;
namespace Evvirel
{
    class CloudPlant3D
    {
        /// <summary>
        /// Does nothing when there is no project or it is not a cloud project. With a file name,
        /// the first drawing in any part whose relative name matches exactly (case-sensitive) is
        /// downloaded even if it already exists, and the method returns. If no part has it, nothing
        /// is downloaded. Without a name, only drawings missing from the project folder are
        /// downloaded.
        /// </summary>
        public static void DownloadProject(string olnyThisFile = null)
        {
            try
            {
                // grab and download models/drawings from ACC/BIM360 server to active project related folder on hard drive
                PlantProject currentProject = PlantApplication.CurrentProject;
                if (currentProject != null && currentProject.IsCloudProject())
                {
                    foreach (var project in currentProject.ProjectParts)
                    {
                        List<PnPProjectDrawing> projectDwgFiles = project.GetPnPDrawingFiles();

                        if (olnyThisFile != null)
                        {
                            var oDwg = projectDwgFiles.Find(item => item.RelativeFileName == olnyThisFile);

                            if (oDwg != null)
                            {
                                DownloadFile(currentProject, oDwg);
                                return;
                            }
                        }
                        else
                        {
                            foreach (PnPProjectDrawing oDwg in projectDwgFiles)
                            {
                                // Existence is checked at the project folder joined with the
                                // drawing's relative name.
                                if (!File.Exists(Path.Combine(currentProject.ProjectFolderPath, oDwg.RelativeFileName)))
                                {
                                    DownloadFile(currentProject, oDwg);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("During DownloadProject exception occurred: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Download from server to hard drive
        /// </summary>
        /// <param name="oProject">PnP project</param>
        /// <param name="oDwg">PnP drawing</param>
        private static bool DownloadFile(PlantProject oProject, PnPProjectDrawing oDwg)
        {
            try
            {
                PnPSyncConflicts conflicts = null;
                oProject.DocumentService.DownloadDocVersion(oDwg, null, null, out conflicts, false, false); // null == head version
                // Conflicts are only logged; the download still counts as a success.
                if (conflicts != null && conflicts.Count > 0)
                {
                    Log.Write("There were {0} conflicts during downloading ", conflicts.Count.ToString());
                }
            }
            catch (Exception e)
            {
                Log.Write("During DownloadFileexception occurred: {0}", e.ToString());

                return false;
            }
            return true;
        }
    }

    internal class P3DUtils
    {
        /// <summary>
        /// Only the first argument whose prefix matches (ignoring case) is used. For example,
        /// "ProjectPath=abc" opens "abc".
        /// </summary>
        public static void OpenP3DProjectByArgs(string[] args)
        {
            foreach (var arg in args)
            {
                if(arg.StartsWith("projectpath=", StringComparison.OrdinalIgnoreCase))
                {
                    string projectPath = arg.Substring("projectpath=".Length);

                    Log.Write("Plant3D Project path found: " + projectPath);
                    P3DUtils.ActivatePlant3DProject(projectPath);
                    return;
                }
            }
        }

        //input - fullpath to project
        //if opened project is not the same, load the new one
        public static void ActivatePlant3DProject(string path)
        {
            // Plain string equality, so the same path written with different case or separators
            // causes a reload.
            if (PlantProject.DefaultProject != path)
            {
                PlantProject project = PlantProject.LoadProject(path, true, "", "");
                if (project != null)
                {
                    Log.Write("Plant3d project opened: " + path);
                    PlantApplication.SetCurrentProject(project, true);
                }
                else
                    Log.Write("Can't open the Plant3D project: " + path);
            }
            else
                Log.Write("Plant3d project is already open: " + path);
        }

        /// <summary>
        /// Returns null when no project is current or the lookup throws.
        /// </summary>
        public static string GetPlant3DProjectPath()
        {
            try
            {
                PlantProject currentProject = PlantApplication.CurrentProject;
                if (currentProject != null)
                    return currentProject.FileName;
            }
            catch (Exception e)
            {
                Log.Write("During GetPlant3DProjectPath Exception occured: {0}", e.ToString());
            }
            return null;
        }

        public static string GetActiveProjectName()
        {
            string projectPath = GetPlant3DProjectPath();
            if (projectPath != null)
                return new DirectoryInfo(projectPath).Parent.Name;
            return null;
        }

        /// <summary>
        /// Check is Plant3D project opened in application
        /// </summary>
        public static bool IsPlant3DProjectOpened()
        {
            // The warning box appears only when no project is current. An exception returns false
            // silently, apart from the log entry.
            try
            {
                if (PlantApplication.CurrentProject == null)
                {
                    string message = String.Format(Resources.Warning_MissingProject, "Evvirel");
                    MessageBox.Show(message, "Evvirel Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            catch (Exception e)
            {
                Log.Write("During IsPlant3DProjectOpened exception occured: {0}", e.ToString());
                return false;
            }
            return true;
        }
    }
}
