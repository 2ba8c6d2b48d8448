/*
 * Container that groups synchronization conflicts by kind: added, removed and updated files and
 * folders, with anything else in Others. Each list is a public field created empty along with the
 * object, so callers can add at once and can also replace a list outright.
 */
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Search;
using Autodesk.ProcessPower.DataObjects.SearchCondition;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using System.Collections.Generic;
using ENOVIA = Autodesk.ProcessPower.MatrixDocServer;

namespace Autodesk.ProcessPower.ProjectManager
{
    public class ProjectDifferences
    {
        public List<PnPSyncConflict> RemovedFiles = new List<PnPSyncConflict>();
        public List<PnPSyncConflict> AddedFiles = new List<PnPSyncConflict>();
        public List<PnPSyncConflict> UpdatedFiles = new List<PnPSyncConflict>();
        public List<PnPSyncConflict> RemovedFolders = new List<PnPSyncConflict>();
        public List<PnPSyncConflict> AddedFolders = new List<PnPSyncConflict>();
        public List<PnPSyncConflict> UpdatedFolders = new List<PnPSyncConflict>();
        public List<PnPSyncConflict> Others = new List<PnPSyncConflict>();
    }
}
