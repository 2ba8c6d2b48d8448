/*
 * Collects the settings for creating many search sets at once from one category and property, and
 * hands them back through a callback. Open stores the caller's handler, reloads the folder tree
 * into the dropdown and resets the toggles. From then on, every picker, toggle or text change
 * re-runs the check that enables OK. On OK the chosen folder is checked first: if it still exists,
 * the popup hides, builds a result, invokes the handler, then clears its fields and drops the
 * handler; otherwise only the dropdown is reloaded and the popup stays open. Cancel hides and
 * clears without calling back.
 */
using System;
using aux;
using Styles;
using UnityEngine;
using System.Text;
using ui6;
using vim;
using input2;
using loader;
using ralveto.db;
using UnityEngine.UI;
using static ralveto.Project.Props5.Search;
using ClashDetection.GroupingPopupComponents;

namespace SSet
{
    public class BatchCreateSearchSetsPopup : PopupBase
    {
        [SerializeField] private BatchCreateSearchSetsView view;

        private SearchSetsFolderDropdownController dropdownController;
        /// <summary>
        /// Radio state shared by both folder toggles: true means a new folder is made under the
        /// dropdown's selection, false means sets go straight into the selection; the handler
        /// attached in Awake updates caption, toggles and OK button on each change.
        /// </summary>
        private readonly EventedProperty<bool> createNewFolderSelected = new EventedProperty<bool>(false);

        /// <summary>
        /// Set by Open and nulled by Clear, which runs after both OK and Cancel.
        /// </summary>
        private Action<BatchCreateSearchSetsResult> okCallback;

        protected override PopupBaseView baseView => view;

        public void Open(Action<BatchCreateSearchSetsResult> okHandler)
        {
            okCallback = okHandler;
            RefreshFolderDropdown();
            Open();
        }

        public void SetSelectedProperty(PropertyCondition.NameType nameType, AttribBase attr)
        {
            // A null argument clears that slot of the picker, which keeps OK disabled until the
            // user picks again.
            var category = nameType == null ? null : new CategoryData(nameType);
            var property = attr == null ? null : new PropertyData(attr);

            view.categoryAndPropPicker.SetData(category, property);
            RefreshOkButtonAvailability();
        }

        public void SetSelectedFolder(MarkerSearchSet set)
        {
            // Needs the controller created in Awake, and set must not be null.
            dropdownController.SelectFolder(set.name, set.GUID,  set.IsShared());
        }

        protected override void Awake()
        {
            base.Awake();
            var dataSource = LSingleton<Panels3D>.Instance.dataSource;
            view.categoryAndPropPicker.Init(dataSource);
            view.categoryAndPropPicker.OnUserChangedSelection += RefreshOkButtonAvailability;
            view.createFolderRadioToggle.OnClick.AddListener(CreateFolderRadioToggle_OnClick);
            view.useExistingFolderRadioToggle.OnClick.AddListener(UseExistingFolderRadioToggle_OnClick);
            view.includeCategoryNameToggle.OnClick.AddListener(()=>view.includeCategoryNameToggle.Toggle());
            view.includePropertyNameToggle.OnClick.AddListener(()=>view.includePropertyNameToggle.Toggle());
            view.newFolderNameField.onValueChanged.AddListener(_ => RefreshOkButtonAvailability());

            var contextView = new SearchSetsFolderDropdownController.ContextView(view.parentFolderDropdown, view.textSelectedFolder, view.iconSelectedFolderIsShared, view.spriteShared);
            dropdownController = new SearchSetsFolderDropdownController(contextView);

            // The caption switches because, with the create-new option on, the dropdown picks the
            // parent of the new folder rather than the target folder.
            createNewFolderSelected.SetHandlerAndCall(value =>
            {
                view.folderCaption.text = value ? "Parent folder".LocalizeString() : "Folder".LocalizeString();
                RefreshToggles();
                RefreshOkButtonAvailability();
            });
        }

        protected override void OnCloseWithOkHandler()
        {
            // The folder may have been removed since the dropdown was filled; CheckFolderWithError
            // shows a message then, and reloading the dropdown lets the user pick again.
            if (BatchSearchSetsCreator.CheckFolderWithError(dropdownController.SelectedFolderGuid))
            {
                // Clear must come after CallOk, because CallOk reads the fields and the handler
                // that Clear resets.
                SetIsActive(false);
                CallOk();
                Clear();
            }
            else
            {
                RefreshFolderDropdown();
            }
        }

        private void RefreshFolderDropdown()
        {
            var all = new System.Collections.Generic.List<MarkerSearchSet>();
            // The folder tree is rebuilt from the full flat list on every refresh, so folders
            // added or removed since the last opening show up.
            DataBridge.LoadSearchSets(all);
            var tree = MarkerSearchSetWrapper.BuildHierarchy(all);
            var canSave = LoadedProject.IsProjectOperationEnabled(Marker.OP.MODIFY_SEARCH_SET);
            dropdownController.Refresh(Guid.Empty, false, canSave, tree);
        }

