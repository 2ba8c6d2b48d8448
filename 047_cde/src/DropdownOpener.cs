/*
 * Places a dropdown RectTransform next to an anchor rectangle inside a safe region, working in
 * integer pixels. The anchor can be a button, a context-menu button or the mouse. Each public
 * entry first calls RefreshOffsets, which rewrites the four static offset fields that the
 * candidate fillers read. It then converts the anchor to a pixel RectInt and hands UpdatePosition
 * a filler that lists OpenData candidates in order of preference. UpdatePosition measures the free
 * area each candidate leaves toward its Side, takes the first where the dropdown's full width and
 * height fit, and positions the dropdown at a corner of that area; if none fit it uses a fallback
 * without a fit check and returns the PositioningSide used.
 */
using System.Collections.Generic;
using aux;
using UnityEngine;
using UnityEngine.Pool;
using static DropdownHelper;

/// <summary>
/// Better check the tests first, it works with px specifically and there are explained the edge cases
/// </summary>
public static class DropdownOpener
{
    /// <summary>
    /// Gap in UI units between anchor and dropdown; RefreshOffsets scales it by
    /// RetinaSupport.uiDPIScale and rounds it before any candidate uses it.
    /// </summary>
    public const int DefaultOffset = 2;

    /// <summary>
    /// One placement candidate. Point and Side choose the free area that GetFreeArea measures,
    /// GetOpenPoint picks a point from that area's corners, and OpenSide is passed to Position and
    /// also returned to the caller.
    /// </summary>
    private struct OpenData
    {
        public Vector2Int Point;
        public DropdownHelper.Side Side;
        public System.Func<CornersData, Vector2Int> GetOpenPoint;
        public PositioningSide OpenSide;

        public OpenData(Vector2Int point, DropdownHelper.Side side, System.Func<CornersData, Vector2Int> openPointGetter, PositioningSide openSide)
        {
            Point = point;
            Side = side;
            GetOpenPoint = openPointGetter;
            OpenSide = openSide;
        }
    }

    /// <summary>
    /// Four corners of a RectInt. Because RectInt max is x + width and y + height, the right and
    /// top corners lie at the far edge of the rect, e.g. x 10 and width 5 give botRight.x 15.
    /// </summary>
    private struct CornersData
    {
        public Vector2Int botLeft, botRight, topRight, topLeft;

        public Vector2Int topCenter
        {
            // The midpoint is computed in float and cast back, which truncates toward zero: x 3
            // and 8 give 5, and x -3 and 0 give -1.
            get { return new Vector2Int((int)((topLeft.x + topRight.x) / 2f), topLeft.y); }
        }

        public Vector2Int botCenter
        {
            get { return new Vector2Int((int)((botLeft.x + botRight.x) / 2f), botLeft.y); }
        }

        public CornersData(RectInt rect)
        {
            botLeft = rect.min;
            botRight = new Vector2Int(rect.xMax, rect.yMin);
            topRight = rect.max;
            topLeft = new Vector2Int(rect.xMin, rect.yMax);
        }
    }

    /// <summary>
    /// Shared by every entry point and overwritten on each RefreshOffsets call. The fillers and the
    /// default fallback read them, so RefreshOffsets must run before UpdatePosition in the same
    /// call.
    /// </summary>
    private static Vector2Int botOffset;
    private static Vector2Int topOffset;
    private static Vector2Int rightOffset;
    private static Vector2Int leftOffset;

