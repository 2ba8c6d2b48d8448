/*
 * Drives the map screen's UI from a MapModel held in an observable property. Assigning a model
 * links its change event to repaint requests and passes the model to the levels controller.
 * Repaint requests only set a flag, and Update applies them at most once per frame while the
 * screen is visible. Toggle clicks flip model booleans, while close, zoom and hotkeys surface as
 * events. Disappearing clears the model and resets levels, room views and the cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using application.logic;
using aux;
using input2;
using project.settings;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static aux.ModelStateHelper;

namespace ui5
{
    public sealed class MapScreen : Screen5
    {
        #region Fields
        /// <summary>
        /// Holds the current map model. Start attaches SubscribeToModel to its OnChanged event.
        /// </summary>
        public readonly EventedProperty<MapModel> Model = new EventedProperty<MapModel>();
        
        [Space, SerializeField] private LevelsController levelsController;
        [SerializeField] private MapRoomsPresenter roomsPresenter;

        [Space, Header("Zoom"), SerializeField] private Area5 zoomInElement;
        [SerializeField] private Area5 zoomOutElement;

        [Header("Map state"), SerializeField] private MultistateArea5 eyeLevelOffsetElement;
        [SerializeField] private MultistateArea5 roomsElement;

        [Space, SerializeField] private MultistateArea5 toggleGridsButton;
        [SerializeField] private Area5 editGridsButton;
        [SerializeField] private GameObject warningGroup;
        [SerializeField] private StaticTooltip warningTooltip;
        
        [Header("Common"), SerializeField] private Area5 closeElement;
        #endregion

        #region Properties
        public static MapScreen Instance => Singleton<MapScreen>.Instance;
        public static bool IsViewInstantiated => Singleton<MapScreen>.IsInstantiated();
        #endregion

        #region Methods
        /// <summary>
        /// Only marks the screen dirty. The real Repaint runs in Update, so several changes within
        /// one frame cost one repaint.
        /// </summary>
        public void FireRepaintRequest() => doesNeedRepaint = true;
        #endregion

        #region Event handlers
        public event Action OnCloseWasClicked;
        private void FireOnCloseWasClicked() => OnCloseWasClicked?.Invoke();
        public event Action OnZooomInWasClicked;
        private void FireOnZooomInWasClicked() => OnZooomInWasClicked?.Invoke();
        public event Action OnZoomOutWasClicked;
        private void FireOnZoomOutWasClicked() => OnZoomOutWasClicked?.Invoke();
        #endregion
        
        #region I\GUI Repainting
        private void Repaint()
        {
            // Multistate elements use state 1 for on and 0 for off. With no model, every toggle
            // shows as off.
            eyeLevelOffsetElement.State = Model.Value != null && Model.Value.IsEyeOffsetEnabled.Value ? 1 : 0;
            roomsElement.State = Model.Value != null && Model.Value.AreRoomsEnabled.Value ? 1 : 0;

            RepaintGridsGroup();
        }

        private void RepaintGridsGroup()
        {
            // Without a model the grid counts as disabled, which also hides the warning further
            // down.
            bool isMapGridEnabled = Model.Value?.IsGridEnabled.Value ?? false;
            toggleGridsButton.State = isMapGridEnabled ? 1 : 0;
            
            // Editing is allowed only when a project is loaded, it enables the
            // MapGridLinkInitialize operation, and the iOS shared-location flag is off. With no
            // project loaded, the result is false.
            bool gridEditorCanBeEnabled = (LoadedProject.Instance?.IsEnable(vim.Marker.OP.MapGridLinkInitialize, true) ?? false)
                && !RuntimePropertiesShared.Instance.IsIOSSharedLocation.Value;
            editGridsButton.interactable = gridEditorCanBeEnabled;
            
            // The warning check runs only for an enabled grid. Otherwise the message stays empty,
            // which clears any earlier tooltip text.
            var hasMissedOrNoModelMapGrid = false;
            var message = string.Empty;
            if (isMapGridEnabled)
            {
                var (item1, item2) =
                    ModelStateHelper.GetMapGridMissingOrNoModelWarning(
                        project.settings.VisualTabModelImpl.Instance.Grids.LinkIdNameds, true);
                hasMissedOrNoModelMapGrid = item1;
                message = item2;
            }

            warningTooltip.Text = message;
            // Shown only when the grid is on and the helper reported missing or model-less grids.
            warningGroup.SetActive(isMapGridEnabled & hasMissedOrNoModelMapGrid);
        }

        /// <summary>
        /// 3D room drawing happens when a caller supplies a camera, not in Update. It receives null
        /// when no model is set.
        /// </summary>
        public void Repaint3d(Camera camera) => roomsPresenter.Repaint(Model.Value, camera);
        #endregion

        #region Events
        /// <summary>
        /// Builds a new list on every read. Escape and M both lead to the close event.
        /// </summary>
        public IList<TriggerData> Hotkeys
        {
            get
            {
                return new List<TriggerData>()
                {
                    new TriggerData("Close Escape", FireOnCloseWasClicked, KeyCode.Escape),
                    new TriggerData("Close M", FireOnCloseWasClicked, KeyCode.M),
                };
            }
        }
        #endregion

        #region MonoBehaviour
        protected override void Awake()
        {
            base.Awake();
            forceHideOnStart = false;
        }
        
        protected override void Start()
        {
            base.Start();
            // This is attached only in Start, so a model assigned earlier never raises the
            // handler. The check at the end of Start covers that case.
            Model.OnChanged += SubscribeToModel;
            // Each toggle flips one model boolean and is ignored while no model is set. The screen
            // is not repainted here directly.
            eyeLevelOffsetElement.Area.onPointerClickWasOccurred += (_) => { if(Model.Value != null) Model.Value.IsEyeOffsetEnabled.Value = !Model.Value.IsEyeOffsetEnabled.Value;} ;
            roomsElement.Area.onPointerClickWasOccurred += (_) => { if(Model.Value != null) Model.Value.AreRoomsEnabled.Value = !Model.Value.AreRoomsEnabled.Value;} ;
            toggleGridsButton.Area.onPointerClickWasOccurred += _ => { if(Model.Value != null) Model.Value.IsGridEnabled.Value = !Model.Value.IsGridEnabled.Value;};
            editGridsButton.onPointerClickWasOccurred += _ => ProjectHelper.ShowProjectGridsCustomizationPopup();
            
            closeElement.onPointerClickWasOccurred += _ => FireOnCloseWasClicked();
            zoomInElement.onPointerClickWasOccurred += _ => FireOnZooomInWasClicked();
            zoomOutElement.onPointerClickWasOccurred += _ => FireOnZoomOutWasClicked();

            if (Model.Value != null)
                SubscribeToModel(Model.Value);
        }

        /// <summary>
        /// Handles both first and replacement models. A non-null model gets its change event linked
        /// to repaint requests. Null is still passed to the levels controller and still triggers a
        /// repaint.
        /// </summary>
        private void SubscribeToModel(MapModel value)
        {
            if (value != null)
            {
                value.OnWasChanged += FireRepaintRequest;
            }

            levelsController.Model = value;
            FireRepaintRequest();
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to) { }
        private bool doesNeedRepaint;

        /// <summary>
        /// While the screen is hidden the flag is kept, so a pending repaint runs on the first
        /// visible frame.
        /// </summary>
        private void Update()
        {
            if (!IsVisible)
                return;
            if (doesNeedRepaint)
            {
                Repaint();
                doesNeedRepaint = false;
            }
        }

        protected override void ViewDidAppear()
        {
            base.ViewDidAppear();
            FireRepaintRequest();
        }

        protected override void ViewDidDisappear()
        {
            base.ViewDidDisappear();
            // The model is cleared first, then the levels controller, room views and cursor are
            // reset. The screen stays empty until a model is assigned again.
            Model.Value = null;
            levelsController.ResetController();
            roomsPresenter.ReleaseViews();
            CursorManager.SetCursor(CursorManager.CURSOR.RESET);
        }
        #endregion

        #region Editor
        [SerializeField]
        public GameObject issueModesToolbar;
        [SerializeField]
        public ButtonToggle5 mode2d;
        [SerializeField]
        public ButtonToggle5 mode3d;
        [SerializeField]
        public ButtonToggle5 modeMarkup;
        #endregion
    }
}
