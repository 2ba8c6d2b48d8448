/*
 * Finds the 2D extents of the title block instances owned by a sheet and caches them by the
 * sheet's UniqueId. A null result is cached too, so a sheet with no title blocks, or with no
 * bounding boxes, is not collected again.
 */
#region

using System.Collections.Generic;
using amazon.lib;
using Autodesk.Revit.DB;

#endregion

namespace GarveNia;

public class TitleBlocks
{
    private readonly Dictionary<string, vim.BoundingBox2?> _sheetTitleBlockExtentsById =
        new Dictionary<string, vim.BoundingBox2?>();

    /// <summary>
    /// A sheet with no Document returns null without touching the cache.
    /// </summary>
    public vim.BoundingBox2? GetTitleBlockExtents(ViewSheet vs)
    {
        if (vs.Document == null)
        {
            return null;
        }

        if (_sheetTitleBlockExtentsById.TryGetValue(vs.UniqueId, out var extents))
        {
            return extents;
        }

        return CollectTitleBlocksExtentsForSheet(vs);
    }

    /// <summary>
    /// Collects title block family instances owned by the sheet and grows one box over their
    /// bounding boxes as seen in the sheet view.
    /// </summary>
    private vim.BoundingBox2? CollectTitleBlocksExtentsForSheet(ViewSheet vs)
    {
        var doc = vs.Document;
        var collector = new FilteredElementCollector(doc);
        collector.OfCategory(BuiltInCategory.OST_TitleBlocks);
        collector.OfClass(typeof(FamilyInstance));
        var sheetId = vs.Id;
        collector.OwnedByView(sheetId);
        var sheetView = doc.GetElement(sheetId) as View;

        vim.BoundingBox2? extents = null;
        foreach (Element titleBlock in collector)
        {
            var box = titleBlock.get_BoundingBox(sheetView);
            if (box != null)
            {
                // Created only on the first usable box, so null means no title block gave a
                // bounding box.
                if (extents == null)
                {
                    extents = vim.BoundingBox2.Create();
                }

                // Only X and Y count; Z is dropped.
                extents.AddPoint(box.Min.X, box.Min.Y);
                extents.AddPoint(box.Max.X, box.Max.Y);
            }
            else
            {
                Log.Warning("CollectDocumentTitleBlocksExtents: titleblock bounding box is null!");
            }
        }

        _sheetTitleBlockExtentsById[vs.UniqueId] = extents;
        return extents;
    }
}