        private void CallOk()
        {
            // newFolderName is empty when an existing folder is used, so text left in the hidden
            // name field is ignored.
            var result = new BatchCreateSearchSetsResult
            {
                namePrefix = GenerateNamePrefix(),
                category = view.categoryAndPropPicker.currentCategory,
                property = view.categoryAndPropPicker.currentProperty,
                selectedFolderGuid = dropdownController.SelectedFolderGuid,
                selectedFolderIsShared = dropdownController.SelectedFolderIsShared,
                createNewFolder = createNewFolderSelected.Value,
                newFolderName = createNewFolderSelected.Value ? view.newFolderNameField.text : string.Empty,
            };

            okCallback?.Invoke(result);
        }

        /// <summary>
        /// Joins the typed prefix, category caption and property caption with single spaces,
        /// skipping empty or unchecked parts, and ends with a space when anything was written.
        /// Example: prefix "Wall" with both toggles on, category "Doors" and property "Level" gives
        /// "Wall Doors Level "; nothing typed or checked gives "".
        /// </summary>
        private string GenerateNamePrefix()
        {
            var namePrefixBuilder = new StringBuilder();

            if (!string.IsNullOrEmpty(view.searchSetNamePrefixField.text))
            {
                namePrefixBuilder.Append(view.searchSetNamePrefixField.text);
            }

            if (view.includeCategoryNameToggle.IsOn)
            {
                if (namePrefixBuilder.Length > 0)
                    namePrefixBuilder.Append(" ");
                // Category and property are non-null here, since OK stays disabled until both are
                // picked.
                namePrefixBuilder.Append(view.categoryAndPropPicker.currentCategory.Caption);
            }

            if (view.includePropertyNameToggle.IsOn)
            {
                if (namePrefixBuilder.Length > 0)
                    namePrefixBuilder.Append(" ");
                namePrefixBuilder.Append(view.categoryAndPropPicker.currentProperty.Caption);
            }

            // The trailing space separates this prefix from the value caption that
            // BatchSearchSetsCreator appends to it.
            if (namePrefixBuilder.Length > 0)
                namePrefixBuilder.Append(" ");

            return namePrefixBuilder.ToString();
        }

        protected override void OnCloseWithCancelHandler()
        {
            SetIsActive(false);
            Clear();
        }

        private void CreateFolderRadioToggle_OnClick()
        {
            createNewFolderSelected.Value = true;
        }

        private void UseExistingFolderRadioToggle_OnClick()
        {
            createNewFolderSelected.Value = false;
        }

        private void RefreshToggles()
        {
            view.createFolderRadioToggle.SetState(createNewFolderSelected.Value);
            view.useExistingFolderRadioToggle.SetState(!createNewFolderSelected.Value);
            view.newFolderNameArea.SetActive(createNewFolderSelected.Value);
        }

        private void RefreshOkButtonAvailability()
        {
            var categorySelected = view.categoryAndPropPicker.currentCategory != null;
            var propertySelected = view.categoryAndPropPicker.currentProperty != null;
            var folderNameSelected = !string.IsNullOrEmpty(view.newFolderNameField.text);
            // A folder name is required only in create-new mode. Example: create-new on with an
            // empty name field keeps OK disabled even with category and property chosen.
            var okButtonAvailable = categorySelected && propertySelected && (!createNewFolderSelected.Value || folderNameSelected);
            view.ButtonOk.interactable = okButtonAvailable;
        }

        /// <summary>
        /// Every opening turns off both name toggles and selects the existing-folder option; typed
        /// text was already reset by Clear.
        /// </summary>
        private void Open()
        {
            SetIsActive(true);
            view.includeCategoryNameToggle.SetState(false);
            view.includePropertyNameToggle.SetState(false);
            createNewFolderSelected.Value = false;
            RefreshToggles();
            RefreshOkButtonAvailability();
        }

        private void Clear()
        {
            dropdownController.Clear();
            view.newFolderNameField.text = string.Empty;
            view.searchSetNamePrefixField.text = string.Empty;
            view.categoryAndPropPicker.SetData(null, null);
            okCallback = null;
        }

        public override void Consume(IReusableData inputData)
        {
            // Input goes to the picker and the folder dropdown before the popup base sees it.
            view.categoryAndPropPicker.Consume(inputData);
            view.parentFolderDropdown.Consume(inputData);
            base.Consume(inputData);
        }

        /// <summary>
        /// Snapshot of the dialog passed to the OK callback and read by BatchSearchSetsCreator.
        /// </summary>
        public class BatchCreateSearchSetsResult
        {
            public string namePrefix;
            public CategoryData category;
            public PropertyData property;
            public Guid selectedFolderGuid;
            public bool selectedFolderIsShared;
            public bool createNewFolder;
            public string newFolderName;
        }
    }
}
