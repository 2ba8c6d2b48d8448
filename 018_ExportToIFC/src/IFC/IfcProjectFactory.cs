/*
 * Creates IfcProject instances for export; in federated mode the first project created is cached
 * and every later call returns it whatever path is passed, while otherwise each call builds a new
 * project. Relative paths are made absolute against the current directory.
 */
using System.IO;
using ExportToIFC.Common;
using ExportToIFC.IFC.Factories;

namespace ExportToIFC.IFC
{
    public static class IfcProjectFactory
    {
        private static IfcProject FederatedProject { get; set; }

        private static object Lock { get; } = new object();

        public static IfcProject GetProject(string path, IfcContext context)
        {
            if (context.IfcExportSettings.FederatedExport && FederatedProject != null)
            {
                return FederatedProject;
            }

            lock (Lock)
            {
                var projectFilePath = !Path.IsPathRooted(path) ? Path.GetFullPath(path) : path;
                
                var project = new IfcProject(projectFilePath, context);
                
                if (context.IfcExportSettings.FederatedExport)
                    FederatedProject = project;

                return project;
            }
        }
    }
}
