/*
 * Extends the sheet preview with position listeners, a double-click event and reporting of the
 * view as a UV rect. Every position change the base class reports is passed on to the registered
 * receivers. The vector, segment and text queries return null.
 */
using aux;
using System;
using System.Collections.Generic;
using UnityEngine;
using markup.create;

public class LegacySheetView5 : LegacySheetPreview5, ISheetView, IHaveInertia
{
    private SheetPositionRecievers recievers = new SheetPositionRecievers();

    protected override void HandlePositionChanged()
    {
        recievers.CallSheetPositionUpdated();
    }

    public event Action OnDoubleClick = delegate { };

    public override bool DoubleClick(Vector2 mouse)
    {
        OnDoubleClick();
        return true;
    }

    public void RefreshRender()
    {

    }

    public void AddPositionReciever(ISheetPositionReciever mup)
    {
        recievers.AddMarkupContainer(mup);
    }

    public void PopPositionReciever(ISheetPositionReciever mup)
    {
        recievers.PopMarkupContainer(mup);
    }

    /// <summary>
    /// The view spans 1/zoom of the sheet width, and its height follows the screen's
    /// height-to-width ratio times the extents' width-to-height ratio, centred on the view UV.
    /// Example: zoom 2, a 1920x1080 screen and square extents give width 0.5 and height 0.28125.
    /// </summary>
    public Rect GetCurrentViewUV()
    {
        Vector2 extents = SheetExtents;
        Vector3 sheetParams = GetSheetParams();

        float uvWidth = 1 / sheetParams.z;
        float uvHeight = uvWidth * ((float)UnityHelpersShared.NativeScreenHeight / UnityHelpersShared.NativeScreenWidth) * (extents.x / extents.y);

        float posX = sheetParams.x - uvWidth * 0.5f;
        float posY = sheetParams.y - uvHeight * 0.5f;

        return new Rect(posX, posY, uvWidth, uvHeight);
    }

    public IVectorTexureView GetVectorTexureView()
    {
        return null;
    }

    public IEnumerable<Edge> GetPageSegments()
    {
        return null;
    }

    public fts.TextBlocks GetPageTextBlocks()
    {
        return null;
    }

    /// <summary>
    /// Moves through Drag, so listeners are notified and tiles are culled on the next frame.
    /// </summary>
    public void MoveByDocumentDelta(Vector2 delta)
    {
        Drag(Vector2.zero, delta);
    }
}
