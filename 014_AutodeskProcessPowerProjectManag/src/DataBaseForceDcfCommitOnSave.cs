/*
 * Sets the static DataLinksManager.DatabaseToForceSaveComplete to the given database while an
 * instance lives and clears it to null on Dispose, which suits a using block.
 */
using System;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.ProcessPower.DataLinks;

namespace Autodesk.ProcessPower.ProjectManager
{
    public class DatabaseForceDcfCommitOnSave : IDisposable
    {
        public DatabaseForceDcfCommitOnSave(Database db)
        {
            DataLinksManager.DatabaseToForceSaveComplete = db;
        }

        public virtual void Dispose()
        {
            DataLinksManager.DatabaseToForceSaveComplete = null;
        }
    }
}