    /// <summary>
    /// Unlike the other entries this returns nothing. Its anchor takes the dropdown's width and
    /// relativeRT's height rather than relativeRT's own rect, and it uses GetData below as the
    /// fallback instead of OpenFromBottomScreenToTop.
    /// </summary>
    public static void UpdatePositionByRectOnTopOrBotAndFit(RectTransform dropdownRT, RectTransform relativeRT, RectTransform safeArea,
                                                            int offset = DefaultOffset, int crossOffset = 0)
    {
        RefreshOffsets(offset, crossOffset);

        RectInt GetRelativeRect()
        {
            float scale = UnityHelpersShared.ui3Scale;
            Vector2 elementSize = new Vector2(dropdownRT.rect.width, relativeRT.rect.height);
            Vector2 worldPosition = relativeRT.TransformPoint(Vector3.zero);
            // Local offset from the pivot to the bottom-left of a rect of elementSize centred on
            // relativeRT's rect centre. Example: centre (0,0), dropdown width 200 and height 30
            // give (-100,-15). At ui3Scale 2 the rect starts 200 px left of and 30 px below the
            // pivot's world point and is 400 by 60 px, with CeilToInt rounding both up.
            Vector2 sizeOffset = relativeRT.rect.center - elementSize / 2;
            RectInt result = new RectInt(Vector2Int.CeilToInt(worldPosition + (sizeOffset) * scale),
                                         Vector2Int.CeilToInt(elementSize * scale));
            return result;
        }

        OpenData GetData(CornersData cornersData)
        {
            // x is left at 0; the result's horizontal position comes from the free area's centre
            // through botCenter or topCenter. y is the anchor's vertical midpoint, e.g. bottom 100
            // and top 160 give 130.
            Vector2Int center = new Vector2Int(0, (cornersData.botLeft.y + cornersData.topLeft.y) / 2);
            // The shift here is relativeRT's height in pixels, not the offset argument, e.g.
            // height 30 at ui3Scale 2 gives 60.
            int scaledOffset = (int)(relativeRT.rect.height * UnityHelpersShared.ui3Scale);
            Side openDir = Side.TOP;
            PositioningSide openDir2 = PositioningSide.TOP;

            RectInt safeRegion = GetSafeAreaRect(safeArea);
            // Room above is measured from one scaled height above the midpoint. Only the top is
            // tested, so bottom is chosen whenever the top is too short, and the space below is
            // not checked.
            RectInt freeArea = GetFreeArea(center + new Vector2Int(0, scaledOffset), safeRegion, openDir);
            float scaledDropdownHeight = UnityHelpersShared.ui3Scale * dropdownRT.rect.height;

            //if there is not enough space on top, open down
            if (freeArea.height < scaledDropdownHeight)
            {
                openDir = Side.BOTTOM;
                openDir2 = PositioningSide.BOTTOM;
            }

            // UpdatePosition measures this fallback's free area from center itself, not from the
            // shifted point, so GetCenterOnTopOf applies scaledOffset on its own.
            return new OpenData(center,
                                openDir,
                                freeAreaCornerData => GetCenterOnTopOf(freeAreaCornerData, openDir2, scaledOffset),
                                openDir2);

            // Opening up returns the free area's bottom-centre moved up by scaledOffset; opening
            // down returns its top-centre moved down by the same amount.
            Vector2Int GetCenterOnTopOf(CornersData openAreaCornersData, PositioningSide openDirrection, int scaledOffset)
            {
                if (openDirrection == PositioningSide.TOP)
                {
                    return openAreaCornersData.botCenter + new Vector2Int(0, scaledOffset);
                }

                return openAreaCornersData.topCenter - new Vector2Int(0, scaledOffset);
            }
        }

        // The PositioningSide returned by UpdatePosition is discarded here.
        UpdatePosition(dropdownRT, safeArea, GetRelativeRect(), AddOpenDataForRectangleButtonPreferTop, overrideFallback: GetData);
    }

    public static PositioningSide UpdatePositionByContextmenuButton(RectTransform dropdownRT, RectTransform safeArea,
                                                                       RectTransform anchorArea,
                                                                       int offset = DefaultOffset, int crossOffset = 0)
    {
        RectInt buttonRect = RectToWorldPositionRectInt(anchorArea);
        return UpdatePositionByContextmenuButton(dropdownRT, safeArea, buttonRect, offset, crossOffset);
    }

    public static PositioningSide UpdatePositionByContextmenuButton(RectTransform dropdownRT, RectTransform safeArea,
                                                                    RectInt anchorArea,
                                                                    int offset = DefaultOffset, int crossOffset = 0)
    {
        RefreshOffsets(offset, crossOffset);
        // AddOpenDataByContextmenuButton adds no offsets to its points, so offset and crossOffset
        // only reach the default fallback, through botOffset.
        return UpdatePosition(dropdownRT, safeArea, anchorArea, AddOpenDataByContextmenuButton);
    }

