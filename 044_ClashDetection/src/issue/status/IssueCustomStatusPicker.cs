/*
 * Single-choice dropdown listing custom status names, one fixed-height row per name. Callers
 * assign Items, call Unfold under a button and read or watch SelectedItem, which changes both on
 * Unfold and on a row click. Each row resolves its name through CustomStatusHelper to get its
 * caption and view data. The dropdown hides its search box and bottom bar buttons.
 */
using System.Collections.Generic;
using aux;
using ui;
using ui.groups_list;
using UnityEngine;
using UnityEngine.UI;
using vim;

#nullable enable
namespace issue.status
{
  public sealed class IssueCustomStatusPickerPresenter : info.ListInfoSinglePickerPresenter<CustomStatusDropdownItem, string, IssueStatusPresenter>
  {
    /// <summary>
    /// Must be assigned before Unfold, which passes it to RefreshItems.
    /// </summary>
    public IEnumerable<string> Items { get; set; } = null!;
    public readonly IEventedProperty<string?> SelectedItem = new EventedProperty<string?>(null);

    public IssueCustomStatusPickerPresenter()
    {
      OnItemClicked += DropdownPresenterOnItemClicked;
    }

    protected override IssueStatusPresenter CreatePresenterFor(string item)
    {
      return new IssueStatusPresenter(itemPrefab, item);
    }

    protected override void ConfigureView()
    {
      base.ConfigureView();

      dropdown.SetBottomBarButtonsActive(false, false, false);
      dropdown.SetSearchVisible(false);
    }

    protected override bool IsSameData(string a, string b)
    {
      return a == b;
    }

    protected override GroupsListGeneric<IssueStatusPresenter> CreateItemsList()
    {
      // Groups and items both sort by natural order, so "Status 2" comes before "Status 10".
      var list = new GroupsListGeneric<IssueStatusPresenter>(dropdown.ListBuilder, null, NaturalOrderComparer.Instance, NaturalOrderComparer.Instance, false);
      list.ToggleMultiOpertaions(false);

      return list;
    }

    /// <summary>
    /// Returns false instead of throwing when the dropdown does not exist yet.
    /// </summary>
    public bool IsUnfolded => dropdown != null && dropdown.Expanded;
    public void Unfold(RectTransform unfoldButtonRT, string? selectedItem, float width = 0)
    {
      SelectedItem.Value = selectedItem;
      RefreshItems(Items, false);
      RefreshSelection(SelectedItem.Value);

      // The height is the row count times VIEW_HEIGHT, for example 5 statuses give 160, and a
      // width of 0 keeps the current width.
      dropdown.RefreshHeight(allPresenters.Count * IssueStatusPresenter.VIEW_HEIGHT);
      if (!Mathf.Approximately(width, 0f))
      {
        dropdown.RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
      }
      // The layout is rebuilt before positioning so that DropdownOpener places the dropdown using
      // its new size.
      LayoutRebuilder.ForceRebuildLayoutImmediate(dropdown.RectTransform);

      DropdownOpener.UpdatePositionBySquareButton(dropdown.RectTransform, unfoldButtonRT);

      itemsList.IsActive = true;
      dropdown.Expanded = true;
    }

    public void Fold()
    {
      itemsList.IsActive = false;
      dropdown.Expanded = false;
    }

    private void DropdownPresenterOnItemClicked(string item)
    {
      // Listeners of SelectedItem see the clicked name before the dropdown collapses.
      SelectedItem.Value = item;
      dropdown.Expanded = false;
    }
  }

  public sealed class IssueStatusPresenter : ui6.ListItemPresenter6<CustomStatusDropdownItem, string>
  {
    public const int VIEW_HEIGHT = 32;

    public IssueStatusPresenter(CustomStatusDropdownItem prefab, string data) : base(prefab, data, data, VIEW_HEIGHT)
    {
    }

    protected override string? GetCaption()
    {
      // The caption is null if the lookup finds no status for the name.
      var statusType = CustomStatusHelper.GetStatusByName(data);
      return statusType?.GetNameLocalizedIfNeeded();
    }

    protected override void RefreshView()
    {
      if (View != null)
      {
        View.overrideHeight = base.height;
        var status = CustomStatusHelper.GetStatusByName(data);
        // Passes both the raw status name and its localized name, and both are null when the
        // lookup finds nothing.
        View.Refresh(status?.Name, status?.GetNameLocalizedIfNeeded(), IsSelected, false);
      }
    }
  }
}
