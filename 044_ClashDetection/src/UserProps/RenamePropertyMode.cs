/*
 * Renames one user property while its category and data type stay fixed. The constructor wraps the
 * attribute in UserPropertyData. Activate shows the three pickers seeded from it, leaves only the
 * name editable and loads the category's properties for duplicate checks. Each edit recomputes
 * AllowCommitChanges and the inline error, then raises OnUserSelectionChanged. TryCommitChanges
 * renames using the typed text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using aux;

using ralveto.db;

using vim;

namespace UserProps
{
    public class RenamePropertyMode : IMode
    {
        public event Action OnUserSelectionChanged;

        private readonly UserPropertyData initialProperty;
        private readonly UserCategoryPicker categoryPicker;
        private readonly UserPropertyPicker propertyPicker;
        private readonly DataTypePicker dataTypePicker;
        private readonly ZText finalErrorLabel;

        private List<BasePropertyData> existingProperties;

        public string CommitBtnCaption => UserText.Rename;
        public string TitleCaption => UserText.RenameUserProperty;
        public string CreateAnotherCaption => string.Empty;

        public bool AllowCreateAnother => false;
        /// <summary>
        /// False until the first name edit, since only the value-change handler assigns it.
        /// </summary>
        public bool AllowCommitChanges { get; private set; }

        public RenamePropertyMode(UserAttrib attrib, UserCategoryPicker categoryPicker, UserPropertyPicker propertyPicker, DataTypePicker dataTypePicker, ZText finalErrorLabel)
        {
            initialProperty = new UserPropertyData(attrib);
            this.categoryPicker = categoryPicker;
            this.propertyPicker = propertyPicker;
            this.dataTypePicker = dataTypePicker;
            this.finalErrorLabel = finalErrorLabel;
        }

        public IMode CreateCopyWithSameInitialData()
        {
            // Rebuilt from the same attribute, so the copy starts again from the original name.
            return new RenamePropertyMode(initialProperty.UserAttribute, categoryPicker, propertyPicker, dataTypePicker, finalErrorLabel);
        }

        public void Activate()
        {
            categoryPicker.gameObject.SetActive(true);
            propertyPicker.gameObject.SetActive(true);
            dataTypePicker.gameObject.SetActive(true);

            // Category and type are shown for context but locked; only the name picker accepts
            // input.
            categoryPicker.SetInteractable(false);
            categoryPicker.SetValue(initialProperty.Category);

            propertyPicker.SetCurrentCategory(initialProperty.Category);
            propertyPicker.SetValue(initialProperty);
            propertyPicker.SetInteractable(true);
            propertyPicker.SetOverrideTitle(UserText.PropertyName);
            propertyPicker.SetPlaceholderAvailable(false);
            propertyPicker.Focus(true);

            dataTypePicker.Interactable = false;
            dataTypePicker.SetValue(initialProperty.ValueType);

            // Loaded once per activation and reused by every later duplicate check.
            existingProperties = DataUtil.LoadProperties(initialProperty.Category, out string error);
            if (!string.IsNullOrEmpty(error))
            {
                propertyPicker.SetError(error);
            }

            // Subscribed after the values are seeded, so setup does not run validation.
            propertyPicker.OnValueChanged += PropertyPicker_OnValueChanged;
        }

        public void Deactivate()
        {
            categoryPicker.gameObject.SetActive(false);
            propertyPicker.gameObject.SetActive(false);
            dataTypePicker.gameObject.SetActive(false);
            finalErrorLabel.gameObject.SetActive(false);

            // Unsubscribed before clearing, so any change the Clear calls raise does not reach the
            // handler.
            propertyPicker.OnValueChanged -= PropertyPicker_OnValueChanged;

            categoryPicker.Clear();
            propertyPicker.Clear();
            dataTypePicker.Clear();
        }

        public bool TryCommitChanges()
        {
            // Statistic is recorded whether or not the rename succeeded; the label shows the error
            // only on failure.
            bool isSuccessful = DataUtil.TryRenameProperty(initialProperty, propertyPicker.InputValue, out string errorMsg);
            finalErrorLabel.gameObject.SetActive(!isSuccessful);
            finalErrorLabel.text = errorMsg;

            Statistics.AddStat(StatActionType.DataTreeRenameProperty);

            return isSuccessful;
        }

        private void PropertyPicker_OnValueChanged()
        {
            string error = string.Empty;
            // Original "Height" typed unchanged gives false with no error, and empty text gives
            // false. Another sibling's caption gives false plus the already-exists message. The
            // original itself is in the list, but equal text is already excluded by the first
            // test.
            AllowCommitChanges = !string.IsNullOrEmpty(propertyPicker.InputValue) && propertyPicker.InputValue != initialProperty.Caption;
            if (AllowCommitChanges && existingProperties.Any(x => x.Caption == propertyPicker.InputValue))
            {
                AllowCommitChanges = false;
                error = string.Format(UserText.UserPropertyAlreadyExistsFormat, propertyPicker.InputValue);
            }
            propertyPicker.SetError(error);
            finalErrorLabel.gameObject.SetActive(false);

            OnUserSelectionChanged?.Invoke();
        }
    }
}
