/*
 * Drives the project properties tab by building a ProjectPropertiesModel for the loaded project
 * when the tab is about to appear and dropping it when it is about to disappear. It repaints the
 * title, owner, thumbnail, and the levels, grids and zones groups from that model, the team
 * manager and the visual tab model. Model changes, project switches, warnings and errors all
 * funnel into FireReqestToRefresh, and notifier connection changes call Refresh directly. Renaming
 * goes through the input window back into the model, and the model's OnChangesShouldApplied runs
 * ApplyChanges. The nested ChangeOwnerController is a pane whose Proceed result starts an owner
 * change through the team manager.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using static amazon.lib.RevisionControl;
using aux;
using ClashDetection;
using input2;
using Localization;
using project.settings;
using Properties;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;
using ralveto;
using static ralveto.Project;
using vim;
using Web = amazon.lib.Web;


public sealed class ProjectPropertiesTab : TabScreen
{
    [Header("Project title")]
    [SerializeField] Text projectNameElement = null;
    [SerializeField] Area5 changeProjectNameElement = null;

    [Header("Project owner")]
    [SerializeField] Text ownerNameElement = null;
    [SerializeField] Text ownerEmailElement = null;
    [SerializeField] Area5 changeOwnerElement = null;
    [SerializeField] ChangeOwnerController changeOwnerController = null;

    [Header("Project thumbnail")]
    [SerializeField] ProjectThumbnail thumbnailController = null;

    [Header("Levels")]
    [SerializeField] GameObject levelsGroup = null;
    [SerializeField] GameObject levelsWarningGroup = null;
    [SerializeField] Area5 changeLevelsElement = null;
    [SerializeField] Text levelLinksElement = null;
    [SerializeField] Text levelWayOfTaggingElement = null;

    [Header("Grids")]
    [SerializeField] GameObject gridsGroup = null;
    [SerializeField] GameObject gridsWarningGroup = null;
    [SerializeField] Area5 changeGridsElement = null;
    [SerializeField] Text gridLinksElement = null;
    [SerializeField] Text gridWayOfTaggingElement = null;

    [Header("Zones")]
    [SerializeField] GameObject zonesGroup = null;
    [SerializeField] GameObject zonesWarningGroup = null;
    [SerializeField] Area5 changeZonesElement = null;
    [SerializeField] Text zoneObjectsElement = null;

    [Header("Warning")]
    [SerializeField] GameObject messageGroup = null;
    [SerializeField] Text messageElement = null;

    /// <summary>
    /// Passed as every color argument to the ModelStateHelper message builders in the three repaint
    /// methods.
    /// </summary>
    const string defaultColor = "FFFFFF";
    /// <summary>
    /// Backing field for Model; it is assigned only through Model, except for its initial value, so
    /// subscribing, unsubscribing and disposing stay paired.
    /// </summary>
    ProjectPropertiesModel _model;
   
    /// <summary>
    /// Pane for choosing a new owner and a replacement role, shown and hidden by toggling
    /// canvas.enabled through IsVisible. It is registered as an input blocker, so while visible it
    /// maps Return and Escape to its buttons and consumes all other input.
    /// </summary>
    [Serializable] sealed class ChangeOwnerController: IToggleConsumer
    {
        [SerializeField] Canvas canvas = null;
        [SerializeField] ZText subTitleElement = null;
        [SerializeField] UsersComboBox ownerSelector;
        [SerializeField] RoleCombobox roleSelector;
        [SerializeField] ui5.MessageController messageController;
        [SerializeField] UnityEngine.UI.Button proceedElement = null;
        [SerializeField] UnityEngine.UI.Button cancelElement = null;

        /// <summary>
        /// Selections made in the two combo boxes; Proceed is enabled only when both are non-null.
        /// </summary>
        TeamUser _newOwner;
        IRightLevelDescriptor _replacementRole;

        /// <summary>
        /// Raised with the current selections; the owning tab hides the pane and then starts the
        /// change.
        /// </summary>
        public Action<TeamUser, IRightLevelDescriptor> OnProceedClicked;
        public Action OnCancelClicked;

        IEnumerable<TriggerData> hotkeys;

        /// <summary>
        /// Returns early while the canvas is disabled, so it must run after the canvas is enabled.
        /// The subtitle falls back to an empty title when no project is loaded.
        /// </summary>
        public void Refresh()
        {
            if (!IsVisible)
                return;

            subTitleElement.text = string.Format(UserText.GetLocalizedString("You are about to change the owner of the project '{0}'"), LoadedProject.Instance != null ? LoadedProject.Instance.Title : string.Empty);
            ownerSelector.Refresh();
            roleSelector.Refresh();

            proceedElement.interactable = NewOwner != null && ReplacementRole != null;
            messageController.Refresh();
        }

        /// <summary>
        /// Must run once before the pane is used; the tab calls it from Awake. Selection callbacks
        /// go through the NewOwner and ReplacementRole setters, so each new pick refreshes the
        /// pane.
        /// </summary>
        public void Initialize()
        {
            proceedElement.onClick.AddListener(ProceedHandler);
            cancelElement.onClick.AddListener(CancelHandler);
            ownerSelector.OnSelectedUserWasChanged += user => NewOwner = user;
            roleSelector.OnSelectedRoleWasChanged += descriptor => ReplacementRole = descriptor;
            InitializeHotkeys();
        }

        /// <summary>
        /// Runs before the canvas is enabled: it subscribes to license changes, asks the team
        /// manager to reload users and rights, and fills the selectors with whatever is already
        /// loaded. RefreshModel runs again on each later OnWasChanged.
        /// </summary>
        void ViewWillAppear()
        {
            messageController.ViewWillAppear();
            Subscribe();
            ProjectTeamManager.Instance?.requestUpdateLicenseUsersAndRights();
            RefreshModel();
        }

        void ViewDidAppear()
        {
            Refresh();
        }

        /// <summary>
        /// Unsubscribes before hiding, so license updates no longer reach the selectors while the
        /// pane is closed.
        /// </summary>
        void ViewWillDisappear()
        {
            Unsubscribe();
            messageController.ClearView();
        }

        /// <summary>
        /// Clears the selections after hiding, so the pane starts empty the next time it opens.
        /// </summary>
        void ViewDidDisappear()
        {
            ResetModel();
            messageController.ViewDidDisappear();
        }

        void Subscribe()
        {
            // Without a license manager there is nothing to listen to, and RefreshModel then hands
            // the selectors null lists.
            if (ProjectTeamManager.LicenseManagerInstance == null)
                return;
            ((IChangeable)ProjectTeamManager.LicenseManagerInstance).OnWasChanged += RefreshModel;
        }

        void Unsubscribe()
        {
            if (ProjectTeamManager.LicenseManagerInstance == null)
                return;
            ((IChangeable)ProjectTeamManager.LicenseManagerInstance).OnWasChanged -= RefreshModel;
        }

        /// <summary>
        /// Writes the fields directly instead of going through the setters, so no Refresh runs
        /// while the pane is being cleared.
        /// </summary>
        public void ResetModel()
        {
            _newOwner = null;
            _replacementRole = null;
            ownerSelector.ResetModel();
            roleSelector.ResetModel();
            messageController.ClearView();
        }

        void RefreshModel()
        {
            // Offers every licensed user except the current owner, as a new list from FindAll. The
            // value is null when the license manager or its user list is missing.
            var users = ProjectTeamManager.LicenseManagerInstance != null && ProjectTeamManager.LicenseManagerInstance.Users != null ? ProjectTeamManager.LicenseManagerInstance.Users.FindAll(u => u != ProjectTeamManager.Instance.Owner) : null;
            ownerSelector.AvailableUsers = users;
            roleSelector.AvailableRoles = ProjectTeamManager.LicenseManagerInstance != null ? ProjectTeamManager.LicenseManagerInstance.AssignableRights : null;
        }

        /// <summary>
        /// Steps run in a fixed order: the Will hook, then the canvas flip, then the Did hook. For
        /// example, showing runs ViewWillAppear (subscribe and load), enables the canvas, then runs
        /// ViewDidAppear, whose Refresh would do nothing before the canvas was on. Assigning the
        /// current value does nothing.
        /// </summary>
        public bool IsVisible
        {
            get { return canvas.enabled; }
            set
            {
                if (IsVisible == value)
                    return;

                if (value)
                    ViewWillAppear();
                else
                    ViewWillDisappear();

                canvas.enabled = value;

                if (IsVisible)
                    ViewDidAppear();
                else
                    ViewDidDisappear();
            }
        }

        /// <summary>
        /// Repeated values are ignored; a real change refreshes the pane, which re-evaluates
        /// whether Proceed is enabled.
        /// </summary>
        TeamUser NewOwner
        {
            get { return _newOwner; }

            set
            {
                if (_newOwner == value)
                    return;
                _newOwner = value;
                Refresh();
            }
        }
        public IRightLevelDescriptor ReplacementRole
        {
            get { return _replacementRole; }

            set
            {
                if (_replacementRole == value)
                    return;
                _replacementRole = value;
                Refresh();
            }
        }

        void ProceedHandler()
        {
            OnProceedClicked?.Invoke(NewOwner, ReplacementRole);
        }

        void CancelHandler()
        {
            OnCancelClicked?.Invoke();
        }

        /// <summary>
        /// Registers this controller as an input blocker; IToggleConsumer.IsActive ties the
        /// blocking to IsVisible.
        /// </summary>
        void InitializeHotkeys()
        {
            Input2.Instance.RegisterBlocker(this);
            hotkeys = GetTriggers();
        }

        IEnumerable<TriggerData> GetTriggers()
        {
            var output = new List<TriggerData>();

            // Return triggers Proceed and Escape triggers Cancel, both with the full-match blocker
            // options.
            output.Add(UIHelperShared.Generate(proceedElement, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)));

            output.Add(UIHelperShared.Generate(cancelElement, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));

            return output;
        }

        /// <summary>
        /// After the hotkeys are matched, all remaining input data is consumed so nothing else
        /// reacts while the pane is active.
        /// </summary>
        void IConsumer.Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, hotkeys);
            inputData.ConsumeAllData();
        }

        void IConsumer.Fill(Input2Log log)
        {
            log.Add(nameof(ChangeOwnerController));
            UIHelperShared.Fill(log, hotkeys, true);
        }

        bool IToggleConsumer.IsActive => IsVisible;
    }

    /// <summary>
    /// Does nothing while the tab is hidden. Without a model the screen is made non-interactive and
    /// the title and thumbnail path fall back to empty strings.
    /// </summary>
    protected override void Refresh()
    {
        if (!IsVisible)
            return;

        base.Refresh();

        Screen.IsInteractable = Model != null;
        projectNameElement.text = Model != null ? Model.ProjectTitle : string.Empty;

        var projectOwner = ProjectTeamManager.Instance != null && ProjectTeamManager.Instance.Owner != null ? ProjectTeamManager.Instance.Owner.FullName : string.Empty;
        // The owner name element is disabled when there is no owner or the owner's name is empty.
        ownerNameElement.enabled = !string.IsNullOrEmpty(projectOwner);
        ownerNameElement.text = projectOwner;

        var projectOwnerEmail = ProjectTeamManager.Instance != null && ProjectTeamManager.Instance.Owner != null ? ProjectTeamManager.Instance.Owner.EMail : string.Empty;
        ownerEmailElement.text = projectOwnerEmail;

        // Owner change needs a live connection, a non-local project and send permission for
        // editProject. Any null along the chain makes a comparison fail, which disables the
        // button.
        var isEditProjectOwnerAvailable = Web.IsConnected == true && LoadedProject.Instance?.IsLocal == false && LoadedProject.Instance?.Params?.Permissions?.IsEnable(vim.Marker.PermissionRole.editProject, vim.Marker.OP.SEND) == true;
        changeOwnerElement.interactable = isEditProjectOwnerAvailable;

        var thumbnailPath = Model != null ? Model.ThumbnailFilePath : string.Empty;
        // With an unchanged path the thumbnail is only refreshed; a different path is assigned
        // instead.
        if (thumbnailController.ThumbnailFilePath == thumbnailPath)
            thumbnailController.Refresh();
        else
            thumbnailController.ThumbnailFilePath = thumbnailPath;

        // Losing the connection closes an open owner pane, and reconnecting does not reopen it.
        if (Web.IsConnected != true)
            changeOwnerController.IsVisible = false;

        changeOwnerController.Refresh();

        RepaintLevelsGroup();
        RepaintGridsGroup();
        RepaintZonesGroup();

        // The warning group is shown only while ReceiveWarning or ReceiveError has left text that
        // ClearTrace has not yet emptied.
        messageGroup.SetActive(!string.IsNullOrEmpty(messageElement.text));
    }

    /// <summary>
    /// Shows the levels group only when the loaded project has a scene; the warning and texts are
    /// still filled in when the group is hidden.
    /// </summary>
    void RepaintLevelsGroup()
    {
        var sceneOpened = LoadedProject.Instance?.IsExistScene() == true;
        levelsGroup.SetActive(sceneOpened);

        var level = VisualTabModelImpl.Instance.Level;
        var (show, mainMessage, linkedMessage) = ModelStateHelper.GetProjectLevelsMessage(level.LinkIdNamed, level.IsUseLevelAbovePoint, defaultColor, defaultColor);
        levelsWarningGroup.SetActive(show);
        levelLinksElement.text = mainMessage;
        levelWayOfTaggingElement.text = linkedMessage;
        // The tagging line is hidden when the helper returns no linked message.
        levelWayOfTaggingElement.gameObject.SetActive(!string.IsNullOrEmpty(levelWayOfTaggingElement.text));
    }

    void RepaintGridsGroup()
    {
        var sceneOpened = LoadedProject.Instance?.IsExistScene() == true;
        gridsGroup.SetActive(sceneOpened);

        var (show, mainMessage, linkedMessage) = ModelStateHelper.GetProjectGridsMessage(VisualTabModelImpl.Instance.Grids, defaultColor);
        gridsWarningGroup.SetActive(show);
        gridLinksElement.text = mainMessage;
        gridWayOfTaggingElement.text = linkedMessage;
        gridWayOfTaggingElement.gameObject.SetActive(!string.IsNullOrEmpty(gridWayOfTaggingElement.text));
    }

    void RepaintZonesGroup()
    {
        var sceneOpened = LoadedProject.Instance?.IsExistScene() == true;
        zonesGroup.SetActive(sceneOpened);

        // Zones carry only a main message, without a second tagging line.
        var (show, mainMessage) = ModelStateHelper.GetProjectZonesMessage(VisualTabModelImpl.Instance.Zones.SearchSetRef, defaultColor);
        zonesWarningGroup.SetActive(show);
        zoneObjectsElement.text = mainMessage;
    }

    /// <summary>
    /// Clears any earlier warning and creates a fresh model; the Model setter subscribes to it and
    /// requests a refresh.
    /// </summary>
    public override void ViewWillAppear()
    {
        base.ViewWillAppear();

        ClearTrace();
        Model = new ProjectPropertiesModel(LoadedProject.Instance);
    }

    public override void ViewDidAppear()
    {
        base.ViewDidAppear();
        // Requests the refresh only now, because Refresh returns early while the tab is hidden.
        FireReqestToRefresh();
    }

    /// <summary>
    /// Setting Model to null unsubscribes from and disposes the model; the owner pane is also
    /// closed.
    /// </summary>
    public override void ViewWillDisappear()
    {
        base.ViewWillDisappear();
        thumbnailController.ResetModel();
        Model = null;
        changeOwnerController.IsVisible = false;
    }

    public override void ResetModel()
    {
        base.ResetModel();
        changeOwnerController.ResetModel();
        Model?.Reset();
    }

    /// <summary>
    /// Subscriptions made here last for the tab's lifetime, including while it is hidden.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        // A project switch passes only the new project on, reusing the properties-changed handler.
        LoadedProject.OnProjectWasChanged += (from, to) => HandleLoadedProjectChanged(to);
        LoadedProject.OnProjectPropertiesWereChanged += HandleLoadedProjectChanged;
        VisualTabModelImpl.Instance.OnModelWasChanged += FireReqestToRefresh;

        changeProjectNameElement.onPointerClickWasOccurred += HandleChangeProjectNameClick;
        changeOwnerElement.onPointerClickWasOccurred += HandleChangeOwnerClick;

        thumbnailController.Initialize();
        // Thumbnail picks are written into the model when there is one and are dropped otherwise.
        thumbnailController.OnThumbnailFilePathWasChanged += to =>
        {
            if (Model == null)
                return;
            Model.ThumbnailFilePath = to;
        };

        changeOwnerController.Initialize();
        changeOwnerController.OnCancelClicked += () => changeOwnerController.IsVisible = false;
        changeOwnerController.OnProceedClicked += HandlerOnProccedChangeOwner;

        // When IsIOSSharedLocation is true, the levels, grids and zones buttons are disabled.
        TypeHelperShared.SetHandlerAndCall(RuntimePropertiesShared.Instance.IsIOSSharedLocation, value => {
            changeLevelsElement.interactable = !value;
            changeGridsElement.interactable = !value;
            changeZonesElement.interactable = !value;
        });
        changeLevelsElement.onPointerClickWasOccurred += data => ProjectHelper.ShowProjectLevelsCustomizationPopup();
        changeGridsElement.onPointerClickWasOccurred += data => ProjectHelper.ShowProjectGridsCustomizationPopup();
        changeZonesElement.onPointerClickWasOccurred += data => ProjectHelper.ShowProjectEvvirelZonePopup(null);

        // Connection changes call Refresh directly, so the owner button and owner pane follow
        // Web.IsConnected.
        Web.OnNotifierRoomLost += Refresh;
        Web.OnNotifierRoomEstablished += Refresh;
    }

    /// <summary>
    /// Warnings and errors both replace the message text; it is cleared on the next model change or
    /// the next appearance.
    /// </summary>
    protected override void ReceiveWarning(string message, string title)
    {
        messageElement.text = message;
        FireReqestToRefresh();
    }

    protected override void ReceiveError(string message, string title)
    {
        messageElement.text = message;
        FireReqestToRefresh();
    }

    void ClearTrace()
    {
        messageElement.text = string.Empty;
    }

    void HandleProjectTitleWasChanged(string newTitle)
    {
        if (Model == null)
            return;
        Model.ProjectTitle = newTitle;
    }

    /// <summary>
    /// Builds a fresh model only while the tab is visible. Otherwise it drops the model, so a
    /// hidden tab holds none until ViewWillAppear creates one.
    /// </summary>
    void HandleLoadedProjectChanged(ralveto.Project project)
    {
        if (project != null && IsVisible)
        {
            Model = new ProjectPropertiesModel(project);
            return;
        }

        Model = null;
    }

    /// <summary>
    /// Opens the input window prefilled with the title currently shown; the entered text comes back
    /// through HandleProjectTitleWasChanged into the model.
    /// </summary>
    void HandleChangeProjectNameClick(PointerEventData data)
    {
        if (Model == null)
            return;

        var title = UserText.GetLocalizedString("Rename project");
        var message = string.Empty;
        var hint = UserText.GetLocalizedString("Project name");
        InputWindow.Instance.Show(null, title, message, hint, null, HandleProjectTitleWasChanged, null, projectNameElement.text);
    }

    void HandleChangeOwnerClick(PointerEventData data)
    {
        if (Model == null)
            return;
        changeOwnerController.IsVisible = true;
    }

    /// <summary>
    /// Runs when the model raises OnChangesShouldApplied. A null process means the model had
    /// nothing to apply and is reported as an error.
    /// </summary>
    void ApplyChanges()
    {
        if (Model == null)
            return;

        var process = Model.ApplyChanges();

        if (process != null)
            ApplyChangesProcess(process);
        else
            Trace.Error("Nothing changed".LocalizeString());
    }

    /// <summary>
    /// Hides the pane first, so it closes even when the arguments or the team manager are missing.
    /// </summary>
    void HandlerOnProccedChangeOwner(TeamUser newOwner, IRightLevelDescriptor replacementRole)
    {
        changeOwnerController.IsVisible = false;

        if (ProjectTeamManager.Instance == null || newOwner == null || replacementRole == null)
            return;

        var process = ProjectTeamManager.Instance.ChangeOwner(newOwner, replacementRole);
        if (process != null)
            ApplyChangesProcess(process);
        else
            Trace.Error(UserText.GetLocalizedString("Nothing changed"));
    }

    /// <summary>
    /// True only while none of the listed windows, popups or native dialogs is open.
    /// </summary>
    public override bool IsWhitelistState =>
        !InputWindow.Instance.IsActive &&
        !LevelsCustomizationPopup.Instance.IsVisible.Value &&
        !GridsCustomizationPopup.Instance.IsVisible.Value &&
        !EvvirelZonePickerPopup.Instance.IsActive &&
        !NativeDialogs.IsNativeDialogVisible;

    /// <summary>
    /// Unsubscribes from and disposes the old model before switching, subscribes to the new one,
    /// and requests a refresh after any real change, including a change to null.
    /// </summary>
    ProjectPropertiesModel Model
    {
        get => _model;

        set
        {
            if (_model == value)
                return;

            if (_model != null)
            {
                UnSubscribe(_model);
                _model.Dispose();
            }

            _model = value;

            if (_model != null)
                Subscribe(_model);

            FireReqestToRefresh();
        }
    }

    /// <summary>
    /// A model change both requests a refresh and clears the warning text, so a stale message
    /// disappears once the data changes.
    /// </summary>
    void Subscribe(ProjectPropertiesModel model)
    {
        model.OnModelWasChanged += FireReqestToRefresh;
        model.OnModelWasChanged += ClearTrace;
        model.OnChangesShouldApplied += ApplyChanges;
        model.OnIsRequestInProgressWasChanged += FireOnIsRequestInProgressWasChanged;
    }

    void UnSubscribe(ProjectPropertiesModel model)
    {
        model.OnModelWasChanged -= FireReqestToRefresh;
        model.OnModelWasChanged -= ClearTrace;
        model.OnChangesShouldApplied -= ApplyChanges;
        model.OnIsRequestInProgressWasChanged -= FireOnIsRequestInProgressWasChanged;
    }

    /// <summary>
    /// Forwards the model's flag, which is false without a model; the model's change event is
    /// re-raised through FireOnIsRequestInProgressWasChanged.
    /// </summary>
    public bool IsRequestInProgress => Model != null && Model.IsRequestInProgress;
    public event Action OnIsRequestInProgressWasChanged;

    void FireOnIsRequestInProgressWasChanged()
    {
        OnIsRequestInProgressWasChanged?.Invoke();
    }

    /// <summary>
    /// Adds no triggers of its own beyond the base ones.
    /// </summary>
    protected override IEnumerable<TriggerData> GetTriggers()
    {
        var output = new List<TriggerData>();
        output.AddRange(base.GetTriggers());
        return output;
    }
}
