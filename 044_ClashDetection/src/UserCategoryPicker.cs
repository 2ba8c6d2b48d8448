/*
 * Specializes the input dropdown picker for category data. Rows match typed text by exact caption,
 * and items count as the same when IsSame holds. Any non-empty input becomes new category data
 * built from a name type with a fixed first argument and the typed text.
 */
using aux;
using input2;
using ralveto;
using static ralveto.Project.Props5.Search;

public class UserCategoryPicker : BaseInputDropdownPicker<CategoryData>
{
    public class Presenter : InputDropdownItemPresenter<CategoryData>
    {
        public Presenter(DropdownItemSimple prefab, CategoryData data)
            : base(prefab, data, data?.Caption)
        {
        }

        protected override string GetCaption()
        {
            return data?.Caption;
        }
    }

    protected override string HotkeyTabLabel => "Category Picker";

    /// <summary>
    /// A null first item never counts as the same as anything, even another null.
    /// </summary>
    protected override bool IsSameData(CategoryData a, CategoryData b)
    {
        return a?.IsSame(b) ?? false;
    }

    protected override bool IsPresenterMatchInput(InputDropdownItemPresenter<CategoryData> presenter, string inputValue)
    {
        return presenter.Caption == inputValue;
    }

    /// <summary>
    /// Returns true for every input, so HandleInputValueChanged always clears the error; empty
    /// input yields null data, which leaves the new item without a caption.
    /// </summary>
    protected override bool TryParseDataForNewItem(string input, out CategoryData value)
    {
        if (string.IsNullOrEmpty(input))
        {
            value = null;
        }
        else
        {
            PropertyCondition.NameType nameType = new PropertyCondition.NameType("__NEW__", input);
            value = new CategoryData(nameType);
        }
        return true;
    }

    protected override string GetParseErrorCaption(string input)
    {
        return UserText.EnteredValueMustMatchUserCategoryFormat;
    }

    protected override InputDropdownItemPresenter<CategoryData> CreatePresenter(DropdownItemSimple prefab, CategoryData data)
    {
        return new Presenter(prefab, data);
    }
}
