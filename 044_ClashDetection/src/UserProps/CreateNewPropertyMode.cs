/*
 * Drives the create-new-property form as a chain of steps: category first, then property name,
 * then data type. Activate shows the three pickers, loads the existing categories, unlocks only
 * the category picker and subscribes to picker events. Deactivate hides, clears and unsubscribes,
 * so the two calls must be paired. A change at one step clears and relocks the later steps, then
 * raises OnUserSelectionChanged so the host can re-read AllowCommitChanges. TryCommitChanges
 * creates the property and shows any error on the shared label.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using aux;


using ui6;

using UnityEngine;
using UnityEngine.UI;

using ralveto;
using ralveto.db;
using static ralveto.Project.Props5.Search;

using vim;

using Text = UnityEngine.UI.Text;

namespace UserProps
{
    public class CreateNewPropertyMode : IMode
    {
        public event Action OnUserSelectionChanged;

        private readonly UserCategoryPicker categoryPicker;
        private readonly UserPropertyPicker propertyPicker;
        private readonly DataTypePicker dataTypePicker;
        private readonly ZText finalErrorLabel;

        private List<CategoryData> existingCategories;
        private List<BasePropertyData> existingProperties;

        public string CommitBtnCaption => UserText.OK;
        public string TitleCaption => UserText.CreateNewUserProperty;
        public string CreateAnotherCaption => UserText.CreateAnotherUserProperty;

        public bool AllowCreateAnother => true;
        /// <summary>
        /// Commit needs a category, a non-empty typed name, a type other than None, and no name
        /// clash with the loaded properties of that category.
        /// </summary>
        public bool AllowCommitChanges => categoryPicker.Value != null
                                          && !string.IsNullOrEmpty(propertyPicker.InputValue)
                                          && dataTypePicker.Value != AttribBase.ValueType.None
                                          && !HasPropWithSameName;

        /// <summary>
        /// Compares the typed InputValue by exact, case-sensitive equality; a null list, as before
        /// any category is picked, counts as no clash.
        /// </summary>
        private bool HasPropWithSameName => existingProperties != null 
                                            && existingProperties.Any(x => x.Caption == propertyPicker.InputValue);

        /// <summary>
        /// Unlike the clash check, this reads the picker's Value and rejects captions that are only
        /// whitespace.
        /// </summary>
        private bool HasProperty => propertyPicker.Value != null && !string.IsNullOrWhiteSpace(propertyPicker.Value.Caption);

        public CreateNewPropertyMode(UserCategoryPicker categoryPicker, UserPropertyPicker propertyPicker, DataTypePicker dataTypePicker, ZText finalErrorLabel)
        {
            this.categoryPicker = categoryPicker;
            this.propertyPicker = propertyPicker;
            this.dataTypePicker = dataTypePicker;
            this.finalErrorLabel = finalErrorLabel;
        }

        /// <summary>
        /// The copy shares the same picker controls, but its category and property lists stay null
        /// until its own Activate.
        /// </summary>
        public IMode CreateCopyWithSameInitialData()
        {
            return new CreateNewPropertyMode(categoryPicker, propertyPicker, dataTypePicker, finalErrorLabel);
        }

        public void Activate()
        {
            categoryPicker.gameObject.SetActive(true);
            propertyPicker.gameObject.SetActive(true);
            dataTypePicker.gameObject.SetActive(true);

            // On a load error the message goes to the category picker, yet the returned list is
            // still passed to SetList.
            existingCategories = DataUtil.LoadCategories(out string errorCategories);
            if (!string.IsNullOrEmpty(errorCategories))
            {
                categoryPicker.SetError(errorCategories);
            }

            categoryPicker.SetList(existingCategories);
            categoryPicker.SetInteractable(true);
            categoryPicker.Focus(true);

            // Later steps start locked: the category handler unlocks the name picker, and the name
            // handler unlocks the type picker.
            propertyPicker.SetInteractable(false);
            dataTypePicker.Interactable = false;

            categoryPicker.OnValueChanged += CategoryPicker_OnValueChanged;
            categoryPicker.OnSelectionCompleted += CategoryPicker_OnSelectionCompleted;
            propertyPicker.OnValueChanged += PropertyPicker_OnValueChanged;
            propertyPicker.OnSelectionCompleted += PropertyPicker_OnSelectionCompleted;
            dataTypePicker.OnValueChanged += DataTypePicker_OnValueChanged;
        }

        public void Deactivate()
        {
            categoryPicker.gameObject.SetActive(false);
            propertyPicker.gameObject.SetActive(false);
            dataTypePicker.gameObject.SetActive(false);
            finalErrorLabel.gameObject.SetActive(false);

            categoryPicker.Clear();
            propertyPicker.Clear();
            dataTypePicker.Clear();

            categoryPicker.OnValueChanged -= CategoryPicker_OnValueChanged;
            categoryPicker.OnSelectionCompleted -= CategoryPicker_OnSelectionCompleted;
            propertyPicker.OnValueChanged -= PropertyPicker_OnValueChanged;
            propertyPicker.OnSelectionCompleted -= PropertyPicker_OnSelectionCompleted;
            dataTypePicker.OnValueChanged -= DataTypePicker_OnValueChanged;
        }

        public bool TryCommitChanges()
        {
            // Creates from the property picker's Value rather than its InputValue; the statistic
            // is recorded whether or not creation succeeded.
            bool isSuccessful = DataUtil.TryCreateNewProperty(propertyPicker.Value, dataTypePicker.Value, out string errorMsg);
            finalErrorLabel.gameObject.SetActive(!isSuccessful);
            finalErrorLabel.text = errorMsg;

            Statistics.AddStat(StatActionType.DataTreeCreateNewProperty);

            return isSuccessful;
        }

        private void RefreshExistingPropertiesList()
        {
            // Reloaded on each category change so the duplicate-name check is scoped to the
            // currently chosen category.
            existingProperties = DataUtil.LoadProperties(categoryPicker.Value, out string error);
            if (!string.IsNullOrEmpty(error))
            {
                propertyPicker.SetError(error);
            }
        }

        private void CategoryPicker_OnValueChanged()
        {
            CategoryData value = categoryPicker.Value;
            propertyPicker.SetCurrentCategory(value);
            // A new category invalidates the name and type, so both are cleared; the name picker
            // unlocks only when a category is chosen.
            propertyPicker.Clear();
            propertyPicker.SetInteractable(value != null);
            dataTypePicker.Clear();
            dataTypePicker.Interactable = false;
            RefreshExistingPropertiesList();

            OnUserSelectionChanged?.Invoke();
        }

        private void CategoryPicker_OnSelectionCompleted()
        {
            if (categoryPicker.Value != null && !string.IsNullOrWhiteSpace(categoryPicker.Value.Caption))
            {
                propertyPicker.Focus(true);
            }
        }

        private void PropertyPicker_OnValueChanged()
        {
            // An exact match with an existing caption sets the already-exists error; otherwise the
            // error is cleared by passing null.
            CheckForSameNameError();

            dataTypePicker.Clear();
            dataTypePicker.Interactable = HasProperty;

            OnUserSelectionChanged?.Invoke();
        }

        private void PropertyPicker_OnSelectionCompleted()
        {
            // Completing the name step opens the type dropdown, but only when a non-blank name
            // exists.
            if (HasProperty)
            {
                dataTypePicker.Expanded = true;
            }
        }

        private void DataTypePicker_OnValueChanged()
        {
            OnUserSelectionChanged?.Invoke();
        }

        private void CheckForSameNameError()
        {
            string error = null;
            if (HasPropWithSameName)
            {
                error = string.Format(UserText.UserPropertyAlreadyExistsFormat, propertyPicker.InputValue);
            }
            propertyPicker.SetError(error);
        }
    }
}