    public static PositioningSide UpdatePositionByMouse(RectTransform dropdownRT, RectTransform safeArea,
                                                        int offset = DefaultOffset, int crossOffset = 0)
    {
        RefreshOffsets(offset, crossOffset);
        // Passing true makes UpdatePosition add mouseOffset to whichever open point it uses,
        // including the fallback's.
        return UpdatePosition(dropdownRT, safeArea, GetMousePositionRect(), AddOpenDataForMouseClick, true);
    }

    public static PositioningSide UpdatePositionBySquareButton(RectTransform dropdownRT, RectTransform buttonRT, RectTransform safeArea = null,
                                                               int offset = DefaultOffset, int crossOffset = 0)
    {
        RectInt buttonAreaRect = RectToWorldPositionRectInt(buttonRT);
        return UpdatePositionBySquareButton(dropdownRT, buttonAreaRect, safeArea, offset, crossOffset);
    }

    public static PositioningSide UpdatePositionBySquareButton(RectTransform dropdownRT, RectInt buttonAreaRect, RectTransform safeArea = null,
                                                               int offset = DefaultOffset, int crossOffset = 0)
    {
        RefreshOffsets(offset, crossOffset);

        // Six above/below candidates preferring below, then right and left of the button as the
        // last options.
        void FillList(CornersData cornerData, List<OpenData> list)
        {
            AddOpenDataForRectangleButtonPreferBottom(cornerData, list);
            AddOpenDataListForSquareButton(cornerData, list);
        }

        return UpdatePosition(dropdownRT, safeArea, buttonAreaRect, FillList);
    }

    public static PositioningSide UpdatePositionBySquareButtonPreferTop(RectTransform dropdownRT, RectTransform buttonRT, RectTransform safeArea = null,
                                                                        int offset = DefaultOffset, int crossOffset = 0)
    {
        RefreshOffsets(offset, crossOffset);
        RectInt buttonRect = RectToWorldPositionRectInt(buttonRT);

        // Same as the list in UpdatePositionBySquareButton, but the above-button candidates come
        // before the below-button ones.
        void FillList(CornersData cornerData, List<OpenData> list)
        {
            AddOpenDataForRectangleButtonPreferTop(cornerData, list);
            AddOpenDataListForSquareButton(cornerData, list);
        }

        return UpdatePosition(dropdownRT, safeArea, buttonRect, FillList);
    }

    public static PositioningSide UpdatePositionByRectButtonPreferBottomLeft(RectTransform dropdownRT, RectTransform buttonRT, RectTransform safeArea = null,
                                                                             int offset = DefaultOffset, int crossOffset = 0)
    {
        RefreshOffsets(offset, crossOffset);

        RectInt buttonRect = RectToWorldPositionRectInt(buttonRT);
        return UpdatePosition(dropdownRT, safeArea, buttonRect, AddOpenDataForRectangleButtonPreferBottomLeft);
    }

    public static PositioningSide UpdatePositionByRectButtonPreferBottom(RectTransform dropdownRT, RectTransform buttonRT, RectTransform safeArea = null,
                                                                         int offset = DefaultOffset, int crossOffset = 0)
    {
        RefreshOffsets(offset, crossOffset);

        RectInt buttonRect = RectToWorldPositionRectInt(buttonRT);
        return UpdatePosition(dropdownRT, safeArea, buttonRect, AddOpenDataForRectangleButtonPreferBottom);
    }

    public static PositioningSide UpdatePositionByRectButtonPreferTop(RectTransform dropdownRT, RectTransform buttonRT, RectTransform safeArea = null,
                                                                      int offset = DefaultOffset, int crossOffset = 0)
    {
        RefreshOffsets(offset, crossOffset);

        RectInt buttonRect = RectToWorldPositionRectInt(buttonRT);
        return UpdatePosition(dropdownRT, safeArea, buttonRect, AddOpenDataForRectangleButtonPreferTop);
    }

    public static PositioningSide UpdatePositionByRectOnlyTopOrBot(RectTransform dropdownRT, RectTransform buttonRT, RectTransform safeArea,
                                                                   int offset = DefaultOffset, int crossOffset = 0)
    {
        RefreshOffsets(offset, crossOffset);

        RectInt buttonRect = RectToWorldPositionRectInt(buttonRT);
        return UpdatePosition(dropdownRT, safeArea, buttonRect, OpenDataOnlyTopOrBot);
    }

