/*
 * Draws clickable sheet-to-sheet link markers (callouts, tags and details) on an open sheet, and
 * opens the viewport that a link points at. Open walks each viewport's links and keeps those whose
 * sheet and detail numbers match a viewport on some loaded sheet. It maps their line ends from
 * viewport units into sheet space and adds one markup per marker to linkList. Hover and click
 * hit-test linkList in local coordinates. Hover preselects a link, which sets the highlight,
 * cursor and info bubble. Click clears that, picks the best matching target viewport and raises
 * OnOpenLink.
 */
using System.Collections.Generic;
using vim;
using markup;
using link;
using aux;
using System;
using UnityEngine;
using System.Linq;
using Vector2 = UnityEngine.Vector2;

// draws title blocks links at sheet. May have some UI functionality
public class Sheet2SheetLinks: MarkupShapeDrawer5Base<SingleShapeData>
{
    public Sheet2SheetLinksGestureHandler GestureHandler {get; private set;}
    public override bool Visible {
        get {return base.Visible;}
        set {
            // Hiding a visible drawer first clears the hovered link, which removes its highlight,
            // cursor and bubble.
            if (!value && base.Visible)
            {
                PreselectLink(null, Vector2.zero);
            }
            base.Visible = value;
        }
    }
    public float BubbleSize
    {
        // Fixed point sizes are divided by the sheet width in points, giving fractions of the
        // sheet width: on a 1000-point sheet, 24 gives 0.024 and 36 gives 0.036.
        get { return 24.0f / widthPoints; }
    }
    public float SelectedBubbleSize
    {
        get { return 36.0f / widthPoints; }
    }
    
/////////////static helpers  
    static bool TryGetMatchingSheetViewportByLink(vim.SSheet sheetData, vim.SheetLink link, out vim.SViewPort viewport)
    {
        // A viewport matches when the sheet number matches, the link's discipline is 0 or is a
        // flag of the sheet's discipline, and the viewport's detail number is equal; Find returns
        // the first such viewport.
        if (sheetData.viewPorts != null && sheetData.number == link.sheetNumber)
            if (link.discipline == 0 || sheetData.discipline.HasFlag(link.discipline))
            {
                string detailNumber = link.detailNumber;
                viewport = sheetData.viewPorts.Find(item => item.detailNumber == detailNumber);
                return viewport != null;
            }

        viewport = null;
        return false;
    }

    static bool IsLinkValid(vim.SheetLink link, IReadOnlyList<ralveto.Project.Sheet> sheets)
    {
        // Links without a sheet or detail number are never drawn; all others need a matching
        // viewport on at least one loaded sheet.
        if( String.IsNullOrEmpty(link.sheetNumber) || String.IsNullOrEmpty(link.detailNumber) )
        {
            return false;
        }
        else 
            return sheets.Any((sheet)=>
            { 
                vim.SViewPort port;
                return 
                    sheet.sheet != null
                    && TryGetMatchingSheetViewportByLink(sheet.sheet, link, out port); 
            });
    }

    Vector2 MapPortUVToSheet(Vector2 pos, Vector2 Vmin, Vector2 Vmax, Rect portRect, float aspect)
    {
        // Normalizes pos within the [Vmin, Vmax] box: with Vmin (0,0), Vmax (10,20) and pos (5,5),
        // the result is (0.5,0.25), which is then placed inside portRect, and its y is scaled by
        // aspect.
        pos =new Vector2( 
            (pos.x - Vmin.x) / (Vmax.x - Vmin.x),
            (pos.y - Vmin.y) / (Vmax.y - Vmin.y)
        );

        pos = Vector2.Scale(pos, portRect.size) + portRect.position;
    
        pos.y *= aspect;

        return pos;
    }

    protected override void Awake() 
    {
        base.Awake();
        // Created in Awake so the handler exists before any Open.
        GestureHandler = new Sheet2SheetLinksGestureHandler(this);
    }

