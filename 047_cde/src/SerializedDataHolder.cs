/*
 * Central registry of Inspector-assigned icons, sprites, colours and extension lists, reached
 * through one shared component instance or through static properties that read that instance. All
 * the static accessors go through Singleton<SerializedDataHolder>.Instance, so they see only the
 * data set on that one component. File icon lookup runs from GetFullFileColorData into the nested
 * FilesColors object. FilesColors checks the image extension list on this same holder, then picks
 * a texture by size and a colour by extension, and returns them as a FullFileColorData. The other
 * instance methods map issue icon and clash status enum values to the matching serialized assets,
 * with a fallback for values that have no case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvirel.Clashes;
using UnityEngine;
using static vim.Marker;
using aux;
using vim;
using Color = UnityEngine.Color;

/// <summary>
/// Covers all MonoBehaviour scripts with data settings for Evvirel.
/// <p>
/// The instance can be used both in edit mode and in play mode.
/// </p>
/// </summary>
[ExecuteInEditMode]
public sealed class SerializedDataHolder : MonoBehaviour
{
    /// <summary>
    /// Same instance that every static accessor in this class reads through
    /// Singleton&lt;SerializedDataHolder&gt;.
    /// </summary>
    public static SerializedDataHolder Instance => Singleton<SerializedDataHolder>.Instance;

    #region Serialize Fields

    [SerializeField] private List<MarkupColorLocalizationKeyData> markupColorLocalization;
    [SerializeField] List<IssuePriorityData> priorityDataList;

    /// <summary>
    /// Both IsImage methods compare each entry's ext, leading dot included (for example ".png"),
    /// with exact and case-sensitive string equality.
    /// </summary>
    [SerializeField] private List<SupportedImageExtensionData> supportedImageFiles;
    /// <summary>
    /// Non-image extensions; within this class they are read only by AllSupportedExtensions.
    /// </summary>
    [SerializeField] private List<SupportedFileExtensionData> supportedFiles;

    #region CDE Icons

    /// <summary>
    /// Each provider prefix in this region has the same four assets: size-suffixed 16 and 24
    /// textures plus 24 and 30 sprites. The default group below has only the 16 texture and the 24
    /// sprite.
    /// </summary>
    [Header("CDE Icons")]
    [SerializeField]
    public Texture2D boxIcon16;
    [SerializeField]
    public Texture2D boxIcon24;
    [SerializeField]
    public Sprite boxSprite24;
    [SerializeField]
    public Sprite boxSprite30;

    [SerializeField]
    public Texture2D procoreIcon16;
    [SerializeField]
    public Texture2D procoreIcon24;
    [SerializeField]
    public Sprite procoreSprite24;
    [SerializeField]
    public Sprite procoreSprite30;

    [SerializeField]
    public Texture2D forgeIcon16;
    [SerializeField]
    public Texture2D forgeIcon24;
    [SerializeField]
    public Sprite forgeSprite24;
    [SerializeField]
    public Sprite forgeSprite30;

    [SerializeField]
    public Texture2D sharepointIcon16;
    [SerializeField]
    public Texture2D sharepointIcon24;
    [SerializeField]
    public Sprite sharepointSprite24;
    [SerializeField]
    public Sprite sharepointSprite30;


    [SerializeField]
    public Texture2D asiteIcon16;
    [SerializeField]
    public Texture2D asiteIcon24;
    [SerializeField]
    public Sprite asiteSprite24;
    [SerializeField]
    public Sprite asiteSprite30;


    [SerializeField]
    public Texture2D defaultCdeIcon16;
    [SerializeField]
    public Sprite defaultCdeSprite24;

    #endregion

    #region Files

    [Header("Folder/File")]
    [SerializeField]
    public Texture2D folderTexture;
    [SerializeField]
    public Texture2D folderTexture216;

    [SerializeField]
    public Color folderColor;

    /// <summary>
    /// Nested per-extension texture and colour table; GetFullFileColorData calls into it, and it
    /// calls back into SupportedImageFiles on this holder.
    /// </summary>
    [SerializeField]
    public FilesColors filesColors;

    #endregion

    #region 2D Gallery

    [Header("2D Gallery File body")]
    [SerializeField] public Texture2D sheetEmptyBodyIcon60;
    [SerializeField] public Texture2D sheetHasBodyIcon60;
    [SerializeField] public Texture2D sheetBoxIcon60;
    [SerializeField] public Texture2D sheetProcoreIcon60;
    [SerializeField] public Texture2D sheetForgeIcon60;
    [SerializeField] public Texture2D sheetSharepointIcon60;
    [SerializeField] public Texture2D sheetAsiteIcon60;


    [Header("32")]
    public Sprite Gallery2DDefaultFileIcon32;
    public Sprite Gallery2DUnknownIcon32;
    public Sprite Gallery2DBoxIcon32;
    public Sprite Gallery2DProcoreIcon32;
    public Sprite Gallery2DSharepointIcon32;
    public Sprite Gallery2DAsiteIcon32;
    public Sprite Gallery2DForgeIcon32;


    [Header("24")]
    public Sprite Gallery2DDefaultFileIcon24;
    public Sprite Gallery2DUnknownIcon24;
    public Sprite Gallery2DBoxIcon24;
    public Sprite Gallery2DProcoreIcon24;
    public Sprite Gallery2DSharepointIcon24;
    public Sprite Gallery2DAsiteIcon24;
    public Sprite Gallery2DForgeIcon24;
    #endregion

    #region Clash detection

    [Header("Clash detection")]
    public Sprite CDClashingSprite;
    public Sprite CDNotClashingSprite;
    public Sprite CDApprovedSprite;

    public Sprite CDRoundFrameSprite;
    public Sprite CDSquareFrameSprite;
    public Sprite CDNewClashSprite;

    public Color CDColorGreen;

    public Sprite CDAutomaticGroupSprite;
    public Color CDAutomaticGroupSpriteColor;
    public Sprite CDManualGroupSprite;

    public Color CDColorOrange;
    public Color CDColorBlack;

    public Sprite CDITSyncedSprite;
    public Sprite CDITNotSyncedSprite;

    public Sprite CDClashDetectionNotSyncedSprite;
    public Sprite CDClashDetectionStatusSprite;

    #endregion

    [Space]
    public ObjectsTree_SerializedDataHolder objectsTreeData;

    [Header("clashes")]
    [SerializeField] Texture2D clashing40;
    [SerializeField] Texture2D resolved40;
    [SerializeField] Texture2D approved40;

    #region Camera share
    [Header("Camera share")]
    public Sprite CSDefaultAvatar;
    public Color CSSameSessionColor;
    public Color CSSendRequestToSwap;
    public Color CSDefaultColor;
    public Color CSDefaultTextColor;
    #endregion

    #region Issue type icon
    /// <summary>
    /// Sprites returned by GetIssueTypeIcon; DefaultStandart is its result for Default and for any
    /// value that has no case.
    /// </summary>
    public Sprite IssueTypeIcon_DefaultStandart;
    public Sprite IssueTypeIcon_Watches;
    public Sprite IssueTypeIcon_Heart;
    public Sprite IssueTypeIcon_Star;
    public Sprite IssueTypeIcon_ArrowDown;
    public Sprite IssueTypeIcon_ArrowUp;
    public Sprite IssueTypeIcon_Chat;
    public Sprite IssueTypeIcon_Bug;
    public Sprite IssueTypeIcon_Pacman;
    public Sprite IssueTypeIcon_Location;
    public Sprite IssueTypeIcon_Lock;
    public Sprite IssueTypeIcon_Gear;
    public Sprite IssueTypeIcon_User;
    public Sprite IssueTypeIcon_Lightning;
    public Sprite IssueTypeIcon_Story;
    public Sprite IssueTypeIcon_Lightbulb;
    public Sprite IssueTypeIcon_Robot;
    public Sprite IssueTypeIcon_Check;
    public Sprite IssueTypeIcon_Exclamation;
    public Sprite IssueTypeIcon_Question;
    public Sprite IssueTypeIcon_Plus;
    public Sprite IssueTypeIcon_Minus;
    public Sprite IssueTypeIcon_None;
    public Sprite IssueTypeIcon_Repeat;
    public Sprite IssueTypeIcon_Test;
    public Sprite IssueTypeIcon_Dollar;
    public Sprite IssueTypeIcon_Search;
    public Sprite IssueTypeIcon_Clash;
    public Sprite IssueTypeIcon_Description;
    public Sprite IssueTypeIcon_Curve;
    public Sprite IssueTypeIcon_Camera;
    public Sprite IssueTypeIcon_Mail;

    public Sprite IssueTypeIcon_Unknown;
    public Color IssueTypeIcon_UnknownColor;

    #endregion

    #region QR

    [Header("QR")]
    public Texture2D QRLogoTexture;

    #endregion

    #region Project Gallery

    [Header("Project gallery")]
    public Sprite ProjectGallery_DefaultPreviewSprite;
    public Sprite ProjectGallery_CloudStorageSprite;
    public Sprite ProjectGallery_SharedStorageSprite;
    public Sprite ProjectGallery_LocalStorageSprite;

    #endregion

    #endregion

    #region Static Methods

    #region Markup

    /// <summary>
    /// Returns the serialized list itself, not a copy, so a caller that adds or removes items
    /// changes what every later reader sees.
    /// </summary>
    public static List<MarkupColorLocalizationKeyData> MarkupColorLocalization =>
        Singleton<SerializedDataHolder>.Instance.markupColorLocalization;

    #endregion

    #region Issues priorities

    public static List<IssuePriorityData> priorities => Singleton<SerializedDataHolder>.Instance.priorityDataList;

    #endregion

    #region Files
    public static List<SupportedImageExtensionData> SupportedImageFiles => Singleton<SerializedDataHolder>.Instance.supportedImageFiles;

    public static List<SupportedFileExtensionData> SupportedFiles => Singleton<SerializedDataHolder>.Instance.supportedFiles;

    /// <summary>
    /// Builds a new list on each get: the ext of every SupportedFiles entry first, then every image
    /// extension. Duplicates across the two lists are kept, and editing the result does not touch
    /// the serialized lists.
    /// </summary>
    public static IList<string> AllSupportedExtensions
    {
        get
        {
            var list = SupportedFiles.ConvertAll<string>((sp) => sp.ext);
            list.AddRange(AllSupportedImageExtensions);
            return list;
        }
    }
    /// <summary>
    /// Also a fresh list on each call, in SupportedImageFiles order.
    /// </summary>
    public static List<string> AllSupportedImageExtensions => SupportedImageFiles.ConvertAll<string>((sp) => sp.ext);

    /// <summary>
    /// Accepts an extension with or without its dot: "jpg" becomes ".jpg" before the exact,
    /// case-sensitive comparison with each entry's ext. Null or empty input returns false before
    /// the list is read.
    /// </summary>
    public static bool IsImage(string extension)
    {
        if (string.IsNullOrEmpty(extension))
            return false;

        if (!(extension.StartsWith(".")))
            extension = "." + extension;

        return SupportedImageFiles.Any(x => x.ext == extension);
    }

    /// <summary>
    /// The three values choose among the 48, 60 and 216 textures in FilesColors.GetFullData. The
    /// switches there log an error and use the 60 texture for any value outside these three.
    /// </summary>
    public enum IconResolutions { icon48_x_48, icon60_x_60, icon216_x_216 }

    /// <summary>
    /// Rebuilds the result from only the icon and icon colour, so the short extension text and
    /// extension colour from GetFullData are dropped: shortExtString comes back empty and extColor
    /// is ColorsDef.invisible. Expects the extension without its dot, because FilesColors prepends
    /// one.
    /// </summary>
    public static FullFileColorData GetFullFileColorData(string fileExtensionNoDot, IconResolutions iconSize)
    {
        var data = Singleton<SerializedDataHolder>.Instance.filesColors.GetFullData(fileExtensionNoDot, iconSize);
        Color clr = data.iconColor;
        return new FullFileColorData(data.icon, clr);
    }
    #endregion

    /// <summary>
    /// Most values map to the sprite of the same name; Clock gives the Watches sprite and Light
    /// gives the Lightbulb sprite. Default and any value with no case fall to
    /// IssueTypeIcon_DefaultStandart, while IssueTypeIcon_Unknown is returned only for Unknown.
    /// </summary>
    public Sprite GetIssueTypeIcon(Marker.CustomType.IconEnum icon)
    {
        switch (icon)
        {
            case Marker.CustomType.IconEnum.Clock: return IssueTypeIcon_Watches;
            case Marker.CustomType.IconEnum.Heart: return IssueTypeIcon_Heart;
            case Marker.CustomType.IconEnum.Star: return IssueTypeIcon_Star;
            case Marker.CustomType.IconEnum.Arrowdown: return IssueTypeIcon_ArrowDown;
            case Marker.CustomType.IconEnum.Arrowup: return IssueTypeIcon_ArrowUp;
            case Marker.CustomType.IconEnum.Chat: return IssueTypeIcon_Chat;
            case Marker.CustomType.IconEnum.Bug: return IssueTypeIcon_Bug;
            case Marker.CustomType.IconEnum.Pacman: return IssueTypeIcon_Pacman;
            case Marker.CustomType.IconEnum.Location: return IssueTypeIcon_Location;
            case Marker.CustomType.IconEnum.Lock: return IssueTypeIcon_Lock;
            case Marker.CustomType.IconEnum.Gear: return IssueTypeIcon_Gear;
            case Marker.CustomType.IconEnum.User: return IssueTypeIcon_User;
            case Marker.CustomType.IconEnum.Lightning: return IssueTypeIcon_Lightning;
            case Marker.CustomType.IconEnum.Story: return IssueTypeIcon_Story;
            case Marker.CustomType.IconEnum.Light: return IssueTypeIcon_Lightbulb;
            case Marker.CustomType.IconEnum.Robot: return IssueTypeIcon_Robot;
            case Marker.CustomType.IconEnum.Check: return IssueTypeIcon_Check;
            case Marker.CustomType.IconEnum.Exclamation: return IssueTypeIcon_Exclamation;
            case Marker.CustomType.IconEnum.Question: return IssueTypeIcon_Question;
            case Marker.CustomType.IconEnum.Plus: return IssueTypeIcon_Plus;
            case Marker.CustomType.IconEnum.Minus: return IssueTypeIcon_Minus;
            case Marker.CustomType.IconEnum.Dollar: return IssueTypeIcon_Dollar;
            case Marker.CustomType.IconEnum.Clash: return IssueTypeIcon_Clash;

            case Marker.CustomType.IconEnum.Unknown: return IssueTypeIcon_Unknown;

            //обратная совместимость
            case Marker.CustomType.IconEnum.None: return IssueTypeIcon_None;
            case Marker.CustomType.IconEnum.Repeat: return IssueTypeIcon_Repeat;
            case Marker.CustomType.IconEnum.Test: return IssueTypeIcon_Test;
            case Marker.CustomType.IconEnum.Search: return IssueTypeIcon_Search;
            case Marker.CustomType.IconEnum.Description: return IssueTypeIcon_Description;
            case Marker.CustomType.IconEnum.Curve: return IssueTypeIcon_Curve;
            case Marker.CustomType.IconEnum.Camera: return IssueTypeIcon_Camera;
            case Marker.CustomType.IconEnum.Mail: return IssueTypeIcon_Mail;
            case Marker.CustomType.IconEnum.Default:
            default:
                return IssueTypeIcon_DefaultStandart;
        }
    }

    #endregion

    #region DUplicated methods

    /// <summary>
    /// Resolved and Approved get their own textures; Clashing and any other status give clashing40.
    /// </summary>
    public Texture2D GetClashStatusTexture(ClashStatus Status)
    {
        switch (Status)
        {
            case ClashStatus.Clashing: return clashing40;
            case ClashStatus.Resolved: return resolved40;
            case ClashStatus.Approved: return approved40;
            default:
                return clashing40;
        }
    }
    /// <summary>
    /// Same mapping as GetClashStatusTexture but to sprites: Resolved gives CDNotClashingSprite,
    /// and statuses with no case fall back to CDClashingSprite.
    /// </summary>
    public Sprite GetClashStatusSprite(ClashStatus Status)
    {
        switch (Status)
        {
            case ClashStatus.Clashing: return CDClashingSprite;
            case ClashStatus.Resolved: return CDNotClashingSprite;
            case ClashStatus.Approved: return CDApprovedSprite;
            default:
                return CDClashingSprite;
        }
    }

    /// <summary>
    /// Pairs the texture from the same mapping with a fixed text string; any other status falls
    /// back to the Clashing pair.
    /// </summary>
    public (Texture2D icon, string text) GetClashStatusTextureAndName(ClashStatus Status)
    {
        switch (Status)
        {
            case ClashStatus.Clashing: return (clashing40, "Clashing.");
            case ClashStatus.Resolved: return (resolved40, "Resolved");
            case ClashStatus.Approved: return (approved40, "Approved.Clash");
            default:
                return (clashing40, "Clashing.");
        }
    }

    #endregion
}

/// <summary>
/// Result of a file icon lookup: the icon texture and its tint, plus an optional short extension
/// label and the label's colour.
/// </summary>
[Serializable]
public struct FullFileColorData
{
    public Texture2D icon;
    public Color iconColor;
    public string shortExtString;
    public Color extColor;


    public FullFileColorData(Texture2D icon, Color iconColor, string shortExtString, Color extColor) : this(icon, iconColor)
    {
        this.shortExtString = shortExtString;
        this.extColor = extColor;
    }
    /// <summary>
    /// Sets every field. The four-argument constructor runs this one first and then overwrites the
    /// label and its colour, so a value built with two arguments carries an empty label and
    /// ColorsDef.invisible.
    /// </summary>
    public FullFileColorData(Texture2D icon, Color iconColor)
    {
        this.icon = icon;
        this.iconColor = iconColor;
        this.shortExtString = string.Empty;
        extColor = ColorsDef.invisible;
    }
}

/// <summary>
/// Serialized table, held by SerializedDataHolder, of default file and image textures at three
/// sizes and of per-type colours.
/// </summary>
[Serializable]
public class FilesColors
{
    [SerializeField] private Texture2D fileTexture48;
    [SerializeField] private Texture2D defaultFileTxture;
    [SerializeField] private Texture2D defaultFileTxture216;

    [SerializeField] private Texture2D imageTexture48;
    [SerializeField] private Texture2D defaultImageTxture;
    [SerializeField] private Texture2D defaultImageTxture216;

    /// <summary>
    /// Icon colour for extensions with no GetData mapping, empty input included.
    /// </summary>
    [SerializeField] private Color unknownFileColor;

    /// <summary>
    /// Label colour passed with every non-image result.
    /// </summary>
    [SerializeField] private Color defaultExtColor;

    /// <summary>
    /// Only the color of each FileColorData is read here; GetData maps several extensions onto one
    /// entry.
    /// </summary>
    [SerializeField] private FileColorData txtFile;
    [SerializeField] private FileColorData pdfFile;
    [SerializeField] private FileColorData docxFile;
    [SerializeField] private FileColorData xlsxFile;
    [SerializeField] private FileColorData dwgFile;

    /// <summary>
    /// Icon colour for every extension found in the image list.
    /// </summary>
    [SerializeField] private FileColorData imageFile;


    public FullFileColorData GetFullData(string fileExtensionNoDot, SerializedDataHolder.IconResolutions iconSize)
    {
        // Null becomes empty and the text is lowercased, so "PDF" and "pdf" resolve the same way;
        // empty input ends with the unknown colour and no label.
        fileExtensionNoDot = fileExtensionNoDot ?? "";
        fileExtensionNoDot = fileExtensionNoDot.ToLower();

        // The image check runs first, so an extension present in both the image list and GetData's
        // table is treated as an image.
        if (IsImage(fileExtensionNoDot))
        {
            Texture2D tt;

            switch (iconSize)
            {
                case SerializedDataHolder.IconResolutions.icon48_x_48:
                    tt = imageTexture48;
                    break;
                case SerializedDataHolder.IconResolutions.icon60_x_60:
                    tt = defaultImageTxture;
                    break;
                case SerializedDataHolder.IconResolutions.icon216_x_216:
                    tt = defaultImageTxture216;
                    break;
                default:
                    Debug.LogError($"Exception: Set image texture for {iconSize.GetType()} with value = {iconSize}");
                    tt = defaultImageTxture;
                    break;
            }

            // Image results use the two-argument constructor, so they carry no label.
            return new FullFileColorData(tt, imageFile.color);
        }

        FileColorData? data = GetData(fileExtensionNoDot);
        // A label is set only for known extensions of at most four characters. Every extension
        // GetData maps fits, so "docx" shows as "docx", while an unknown one gets an empty label.
        string fileExtShort = fileExtensionNoDot.Length <= 4 && (data != null) ? fileExtensionNoDot : string.Empty;

        // A known type takes its table colour, for example "csv" uses txtFile.color; anything else
        // uses unknownFileColor.
        Color iconColor = data != null ? data.Value.color : unknownFileColor;
        Texture2D t;
        switch (iconSize)
        {
            case SerializedDataHolder.IconResolutions.icon48_x_48:
                t = fileTexture48;
                break;
            case SerializedDataHolder.IconResolutions.icon60_x_60:
                t = defaultFileTxture;
                break;
            case SerializedDataHolder.IconResolutions.icon216_x_216:
                t = defaultFileTxture216;
                break;
            default:
                Debug.LogError($"Exception: Set image texture for {iconSize.GetType()} with value = {iconSize}");
                t = defaultFileTxture;
                break;
        }

        // Non-image results carry the label and defaultExtColor.
        return new FullFileColorData(t, iconColor, fileExtShort, defaultExtColor);
    }


    /// <summary>
    /// Prepends a dot unconditionally, so input must come without one: "png" is checked as ".png",
    /// while ".png" would be checked as "..png" and not match.
    /// </summary>
    private bool IsImage(string fileExtensionNoDot)
    {
        if (string.IsNullOrEmpty(fileExtensionNoDot))
            return false;

        return SerializedDataHolder.SupportedImageFiles.Any(x => x.ext == $".{fileExtensionNoDot}");
    }

    /// <summary>
    /// Returns null for empty or unmapped extensions, which lets GetFullData tell known types from
    /// unknown ones. The switch groups variants, such as doc with docx and xls with xlsx.
    /// </summary>
    private FileColorData? GetData(string fileExtensionNoDot)
    {
        if (string.IsNullOrEmpty(fileExtensionNoDot))
            return null;

        fileExtensionNoDot = fileExtensionNoDot.ToLower();

        switch (fileExtensionNoDot)
        {
            case "txt":
            case "csv":
                return txtFile;

            case "pdf":
                return pdfFile;

            case "doc":
            case "docx": return docxFile;

            case "xls":
            case "xlsx":
                return xlsxFile;

            // dwfx is the only key that returns dwgFile.
            case "dwfx": return dwgFile;

            default:
                return null;
        }
    }
}