    /// <summary>
    /// The result is in UI units (pixels divided by ui3Scale): the larger of the space above and
    /// below, measured with the default offsets.
    /// </summary>
    public static int GetMaxAvailableVerticalDropdownSpace(RectTransform buttonRT, RectTransform safeArea = null)
    {
        EvalFreeVerticalSpaceAtButton(buttonRT, safeArea, out int top, out int bottom);
        return Mathf.Max(top, bottom);
    }

    public static void EvalFreeVerticalSpaceAtButton(RectTransform buttonRT, RectTransform safeArea, out int topUISpace, out int bottomUISpace,
                                                     int offset = DefaultOffset, int crossOffset = 0)
    {
        RefreshOffsets(offset, crossOffset);

        RectInt buttonRect = RectToWorldPositionRectInt(buttonRT);
        CornersData cornerData = new CornersData(buttonRect);
        RectInt safeRegion = GetSafeAreaRect(safeArea);
        // Space above is measured from topLeft plus topOffset and space below from botLeft plus
        // botOffset, so the gap itself is not counted.
        RectInt freeAreaTop = GetFreeArea(cornerData.topLeft + topOffset, safeRegion, Side.TOP);
        RectInt freeAreaBot = GetFreeArea(cornerData.botLeft + botOffset, safeRegion, Side.BOTTOM);
        // Division by ui3Scale and then a cast, which truncates: 301 px at scale 2 gives 150.
        topUISpace = (int)(freeAreaTop.height / UnityHelpersShared.ui3Scale);
        bottomUISpace = (int)(freeAreaBot.height / UnityHelpersShared.ui3Scale);
    }

    private static PositioningSide UpdatePosition(RectTransform dropdownRT, RectTransform safeArea, RectInt btnRect,
                                                  System.Action<CornersData, List<OpenData>> openDataFiller, bool openedByMouse = false,
                                                  System.Func<CornersData, OpenData> overrideFallback = null)
    {
        // Its pixel width and height are what each candidate's free area must contain.
        RectInt dropdownRect = RectToWorldPositionRectInt(dropdownRT); //position it's not important
        RectInt safeRegion = GetSafeAreaRect(safeArea);
        CornersData cornerData = new CornersData(btnRect);

        // A pooled list is used, and Release at the end clears it and returns it to the pool, so
        // no candidate reference should outlive this call. A null filler leaves it empty and goes
        // straight to the fallback.
        List<OpenData> dataOptions = CollectionPool<List<OpenData>, OpenData>.Get();
        openDataFiller?.Invoke(cornerData, dataOptions);
        bool foundSpace = false;
        // Both branches below assign openSide, so this initial value is never returned.
        PositioningSide openSide = PositioningSide.BOTTOM_LEFT;

        for (int i = 0; i < dataOptions.Count; i++)
        {
            OpenData openData = dataOptions[i];
            RectInt freeArea = GetFreeArea(openData.Point, safeRegion, openData.Side);
            CornersData freeAreaCornerData = new CornersData(freeArea);

            // Both dimensions must fit, and an equal size counts as fitting. The first fitting
            // candidate wins, so the filler's order is the preference order.
            if (freeArea.width >= dropdownRect.width && freeArea.height >= dropdownRect.height)
            {
                Vector2Int openPoint = openData.GetOpenPoint(freeAreaCornerData);
                if (openedByMouse)
                {
                    openPoint += mouseOffset;
                }

                Position(dropdownRT, dropdownRect, openPoint, openData.OpenSide);
                openSide = openData.OpenSide;
                foundSpace = true;
                break;
            }
        }

        if (!foundSpace)
        {
            //Override the fallback option
            OpenData fallback = overrideFallback != null ? overrideFallback.Invoke(cornerData) : OpenFromBottomScreenToTop(cornerData);

            RectInt freeArea = GetFreeArea(fallback.Point, safeRegion, fallback.Side);

            openSide = fallback.OpenSide;
            CornersData freeAreaCornerData = new CornersData(freeArea);

            Vector2Int fallbackOpenPoint = fallback.GetOpenPoint(freeAreaCornerData);
            
            if (openedByMouse)
                fallbackOpenPoint += mouseOffset;
            
            Position(dropdownRT, dropdownRect, fallbackOpenPoint, fallback.OpenSide);
        }

        CollectionPool<List<OpenData>, OpenData>.Release(dataOptions);
        return openSide;
    }