    // opens sheet and its viewport link from another sheet link, updates links list
    public void Open(ralveto.Project.Sheet sheetDoc, ISheetView psheetView, Rect? customVectorDocumentViewportUIRect)
    {
        if (sheetDoc?.sheet == null || psheetView == null)
        {
            Clear();
            return;
        }

        // Reopening the current sheet keeps the existing link markups; Clear resets currentSheet
        // so that the next Open rebuilds them.
        if (sheetDoc == currentSheet)
            return;

        Refresh(() =>
        {
            currentSheet = sheetDoc;
            sheetView = psheetView;
            // widthPoints must be set before LinkBubble and BubbleSize read it.
            widthPoints = psheetView.WidthInPoints;

            var sheetData = sheetDoc.sheet;
            linkBubble = new LinkBubble(widthPoints);

            // The pooled sheet list is disposed at the end of the callback by the using
            // declaration.
            using var _ = SheetsHelper.GetSheetsPooled(out var sheets);
            foreach (var view in sheetData.viewPorts)
            {
                // Viewports with no crop box or no links are skipped.
                if (view.cropBox == null || view.links == null) continue;

                Rect portRect = SheetsHelper.GetPortRectUV(sheetData, view);
                Vector2 port_Vmin, port_Vmax;
                // The viewport bounds are divided by cropBoxScale before the line ends are mapped
                // against them.
                SheetsHelper.GetPortMinMax_Units(view, out port_Vmin, out port_Vmax);
                port_Vmin /= view.cropBoxScale;
                port_Vmax /= view.cropBoxScale;

                float aspect = SheetsHelper.GetAspect(this.currentImageRect);

                foreach (var link in view.links)
                {
                    // Links with no lines are logged and skipped, so every case below can index
                    // lines[0].
                    if (link.lines == null || link.lines.Count == 0)
                    {
                        Debug.LogWarning("SheetLink: null or 0 lines count" );
                        continue;                        
                    }
                    
                    if (false == IsLinkValid(link, sheets))
                    {
                        continue;
                    }

                    switch (link.symbol)
                    {
                        // A callout becomes a single markup whose edges are all of its lines.
                        case SheetLink.SymbolType.kCallout:
                        {
                            markup.create.Edge[] edges = new markup.create.Edge[link.lines.Count];
                            for (int i = 0; i < link.lines.Count; i++)
                            {
                                var line = link.lines[i];
                                Vector2 pos0 = MapPortUVToSheet(line.end0.toUnity2(), port_Vmin, port_Vmax, portRect, aspect);
                                Vector2 pos1 = MapPortUVToSheet(line.end1.toUnity2(), port_Vmin, port_Vmax, portRect, aspect);
                          
                                edges[i] = new markup.create.Edge(pos0, pos1);
                            }
    
                            var mup = new LinkMarkupData(BubbleSize, edges, widthPoints);
                            AddMarkup(mup, -1);
                                                        
                            linkList.Add(new LinkToSheet()
                            {
                                link = link,
                                markup = mup,
                                referenceViewportOrigin = sheetDoc.transform.TransformPoint(view.cropBox.transform.Orig)
                            });
                        }
                        break;

                        // Tags and other symbols become one bubble per line, placed at the line's
                        // end0.
                        case SheetLink.SymbolType.kTag:
                        case SheetLink.SymbolType.kOther:
                        {
                            foreach (var line in link.lines)
                            {
                                Vector2 pos0 = MapPortUVToSheet(line.end0.toUnity2(), port_Vmin, port_Vmax, portRect, aspect);
                                var mup = new LinkMarkupData(BubbleSize, pos0, widthPoints);
                                AddMarkup(mup, -1);

                                linkList.Add(new LinkToSheet()
                                {
                                    link = link,
                                    markup = mup,
                                    referenceViewportOrigin = sheetDoc.transform.TransformPoint(view.cropBox.transform.Orig)
                                });
                            }
                        }
                        break;

                        case SheetLink.SymbolType.kDetail:
                        {
                            // A detail is expected to have exactly one line; other counts only log
                            // a warning, and the first line is used.
                            if (link.lines.Count != 1)
                                Debug.LogWarning("SheetLink: Invalid line count for symbol " + link.symbol);

                            Vector3d origin = sheetDoc.transform.TransformPoint(view.cropBox.transform.Orig);

                            Vector2 pos0 = MapPortUVToSheet(link.lines[0].end0.toUnity2(), port_Vmin, port_Vmax, portRect, aspect);
                            Vector2 pos1 = MapPortUVToSheet(link.lines[0].end1.toUnity2(), port_Vmin, port_Vmax, portRect, aspect);

                            // Both ends are pushed apart along the line by half the selected
                            // bubble size, so each bubble sits just outside its end; on a
                            // 1000-point sheet r is 0.018.
                            Vector2 dir = pos1 - pos0;
                            dir.Normalize();

                            float r = SelectedBubbleSize * 0.5f;
                            pos0 -= dir * r;
                            pos1 += dir * r;

                            {
                                var mup = new LinkMarkupData(BubbleSize, pos0, widthPoints);
                                AddMarkup(mup, -1);
                                // Both end bubbles share the same link and origin, so either one
                                // opens the same target.
                                linkList.Add(new LinkToSheet(){
                                    link = link, 
                                    markup = mup, 
                                    referenceViewportOrigin = origin });
                            }

                            {
                                var mup = new LinkMarkupData(BubbleSize, pos1, widthPoints);
                                AddMarkup(mup, -1);
                                linkList.Add(new LinkToSheet(){
                                    link = link, 
                                    markup = mup, 
                                    referenceViewportOrigin = origin });
                            }
                        }
                        break;

                        default:
                            Debug.LogWarning("Unknown SheetLink symbol type");
                        break;
                    }
                }
            }
        }, psheetView.GetVectorTexureView(), psheetView.GetDocumentRect(), customVectorDocumentViewportUIRect);        
    }

