/*
 * Drives the add-user-property dialog, in which the user picks or types a category, then a
 * property, then a data type for a new property, and then a value to apply to the given entities.
 * Activate shows the pickers, loads the category list, applies any initial category and only then
 * subscribes to picker events, so this setup does not fire the handlers. Each handler resets or
 * unlocks the steps after its own: a category change reloads the properties, and a property change
 * fixes or frees the data type and sets the value editor's type. TryCommitChanges either writes
 * the value to an existing property, or creates the property first, reloads both lists and looks
 * the new property up by caption before writing. Deactivate unsubscribes before clearing the
 * pickers, so the clears do not trigger handlers.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using static ralveto.Project.Props5.Search;
using ralveto.db;
using static ralveto.Project.Props5;
using aux;

namespace UserProps
{

    public class AddPropertyMode : IMode
    {
        /// <summary>
        /// Fills the value picker with values already used for the chosen property.
        /// </summary>
        private ValuePickerAutoCompleter valueAutoCompleter;
        
        private List<EntityID> entities;

        private UserCategoryPicker categoryPicker;
        private UserPropertyPicker propertyPicker;
        private DataTypePicker dataTypePicker;
        private ValuePicker valuePicker;

        private ZText finalErrorLabel;

        /// <summary>
        /// Set only when a category name type is given to the constructor. Activate then preselects
        /// it and unlocks the property picker.
        /// </summary>
        private CategoryData initialCategory;
        private List<CategoryData> existingCategories;
        private List<BasePropertyData> existingProperties;

        public string CommitBtnCaption => UserText.OK;
        public string TitleCaption => UserText.SetUserProperty;
        public string CreateAnotherCaption => UserText.SetAnotherUserProperty;

        public bool AllowCreateAnother => true;
        /// <summary>
        /// Commit needs a property, a data type other than None and a value. The category is not
        /// checked here.
        /// </summary>
        public bool AllowCommitChanges => propertyPicker.Value != null && dataTypePicker.Value != AttribBase.ValueType.None && valuePicker.Value != null;

        public event Action OnUserSelectionChanged;

        /// <summary>
        /// True for an existing property and also for a newly typed one, as long as its caption is
        /// not blank.
        /// </summary>
        private bool HasProperty => propertyPicker.Value != null && !string.IsNullOrWhiteSpace(propertyPicker.Value.Caption);
        
        public AddPropertyMode(
            List<EntityID> entities,
            UserCategoryPicker categoryPicker,
            UserPropertyPicker propertyPicker,
            DataTypePicker dataTypePicker,
            ValuePicker valuePicker,
            ZText finalErrorLabel,
            PropertyCondition.NameType categoryNameType = null,
            ValuePickerAutoCompleter valueAutoCompleter = null)
        {            
            this.entities = entities;

            this.categoryPicker = categoryPicker;
            this.propertyPicker = propertyPicker;
            this.dataTypePicker = dataTypePicker;
            this.valuePicker = valuePicker;

            this.finalErrorLabel = finalErrorLabel;

            if (categoryNameType != null)
            {
                this.initialCategory = new CategoryData(categoryNameType);
            }

            // With no autocompleter passed in, a new one is built around the value picker.
            this.valueAutoCompleter = valueAutoCompleter ?? new ValuePickerAutoCompleter(valuePicker, true);
        }

        public IMode CreateCopyWithSameInitialData()
        {
            // Reuses the same pickers and hands over the currently chosen category, so "create
            // another" reopens in the same category. The autocompleter is copied rather than
            // shared.
            return new AddPropertyMode(entities, categoryPicker, propertyPicker, dataTypePicker, valuePicker, finalErrorLabel, categoryPicker.Value?.NameType, valueAutoCompleter.Copy());
        }

        public void Activate()
        {
            categoryPicker.gameObject.SetActive(true);
            propertyPicker.gameObject.SetActive(true);
            dataTypePicker.gameObject.SetActive(true);
            valuePicker.gameObject.SetActive(true);

            // The category list is loaded before any initial value is set, so SetValue can match
            // against it.
            RefreshExistingCategoriesList();
            categoryPicker.SetInteractable(true);
            
            if (initialCategory == null)
            {
                // Without a category there is nothing to load properties for, so the property
                // picker stays locked.
                propertyPicker.SetInteractable(false);
            }
            else
            {
                categoryPicker.SetValue(initialCategory);
                // Runs after SetValue because it loads the properties for categoryPicker.Value.
                RefreshExistingPropertiesList();
                propertyPicker.SetCurrentCategory(initialCategory);
                propertyPicker.SetInteractable(true);
            }

            // Only a newly typed property unlocks the data type, in PropertyPicker_OnValueChanged.
            dataTypePicker.Interactable = false;

            valueAutoCompleter.Clear();

            categoryPicker.Focus();
            
            // Handlers are attached last, so the SetValue above does not run
            // CategoryPicker_OnValueChanged.
            categoryPicker.OnValueChanged += CategoryPicker_OnValueChanged;
            categoryPicker.OnSelectionCompleted += CategoryPicker_OnSelectionCompleted;

            propertyPicker.OnValueChanged += PropertyPicker_OnValueChanged;
            propertyPicker.OnSelectionCompleted += PropertyPicker_OnSelectionCompleted;

            dataTypePicker.OnValueChanged += DataTypePicker_OnValueChanged;

            valuePicker.OnValueChanged += ValuePicker_OnValueChanged;
        }

        public void Deactivate()
        {
            categoryPicker.gameObject.SetActive(false);
            propertyPicker.gameObject.SetActive(false);
            dataTypePicker.gameObject.SetActive(false);
            valuePicker.gameObject.SetActive(false);

            finalErrorLabel.gameObject.SetActive(false);

            valueAutoCompleter.Clear();

            categoryPicker.OnValueChanged -= CategoryPicker_OnValueChanged;
            categoryPicker.OnSelectionCompleted -= CategoryPicker_OnSelectionCompleted;

            propertyPicker.OnValueChanged -= PropertyPicker_OnValueChanged;
            propertyPicker.OnSelectionCompleted -= PropertyPicker_OnSelectionCompleted;

            dataTypePicker.OnValueChanged -= DataTypePicker_OnValueChanged;
            
            valuePicker.OnValueChanged -= ValuePicker_OnValueChanged;

            // Clearing happens after the unsubscribe, so it does not run the handlers and reset
            // state a second time.
            categoryPicker.Clear();
            propertyPicker.Clear();
            dataTypePicker.Clear();
            valuePicker.Clear();
        }

        public bool TryCommitChanges()
        {
            bool success = false;

            var category = categoryPicker.Value;
            var property = propertyPicker.Value; 

            var errorCaption = String.Empty;
            
            // A PropertyData is a property that already exists, so the value is written straight
            // away. Any other BasePropertyData is one the user typed, which has to be created
            // first.
            if (property is PropertyData exists)
            {
                success = DataUtil.TrySetPropertyValueForItems(entities, exists, valuePicker.Value, out errorCaption);
            }
            else if (DataUtil.TryCreateNewProperty(property, dataTypePicker.Value, out errorCaption))
            {
                // After creation both lists are reloaded. The category and property are found
                // again by caption to get the stored PropertyData that the write needs.
                RefreshExistingCategoriesList();
                var searchedCategory = existingCategories.Find(x => x.Caption == category.Caption);
                categoryPicker.SetValue(searchedCategory);
                
                RefreshExistingPropertiesList();
                var searchedProperty = existingProperties.Find(x => x.Caption == property.Caption) as PropertyData;

                // If either lookup fails, the caption is wrapped into the general set-value error
                // and nothing is written.
                if (searchedCategory == null || searchedProperty == null)
                {
                    errorCaption = String.Format(UserText.ErrorSettingPropertyValueForItemsFormat, String.Format(UserText.SelectedPropertyNotFoundFormat, property.Caption));
                }
                else
                {
                    success = DataUtil.TrySetPropertyValueForItems(entities, searchedProperty, valuePicker.Value, out errorCaption);
                }
            }
            
            // The label is hidden on success. It is shown with errorCaption when the write or
            // creation fails.
            finalErrorLabel.gameObject.SetActive(!success);
            finalErrorLabel.text = errorCaption;

            // The statistic is recorded on every call, whether or not the commit succeeded.
            Statistics.AddStat(vim.StatActionType.userProps_addValues, "objectCount", entities.Count.ToString());
            
            return success;
        }

        private void RefreshExistingCategoriesList()
        {
            // On a load error the picker is cleared and shows the error instead of a partial list.
            existingCategories = DataUtil.LoadCategories(out string error);
            if (String.IsNullOrEmpty(error))
            {
                categoryPicker.SetList(existingCategories);
            }
            else
            {
                categoryPicker.Clear();
                categoryPicker.SetError(error);
            }
        }

        private void RefreshExistingPropertiesList()
        {
            // Loads the properties of whatever category is currently selected.
            existingProperties = DataUtil.LoadProperties(categoryPicker.Value, out var error);
            if (String.IsNullOrEmpty(error))
            {
                propertyPicker.SetList(existingProperties);
            }
            else
            {
                propertyPicker.Clear();
                propertyPicker.SetError(error);
            }
        }

        private void CategoryPicker_OnValueChanged()
        {
            var category = categoryPicker.Value;

            propertyPicker.SetCurrentCategory(category);
            // The property picker is usable only while a category is selected.
            propertyPicker.SetInteractable(category != null);

            if (category == null)
            {
                propertyPicker.Clear();
            }
            else
            {
                RefreshExistingPropertiesList();
            }

            // A property caption that is still typed in is resolved again against the new
            // category's list. Otherwise the later steps are reset.
            if (HasProperty)
            {
                propertyPicker.ResetValueFromOldData();
            }
            else
            {
                dataTypePicker.Clear();
                dataTypePicker.Interactable = false;

                valuePicker.Clear();
            }
        }

        private void CategoryPicker_OnSelectionCompleted()
        {
            if (categoryPicker.Value != null && !string.IsNullOrWhiteSpace(categoryPicker.Value.Caption))
            {
                propertyPicker.Focus();
            }
        }

        private void PropertyPicker_OnValueChanged()
        {
            finalErrorLabel.gameObject.SetActive(false);

            // An existing property fixes the data type, so the type picker is filled in and
            // locked. The autocompleter then loads that property's known values.
            var property = propertyPicker.Value as PropertyData;
            if (property is PropertyData exists)
            {
                dataTypePicker.SetValue(exists.ValueType);
                dataTypePicker.Interactable = false;

                valuePicker.SetDataType(dataTypePicker.Value);
                valueAutoCompleter.Refresh(exists);
            }
            else
            {
                dataTypePicker.Clear();
                // For a new property the type is left empty, and it is selectable only once the
                // typed caption is not blank.
                dataTypePicker.Interactable = HasProperty;

                valuePicker.SetDataType(dataTypePicker.Value);
                valueAutoCompleter.Clear();
            }

            // Lets the owner recheck AllowCommitChanges.
            OnUserSelectionChanged?.Invoke();
        }

        private void PropertyPicker_OnSelectionCompleted()
        {
            var property = propertyPicker.Value;
            if (property != null)
            {
                // Finishing the property selection moves the user to the next open step: to the
                // value for an existing property, or to opening the type list for a new one.
                if (property is PropertyData)
                {
                    valuePicker.Focus(true);
                }
                else if (!string.IsNullOrWhiteSpace(propertyPicker.Value.Caption))
                {
                    dataTypePicker.Expanded = true;
                }
            }
        }

        private void DataTypePicker_OnValueChanged()
        {
            finalErrorLabel.gameObject.SetActive(false);

            // The value editor is retyped before it takes focus, so input is checked against the
            // new type.
            valuePicker.SetDataType(dataTypePicker.Value);

            valuePicker.Focus(true);

            OnUserSelectionChanged?.Invoke();
        }

        private void ValuePicker_OnValueChanged()
        {
            finalErrorLabel.gameObject.SetActive(false);
            
            OnUserSelectionChanged?.Invoke();
        }
    }
}
