/*
 * Gives a markup layer its layer type, its starting image size and width in points, and factory
 * methods that spawn selection lines, handles, snaps and ruler snaps.
 */
using UnityEngine;

namespace markup
{
    public interface IUIData
    {
        /// <summary>
        /// Nullable, so the layer type can be left unset.
        /// </summary>
        MarkupLayerType? layerType           { get; set; }
        Vector2          initialImgSize      { get; }
        float            initialWidthPoints  { get; }
        ISelectionLine   SpawnLine();
        ISelectionHandle SpawnHandle();
        ISnap            SpawnSnap();
        SnappingSheetHandle5  SpawnRulerSnap();
    }
}
