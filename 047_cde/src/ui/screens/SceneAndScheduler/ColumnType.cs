namespace ui.screens.SceneAndScheduler
{
    /// <summary>
    /// Values index the scene table columns.
    /// </summary>
    public enum ColumnType
    {
        Size = 0,
        LastExported = 1,
        LastExportedBy = 2,
        LastSynced = 3,
        LastSyncedBy = 4,
        OriginalName = 5,
        Positioning = 6,
        UnitTransform = 7,
        EvvirelExportVersion = 8,
        LinkID = 9,
        /// <summary>
        /// Add columns above this one
        /// </summary>
        Count = 10,

        // The names the header builder, the copy helper and the controller use for the same columns;
        // the scene column is the first one.
        SIZE = Size, Scene = Size, LASTEXPORT = LastExported, LASTEXPORTBY = LastExportedBy,
        LASTSYNC = LastSynced, LASTSYNCBY = LastSyncedBy, ORIGINALNAME = OriginalName,
        POSITIONING = Positioning, UNITTRNASFORM = UnitTransform, LINKID = LinkID, COUNT = Count
    }
}
