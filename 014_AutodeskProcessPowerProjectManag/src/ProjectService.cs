/*
 * Serves as the abstract base for project-level services. It keeps the non-null Project passed to
 * its constructor and exposes that project, its DataLinksManager and the manager's PnP cache
 * database. Both lookups return null instead of throwing. Subclasses supply Initialize and
 * Terminate from IService.
 */
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.ProcessPower.DataLinks;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.ProjectManager.Service;
using AcRx = Autodesk.AutoCAD.Runtime;


namespace Autodesk.ProcessPower.ProjectManager
{
    internal abstract class ProjectService : IService
    {
        public abstract bool Initialize();
        public abstract bool Terminate();

        public Project Project
        {
            get { return project; }
        }
        public DataLinksManager DataLinksManager
        {
            // Any exception from the project's DataLinksManager is swallowed, so callers must
            // check for null.
            get { try { return project.DataLinksManager; } catch { return null; } }
        }

        public PnPDatabase CacheDatabase
        {
            get
            {
                PnPDatabase db = null;
                try
                {
                    // Null results when there is no DataLinksManager or when GetPnPDatabase
                    // throws.
                    db = DataLinksManager != null ? DataLinksManager.GetPnPDatabase() : null;
                }
                catch
                {
                }
                return db;
            }
        }

        protected readonly Project project;
        protected internal ProjectService(Project project)
        {
            if (project == null)
                throw new AcRx.Exception(ErrorStatus.NullObjectPointer);
            this.project = project;
        }
    }
}
