/*
 * Stores one node of a tree of named entries, each with export, sync, size and placement text, a
 * link to its entity and host app, and Parent and Children links. Two setters change a field and
 * then notify OnColumnDataChanged with the column and its new text, so any listener sees the value
 * already stored.
 */
using ui.screens.SceneAndScheduler;
using static vim.HostApp;
using static ralveto.Project.Props5;
using System.Collections.Generic;
using System;

namespace ui.screens.SceneAndScheduler
{
    public class HeadData
    {
        public EntityID entity;

        public string Name;
        public string Exported;
        public DateTime ExportedDT;
        public string ExportedBy;
        public string Synced;
        public DateTime SyncedDT;
        public string SyncedBy;
        public string Size;
        public string OriginalName;
        public string Positioning;
        public string UnitTransform;
        public string EvvirelExportVersion;
        public string LinkID;
        public string ExternalUuid;
        public List<HeadData> Children;
        public HeadData Parent;
        public bool IsLoaded = false;
        public string CadID;
        public Id HostAppId;
        public string SourceFilePath;

        public Action<ColumnType, string> OnColumnDataChanged;

        public HeadData(string name, string originalName, string exported, string exportedBy, string synced,
            string syncedBy, string size, string positioning, string unitTransform, string evvirelExportVersion,
            string linkID, EntityID entity)
        {
            // Children starts as an empty list, but Parent, ExternalUuid, the DateTime fields and
            // the other unset fields keep their defaults.
            this.entity = entity;
            Children = new List<HeadData>();
            Name = name;
            OriginalName = originalName;
            Exported = exported;
            Synced = synced;
            ExportedBy = exportedBy;
            SyncedBy = syncedBy;
            Size = size;
            Positioning = positioning;
            UnitTransform = unitTransform;
            LinkID = linkID;
            EvvirelExportVersion = evvirelExportVersion;
        }

        public void SetEvvirelExportVersion(string value)
        {
            EvvirelExportVersion = value;
            OnColumnDataChanged?.Invoke(ColumnType.EvvirelExportVersion, value);
        }

        public void SetEvvirelID(long value)
        {
            // Casting to ulong keeps the bits, so a negative id prints as a large unsigned number,
            // e.g. -1 becomes 18446744073709551615.
            LinkID = ((ulong)value).ToString();
            OnColumnDataChanged?.Invoke(ColumnType.LinkID, LinkID);
        }
    }
}