    /// <summary>
    /// A null safeArea falls back to GetScreenSafeArea. Unity's overloaded equality means a
    /// destroyed one does too.
    /// </summary>
    public static RectInt GetSafeAreaRect(RectTransform safeArea = null)
    {
        RectInt safeRegion;

        if (safeArea == null)
        {
            safeRegion = GetScreenSafeArea();
        }
        else
        {
            safeRegion = RectToWorldPositionRectInt(safeArea);
        }

        return safeRegion;
    }

    /// <summary>
    /// Side candidates, right first, then left. The right one opens at its free area's bottom-left
    /// and the left one at its free area's bottom-right. rightOffset and leftOffset push the start
    /// point sideways by offset and shift it vertically by crossOffset.
    /// </summary>
    private static void AddOpenDataListForSquareButton(CornersData cornerData, List<OpenData> list)
    {
        list.AddRange(new OpenData[]
                      {
                          new OpenData(cornerData.botRight + rightOffset, Side.RIGHT, freeAreaCornerData => freeAreaCornerData.botLeft,
                                       PositioningSide.TOP_RIGHT),
                          new OpenData(cornerData.botLeft + leftOffset, Side.LEFT, freeAreaCornerData => freeAreaCornerData.botRight,
                                       PositioningSide.TOP_LEFT)
                      });
    }

    /// <summary>
    /// Two candidates without offsets. The first goes from the anchor's top-left toward
    /// BOTTOM_RIGHT and opens at the free area's top-left. The second goes from the anchor's
    /// bottom-left toward TOP_RIGHT and opens at the free area's bottom-left.
    /// </summary>
    private static void AddOpenDataByContextmenuButton(CornersData cornerData, List<OpenData> list)
    {
        list.AddRange(new OpenData[]
                      {
                          new OpenData(cornerData.topLeft, Side.BOTTOM_RIGHT, freeAreaCornerData => freeAreaCornerData.topLeft,
                                       PositioningSide.BOTTOM_RIGHT),
                          new OpenData(cornerData.botLeft, Side.TOP_RIGHT, freeAreaCornerData => freeAreaCornerData.botLeft,
                                       PositioningSide.TOP_RIGHT)
                      });
    }

    /// <summary>
    /// The order is below left-aligned, below right-aligned, below over the whole Side.BOTTOM area,
    /// then the same three above. Each point is a button corner moved by botOffset or topOffset,
    /// and GetOpenPoint takes the free-area corner facing the button.
    /// </summary>
    private static void AddOpenDataForRectangleButtonPreferBottom(CornersData cornerData, List<OpenData> list)
    {
        list.AddRange(new OpenData[]
                      {
                          new OpenData(cornerData.botLeft + botOffset, Side.BOTTOM_RIGHT, freeAreaCornerData => freeAreaCornerData.topLeft,
                                       PositioningSide.BOTTOM_RIGHT),
                          new OpenData(cornerData.botRight + botOffset, Side.BOTTOM_LEFT, freeAreaCornerData => freeAreaCornerData.topRight,
                                       PositioningSide.BOTTOM_LEFT),
                          new OpenData(cornerData.botLeft + botOffset, Side.BOTTOM, freeAreaCornerData => freeAreaCornerData.topRight,
                                       PositioningSide.BOTTOM_LEFT),
                          new OpenData(cornerData.topLeft + topOffset, Side.TOP_RIGHT, freeAreaCornerData => freeAreaCornerData.botLeft,
                                       PositioningSide.TOP_RIGHT),
                          new OpenData(cornerData.topRight + topOffset, Side.TOP_LEFT, freeAreaCornerData => freeAreaCornerData.botRight,
                                       PositioningSide.TOP_LEFT),
                          new OpenData(cornerData.topLeft + topOffset, Side.TOP, freeAreaCornerData => freeAreaCornerData.botRight, PositioningSide.TOP_LEFT)
                      });
    }

