using ui6;
using System.Text.RegularExpressions;

/// <summary>
/// Presenter for a dropdown item whose caption can be filtered by a wildcard pattern.
/// </summary>
public abstract class InputDropdownItemPresenter<DATA> : ListItemPresenter6<DropdownItemSimple, DATA>
{
    public InputDropdownItemPresenter(DropdownItemSimple prefab, DATA data, string orderInGroup) : base(prefab, data, orderInGroup)
    {
    }

    public void Refresh(DATA data)
    {
        // Replaces the data, then refreshes the caption from it.
        this.data = data;
        RefreshLocale();
    }

    /// <summary>
    /// В переделанных вьюхах, название вьюх не совпадают с префабами.
    /// Для того чтобы заменить одни из пресетных вьюх, можно использовать данный метод.
    /// </summary>
    /// <param name="view">Вьюха, которая участвует в процессе (тиражирование, липкость).</param>
    public void SetCustomView(DropdownItemSimple view)
    {
        // Releases any existing view first so that the old view is not left subscribed.
        if (IsViewExist)
            Release();

        View = view;
        SubscribeForView();
        RefreshView();
    }

    public bool CheckIfShouldBeFiltered(Regex wildcardRegex)
    {
        // Returns true when the caption does not match, meaning the item should be hidden.
        return !wildcardRegex.IsMatch(Caption);
    }

    protected override void RefreshView()
    {
        if (View != null)
            View.Refresh(Caption, IsSelected, IsToggled);
    }
}
