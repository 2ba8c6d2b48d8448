/*
 * Holds the scene references for the 3D view's toolbar and panels, and hosts a nested "More"
 * dropdown made of registered actions plus two entries that switch between a short and a full
 * toolbar. Init must hand the dropdown the shared full-view property before the open button is
 * used, and RegisterAction fills the action list. The dropdown options are rebuilt from that list
 * on every opening, so visibility and interactability are evaluated afresh each time. Choosing a
 * mode updates the shared property and the persisted setting, and records a statistic. The
 * component also raises OnSaveCurrentLayoutNeeded when the app pauses, resumes or quits.
 */
using System.Collections.Generic;
using UnityEngine;
using ui;
using ui5;
using ui6;
using ralveto;
using UnityEngine.UI;
using System;
using ui6.windows;
using ui6.windows.tree;
using UnityEngine.EventSystems;

public class Panels3D_UI : MonoBehaviour
{
    [SerializeField] public Canvas canvas;
    /// <summary>
    /// Uses an as-cast, so this is null if the canvas transform is not a RectTransform.
    /// </summary>
    public RectTransform RectTransform => canvas.transform as RectTransform;

    [System.Serializable]
    public class MoreContextMenu
    {
        /// <summary>
        /// Always keeps an action in the dropdown in both toolbar modes, while OnlyWhileCollapsed
        /// lists it only while the toolbar is in its short mode.
        /// </summary>
        public enum VisibilityEnum
        {
            Always,
            OnlyWhileCollapsed
        }
        
        /// <summary>
        /// One registered action; the icon is resolved once at registration, while the interactable
        /// state is re-read on each opening.
        /// </summary>
        private struct DataWrapper
        {
            public string NameLocKey;
            public string HotkeyCaption;
            public Sprite Icon;
            public VisibilityEnum VisibilityMode;
            public System.Action ClickCallback;
            public System.Func<bool> InteractableGetter;
            
            public bool IsVisible(bool fullView)
            {
                // For example, an OnlyWhileCollapsed entry with fullView true returns false and is
                // left out of the list.
                return VisibilityMode == VisibilityEnum.Always || (VisibilityMode == VisibilityEnum.OnlyWhileCollapsed && !fullView);
            }
            
            public bool IsInteractable()
            {
                // An action registered without a getter is always interactable.
                return InteractableGetter?.Invoke() ?? true;
            }
        }

        [System.Serializable]
        public struct IconsHolder
        {
            public Sprite FindObject;
            public Sprite SearchSets;
            public Sprite SelectionInspector;
            public Sprite AppearanceProfiler;
            public Sprite AppearanceTemplates;
            public Sprite MoveObjectsTemporarily;
            public Sprite ClashAutomation;
            public Sprite CameraShare;
            public Sprite Video;
            public Sprite Check;
        }
        
        private const string localizationKeySimpleView = "Panels3D.MoreDropdown.SimpleView";
        private const string localizationKeyAdvancedView = "Panels3D.MoreDropdown.AdvancedView";

        /// <summary>
        /// Reads the current settings from the settings service on every access rather than caching
        /// them.
        /// </summary>
        private static settings.ApplicationOptions settingsP => aux.Singleton<SettingsService>.Instance.CurrentSettings;

        [SerializeField] private RectTransform dropdownOpenRT;
        [SerializeField] private ToggleButton6 openDropdownButton;
        [SerializeField] private AppProfiler.Dropdown dropdown;
        [SerializeField] private AppProfiler.DropdownElementBase prefabDropdownChangeModeItem;
        [SerializeField] IconsHolder iconsHolder;
        /// <summary>
        /// Kept in registration order, which is also the order of the dropdown entries; the same
        /// key registered twice appears twice.
        /// </summary>
        private List<DataWrapper> data = new List<DataWrapper>();
        private EventedProperty<bool> toolbarFullView;
        private Properties.DropdownGestureBlocker blocker;

        /// <summary>
        /// Created on first request and cached, so every caller receives the same blocker instance.
        /// </summary>
        public Properties.DropdownGestureBlocker GetBlocker()
        {
            if (blocker == null)
                blocker = new Properties.DropdownGestureBlocker(new[] { dropdown });
            return blocker;
        }

        public void Close()
        {
            dropdown.Hide();
        }

        /// <summary>
        /// Must run before the first click, because OpenDropdown and SetIsToolbarFull read
        /// toolbarFullView.
        /// </summary>
        public void Init(EventedProperty<bool> isFullToolbar)
        {
            toolbarFullView = isFullToolbar;
            openDropdownButton.OnClick.AddListener(DropdownButtonClickedHandler);
        }
        
        /// <summary>
        /// iconGetter is invoked immediately against iconsHolder; passing null leaves the entry
        /// without an icon.
        /// </summary>
        public void RegisterAction(string nameLocKey, System.Func<IconsHolder, Sprite> iconGetter, System.Action clickCallback,
            VisibilityEnum visibilityMode, System.Func<bool> isInteractable = null, string hotkeyCaption = null)
        {
            data.Add(new DataWrapper
            {
                NameLocKey = nameLocKey,
                HotkeyCaption = hotkeyCaption,
                Icon = iconGetter?.Invoke(iconsHolder),
                ClickCallback = clickCallback,
                VisibilityMode = visibilityMode,
                InteractableGetter = isInteractable
            });
        }
        
        /// <summary>
        /// The open button toggles: a click while the dropdown is shown only hides it.
        /// </summary>
        private void DropdownButtonClickedHandler()
        {
            if (dropdown.IsVisible.Value)
            {
                dropdown.Hide();
                return;
            }

            OpenDropdown();
        }

