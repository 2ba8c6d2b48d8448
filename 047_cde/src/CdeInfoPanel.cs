/*
 * Unity view for the selected gallery item. It shows a preview texture or a file-type or folder
 * icon, the name, property rows, an open-issue count, and buttons for offline availability,
 * opening as a document and opening the file folder. State picks which image area shows, and
 * DisplayAll recomputes every block's visibility from State and the show flags that the Refresh
 * methods store. Property rows come from a pool and are recycled on each rebuild. Clicks go to
 * handlers supplied by the caller.
 */
using aux;
using cde.maingallery;
using fts;
using paramData;
using System.Collections.Generic;
using System.Linq;
using ui5;
using ui6;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using vim;
using Object = UnityEngine.Object;
using Color = UnityEngine.Color;

/// <summary>
/// Loading and Texture use the document preview, while FileExt and Folder use the icon, with the
/// type text shown only for FileExt. Hidden switches off every block.
/// </summary>
public enum CdeInfoState
{
    Hidden,
    FileExt,

    Loading,
    Texture,
    Folder
}

public class CdeInfoPanel: MonoBehaviour, ICdeInfoView
{
    [Header("Displaying Icon/Image")]
    [SerializeField] GameObject documentPreviewParent;
    [SerializeField] CdeDocumentPreviewFromTexture documentPreview;
    [SerializeField] GameObject definedTypesImageParent;
    [SerializeField] Image definedTypesImage;
    [SerializeField] Text definedTypesText;

    [Header("Releated Issues")]
    [SerializeField] GameObject relatedIssuesBlock;
    [SerializeField] Text releatedIssuesText;
    [SerializeField] Button releatedIssuesButton;

    [Header("Open File/Folder")]
    [SerializeField] GameObject openFileFolderBlock;
    [SerializeField] Button openFileFolderButton;

    [Header("Open As Document")]
    [SerializeField] GameObject openAsDocBlock;
    [SerializeField] Button openAsDocumentButton;

    [Header("")]
    [SerializeField] Text documentNameText;
    [SerializeField] GameObject availableOfflineContainer;
    [SerializeField] ToggleButton6 availableOfflineToggle;
    [SerializeField] RectTransform ContentRectTransform;

    [Header("Display Properties Prefabs")]
    [SerializeField] CdeInfoStringedPropertyDisplayer StringedPropertyPrefab;

    /// <summary>
    /// Rows spawned from StringedPropertyPrefab; they are cleared by recycling each one back to the
    /// pool.
    /// </summary>
    List<IPropertyDataDisplayer> propertiesGameObjects = new List<IPropertyDataDisplayer>();
    System.Action refreshRelatedIssuesClick;
    System.Action<bool> refreshAvailableOfflineClick;
    System.Action openAsDocumentClick;
    System.Action openFileFolderClick;

    /// <summary>
    /// Cache of the icon last built, which lets RefreshIcon skip recreating the sprite for the same
    /// kind and extension.
    /// </summary>
    string currentDisplayedFileExtension;
    bool currentDisplayFolderOrFile;

    /// <summary>
    /// Last toggle state pushed by the caller; a click asks for its inverse.
    /// </summary>
    bool refreshAvaliableOfflineState;

    bool showRelatedIssues;
    bool showAvailableOffline;
    bool showOpenAsDoc;
    bool showOpenFileFolder;

    IUIDocumentPreview documentPreviewFassad;

