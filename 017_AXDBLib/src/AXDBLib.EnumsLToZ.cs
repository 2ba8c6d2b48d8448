/*
 * Declares integer enumerations for a COM-facing drawing library, each given a fixed GUID through
 * GuidAttribute so the type keeps the same identity in COM type information. The enums carry no
 * behavior; members travel as plain integers, so their numeric values, not their names or source
 * order, are what callers and stored data depend on. Some are simple ordinals, some use separate
 * powers of two that can be ORed, and a few have negative members, gaps or duplicate values. None
 * carries the Flags attribute, so ToString prints an unnamed combined value as a number.
 */
using System.Runtime.InteropServices;

namespace AXDBLib
{


    /// <summary>
    /// The values line up with two bits: bit 0 separates spline from line and bit 1 adds the arrow,
    /// so acSplineWithArrow (3) is acSplineNoArrow (1) plus 2.
    /// </summary>
    [Guid("13FC3D69-93B9-4929-9DA6-9E18430DAE44")]
    public enum AcLeaderType
    {
        acLineNoArrow = 0,
        acSplineNoArrow = 1,
        acLineWithArrow = 2,
        acSplineWithArrow = 3
    }

    /// <summary>
    /// No member is 0, so default(AcLineSpacingStyle) or a zero-initialized field matches no named
    /// member and Enum.IsDefined returns false for it; AcOleType and AcWindowState below share this
    /// trait.
    /// </summary>
    [Guid("6A85EF8E-D8BE-44F2-BAD3-BC9F2CA8D408")]
    public enum AcLineSpacingStyle
    {
        acLineSpacingStyleAtLeast = 1,
        acLineSpacingStyleExactly = 2
    }

    [Guid("37F15BD4-5D64-4CC7-AF92-0D987EEDAB91")]
    public enum AcLoadPalette
    {
        acPaletteByDrawing = 0,
        acPaletteBySession = 1
    }

    [Guid("8D0CC5FF-9A78-4142-97B7-22ACE26F8A32")]
    public enum AcLoftedSurfaceNormalType
    {
        acRuled = 0,
        acSmooth = 1,
        acFirstNormal = 2,
        acLastNormal = 3,
        acEndsNormal = 4,
        acAllNormal = 5,
        acUseDraftAngles = 6
    }

    /// <summary>
    /// Apart from acHatchLoopTypeDefault (0), each member is its own bit, so kinds can be combined
    /// with | (external and polyline give 1 | 2 = 3) and should then be tested with a mask rather
    /// than ==.
    /// </summary>
    [Guid("E46B8A1B-18EE-4A3B-99B3-889367C814AB")]
    public enum AcLoopType
    {
        acHatchLoopTypeDefault = 0,
        acHatchLoopTypeExternal = 1,
        acHatchLoopTypePolyline = 2,
        acHatchLoopTypeDerived = 4,
        acHatchLoopTypeTextbox = 8
    }

    [Guid("60AE8A21-9CE1-4E84-9156-874C2DCDA9B2")]
    public enum AcMLeaderContentType
    {
        acNoneContent = 0,
        acBlockContent = 1,
        acMTextContent = 2
    }

    /// <summary>
    /// acInVisibleLeader is listed last but has value 0, so it is what default(AcMLeaderType)
    /// yields; source order does not set the numbers.
    /// </summary>
    [Guid("8F27D6DA-407B-415B-85D1-5D86C757488C")]
    public enum AcMLeaderType
    {
        acStraightLeader = 1,
        acSplineLeader = 2,
        acInVisibleLeader = 0
    }

    [Guid("F2287F34-B515-49B8-A7BB-62F71B41D987")]
    public enum AcMLineJustification
    {
        acTop = 0,
        acZero = 1,
        acBottom = 2
    }

    [Guid("67C60E02-2F1C-4304-8181-E952137D7123")]
    public enum AcMeasurementUnits
    {
        acEnglish = 0,
        acMetric = 1
    }

    [Guid("538639DA-55D7-423F-854E-051CFCC0615F")]
    public enum AcMenuFileType
    {
        acMenuFileCompiled = 0,
        acMenuFileSource = 1
    }

