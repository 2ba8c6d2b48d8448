/*
 * Builds and drives the view model for one page row in the sheet import list. The constructor
 * resolves the page's preview paths and derives candidate names from three sources: the page
 * label, the parsed file name, and the file name with a page number. GetOriginalName,
 * GetOriginalDescription and UpdateRevision pick between these candidates according to the chosen
 * naming mode. RefreshView pushes state into a recycled SheetImportElementView, requests preview
 * rendering and loads textures, and forwards the view's button events to this model's own events.
 * Rotation and release both drop the cached sprites so they are loaded again for the new state.
 */
using aux;
using Evvirel.Viewer.Sheets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using ralveto;
using ralveto.db;

/// <summary> Base base for "sheet import" window list item. 
/// It stases inside ReusableItemController and reflect to SheetImportElementView view.
/// </summary>
public class SheetImportElementModel : ViewModelBase<SheetImportElementView>
{
    /// <summary>
    /// Skips an optional prefix up to a colon. Group 1 then takes a token that contains a digit;
    /// group 2 takes the text after " - " only when group 1 matched; otherwise group 3 takes the
    /// rest. For "A: A-101 - Plan", group 1 is "A-101" and group 2 is "Plan". For "Floor Plan",
    /// group 1 fails and group 3 is "Floor Plan".
    /// </summary>
    private static readonly Regex rePageLabelNameDescription = new Regex(@"^(?:[^:]*:)? *([\w.-]*\d[\w.-]*)?(?(1) - (.*)|(.*))?");
    /// <summary>
    /// Source record for this row; cdeLink, filePath and desc are read from it through the
    /// properties below.
    /// </summary>
    private readonly SheetsImport.SheetData data;

    public readonly string fileName;
    public readonly string pagedDocName;
    public readonly string filenamePageNumber;
    public readonly string nameFromPageLabel;
    public readonly string descFromPageLabel;
    public readonly string nameFromFilename;
    public readonly string descFromFilename;
    public readonly string revisionFromFilename;
    /// <summary>
    /// Stays null until UpdateRevision runs in PARSED_FILENAME mode.
    /// </summary>
    public string revision = null;
    public string description { get; private set; }
    public string sheetName = string.Empty;
    /// <summary>
    /// The editing fields are written by the view as the user types, and are passed on by
    /// OnEditConfirm.
    /// </summary>
    public string editingName = string.Empty;
    public string editingDescription = string.Empty;
    public string oldDescription = string.Empty;
    public Vector2 sheetSize = Vector2.one;
    public bool isEditing = false;
    public bool isExcluded = false;
    public int pageIndx = 0;
    public int rotation = 0;
    public bool isLoadingRotatedImg = false;
    public int timesRotated = 0;
    /// <summary>
    /// This is the existing sheet this page would replace; null means no connection.
    /// </summary>
    public ralveto.Project.Sheet doc2Replace { get; private set; }
    public IReadOnlyList<ralveto.Project.Sheet> existingSheets;
    /// <summary>
    /// This is only recomputed in Refresh, so it is stale after SetDoc2Replace until Refresh runs.
    /// </summary>
    public bool connectionWouldRemove3DOverlays { get; private set; } = false;
    public bool selectedNew = false;
    public bool selectedOld = false;
    public readonly ralveto.db.DocumentContentSubType subtype;
    public readonly VectorDocumentImportResult.PagePreviewDesc previewDesc;

    private Sprite thumbnailSprite = null;
    private Sprite stampSprite = null;

    #region events
    /// <summary>
    /// Every event starts with an empty handler, so the lambdas in RefreshView can invoke it
    /// without a null check.
    /// </summary>
    public event Action OnEdit = () => { };
    public event Action<string, string> OnEditConfirm = (string a, string b) => { };
    public event Action OnEditCancel = () => { };
    public event Action OnConnectClicked = () => { };
    public event Action OnDisconnectClicked = () => { };
    public event Action OnExcludeClicked = () => { };
    public event Action OnIncludeClicked = () => { };
    public event Action OnNewPreviewClicked = () => { };
    public event Action OnOldPreviewClicked = () => { };
    public event Action OnRotateClicked = () => { };
    #endregion

