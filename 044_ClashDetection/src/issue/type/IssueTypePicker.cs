/*
 * Single-choice dropdown listing custom issue type names, one fixed-height row per name. Callers
 * assign Items, call Unfold under a button and watch SelectedItem, which is set on Unfold and
 * again when a row is clicked, and the dropdown then collapses. Each row turns its name into a
 * CustomType through CustomStatusHelper for its caption and view. Search and bottom bar buttons
 * are hidden.
 */
using System;
using System.Collections.Generic;
using aux;
using ui;
using ui.groups_list;
using UnityEngine;
using UnityEngine.UI;
using vim;

#nullable enable
namespace issue.type
{
  using CustomType = vim.Marker.CustomType;

  public sealed class IssueTypePickerPresenter : info.ListInfoSinglePickerPresenter<IssueTypeDropdownItem, string, IssueTypePresenter>
  {
    /// <summary>
    /// Must be set before Unfold, which hands it to RefreshItems.
    /// </summary>
    public IEnumerable<string> Items { get; set; } = null!;
    public readonly IEventedProperty<string?> SelectedItem = new EventedProperty<string?>(null);

    public IssueTypePickerPresenter()
    {
      OnItemClicked += DropdownPresenterOnItemClicked;
    }

    protected override IssueTypePresenter CreatePresenterFor(string item)
    {
      return new IssueTypePresenter(itemPrefab, item);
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

    protected override GroupsListGeneric<IssueTypePresenter> CreateItemsList()
    {
      // Natural-order comparers sort names with numbers numerically, for example "Type 9" before
      // "Type 10".
      var list = new GroupsListGeneric<IssueTypePresenter>(dropdown.ListBuilder, null, NaturalOrderComparer.Instance, NaturalOrderComparer.Instance, false);
      list.ToggleMultiOpertaions(false);

      return list;
    }

    /// <summary>
    /// Returns false instead of throwing if the dropdown has not been created yet.
    /// </summary>
    public bool IsUnfolded => dropdown != null && dropdown.Expanded;
    public void Unfold(RectTransform unfoldButtonRT, string? selectedItem, float width = 0)
    {
      SelectedItem.Value = selectedItem;
      RefreshItems(Items, true);
      RefreshSelection(SelectedItem.Value);

      // The height is rows times VIEW_HEIGHT, so 4 types give 128, and a width of 0 leaves the
      // current width unchanged.
      dropdown.RefreshHeight(allPresenters.Count * IssueTypePresenter.VIEW_HEIGHT);
      if (!Mathf.Approximately(width, 0f))
      {
        dropdown.RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
      }
      // The layout is rebuilt first so that positioning against the button uses the updated size.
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
      // SelectedItem changes before the collapse, so its listeners run while the dropdown is still
      // expanded.
      SelectedItem.Value = item;
      dropdown.Expanded = false;
    }
  }

  public sealed class IssueTypePresenter : ui6.ListItemPresenter6<IssueTypeDropdownItem, string>
  {
    public const int VIEW_HEIGHT = 32;

    public IssueTypePresenter(IssueTypeDropdownItem prefab, string data) : base(prefab, data, data, VIEW_HEIGHT)
    {
    }

    protected override string? GetCaption()
    {
      // The caption is null when the name is empty or the lookup finds no type.
      var statusType = Type;
      if (!statusType.HasValue)
      {
        return null;
      }

      // GetNameLocalizedIfNeeded takes the type by ref, so the nullable's value is copied into a
      // local first.
      var type = statusType.Value;
      return CustomStatusHelper.GetNameLocalizedIfNeeded(ref type);
    }

    private CustomType? Type
    {
      get
      {
        // Null or empty names return null without calling the lookup.
        if (string.IsNullOrEmpty(data))
        {
          return null;
        }

        return CustomStatusHelper.GetCustomTypeByName(data);
      }
    }

    protected override void RefreshView()
    {
      if (View != null)
      {
        View.overrideHeight = base.height;
        var statusType = Type;
        string? caption = null;
        if (statusType.HasValue)
        {
          var type = statusType.Value;
          caption = CustomStatusHelper.GetNameLocalizedIfNeeded(ref type);
        }
        // The view also receives the resolved CustomType, which is null for an empty or unmatched
        // name, alongside the caption.
        View.Refresh(caption, statusType, IsSelected, null);
      }
    }
  }
}
