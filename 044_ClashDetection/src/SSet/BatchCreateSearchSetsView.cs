/*
 * Holds the scene references that the batch-creation popup wires up in Awake and reads from: the
 * category and property picker, the radio pair choosing a new or an existing folder, the folder
 * dropdown with its caption and shared icon, the new-folder name area, and the name-prefix field
 * with its two include toggles.
 */
using ui6;
using UnityEngine;
using UnityEngine.UI;
using ClashDetection.GroupingPopupComponents;

namespace SSet
{
    public class BatchCreateSearchSetsView : PopupBaseView
    {
        public CategoryAndPropertyPickers categoryAndPropPicker = null;
        [Header("Create folder radio")]
        public ToggleButton6 createFolderRadioToggle = null;
        public ToggleButton6 useExistingFolderRadioToggle = null;

        [Header("Search set parent folder dropdown")]
        public Text folderCaption = null;
        public Text textSelectedFolder = null;
        public Image iconSelectedFolderIsShared = null;
        public Sprite spriteShared;
        public SearchSetsFolderDropdown parentFolderDropdown = null;

        [Header("Folder settings")]
        public GameObject newFolderNameArea = null;
        public InputField newFolderNameField = null;

        [Header("Search set settings")]
        public InputField searchSetNamePrefixField = null;
        public ToggleButton6 includeCategoryNameToggle = null;
        public ToggleButton6 includePropertyNameToggle = null;
    }
}