    public override void Clear()
    {
        base.Clear();
        currentSheet = null;
        preselectedLink = null;
        linkList.Clear();
    }

    // processes sheet viewport link click
    public bool Click(Vector2 mouse)
    {
        Vector2 localPoint = this.TransformPointToLocal(mouse);
        
        foreach (LinkToSheet uiLink in linkList)
        {
            // The first link in list order whose markup contains the point wins; a miss clears the
            // preselection and returns false.
            if (uiLink.Intersects(localPoint))
            {
                OnLinkInteracted(uiLink, localPoint);
                return true;
            }
        }
        PreselectLink(null, localPoint);
        return false;
    }
    public class SheetLinkOpenData
    {
        public ralveto.Project.Sheet sheet;
        public Rect rect;
        public SViewPort viewport;
    }
    public event Action<SheetLinkOpenData> OnOpenLink;

    private static double distanceSquared(Vector3d left, Vector3d right)
    {
        // Squared distance is enough because values are only compared.
        return (left.x-right.x)*(left.x-right.x) + (left.y-right.y)*(left.y-right.y) + (left.z-right.z)*(left.z-right.z);
    }

    void OnLinkInteracted(LinkToSheet uiLink, Vector2 mousePos)
    {
        // The highlight, cursor and bubble are reset before navigating.
        PreselectLink(null, mousePos);
        GotoSheetAndViewport(uiLink);
    }

