/*
 * Displays one table row's category, property and type text. It re-raises right-click, row-button
 * and checkbox clicks as its own events and mirrors selection onto both the checkbox and the row
 * button.
 */
using aux;
using ui6;
using UnityEngine;
using UnityEngine.UI;

public class ManageCustomPropertiesRowElement : BaseView5
{
    [SerializeField]
    private Text Category;
    [SerializeField]
    private Text Property;
    [SerializeField]
    private Text Type;

    [SerializeField]
    private RightClickArea rightClickArea;

    [SerializeField]
    private MultiStateButton6 stateButton;

    [SerializeField]
    private MultiStateButton6 checkbox;

    [SerializeField]
    private LayoutElement CategoryColumn;
    [SerializeField]
    private LayoutElement PropertyColumn;
    [SerializeField]
    private LayoutElement TypeColumn;


    private LayoutElement[] columns;

    public event System.Action OnClick;
    public event System.Action OnRightClick;
    public event System.Action OnCheckboxClicked;

    private void Awake()
    {
        // The order is category, property, type, and it must match the order of the widths passed
        // to RefreshWidth.
        columns = new LayoutElement[] { CategoryColumn, PropertyColumn, TypeColumn };

        rightClickArea.onRightClick += () => OnRightClick?.Invoke();
        stateButton.OnClick.AddListener(() => OnClick?.Invoke());
        checkbox.OnClick.AddListener(() => OnCheckboxClicked?.Invoke());
    }

    public void SetData(MCPData data)
    {
        Category.text = data.Category;
        Property.text = data.Property;
        Type.text = data.TypeName;
    }

    public void SetIsSelected(bool value)
    {
        // State 1 shows the row as selected and state 0 as unselected, on both controls.
        checkbox.SetState(value ? 1 : 0);
        stateButton.SetState(value ? 1 : 0);
    }

    public void SetHeight(float h)
    {
        thisContainer.sizeDelta = new Vector2(thisContainer.sizeDelta.x, h);
    }

    /// <summary>
    /// Expects at most three widths in the same column order, since each index is applied directly
    /// to the columns array.
    /// </summary>
    public void RefreshWidth(float[] widthArray)
    {
        for (int i = 0; i < widthArray.Length; i++)
        {
            columns[i].minWidth = widthArray[i];
        }
    }
}
