/*
 * Works with stamps, which are markers whose stamp abbreviation is not empty. It builds their
 * vector markup: a rounded outline with a centred abbreviation, an optional status dot, an ID
 * caption and a clickable hyperlink area. These are used for on-sheet display, PDF printing and
 * sheet screenshots. It also edits marker presets one field at a time, and each edit reaches the
 * presets API only when the stored value actually changes. Values are resolved from a main preset
 * with fallback to its parent, and imported categories and stamps get fresh GUIDs with their links
 * rebuilt. The static constructor fills the allowed colour list and its string cache before any
 * member runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using aux;
using services;
using UnityEngine;
using UnityEngine.Pool;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;
using Rect = UnityEngine.Rect;
using Vector2 = UnityEngine.Vector2;
using MarkerPreset = vim.MarkerPreset;

public static class StampsHelperShared
{
    public struct StampBubbleData
    {
        public string ABR;
        public Color color;
    }

    /// <summary>
    /// Print inputs for CreateStampPrintMarkups and CreateRegularPrintMarkups. inputPos is a
    /// fraction of the sheet per axis, because it is multiplied by sheetSize to get points. pinSize
    /// is in points and is divided by the sheet width. A null urlString skips both the ID caption
    /// and the hyperlink, and an empty idText skips only the caption.
    /// </summary>
    public struct PrintIssueToPdfParams
    {
        public Color statusColor;
        public string idText;
        public Vector2 sheetSize;
        public Vector2 inputPos;
        public string urlString;
        public int pinSize;
    }

    /// <summary>
    /// Text height in sheet points at stampSize 1. CreateMarkups divides it by the sheet width, so
    /// all layout is in width-relative units.
    /// </summary>
    public const float STAMP_TEXT_HEIGHT = 13f;
    /// <summary>
    /// The outline height is 1.5 text heights. The same factor also widens the text box relative to
    /// the outline.
    /// </summary>
    public const float RECT_HEIGHT_TO_TEXT_HEIGHT_FACTOR = 1.5f;
    /// <summary>
    /// Horizontal padding added to the measured text width, as a multiple of the text height,
    /// before the outline width is chosen.
    /// </summary>
    public const float RECT_ROUNDING_TO_TEXT_FACTOR = 1.25f;
    /// <summary>
    /// The stroke is one eighth of the text height, e.g. 0.01 text height gives a 0.00125 stroke.
    /// </summary>
    public const float STROKE_THICKNESS_TO_TEXT_HEIGHT_FACTOR = 1f / 8f;
    /// <summary>
    /// Base size of the highlight area in GetZoomForScreenshot. Its ratio to STAMP_TEXT_HEIGHT
    /// (13/33) is repeated literally in CreateStampPrintMarkups.
    /// </summary>
    public const float OLD_STROKE_RECT_SIZE = 33;
    /// <summary>
    /// ID caption height as a fraction of pinSize before division by the sheet width, e.g. pinSize
    /// 40 on a 1000-point sheet gives 40*0.47/1000 = 0.0188.
    /// </summary>
    public const float ID_LABEL_TEXT_HEIGHT_SCALE = 0.47f;
    /// <summary>
    /// The text position moves by this fraction of the text height on y, e.g. 0.01 * 0.03 = 0.0003.
    /// </summary>
    public const float MOVE_TEXT_DOWN_KOEFF = 0.03f;
    /// <summary>
    /// Outline opacity when the stamp is visible. Invisible stamps get OpacityTypeEnum.None
    /// instead.
    /// </summary>
    public const markup.OpacityTypeEnum FILL_OPACITY = markup.OpacityTypeEnum.Opacity80;
    
    public const int MAX_CATEGORY_TITLE_LENGTH = 100;
    public const int MAX_STAMP_TYPE_DESCRIPTION_LENGTH = 255;
    /// <summary>
    /// Image size of sheet screenshots. Its width/height ratio decides which axis limits the zoom
    /// in GetZoomForScreenshot.
    /// </summary>
    public static readonly Vector2Int SnapshotSize = new Vector2Int(600, 400);
    /// <summary>
    /// Colours left out of StampColors and rejected by IsAllowedAsStampColor. This static field
    /// initializer runs before the static constructor body, which depends on it.
    /// </summary>
    private static HashSet<vim.ColorTypeEnum> notSupportedColors = new HashSet<vim.ColorTypeEnum>()
    {
        vim.ColorTypeEnum.CT_NONE
    };

    /// <summary>
    /// A marker is a stamp exactly when StampAbbr is non-empty. The 2D and 3D variants split stamps
    /// by whether they were created on a sheet.
    /// </summary>
    public static bool IsStamp(this vim.Marker data) => !string.IsNullOrEmpty(data.StampAbbr);
    public static bool IsStamp2D(this vim.Marker data) => IsStamp(data) && MarkersHelperShared.IsMarkerCreatedOnSheet(data);
    public static bool IsStamp3D(this vim.Marker data) => IsStamp(data) && !MarkersHelperShared.IsMarkerCreatedOnSheet(data);

    /// <summary>
    /// Maps each allowed colour's integer value to its decimal string, so ColorTypeInNumeric
    /// returns cached strings instead of formatting a new one per call.
    /// </summary>
    private static IReadOnlyDictionary<int, string> ColorTypeAndNumericStringCache { get; }
    public static IEnumerable<vim.ColorTypeEnum> StampColors { get; }

    /// <summary>
    /// Enum.GetValues yields values sorted by their binary value, so StampColors and the cache
    /// follow that order with CT_NONE filtered out.
    /// </summary>
    static StampsHelperShared()
    {
        var colors = new List<vim.ColorTypeEnum>();
        foreach (var e in Enum.GetValues(typeof(vim.ColorTypeEnum)))
        {
            var color = (vim.ColorTypeEnum) e;
            if (IsAllowedAsStampColor(color))
                colors.Add(color);
        }

        StampColors = colors;

        var colorTypeAndNumericStringCache = new Dictionary<int, string>(colors.Count);
        foreach (var color in colors)
        {
            var key = (int) color;
            colorTypeAndNumericStringCache.Add(key, key.ToString());
        }

        ColorTypeAndNumericStringCache = colorTypeAndNumericStringCache;
    }

    /// <summary>
    /// Returns the cached decimal string for an allowed colour value. An unknown value, or CT_NONE,
    /// logs an error and returns the cache's first entry rather than throwing.
    /// </summary>
    public static string ColorTypeInNumeric(int value)
    {
        if (ColorTypeAndNumericStringCache.TryGetValue(value, out var result))
            return result;

        Debug.LogError($"Can't find '{nameof(vim.ColorTypeEnum)}' with value = '{value}'");
        return ColorTypeAndNumericStringCache.First().Value;
    }

    public static bool IsAllowedAsStampColor(vim.ColorTypeEnum color)
    {
        return !notSupportedColors.Contains(color);
    }

    /// <summary>
    /// Sorts in place by abbreviation using NaturalOrderComparer. SortCategoryList does the same by
    /// category name.
    /// </summary>
    public static void SortStampsList(List<StampType> stamps) => stamps.Sort((a, b) => NaturalOrderComparer.Instance.Compare(a.ABR, b.ABR));

    public static void SortCategoryList(List<StampsCategory> categoriesList) =>
        categoriesList.Sort((a, b) => NaturalOrderComparer.Instance.Compare(a.nameStr, b.nameStr));

    public const int MAX_LETTERS_IN_STAMP = 4;

    /// <summary>
    /// Returns at most MAX_LETTERS_IN_STAMP characters without changing case, e.g. "abcde" gives
    /// "abcd". A null or empty abbreviation gives an empty string.
    /// </summary>
    public static string GetABR(this vim.Marker data)
    {
        if (string.IsNullOrEmpty(data.StampAbbr))
            return string.Empty;

        return data.StampAbbr.Length > MAX_LETTERS_IN_STAMP
            ? data.StampAbbr.Substring(0, MAX_LETTERS_IN_STAMP)
            : data.StampAbbr;
    }

    /// <summary>
    /// The stored integer colour goes through Convert2ColorEnum with Blue as the fallback.
    /// GetStampColor then turns that enum into a Unity colour.
    /// </summary>
    public static vim.ColorTypeEnum GetStampEnumColor(this vim.Marker data) =>
        MarkupHelper.Convert2ColorEnum(data.StampColor, vim.ColorTypeEnum.Blue);

    public static Color GetStampColor(this vim.Marker data) => ColorsDef.ConvertToColor(data.GetStampEnumColor());

    public static string GetUICaption(StampType data) => GetUICaption(data.ABR, data.desc);

    /// <summary>
    /// An empty description gives the abbreviation alone. Otherwise both are joined, e.g. "RFI" and
    /// "Request" give "RFI - Request".
    /// </summary>
    public static string GetUICaption(string abr, string desc) => string.IsNullOrEmpty(desc) ? abr : $"{abr} - {desc}";

    public static string CheckStampTypeDescription(string templateName) =>
        CheckNameLength(templateName, MAX_STAMP_TYPE_DESCRIPTION_LENGTH);

    /// <summary>
    /// Trim strips invalid path characters and both slashes only at the ends, so "/Walls/" becomes
    /// "Walls" while "A/B" is kept. The result is then cut to 100 characters. The name must not be
    /// null.
    /// </summary>
    public static string CheckCategoryName(string categoryName)
    {
        categoryName = categoryName.Trim(GetInvalidCategoryChars());
        return CheckNameLength(categoryName, MAX_CATEGORY_TITLE_LENGTH);
    }

    /// <summary>
    /// Cuts to maxLength characters without adding any marker. Shorter strings come back unchanged.
    /// </summary>
    private static string CheckNameLength(string name, int maxLength)
    {
        if (name.Length > maxLength)
            name = name.Substring(0, maxLength);
        return name;
    }

    private static char[] GetInvalidCategoryChars()
    {
        var invalidChars = new string(Path.GetInvalidPathChars()) + "\\/";
        return invalidChars.ToCharArray();
    }

    /// <summary>
    /// Wraps IsStamp in a predicate that tests the component's marker data.
    /// </summary>
    public static Predicate<MarkerComponent> GetIsStampPredicate()
    {
        bool IsStampPredicate(MarkerComponent issue) => IsStamp(issue.data);
        return IsStampPredicate;
    }

    /// <summary>
    /// Builds an abbreviation from the first character of each space-separated word, stopping at
    /// MAX_LETTERS_IN_STAMP. For example, "fire safety door check extra" collects "fsdc", which
    /// becomes "FSDC". Only the ' ' character separates words, so tabs do not start a new word.
    /// </summary>
    public static string GetABFromDescription(string desc)
    {
        string res = "";
        for (int i = 0; i < desc.Length; i++)
        {
            if (res.Length >= MAX_LETTERS_IN_STAMP)
                break;
            
            // This branch only handles index 0, where there is no previous character to test.
            if ((i - 1 < 0) && desc[i] != ' ')
            {
                res += desc[i].ToString();
            }
            else if ((i - 1 >= 0) && desc[i - 1] == ' ' && desc[i] != ' ')
            {
                res += desc[i].ToString();
            }
        }
        
        // The loop stops at four characters, so four is the largest possible length. Only a result
        // of exactly four letters is uppercased, so "fire door" stays "fd".
        if (res.Length == 4)
            res = res.ToUpper();
        
        return res;
    }

    /// <summary>
    /// Reads the marker's colour (Blue fallback) and its abbreviation cut to four letters, then
    /// forwards to the colour-and-text overload.
    /// </summary>
    public static void CreateMarkups(vim.Marker data,
        float widthPoints,
        Vector2 posInMrkpCoord,
        float stampSize,
        bool visible,
        out markup.RectMarkupData rawStroke, out markup.RectMarkupData rawText)
    {
        CreateMarkups(
            GetStampEnumColor(data),
            GetABR(data),
            widthPoints,
            posInMrkpCoord,
            stampSize,
            visible,
            out rawStroke,
            out rawText
        );
    }

    /// <summary>
    /// Builds the outline and the text markups for one stamp in width-relative units. For example,
    /// stampSize 1 on a 1300-point sheet gives textHeight 0.01. That makes the rect height 0.015,
    /// and a measured text width of 0.02 makes the rect width max(0.0325, 0.015) = 0.0325. Both
    /// markups share posInMrkpCoord as their centre.
    /// </summary>
    public static void CreateMarkups(vim.ColorTypeEnum color,
        string text,
        float widthPoints,
        Vector2 posInMrkpCoord,
        float stampSize,
        bool visible,
        out markup.RectMarkupData strokeData, out markup.RectMarkupData textData
    )
    {
        float textHeight = STAMP_TEXT_HEIGHT * stampSize / widthPoints;

        float textWidth = VectorDocumentProcessor.Instance.GetTextWidth(text,
            textHeight,
            VectorDocumentProcessor.TextStyle.CondensedBold);

        float rectHeight = RECT_HEIGHT_TO_TEXT_HEIGHT_FACTOR * textHeight;
        // Max keeps the width from going below the height, so an empty or narrow abbreviation
        // still gets an outline at least as wide as it is tall.
        float rectWidth = Math.Max(textWidth + textHeight * RECT_ROUNDING_TO_TEXT_FACTOR, rectHeight);
        Vector2 rectSize = new Vector2(rectWidth, rectHeight);

        // rectHeight / 2 is the same fifth constructor argument that CreateStampPrintMarkups uses
        // for non-clash stamps. When visible is false, the geometry is still computed, but the
        // opacity and stroke are none and the text is emptied.
        strokeData = new markup.RectMarkupData(markup.eRectType.RECT, posInMrkpCoord, rectSize, 0, rectHeight / 2, null)
        {
            eOpacity = visible ? FILL_OPACITY : markup.OpacityTypeEnum.None,
            eStrokeType = visible ? markup.LineTypeEnum.Type1 : markup.LineTypeEnum.None,
            strokeThickness = STROKE_THICKNESS_TO_TEXT_HEIGHT_FACTOR * textHeight,
            eStrokeColor = color,
            eFillColor = vim.ColorTypeEnum.CT_NONE
        };

        // The text box is 1.5 times the outline width and 2.5 text heights tall, centred on the
        // same point, so centred text lines up with the outline.
        Vector2 textSize =
            new Vector2(RECT_HEIGHT_TO_TEXT_HEIGHT_FACTOR * rectSize.x, 2.5f * textHeight);
        Vector2 textPosition = posInMrkpCoord;
        textPosition.y -= textHeight * MOVE_TEXT_DOWN_KOEFF;
        textData = new markup.RectMarkupData(markup.eRectType.TEXT, textPosition, textSize, 0f, 0,
            null)
        {
            eOpacity = markup.OpacityTypeEnum.None,
            eStrokeType = markup.LineTypeEnum.None,
            textAlignment = markup.TextAlignmentEnum.Center,
            textStyle = markup.TextStyleEnum.CondensedBold,
            eTextColor = color,
            text = visible ? text : "",
            textSize = textHeight,
        };
    }


    /// <summary>
    /// Repeats the CreateMarkups layout for PDF print, with the size driven by pinSize instead of
    /// stampSize. fontSize = pinSize*13/33/sheetWidth, so pinSize 33 on a 1000-point sheet gives
    /// 0.013. It then adds a status dot and, when a URL is given, an ID caption and a hyperlink
    /// area.
    /// </summary>
    public static List<VectorDocumentProcessor.MarkupData> CreateStampPrintMarkups(PrintIssueToPdfParams printIssueParams,
        vim.ColorTypeEnum color,
        string abbrText,
        bool isClash)
    {
        List<VectorDocumentProcessor.MarkupData> renderData = new();

        Vector2 issuePosition = printIssueParams.inputPos;
        Vector2 sheetSize = printIssueParams.sheetSize;
        float overallWidthPoints = sheetSize.x;

        // centrify for text renderer calcs
        Vector2 issuePosCentrified = issuePosition;
        // Scales y by height/width so both axes are in sheet-width units like fontSize, e.g. on a
        // 1000x500 sheet an input y of 0.4 becomes 0.2.
        issuePosCentrified.y *= sheetSize.y / sheetSize.x;

        int issuePinSize = printIssueParams.pinSize;
        float fontSize = issuePinSize * (13.0f / 33.0f) / overallWidthPoints;

        float textWidth =
            VectorDocumentProcessor.Instance.GetTextWidth(abbrText, fontSize,
                VectorDocumentProcessor.TextStyle.CondensedBold);

        const float textHeightFactor = 1.5f;
        float textHeight = textHeightFactor * fontSize;
        // The padding here is fontSize*1.25*1.5 = 1.875 font sizes, where CreateMarkups pads by
        // 1.25 text heights.
        float rectWidth = Math.Max(textWidth + fontSize * 1.25f * textHeightFactor, textHeight);
        Vector2 rectSize = new Vector2(rectWidth, textHeight);

        const float widthFactor = 1f / 8f;
        float strokeThickness = widthFactor * fontSize;

        // Clash stamps pass 0 as the fifth constructor argument, and other stamps pass half the
        // rect height.
        float strokeDownShift = isClash ? 0f : textHeight / 2;
        // draw rounded rect
        markup.RectMarkupData markupRect = (new markup.RectMarkupData(markup.eRectType.RECT,
            issuePosCentrified, rectSize, 0, strokeDownShift,
            null)
        {
            eOpacity = markup.OpacityTypeEnum.Opacity80,
            eStrokeType = markup.LineTypeEnum.Type1,
            strokeThickness = strokeThickness,
            eStrokeColor = color,
            eFillColor = vim.ColorTypeEnum.CT_NONE
        });

        // draw text
        Vector2 textSize2 =
            new Vector2(textHeightFactor * rectSize.x, 2.5f * fontSize);

        Vector2 textPosition = issuePosCentrified;

        const float rectToTextRatio = 1.25f;
        // Moves the text right by 0.3125 font sizes (1.25*0.25). The status ellipse sits near the
        // outline's left end.
        textPosition.x += fontSize * rectToTextRatio * 0.25f;
        textPosition.y -= fontSize * MOVE_TEXT_DOWN_KOEFF;

        markup.RectMarkupData rawText = new markup.RectMarkupData(markup.eRectType.TEXT, textPosition, textSize2, 0f, 0,
            null)
        {
            eOpacity = markup.OpacityTypeEnum.None,
            eStrokeType = markup.LineTypeEnum.None,
            textAlignment = markup.TextAlignmentEnum.Center,
            textStyle = markup.TextStyleEnum.CondensedBold,
            eTextColor = color,
            text = abbrText,
            textSize = fontSize,
        };
        // The outline is added before the text and the status dot, so the render list keeps that
        // order.
        renderData.AddRange(markupRect.GetRenderData());
        renderData.AddRange(rawText.GetRenderData());

        Color statusColor = printIssueParams.statusColor;
        // The ellipse receives half the font size on each axis as its size argument.
        Vector2 radius = new Vector2(fontSize, fontSize) / 2;
        Vector2 statusEllipsePos = issuePosCentrified;
        // Places the dot at the outline's left edge plus 0.75 font sizes, e.g. centre x 0.5,
        // rectWidth 0.05, fontSize 0.013 gives 0.5 - 0.025 + 0.00975 = 0.48475.
        statusEllipsePos.x = statusEllipsePos.x - rectWidth / 2 + fontSize * 0.75f;

        var markupWithCustomColor = new markup.RectWithCustomColorData(markup.eRectType.ELLIPSE,
            statusEllipsePos,
            radius,
            0,
            statusColor)
        {
            eOpacity = markup.OpacityTypeEnum.Opacity80,
            eStrokeType = markup.LineTypeEnum.None
        };

        renderData.AddRange(markupWithCustomColor.GetRenderData());

        // Only null skips this block. An empty urlString still adds a hyperlink.
        if (printIssueParams.urlString != null)
        {
            // Offset text from pin vertical center
            Vector2 textOffset = new (issuePosCentrified.x,
                issuePosCentrified.y + rectSize.y / 2 * 1.2f);
            
            float idTextHeightPoints = issuePinSize * ID_LABEL_TEXT_HEIGHT_SCALE / sheetSize.x;
            var idCaption = GetIdCaption(printIssueParams.idText, textOffset, idTextHeightPoints);
            if (idCaption != null)
                renderData.AddRange(idCaption.GetRenderData());

            // area for hyperlinkShape relative to sheet plan size 
            Vector2 hyperlinkAreaSize = rectSize * overallWidthPoints;
            // Uses the original inputPos scaled per axis, not the centrified position, then
            // subtracts half the size so the Rect starts at its minimum corner.
            Vector2 hyperlinkAreaPosition = issuePosition * sheetSize - hyperlinkAreaSize / 2;
            var hyperlinkShape = MarkupHelper.GetHyperlinkVector(new Rect(hyperlinkAreaPosition, hyperlinkAreaSize),
                printIssueParams.urlString);

            renderData.Add(hyperlinkShape);
        }

        return renderData;
    }

    /// <summary>
    /// Returns null for a null or empty ID. Otherwise it measures the text and makes the box 10%
    /// larger on both axes. It centres the box half a box height beyond topPos, so one edge of the
    /// box meets topPos. The text is yellow at 50% opacity.
    /// </summary>
    private static markup.RectMarkupData GetIdCaption(string idText, Vector2 topPos, float textHeight)
    {
        if (string.IsNullOrEmpty(idText))
            return null;

        float textWidth = VectorDocumentProcessor.Instance.GetTextWidth(idText,
            textHeight, VectorDocumentProcessor.TextStyle.CondensedBold);

        const float textToRectScale = 1.1f;
        Vector2 textRectSize = new Vector2(textToRectScale * textWidth, textToRectScale * textHeight);
        Vector2 textRectPos = topPos + new Vector2(0, textRectSize.y * 0.5f);

        return new markup.RectMarkupData(markup.eRectType.TEXT, textRectPos, textRectSize, 0f, 0, null)
        {
            eOpacity = markup.OpacityTypeEnum.Opacity50,
            eFillColor = vim.ColorTypeEnum.CT_NONE,
            eStrokeType = markup.LineTypeEnum.None,
            textAlignment = markup.TextAlignmentEnum.Center,
            textStyle = markup.TextStyleEnum.CondensedBold,
            eTextColor = vim.ColorTypeEnum.Yellow,
            text = idText,
            textSize = textHeight,
            margins = 0f
        };
    }

    /// <summary>
    /// An iterator, so nothing is measured until it is enumerated, and an empty caption yields
    /// nothing. The caption's centre and size are width-relative, so both axes are multiplied by
    /// the sheet width to get the hyperlink rectangle. The caption's render data comes first and
    /// the hyperlink last.
    /// </summary>
    public static IEnumerable<VectorDocumentProcessor.MarkupData> CreateTextWithHyperlink(string caption, string url,
        Vector2 position, float textHeight, Vector2 sheetSize)
    {
        if (string.IsNullOrEmpty(caption))
            yield break;

        var markup = GetIdCaption(caption, position, textHeight);
        Vector2 hyperlinkAreaSize = markup.size * sheetSize.x;
        Vector2 hyperlinkAreaPosition = (markup.position - markup.size / 2) * sheetSize.x;
        var hyperlinkShape = MarkupHelper.GetHyperlinkVector(new Rect(hyperlinkAreaPosition, hyperlinkAreaSize), url);

        foreach (var textData in markup.GetRenderData())
            yield return textData;

        yield return hyperlinkShape;
    }

    /// <summary>
    /// Draws a pin shape plus an inner icon in sheet points, with rawPosition = inputPos *
    /// sheetSize. Clash pins are centred on the point on both axes and use the clash icon. Other
    /// pins are centred only on x and use the 2D or 3D icon. A hyperlink and ID caption follow when
    /// urlString is not null.
    /// </summary>
    public static List<VectorDocumentProcessor.MarkupData> CreateRegularPrintMarkups(PrintIssueToPdfParams printIssueParams,
        bool isClash,
        bool is3D)
    {
        List<VectorDocumentProcessor.MarkupData> renderData = new();

        Vector2 sheetSize = printIssueParams.sheetSize;
        Vector2 issuePosition = printIssueParams.inputPos;
        
        Color statusColor = printIssueParams.statusColor;

        Vector2 pinSize;
        float scale;
        Vector2 rawPosition = issuePosition * sheetSize;

        VectorDocumentProcessor.MarkupData pin;
        VectorDocumentProcessor.MarkupData innerIcon;

        Rect hyperlinkArea;
        
        float aspectRatio = sheetSize.x / sheetSize.y;

        if (isClash)
        {
            var pinShape = VectorDocumentProcessor.Instance.ClashBackgroundShape;
            pinSize = new Vector2(pinShape.Desc.width, pinShape.Desc.height);
            // FitToSquare resizes the shape's native size to pinSize and reports the factor in
            // scale. The inner icon reuses that factor so the icon and the background stay in
            // proportion.
            pinSize = TypeHelperShared.FitToSquare(pinSize, printIssueParams.pinSize, out scale);

            Vector2 pinPosition = rawPosition - pinSize / 2;
            
            pin = MarkupHelper.GetArbitraryShapeVector(
                pinShape, 
                pinPosition, 
                scale, 
                true, 
                markup.OpacityTypeEnum.Opacity80, 
                statusColor, 
                out hyperlinkArea);
            
            var iconShape = VectorDocumentProcessor.Instance.ClashShape;
            Vector2 iconSize = new Vector2(iconShape.Desc.width, iconShape.Desc.height) * scale;

            Vector2 iconPosition = rawPosition - iconSize / 2;
            
            innerIcon = MarkupHelper.GetArbitraryShapeVector(
                iconShape,
                iconPosition,
                scale,
                false,
                markup.OpacityTypeEnum.Opacity80,
                ColorsDef.ConvertToColor(vim.ColorTypeEnum.CT_NONE),
                out Rect _);
        
            renderData.Add(pin);
            renderData.Add(innerIcon);
        
            if (printIssueParams.urlString != null)
                AddHyperlink(renderData, ref printIssueParams, hyperlinkArea, pinSize.y / 2, aspectRatio);
            
            return renderData;
        }

        var pinBackgroundShape = VectorDocumentProcessor.Instance.PinBackgroundShape;
        Vector2 pinBackgroundSize = new Vector2(pinBackgroundShape.Desc.width, pinBackgroundShape.Desc.height);
        pinSize = TypeHelperShared.FitToSquare(pinBackgroundSize, printIssueParams.pinSize, out scale);
        
        // Only x is offset, so on y the pin starts at the point and spans its full height. That is
        // why the full pinSize.y goes to AddHyperlink below.
        Vector2 offset = new Vector2(-pinSize.x / 2, 0);
        Vector2 pinPos1 = rawPosition + offset;
        pin = MarkupHelper.GetArbitraryShapeVector(
            pinBackgroundShape, 
            pinPos1, 
            scale, 
            true, 
            markup.OpacityTypeEnum.Opacity80, 
            statusColor, 
            out hyperlinkArea);

        VectorDocumentProcessor.Shape iconBackgroundShape = is3D ? VectorDocumentProcessor.Instance.Pin3dShape 
            : VectorDocumentProcessor.Instance.Pin2dShape;
        
        Vector2 iconSize2 = new Vector2(iconBackgroundShape.Desc.width, iconBackgroundShape.Desc.height) * scale;

        // Centres the icon inside the background, then moves it 2.5 scaled units on y.
        Vector2 iconPosition2 = pinPos1 + pinSize / 2 - iconSize2 / 2;
        
        const float stickTopOffset = 2.5f;
        iconPosition2.y += stickTopOffset * scale;
        
        innerIcon = MarkupHelper.GetArbitraryShapeVector(
            iconBackgroundShape,
            iconPosition2,
            scale,
            false,
            markup.OpacityTypeEnum.Opacity80,
            ColorsDef.ConvertToColor(vim.ColorTypeEnum.CT_NONE),
            out Rect _);
        
        renderData.Add(pin);
        renderData.Add(innerIcon);
        
        if (printIssueParams.urlString != null)
            AddHyperlink(renderData, ref printIssueParams, hyperlinkArea, pinSize.y, aspectRatio);
        
        return renderData;
    }

    /// <summary>
    /// Puts the ID caption at a gap of (pinHeight + 2) points, converted to width units, past the
    /// pin point on y. It then adds a hyperlink over the pin area. Dividing y by the aspect ratio
    /// gives sheet-width units, e.g. on a 1000x500 sheet with pinHeight 40 and y 0.4 the caption
    /// anchor y is 0.2 + 0.042 = 0.242.
    /// </summary>
    private static void AddHyperlink(List<VectorDocumentProcessor.MarkupData> renderData,
        ref PrintIssueToPdfParams printIssueParams,
        Rect hyperlinkArea,
        float pinHeight,
        float aspectRatio)
    {
        float gap = (pinHeight + 2) / printIssueParams.sheetSize.x;
        Vector2 textStartPosition = new Vector2(printIssueParams.inputPos.x,
            printIssueParams.inputPos.y * (1 / aspectRatio) + gap);
        
        float idTextHeight = printIssueParams.pinSize * ID_LABEL_TEXT_HEIGHT_SCALE / printIssueParams.sheetSize.x;
        var idCaption = GetIdCaption(printIssueParams.idText, textStartPosition, idTextHeight);
        if (idCaption != null)
        {
            renderData.AddRange(idCaption.GetRenderData());
        }

        // The hyperlink uses the pin background's area directly, already in sheet points, and is
        // added after the caption.
        var hyperlinkShape =
            MarkupHelper.GetHyperlinkVector(hyperlinkArea, printIssueParams.urlString);
        renderData.Add(hyperlinkShape);
    }

    /// <summary>
    /// Maps Open, InProgress, Closed and CHECKED to fixed colours. Any other status falls back to
    /// Blue, the same as Open.
    /// </summary>
    private static vim.ColorTypeEnum GetStatusEnumColor(vim.Marker.StatusEnum status)
    {
        switch (status)
        {
            case vim.Marker.StatusEnum.Open:
                return vim.ColorTypeEnum.Blue;
            case vim.Marker.StatusEnum.InProgress:
                return vim.ColorTypeEnum.Green;
            case vim.Marker.StatusEnum.Closed:
                return vim.ColorTypeEnum.Red;
            case vim.Marker.StatusEnum.CHECKED:
                return vim.ColorTypeEnum.Orange;
            default:
                return vim.ColorTypeEnum.Blue;
        }
    }

    /// <summary>
    /// Grows linearly with stamp size, e.g. stampSize 1 gives 2.5 + 6 = 8.5.
    /// </summary>
    private static float CalculateZoomForStamp(float stampSize)
    {
        const float minStampTextRectLength = 2.5f;
        const float coeffStampTextToHighlight = 6f;
        return minStampTextRectLength + coeffStampTextToHighlight * stampSize;
    }

    /// <summary>
    /// Makes the highlight 33 * (2.5 + 6*stampSize) units, or 280.5 at stampSize 1, and fits it
    /// along the axis that limits the snapshot. For a 3000x1000 sheet, 600/3000 = 0.2 &lt; 400/1000
    /// = 0.4 picks x. That gives zoom 3000/280.5 ≈ 10.7 and a documentRectInViewport of about
    /// (6417, 2139), the sheet's size in snapshot pixels.
    /// </summary>
    public static float GetZoomForScreenshot(float stampSize, Vector2 sheetExtents, out Vector2 documentRectInViewport)
    {
        float highlightSize = OLD_STROKE_RECT_SIZE * CalculateZoomForStamp(stampSize);

        float zoom;
        if (SnapshotSize.x / sheetExtents.x <
            SnapshotSize.y / sheetExtents.y)
        {
            zoom = sheetExtents.x / highlightSize;
            documentRectInViewport = SnapshotSize.x / highlightSize * sheetExtents;
        }
        else
        {
            zoom = sheetExtents.y / highlightSize;
            documentRectInViewport = SnapshotSize.y / highlightSize * sheetExtents;
        }

        return zoom;
    }

    /// <summary>
    /// Turns a normalized position into an offset from the viewport centre in snapshot pixels. x is
    /// mirrored and y is not, and a point at (0.5, 0.5) gives zero. For example, (0.6, 0.3) with
    /// (6417, 2139) gives (-641.7, -427.8) after the component-wise Scale.
    /// </summary>
    public static Vector2 GetOffsetForScreenshot(Vector2 documentRectInViewport, Vector2 stampPosition)
    {
        Vector2 offsetFromViewportCenter =
            new Vector2(0.5f - stampPosition.x, -0.5f + stampPosition.y);
        offsetFromViewportCenter.Scale(documentRectInViewport);
        return offsetFromViewportCenter;
    }

    /// <summary>
    /// Unpacks colour and abbreviation from the creation data and forwards to the private overload.
    /// </summary>
    public static VectorDocumentProcessor.SheetScreenshotParams GetScreenshotParams(SheetMarkerData sheetData,
        IStampDataForCreation stampData,
        float stampSize, bool visible, Vector2 sheetExtents)
    {
        return GetScreenshotParams(sheetData,
            stampData.colorEnum,
            stampData.ABR,
            stampSize, visible, sheetExtents);
    }

    /// <summary>
    /// Converts the marker position to markup coordinates and builds the outline and text with the
    /// sheet width as widthPoints. It then frames the snapshot around sheetData.viewCenter, not the
    /// stamp position.
    /// </summary>
    private static VectorDocumentProcessor.SheetScreenshotParams GetScreenshotParams(SheetMarkerData sheetData,
        vim.ColorTypeEnum stampColor, string stampAbr,
        float stampSize, bool visible, Vector2 sheetExtents)
    {
        Vector2 stampPosInMrkpCoords =
            MarkupHelper.ConvertIssue2MarkupPos(sheetData.markerPosSheet, sheetExtents);

        CreateMarkups(stampColor,
            stampAbr,
            sheetExtents.x,
            stampPosInMrkpCoords,
            stampSize,
            visible,
            out var rawStrokeRect, out var rawTextRect);
        var strokeRenderData = rawStrokeRect.GetRenderData();

        var textRenderData = rawTextRect.GetRenderData();

        // The pooled list goes back to the pool when the using block ends, so ToArray must copy
        // the markups inside the block.
        using (ListPool<VectorDocumentProcessor.MarkupData>.Get(out var markups))
        {
            markups.AddRange(strokeRenderData);
            markups.AddRange(textRenderData);

            float zoom = GetZoomForScreenshot(stampSize, sheetExtents, out var documentRectInViewport);
            
            Vector2 offsetFromViewportCenter =
                GetOffsetForScreenshot(documentRectInViewport, sheetData.viewCenter);

            return new VectorDocumentProcessor.SheetScreenshotParams()
            {
                Markups = markups.ToArray(),
                Offset = offsetFromViewportCenter,
                Zoom = zoom,
                ImageWidth = SnapshotSize.x,
                ImageHeight = SnapshotSize.y,
                SnapshotWidth = 231,
                SnapshotHeight = 174,
            };
        }
    }

    /// <summary>
    /// Every Change* method ends here unless its applyImmediately flag is false. The single preset
    /// is wrapped in a new list for the presets API.
    /// </summary>
    public static void ApplyPresetChanges(MarkerPreset preset)
    {
        vim.Marker.api.Presets.Change(new List<MarkerPreset>() { preset });
    }

    /// <summary>
    /// Returns null for a null preset or an absent Tags field, so "not set" stays distinct from an
    /// empty list. NotNullTags swaps that null for a new empty list.
    /// </summary>
    public static List<string> TagsOrNull(MarkerPreset preset) =>
        preset?.IsExist(vim.Marker.Field.Tags) == true
            ? preset.Tags
            : null;

    public static List<string> NotNullTags(MarkerPreset preset) =>
        TagsOrNull(preset) ?? new List<string>();

    /// <summary>
    /// Same pattern as TagsOrNull, for the Watchers field.
    /// </summary>
    public static List<string> WatchersOrNull(MarkerPreset preset) =>
        preset?.IsExist(vim.Marker.Field.Watchers) == true
            ? preset.Watchers
            : null;

    public static List<string> NotNullWatchers(MarkerPreset preset) =>
        WatchersOrNull(preset) ?? new List<string>();

    /// <summary>
    /// The same change test runs through the Change* methods. A change happens when field presence
    /// differs from whether a value was given, or when both exist and the values differ. For
    /// example, an absent field with a null colref makes no API call. A null colref removes the
    /// field.
    /// </summary>
    public static void ChangeStampColor(MarkerPreset preset, RefNullable<vim.ColorTypeEnum> colref)
    {
        vim.Marker.Field bit = vim.Marker.Field.StampColor;
        bool showChange = preset.IsExist(bit) != (colref != null);
        showChange = showChange
                     || (colref != null
                         && colref.Value != MarkupHelper.Convert2ColorEnum(preset.StampColor, vim.ColorTypeEnum.Blue));
        if (showChange)
        {
            if (colref != null)
            {
                // A disallowed colour is logged but still written.
                if (!IsAllowedAsStampColor(colref.Value))
                    Debug.LogError("not allowed stampColor: " + colref.Value.ToString());
                preset.StampColor = (int) colref.Value;
            }
            else
            {
                preset.Remove(bit);
            }

            ApplyPresetChanges(preset);
        }
    }

    /// <summary>
    /// The deadline is stored as an offset, so the preset's offset is turned back into date data
    /// and compared with IsSame. A null dateData removes the field.
    /// </summary>
    public static void ChangeStampDeadline(MarkerPreset preset, Date.DerivativeDateData dateData)
    {
        vim.Marker.Field bit = vim.Marker.Field.Deadline;
        bool showChange = preset.IsExist(bit) != (dateData != null);
        showChange = showChange
                     || (dateData != null
                         && !dateData.IsSame(Date.DateDataHelper.GetDateData(preset.DeadlineOffset)));
        if (showChange)
        {
            if (dateData != null)
            {
                preset.DeadlineOffset = Date.DateDataHelper.GetVimDateOffset(dateData);
            }
            else
            {
                preset.Remove(bit);
            }

            ApplyPresetChanges(preset);
        }
    }

    /// <summary>
    /// Status and priority follow the same presence-or-value test, comparing enums directly.
    /// </summary>
    public static void ChangeNullableStatus(MarkerPreset preset, RefNullable<vim.Marker.StatusEnum> status)
    {
        vim.Marker.Field bit = vim.Marker.Field.Status;
        bool showChange = preset.IsExist(bit) != (status != null);
        showChange = showChange || (status != null && status.Value != preset.Status);
        if (showChange)
        {
            if (status != null)
            {
                preset.Status = status.Value;
            }
            else
            {
                preset.Remove(bit);
            }

            ApplyPresetChanges(preset);
        }
    }

    public static void ChangeNullablePriority(MarkerPreset preset, RefNullable<vim.Marker.PriorityEnum> priority)
    {
        vim.Marker.Field bit = vim.Marker.Field.Priority;
        bool showChange = preset.IsExist(bit) != (priority != null);
        showChange = showChange || (priority != null && priority.Value != preset.Priority);
        if (showChange)
        {
            if (priority != null)
            {
                preset.Priority = priority.Value;
            }
            else
            {
                preset.Remove(bit);
            }

            ApplyPresetChanges(preset);
        }
    }

    /// <summary>
    /// Null and empty emails both mean clear the assignee. Equality goes through EmailsAreEqual
    /// rather than plain string comparison. With applyImmediately false, the caller must call
    /// ApplyPresetChanges itself.
    /// </summary>
    public static void ChangeNullableAssignee(MarkerPreset preset, string email, bool applyImmediately = true)
    {
        vim.Marker.Field bit = vim.Marker.Field.Assigned;
        bool showChange = preset.IsExist(bit) != !string.IsNullOrEmpty(email);
        showChange = showChange || (!string.IsNullOrEmpty(email)
                                    && !AccountController.EmailsAreEqual(email, preset.Assigned));
        if (showChange)
        {
            if (!string.IsNullOrEmpty(email))
            {
                preset.Assigned = email;
            }
            else
            {
                preset.Remove(bit);
            }

            if (applyImmediately)
                ApplyPresetChanges(preset);
        }
    }

    public static void ChangeNullableVisibility(MarkerPreset preset, RefNullable<vim.Marker.VisibilityEnum> isVisible)
    {
        vim.Marker.Field bit = vim.Marker.Field.Visibility;
        bool showChange = preset.IsExist(bit) != (isVisible != null);
        showChange = showChange || (isVisible != null && isVisible.Value != preset.Visibility);
        if (showChange)
        {
            if (isVisible != null)
            {
                preset.Visibility = isVisible.Value;
            }
            else
            {
                preset.Remove(bit);
            }

            ApplyPresetChanges(preset);
        }
    }

    /// <summary>
    /// Custom type names are compared with ordinal string equality, and an empty name clears the
    /// field.
    /// </summary>
    public static void ChangeNullableCustomType(MarkerPreset preset, string customTypeName, bool applyImmediately = true)
    {
        vim.Marker.Field bit = vim.Marker.Field.CustomType;
        bool showChange = preset.IsExist(bit) != !string.IsNullOrEmpty(customTypeName);
        showChange = showChange || (!string.IsNullOrEmpty(customTypeName) && customTypeName != preset.CustomType);
        if (showChange)
        {
            if (!string.IsNullOrEmpty(customTypeName))
            {
                preset.CustomType = customTypeName;
            }
            else
            {
                preset.Remove(bit);
            }

            if (applyImmediately)
                ApplyPresetChanges(preset);
        }
    }

    /// <summary>
    /// Normalizes the abbreviation with CheckABR first. It writes only for Node presets, only when
    /// the result is non-empty, and only when no existing stamp uses it (a null checker skips that
    /// test). Any other input logs a warning and leaves the preset unchanged. The input must not be
    /// null, since CheckABR calls Trim on it.
    /// </summary>
    public static void ChangeABR(MarkerPreset preset, string abr, IStampExistsChecker stampExistsChecker)
    {
        abr = CheckABR(abr);
        if (preset.node_role == MarkerPreset.NodeRole.Node &&
            !string.IsNullOrEmpty(abr) &&
            (stampExistsChecker == null || !stampExistsChecker.IsExistsAbreviation(abr)))
        {
            vim.Marker.Field bit = vim.Marker.Field.StampAbbr;
            bool showChange = preset.IsExist(bit) != !string.IsNullOrEmpty(abr);
            showChange = showChange || (!string.IsNullOrEmpty(abr) && abr != preset.StampAbbr);
            if (showChange)
            {
                if (!string.IsNullOrEmpty(abr))
                {
                    preset.StampAbbr = abr;
                }
                else
                {
                    preset.Remove(bit);
                }

                ApplyPresetChanges(preset);
            }
        }
        else
        {
            Debug.LogWarning("strange call to ChangeABR: " + abr);
        }
    }

    /// <summary>
    /// The title is written as given, with no trimming or length limit, and an empty title removes
    /// the field.
    /// </summary>
    public static void ChangeTitle(MarkerPreset preset, string title)
    {
        vim.Marker.Field bit = vim.Marker.Field.Title;
        bool showChange = preset.IsExist(bit) != !string.IsNullOrEmpty(title);
        showChange = showChange || (!string.IsNullOrEmpty(title) && title != preset.Title);
        if (showChange)
        {
            if (!string.IsNullOrEmpty(title))
            {
                preset.Title = title;
            }
            else
            {
                preset.Remove(bit);
            }

            ApplyPresetChanges(preset);
        }
    }

    /// <summary>
    /// Compares against NotNullWatchers, so an absent field and an empty list count as equal and
    /// make no call. A non-empty list that differs by the email comparer replaces the watchers. An
    /// empty list removes the field.
    /// </summary>
    public static void ChangeWatchers(MarkerPreset preset, List<string> list, bool applyImmediately = true)
    {
        const vim.Marker.Field bit = vim.Marker.Field.Watchers;
        if (!MarkersHelperShared.IsSameList(NotNullWatchers(preset), list, AccountController.EmailEqualityComparer))
        {
            if (list.Any())
            {
                preset.Watchers = list;
            }
            else
            {
                preset.Remove(bit);
            }

            if (applyImmediately)
                ApplyPresetChanges(preset);
        }
    }

    /// <summary>
    /// Tags compare with the default comparer, so "Wall" and "wall" are different, unlike the email
    /// comparison for watchers.
    /// </summary>
    public static void ChangeTags(MarkerPreset preset, List<string> list, bool applyImmediately = true)
    {
        const vim.Marker.Field bit = vim.Marker.Field.Tags;
        if (!MarkersHelperShared.IsSameList(NotNullTags(preset), list, EqualityComparer<string>.Default))
        {
            if (list.Any())
            {
                preset.Tags = list;
            }
            else
            {
                preset.Remove(bit);
            }

            if (applyImmediately)
                ApplyPresetChanges(preset);
        }
    }

    /// <summary>
    /// When neither preset sets a colour, -1 goes to Convert2ColorEnum with Blue as its fallback.
    /// </summary>
    public static vim.ColorTypeEnum GetColorOrDefault(MarkerPreset mainPreset, MarkerPreset parentPreset)
    {
        var color = GetColor(mainPreset, parentPreset);
        return color?.Value ?? MarkupHelper.Convert2ColorEnum(-1, vim.ColorTypeEnum.Blue);
    }

    public static RefNullable<vim.ColorTypeEnum> GetColor(MarkerPreset mainPreset, MarkerPreset parentPreset)
    {
        return GetColor(mainPreset, parentPreset, out bool _);
    }

    /// <summary>
    /// Resolves the raw integer colour with main-over-parent precedence, then converts it with the
    /// Blue fallback. isInherited is true only when the parent alone supplies it.
    /// </summary>
    public static RefNullable<vim.ColorTypeEnum> GetColor(MarkerPreset mainPreset, MarkerPreset parentPreset,
        out bool isInherited)
    {
        RefNullable<vim.ColorTypeEnum> totalValueStamp;

        GetTotalStructSingleValue<int>(
            bit: vim.Marker.Field.StampColor,
            getter: (p) => p.StampColor,
            mainPreset: mainPreset,
            parentPreset: parentPreset,
            totalValue: out var totalValuePreset,
            IsInherited: out isInherited);
        if (totalValuePreset != null)
        {
            totalValueStamp = new RefNullable<vim.ColorTypeEnum>(MarkupHelper.Convert2ColorEnum(totalValuePreset.Value,
                vim.ColorTypeEnum.Blue));
        }
        else
        {
            totalValueStamp = null;
        }

        return totalValueStamp;
    }

    public static string GetCustomTypeName(MarkerPreset mainPreset, MarkerPreset parentPreset, out bool isInherited)
    {
        GetTotalClassSingleValue<string>(
            bit: vim.Marker.Field.CustomType,
            getter: p => p.CustomType,
            mainPreset: mainPreset,
            parentPreset: parentPreset,
            totalValue: out var totalValuePreset,
            IsInherited: out isInherited);

        return totalValuePreset;
    }

    /// <summary>
    /// Wrapping the struct in RefNullable lets the class-constrained resolver use null to mean
    /// "field not set".
    /// </summary>
    public static RefNullable<T> GetTotalStructSingleValue<T>(vim.Marker.Field bit,
        Func<MarkerPreset, T> getter,
        MarkerPreset mainPreset,
        MarkerPreset parentPreset) where T : struct
    {
        GetTotalClassSingleValue<RefNullable<T>>(
            bit: bit,
            getter: preset => new RefNullable<T>(getter(preset)),
            mainPreset: mainPreset,
            parentPreset: parentPreset,
            totalValue: out var totalValuePreset,
            IsInherited: out _);
        return totalValuePreset;
    }

    public static T GetTotalClassSingleValue<T>(vim.Marker.Field bit,
        Func<MarkerPreset, T> getter,
        MarkerPreset mainPreset,
        MarkerPreset parentPreset) where T : class
    {
        GetTotalClassSingleValue<T>(
            bit,
            getter,
            mainPreset,
            parentPreset,
            out T totalValuePreset,
            out _);
        return totalValuePreset;
    }

    public static void GetTotalStructSingleValue<T>(vim.Marker.Field bit,
        Func<MarkerPreset, T> getter,
        MarkerPreset mainPreset,
        MarkerPreset parentPreset,
        out RefNullable<T> totalValue,
        out bool IsInherited) where T : struct
    {
        GetTotalClassSingleValue<RefNullable<T>>(
            bit: bit,
            getter: (preset) => new RefNullable<T>(getter(preset)),
            mainPreset: mainPreset,
            parentPreset: parentPreset,
            totalValue: out totalValue,
            IsInherited: out IsInherited);
    }

    /// <summary>
    /// A value is read only when the preset is non-null and has the field. A getter that returns
    /// null for a present field also falls through to the parent.
    /// </summary>
    public static void GetTotalClassSingleValue<T>(vim.Marker.Field bit,
        Func<MarkerPreset, T> getter,
        MarkerPreset mainPreset,
        MarkerPreset parentPreset,
        out T totalValue,
        out bool IsInherited) where T : class
    {
        T mainValue = null;
        if (mainPreset != null && mainPreset.IsExist(bit))
        {
            mainValue = getter(mainPreset);
        }

        T parentValue = null;
        if (parentPreset != null && parentPreset.IsExist(bit))
        {
            parentValue = getter(parentPreset);
        }

        GetTotalClassSingleValue<T>(mainValue, parentValue, out totalValue, out IsInherited);
    }

    /// <summary>
    /// The main value wins when it is non-null. Otherwise the parent value is used and IsInherited
    /// is set. With neither, totalValue is null and IsInherited is false. The parameter named
    /// parentPreset holds the parent's value.
    /// </summary>
    public static void GetTotalClassSingleValue<T>(T mainValue, T parentPreset,
        out T totalValue,
        out bool IsInherited) where T : class
    {
        IsInherited = false;
        if (mainValue != null)
        {
            totalValue = mainValue; // has value
        }
        else if (parentPreset != null)
        {
            IsInherited = true;
            totalValue = parentPreset;
        }
        else
        {
            totalValue = null;
        }
    }

    public static List<string> GetTotalListMergeValue(vim.Marker.Field bit,
        Func<MarkerPreset, List<string>> getter,
        MarkerPreset mainPreset,
        MarkerPreset parentPreset,
        IEqualityComparer<string> equalityComparer = null)
    {
        // Merges main and parent values with duplicates removed using the given comparer (the default
        // string comparer without one). The result order follows HashSet enumeration, not the input order.
        var hashSet = new HashSet<string>(equalityComparer);

        List<string> mainValue = null;
        if (mainPreset != null && mainPreset.IsExist(bit))
        {
            mainValue = getter(mainPreset);
        }

        List<string> parentValue = null;
        if (parentPreset != null && parentPreset.IsExist(bit))
        {
            parentValue = getter(parentPreset);
        }

        // Main values are added first, and HashSet.Add keeps existing entries, so a main string
        // wins over a parent string the comparer treats as equal.
        if (mainValue != null)
        {
            foreach (var one in mainValue)
                hashSet.Add(one);
        }

        if (parentValue != null)
        {
            foreach (var one in parentValue)
                hashSet.Add(one);
        }

        return hashSet.ToList();
    }

    /// <summary>
    /// Trims path, file-name, colon, slash and space characters from both ends only, uppercases,
    /// then cuts to four letters. For example, " ab cd " becomes "AB CD" and then "AB C", keeping
    /// the inner space.
    /// </summary>
    public static string CheckABR(string abr)
    {
        abr = abr.Trim(GetInvalidABRChars());
        abr = abr.ToUpper();
        if (abr.Length > MAX_LETTERS_IN_STAMP)
            abr = abr.Substring(0, MAX_LETTERS_IN_STAMP);
        return abr;
    }

    private static char[] GetInvalidABRChars()
    {
        var invalidChars = new string(Path.GetInvalidPathChars()) + new string(Path.GetInvalidFileNameChars()) + ":\\/ ";
        return invalidChars.ToCharArray();
    }

    /// <summary>
    /// Splits the presets by role, and presets with any other role are left out of the result. It
    /// gives every stamp and category a new GUID in place and repoints each stamp at its category's
    /// new GUID. Stamps whose old parent matches no category in the input move to the top level.
    /// </summary>
    public static (List<MarkerPreset> Categories, List<MarkerPreset> Stamps)
        AssignNewGuidsForCategoriesAndStamps(IEnumerable<MarkerPreset> presets)
    {
        List<MarkerPreset> stamps = presets.Where(x => x.Role == MarkerPreset.NodeRole.Node).ToList();
        List<MarkerPreset> categories = presets.Where(x => x.Role == MarkerPreset.NodeRole.CATEGORY).ToList();
        // Keyed by each stamp's old ParentGUID, read before the categories get new GUIDs.
        var newParentToChild = new Dictionary<Guid, List<MarkerPreset>>(stamps.Count);

        foreach (var stamp in stamps)
        {
            if (!newParentToChild.ContainsKey(stamp.ParentGUID))
                newParentToChild[stamp.ParentGUID] = new List<MarkerPreset>();

            stamp.AssignNewGuid();
            newParentToChild[stamp.ParentGUID].Add(stamp);
        }

        // Holds the old GUID of every category in the input, whether or not any stamp points to
        // it.
        var categoriesWithStamps = new HashSet<Guid>(categories.Count);
        foreach (var category in categories)
        {
            var oldCategoryGuid = category.GUID;
            categoriesWithStamps.Add(oldCategoryGuid);
            
            category.AssignNewGuid();
            // Categories with no stamps have no entry, hence the ContainsKey check.
            if (newParentToChild.ContainsKey(oldCategoryGuid))
                newParentToChild[oldCategoryGuid].ForEach(x => x.ParentGUID = category.GUID);
        }

        // stamps without assigned categories should be on top level
        foreach (var keyValuePair in newParentToChild)
        {
            var isContainStamp = categoriesWithStamps.Contains(keyValuePair.Key);
            if (isContainStamp)
                continue;
            
            // Both the Guid property and the parent_guid string are cleared so these stamps end up
            // at the top level.
            keyValuePair.Value.ForEach(x =>
            {
                x.ParentGUID = Guid.Empty;
                x.parent_guid = string.Empty;
            });
        }

        return (categories, stamps);
    }

    /// <summary>
    /// Maps each missing-field type to user-facing text. An unknown type logs an error and returns
    /// the enum name, so callers always get a non-null string.
    /// </summary>
    public static string GetLocalizationString(this StampBrokenHelper.MissingType type)
    {
        switch (type)
        {
            case StampBrokenHelper.MissingType.Assignee:
                return UserText.Assignee;
            case StampBrokenHelper.MissingType.Watchers:
                return UserText.Watchers;
            case StampBrokenHelper.MissingType.Tags:
                return UserText.Tag;
            case StampBrokenHelper.MissingType.CustomType:
                return "IssueTracker.IssueType".LocalizeString();
            default:
                var input = type.ToString();
                Debug.LogError($"Unknown localization for StampBrokenData.MissingType.{input}");
                return input;
        }
    }
}