    [Guid("4E047C5D-20A0-419D-82FA-A4D06A6256B3")]
    public enum AcMenuGroupType
    {
        acBaseMenuGroup = 0,
        acPartialMenuGroup = 1
    }

    [Guid("0F236751-0DD3-4027-AF05-21EC0BFCE517")]
    public enum AcMenuItemType
    {
        acMenuItem = 0,
        acMenuSeparator = 1,
        acMenuSubMenu = 2
    }

    /// <summary>
    /// After the zero member each option is a separate bit, so options can be ORed, e.g.
    /// acMergeCellStyleCopyDuplicates | acMergeCellStyleIgnoreNewStyles = 9.
    /// </summary>
    [Guid("0BEF3949-D7AC-4353-842E-7707C9BB8FA1")]
    public enum AcMergeCellStyleOption
    {
        acMergeCellStyleNone = 0,
        acMergeCellStyleCopyDuplicates = 1,
        acMergeCellStyleOverwriteDuplicates = 2,
        acMergeCellStyleConvertDuplicatesToOverrides = 4,
        acMergeCellStyleIgnoreNewStyles = 8
    }

    [Guid("792EE5D5-CC72-4097-9F5E-E3FD79A73C27")]
    public enum AcMeshCreaseType
    {
        acNoneCrease = 0,
        acAlwaysCrease = 1,
        acCreaseByLevel = 2
    }

    [Guid("BD6520B5-8201-4B9B-9F4D-72BE8D422E97")]
    public enum AcOlePlotQuality
    {
        acOPQMonochrome = 0,
        acOPQLowGraphics = 1,
        acOPQHighGraphics = 2
    }

    [Guid("468BE32B-B30A-4612-B21D-4A5C3FD5B431")]
    public enum AcOleQuality
    {
        acOQLineArt = 0,
        acOQText = 1,
        acOQGraphics = 2,
        acOQPhoto = 3,
        acOQHighPhoto = 4
    }

    [Guid("E468540A-C5E9-4699-8883-4B73EA037040")]
    public enum AcOleType
    {
        acOTLink = 1,
        acOTEmbedded = 2,
        acOTStatic = 3
    }

    [Guid("088DB5F2-E11D-46CA-AAB4-A81DC59621DE")]
    public enum AcOnOff
    {
        acOff = 0,
        acOn = 1
    }

    /// <summary>
    /// The two non-zero options use bits 1 and 2, so the value 3 carries both.
    /// </summary>
    [Guid("EF5E75A8-6313-42F8-A13E-B0943CAFD06C")]
    public enum AcParseOption
    {
        acParseOptionNone = 0,
        acSetDefaultFormat = 1,
        acPreserveMtextFormat = 2
    }

    [Guid("43947346-D87F-455E-953B-64D1E28B89DE")]
    public enum AcPatternType
    {
        acHatchPatternTypeUserDefined = 0,
        acHatchPatternTypePreDefined = 1,
        acHatchPatternTypeCustomDefined = 2
    }

    [Guid("6FFABE13-FFA2-4A2A-B38C-DE76E4F03D08")]
    public enum AcPlotOrientation
    {
        acPlotOrientationPortrait = 0,
        acPlotOrientationLandscape = 1
    }

    [Guid("D0550A39-6C31-47EF-BEA7-E967F78B5F75")]
    public enum AcPlotPaperUnits
    {
        acInches = 0,
        acMillimeters = 1,
        acPixels = 2
    }

    [Guid("E57D5CB5-2494-4154-855F-CCD2C3C9C496")]
    public enum AcPlotPolicy
    {
        acPolicyNamed = 0,
        acPolicyLegacy = 1
    }

    [Guid("1365E92E-F800-4850-A5AA-E2AD695EC0B4")]
    public enum AcPlotPolicyForLegacyDwgs
    {
        acPolicyLegacyDefault = 0,
        acPolicyLegacyQuery = 1,
        acPolicyLegacyLegacy = 2
    }

    [Guid("3B91929B-508C-408D-95FB-CDC4E3F7FBD1")]
    public enum AcPlotPolicyForNewDwgs
    {
        acPolicyNewDefault = 0,
        acPolicyNewLegacy = 1
    }

