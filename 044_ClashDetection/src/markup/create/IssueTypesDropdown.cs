/*
 * A dropdown for choosing an issue type. The expand button toggles the list. Opening it rebuilds
 * one Presenter per sorted custom type and marks the current selection by GUID. The list builder
 * is linked once to the presenters list. Presenters take pooled row views in Create and return
 * them in Release, and rebuilding releases every row first. Clicking a row raises OnItemSelected
 * and folds the list without changing SelectedItem, so the owner must set it. A click outside the
 * list folds it after 0.1 seconds.
 */
#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using iGUI;
using ui.common;
using ui6;
using UnityEngine;
using vim;

namespace markup.create
{
public class IssueTypesDropdown : MonoBehaviour
{
    [SerializeField] private ToggleButton expandButton;

    [Space]
    [SerializeField] private IssueTypeView selectedItemView;

    [Space]
    [SerializeField] private Area itemsArea;
    [SerializeField] private iGUIScrollView scrollView;
    [SerializeField] private IssueTypesDropdownElement itemPrefab;
    [SerializeField] private CustomHeightListBuilderIGUI listBuilder;

    private const float verticalOffset = 10f;
    private const float elementHeight = 32f;
    private const int maxVisibleElements = 10;
    /// <summary>
    /// Ten rows plus the offset: 32 × 10 + 10 = 330.
    /// </summary>
    private const float maxHeight = elementHeight * maxVisibleElements + verticalOffset;

    private Marker.CustomType _selectedItem;
    public Marker.CustomType SelectedItem { get => _selectedItem;
        // Setting the selection redraws the header view with the new type.
        set { _selectedItem = value; selectedItemView.Refresh(in value); } }
    private bool _expanded;

    private List<Presenter> presenters = new List<Presenter>();

    public event Action<Marker.CustomType> OnItemSelected;

    private void Awake()
    {
        itemsArea.clickCallback += () => { };

        itemsArea.OnExternalClick += () => StartCoroutine(FoldWithDelay());
        expandButton.clickCallback += ExpandButtonClickHandler;

        // Linked once to this same list object; RebuildList changes the list in place so the link
        // stays valid.
        listBuilder.LinkList(new ElementsHolderCustom<Presenter>(presenters));
    }

    private void ExpandButtonClickHandler()
    {
        // The list is rebuilt only on opening, so it reflects the types current at that moment.
        if (!Expanded)
            RebuildList();

        Expanded = !Expanded;
    }
    private void RebuildList()
    {
        ClearPresenters();
        foreach (var item in CustomStatusHelper.GetSortedListOfCustomTypes())
        {
            // The highlight flag is fixed when the presenter is built and is matched by GUID.
            var presenter = new Presenter(item, itemPrefab, item.GUID == SelectedItem.GUID);
            presenter.OnClicked += () =>
            {
                    // SelectedItem is left unchanged; a listener must assign it.
                    OnItemSelected?.Invoke(presenter.Type);
                    Expanded = false;
            };
            presenters.Add(presenter);
        }
        listBuilder.SetDirty();
        RefreshHeight();
    }

    private void ClearPresenters()
    {
        // Pooled views are returned before the presenters are dropped.
        foreach (var presenter in presenters)
            presenter.Release();
        presenters.Clear();
    }

    public bool Expanded { get => _expanded; 
        set { 
            // Setting the same value does nothing, so the area, button and builder are touched
            // only on a real change.
            if (_expanded == value) return; 
            _expanded = value; 
            itemsArea.setEnabled(_expanded);
            expandButton.CurrentState = _expanded ? 1 : 0;
            listBuilder.IsActive = value;
        }}

    private void RefreshHeight()
    {
        // Three types give 10 + 32 × 3 = 106; twelve give 394, which is capped at 330.
        var height = verticalOffset + elementHeight * presenters.Count;
        height = Mathf.Min(maxHeight, height);
        var rect = itemsArea.positionAndSize;
        rect.height = height;
        itemsArea.setPositionAndSize(rect);
    }

    private IEnumerator FoldWithDelay()
    {
        yield return new WaitForSeconds(0.1f);
        Expanded = false;
    }

    /// <summary>
    /// A row's data plus its view, which exists only between Create and Release.
    /// </summary>
    private class Presenter : IDrawableCustomHeight
    {
        private IssueTypesDropdownElement prefab;
        private IssueTypesDropdownElement? view;
        private Marker.CustomType type;
        private bool isSelected;

        public bool isFiltered { get; set; } // for future search line

        public bool IsViewExist => view != null;
        public float height => elementHeight;
        public Marker.CustomType Type => type;
        public event Action OnClicked;

        public Presenter(Marker.CustomType type, IssueTypesDropdownElement prefab, bool isSelected)
        {
            this.type = type;
            this.prefab = prefab;
            this.isSelected = isSelected;
        }

        public void Create(Transform parent)
        {
            // Repeated Create calls reuse the existing view.
            if (!IsViewExist)
            {
                view = ElementsPool.Spawn<IssueTypesDropdownElement>(prefab, parent);
                RefreshView();
                SubscribeForEvents();
            }
        }
        public void SetPosition(float x, float y)
        {
            if(IsViewExist)
            {
                var rect = view.positionAndSize;
                rect.y = y;
                view.setPositionAndSize(rect);
            }
        }

        public void Release()
        {
            if (IsViewExist)
            {
                UnsubscribeFromEvents();
                // The handler is detached before the view returns to the pool, so a reused view
                // cannot trigger this presenter.
                ElementsPool.Release<IssueTypesDropdownElement>(view, true);
                view = null;
            }
        }

        private void RefreshView()
        {
            if (IsViewExist)
            {
                view.Refresh(in type);
                // State 1 marks the row of the current selection.
                view.CurrentState = isSelected ? 1 : 0;
            }
        }
        private void SubscribeForEvents()
        {
            if (IsViewExist)
            {
                view.clickCallback += ClickHandler;
            }
        }
        private void UnsubscribeFromEvents()
        {
            if (IsViewExist)
            {
                view.clickCallback -= ClickHandler;
            }
        }
        private void ClickHandler()
        {
            OnClicked?.Invoke();
        }
    }

    /// <summary>
    /// Icon and label pair shared by the header and each row.
    /// </summary>
    [Serializable]
    public struct IssueTypeView
    {
        [SerializeField] private Element icon;
        [SerializeField] private Element label;

        public void Refresh(in Marker.CustomType type)
        {
            // Icon sprite and tint come from the type; the name is localised only where the helper
            // decides to.
            var (sprite, color) = CustomStatusHelper.GetIssueTypeIconAndColor(type);
            icon.Image = sprite.texture;
            icon.backgroundColor = color;
            label.Title = CustomStatusHelper.GetNameLocalizedIfNeeded(type);
        }
    }
}
}