        /// <summary>
        /// The local Add function captures groupId by reference, so registered actions land in
        /// group 0 and the two mode entries in group 1 after the increment.
        /// </summary>
        private void OpenDropdown()
        {
            List<AppProfiler.DropdownOptions> optionsList = new List<AppProfiler.DropdownOptions>();
            int groupId = 0;
            bool isToolbarFull = toolbarFullView.Value;
            foreach (var d in data)
            {
                if (d.IsVisible(isToolbarFull))
                {
                    Add(d.NameLocKey.LocalizeString(), d.ClickCallback, d.Icon, d.IsInteractable(), null, d.HotkeyCaption);
                }
            }
            groupId++;
            // The check sprite marks the current mode; with a full toolbar only the advanced-view
            // entry gets it.
            Add(localizationKeySimpleView.LocalizeString(), () => SetIsToolbarFull(false), isToolbarFull ? null : iconsHolder.Check, true, prefabDropdownChangeModeItem);
            Add(localizationKeyAdvancedView.LocalizeString(), () => SetIsToolbarFull(true), isToolbarFull ? iconsHolder.Check : null, true, prefabDropdownChangeModeItem);
                
            dropdown.SetOptions(optionsList);
            dropdown.OpenBySquareButton(dropdownOpenRT);

            void Add(string caption, Action action, Sprite sprite, bool isInteractable, AppProfiler.DropdownElementBase prefab, string hotkeyCaption = null)
            {
                optionsList.Add(new AppProfiler.DropdownOptions(caption, sprite, prefab, action, groupId, isInteractable, hotkeyCaption));
            }
        }
        
        /// <summary>
        /// Reselecting the current mode returns early, so neither the setting nor the statistics
        /// change.
        /// </summary>
        private void SetIsToolbarFull(bool value)
        {
            if (toolbarFullView.Value == value)
            {
                return;
            }
            toolbarFullView.Value = value;
            settingsP.toolbar3dLastState.Value = value ? settings.LAST_3D_TOOLBAR_STATE.FULL : settings.LAST_3D_TOOLBAR_STATE.SHORT;
            // The statistic is chosen from the value just stored: FULL records SetToolbarModeFull
            // and SHORT records SetToolbarModeAdvanced.
            if (settingsP.toolbar3dLastState.Value == settings.LAST_3D_TOOLBAR_STATE.FULL)
            {
                Statistics.AddStat(vim.StatActionType.SetToolbarModeFull, "App", Application.platform.ToString());
            }
            else
            {
                Statistics.AddStat(vim.StatActionType.SetToolbarModeAdvanced, "App", Application.platform.ToString());
            }
        }
    }
    

    [HeaderAttribute("toolbar")]
    [SerializeField] public AddMarkerButton5 stampsBtn;
    [SerializeField] public AddMarkerButton5 addMarker;

    [SpaceAttribute]
    [SerializeField] public ToggleButton6 viewPointTreeToggleBtn;
    [SerializeField] public Button mapMode;
    [SerializeField] public ToggleActive5 mapContainer;
    [SerializeField] public ToggleButton6 rooms;
    [SerializeField] public ToggleButton6 splitToggleBtn;

    [SpaceAttribute]
    [SerializeField] public Button rullerMode;
    [SerializeField] public Button sectionCut;
    [SerializeField] public ToggleActive5 sectionCutContainer;

    [SpaceAttribute]
    [SerializeField] public ToggleButton6 selectionTreeToggleBtn;
    [SerializeField] public ToggleButton6 propertiesToggleBtn;

    [SerializeField] public ToggleButton6 searchSetToggleBtn;
    [SerializeField] public ToggleActive5 searchSetContainer;

    [SerializeField] public ToggleButton6 findItemsToggleBtn;
    [SerializeField] public ToggleActive5 findItemsContainer;
    
    [SerializeField] public ToggleButton6 selectionInspectorToggleBtn;
    [SerializeField] public ToggleActive5 selectionInspectorContainer;

    [SerializeField] public ToggleButton6 appearanceProfilerToggleBtn;
    [SerializeField] public ToggleActive5 appearanceProfilerContainer;
    
    [SerializeField] public ToggleButton6 appearanceSetsToggleBtn;
    [SerializeField] public ToggleActive5 appearanceSetsContainer;
    
    [SerializeField] public ToggleButton6 clashDetectionToggleBtn;
    [SerializeField] public ToggleActive5 clashDetectionContainer;

    [SpaceAttribute]
    [SerializeField] public Button LoadUnloadLinksBtn;

    [SpaceAttribute]
    public ToggleButton6 MaximizeMinimizeToggleButton;
    public MoreContextMenu MoreDropdown;

    [SpaceAttribute]
    [SerializeField] public GestureSystem gestureSystem;

    [SerializeField] public ui6.windows.tree.WindowsTree tree;
    [SerializeField] public ui6.windows.WindowsDragHandler windowsDragHandler;
    [SerializeField] public ui6.windows.BordersDragHandler bordersDragHandler;

    [SerializeField] public Transform hiddenPanelsHolder;

    [SpaceAttribute]
    public PropertiesViewer propertiesViewer;
    public Properties.PropertiesFacade propertiesFacade;


    /// <summary>
    /// Raised on pause-state changes and on quit so that subscribers can persist the current panel
    /// layout.
    /// </summary>
    public event Action OnSaveCurrentLayoutNeeded;

    bool isPaused = false;
    /// <summary>
    /// isPaused keeps repeated calls with the same state from raising the event again; both
    /// entering and leaving pause trigger a save.
    /// </summary>
    void OnApplicationPause(bool pause)
    {
        if (pause != isPaused)
        {
            isPaused = pause;
            OnSaveCurrentLayoutNeeded?.Invoke();
        }
    }

    void OnApplicationQuit()
    {
        OnSaveCurrentLayoutNeeded?.Invoke();
    }
}
