/*
 * Holds the Inspector-assigned widgets of the clash issue view settings popup, which
 * ClashIssueViewSettings reads and drives, and on Awake wires its section box and camera
 * containers together.
 */
using aux;
using ClashDetection.GroupingPopupComponents;
using Localization;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ClashIssueViewSettings
{
    public class ClashIssueViewSettingsView : PopupBaseView
    {
        [Space] 
        public ScrollRect ContentScroll;
        
        public SelectColorRowElement SelectionA;
        public SelectColorRowElement SelectionB;
        public SelectColorRowElement ResolvedIgnored;
        
        public SectionBoxContainer SectionBoxContainer;
        public CameraSettingsContainer CameraSettingsContainer;
        
        [Header("Issue settings")]
        public Button AppearanceWarningIcon;
        
        public AppProfiler.Dropdown AppearanceDropdown;
        /// <summary>
        /// Shared menu whose options are replaced by whichever of the clash colours, screenshot
        /// update or viewpoint update buttons opens it.
        /// </summary>
        public AppProfiler.Dropdown ContextMenu;
        
        public AppProfiler.DropdownButton AppearanceDropdownButton;
        public AppProfiler.DropdownButton ClashColorsDropdownButton;

        public Text SelectedAppearanceCaption;
        public Text SelectedClashColorCaption;
        
        public RadioGroup IsolationRadiogroup;
        public ToggleButton6 ToggleButtonTransparentA;
        public ToggleButton6 ToggleButtonTransparentB;
        public ToggleButton6 ApplySectionBoxCheckbox;
        public ToggleButton6 ShowGidsCheckbox;
        public AppProfiler.DropdownButton UpdateScreenshotsDropdownButton;
        public Text SelectedUpdateScreenshotsCaption;
        public AppProfiler.DropdownButton UpdateViewpointDropdownButton;
        public Text SelectedUpdateViewpointsCaption;
        
        [Header("Resources")]
        public Sprite WarningIcon;

        private void Awake()
        {
            SectionBoxContainer.Init();
            // The section box container is initialised first, and its FitToClash is then handed to
            // the camera container.
            CameraSettingsContainer.Init(SectionBoxContainer.FitToClash);
            
            // The handler keeps OK disabled whenever the section box container reports warnings,
            // so settings with section box warnings cannot be confirmed.
            TypeHelperShared.SetHandlerAndCall(SectionBoxContainer.HasWarnings, (v) =>
            {
                ButtonOk.interactable = !v;
            });
        }
    }
}