    /// <summary>
    /// Each value is the angle divided by 90, e.g. ac270degrees = 270 / 90 = 3; AcRotationAngle
    /// below follows the same mapping with an extra -1 member.
    /// </summary>
    [Guid("85EA8C81-0419-45F8-BBE5-262DB9A56749")]
    public enum AcPlotRotation
    {
        ac0degrees = 0,
        ac90degrees = 1,
        ac180degrees = 2,
        ac270degrees = 3
    }

    [Guid("2AFB0A19-719B-4D90-9B8D-AB75DD847D41")]
    public enum AcPlotType
    {
        acDisplay = 0,
        acExtents = 1,
        acLimits = 2,
        acView = 3,
        acWindow = 4,
        acLayout = 5
    }

    [Guid("7274DCE1-A03B-4A9B-A710-2E172EADB150")]
    public enum AcPointCloudColorType
    {
        acTrueColor = 0,
        acByColor = 1
    }

    [Guid("CBC7DFE1-1D9B-4F6C-9617-4EA8185CED77")]
    public enum AcPointCloudExStylizationType
    {
        acRGB = 0,
        acObject = 1,
        acNormals = 2,
        acIntensities = 3,
        acElevation = 4,
        acClassification = 5
    }

    [Guid("397EF7BE-4C25-43BB-81A0-D09BDC3BBE12")]
    public enum AcPointCloudIntensityStyle
    {
        acIntensityGrayscale = 0,
        acIntensityRainbow = 1,
        acIntensityRed = 2,
        acIntensityGreen = 3,
        acIntensityBlue = 4,
        /// <summary>
        /// acIntensityEditableFlag continues the 0-to-5 sequence instead of taking a bit of its
        /// own, so ORing it with another style gives a different or unnamed value: 5 | 1 is still
        /// 5, and 5 | 2 is 7.
        /// </summary>
        acIntensityEditableFlag = 5
    }

    [Guid("AC418220-A255-4F84-924B-BFA48DE523E4")]
    public enum AcPointCloudStylizationType
    {
        acScanColor = 0,
        acObjectColor = 1,
        acNormal = 2,
        acIntensity = 3
    }

    [Guid("30B08604-04EE-4975-A0BB-4FC1EC67FC77")]
    public enum AcPolylineType
    {
        acSimplePoly = 0,
        acFitCurvePoly = 1,
        acQuadSplinePoly = 2,
        acCubicSplinePoly = 3
    }

    /// <summary>
    /// The values skip 1 to 4 and 7, so mesh types cannot be walked by counting upward from 0; use
    /// the named members or Enum.GetValues.
    /// </summary>
    [Guid("4F43B0AB-10D0-490F-AC4E-1A803F5C7B0A")]
    public enum AcPolymeshType
    {
        acSimpleMesh = 0,
        acQuadSurfaceMesh = 5,
        acCubicSurfaceMesh = 6,
        acBezierSurfaceMesh = 8
    }

    [Guid("8A2DCFE2-6220-4EF7-B32F-B1C58E1D2C11")]
    public enum AcPredefBlockType
    {
        acBlockImperial = 0,
        acBlockSlot = 1,
        acBlockCircle = 2,
        acBlockBox = 3,
        acBlockHexagon = 4,
        acBlockTriangle = 5,
        acBlockUserDefined = 6
    }

    [Guid("1B778BFE-EE1B-47C6-BA56-70666B27A274")]
    public enum AcPreviewMode
    {
        acPartialPreview = 0,
        acFullPreview = 1
    }

    [Guid("CD3D2530-A5A5-4D28-80C4-70FA18D5C8B9")]
    public enum AcPrinterSpoolAlert
    {
        acPrinterAlwaysAlert = 0,
        acPrinterAlertOnce = 1,
        acPrinterNeverAlertLogOnce = 2,
        acPrinterNeverAlert = 3
    }

    [Guid("CA7B4242-A335-4E3A-82B8-725B5CCD38DD")]
    public enum AcProxyImage
    {
        acProxyNotShow = 0,
        acProxyShow = 1,
        acProxyBoundingBox = 2
    }

