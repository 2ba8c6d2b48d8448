/*
 * Holds inspector-assigned references to the clash view settings controls. These are two dropdown
 * menus (one with search), the appearance and highlight dropdown buttons with their captions, the
 * viewpoint autosave and save controls, the camera and section box lock checkboxes, and a gesture
 * handler. It has no behaviour of its own.
 */
using AppProfiler;
using ClashDetection;
using ui6;
using UnityEngine;
using UnityEngine.UI;

public class RuntimeClashViewSettingsView : MonoBehaviour
{
    [SerializeField] public AppProfiler.Dropdown DropdownMenu;
    [SerializeField] public AppProfiler.Dropdown DropdownMenuWithSearch;
    [SerializeField] public DropdownButton AppearanceDropdownButton;
    [SerializeField] public Text AppearanceCaption;
    [SerializeField] public DropdownButton HighlightSelectedClashesDropdownButton;
    [SerializeField] public Text HighlightSelectedClashesCaption;
    [SerializeField] public DropdownButton HighlightUnselectedClashesDropdownButton;
    [SerializeField] public Text HighlightUnselectedClashesCaption;
    [SerializeField] public ToggleButton6 AutosaveViewpointChackbox;
    [SerializeField] public Button ButtonSaveViewpoint;
    [SerializeField] public ToggleButton6 LockCameraCheckbox;
    [SerializeField] public ToggleButton6 LockSectionBoxCheckbox;
    [SerializeField] public GUIGesturesHandler5 GestureHandler = null;
}
