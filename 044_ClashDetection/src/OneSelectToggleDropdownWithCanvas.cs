/*
 * Puts a single-select toggle list inside a dropdown. Expanding or collapsing the dropdown
 * switches the list builder on or off. Both labels show the same button text. Picking an item
 * applies the base selection and then collapses the dropdown.
 */
using ui6;
using UnityEngine.UI;
using UnityEngine;

public class OneSelectToggleDropdownWithCanvas<DATA> : OneSelectToggleList5<DATA> where DATA : class, IGotName
{
    [SerializeField] private DropdownWithCanvas dropdown = null;
    [SerializeField] private ZText expandLabel = null;
    [SerializeField] private ZText collapseLabel = null;

    protected override void Awake()
    {
        base.Awake();
        dropdown.OnExpandedChanged += Dropdown_OnExpandedChanged;
    }

    private void Dropdown_OnExpandedChanged()
    {
        listBuilder.IsActive = dropdown.Expanded;
    }

    public bool Expanded { get { return dropdown.Expanded; } set { dropdown.Expanded = value; } }
    public bool Interactable { set { dropdown.Interactable = value; } }

    protected override void RefreshButtonText()
    {
        expandLabel.text = collapseLabel.text = GetButtonText();
    }

    protected override void Item_OnClick(ToggleViewModel5<DATA> model)
    {
        base.Item_OnClick(model);
        Expanded = false;
    }
}
