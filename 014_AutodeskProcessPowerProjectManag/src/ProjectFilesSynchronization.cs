/*
 * Abstract bases for resolving synchronization conflicts. SyncOverride holds replacement values
 * per property name. SyncConflictsResolution exposes conflicts, a cancel flag and overrides keyed
 * by source row id, along with document-sync error codes placed above the custom sync error base.
 * SyncMetadataConflictsResolution keeps a cancel flag, conflicts per project part name
 * (case-insensitive) and a ChangedFiles collector. Nothing shown fills these members; they are
 * left for derived classes.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Management;


using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;
using Autodesk.ProcessPower.PnPClient;
using Autodesk.ProcessPower.PnPProject;
using ENOVIA = Autodesk.ProcessPower.MatrixDocServer;
using Autodesk.ProcessPower.DataObjects.Search;
using Autodesk.ProcessPower.DataObjects.SearchCondition;

namespace Autodesk.ProcessPower.ProjectManager
{
    public abstract class SyncOverride
    {
        public abstract void AddValueOverride(string name, object val);
        public abstract System.Collections.Specialized.StringCollection OverridenProperties { get; }

        /// <summary>
        /// Follows the TryGet pattern: returns whether a value exists for name and passes it back
        /// through val.
        /// </summary>
        public abstract bool TryGetOverrideValue(string name, ref object val);
    }

    public abstract class SyncConflictsResolution
    {
        /// <summary>
        /// Static initializers run in textual order, so each code reads an already-set base. The
        /// document base is 10000 above the custom sync base, and the four codes follow at offsets
        /// 1 to 4. These fields are not readonly, so any code can reassign them.
        /// </summary>
        public static int DOCUMENT_SYNC_ERROR_BASE = PnPSyncConflict.SYNC_CUSTOME_ERROR_BASE + 10000;
        public static int DOCUMENT_SYNC_SERVER_FILE_EXITS = DOCUMENT_SYNC_ERROR_BASE + 1;
        public static int DOCUMENT_SYNC_LOCAL_FILE_EXITS = DOCUMENT_SYNC_ERROR_BASE + 2;
        public static int DOCUMENT_SYNC_LOCAL_FILE_RENAMED = DOCUMENT_SYNC_ERROR_BASE + 3;
        public static int DOCUMENT_SYNC_LOCAL_FILE_RENAME_FAILED = DOCUMENT_SYNC_ERROR_BASE + 4;
        public abstract bool Cancel { get; set; }
        public abstract PnPSyncConflicts Conflicts { get; }
        public abstract SyncOverride CreateOverride(int rowid);
        public abstract void AddOverride(int srcrid, SyncOverride target);
        public abstract bool TryGetOverride(int srcrid, ref SyncOverride target);
    }

    public abstract class SyncMetadataConflictsResolution
    {
        protected bool m_bCancel;
        /// <summary>
        /// Keyed by project part name, ignoring case, and left for derived classes to fill.
        /// </summary>
        protected Dictionary<string, PnPSyncConflicts> m_pdbconflicts;

        protected ChangedFiles m_changedFiles;

        public SyncMetadataConflictsResolution()
        {
            m_bCancel = false;
            m_pdbconflicts = new Dictionary<string, PnPSyncConflicts>(StringComparer.OrdinalIgnoreCase);
            m_changedFiles = new ChangedFiles();
        }

        public virtual bool Cancel
        {
            get
            {
                return m_bCancel;
            }
            set
            {
                m_bCancel = value;
            }
        }

        /// <summary>
        /// Returns null for an unknown part name. A null partname throws, because Dictionary
        /// rejects null keys.
        /// </summary>
        public virtual PnPSyncConflicts GetConflicts(string partname)
        {
            PnPSyncConflicts outConflicts = null;
            if (m_pdbconflicts.TryGetValue(partname, out outConflicts))
            {
                return outConflicts;
            }
            return null;
        }

        public virtual ChangedFiles ChangedFiles
        {
            get
            {
                return m_changedFiles;
            }
        }
    }
}