    [Guid("F561F3CC-0EA8-4BCE-A46F-78375DDFA855")]
    public enum AcRegenType
    {
        acActiveViewport = 0,
        acAllViewports = 1
    }

    /// <summary>
    /// acDegreesUnknown is -1, outside the 0-to-3 range where value × 90 gives the angle, so code
    /// multiplying by 90 must handle it first or it gets -90.
    /// </summary>
    [Guid("818FD39E-100B-4F8D-A36F-B0DF4124CD82")]
    public enum AcRotationAngle
    {
        acDegreesUnknown = -1,
        acDegrees000 = 0,
        acDegrees090 = 1,
        acDegrees180 = 2,
        acDegrees270 = 3
    }

    /// <summary>
    /// The non-zero members are bits 1, 2 and 4, so a combined value such as title and header rows
    /// is 2 | 4 = 6; acUnknownRow (0) matches no bit under a mask test.
    /// </summary>
    [Guid("55B27437-0732-474F-A10B-420AE626DB30")]
    public enum AcRowType
    {
        acUnknownRow = 0,
        acDataRow = 1,
        acTitleRow = 2,
        acHeaderRow = 4
    }

    /// <summary>
    /// Several names share a value: each acR15_ member equals its ac2000_ counterpart (12, 13, 14)
    /// and each acR18_ member its ac2004_ counterpart (24, 25, 26). A switch cannot list both names
    /// of such a pair as case labels, and Enum.GetName or ToString on the value may give either
    /// name. Elsewhere each named release uses consecutive dwg, dxf and template values, e.g. 48,
    /// 49, 50.
    /// </summary>
    [Guid("77B20BBE-2686-4DC8-A014-B031709E8172")]
    public enum AcSaveAsType
    {
        /// <summary>
        /// acUnknown is -1, so no release value overlaps it.
        /// </summary>
        acUnknown = -1,
        acR12_dxf = 1,
        acR13_dwg = 4,
        acR13_dxf = 5,
        acR14_dwg = 8,
        acR14_dxf = 9,
        ac2000_dwg = 12,
        ac2000_dxf = 13,
        ac2000_Template = 14,
        ac2004_dwg = 24,
        ac2004_dxf = 25,
        ac2004_Template = 26,
        ac2007_dwg = 36,
        ac2007_dxf = 37,
        ac2007_Template = 38,
        ac2010_dwg = 48,
        ac2010_dxf = 49,
        ac2010_Template = 50,
        ac2013_dwg = 60,
        ac2013_dxf = 61,
        ac2013_Template = 62,
        ac2018_dwg = 64,
        ac2018_dxf = 65,
        ac2018_Template = 66,
        /// <summary>
        /// acNative has the same value, 64, as ac2018_dwg, so a comparison with acNative is also
        /// true for ac2018_dwg.
        /// </summary>
        acNative = 64,
        acR15_dwg = 12,
        acR15_dxf = 13,
        acR15_Template = 14,
        acR18_dwg = 24,
        acR18_dxf = 25,
        acR18_Template = 26
    }

    /// <summary>
    /// The Source members use bits 1 and 2 and the Destination members bits 16, 32 and 64, so one
    /// of each can be ORed without overlap, e.g. 2 | 64 = 66, which ToString prints as "66".
    /// </summary>
    [Guid("5D33188E-3465-47EF-9BE0-68D69FE907B8")]
    public enum AcSectionGeneration
    {
        acSectionGenerationSourceAllObjects = 1,
        acSectionGenerationSourceSelectedObjects = 2,
        acSectionGenerationDestinationNewBlock = 16,
        acSectionGenerationDestinationReplaceBlock = 32,
        acSectionGenerationDestinationFile = 64
    }

    [Guid("25ACA9AD-C4D2-4E2C-B087-101FAE3087C1")]
    public enum AcSectionState
    {
        acSectionStatePlane = 1,
        acSectionStateBoundary = 2,
        acSectionStateVolume = 4
    }