    #region viewChannels
    public CdeFileLink? cdeLink => data.cdeLink;
    public string filePath => data.filePath;
    /// <summary>
    /// When true, the name fields, previewDesc and the path properties stay null.
    /// </summary>
    public readonly bool isFailedDocumentStub;
    private VectorDocumentImportResult.DocumentDesc docDesc => data.desc;
    public string thumbPath => previewDesc?.thumbPath;
    public string thumbPathOCR => previewDesc?.previewOCRpath;
    public string metaPath => previewDesc?.metaPath;

    #endregion

    /// <summary>
    /// Pages whose document has no pages, or whose subtype is neither PDF nor CAD (DWF), become
    /// failed stubs whose name fields and previewDesc stay null, so callers must check
    /// isFailedDocumentStub before using them.
    /// </summary>
    public SheetImportElementModel(SheetsImport.SheetData data, int pageIndx, IReadOnlyList<ralveto.Project.Sheet> existingSheets)
    {
        this.data = data;
        this.pageIndx = pageIndx;
        this.existingSheets = existingSheets;
        subtype = SheetsHelper.ContentSubType(docDesc.documentType);

        if (docDesc.pagesCount > 0)
        {
            if (subtype == DocumentContentSubType.sheet_pdf ||
                subtype == DocumentContentSubType.CAD)
            {
                string filenameFromPath = System.IO.Path.GetFileName(filePath);
                // pageIndx must be a valid index into previewDescs; the paths are generated for
                // rotation 0 here, and Rotate regenerates them.
                previewDesc = docDesc.previewDescs[pageIndx];
                previewDesc.GeneratePaths(pageIndx, rotation);
                sheetSize = previewDesc.extents;
                // An override name from the import data takes priority over the file's real name.
                fileName = this.data.overridefileName ?? filenameFromPath;

                var pageLabel = previewDesc.pageLabel;
                ParsePageLabel(pageLabel, out nameFromPageLabel, out descFromPageLabel);
                ParseFilename(fileName, out nameFromFilename, out descFromFilename, out revisionFromFilename);

                // pagedDocName starts equal to filenamePageNumber; both come from the file name
                // plus a page number when there are several pages.
                filenamePageNumber = GetDocName(fileName, pageIndx, docDesc.pagesCount);
                pagedDocName = filenamePageNumber;
            }
            else 
            {
                isFailedDocumentStub = true;
            }
        }
        else 
        {
            isFailedDocumentStub= true;
        }
    }

    /// <summary>
    /// An empty page-label name or parsed name falls back to filenamePageNumber.
    /// FULL_FILENAME_AND_PAGE_NUMBER always gets that fallback.
    /// </summary>
    public string GetOriginalName(SheetNamingPicker.eNaming namingType)
    {
        switch (namingType)
        {
            case SheetNamingPicker.eNaming.PAGE_LABEL:
                if (!string.IsNullOrEmpty(nameFromPageLabel))
                    return nameFromPageLabel; break;
            case SheetNamingPicker.eNaming.PARSED_FILENAME:
                if (!string.IsNullOrEmpty(nameFromFilename))
                    return nameFromFilename; break;
        }
        return filenamePageNumber;
    }

    /// <summary>
    /// Unlike the name, there is no fallback here, so the result may be null in every mode.
    /// </summary>
    public string GetOriginalDescription(SheetNamingPicker.eNaming namingType)
    {
        switch (namingType)
        {
            case SheetNamingPicker.eNaming.PAGE_LABEL: return descFromPageLabel;
            case SheetNamingPicker.eNaming.PARSED_FILENAME: return descFromFilename;
            default: return null;
        }
    }

