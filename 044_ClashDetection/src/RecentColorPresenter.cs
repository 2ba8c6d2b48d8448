/*
 * Holds the state for one recent color whether or not its view exists, and pushes that state into
 * a RecentColorElement once one is attached. The selection mark shows only while remove mode is
 * off, so entering remove mode hides it and leaving restores it. Clicks on the view are relayed
 * with the presenter itself as the argument.
 */
using System;

using UnityEngine;

using ui6;

public class RecentColorPresenter : Presenter<RecentColorElement>, IDrawableCustomHeight
{
    public Action<RecentColorPresenter> OnClick;

    public bool IsSelected { get; private set; }

    public bool IsRemoveMode { get; private set; }

    public float height => RuntimePropertiesShared.IsTablet.Value ? 36 : 30;

    public Color32 Color { get; private set; }

    public RecentColorPresenter(RecentColorElement prefab, Color32 color) : base(prefab)
    {
        Color = color;
    }

    protected override void RefreshView()
    {
        View.SetColor(Color);
        View.SetIsSelected(!IsRemoveMode && IsSelected);
        View.SetIsRemoveMode(IsRemoveMode);
    }

    protected override void SubscribeForView()
    {
        View.OnClick += OnClickHandler;
    }

    protected override void UnsubscribeFromView()
    {
        View.OnClick -= OnClickHandler;
    }

    private void OnClickHandler()
    {
        OnClick?.Invoke(this);
    }

    public void SetIsSelected(bool value)
    {
        IsSelected = value;

        if (IsViewExist)
        {
            View.SetIsSelected(!IsRemoveMode && IsSelected);
        }
    }

    public void SetIsRemoveMode(bool value)
    {
        IsRemoveMode = value;

        if (IsViewExist)
        {
            View.SetIsRemoveMode(value);
            // The selection mark is re-evaluated because its visibility depends on remove mode.
            View.SetIsSelected(!IsRemoveMode && IsSelected);
        }
    }
}