    /// <summary>
    /// Unlike AcSectionState, this enum places acSectionState2Slice at 2 and moves Boundary to 4
    /// and Volume to 8; a cast between the two maps by number, so
    /// AcSectionState.acSectionStateBoundary (2) becomes acSectionState2Slice.
    /// </summary>
    [Guid("86EADAC4-E9A0-4BD7-9C28-F57861D7AA51")]
    public enum AcSectionState2
    {
        acSectionState2Plane = 1,
        acSectionState2Slice = 2,
        acSectionState2Boundary = 4,
        acSectionState2Volume = 8
    }

    /// <summary>
    /// After the 0 member each sub-item is its own bit from 1 to 128, so any set fits in a single
    /// byte, e.g. both section-line halves are 2 | 4 = 6.
    /// </summary>
    [Guid("858CFBC9-3EB3-4DDC-B5AD-01B872C232A6")]
    public enum AcSectionSubItem
    {
        acSectionSubItemkNone = 0,
        acSectionSubItemSectionLine = 1,
        acSectionSubItemSectionLineTop = 2,
        acSectionSubItemSectionLineBottom = 4,
        acSectionSubItemBackLine = 8,
        acSectionSubItemBackLineTop = 16,
        acSectionSubItemBackLineBottom = 32,
        acSectionSubItemVerticalLineTop = 64,
        acSectionSubItemVerticalLineBottom = 128
    }

    [Guid("9BD0F717-2799-46BA-BDC6-86CFB739C635")]
    public enum AcSectionType
    {
        acSectionTypeLiveSection = 1,
        acSectionType2dSection = 2,
        acSectionType3dSection = 4
    }

    /// <summary>
    /// Each degree member equals its angle divided by 15 (acDegrees90 = 90 / 15 = 6), leaving 5 and
    /// 7 to 11 unnamed; acDegreesHorz (12) names no angle, so that rule does not apply to it.
    /// </summary>
    [Guid("48F5A919-E175-4EC5-A3A4-4026E1907C3D")]
    public enum AcSegmentAngleType
    {
        acDegreesAny = 0,
        acDegrees15 = 1,
        acDegrees30 = 2,
        acDegrees45 = 3,
        acDegrees60 = 4,
        acDegrees90 = 6,
        acDegreesHorz = 12
    }

    [Guid("B31EAF5F-2AC9-4EDA-92B5-F18FEE0B369B")]
    public enum AcSelectType
    {
        acTableSelectWindow = 1,
        acTableSelectCrossing = 2
    }

    [Guid("53D3FE12-908E-4AA7-94AD-365A07FB9654")]
    public enum AcShadePlot
    {
        acShadePlotAsDisplayed = 0,
        acShadePlotWireframe = 1,
        acShadePlotHidden = 2,
        acShadePlotRendered = 3
    }

    [Guid("F71C447A-A32B-47C9-8595-861F431AB1B1")]
    public enum AcShadowDisplayType
    {
        acCastsAndReceivesShadows = 0,
        acCastsShadows = 1,
        acReceivesShadows = 2,
        acIgnoreShadows = 3
    }

    [Guid("75FC33A1-68AB-4791-B6E7-4FFB2C57037D")]
    public enum AcSplineFrameType
    {
        acShow = 0,
        acHide = 1
    }

    [Guid("59E45028-B2BF-4CB3-B78C-13A2516C846D")]
    public enum AcSplineKnotParameterizationType
    {
        acChord = 0,
        acSqrtChord = 1,
        acUniformParam = 2,
        /// <summary>
        /// acCustomParameterization jumps to 15 after 0 to 2, so 3 to 14 are unnamed and a check
        /// against the highest ordinal would reject it.
        /// </summary>
        acCustomParameterization = 15
    }

    [Guid("FF4352BD-D9C4-4491-83B1-FED2325F86EC")]
    public enum AcSplineMethodType
    {
        acFit = 0,
        acControlVertices = 1
    }

    [Guid("DC78F48B-0BE5-4082-93F7-279DDD400D21")]
    public enum AcTableDirection
    {
        acTableTopToBottom = 0,
        acTableBottomToTop = 1
    }

    [Guid("7CB6AB91-329D-4B95-8F13-EE30889F640C")]
    public enum AcTableFlowDirection
    {
        acTableFlowRight = 1,
        acTableFlowDownOrUp = 2,
        acTableFlowLeft = 4
    }

