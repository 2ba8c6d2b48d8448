// Written from its callers: the dropdown toggle states a style config pairs with a style (the states DropdownToggle7StylesController goes to).
namespace ui7
{
    public enum DropdownToggle7StylesState
    {
        Normal,
        Hover,
        Presed,
        Error,
        NonInteractable,
        NonInteractable_WithError,
    }
}