    void GotoSheetAndViewport(LinkToSheet uiLink)
    {
        SheetLink link = uiLink.link;

        using var _ = SheetsHelper.GetSheetsPooled(out var sheets);
        // Every loaded sheet with a viewport matching the link becomes a candidate.
        List<(ralveto.Project.Sheet, SViewPort)> found = new List<(ralveto.Project.Sheet, SViewPort)>();
        foreach( var data in sheets)
        {
            SViewPort port;
            if( data.sheet != null && 
                TryGetMatchingSheetViewportByLink( data.sheet, link, out port) )
            {
                found.Add((data, port));
            }
        }
        
        //find nearest port
        double minMagSq = 1E30;
        (ralveto.Project.Sheet, SViewPort) selected = default;
        
        var currentDocName = DocumentHelperShared.GetSourceFileName(currentSheet);
        bool containedInCurrentDoc = false;
        
        foreach( var dataPair in found )
        {
            //same doc before others
            var currentDataDocName = DocumentHelperShared.GetSourceFileName(dataPair.Item1);
            bool same_doc = currentDocName == currentDataDocName;
            
            if (dataPair.Item2.cropBox != null)
            {
                var newDist = distanceSquared(
                    dataPair.Item1.transform.TransformPoint(dataPair.Item2.cropBox.transform.Orig),
                    uiLink.referenceViewportOrigin);

                // Among cropped viewports, one from the current sheet's source document beats any
                // other; within the same group, the one whose world origin is nearest the link's
                // reference origin wins. A cropped candidate always replaces an empty or uncropped
                // selection.
                if(selected.Item2?.cropBox == null || (same_doc) && (!containedInCurrentDoc) || 
                   ((containedInCurrentDoc == same_doc) && (minMagSq > newDist)))
                {
                    selected = dataPair;
                    minMagSq = newDist;
                    containedInCurrentDoc |= same_doc;
                }
            }
            else //port has no cropbox (page doc)
            {
                // An uncropped viewport is taken only when nothing is selected yet, or when the
                // selection is also uncropped and the candidate is from the current document; it
                // never replaces a cropped one.
                if( selected.Item2 == null || (selected.Item2.cropBox == null && (same_doc)) )
                {
                    selected = dataPair;
                }
            }
        }

        // With no candidate, no event is raised.
        if (selected.Item1 != null && selected.Item2 != null)
        {
            Rect rect = SheetsHelper.GetPortRectUV(selected.Item1.sheet, selected.Item2);
            OnOpenLink?.Invoke(new SheetLinkOpenData(){
                sheet = selected.Item1,
                rect = rect,
                viewport = selected.Item2
            });            
        }
    }
    
    // when mouse hovers link it highlights and shows sheet num number, also changes cursor
    public bool UpdateHoveringCursor(Vector2 mouse)
    {
        // Uses the same hit test as Click; a miss clears the preselection with a zero position.
        Vector2 localPoint = this.TransformPointToLocal(mouse);

        foreach (LinkToSheet uiLink in linkList)
        {
            if (uiLink.Intersects(localPoint))
            {
                PreselectLink(uiLink, localPoint);
                return true;
            }
        }
        PreselectLink(null, Vector2.zero);
        return false;
    }

    // changes link appearance on mouse hover
    void PreselectLink(LinkToSheet uiLink, Vector2 mousePos)
    {
        // Hovering the same link again does nothing, so the bubble is not rebuilt on every move.
        if (preselectedLink == uiLink)
            return;

        if (preselectedLink != null)
        {
            preselectedLink.markup.SetHighlight(false);
            CursorManager.SetCursor( CursorManager.CURSOR.eNONE );
            linkBubble.RemoveMarkup(this);
        }

        preselectedLink = uiLink;
        
        if (preselectedLink != null)
        {
            // The bubble position depends on the mouse position and may come with an optional
            // reference point.
            preselectedLink.GetBubblePosition(mousePos, out Vector2 pos, out Vector2? refPos);

            CursorManager.SetCursor( CursorManager.CURSOR.eCAN_SELECT );
            linkBubble.AddMarkup(this, pos, refPos, preselectedLink.link.detailNumber, preselectedLink.link.sheetNumber);
            preselectedLink.markup.SetHighlight(true);
        }
    }

    private LinkToSheet preselectedLink;
    private LinkBubble linkBubble;
    private ralveto.Project.Sheet currentSheet;
    private ISheetView sheetView;
    private readonly List<LinkToSheet> linkList = new List<LinkToSheet>(); // holds actual sheet viewport links UI representation
    /// <summary>
    /// Default width used until Open reads it from the view.
    /// </summary>
    private float widthPoints = 1000.0f;
}
