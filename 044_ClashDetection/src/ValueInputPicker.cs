/*
 * Dropdown picker for typed property values, whose parsing and error text depend on the data type
 * set by SetDataType. New values can be created only while the runtime option for assigning object
 * properties is on.
 */
using UidTimestamp = System.UInt64;
using ValueType = ralveto.db.AttribBase.ValueType;


using UnityEngine;

public class ValueInputPicker : BaseInputDropdownPicker<ValueData>
{
    private ValueType currentValueType;

    protected override string HotkeyTabLabel
    {
        get { return "Value Input Picker"; }
    }

    protected override bool CanCreate =>
        RuntimeProperties.Instance.IsAssignObjectPropertiesEnabled.Value;

    /// <summary>
    /// Changing the type also clears the current value, so a value entered under the old type is
    /// not kept.
    /// </summary>
    public void SetDataType(ValueType valueType)
    {
        currentValueType = valueType;

        SetValue(null);
    }

    /// <summary>
    /// Empty input parses to null and counts as success. Any other text goes to ValueDataParser
    /// with the current type, and a parse failure returns false.
    /// </summary>
    protected override bool TryParseDataForNewItem(string input, out ValueData value)
    {
        if (string.IsNullOrEmpty(input))
        {
            value = null;
            return true;
        }

        if (ValueDataParser.TryParseValue(input, currentValueType, out value))
            return true;
        return false;
    }

    protected override string GetParseErrorCaption(string input)
    {
        return ValueDataParser.GetParserErrorCaption(currentValueType);
    }

    /// <summary>
    /// The input text uses the value's input caption, while dropdown rows show GetCaption, so the
    /// two can differ. A null presenter gives an empty string.
    /// </summary>
    protected override string GetInputCaption(InputDropdownItemPresenter<ValueData> presenter)
    {
        return presenter?.data.GetInputCaption() ?? string.Empty;
    }

    protected override string GetPlaceholderCaption() => aux.UserText.EnterValue;

    protected override bool IsSameData(ValueData a, ValueData b)
    {
        if (a == null || b == null)
        {
            return false;
        }

        return a.IsSame(b);
    }

    /// <summary>
    /// Matches on the input caption, not the displayed caption, so typed text is compared in the
    /// same form it is edited in.
    /// </summary>
    protected override bool IsPresenterMatchInput(InputDropdownItemPresenter<ValueData> presenter, string inputValue)
    {
        return GetInputCaption(presenter) == inputValue;
    }

    protected override InputDropdownItemPresenter<ValueData> CreatePresenter(DropdownItemSimple prefab, ValueData data)
    {
        return new Presenter(prefab, data);
    }

    public class Presenter : InputDropdownItemPresenter<ValueData>
    {
        public Presenter(DropdownItemSimple prefab, ValueData data) : base(prefab, data, data?.GetCaption())
        {
        }

        protected override string GetCaption() => data?.GetCaption();
    }
}
