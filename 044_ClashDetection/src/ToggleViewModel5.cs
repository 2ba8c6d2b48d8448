/*
 * Toggle presenter for a named item. It filters by the name captured at construction and redraws
 * its view with the data and toggle state when a view exists.
 */
using ui6;

public class ToggleViewModel5<DATA> : ToggleablePresenter<TextToggleView5, DATA>, IFilterableByString where DATA : IGotName
{
    string IFilterableByString.filterString => _filterString;
    private string _filterString;

    public ToggleViewModel5(DATA data, TextToggleView5 prefab, float height) : base(data, prefab, height)
    {
        _filterString = data.nameStr;
    }

    protected override void RefreshView()
    {
        if(IsViewExist)
            View.Refresh(data, IsToggled);
    }
}
