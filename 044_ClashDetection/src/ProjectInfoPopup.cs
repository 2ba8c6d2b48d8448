/*
 * Shows a popup screen describing the project held in a ProjectInfoData adapter: preview, dates,
 * owner, license, offline readiness, link preset choice, size of local data, and delete and
 * archive actions. Show sets the adapter, which resets derived state and starts async loads of the
 * data size and, for cloud items, the link presets, both tied to a cancellation token source that
 * is replaced on each reload. Property setters only raise a refresh flag, and Update calls Repaint
 * at most once per frame while visible, recomputing every element from the adapter. Button clicks
 * cancel pending loads before invoking the callbacks passed to Show.
 */
using System;
using System.Threading;
using amazon;
using amazon.lib;
using application.logic;
using aux;
using iGUI;
using input2;
using licenses;
using UnityEngine;
using ui;
using ui.common;
using ui5;
using vim;
using AppOp = vim.AppOp;
using ralveto;
using System.Collections.Generic;
using Color = UnityEngine.Color;
using Web = amazon.lib.Web;

public sealed class ProjectInfoPopup
    : ui.common.Screen
    , IToggleConsumer
{
    [SerializeField]
    private Area blockerElement;
    [SerializeField]
    private Area panelElement;
    [SerializeField]
    private Element closeElement;

    /// <summary>
    /// Set by FireRepaintRequest and consumed by Update, so many property changes collapse into one
    /// Repaint per frame.
    /// </summary>
    private bool doesNeedRefresh;

    [Header("Preview")]
    [SerializeField]
    private iGUIImage previewElement;
    [SerializeField]
    private Texture defaultPreview;
    [SerializeField]
    private Color defaultPreviewColor = Color.white;
    [SerializeField]
    private Element openProjectElement;

    [Header("Info")]
    [SerializeField]
    private Element titleElement;
    [SerializeField]
    private Element typeElement;
    [SerializeField]
    private Area cloudVersionGroup;
    [SerializeField]
    private Element cloudVersionElement;
    [SerializeField]
    private Area lastSyncedGroup;
    [SerializeField]
    private Element lastSyncedElement;
    [SerializeField]
    private Area lastModifiredGroup;
    [SerializeField]
    private Element lastModifiredElement;
    [SerializeField]
    private Area offlineGroup;   

    [Space]
    [SerializeField]
    private Area ownerGroup;
    [SerializeField]
    private Element ownerElement;
    [SerializeField]
    private Area licenseGroup;
    [SerializeField]
    private Element licenseElement;

    [Header("Update for field")]
    [SerializeField]
    private Area updateForFieldGroup;
    [SerializeField]
    private Area lastUpdateGroup;
    [SerializeField]
    private Element lastUpdateForFieldElement;
    [SerializeField]
    private Element messageElement;
    [SerializeField]
    private Area presetProgressElement;
    [SerializeField]
    private DynamicComboBox linkPresetCombobox;
    [SerializeField]
    private Area updateForFieldElement;

    [Header("Data on device")]
    [SerializeField]
    private Area deviceGroup;
    [SerializeField]
    private Element dataSizeTitleElement;
    [SerializeField]
    private Element dataSizeElement;
    [SerializeField]
    private Area sizeProgressElement;
    [SerializeField]
    private Element deleteDataElement;

    [Header("Archive")]
    [SerializeField]
    private Area archiveGroup;
    [SerializeField]
    private Element archiveElement;

    [Header("Spaces")]
    [SerializeField]
    private Area offlineSpace;
    [SerializeField]
    private Area localSpace;
    [SerializeField]
    private Area bottomSpace;

    /// <summary>
    /// Recomputes every element from the adapter and the loaded state, so it can run at any time
    /// without depending on earlier repaints.
    /// </summary>
    private void Repaint()
    {
        // A cloud project counts as offline when its item is not a valid cloud item or the last
        // connection failed. In that case the cloud version, last synced, owner and license groups
        // are hidden, and the offline group and offline space are shown.
        bool isCloudAndOffline = Adapter.IsCloudProject && (!Adapter.item.IsValidCloud || !Web.LastConnected);
        titleElement.Title = Adapter.item.Title;
        typeElement.Title = Adapter.GetProjectTypeStr();
        previewElement.image = Adapter.Preview != null ? Adapter.Preview : defaultPreview;
        previewElement.backgroundColor = Adapter.Preview != null ? Color.white : defaultPreviewColor;

        cloudVersionGroup.enabled = Adapter.IsCloudProject && !isCloudAndOffline;
        cloudVersionElement.Title = Adapter.item.IsValidCloud ? MarkersHelperShared.GetDateStringNoLocalConvert(Adapter.item.CloudModified) : string.Empty;
        lastSyncedGroup.enabled = Adapter.IsCloudProject && !isCloudAndOffline;
        lastSyncedElement.Title = Adapter.item.CacheLastUpdateDB != DateTime.MinValue ? MarkersHelperShared.GetDateStringNoLocalConvert(Adapter.item.CacheLastUpdateDB) : string.Empty;
        // Local projects show their cache modification time instead of the cloud dates.
        lastModifiredGroup.enabled = !Adapter.IsCloudProject && !isCloudAndOffline;
        lastModifiredElement.Title = Adapter.item.HasCache ? MarkersHelperShared.GetDateStringNoLocalConvert(Adapter.item.CacheModified) : string.Empty;
        ownerGroup.enabled = Adapter.IsCloudProject && !isCloudAndOffline;
        ownerElement.Title = Adapter.item.CloudOwnerFullName;
        string licenseName = LicensesHelper.LicenseName(Adapter.item.CloudLicenseId);
        licenseGroup.enabled = Adapter.IsCloudProject && !isCloudAndOffline;
        licenseElement.Title = licenseName;
        offlineGroup.enabled = isCloudAndOffline;
        updateForFieldGroup.enabled = Adapter.IsCacheLoadable;
        // Time of the last full cache load; DateTime.MinValue means it has never happened.
        var lct = Adapter.item.CacheLastLoadFull;
        bool hasLct = lct != DateTime.MinValue;
        // Three cases: never loaded shows the general description; loaded before today shows a
        // prompt to download again; loaded today shows ready. For example, a load at 23:00
        // yesterday is earlier than today's midnight and so counts as stale.
        messageElement.Title = !hasLct
            ? UserText.UpdateForFieldDescription
            : lct < DateTime.Today
                ? string.Format(UserText.ProjectBeforeGoOffilineFormat, UserText.DownloadForField)
                : UserText.ReadyToGoOffline;
        lastUpdateGroup.enabled = hasLct;
        // A stale load shows its date in red, while today's load shows only its time in green,
        // each formatted with the invariant culture.
        lastUpdateForFieldElement.Title = !hasLct
            ? string.Empty
            : lct < DateTime.Today
                ? string.Format("<color=#CC2929>{0}</color>", string.Format(System.Globalization.CultureInfo.InvariantCulture, UserText.LastUpdateForFieldFormat, MarkersHelperShared.GetDateStringNoLocalConvert(lct)))
                : string.Format("<color=#2CB92C>{0}</color>", string.Format(System.Globalization.CultureInfo.InvariantCulture, UserText.TodayUpdateForFieldFormat, MarkersHelperShared.GetTimeStringNoLocalConvert(lct)));
        presetProgressElement.enabled = IsGettingPresetsProcessActive;
        // The combobox gets the current presets and selection on each repaint, so async preset
        // results appear once they arrive.
        linkPresetCombobox.Models.Value = LinkPresets;
        linkPresetCombobox.SelectedItem = SelectedPreset;

        // Local projects always show the device group; cloud projects show it only when their
        // cache can be cleared.
        deviceGroup.enabled = Adapter.IsCacheClearable || !Adapter.IsCloudProject;
        dataSizeTitleElement.Title = Adapter.IsCloudProject ? UserText.GetLocalizedString("Project cache size:") : UserText.GetLocalizedString("Project size:");
        dataSizeElement.enabled = !IsGettingSizeProcessActive;
        sizeProgressElement.enabled = IsGettingSizeProcessActive;
        dataSizeElement.Title = TypeHelperShared.size2string(DataSize);
        // While a blocking process is launched, both the delete and archive actions are hidden.
        bool isProcessLaunched = Adapter.IsBlockerLaunched;
        deleteDataElement.enabled = !isProcessLaunched;
        deleteDataElement.Title = Adapter.IsCloudProject ? UserText.GetLocalizedString("Clear cache") : UserText.GetLocalizedString("Delete from device");

        archiveGroup.enabled = Adapter.IsCloudProject && (Adapter.IsProjectDeletable || Adapter.IsProjectUnsubscribable) && !isProcessLaunched;
        // When a project is unsubscribable, the Unsubscribe title wins over archiving.
        archiveElement.Title = Adapter.IsProjectUnsubscribable ? UserText.GetLocalizedString("Unsubscribe") : UserText.GetLocalizedString("Archive project");

        offlineSpace.enabled = isCloudAndOffline;
        localSpace.enabled = !Adapter.IsCloudProject;
        bottomSpace.enabled = isCloudAndOffline || !Adapter.IsCloudProject;
            
        // The panel and its container rects are refreshed after group visibility changes.
        panelElement.refreshRect();
        panelElement.container.refreshRect();
    }

    private void FireRepaintRequest()
    {
        doesNeedRefresh = true;
    }

    private ProjectSelectedLinksPreset _selectedPreset;

    /// <summary>
    /// A non-null selection is persisted under the project's CloudUUID; assigning null is stored
    /// but not persisted. This setter does not request a repaint.
    /// </summary>
    public ProjectSelectedLinksPreset SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            if (_selectedPreset == value)
            {
                return;
            }
            _selectedPreset = value;
            if (_selectedPreset != null)
            {
                ProjectItemHelperShared.WriteSelectedPresetId(Adapter.item?.CloudUUID, _selectedPreset.GUID);
            }
        }
    }

    private IReadOnlyCollection<INamed> _linkPresets;

    public IReadOnlyCollection<INamed> LinkPresets
    {
        get => _linkPresets;
        // When the collection changes, the stored selection for the project is looked up again.
        // The backing field is written directly, so this lookup does not persist the selection a
        // second time.
        private set
        {
            if (_linkPresets == value)
            {
                return;
            }

            _linkPresets = value;
            Debug.Log($"++++++ update LinkPresets, items in new collection: {value?.Count}");
            _selectedPreset = FindMediator(ProjectItemHelperShared.ReadSelectedPresetId(Adapter.item?.CloudUUID));
            FireRepaintRequest();
        }
    }

    /// <summary>
    /// Returns null when there are no presets, the preset whose GUID matches when one exists, and
    /// ProjectSelectedLinksPreset.Default otherwise. For example, a stored GUID that no longer
    /// exists in the list falls back to Default.
    /// </summary>
    private ProjectSelectedLinksPreset FindMediator(string presetGUID)
    {
        if (!(_linkPresets?.Count > 0))
            return null;
        foreach (INamed item in _linkPresets)
        {
            ProjectSelectedLinksPreset mediator = item as ProjectSelectedLinksPreset;
            if (mediator?.GUID == presetGUID)
            {
                return mediator;
            }
        }
        return ProjectSelectedLinksPreset.Default;
    }

    private bool _isGettingPresetsProcessActive;

    public bool IsGettingPresetsProcessActive
    {
        get => _isGettingPresetsProcessActive;
        set
        {
            if (_isGettingPresetsProcessActive == value)
                return;
            _isGettingPresetsProcessActive = value;
            FireRepaintRequest();
        }
    }

    private ProjectInfoData _adapter;

    public ProjectInfoData Adapter
    {
        get => _adapter;
        set
        {
            // An equal adapter leaves running loads alone; a different one resets the data through
            // UpdateData.
            if (_adapter.Equals(value))
            {
                return;
            }
            _adapter = value;
            UpdateData();
            FireRepaintRequest();
        }
    }

    private CancellationTokenSource _dataCancellationTokenSource;

    private CancellationTokenSource DataCancellationTokenSource
    {
        get => _dataCancellationTokenSource;
        // Replacing the source cancels and disposes the previous one, so loads started for an
        // earlier adapter receive cancellation. Assigning null only performs that cleanup.
        set
        {
            if (_dataCancellationTokenSource != null)
            {
                Debug.Log($"+++++++++ cancel and dispose ProjectInfoPopup data token: {_dataCancellationTokenSource.Token.GetHashCode()}");
                _dataCancellationTokenSource.Cancel();
                _dataCancellationTokenSource.Dispose();
            }
            _dataCancellationTokenSource = value;
            Debug.Log($"+++++++++ new ProjectInfoPopup data token: {_dataCancellationTokenSource?.Token.GetHashCode()}");
        }
    }

    /// <summary>
    /// This only cancels; the source itself stays until the next UpdateData replaces it.
    /// </summary>
    private void CancelDataSizeAndLinkPresets()
    {
        DataCancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// Clears presets and selection through the backing fields, so nothing is persisted, then
    /// resets the size and progress flags before new loads start.
    /// </summary>
    public void UpdateData()
    {
        _selectedPreset = null;
        _linkPresets = null;
        DataSize = 0;
        IsGettingSizeProcessActive = false;
        IsGettingPresetsProcessActive = false;
        if (_adapter.item != null)
        {
            // Loads start only for a non-null item, and the preset request runs only for cloud
            // items.
            DataCancellationTokenSource = new CancellationTokenSource();
            DataSizeUpdate();
            if (_adapter.item.IsCloud)
                LinkPresetsUpdate();
        }
        else
        {
            DataCancellationTokenSource = null;
        }

        // An offline cloud project whose cache cannot be cleared minimizes the popup right away.
        if (Adapter.IsCloudProject && (!Adapter.item.IsValidCloud || !Web.LastConnected))
        {
            if (!Adapter.IsCacheClearable)
                Minimized = true;
        }
        FireRepaintRequest();
    }

    /// <summary>
    /// Runs as async void; a failed request yields 0 as the size. The captured project reference is
    /// compared after the await, so a result for an earlier item is dropped, and the progress flag
    /// then stays as UpdateData left it for the new item.
    /// </summary>
    private async void DataSizeUpdate()
    {
        IsGettingSizeProcessActive = true;
        var projectReference = _adapter.item.Reference;
        int hash = DataCancellationTokenSource.Token.GetHashCode();
        Debug.Log($"++++++ request ProjectDataSizeUpdate: {hash}");
        var size = await AppOp.Exec.App(DataCancellationTokenSource.Token, "ProjectDataSizeUpdate", ctx =>
        {
            return ralveto.Utils.ProjectCacheSizeAsync(ctx, projectReference);
        }, ex => {
            return 0L;
        });
        Debug.Log($"++++++ ProjectDataSizeUpdate finished with token: {hash}, current token: {DataCancellationTokenSource.Token.GetHashCode()}");
        // Returns without applying the size once the application-wide resource guard token has
        // been cancelled.
        if (AppOp.ResourceGuard.App.Token.IsCancellationRequested)
            return;
        if (_adapter.item == null || _adapter.item.Reference != projectReference)
            return;
        IsGettingSizeProcessActive = false;
        DataSize = size;
    }

    /// <summary>
    /// The presets are applied only when the request reports success. The progress flag is cleared
    /// in every case.
    /// </summary>
    private async void LinkPresetsUpdate()
    {
        IsGettingPresetsProcessActive = true;
        (ResultInfo resultInfo, var presets) = await ProjectInfoHelperShared.RequestLinkPresetsAsync(Adapter.item.CloudUUID, DataCancellationTokenSource.Token);
        IsGettingPresetsProcessActive = false;
        if (resultInfo.IsOk)
            LinkPresets = presets;
    }

    private long _dataSize;

    public long DataSize
    {
        get => _dataSize;
        set
        {
            if (_dataSize == value)
            {
                return;
            }
            _dataSize = value;
            FireRepaintRequest();
        }
    }

    private bool _isGettingSizeProcessActive;

    public bool IsGettingSizeProcessActive
    {
        get => _isGettingSizeProcessActive;
        set
        {
            if (_isGettingSizeProcessActive == value)
            {
                return;
            }
            _isGettingSizeProcessActive = value;
            FireRepaintRequest();
        }
    }

    private Action _openCallback;
    private Action _downloadCacheCallback;
    private Action _deleteDataCallback;
    private Action _removeCallback;

    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

    protected override void Start()
    {
        base.Start();
        // The callback receives the minimized flag, so visibility observers get its inverse.
        OriginalStateChanged += miniized => {
            VisibleProp.Value = !miniized;
            FireRepaintRequest();
        };
        VisibleProp.Value = Visible;
        closeElement.clickCallback += () => {
            CancelDataSizeAndLinkPresets();
            Minimized = true;
        };            
        blockerElement.clickCallback += () => { };
        openProjectElement.clickCallback += () => {
            if (_openCallback != null)
            {
                // Dismiss Data Size downloading 
                CancelDataSizeAndLinkPresets();
                _openCallback();
            }
        };
        // This button, and the delete and archive buttons below it, request a repaint even when no
        // callback was supplied.
        updateForFieldElement.clickCallback += () => {
            if (_downloadCacheCallback != null)
            {
                // Dismiss Data Size downloading 
                CancelDataSizeAndLinkPresets();
                _downloadCacheCallback();
            }
            FireRepaintRequest();
        };
        deleteDataElement.clickCallback += () => {
            if (_deleteDataCallback != null)
            {
                // Dismiss Data Size downloading 
                CancelDataSizeAndLinkPresets();
                _deleteDataCallback();
            }
            FireRepaintRequest();
        };
        archiveElement.clickCallback += () => {
            if (_removeCallback != null)
            {
                // Dismiss Data Size downloading 
                CancelDataSizeAndLinkPresets();
                _removeCallback();
            }
            FireRepaintRequest();
        };
        // A clicked item that is not a ProjectSelectedLinksPreset becomes a null selection, which
        // is stored but not persisted.
        linkPresetCombobox.ItemWasClicked += item => {
            ProjectSelectedLinksPreset mediator = item as ProjectSelectedLinksPreset;
            SelectedPreset = mediator;
        };
        InitializeHotkeys();
        IGUIMsg_VisibilityObserver.RegisterS(VisibleProp);
        IGUIMsgWithScroll_VisibilityObserver.RegisterS(VisibleProp);
    }

    /// <summary>
    /// Repaints are deferred while hidden; the flag stays set until the popup is visible again.
    /// </summary>
    private void Update()
    {
        if (!Visible)
            return;
        if (doesNeedRefresh)
        {
            Repaint();
            doesNeedRefresh = false;
        }
    }

    /// <summary>
    /// The popup minimizes on any screen change except to the message box or the project gallery.
    /// </summary>
    protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {
        if (to == ScreensEnum.MEASSAGE_BOX) 
            return;
        if (to == ScreensEnum.PROJECTS_GALLERY_SCREEN)
            return;
        Minimized = true;
    }

    public static ProjectInfoPopup Instance => Singleton<ProjectInfoPopup>.Instance;

    public static bool IsViewInstantiated => Singleton<ProjectInfoPopup>.IsInstantiated();

    /// <summary>
    /// The adapter is set before un-minimizing, so its loads start first. Every call replaces all
    /// four callbacks, and an omitted one makes its button only cancel nothing and request a
    /// repaint.
    /// </summary>
    public void Show(ProjectInfoData adapter, Action openCallback = null, Action downloadCacheCallback = null, Action clearDataCallback = null, Action removeCallback = null)
    {
        Adapter = adapter;
        Minimized = false;
        _openCallback = openCallback;
        _downloadCacheCallback = downloadCacheCallback;
        _deleteDataCallback = clearDataCallback;
        _removeCallback = removeCallback;
    }

    #region IToggleConsumer

    List<TriggerData> hotkeys = new List<TriggerData> { };

    public void Consume(IReusableData inputData)
    {
        Strategy.Consume(inputData, hotkeys);
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log)
    {
        log.Add(UnityHelpersShared.FullName(this));
        UIHelperShared.Fill(log, hotkeys);
    }

    #endregion

    #region Hotkeys
    private void InitializeHotkeys()
    {
        // Escape acts as the close button. This consumer is registered with Input2 as main logic
        // during Start.
        hotkeys.Add(UIHelper.Generate(closeElement,
            new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)
        ));
        Input2.Instance.RegisterMainLogic(this);
    }
    #endregion

    /// <summary>
    /// The popup counts as active for input whenever it is not minimized.
    /// </summary>
    public bool IsActive => !Minimized;
}