    /// <summary>
    /// Values form blocks with gaps between them: 1 to 26, grid colors 40 to 57, grid line weights
    /// 70 to 87, grid visibility 100 to 117 and single-cell settings 130 to 148. In each 18-member
    /// grid block the value is block start + 6 × row (title 0, header 1, data 2) + edge (HorzTop 0,
    /// HorzInside 1, HorzBottom 2, VertLeft 3, VertInside 4, VertRight 5), e.g.
    /// acHeaderVertLeftColor = 40 + 6 + 3 = 49.
    /// </summary>
    [Guid("C5A98109-46C7-4A47-A4B4-DA5A316C4651")]
    public enum AcTableStyleOverrides
    {
        acTitleSuppressed = 1,
        acHeaderSuppressed = 2,
        acFlowDirection = 3,
        acHorzCellMargin = 4,
        acVertCellMargin = 5,
        /// <summary>
        /// From here to 26 members come in title, header, data triples, so a data-row member is its
        /// title-row member + 2, e.g. acDataRowTextHeight = 21 + 2 = 23.
        /// </summary>
        acTitleRowColor = 6,
        acHeaderRowColor = 7,
        acDataRowColor = 8,
        acTitleRowFillNone = 9,
        acHeaderRowFillNone = 10,
        acDataRowFillNone = 11,
        acTitleRowFillColor = 12,
        acHeaderRowFillColor = 13,
        acDataRowFillColor = 14,
        acTitleRowAlignment = 15,
        acHeaderRowAlignment = 16,
        acDataRowAlignment = 17,
        acTitleRowTextStyle = 18,
        acHeaderRowTextStyle = 19,
        acDataRowTextStyle = 20,
        acTitleRowTextHeight = 21,
        acHeaderRowTextHeight = 22,
        acDataRowTextHeight = 23,
        acTitleRowDataType = 24,
        acHeaderRowDataType = 25,
        acDataRowDataType = 26,
        acTitleHorzTopColor = 40,
        acTitleHorzInsideColor = 41,
        acTitleHorzBottomColor = 42,
        acTitleVertLeftColor = 43,
        acTitleVertInsideColor = 44,
        acTitleVertRightColor = 45,
        acHeaderHorzTopColor = 46,
        acHeaderHorzInsideColor = 47,
        acHeaderHorzBottomColor = 48,
        acHeaderVertLeftColor = 49,
        acHeaderVertInsideColor = 50,
        acHeaderVertRightColor = 51,
        acDataHorzTopColor = 52,
        acDataHorzInsideColor = 53,
        acDataHorzBottomColor = 54,
        acDataVertLeftColor = 55,
        acDataVertInsideColor = 56,
        acDataVertRightColor = 57,
        acTitleHorzTopLineWeight = 70,
        acTitleHorzInsideLineWeight = 71,
        acTitleHorzBottomLineWeight = 72,
        acTitleVertLeftLineWeight = 73,
        acTitleVertInsideLineWeight = 74,
        acTitleVertRightLineWeight = 75,
        acHeaderHorzTopLineWeight = 76,
        acHeaderHorzInsideLineWeight = 77,
        acHeaderHorzBottomLineWeight = 78,
        acHeaderVertLeftLineWeight = 79,
        acHeaderVertInsideLineWeight = 80,
        acHeaderVertRightLineWeight = 81,
        acDataHorzTopLineWeight = 82,
        acDataHorzInsideLineWeight = 83,
        acDataHorzBottomLineWeight = 84,
        acDataVertLeftLineWeight = 85,
        acDataVertInsideLineWeight = 86,
        acDataVertRightLineWeight = 87,
        acTitleHorzTopVisibility = 100,
        acTitleHorzInsideVisibility = 101,
        acTitleHorzBottomVisibility = 102,
        acTitleVertLeftVisibility = 103,
        acTitleVertInsideVisibility = 104,
        acTitleVertRightVisibility = 105,
        acHeaderHorzTopVisibility = 106,
        acHeaderHorzInsideVisibility = 107,
        acHeaderHorzBottomVisibility = 108,
        acHeaderVertLeftVisibility = 109,
        acHeaderVertInsideVisibility = 110,
        acHeaderVertRightVisibility = 111,
        acDataHorzTopVisibility = 112,
        acDataHorzInsideVisibility = 113,
        acDataHorzBottomVisibility = 114,
        acDataVertLeftVisibility = 115,
        acDataVertInsideVisibility = 116,
        acDataVertRightVisibility = 117,
        /// <summary>
        /// The single-cell grid members list edges as top, right, bottom, left, an order different
        /// from the grid blocks above; acCellLeftGridColor (139) is the last of 136 to 139.
        /// </summary>
        acCellAlign = 130,
        acCellBackgroundFillNone = 131,
        acCellBackgroundColor = 132,
        acCellContentColor = 133,
        acCellTextStyle = 134,
        acCellTextHeight = 135,
        acCellTopGridColor = 136,
        acCellRightGridColor = 137,
        acCellBottomGridColor = 138,
        acCellLeftGridColor = 139,
        acCellTopGridLineWeight = 140,
        acCellRightGridLineWeight = 141,
        acCellBottomGridLineWeight = 142,
        acCellLeftGridLineWeight = 143,
        acCellTopVisibility = 144,
        acCellRightVisibility = 145,
        acCellBottomVisibility = 146,
        acCellLeftVisibility = 147,
        acCellDataType = 148
    }

