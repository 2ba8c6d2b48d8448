/*
 * Presents a named item as a toggle row: it caches the name once for string filtering and pushes
 * the name and toggle state to the view only while a view exists.
 */
using ui6;
using UnityEngine;

public class ToggleViewModel<DATA> : ToggleablePresenter<iGUIToggleView, DATA>, IFilterableByString where DATA : IGotName
{
    string _filterString;

    string IFilterableByString.filterString => _filterString;

    public ToggleViewModel(DATA data, iGUIToggleView prefab, float height) : base(data, prefab, height)
    {
        _filterString = data.nameStr;
    }

    protected override void RefreshView()
    {
        if (IsViewExist)
            View.Refresh(data.nameStr, IsToggled);
    }
}
