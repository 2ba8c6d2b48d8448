/*
 * Document view state, some of it queried by page index: sheet rect, visible UV region and fit
 * scale, plus position, zoom, rotation, initial size, visible pages and an invalidation event.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public interface IDocumentView
{
    event Action OnInvalidateView;
    
    Rect GetCurrentSheetRect(int pageIdx);
    
    Rect GetViewUVOnPage(int pageIdx);
    
    Vector2 Position { get; }
    
    float Zoom { get; }

    // counterclockwise angle in degrees relative to the initial view setup
    int Rotation { get; }

    Vector2 InitialSize(Vector2? viewport = null, int pageIdx = 0);
    
    float GetPageScaleToFitInto(Vector2 viewportSize, int pageIdx);
    
    IReadOnlyList<IPageDesc> GetVisiblePages();
}