    /// <summary>
    /// The revision is kept only when names come from the parsed file name, and is cleared for
    /// other modes.
    /// </summary>
    public void UpdateRevision(SheetNamingPicker.eNaming namingType)
    {
        switch (namingType)
        {
            case SheetNamingPicker.eNaming.PARSED_FILENAME:
                revision = revisionFromFilename; break;
            default:
                revision = null; break;
        }
    }

    public void SetDoc2Replace(ralveto.Project.Sheet doc2Replace)
    {
        this.doc2Replace = doc2Replace;
    }

    public void SetName(string name)
    {
        sheetName = name;
    }

    public void SetDescription(string desc)
    {
        description = desc;
    }

    /// <summary>
    /// A connection warns about lost overlays only when the replaced sheet has at least one
    /// viewport and SheetsImport says they would not be kept.
    /// </summary>
    public void Refresh()
    {
        connectionWouldRemove3DOverlays = doc2Replace != null
                    && doc2Replace.sheet != null
                    && doc2Replace.sheet.viewPorts != null
                    && doc2Replace.sheet.viewPorts.Count > 0
                    && !SheetsImport.IsShouldKeepViewports(this, doc2Replace);

        RefreshView();
    }

    public void StartEdit(string editSheetName, string editDescName)
    {
        isEditing = true;
        editingName = editSheetName;
        editingDescription = editDescName;
    }

    public void FinishEdit()
    {
        isEditing = false;
    }

    public void ToggleActive(bool active)
    {
        // Excluding a row also ends any edit and drops its connection, so an excluded page
        // replaces nothing.
        isExcluded = !active;
        if (isExcluded)
        {
            FinishEdit();
            SetDoc2Replace(null);
        }
    }

    /// <returns> true if rotation changed</returns>
    public bool Rotate(int _rotation)
    {
        // Setting the same rotation is a no-op and returns false, so no textures are released or
        // reloaded.
        if (rotation == _rotation)
            return false;

        rotation = _rotation;
        // The current sprites show the old orientation; releasing them now makes UpdateTextures
        // load the new-rotation images.
        UnuseTextures();

        previewDesc?.GeneratePaths(pageIndx, rotation);

        Refresh();

        return true;
    }

    protected override void RefreshView()
    {
        if (View != null)
        {
            // The preview files are rendered through AsyncRequestRenderPreview before the cache
            // serves them.
            aux.TextureCache.RequestWithMethod(
                AsyncRequestRenderPreview,
                FilterMode.Point,
                true, // force generation, because often we need only a portion of texture, so we have texture with garbage, if we are not generating it.
                thumbPath, thumbPathOCR
                );

            // The view may have served another model before, so its old subscribers are cleared
            // before this model subscribes.
            View.ResetEvents();
            View.Refresh(this);
            UpdateTextures();

            View.OnEdit += () => OnEdit();
            View.OnEditConfirm += () => OnEditConfirm(editingName, editingDescription);
            View.OnEditCancel += () => OnEditCancel();

            View.OnConnectClicked += () => OnConnectClicked();
            View.OnDisconnectClicked += () => OnDisconnectClicked();
            View.OnExcludeClicked += () => OnExcludeClicked();
            View.OnIncludeClicked += () => OnIncludeClicked();

            View.OnOldDocClicked += () => OnOldPreviewClicked();
            View.OnImportedDocClicked += () => OnNewPreviewClicked();

            View.OnRotateClicked += () => OnRotateClicked();
        }
    }

    public override void Release()
    {
        if (View != null)
            View.BeforeRelease();
        UnuseTextures();
        base.Release();
    }

    /// <summary>
    /// The validity check returns false once the rotation has changed or the row now holds a
    /// different view, which marks the request as outdated. The cache callback runs only when
    /// rendering reports success.
    /// </summary>
    private void AsyncRequestRenderPreview(Action callback)
    {
        int requestedRotation = rotation;
        var requestedView = new WeakReference(View);
        VectorDocumentProcessor.Instance.AsyncGetSheetPreview(filePath, pageIndx, rotation, thumbPath, thumbPathOCR, metaPath,
            () => requestedRotation == rotation && requestedView.IsAlive && requestedView.Target == (object)View,
            (res) =>
            {
                if (res)
                    callback();
            });
    }

