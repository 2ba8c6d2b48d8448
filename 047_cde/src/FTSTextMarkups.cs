/*
 * Draws full-text-search hits as highlight markups over an open sheet, then fades them in. Open
 * swaps the shown sheet inside a Refresh call, which adds one markup per generated hit and starts
 * a coroutine that hides them, waits half a second and shows them at near-full opacity.
 * currentSheet stops the same sheet from being rebuilt, and Clear resets it and stops any running
 * coroutine so the next Open redraws.
 */
using fts;
using link;
using markup;
using UnityEngine;

// draws fts highlightings over sheet
public class FTSTextMarkups : MarkupShapeDrawer5Base<SingleShapeData>
{

    public Sheet2SheetLinksGestureHandler GestureHandler {get; private set;}
    
    public void Open(ralveto.Project.Sheet sheetDoc, ISheetView psheetView, Rect? customVectorDocumentViewportUIRect)
    {
        // A missing sheet document, missing sheet data or missing view clears the drawing instead
        // of opening.
        if (sheetDoc?.sheet == null || psheetView == null)
        {
            Clear();
            return;
        }

        // Reopening the current sheet keeps the existing highlights; Clear sets currentSheet to
        // null so that the next Open rebuilds them.
        if (sheetDoc == currentSheet)
            return;

        Refresh(() =>
        {
            currentSheet = sheetDoc;
            sheetView = psheetView;

            AddFtsHighlights();
            StartAnimation();
        }, psheetView.GetVectorTexureView(), psheetView.GetDocumentRect(), customVectorDocumentViewportUIRect);        
    }

    public override void Clear()
    {
        base.Clear();
        // Stopping the coroutine here means a pending fade does not run after the markups are
        // cleared.
        StopTransparencyAnimation();
        currentSheet = null;
    }

    void AddFtsHighlights()
    {
        FtsData ftsData= aux.SingletonShared<IPlatformSpecific>.Instance.GetFtsData();
        // Nothing is drawn when the search filter is off or the processed search string is empty.
        if (!ftsData.IsFilterEnabled) return;
        var str = FtsHelpers.ProcessRequestString(ftsData.String);
        if (str.Length == 0) return;

        FoundTextHighlightMupGenerator gen = new FoundTextHighlightMupGenerator();
        var mupList = gen.GetMarkups(str, sheetView);
        foreach (var mup in mupList)
        {
            AddMarkup(mup, -1);
        }
    }

#region ANIMATION
    /// <summary>
    /// Hides all markups, waits animationDelay seconds, sets toOpacity in one step, then clears
    /// animationCoroutine so StopTransparencyAnimation finds nothing running.
    /// </summary>
    System.Collections.IEnumerator AnimateMarkupsOpacity(float fromOpacity, float toOpacity)
    {
        const float animationDelay = 0.5f; // animation delay
        
        SetMarkupsOpacity(0.0f);

        yield return new UnityEngine.WaitForSeconds(animationDelay);

        SetMarkupsOpacity(toOpacity);
        animationCoroutine = null;
    }

    /// <summary>
    /// Treats alpha as a percent of transparency: 0 gives 1.0, 100 gives 0.0, and the 1.0 passed by
    /// StartAnimation gives 0.99.
    /// </summary>
    static float AplhaToOpacity(float alpha)
    {
        return 1.0f - alpha/100.0f;
    }

    void StartAnimation()
    {
        // Any earlier fade is stopped first so two coroutines never set opacity at the same time.
        StopTransparencyAnimation();

        var toOpacity = AplhaToOpacity(1.0f);
        animationCoroutine = StartCoroutine(AnimateMarkupsOpacity(0.0f, toOpacity));
    }

    void StopTransparencyAnimation()
    {
        if (animationCoroutine == null) return;
        StopCoroutine(animationCoroutine);
        animationCoroutine = null;
    }
#endregion ANIMATION

    Coroutine animationCoroutine;  
    ralveto.Project.Sheet currentSheet;
    ISheetView sheetView;
}