    [Guid("63DCBF02-7FCA-47E1-8FFB-2503FAB78D88")]
    public enum AcTextAlignmentType
    {
        acLeftAlignment = 0,
        acCenterAlignment = 1,
        acRightAlignment = 2
    }

    [Guid("31F9DF1D-F2B2-49EA-ABBC-51A3A95DBF26")]
    public enum AcTextAngleType
    {
        acInsertAngle = 0,
        acHorizontalAngle = 1,
        acAlwaysRightReadingAngle = 2
    }

    [Guid("798E94C5-350C-4435-9631-F1155101F0A5")]
    public enum AcTextAttachmentDirection
    {
        acAttachmentHorizontal = 0,
        acAttachmentVertical = 1
    }

    [Guid("EAED277B-04F4-42FA-9DCE-E5EB200ADC23")]
    public enum AcTextAttachmentType
    {
        acAttachmentTopOfTop = 0,
        acAttachmentMiddleOfTop = 1,
        acAttachmentBottomOfTop = 2,
        acAttachmentBottomOfTopLine = 3,
        acAttachmentMiddle = 4,
        acAttachmentMiddleOfBottom = 5,
        acAttachmentBottomOfBottom = 6,
        acAttachmentBottomLine = 7,
        acAttachmentAllLine = 8
    }

    /// <summary>
    /// acFontBoldItalic (3) equals acFontItalic | acFontBold (1 | 2), so the value also reads as
    /// two bits, italic in bit 0 and bold in bit 1.
    /// </summary>
    [Guid("0814AFF7-1E58-4F07-8118-F2C230654946")]
    public enum AcTextFontStyle
    {
        acFontRegular = 0,
        acFontItalic = 1,
        acFontBold = 2,
        acFontBoldItalic = 3
    }

    /// <summary>
    /// Only bits 2 and 4 are named; 0, 1 and the combination 6 have no member.
    /// </summary>
    [Guid("BF784B22-3D8F-4ADB-B728-E396514062D3")]
    public enum AcTextGenerationFlag
    {
        acTextFlagBackward = 2,
        acTextFlagUpsideDown = 4
    }

    [Guid("AE3A18E7-D5D9-4D64-A54D-C767AE1158CF")]
    public enum AcToolbarDockStatus
    {
        acToolbarDockTop = 0,
        acToolbarDockBottom = 1,
        acToolbarDockLeft = 2,
        acToolbarDockRight = 3,
        acToolbarFloating = 4
    }

    [Guid("00B6884F-859D-4413-802B-6E6B5AEC8984")]
    public enum AcToolbarItemType
    {
        acToolbarButton = 0,
        acToolbarSeparator = 1,
        acToolbarControl = 2,
        acToolbarFlyout = 3
    }