    private void UpdateViewThumbnailTexture(Sprite s)
    {
        if (View != null)
            View.UpdateThumbnailTexture(s);
    }

    private void UpdateViewStampTexture(Sprite s)
    {
        if (View != null)
            View.UpdateStampTexture(s);
    }

    private void UpdateTextures()
    {
        if (thumbPath != null)
            UpdateTexture(thumbPath, () => thumbnailSprite, (s) => thumbnailSprite = s, UpdateViewThumbnailTexture);

        if (thumbPathOCR != null)
            UpdateTexture(thumbPathOCR, () => stampSprite, (s) => stampSprite = s, UpdateViewStampTexture);
    }

    /// <summary>
    /// A sprite that is already cached is shown directly. Otherwise the view slot is cleared and
    /// the texture is loaded. If the rotation changed or the view is gone when the texture arrives,
    /// it is handed back with UnUse instead of being stored.
    /// </summary>
    private void UpdateTexture(string path, Func<Sprite> imgGetter, Action<Sprite> imgSetter, Action<Sprite> viewImgSetter)
    {
        Sprite img = imgGetter();
        if (img == null)
        {
            int oldRotation = rotation;
            viewImgSetter(null);
            TextureCache.Request(path, (Texture texture) =>
            {
                if (View != null && oldRotation == rotation)
                {
                    Sprite s = TextureHelper.CreateSprite((Texture2D)texture);
                    imgSetter(s);
                    viewImgSetter(s);
                }
                else
                    TextureCache.UnUse(texture);
            });
        }
        else
            viewImgSetter(img);
    }

    /// <summary>
    /// Each cached texture is released once and its sprite is nulled, so a second call does
    /// nothing.
    /// </summary>
    private void UnuseTextures()
    {
        if (thumbnailSprite != null)
        {
            TextureCache.UnUse(thumbnailSprite.texture);
            thumbnailSprite = null;
        }

        if (stampSprite != null)
        {
            TextureCache.UnUse(stampSprite.texture);
            stampSprite = null;
        }
    }

    /// <summary>
    /// For a single page, "plan.pdf" stays "plan.pdf". For index 1 of a three-page file, it becomes
    /// "plan.pdf 2".
    /// </summary>
    private string GetDocName(string fileName, int pageIndex, int pagesCount)
    {
        if (pagesCount == 1)
            return fileName;
        return $"{fileName} {pageIndex + 1}";
    }

    //Format: "[digits-]digits - Name" or "Name - Description" or "Name"
    // the second and third groups match are hints that `label` may also be filename
    private bool ParsePageLabel(string label, out string name, out string description)
    {
        var match = rePageLabelNameDescription.Match(label);
        if (!match.Success)
        {
            description = null;
            name = label;
            return false;
        }
        // "A101" gives name "A101" and a null description, because the " - " branch is optional.
        var sectionName = match.Groups[1];
        name = sectionName.Success ? sectionName.Value : null;
        var reName = match.Groups[2];
        if(reName.Success)
            description = reName.Value;
        else if (match.Groups[3] is var reCap && reCap.Success)
            description = reCap.Value;
        else
            description = null;
        // When there is no numbered token, the captured text becomes the name, so "Floor Plan"
        // yields name "Floor Plan" and no description.
        if (name == null)
        {
            name = description;
            description = null;
        }

        return true;
    }

    /// <summary>
    /// Parse name, description, and revision from filename
    /// </summary>
    private static void ParseFilename(string filename, out string name, out string description, out string revision)
    {
        SheetFilenameParser.Parse(filename, out name, out description, out revision);
    }
}