    /// <summary>
    /// Same six candidates as AddOpenDataForRectangleButtonPreferBottom, but in each group the
    /// right-aligned one, starting at botRight or topRight, comes before the left-aligned one.
    /// </summary>
    private static void AddOpenDataForRectangleButtonPreferBottomLeft(CornersData cornerData, List<OpenData> list)
    {
        list.AddRange(new OpenData[]
                      {
                          new OpenData(cornerData.botRight + botOffset, Side.BOTTOM_LEFT, freeAreaCornerData => freeAreaCornerData.topRight,
                                       PositioningSide.BOTTOM_LEFT),
                          new OpenData(cornerData.botLeft + botOffset, Side.BOTTOM_RIGHT, freeAreaCornerData => freeAreaCornerData.topLeft,
                                       PositioningSide.BOTTOM_RIGHT),
                          new OpenData(cornerData.botLeft + botOffset, Side.BOTTOM, freeAreaCornerData => freeAreaCornerData.topRight,
                                       PositioningSide.BOTTOM_LEFT),
                          new OpenData(cornerData.topRight + topOffset, Side.TOP_LEFT, freeAreaCornerData => freeAreaCornerData.botRight,
                                       PositioningSide.TOP_LEFT),
                          new OpenData(cornerData.topLeft + topOffset, Side.TOP_RIGHT, freeAreaCornerData => freeAreaCornerData.botLeft,
                                       PositioningSide.TOP_RIGHT),
                          new OpenData(cornerData.topLeft + topOffset, Side.TOP, freeAreaCornerData => freeAreaCornerData.botRight, PositioningSide.TOP_LEFT)
                      });
    }

    /// <summary>
    /// Default fallback. It measures toward BOTTOM_RIGHT from just below the button's bottom-left,
    /// but opens at that area's bottom-left with TOP_RIGHT. The dropdown is therefore placed from
    /// the far bottom edge of the area below the button, not from the button itself.
    /// </summary>
    private static OpenData OpenFromBottomScreenToTop(CornersData cornerData)
    {
        return new OpenData(cornerData.botLeft + botOffset,
                            Side.BOTTOM_RIGHT, freeAreaCornerData => freeAreaCornerData.botLeft, PositioningSide.TOP_RIGHT);
    }

    /// <summary>
    /// Same six candidates as AddOpenDataForRectangleButtonPreferBottom, with the three
    /// above-button ones first.
    /// </summary>
    private static void AddOpenDataForRectangleButtonPreferTop(CornersData cornerData, List<OpenData> list)
    {
        list.AddRange(new OpenData[]
                      {
                          new OpenData(cornerData.topLeft + topOffset, Side.TOP_RIGHT, freeAreaCornerData => freeAreaCornerData.botLeft,
                                       PositioningSide.TOP_RIGHT),
                          new OpenData(cornerData.topRight + topOffset, Side.TOP_LEFT, freeAreaCornerData => freeAreaCornerData.botRight,
                                       PositioningSide.TOP_LEFT),
                          new OpenData(cornerData.topLeft + topOffset, Side.TOP, freeAreaCornerData => freeAreaCornerData.botRight, PositioningSide.TOP_LEFT),
                          new OpenData(cornerData.botLeft + botOffset, Side.BOTTOM_RIGHT, freeAreaCornerData => freeAreaCornerData.topLeft,
                                       PositioningSide.BOTTOM_RIGHT),
                          new OpenData(cornerData.botRight + botOffset, Side.BOTTOM_LEFT, freeAreaCornerData => freeAreaCornerData.topRight,
                                       PositioningSide.BOTTOM_LEFT),
                          new OpenData(cornerData.botLeft + botOffset, Side.BOTTOM, freeAreaCornerData => freeAreaCornerData.topRight,
                                       PositioningSide.BOTTOM_LEFT)
                      });
    }

