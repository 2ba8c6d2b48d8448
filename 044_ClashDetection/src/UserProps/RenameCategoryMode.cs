/*
 * Renames one user category in place. Activate seeds the picker with a category built from the
 * given name type and loads all categories for duplicate checks. Each edit recomputes
 * AllowCommitChanges and the inline error, then raises OnUserSelectionChanged. TryCommitChanges
 * renames using the typed text and reports failure on the shared label.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using aux;

using static ralveto.Project.Props5.Search;

using vim;

namespace UserProps
{
    public class RenameCategoryMode : IMode
    {
        public event Action OnUserSelectionChanged;

        private readonly UserCategoryPicker categoryPicker;
        private readonly ZText finalErrorLabel;
        private readonly CategoryData initialCategory;

        private List<CategoryData> existingCategories;

        public string CommitBtnCaption => UserText.Rename;
        public string TitleCaption => UserText.RenameUserCategory;
        public string CreateAnotherCaption => string.Empty;

        public bool AllowCreateAnother => false;
        /// <summary>
        /// Starts false, so commit stays disabled until the first edit; only the value-change
        /// handler assigns it.
        /// </summary>
        public bool AllowCommitChanges { get; private set; }

        public RenameCategoryMode(PropertyCondition.NameType categoryNameType, UserCategoryPicker categoryPicker, ZText finalErrorLabel)
        {
            initialCategory = new CategoryData(categoryNameType);
            this.categoryPicker = categoryPicker;
            this.finalErrorLabel = finalErrorLabel;
        }

        public IMode CreateCopyWithSameInitialData()
        {
            return new RenameCategoryMode(initialCategory.NameType, categoryPicker, finalErrorLabel);
        }

        public void Activate()
        {
            categoryPicker.gameObject.SetActive(true);
            // Cleared before seeding so nothing remains from an earlier mode; the handler is
            // subscribed last, so setup never runs validation.
            categoryPicker.Clear();
            categoryPicker.SetInteractable(true);
            categoryPicker.SetValue(initialCategory);
            categoryPicker.SetOverrideTitle(UserText.CategoryName);
            categoryPicker.SetPlaceholderAvailable(false);
            categoryPicker.Focus(true);

            existingCategories = DataUtil.LoadCategories(out string errorCategories);
            if (!string.IsNullOrEmpty(errorCategories))
            {
                categoryPicker.SetError(errorCategories);
            }

            categoryPicker.OnValueChanged += CategoryPicker_OnValueChanged;
        }

        public bool TryCommitChanges()
        {
            // The rename targets initialCategory, the original, whatever has been typed since; the
            // statistic is recorded whatever the outcome.
            bool isSuccessful = DataUtil.TryRenameCategory(initialCategory, categoryPicker.InputValue, out string errorMsg);
            finalErrorLabel.gameObject.SetActive(!isSuccessful);
            finalErrorLabel.text = errorMsg;

            Statistics.AddStat(StatActionType.DataTreeRenameCategory);

            return isSuccessful;
        }

        public void Deactivate()
        {
            categoryPicker.gameObject.SetActive(false);
            finalErrorLabel.gameObject.SetActive(false);

            categoryPicker.OnValueChanged -= CategoryPicker_OnValueChanged;

            categoryPicker.Clear();
        }

        private void CategoryPicker_OnValueChanged()
        {
            string error = string.Empty;
            // Needs non-empty text that differs from the original caption: original "Costs" typed
            // unchanged gives false with no error, while another existing category's name gives
            // false plus the already-exists message.
            AllowCommitChanges = !string.IsNullOrEmpty(categoryPicker.InputValue) && categoryPicker.InputValue != initialCategory.Caption;
            if (AllowCommitChanges && existingCategories.Any(x => x.Caption == categoryPicker.InputValue))
            {
                AllowCommitChanges = false;
                error = string.Format(UserText.UserCategoryAlreadyExistsFormat, categoryPicker.InputValue);
            }
            categoryPicker.SetError(error);
            // Hides an earlier commit failure once the user edits again.
            finalErrorLabel.gameObject.SetActive(false);

            OnUserSelectionChanged?.Invoke();
        }
    }
}
