/*
 * Drives the properties panel UI. Awake wires buttons to the events this class exposes, prepares
 * row pools and sets up two evented flags: one triggers a canvas refresh, the other toggles the
 * exit-last-interacted button. Visibility is held in the canvas enabled state, and showing the
 * panel reactivates and dirties the list builder. ApplyConnection sizes the panel from a facade
 * connection and the bottom toolbar height, and passes the connection's hide flag on to the button
 * state. Panel members forward to panelElement, which must be assigned before they, SetVisible or
 * FixedUpdate run.
 */
using AppProfiler;
using aux;
using System;
using ui6;
using ui6.windows;
using ui6.windows.tree;
using UnityEngine;
using UnityEngine.UI;

public class PropertiesViewer : MonoBehaviour, IPanel3D_UI
{
    /// <summary>
    /// Connection values: 400 wide, inset 48 from the top, 0 extra at the bottom, and no button
    /// hidden or feature disabled.
    /// </summary>
    public class DefaultPropertiesFacadeConnection : Properties.IPropertiesFacadeConnection
    {
        public int width => 400;
        public int offsetTop => 48;
        public int offsetBot => 0;
        public bool hideLastInteractedButton => false;
        public bool isManagerCustomPropertiesDisabled => false;
        public bool disableFindObjectsButton => false;
    }

    /// <summary>
    /// Returns the same values as DefaultPropertiesFacadeConnection, but as a separate type.
    /// </summary>
    public class IssueTrackerPropertiesFacadeConnection : Properties.IPropertiesFacadeConnection
    {
        public int width => 400;
        public int offsetTop => 48;
        public int offsetBot => 0;
        public bool hideLastInteractedButton => false;
        public bool isManagerCustomPropertiesDisabled => false;
        public bool disableFindObjectsButton => false;
    }

    /// <summary>
    /// Mirrors whether the main content canvas is enabled. Its handler calls the pixel-perfect
    /// refresh hack when the value is true.
    /// </summary>
    private EventedProperty<bool> canvasShowed = new EventedProperty<bool>();
    private IsLastInteractedButtonEnabled isLastInteractedButtonEnabled = new IsLastInteractedButtonEnabled();

    public CustomHeightListBuilder5 listBuilder = new CustomHeightListBuilder5();

    [SerializeField]
    private Canvas canvas;

    public PropertiesElementCategory prefabCategory;
    public PropertiesElementProps prefabProps;

    public AppProfiler.Dropdown CategoryDropDown;

    public AppProfiler.Dropdown SearchSetDropdown;
    public AppProfiler.Dropdown PresetContextmenu;
    public AppProfiler.Dropdown PropRightClickMenu;
    [SerializeField] private Button ClickNowhereArea;
    public Sprite SharedIcon;
    public DropdownElement PresetContextMenuMainBtn;
    public RectTransform PropertiesParentRT;
    public MultiStateButton6 SelectAllBtn;
    public IntervalsHighlight intervalHighlight;
    public ScrollRect scrollRect;

    [SerializeField] private Button ExitLastInteractedMode;
    [SerializeField] private Text LastInteractedText;

    [SerializeField] private GameObject NoItemsSelectedObj;

    public event Action OnClickNowhere;
    public event Action OnClickExitLastInteracted;

    public RightClickArea DefaultModeRightClickArea;
    public RightClickArea NothingSelectedModeRightClickArea;

    [Header("Favorite Category")]
        public PropertiesElementCategory FavoriteCategoryViewer;
        public Text CurrentPresetLabel;
        public Text favoriteCategoryName;

        public LayoutElement favoriteCategoryNameElement;
        public Image IconIsCurrentPresetShared;
        public AppProfiler.Dropdown PresetsDropdown;
        public DropdownButton PresetBtn;
        public DropdownButton PresetContextMenuBtn;

    [Header("Common Props Layer")]
        public GameObject CommonPropsMsgBox;
        public Text CommonPropsText;
        public Button CommonPropsExitBtn;

    [Header("Toolbar")]
        public Button AddToFavoriteBtn;
        public DropdownButton SearchSetBtn;
        public DropdownButton ContextMenuBtn;

    [Header("Multiselection")]
        public GameObject MultiselectionLayer;
        public Text MultiselectionLabel;
        public Button ShowCommonPropertiesBtn;
        public Button AddCustomPropertyBtn;
        public Button ImportFromXLSBtn;
        public Button ShowLastInteractedBtn;
        public GameObject LastInteractedLayer;
        [SerializeField] private Text LastInteractedBtnText;

        public event Action OnClickShowLastInteracted;

    [Header("Find Section")]
        public GameObject FindLayer;
        public SimpleFilterViewImpl5 SimpleFilterView;

        public Text FindedObjectCountLabel;
        public Button FindedSelectPrevBtn;
        public Button FindedSelectNextBtn;

    public GUIGesturesHandler5 GestureBlocker;

    public WindowId Id => WindowId.Properties;

    public bool IsVisible => canvas.enabled;

    Properties.IPropertiesFacadeConnection _currentPropertiesFacadeConnection;

    private void Awake()
    {
        // Each lambda reads its event when the button is clicked, so listeners subscribed after
        // Awake are still reached.
        ClickNowhereArea.onClick.AddListener(() => { OnClickNowhere?.Invoke(); });
        ExitLastInteractedMode.onClick.AddListener(() => { OnClickExitLastInteracted?.Invoke(); });
        ShowLastInteractedBtn.onClick.AddListener(() => { OnClickShowLastInteracted?.Invoke(); });

        prefabCategory.CreatePool(10);
        prefabProps.CreatePool(10);

        canvasShowed.SetHandlerAndCall(value => { if (value) HelperV5.HackRefreshCanvasPixelPerfect(gameObject); });

        isLastInteractedButtonEnabled.SetHandlerAndCall(
            value => { ExitLastInteractedMode.gameObject.SetActive(value); }
        );
    }

