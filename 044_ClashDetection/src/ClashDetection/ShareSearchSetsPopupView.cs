/*
 * Holds the scene references that ShareSearchSetsPopup uses: the radio group, the two buttons it
 * enables, the dropdown button, the dropdown with its caption text, and the input field for the
 * new folder's name.
 */
using ClashDetection.GroupingPopupComponents;
using ClashDetection.GroupingPopupComponents.SelectionAB;
using UnityEngine;
using UnityEngine.UI;
using RadioGroup = ClashDetection.ClashIssueViewSettings.RadioGroup;
using AppProfiler;

namespace ClashDetection
{
    public class ShareSearchSetsPopupView : PopupBaseView
    {
        [Header("Share search set popup")]
        public RadioGroup RadioGroup;
        public RadioGroupButton ShareParentFolderRadioButton;
        public RadioGroupButton MoveToExistShareFolderRadioButton;
        public DropdownButton SelectExistFolderButton;
        public Text SelectedFolderName;
        public AppProfiler.Dropdown SelectionFolderDropdown;
        public InputField NewFolderNameInputFolder;
    }
}
