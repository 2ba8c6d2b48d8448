/*
 * Dropdown picker for user property names within the category most recently passed to
 * SetCurrentCategory. Typed text becomes a new BasePropertyData tied to that category, and
 * dropdown items match the input by exact caption.
 */
using UidTimestamp = System.UInt64;


using UnityEngine;


public class UserPropertyPicker : BaseInputDropdownPicker<BasePropertyData>
{

    protected override string HotkeyTabLabel
    {
        get { return "Property Picker"; }
    }

    private CategoryData category;

    public void SetCurrentCategory(CategoryData category)
    {
        this.category = category;
    }

    /// <summary>
    /// Parsing never fails: empty input yields null, and any other text becomes a property under
    /// the current category, which is still null if no category was set.
    /// </summary>
    protected override bool TryParseDataForNewItem(string input, out BasePropertyData value)
    {
        if (string.IsNullOrEmpty(input))
            value = null;
        else
            value = new BasePropertyData(input, category);

        return true;
    }

    protected override string GetParseErrorCaption(string input)
    {
        return aux.UserText.EnteredValueMustMatchUserPropertyFormat;
    }

    /// <summary>
    /// Two PropertyData are compared with IsSame. Any other pairing, including mixed types,
    /// compares caption and category. A null on either side always counts as different, even null
    /// against null.
    /// </summary>
    protected override bool IsSameData(BasePropertyData a, BasePropertyData b)
    {
        if (a == null || b == null)
        {
            return false;
        }

        if (a is PropertyData pa)
        {
            if (b is PropertyData pb)
                return pa.IsSame(pb);
        }

        return a.Caption == b.Caption && a.Category.IsSame(b.Category);
    }

    /// <summary>
    /// Exact, case-sensitive string comparison with no trimming.
    /// </summary>
    protected override bool IsPresenterMatchInput(InputDropdownItemPresenter<BasePropertyData> presenter, string inputValue)
    {
        return presenter.Caption == inputValue;
    }

    protected override InputDropdownItemPresenter<BasePropertyData> CreatePresenter(DropdownItemSimple prefab, BasePropertyData data)
    {
        return new Presenter(prefab, data);
    }

    public class Presenter : InputDropdownItemPresenter<BasePropertyData>
    {
        public Presenter(DropdownItemSimple prefab, BasePropertyData data) : base(prefab, data, data?.Caption)
        {
        }

        protected override string GetCaption() => data?.Caption;
    }
}
