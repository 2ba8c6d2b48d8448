/*
 * Binds one folder model to a row view. It shows the model's title and selection state, orders
 * rows within a group by title, and passes the view's double click on as its own event.
 */
using System;
using UnityEngine;
using ui.groups_list;
using ui6;
using static amazon.lib.Box;

namespace integration.box
{
  public class ConnectBoxFolderItemPresenter :
    ToggleablePresenter<ConnectBoxFolderItem, ConnectBoxFolderItemModel>,
    IToggleablePresenterInGroup, ui6.ISelectable
  {
    public event Action OnDoubleClick;
    public event Action OnIsSelectedChanged;

    public string groupId { get; set; }
    public bool IsSelected { get; private set; }
    public string orderInGroup => data.Title;

    public ConnectBoxFolderItemPresenter(
      ConnectBoxFolderItemModel model,
      ConnectBoxFolderItem prefab
    ) : base(
      model,
      prefab,
      prefab.height
    ) { groupId = string.Empty; }

    protected override void RefreshView()
    {
      // The view may be absent, and Select still records IsSelected then, so the state exists even
      // with no view attached.
      if (View != null)
      {
        View.Refresh(data.Title, IsSelected);
      }
    }

    protected override void SubscribeForView()
    {
      base.SubscribeForView();

      View.OnDoubleClick += View_OnDoubleClick;
    }

    protected override void UnsubscribeFromView()
    {
      base.UnsubscribeFromView();

      View.OnDoubleClick -= View_OnDoubleClick;
    }

    void View_OnDoubleClick()
    {
      OnDoubleClick?.Invoke();
    }

    public void Select(bool state)
    {
      // Calling Select with the current state does nothing, so OnIsSelectedChanged fires only on a
      // real change, for example false to true, and not on repeated selection of the same row.
      if (IsSelected != state)
      {
        IsSelected = state;
        RefreshView();

        OnIsSelectedChanged?.Invoke();
      }
    }
  }
}
