/*
 * Side panel with a project's details and actions; it raises events for its controller and does
 * not act on its own clicks. Awake builds the link-preset dropdown so it exists before any
 * Repaint, and Start wires the buttons to the public events, binds IsVisible to the canvas and
 * registers hotkeys. Repaint fills every label and group from one RefreshData snapshot and then
 * resizes the panel to fit its content. While the clear-cache popup is active, input and the
 * hotkey log go to that popup instead of this panel's Escape-to-close binding.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using ui7;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class ProjectInfoView : UIBehaviour, IToggleConsumer
{
    [Header("Common")]
    [SerializeField]
    private Canvas canvas;

    [SerializeField]
    private Button closeButton;

    [SerializeField]
    private ScrollRect contentScroll;

    [SerializeField]
    private LayoutElement contentLayout;

    [Header("Preview")]
    [SerializeField]
    private GridItemPreviewView previewView;

    [Space]
    [SerializeField]
    private GameObject cloudStatusGroup;

    [SerializeField]
    private Image cloudStatusImage;

    [SerializeField]
    private Text cloudStatusLabel;

    [Space]
    [SerializeField]
    private Text projectTitleLabel;

    [SerializeField]
    private Image storageTypeImage;

    [SerializeField]
    private StaticTooltip storageTypeTooltip;

    [Space]
    [SerializeField]
    private Button openButton;

    [Header("Info")]
    [SerializeField]
    private Alert7 offlineAlertController;

    [SerializeField]
    private GameObject publishedGroup;

    [SerializeField]
    private Text publishedLabel;

    [Space]
    [SerializeField]
    private GameObject syncGroup;

    [SerializeField]
    private Text syncGroupTitleLabel;

    [SerializeField]
    private Text syncedLabel;

    [Space]
    [SerializeField]
    private GameObject ownerLGroup;

    [SerializeField]
    private Text ownerLabel;

    [Space]
    [SerializeField]
    private GameObject licenseGroup;

    [SerializeField]
    private Text licenseLabel;

    [Header("Download for field")]
    [SerializeField]
    private GameObject downloadForFieldGroup;

    [Space]
    [SerializeField]
    private Alert7 fieldAlertController;

    [Space]
    [SerializeField]
    private GameObject linksActivityIndicatorGroup;

    [SerializeField]
    private DropdownToggle7 linksToggleButton;

    [SerializeField]
    private DropdownList7 linksDropdownList;

    [SerializeField]
    private ContextMenuDropdownListElement7 linkItemPrefab;

    [SerializeField]
    private Button downloadForFieldButton;

    [Header("Actions group")]
    [SerializeField]
    private GameObject actionsGroup;

    [SerializeField]
    private GameObject actionsSeparator;

    [Header("Project cache")]
    [SerializeField]
    private GameObject cacheInfoGroup;

    [Space]
    [SerializeField]
    private Text sizeTitleLabel;

    [SerializeField]
    private GameObject sizeLoadingAnimation;

    [SerializeField]
    private Text sizeLabel;

    [Header("Delete action")]
    [SerializeField]
    private Text deleteDataLabel;

    [SerializeField]
    private StyledButton deleteDataButton;

    [Space]
    [SerializeField]
    private Text unsubscribeLabel;

    [SerializeField]
    private StyledButton unsubscribeButton;

    private Dropdown7<ProjectSelectedLinksPreset, DropdownList7ItemPresenter<ProjectSelectedLinksPreset>> linksDropdown;

    /// <summary>
    /// Drives canvas.enabled once Start has subscribed, is registered with iGUIHelper, and is also
    /// read by IToggleConsumer.IsActive.
    /// </summary>
    public readonly EventedProperty<bool> IsVisible = new EventedProperty<bool>();
    public event Action OnHideClicked;

    public event Action OnOpenClicked;

    public event Action<ProjectSelectedLinksPreset> OnSelectedPresetChanged;

    public event Action OnDownloadForFieldClicked;

    public event Action OnDeleteLocalDataClicked;

    public event Action OnUnsubscribeClicked;

    protected override void Awake()
    {
        base.Awake();
        linksDropdown = InitializeLinksDropdown();
    }

    protected override void Start()
    {
        base.Start();

        IsVisible.OnChanged += value => canvas.enabled = value;
        closeButton.onClick.AddListener(() => OnHideClicked?.Invoke());
        openButton.onClick.AddListener(() => OnOpenClicked?.Invoke());
        downloadForFieldButton.onClick.AddListener(() => OnDownloadForFieldClicked?.Invoke());
        deleteDataButton.OnClicked += () => OnDeleteLocalDataClicked?.Invoke();
        unsubscribeButton.OnClicked += () => OnUnsubscribeClicked?.Invoke();

        // Taken once here; Consume and Fill use it to defer to the clear-cache popup while that
        // popup is active.
        cachePopupConsumer = ClearCachePopup.Instance;

        InitializeHotkeys();    
        iGUIHelper.RegisterUI5Msg(IsVisible);
    }

    /// <summary>
    /// A submitted preset is only forwarded through OnSelectedPresetChanged; the view keeps no
    /// selection of its own, and Repaint passes the selection back in.
    /// </summary>
    private Dropdown7<ProjectSelectedLinksPreset, DropdownList7ItemPresenter<ProjectSelectedLinksPreset>> InitializeLinksDropdown()
    {
        var result = new Dropdown7<ProjectSelectedLinksPreset, DropdownList7ItemPresenter<ProjectSelectedLinksPreset>>(
            linksToggleButton, linksDropdownList, contentLayout.transform as RectTransform, -1, 0
            );
        result.Submitted += value => OnSelectedPresetChanged?.Invoke(value);
        return result;
    }

    public void ResetScroll()
    {
        contentScroll.SetTopOffset(0);
    }

    // Written from its caller (ProjectInfoController.RefreshView) and the grid item's Refresh: each group
    // shows its value and is hidden without one.
    public void Repaint(RefreshData data)
    {
        projectTitleLabel.text = data.projectTitle;
        // The image stays hidden behind the loading animation while the preview request is still
        // running.
        previewView.Refresh(!data.isPreviewRequestActive, data.preview.CreateSprite());

        cloudStatusGroup.SetActive(data.cloudStatus.HasValue);
        cloudStatusImage.color = ProjectItemViewHelper.GetCloudStatusColor(data.cloudStatus);
        cloudStatusLabel.text = ProjectItemViewHelper.GetCloudStatusTitle(data.cloudStatus);
        storageTypeImage.sprite = ProjectItemViewHelper.GetStorageTypeSprite(data.storageType);
        storageTypeTooltip.Text = ProjectItemViewHelper.GetStorageTypeTooltip(data.storageType);

        publishedGroup.SetActive(data.creationDate.HasValue);
        publishedLabel.text = data.creationDate?.GetDateString_ToLocal();
        syncGroup.SetActive(data.modificationDate.HasValue);
        syncedLabel.text = data.modificationDate?.GetDateString_ToLocal();
        ownerLGroup.SetActive(!string.IsNullOrEmpty(data.ownerFullName));
        ownerLabel.text = data.ownerFullName;
        licenseGroup.SetActive(!string.IsNullOrEmpty(data.licenseTitle));
        licenseLabel.text = data.licenseTitle;

        // The alert is derived from the cloud status and the last cache completeness date; style
        // and caption are only set when an alert exists, so a hidden alert keeps its old text.
        var fieldAlert = ProjectItemViewHelper.GetFieldAlertForProject(data.cloudStatus, data.lastCacheCompletenessDate);
        fieldAlertController.gameObject.SetActive(fieldAlert.HasValue);
        if (fieldAlert.HasValue)
        {
            fieldAlertController.SetStyle(fieldAlert.Value.style);
            fieldAlertController.SetCaption(fieldAlert.Value.message);
        }
        RepaintLinkPresetsGroup(data.isLinkPresetsRequestActive, data.linkPresets, data.selectedLinkPreset);

        cacheInfoGroup.SetActive(data.hasCache);
        // The size spinner and the size label swap on the request flag; the label text is still
        // formatted while loading but stays hidden.
        sizeLoadingAnimation.SetActive(data.isCacheSizeRequestActive);
        sizeLabel.gameObject.SetActive(!data.isCacheSizeRequestActive);
        sizeLabel.text = ralveto.Extensions2.ToSizeString(data.cacheSize);
        deleteDataButton.gameObject.SetActive(data.canDeleteLocalData);
        unsubscribeButton.gameObject.SetActive(data.canUnsubscribeFrpmProject);
        // Shown when at least one of its two buttons is available.
        actionsGroup.SetActive(data.canDeleteLocalData || data.canUnsubscribeFrpmProject);

        // Resizing runs last, after all groups have been toggled, so the measured height matches
        // what is shown.
        UpdatePopupSize();
    }

    private void RepaintLinkPresetsGroup(bool isLinkPresetsRequestActive,
        List<ProjectSelectedLinksPreset> presets,
        ProjectSelectedLinksPreset selectedPreset
        )
    {
        // While presets load, the indicator replaces the toggle and the download button is
        // disabled; the toggle is interactable only with more than one preset, and a null list
        // leaves it disabled.
        linksActivityIndicatorGroup.SetActive(isLinkPresetsRequestActive);
        linksToggleButton.gameObject.SetActive(!isLinkPresetsRequestActive);
        linksToggleButton.SetInteractable(presets?.Count > 1);
        // Each item shows the preset's Title at the shared UI element height, and selectedPreset
        // is passed as the current choice.
        linksDropdown.Initialize(presets, preset => new DropdownList7ItemPresenter<ProjectSelectedLinksPreset>(
            preset,
            a => a.Title,
            linkItemPrefab,
            HelperV5.UIElementHeight
            ), selectedPreset);
        downloadForFieldButton.interactable = !isLinkPresetsRequestActive;
    }

    private void UpdatePopupSize()
    {
        // Forces the layout to settle now, so the content rect height read below is current.
        LayoutRebuilder.ForceRebuildLayoutImmediate(contentScroll.content);
        // Caps the panel at the screen height less 117 units; with a 1080 screen the cap is 963,
        // so taller content is held at 963 and scrolls, while shorter content sets the height
        // exactly.
        var maximumHeight = UnityHelpersShared.ui3ScreenHeight - 36 - 36 - 45;
        contentLayout.minHeight = contentLayout.preferredHeight = Mathf.Min(contentScroll.content.rect.height, maximumHeight);
        // Setting minHeight and preferredHeight to the same value with no flexible height pins the
        // panel to that height.
        contentLayout.flexibleHeight = -1f;
    }    

    #region HotKeys
    private void InitializeHotkeys()
    {
        // Escape acts as the close button, which raises OnHideClicked.
        this.hotkeys = new List<TriggerData>
        {
            UIHelper.Generate(closeButton,
                new HotKeyConfig(KeyCode.Escape, HotkeyOptions.Default)
                )
        };

        LSingleton<Input2>.Instance.RegisterBlocker(this);
    }

    private IToggleConsumer cachePopupConsumer;
    private List<TriggerData> hotkeys;

    bool IToggleConsumer.IsActive => IsVisible.Value;
    void IConsumer.Consume(IReusableData inputData)
    {
        // While the clear-cache popup is active it takes the input instead, so Escape dismisses
        // the popup rather than closing this panel.
        if (cachePopupConsumer != null && cachePopupConsumer.IsActive)
        {
            cachePopupConsumer.Consume(inputData);
            return;
        }

        Strategy.Consume(inputData, hotkeys);
        inputData.ConsumeAllData();
    }
    void IConsumer.Fill(Input2Log log)
    {
        // Mirrors Consume: the log describes the popup's hotkeys while it is active, and this
        // panel's otherwise.
        if (cachePopupConsumer != null && cachePopupConsumer.IsActive)
        {
            cachePopupConsumer.Fill(log);
            return;
        }

        log.Add(this.FullName());
        UIHelperShared.Fill(log, hotkeys, true);
    }
    #endregion

    /// <summary>
    /// Plain value snapshot handed to Repaint; the request flags choose a spinner over content, and
    /// cacheSize is formatted with ToSizeString.
    /// </summary>
    public struct RefreshData
    {
        public string projectTitle;

        public bool isPreviewRequestActive;
        public Texture2D preview;

        public ProjectItemHelperShared.StorageTypeEnum? storageType;
        public ProjectItemHelperShared.CloudStatusEnum? cloudStatus;

        public DateTime? creationDate;
        public DateTime? modificationDate;

        public string ownerFullName;
        public string licenseTitle;

        /// <summary>
        /// Not nullable, unlike the other dates; it is always passed to the field-alert helper
        /// together with the cloud status.
        /// </summary>
        public DateTime lastCacheCompletenessDate;

        public bool isLinkPresetsRequestActive;
        public ProjectSelectedLinksPreset selectedLinkPreset;
        public List<ProjectSelectedLinksPreset> linkPresets;

        public bool hasCache;
        public bool isCacheSizeRequestActive;
        public long cacheSize;

        public bool canDeleteLocalData;
        public bool canUnsubscribeFrpmProject;
        public bool canArchiveProject;
    }
}
