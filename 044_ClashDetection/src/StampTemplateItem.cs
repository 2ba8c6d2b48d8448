/*
 * Model for one row of the template list. It holds the descriptor, a fixed 32-unit height, a
 * localized title and the toggle state. Create spawns a view from the pool and Release returns it.
 * IsToggled lives in the model, so a recycled view shows the right state again on RefreshView. A
 * click on the view flips the toggle, refreshes it and raises OnClicked.
 */
using System;
using aux;
using UnityEngine;
using ui6;

public sealed class StampTemplateItem : IDrawableCustomHeight, IFilterable
{
    public float height => 32;
    public string Name => UserText.GetLocalizedString(RawData.titleLocalizationKey);
    public bool isFiltered { get; set; }
    public bool IsToggled { get; private set; }
    public readonly StampTemplateDescriptor RawData;
    
    public event Action OnClicked;
    
    private readonly StampTemplateItemView prefab;
    private StampTemplateItemView view;
    public bool IsViewExist => view != null;

    public StampTemplateItem(StampTemplateDescriptor descriptor, StampTemplateItemView prefab)
    {
        RawData = descriptor;
        this.prefab = prefab;
    }

    public void Create(Transform parent)
    {
        // Guards against spawning a second view and subscribing ClickHandler twice.
        if(IsViewExist) return;
        
        view = ElementsPool.Spawn(prefab, parent);
        SubscribeForEvents();
        RefreshView();
    }

    public void Release()
    {
        if (!IsViewExist) return;
        
        // Unsubscribes before pooling, so a view reused by another item never calls this item's
        // handler.
        UnsubscribeFromEvents();
        ElementsPool.Release(view);
        view = null;
    }

    /// <summary>
    /// The y value is negated, so y = 64 places the view at anchored y −64. With no view the call
    /// does nothing.
    /// </summary>
    public void SetPosition(float x, float y) => view?.SetPosition(x, -y);

    public void RefreshView()
    {
        if (!IsViewExist) return;
        
        view.Refresh(Name);
        view.SetIsSelected(IsToggled);
    }

    private void SubscribeForEvents()
    {
        if(!IsViewExist) return;
        
        view.OnClicked += ClickHandler;
    }
    
    private void UnsubscribeFromEvents()
    {
        if(!IsViewExist) return;
        
        view.OnClicked -= ClickHandler;
    }

    private void ClickHandler()
    {
        IsToggled = !IsToggled;
        RefreshView();
        OnClicked?.Invoke();
    }
}
