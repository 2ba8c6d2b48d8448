/*
 * Finds isometric configuration types for the current plant project. GetIsoPath derives an
 * Isometric folder beside the project file, and GetIsoTypes lists the subfolders that hold an
 * IsoConfig.xml, returning only their folder names.
 */
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.ProcessPower.PlantInstance;

namespace Autodesk.ProcessPower.ProjectManager
{
    public static class PnPIsoPathHelper
    {
        #region Properties

        public static string GetIsoPath()
        {
            PlantProject plantProject = PlantApplication.CurrentProject;

            if (plantProject == null)
            {
                return null;
            }

            string path = Path.GetDirectoryName(plantProject.FileName);
            // The result ends with a backslash, e.g. project file C:\P\Project.xml gives
            // C:\P\Isometric\. Null comes back when there is no current project or the folder does
            // not exist.
            path = path + "\\" + "Isometric" + "\\";

            if (!Directory.Exists(path))
                return null;

            return path;
        }


        /// <summary>
        /// Returns the list of available IsoTypes
        /// </summary>
        public static string[] GetIsoTypes()
        {
            List<string> isoList = new List<string>();
            string isoPath = PnPIsoPathHelper.GetIsoPath();
            if (string.IsNullOrEmpty(isoPath))
                return new string[0];

            foreach (string folder in Directory.GetDirectories(isoPath))
            {
                // Only an IsoConfig.xml directly inside each subfolder counts. A missing Isometric
                // folder yields an empty array, not null.
                if (Directory.GetFiles(folder, "IsoConfig.xml").Length > 0)
                {
                    isoList.Add(folder);
                }
            }

            int c = isoList.Count;
            var isoArray = new string[c];

            for (int i = 0; i < c; i++)
                isoArray[i] = Path.GetFileName(isoList[i]);

            return isoArray;
        }


        #endregion
    }

}
