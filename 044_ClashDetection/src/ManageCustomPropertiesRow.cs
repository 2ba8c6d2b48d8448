/*
 * Presents one row of the custom properties list and relays the row view's click, right-click and
 * checkbox events as its own events. Selection and column widths are stored on the presenter and
 * pushed to the view only while a view exists. RefreshView applies them again when a view is
 * bound, so state set before binding is not lost. MCPData holds a row's content and is built
 * either as a category or as a single user attribute.
 */
using System;
using System.Collections.Generic;
using ui6;
using ralveto;
using static ralveto.Project.Props5.Search;
using ralveto.db;

#nullable enable
public class ManageCustomPropertiesRowPresenter : Presenter<ManageCustomPropertiesRowElement>, IDrawableCustomHeight, IDrawable, IFilterable, IHasHeight
{
    public MCPData data;
    public event Action? OnClick;
    public event Action? OnCheckboxClicked;
    public event Action? OnRightClick;

    public bool IsCategory;
    public float height => HelperV5.UIElementHeight;
    public float[]? WidthArray { get; private set; }
    public bool IsSelected { get; private set; }

    public ManageCustomPropertiesRowPresenter(MCPData data, ManageCustomPropertiesRowElement prefab) : base(prefab)
    {
        this.data = data;
        // A Type of -1 marks a category row; the category constructor of MCPData is what sets that
        // value.
        IsCategory = data.Type == -1;
    }

    /// <summary>
    /// The value is stored even when no view exists, and RefreshView shows it once a view is bound.
    /// </summary>
    public void SetIsSelected(bool value)
    {
        IsSelected = value;
        if (IsViewExist)
            View.SetIsSelected(value);
    }

    public void SetWidth(float[] widthArray)
    {
        WidthArray = widthArray;
        if (IsViewExist)
            View.RefreshWidth(WidthArray);
    }

    protected override void RefreshView()
    {
        View.SetData(data);
        View.SetIsSelected(IsSelected);
        View.SetHeight(height);
        // Widths are only applied after SetWidth has been called; until then the view keeps
        // whatever widths it already had.
        if (WidthArray != null)
            View.RefreshWidth(WidthArray);
    }

    /// <summary>
    /// The three handlers added here are removed in the same set by UnsubscribeFromView, so a view
    /// is never left wired to this presenter.
    /// </summary>
    protected override void SubscribeForView()
    {
        View.OnClick += View_OnClick;
        View.OnRightClick += View_OnRightClick;
        View.OnCheckboxClicked += View_OnCheckboxClick;
    }

    protected override void UnsubscribeFromView()
    {
        View.OnClick -= View_OnClick;
        View.OnRightClick -= View_OnRightClick;
        View.OnCheckboxClicked -= View_OnCheckboxClick;
    }

    private void View_OnClick() => OnClick?.Invoke();
    private void View_OnRightClick() => OnRightClick?.Invoke();
    private void View_OnCheckboxClick() => OnCheckboxClicked?.Invoke();
}

public struct MCPData
{
    public string Category;
    public string Property;
    public string TypeName;
    public int Type;
    public PropertyCondition.NameType? CategoryNameType;
    public UserAttrib? UserAttrib;

    /// <summary>
    /// Each constructor creates its own empty child list, so rows never share a list.
    /// </summary>
    public List<MCPData> childs;

    /// <summary>
    /// Builds a category row: the display category comes from the name type's Value, Property is
    /// empty, and Type is -1.
    /// </summary>
    public MCPData(PropertyCondition.NameType categoryNameType)
    {
        CategoryNameType = categoryNameType;
        Category = categoryNameType.Value;
        Property = "";
        TypeName = aux.UserText.MCP_Category;
        Type = -1;
        childs = new List<MCPData>();
        UserAttrib = null;
    }

    /// <summary>
    /// Builds a property row from a user attribute: Type copies value_type, and TypeName is the
    /// caption for the attribute's data type.
    /// </summary>
    public MCPData(UserAttrib userAttrib)
    {
        UserAttrib = userAttrib;
        CategoryNameType = null;
        Category = userAttrib.category_display_name;
        Property = userAttrib.display_name;
        TypeName = HelperV5.GetCaption(userAttrib.ValueTypeAsDataTypeEnum);
        Type = userAttrib.value_type;
        childs = new List<MCPData>();
    }
}