    private void Awake()
    {
        releatedIssuesButton.onClick.AddListener(() =>
        {
            if (refreshRelatedIssuesClick != null)
            {
                refreshRelatedIssuesClick();
                Statistics.AddStat(StatActionType.ApiMeasurement1, 
                                   null,
                                   default, 
                                   null);
            }
        });

        // Sends the opposite of the stored state, so the handler receives the requested new value,
        // not the current one.
        availableOfflineToggle.OnClick.AddListener(() => { refreshAvailableOfflineClick?.Invoke(!refreshAvaliableOfflineState); });
        openAsDocumentButton.onClick.AddListener(() => { openAsDocumentClick?.Invoke(); });
        openFileFolderButton.onClick.AddListener(() => { openFileFolderClick?.Invoke(); });

        // The pool is created before AddProperty spawns any row.
        StringedPropertyPrefab.CreatePool(1);
        this.State = CdeInfoState.Hidden;
        this.DisplayAll();

        // Created here, so loading is null until Awake has run.
        loading = new EventedProperty<bool>(false);
        documentPreviewFassad = documentPreview;

    }
    void DisplayAll()
    {
        // Each block's visibility depends only on State and the show flags, so calling this again
        // after any change brings the layout back in line.
        documentPreviewParent.gameObject.SetActive(this.State == CdeInfoState.Loading || this.State == CdeInfoState.Texture);
        documentPreview.gameObject.SetActive(this.State == CdeInfoState.Loading || this.State == CdeInfoState.Texture);

        definedTypesImageParent.gameObject.SetActive(this.State == CdeInfoState.FileExt || this.State == CdeInfoState.Folder);
        definedTypesImage.gameObject.SetActive(this.State == CdeInfoState.FileExt || this.State == CdeInfoState.Folder);

        definedTypesText.gameObject.SetActive(this.State == CdeInfoState.FileExt);
        documentNameText.gameObject.SetActive(this.State != CdeInfoState.Hidden);

        relatedIssuesBlock.gameObject.SetActive(this.State != CdeInfoState.Hidden &&
                                                this.showRelatedIssues);
        availableOfflineContainer.gameObject.SetActive(this.State != CdeInfoState.Hidden &&
                                                       this.showAvailableOffline);

        openAsDocBlock.gameObject.SetActive(this.State != CdeInfoState.Hidden &&
                                            this.showOpenAsDoc);
        openFileFolderBlock.gameObject.SetActive(this.State != CdeInfoState.Hidden &&
                                                 this.showOpenFileFolder);

        this.propertiesGameObjects.ForEach((x) => x.go.SetActive(this.State != CdeInfoState.Hidden));
    }

    #region IInfoView implementation
    public CdeInfoState State { get; private set; }

    public void HideAndClear()
    {
        this.ClearProperties();
        this.State = CdeInfoState.Hidden;
        this.DisplayAll();
    }

    void AddProperty(IParamData x)
    {
        var p = this.StringedPropertyPrefab.Spawn(this.ContentRectTransform.transform);
        p.Refresh(x);
        p.GetComponent<LayoutElement>().minHeight = 23;
        this.propertiesGameObjects.Add(p);
    }
    void ClearProperties()
    {
        this.propertiesGameObjects.ForEach((x) => x.Recycle());
        this.propertiesGameObjects.Clear();
    }

    public void RefreshAllCustomParams(List<IParamData> paramsData)
    {
        this.ClearProperties();
        // With no data, the old rows are removed but the name text and the visibility are left
        // unchanged.
        if (paramsData == null || !paramsData.Any())
        {
            return;
        }
        
        paramsData.ForEach((IParamData x) =>
        {
            // The entry keyed by UserText.Name becomes the panel title instead of a row.
            if (x.Key == UserText.Name)
            {
                this.RefreshName(x.ToDisplayableString());
            }
            else
            {
                this.AddProperty(x);
            }
        });

        this.DisplayAll();
    }

    public void RefreshAvaliableOffline(bool show, bool state, bool interactable, System.Action<bool> ClickHandler)
    {
        // The state is stored even when hidden, but the toggle and its handler are updated only
        // when shown, so a hidden toggle keeps its earlier handler.
        this.availableOfflineContainer.SetActive(show);
        this.showAvailableOffline = show;
        this.refreshAvaliableOfflineState = state;
        if(show)
        {
            availableOfflineToggle.SetState(refreshAvaliableOfflineState);
            availableOfflineToggle.SetInteractable(interactable);
            this.refreshAvailableOfflineClick = ClickHandler;
        }
    }