    /// <summary>
    /// All eight candidates start at the mouse rect's bottom-left with no offsets: three below,
    /// three above, then right and left. UpdatePosition adds mouseOffset afterward.
    /// </summary>
    private static void AddOpenDataForMouseClick(CornersData cornerData, List<OpenData> list)
    {
        list.AddRange(new OpenData[]
                      {
                          new OpenData(cornerData.botLeft, Side.BOTTOM_RIGHT, freeAreaConrnerData => freeAreaConrnerData.topLeft,
                                       PositioningSide.BOTTOM_RIGHT),
                          new OpenData(cornerData.botLeft, Side.BOTTOM, freeAreaConrnerData => freeAreaConrnerData.topRight, PositioningSide.BOTTOM_LEFT),
                          new OpenData(cornerData.botLeft, Side.BOTTOM_LEFT, freeAreaConrnerData => freeAreaConrnerData.topRight,
                                       PositioningSide.BOTTOM_LEFT),
                          new OpenData(cornerData.botLeft, Side.TOP_RIGHT, freeAreaConrnerData => freeAreaConrnerData.botLeft, PositioningSide.TOP_RIGHT),
                          new OpenData(cornerData.botLeft, Side.TOP, freeAreaConrnerData => freeAreaConrnerData.botRight, PositioningSide.TOP_LEFT),
                          new OpenData(cornerData.botLeft, Side.TOP_LEFT, freeAreaConrnerData => freeAreaConrnerData.botRight,
                                       PositioningSide.TOP_LEFT),
                          new OpenData(cornerData.botLeft, Side.RIGHT, freeAreaConrnerData => freeAreaConrnerData.botLeft, PositioningSide.TOP_RIGHT),
                          new OpenData(cornerData.botLeft, Side.LEFT, freeAreaConrnerData => freeAreaConrnerData.botRight, PositioningSide.TOP_LEFT)
                      });
    }

    /// <summary>
    /// Only the four corner-aligned candidates above and below, top first. With no full-width or
    /// side options, an anchor where none of them fits goes to the fallback.
    /// </summary>
    private static void OpenDataOnlyTopOrBot(CornersData cornersData, List<OpenData> list)
    {
        list.AddRange(new OpenData[]
                      {
                          new OpenData(cornersData.topLeft + topOffset, Side.TOP_RIGHT, freeAreaCornerData => freeAreaCornerData.botLeft,
                                       PositioningSide.TOP_RIGHT),
                          new OpenData(cornersData.topRight + topOffset, Side.TOP_LEFT, freeAreaCornerData => freeAreaCornerData.botRight,
                                       PositioningSide.TOP_LEFT),
                          new OpenData(cornersData.botLeft + botOffset, Side.BOTTOM_RIGHT, freeAreaCornerData => freeAreaCornerData.topLeft,
                                       PositioningSide.BOTTOM_RIGHT),
                          new OpenData(cornersData.botRight + botOffset, Side.BOTTOM_LEFT, freeAreaCornerData => freeAreaCornerData.topRight,
                                       PositioningSide.BOTTOM_LEFT)
                      });
    }

    private static void RefreshOffsets(int offset, int crossOffset)
    {
        // Both values are scaled by the DPI factor and rounded to whole pixels, e.g. offset 2 at
        // uiDPIScale 1.5 gives 3.
        offset = Mathf.RoundToInt(offset * RetinaSupport.uiDPIScale);
        crossOffset = Mathf.RoundToInt(crossOffset * RetinaSupport.uiDPIScale);
        // offset moves away from the button along the opening direction and crossOffset along the
        // other axis, with o for offset and c for crossOffset: botOffset (c, -o), topOffset (c,
        // o), rightOffset (o, c), leftOffset (-o, c).
        botOffset = new Vector2Int(crossOffset, -offset);
        topOffset = new Vector2Int(crossOffset, offset);
        rightOffset = new Vector2Int(offset, crossOffset);
        leftOffset = new Vector2Int(-offset, crossOffset);
    }

    /// <summary>
    /// Returns the same corner that the CornersData constructor builds.
    /// </summary>
    private static Vector2Int GetBotLeftPoint(RectInt rect)
    {
        return rect.min;
    }

    private static Vector2Int GetBotRightPoint(RectInt rect)
    {
        return new Vector2Int(rect.xMax, rect.yMin);
    }

    private static Vector2Int GetTopRightPoint(RectInt rect)
    {
        return rect.max;
    }

    private static Vector2Int GetTopLeftPoint(RectInt rect)
    {
        return new Vector2Int(rect.min.x, rect.max.y);
    }
}