    public void SetVisible(bool value)
    {
        // The previous state is captured so the refresh hack runs only when the panel goes from
        // shown to hidden. True then false triggers it; false then false does not.
        bool isWhasEnabled = canvas.enabled;
        canvas.enabled = value;
        if (isWhasEnabled && !value) panelElement.RefreshCanvasHack();

        // The list builder is active only while the panel is visible. Every SetVisible(true) marks
        // it dirty, even if the panel was already shown, so its content is rebuilt.
        listBuilder.IsActive = value;
        if (value) listBuilder.SetDirty();
    }
    void FixedUpdate()
    {
        // Reads panelElement's main content canvas, not this object's own canvas field, so the
        // refresh follows that canvas.
        canvasShowed.Value = panelElement.mainContentCanvas.enabled;
    }

    public void SetLastInteractedMode(bool value) => isLastInteractedButtonEnabled.SetIsEnabled(value);
    public void SetLastInteractedText(string lastInteractedName, int count)
    {
        // The format string is localized first and then filled. For example, count 5 and name Wall
        // give "5 items Selected. Showing last interacted: Wall" for the untranslated text. The
        // button label gets only the name.
        var text = string.Format(
            UserText.GetLocalizedString("{0} items Selected. Showing last interacted: {1}"),
            count, lastInteractedName
        );

        LastInteractedBtnText.text = lastInteractedName;
        LastInteractedText.text = text;
    }
    public void SetIsNoItemsSelectedEnabled(bool value) => NoItemsSelectedObj.SetActive(value);

    #region IPanel3D_UI

        public WindowsNode Node { get; set; }

        /// <summary>
        /// Value is true only when the mode is enabled and the connection does not ask to hide the
        /// button. For example, enabled with no connection gives true, while enabled with a hiding
        /// connection gives false.
        /// </summary>
        private class IsLastInteractedButtonEnabled : EventedProperty<bool>
        {
            bool hideLastInteractedButton;
            bool isEnabled;
            public void SetIsEnabled(bool value)
            {
                if (isEnabled != value)
                {
                    isEnabled = value;
                    Refresh();
                }
            }
            public void ApplyConnection(Properties.IPropertiesFacadeConnection propertiesFacadeConnection)
            {
                // A null connection counts as not hiding, so clearing the connection shows the
                // button again if the mode is enabled.
                bool _hideLastInteractedButton = propertiesFacadeConnection != null && propertiesFacadeConnection.hideLastInteractedButton;

                if (hideLastInteractedButton != _hideLastInteractedButton)
                {
                    hideLastInteractedButton = _hideLastInteractedButton;
                    Refresh();
                }
            }
            void Refresh()
            {
                Value = !hideLastInteractedButton && isEnabled;
            }
        }

        public void ApplyConnection(Properties.IPropertiesFacadeConnection connection)
        {
            // Geometry changes only for a non-null connection. A null one keeps the current size
            // and position, but still replaces the stored connection and resets the hide flag.
            if (connection != null)
            {
                var BOTTOM_TOOLBAR_HEIGHT = MainBottomToolbarExpanderer.Instance.BottomToolbarHeight;
                // The bottom offset is the toolbar height plus offsetBot; for example, 40 + 0 sets
                // offsetMin.y to 40 from the bottom anchor. The top edge sits offsetTop below the
                // top anchor, which is 48 for both nested connections. The width becomes
                // connection.width.
                var height = (BOTTOM_TOOLBAR_HEIGHT + connection.offsetBot);

                RectTransform.offsetMax = new Vector2(RectTransform.offsetMax.x, -connection.offsetTop);
                RectTransform.offsetMin = new Vector2(RectTransform.offsetMin.x, height);
                RectTransform.sizeDelta = new Vector2(connection.width, RectTransform.sizeDelta.y);
            }

            _currentPropertiesFacadeConnection = connection;
            isLastInteractedButtonEnabled.ApplyConnection(connection);
        }

        /// <summary>
        /// Layout members read panelElement on each access instead of caching its values.
        /// </summary>
        public RectTransform RectTransform => panelElement.rt;
        public RectTransform DragableArea => panelElement.dragableArea;
        public Vector2 MinimumSize => panelElement.minimumSize;
        public Vector2 PreferredSize => panelElement.preferredSize;


        public string DevTitle => "Properties";

        public Panel3D_UI_Simple panelElement;

        /// <summary>
        /// Subscriptions go straight to panelElement's events, so this class never raises OnExpand
        /// or OnClose itself.
        /// </summary>
        public event Action OnExpand
        {
            add => panelElement.OnExpand += value;
            remove => panelElement.OnExpand -= value;
        }

        public event Action OnClose
        {
            add => panelElement.OnClose += value;
            remove => panelElement.OnClose -= value;
        }

        public void HandleNodeSizeChanged(Vector2 nodeEstimateSize) => panelElement.HandleNodeSizeChanged(nodeEstimateSize);
        public void ShowAffectedByDrag(bool willBeCollapsedByDrag) => panelElement.ShowAffectedByDrag(willBeCollapsedByDrag);

    #endregion

}
