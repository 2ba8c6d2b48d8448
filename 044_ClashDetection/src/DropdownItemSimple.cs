/// <summary>
/// Базовый класс для айтема дропдауна.
/// </summary>
public class DropdownItemSimple : DropdownItemBase
{
    /// <summary>
    /// Simple items are never passive.
    /// </summary>
    public void Refresh(string value, bool isSelected, bool isToggled)
    {
        Refresh(value, isSelected, isToggled, false);
    }
}
