/*
 * AppearanceSetPresenter caches an appearance set's display state (name, selected, home, shared,
 * broken) in its properties. It forwards each change to the view only while one exists. When a
 * view is attached, RefreshView replays the cached state. SubscribeForView and UnsubscribeFromView
 * re-raise the view's click events as the presenter's own events. Selection and home state come
 * from callers, while RefreshData derives name, shared and broken from the AppearSet.
 */
using System;
using aux;
using ui6;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

public class AppearanceSetPresenter : Presenter<IAppearanceSetElement>, IDrawableCustomHeight
{
    public event Action OnClicked, OnRightClicked, OnCheckboxClicked, OnArrowClicked, OnDoubleClicked;

    public float height => HelperV5.UIElementHeight;

    public string Name { get; private set; }
    public bool IsSelected { get; private set; }
    public bool IsHome { get; private set; }
    public bool IsShared { get; private set; }
    public bool IsBroken { get; private set; }
    public AppearSet Data { get; private set; }

    public AppearanceSetPresenter(AppearSet data, IAppearanceSetElement prefab) : base(prefab)
    {
        RefreshData(data);
    }

    /// <summary>
    /// Only name, shared and broken are derived here; IsHome and IsSelected keep their previous
    /// values. Shared means shared with everyone, and broken means any link status other than Ok.
    /// </summary>
    public void RefreshData(AppearSet data)
    {
        SetName(data.Name);
        SetIsShared(data.share == AppearSet.ShareEnum.Everyone);
        SetIsBroken(data.LinkFoundStatus != ralveto.Project.Props5.Search.LinkFoundStatusEnum.Ok);
        Data = data;
    }

    /// <summary>
    /// Returns 0 when no view is attached, so callers cannot tell that case from a view placed at
    /// 0.
    /// </summary>
    public float GetPositionY()
    {
        if (IsViewExist)
            return View.PositionY;

        return 0f;
    }

    /// <summary>
    /// Hover is consumed only when a view exists and the pointer is inside its click area
    /// rectangle.
    /// </summary>
    public bool ConsumeHover(Vector2 mouse) =>
        IsViewExist && ConsumeByBody(mouse);

    private bool ConsumeByBody(Vector2 mouse) =>
        UnityHelpersShared.RectangleContainsUIPoint(View.GetClickAreaRT(), mouse);

    /// <summary>
    /// Each setter below stores the value first, so a view created later still gets it through
    /// RefreshView.
    /// </summary>
    public void SetName(string name)
    {
        Name = name;

        if (IsViewExist)
            View.SetName(name);
    }

    public void SetIsHome(bool value)
    {
        IsHome = value;

        if (IsViewExist)
            View.SetIsHome(value);
    }

    public void SetIsSelected(bool value)
    {
        IsSelected = value;

        if (IsViewExist)
            View.SetIsSelected(value);
    }

    public void SetIsShared(bool value)
    {
        IsShared = value;

        if (IsViewExist)
            View.SetIsShared(value);
    }

    public void SetIsBroken(bool value)
    {
        IsBroken = value;

        if (IsViewExist)
            View.SetIsBroken(value);
    }

    protected override void RefreshView()
    {
        if (IsViewExist)
        {
            View.SetName(Name);
            View.SetIsSelected(IsSelected);
            View.SetIsShared(IsShared);
            View.SetIsHome(IsHome);
            View.SetIsBroken(IsBroken);
        }
    }

    /// <summary>
    /// Named handler methods are used so that UnsubscribeFromView can remove exactly the delegates
    /// added here.
    /// </summary>
    protected override void SubscribeForView()
    {
        if (IsViewExist)
        {
            View.OnClicked += OnClickHandler;
            View.OnCheckboxClicked += OnCheckboxClickHandler;
            View.OnRightClicked += OnRightClickHandler;
            View.OnArrowClicked += OnArrowClickedHandler;
            View.OnDoubleClicked += OnDoubleClickedHandler;
        }
    }

    protected override void UnsubscribeFromView()
    {
        if (IsViewExist)
        {
            View.OnClicked -= OnClickHandler;
            View.OnCheckboxClicked -= OnCheckboxClickHandler;
            View.OnRightClicked -= OnRightClickHandler;
            View.OnArrowClicked -= OnArrowClickedHandler;
            View.OnDoubleClicked -= OnDoubleClickedHandler;
        }
    }

    private void OnClickHandler() =>
        OnClicked?.Invoke();

    private void OnRightClickHandler() =>
        OnRightClicked?.Invoke();

    private void OnCheckboxClickHandler() =>
        OnCheckboxClicked?.Invoke();

    private void OnArrowClickedHandler() =>
        OnArrowClicked?.Invoke();

    private void OnDoubleClickedHandler() =>
        OnDoubleClicked?.Invoke();
}