    public void RefreshIcon(bool trueFolder_falseIcon, string extension)
    {
        extension = extension ?? "";
        // State and layout change before the cache check, so the icon area is shown again even
        // when the icon itself is unchanged.
        this.State = trueFolder_falseIcon ? CdeInfoState.Folder : CdeInfoState.FileExt;
        this.DisplayAll();

        // A leading dot is stripped only when at least two characters follow: ".pdf" becomes
        // "pdf", while ".x" stays ".x".
        if (extension.StartsWith(".") && extension.Length > 2)
        {
            extension = extension.Substring(1);
        }

        // Example: a second consecutive file with extension ".pdf" stops here and keeps the
        // existing sprite and colours.
        if(this.currentDisplayFolderOrFile == trueFolder_falseIcon &&
           this.currentDisplayedFileExtension   == extension)
        {
            return;
        }

        this.currentDisplayedFileExtension   = extension;
        this.currentDisplayFolderOrFile = trueFolder_falseIcon;

        var d = Singleton<SerializedDataHolder>.Instance;
        Texture2D icon;
        Color iconColor;

        if (trueFolder_falseIcon)
        {
            icon = d.folderTexture216;
            iconColor = d.folderColor;
        }
        else
        {
            // File icons also get the short extension label, upper-cased and coloured from the
            // same lookup. Folders leave that text untouched, and it stays hidden in the Folder
            // state.
            var fileColorData = d.filesColors.GetFullData(currentDisplayedFileExtension, SerializedDataHolder.IconResolutions.icon216_x_216);
            icon = fileColorData.icon;
            iconColor = fileColorData.iconColor;
            var extColor = fileColorData.extColor;
            var shortExt = fileColorData.shortExtString;
            this.definedTypesText.text = shortExt.ToUpperInvariant();
            this.definedTypesText.color = extColor;
        }

        this.definedTypesImage.overrideSprite = TextureHelper.CreateSprite(icon);
        this.definedTypesImage.color = iconColor;
    }

    public void RefreshName(string objectName)
    {
        this.documentNameText.text = objectName;
    }

    public void RefreshRelatedIssues(int? count, System.Action ClickHandler)
    {
        // A null or zero count hides the block; in that case the earlier text and handler are
        // kept.
        bool toShow = count != null && count > 0;
        this.showRelatedIssues = toShow;
        this.relatedIssuesBlock.gameObject.SetActive(this.State != CdeInfoState.Hidden &&
                                                     this.showRelatedIssues);
        if (toShow)
        {
            this.releatedIssuesText.text = count.Value.ToString();
            refreshRelatedIssuesClick = ClickHandler;
        }
    }

    public void SetLoadingPreview()
    {
        this.State = CdeInfoState.Loading;
        this.DisplayAll();
        // The preview clears its texture and starts its indicator after the layout has switched to
        // Loading.
        documentPreviewFassad.ClearTextureAndShowLoadingState();
    }

    public void RefreshPreviewImage(Texture2D texture)
    {
        this.State = CdeInfoState.Texture;
        this.DisplayAll();
        // RefreshTexture stops the indicator and swaps in the new texture, destroying the old one.
        documentPreviewFassad.RefreshTexture(texture);
    }

    public void RefreshOpenAsDocButton(System.Action ClickHandler)
    {
        openAsDocumentClick = ClickHandler;
        // A null handler hides the block, and a Hidden state also keeps it off.
        this.showOpenAsDoc = openAsDocumentClick != null;
        this.openAsDocBlock.gameObject.SetActive(this.State != CdeInfoState.Hidden &&
                                                 this.showOpenAsDoc);
    }

    public void RefreshOpenFileFolderButton(System.Action ClickHandler)
    {
        openFileFolderClick = ClickHandler;
        this.showOpenFileFolder = openFileFolderClick != null;
        this.openFileFolderBlock.gameObject.SetActive(this.State != CdeInfoState.Hidden &&
                                                      this.showOpenFileFolder);
    }

    public IEventedProperty<bool> loading { get; private set; }
    #endregion
}
