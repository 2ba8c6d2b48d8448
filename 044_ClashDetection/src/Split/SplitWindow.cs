/*
 * Drives a 3D panel that shows either a sheet viewer with a name header or an empty view, plus a
 * dropdown context menu. Init builds a SplitContextMenuModel from the given settings and
 * permission properties and links the dropdown toggle to the menu's expanded state in both
 * directions. Node size changes are stored, close any open menu and raise OnWindowSizeChanged, and
 * the size queries read the stored size.
 */
using System;
using SceneScreen5.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Split
{
    public class SplitWindow : StandardPanel3DBase
    {
        [Header("SplitWindow - Canvas")]
        [SerializeField] public Canvas canvas;
        
        [Header("SplitWindow - Content")]
        [SerializeField] private Canvas emptyViewCanvas;
        [SerializeField] private Canvas sheetViewCanvas;
        [SerializeField] public SheetViewer.SheetViewerComponent component;
        [SerializeField] private GameObject sheetHeaderContainer;
        [SerializeField] private ZText sheetHeaderText;
        [SerializeField] private RectOffset sheetViewPadding;
        
        [Header("SplitWindow - Controls")]
        [SerializeField] public ui7.StyledButton selectSheetButton;
        [SerializeField] public Button openNearbySheetSelectionPopupButton;
        [SerializeField] public Button go2D;
        [SerializeField] private ui7.ToggleButton7 openDropdownButton;
        [SerializeField] private RectTransform openDropdownButtonRt;
        [SerializeField] private SplitContextMenu contextMenu;
        
        [Header("SplitWindow - Blockers")]
        [SerializeField] public GUIGesturesHandler guiBlockers;
        [SerializeField] public GUIGesturesHandler5 guiBlockers5;

        public override string DevTitle => "Split";
        public override ui6.windows.WindowId Id => ui6.windows.WindowId.Split;

        public input2.IInteractableConsumer splitContextMenuConsumer => contextMenu;

        /// <summary>
        /// Last size passed to HandleNodeSizeChanged, and zero until the first call.
        /// </summary>
        private Vector2 windowSize;
        private SplitContextMenuModel contextMenuModel;

        /// <summary>
        /// Declared with new, so subscribers holding a base-type reference attach to the base
        /// event, not this one.
        /// </summary>
        public new event Action OnWindowSizeChanged;

        public void Init(
            EventedProperty<MarkupsFilterMode> settingsSplitPyre2DMode, EventedProperty<bool> settingsSplitHalftoneMode,
            EventedProperty<bool> settingsSplitShowIssueIds, EventedProperty<bool> settingsSplitOverlaysVisible,
            EventedProperty<bool> settingsSplitShowHyperlinks, Action open2DCallback,
            IGetEventedProperty<bool> allowHalftoneControl, IGetEventedProperty<bool> allowIssueIdsControl,
            IGetEventedProperty<bool> allowPyre2dModeControl, IGetEventedProperty<bool> allowHyperlinksVisibilityControl
        )
        {
            // The menu is initialised before the model and event links are set up.
            contextMenu.Init();

            contextMenuModel = new SplitContextMenuModel(
                settingsSplitPyre2DMode, settingsSplitHalftoneMode, settingsSplitShowIssueIds,
                settingsSplitOverlaysVisible, settingsSplitShowHyperlinks, open2DCallback,
                allowHalftoneControl, allowIssueIdsControl, allowPyre2dModeControl, allowHyperlinksVisibilityControl);


            openDropdownButton.OnIsToggledChanged += DropdownButtonToggledChanged;
            // Pushes the menu state into the button when the menu opens or closes by itself. The
            // equality guard in DropdownButtonToggledChanged stops this from looping back.
            contextMenu.OnExpandedChanged += () => openDropdownButton.SetIsToggled(contextMenu.Expanded, false);
        }

        private void DropdownButtonToggledChanged(bool a)
        {
            if (contextMenu.Expanded == openDropdownButton.IsToggled)
            {
                return;
            }

            if (openDropdownButton.IsToggled)
            {
                // The model is refreshed before every open, and the menu is placed relative to the
                // button.
                contextMenuModel.Refresh();
                contextMenu.Open(contextMenuModel, openDropdownButtonRt);
            }
            else
            {
                contextMenu.Close();
            }
        }

        public bool IsContentVisibleByWindowSize()
        {
            // Both axes must reach MinimumSize: a size of (300,100) against a minimum of (200,150)
            // returns false.
            return windowSize.x >= MinimumSize.x && windowSize.y >= MinimumSize.y;
        }

        public Vector2 GetSheetViewportUiSize()
        {
            // Padding is subtracted and clamped at zero: a width of 100 with horizontal padding of
            // 120 gives 0, not -20.
            return new Vector2(
                Mathf.Clamp(windowSize.x - sheetViewPadding.horizontal, 0, float.MaxValue),
                Mathf.Clamp(windowSize.y - sheetViewPadding.vertical, 0, float.MaxValue));
        }

        public void SetSheetView()
        {
            sheetViewCanvas.enabled = true;
            emptyViewCanvas.enabled = false;
            // The header appears only with the sheet view. SetEmptyView hides it again.
            sheetHeaderContainer.SetActive(true);
        }

        public void SetEmptyView()
        {
            sheetViewCanvas.enabled = false;
            emptyViewCanvas.enabled = true;
            sheetHeaderContainer.SetActive(false);
        }

        public void RefreshSheetName(string name)
        {
            sheetHeaderText.text = name;
        }

        public override void HandleNodeSizeChanged(Vector2 nodeEstimateSize)
        {
            base.HandleNodeSizeChanged(nodeEstimateSize);

            // An open context menu is closed on every resize.
            if (contextMenu.Expanded)
            {
                contextMenu.Close();
            }

            // The size is stored before the event fires, so handlers that call the size queries
            // see the new value.
            windowSize = nodeEstimateSize;
            OnWindowSizeChanged?.Invoke();
        }
    }
}
