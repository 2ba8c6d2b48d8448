/*
 * Declares the enumerations used by the AXDBLib interop types, each tagged with a fixed GUID so it
 * keeps the same identity when exposed through COM. Most are plain sequences whose members take 0,
 * 1, 2 and so on in declaration order. Others assign explicit values, either starting at 1 or
 * using single bits so members can be combined as flags. None carries the Flags attribute, so a
 * combined value prints as a number rather than as a list of names.
 */
namespace AXDBLib
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Implicit values: acSimple3DPoly is 0, acQuadSpline3DPoly is 1 and acCubicSpline3DPoly is 2.
    /// Inserting or reordering a member here, or in any implicit enum below, shifts every later
    /// value and changes what the numbers passed across COM mean.
    /// </summary>
    [Guid("13E2C62C-62B7-4167-A68A-33A0E8CF9E7D")]
    public enum Ac3DPolylineType
    {
        acSimple3DPoly,
        acQuadSpline3DPoly,
        acCubicSpline3DPoly
    }

    [Guid("8C5DE456-8E6E-499E-BCF2-EE3F2D512A40")]
    public enum AcARXDemandLoad
    {
        acDemanLoadDisable,
        acDemandLoadOnObjectDetect,
        acDemandLoadCmdInvoke
    }

    [Guid("3B5F442D-337E-48DF-B1FF-79DE5E45F973")]
    public enum AcActiveSpace
    {
        acPaperSpace,
        acModelSpace
    }

    [Guid("E2C3028F-16A9-450F-B2F0-27C0886DD8C5")]
    public enum AcAlignmentPointAcquisition
    {
        acAlignPntAcquisitionAutomatic,
        acAlignPntAcquisitionShiftToAcquire
    }

    [Guid("B59BCA81-2B4C-4E56-BEDC-4565BC8633EF")]
    public enum AcAngleUnits
    {
        acDegrees,
        acDegreeMinuteSeconds,
        acGrads,
        acRadians
    }

    /// <summary>
    /// Values combine with bitwise OR; for example, acAttributeModeInvisible |
    /// acAttributeModeVerify is 1 | 4 = 5. acAttributeModeNormal is 0 and adds no bits, so test it
    /// by equality rather than by masking.
    /// </summary>
    [Guid("2C21F616-34D5-489D-82C5-F369A46BED72")]
    public enum AcAttributeMode
    {
        acAttributeModeNormal,
        acAttributeModeInvisible,
        acAttributeModeConstant,
        /// <summary>
        /// The first three members take 0, 1 and 2 implicitly, so reordering them would break the
        /// bit layout that the explicit values continue from 4 up to 0x20.
        /// </summary>
        acAttributeModeVerify = 4,
        acAttributeModePreset = 8,
        acAttributeModeLockPosition = 0x10,
        acAttributeModeMultipleLine = 0x20
    }

    [Guid("4625DF84-9B89-4549-A83E-594F3705E1F4")]
    public enum AcBlockConnectionType
    {
        acConnectExtents,
        acConnectBase
    }

    [Guid("D25D3090-F902-4CFA-B868-0204C4A20C4A")]
    public enum AcBlockScaling
    {
        acAny,
        acUniform
    }

    /// <summary>
    /// acFalse is 0 and acTrue is 1. A cast from any other int gives an unnamed value, not acTrue.
    /// </summary>
    [Guid("E0583B7D-ED68-4FC1-9CAD-1023AFE19B8E")]
    public enum AcBoolean
    {
        acFalse,
        acTrue
    }

    [Guid("5190F468-A214-44B0-BE52-20913D44BDAE")]
    public enum AcBooleanType
    {
        acUnion,
        acIntersection,
        acSubtraction
    }

    [Guid("D716CF90-55D4-415D-842C-940BA52D3B1A")]
    public enum AcCellContentLayout
    {
        /// <summary>
        /// Values start at 1, so default(AcCellContentLayout), which is 0, matches no member.
        /// </summary>
        acCellContentLayoutFlow = 1,
        acCellContentLayoutStackedHorizontal = 2,
        acCellContentLayoutStackedVertical = 4
    }

    [Guid("69F3E829-E880-4FAF-8346-008CF1312533")]
    public enum AcCellContentType
    {
        /// <summary>
        /// acCellContentTypeUnknown is implicitly 0, the empty set of the flag values 1, 2 and 4.
        /// </summary>
        acCellContentTypeUnknown,
        acCellContentTypeValue = 1,
        acCellContentTypeField = 2,
        acCellContentTypeBlock = 4
    }

    [Guid("0E791550-C397-4BFE-ABA1-FA9D16427C91")]
    public enum AcCellEdgeMask
    {
        /// <summary>
        /// All four edges together give 1 | 2 | 4 | 8 = 15.
        /// </summary>
        acTopMask = 1,
        acRightMask = 2,
        acBottomMask = 4,
        acLeftMask = 8
    }

    [Guid("08E34F37-C473-4136-B588-B68998EA347E")]
    public enum AcCellMargin
    {
        /// <summary>
        /// The two spacing flags sit above the four side flags; all six combined give 0x3F, which
        /// is 63.
        /// </summary>
        acCellMarginTop = 1,
        acCellMarginLeft = 2,
        acCellMarginBottom = 4,
        acCellMarginRight = 8,
        acCellMarginHorzSpacing = 0x10,
        acCellMarginVertSpacing = 0x20
    }

    [Guid("602DB9FA-2D89-47D6-92EF-A7A208F092BE")]
    public enum AcCellOption
    {
        kCellOptionNone,
        kInheritCellFormat = 1
    }

    [Guid("F585D41D-4C51-475A-899E-4B2499237B07")]
    public enum AcCellState
    {
        /// <summary>
        /// acCellStateNone is 0. A cell that is both content-locked and linked carries 1 | 0x10 =
        /// 0x11.
        /// </summary>
        acCellStateNone,
        acCellStateContentLocked = 1,
        acCellStateContentReadOnly = 2,
        acCellStateFormatLocked = 4,
        acCellStateFormatReadOnly = 8,
        acCellStateLinked = 0x10,
        acCellStateContentModified = 0x20,
        acCellStateFormatModified = 0x40
    }

    [Guid("B7E64ABC-44A0-4C6E-8F34-8BFA5B1FBACB")]
    public enum AcCellType
    {
        acUnknownCell,
        acTextCell,
        acBlockCell
    }

    [Guid("82477EC0-0D49-42AE-9C07-608278F5E7D1")]
    public enum AcColorMethod
    {
        /// <summary>
        /// Values run from 0xc0 to 0xc3 and then jump to 0xc5, skipping 0xc4, so they cannot be
        /// treated as a dense range or indexed by subtracting 0xc0.
        /// </summary>
        acColorMethodByLayer = 0xc0,
        acColorMethodByBlock = 0xc1,
        acColorMethodByRGB = 0xc2,
        acColorMethodByACI = 0xc3,
        acColorMethodForeground = 0xc5
    }

    [Guid("4E1FC176-116A-4854-BBF6-3723B70F814A")]
    public enum AcCoordinateSystem
    {
        acWorld,
        acUCS,
        acDisplayDCS,
        acPaperSpaceDCS,
        acOCS
    }

    [Guid("710838DA-96C1-4598-B95E-EF0E193D6CF1")]
    public enum AcDataLinkUpdateDirection
    {
        /// <summary>
        /// Only 1 and 2 are named; 0 matches no member.
        /// </summary>
        acUpdateDataFromSource = 1,
        acUpdateSourceFromData = 2
    }

    [Guid("9854228D-B419-44F7-B9C5-E5AC657DFE4A")]
    public enum AcDataLinkUpdateOption
    {
        /// <summary>
        /// Options occupy single bits from 0x20000 upward, leaving the lower bits clear; for
        /// example, 0x20000 | 0x80000 = 0xA0000.
        /// </summary>
        acUpdateOptionNone = 0,
        acUpdateOptionOverwriteContentModifiedAfterUpdate = 0x20000,
        acUpdateOptionOverwriteFormatModifiedAfterUpdate = 0x40000,
        acUpdateOptionUpdateFullSourceRange = 0x80000,
        acUpdateOptionIncludeXrefs = 0x100000
    }

    [Guid("EDF8B092-5DA4-4AF7-9E8E-B95275DCA45A")]
    public enum AcDimArcLengthSymbol
    {
        acSymInFront,
        acSymAbove,
        acSymNone
    }

    [Guid("62ADD811-EAEA-4FC2-9143-59403E35419F")]
    public enum AcDimCenterType
    {
        acCenterMark,
        acCenterLine,
        acCenterNone
    }

    [Guid("AA3B780D-B3E2-4158-ACD5-372870872520")]
    public enum AcDimFit
    {
        acTextAndArrows,
        acArrowsOnly,
        acTextOnly,
        acBestFit
    }

    [Guid("FE6AF507-B016-48E1-8EA8-EA46850B5737")]
    public enum AcDimFractionType
    {
        acHorizontal,
        acDiagonal,
        acNotStacked
    }

    [Guid("1AE80F88-4E80-4152-A75A-CEFFBDFAF889")]
    public enum AcDimHorizontalJustification
    {
        acHorzCentered,
        acFirstExtensionLine,
        acSecondExtensionLine,
        acOverFirstExtension,
        acOverSecondExtension
    }

    [Guid("F6CA8101-1834-4264-A101-7A3E416975F1")]
    public enum AcDimLUnits
    {
        /// <summary>
        /// Runs from 1 to 6 without gaps; 0 matches no member, so a default field of this type
        /// holds an unnamed value.
        /// </summary>
        acDimLScientific = 1,
        acDimLDecimal = 2,
        acDimLEngineering = 3,
        acDimLArchitectural = 4,
        acDimLFractional = 5,
        acDimLWindowsDesktop = 6
    }

    [Guid("B103E31F-2154-4ED4-9043-D2FA489BA417")]
    public enum AcDimTextMovement
    {
        acDimLineWithText,
        acMoveTextAddLeader,
        acMoveTextNoLeader
    }

    [Guid("5294416D-7E24-48A6-B1DF-7A64E2FFA0E7")]
    public enum AcDimToleranceJustify
    {
        acTolBottom,
        acTolMiddle,
        acTolTop
    }

    [Guid("3B9B2ADD-D978-450C-96BD-F5E5B63B1C17")]
    public enum AcDimToleranceMethod
    {
        acTolNone,
        acTolSymmetrical,
        acTolDeviation,
        acTolLimits,
        acTolBasic
    }

    [Guid("19CEF921-D402-4074-B495-96A54310AB86")]
    public enum AcDimVerticalJustification
    {
        acVertCentered,
        acAbove,
        acOutside,
        acJIS,
        acUnder
    }

    [Guid("C28A0C10-AB48-4C12-B8A9-4EB63D9DC337")]
    public enum AcDragDisplayMode
    {
        acDragDoNotDisplay,
        acDragDisplayOnRequest,
        acDragDisplayAutomatically
    }

    [Guid("0452F8EC-9303-4A48-8A49-5FC48918F9E6")]
    public enum AcDrawLeaderOrderType
    {
        acDrawLeaderHeadFirst,
        acDrawLeaderTailFirst
    }

    [Guid("E85EA435-1902-4A50-9C94-3B20549AC28D")]
    public enum AcDrawMLeaderOrderType
    {
        acDrawContentFirst,
        acDrawLeaderFirst
    }

    [Guid("5EFFB1FC-2CEB-4CE3-AE83-ECD231ACE5B4")]
    public enum AcDrawingAreaSCMCommand
    {
        acEnter,
        acEnableSCMOptions,
        acEnableSCM
    }

    [Guid("A36AFF63-4EE8-4207-B6D1-F9E4D01984D1")]
    public enum AcDrawingAreaSCMDefault
    {
        acRepeatLastCommand,
        acSCM
    }

    [Guid("4949E787-B7E5-44CC-AE52-FBFBBDDBB3DE")]
    public enum AcDrawingAreaSCMEdit
    {
        acEdRepeatLastCommand,
        acEdSCM
    }

    [Guid("CD572493-C093-426C-A02A-8CC9247990BC")]
    public enum AcDrawingAreaShortCutMenu
    {
        acNoDrawingAreaShortCutMenu,
        acUseDefaultDrawingAreaShortCutMenu
    }

    [Guid("62F9451B-8B0A-44D7-84F3-0C332292F0D1")]
    public enum AcDrawingDirection
    {
        /// <summary>
        /// Runs from 1 to 5 with no member at 0, the same pattern as AcDimLUnits.
        /// </summary>
        acLeftToRight = 1,
        acRightToLeft = 2,
        acTopToBottom = 3,
        acBottomToTop = 4,
        acByStyle = 5
    }

    [Guid("60F7251A-49F4-41F4-A3DF-D921B1ECD7DE")]
    public enum AcDynamicBlockReferencePropertyUnitsType
    {
        acNoUnits,
        acAngular,
        acDistance,
        acArea
    }

    [Guid("61C9C9BE-1358-4DC5-9BA4-BDC8BA83F85C")]
    public enum AcExtendOption
    {
        acExtendNone,
        acExtendThisEntity,
        acExtendOtherEntity,
        acExtendBoth
    }

    [Guid("6F496DA1-3728-4961-A9E8-C76A18F4A353")]
    public enum AcFormatOption
    {
        /// <summary>
        /// Bit flags with kFormatOptionNone as the empty set; for example, acForEditing |
        /// acUseMaximumPrecision is 1 | 4 = 5.
        /// </summary>
        kFormatOptionNone = 0,
        acForEditing = 1,
        acForExpression = 2,
        acUseMaximumPrecision = 4,
        acIgnoreMtextFormat = 8
    }

    [Guid("CDEFEE64-E931-4C3C-96E5-45757D24A4A9")]
    public enum AcGradientPatternType
    {
        acPreDefinedGradient,
        acUserDefinedGradient
    }

    [Guid("827D47C4-76A5-456A-9841-A0EDB8D52685")]
    public enum AcGridLineStyle
    {
        /// <summary>
        /// Only 1 and 2 are named.
        /// </summary>
        acGridLineStyleSingle = 1,
        acGridLineStyleDouble = 2
    }

    [Guid("244A7BA7-51F3-4AB9-8BEC-C28933E83BC8")]
    public enum AcGridLineType
    {
        /// <summary>
        /// acInvalidGridLine is 0 and the others are single bits. For example, top and bottom
        /// together give 1 | 4 = 5, and all six together give 0x3F.
        /// </summary>
        acInvalidGridLine = 0,
        acHorzTop = 1,
        acHorzInside = 2,
        acHorzBottom = 4,
        acVertLeft = 8,
        acVertInside = 0x10,
        acVertRight = 0x20
    }

    [Guid("746D2AB2-E479-4AB5-939A-AE782B6144CC")]
    public enum AcHatchObjectType
    {
        acHatchObject,
        acGradientObject
    }

    [Guid("A1F4BF99-F484-40DA-AF61-50FEEA2ED688")]
    public enum AcHatchStyle
    {
        acHatchStyleNormal,
        acHatchStyleOuter,
        acHatchStyleIgnore
    }

    [Guid("EC88F5D4-001F-4D7F-9552-50B65B4A72C3")]
    public enum AcHelixConstrainType
    {
        acTurnHeight,
        acTurns,
        acHeight
    }

    [Guid("6F0BD4E7-7284-41F2-8E0D-87F0B1AA3D78")]
    public enum AcHelixTwistType
    {
        acCCW,
        acCW
    }

    [Guid("6D0FBFBE-7D19-461F-86D8-318308D7E8BE")]
    public enum AcHorizontalAlignment
    {
        acHorizontalAlignmentLeft,
        acHorizontalAlignmentCenter,
        acHorizontalAlignmentRight,
        acHorizontalAlignmentAligned,
        acHorizontalAlignmentMiddle,
        acHorizontalAlignmentFit
    }

    [Guid("B7F528AB-6D1B-408F-BC80-6C7D4B500D06")]
    public enum AcInsertUnitsAction
    {
        acInsertUnitsPrompt,
        acInsertUnitsAutoAssign
    }

    [Guid("7D13D2BC-7E91-4059-ADB7-028518F6F22D")]
    public enum AcKeyboardAccelerator
    {
        acPreferenceClassic,
        acPreferenceCustom
    }

    [Guid("DD108E47-0517-4948-8394-5075B57BABD0")]
    public enum AcKeyboardPriority
    {
        /// <summary>
        /// acKeyboardRunningObjSnap is 0, so it is also the value an uninitialized field of this
        /// type holds.
        /// </summary>
        acKeyboardRunningObjSnap,
        acKeyboardEntry,
        acKeyboardEntryExceptScripts
    }
}