    [Guid("17593C57-CC16-4C6C-BD7F-1D68826171BF")]
    public enum AcUnderlayLayerOverrideType
    {
        acNoOverrides = 0,
        acApplied = 1
    }

    /// <summary>
    /// acDefaultUnits is -1 and the others run 1 to 5, so 0, which default(AcUnits) gives, is
    /// unnamed.
    /// </summary>
    [Guid("BA840052-BCA6-498B-8AE8-E95B8C7511DE")]
    public enum AcUnits
    {
        acDefaultUnits = -1,
        acScientific = 1,
        acDecimal = 2,
        acEngineering = 3,
        acArchitectural = 4,
        acFractional = 5
    }

    [Guid("D4EEB4E2-8A50-470B-8FBB-06BCDE12797A")]
    public enum AcValueUnitType
    {
        acUnitless = 0,
        acUnitDistance = 1,
        acUnitAngle = 2,
        acUnitArea = 4,
        acUnitVolume = 8
    }

    [Guid("199797DF-893B-4954-92FC-F89BDB1D9339")]
    public enum AcVerticalAlignment
    {
        acVerticalAlignmentBaseline = 0,
        acVerticalAlignmentBottom = 1,
        acVerticalAlignmentMiddle = 2,
        acVerticalAlignmentTop = 3
    }

    [Guid("BD7CF7CB-75F2-48DC-8F6D-68C7F6928807")]
    public enum AcVerticalTextAttachmentType
    {
        acAttachmentCenter = 0,
        acAttachmentLinedCenter = 1
    }

    /// <summary>
    /// Members are ordinals 0 to 34, not ratios: acVp1_2 is 3 and acVp2_1 is 14, so a scale factor
    /// needs a lookup per member; 2 to 18 name plain ratios and 19 to 34 ratios written with in and
    /// ft.
    /// </summary>
    [Guid("EF17BFEF-F5BA-4B26-ABBD-248C4F79DAE1")]
    public enum AcViewportScale
    {
        acVpScaleToFit = 0,
        acVpCustomScale = 1,
        acVp1_1 = 2,
        acVp1_2 = 3,
        acVp1_4 = 4,
        acVp1_5 = 5,
        acVp1_8 = 6,
        acVp1_10 = 7,
        acVp1_16 = 8,
        acVp1_20 = 9,
        acVp1_30 = 10,
        acVp1_40 = 11,
        acVp1_50 = 12,
        acVp1_100 = 13,
        acVp2_1 = 14,
        acVp4_1 = 15,
        acVp8_1 = 16,
        acVp10_1 = 17,
        acVp100_1 = 18,
        acVp1_128in_1ft = 19,
        acVp1_64in_1ft = 20,
        acVp1_32in_1ft = 21,
        acVp1_16in_1ft = 22,
        acVp3_32in_1ft = 23,
        acVp1_8in_1ft = 24,
        acVp3_16in_1ft = 25,
        acVp1_4in_1ft = 26,
        acVp3_8in_1ft = 27,
        acVp1_2in_1ft = 28,
        acVp3_4in_1ft = 29,
        acVp1in_1ft = 30,
        acVp1and1_2in_1ft = 31,
        acVp3in_1ft = 32,
        acVp6in_1ft = 33,
        acVp1ft_1ft = 34
    }

    [Guid("9220D3E4-DDB7-407F-B081-022EBDD59C72")]
    public enum AcWindowState
    {
        acNorm = 1,
        acMin = 2,
        acMax = 3
    }

    [Guid("FC79CBC5-E889-4D1B-AF09-DD3CF311E2B6")]
    public enum AcWireframeType
    {
        acIsolines = 0,
        acIsoparms = 1
    }

    [Guid("DA0233B7-D29D-4B27-848F-937AD863544E")]
    public enum AcXRefDemandLoad
    {
        acDemandLoadDisabled = 0,
        acDemandLoadEnabled = 1,
        acDemandLoadEnabledWithCopy = 2
    }

    [Guid("EE06BE47-745E-4E8E-B509-E15F40050B26")]
    public enum AcZoomScaleType
    {
        acZoomScaledAbsolute = 0,
        acZoomScaledRelative = 1,
        acZoomScaledRelativePSpace = 2
    }
}
