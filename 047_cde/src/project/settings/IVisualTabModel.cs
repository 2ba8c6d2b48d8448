/*
 * Holds a project's editable visual settings: watermark path, shadows, double-sided materials,
 * point size, levels, grids, zones and 2D sorting. OnModelWasChanged reports edits, IsChanged
 * tells whether any are pending, Revert discards them and ApplyChanges returns an async process.
 */
using System;

namespace project.settings
{
    public interface IVisualTabModel
    {
        // events
        event             Action OnModelWasChanged;
        // setings
        string            WatermarkFilePath { get; set; }
        bool              AreShadowsForciblyDisabled { get; set; }
        bool              AreDoubleSidedMaterialsForsiblyEnabled { get; set; }
        float             CloudPointSize { get; set; }
        LevelModel        Level { get; set; }
        GridModels        Grids { get; set; }
        ZonesModel        Zones { get; set; }
        vim.SSorting2dRules Sorting2dRules { get; set; }

        //state
        bool              IsChanged { get; }
        void              Revert();
        @async.IAsyncProcess ApplyChanges();
    }
}
