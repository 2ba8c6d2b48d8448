/*
 * Drives a drop-down selector over named items. When Models changes, the selection is cleared, the
 * list goes to the radio group and a repaint is requested. The expand button toggles IsExpanded,
 * clicking an item selects it and collapses the list, and a click outside the list and the button
 * also collapses it. Changes only set a repaint flag, and Update performs the Repaint while the
 * expand button is visible. The optional search field feeds a filter that the radio group consults
 * for each item.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ui.common;
using iGUI;
using ui5;

public sealed class DynamicComboBox : MonoBehaviour
{
    public EventedProperty<IReadOnlyCollection<INamed>> Models = new EventedProperty<IReadOnlyCollection<INamed>>();

    public INamed SelectedItem
    {
        get
        {
            return itemsGroupElement.SelectedItem;
        }
        set 
        {
            itemsGroupElement.SelectedItem = value;
        }
    }

    [SerializeField]
    private ToggleButton expandElement;

    [SerializeField]
    private SimpleFilterViewImpl searchElement;

    [Space]
    [SerializeField]
    private int searchPanelHeight = 52;

    [SerializeField]
    private int bottomGap = 8;

    [SerializeField]
    private NamedRadioGroup itemsGroupElement;

    //Fields

    private FilterImpl<INamed> listFilter = new FilterImpl<INamed>();
    
    private bool _doesNeedRepaint;

    //events
    public event Action<INamed> SelectedItemWasChanged
    {
        add
        {
            itemsGroupElement.OnSelectedItemWasChanged += value;
        }
        remove
        {
            itemsGroupElement.OnSelectedItemWasChanged -= value;
        }
    }

    public event Action<INamed> ItemWasClicked
    {
        add
        {
            itemsGroupElement.OnItemWasClicked += value;
        }
        remove
        {
            itemsGroupElement.OnItemWasClicked -= value;
        }
    }

    private void Repaint()
    {
        // The drop-down is offered only for two or more models. With null, zero or one model the
        // button is passive and the list stays hidden, even if IsExpanded is true.
        var showDropDown = Models.Value?.Count > 1;
        expandElement.Passive = !showDropDown;
        expandElement.CurrentState = (showDropDown && IsExpanded) ? 1 : 0;

        itemsGroupElement.Holder.setEnabled(showDropDown && IsExpanded);

        var selectedItemName = itemsGroupElement.SelectedItem?.Title ?? string.Empty;
        expandElement.Title = selectedItemName;

        UpdateLayout();
    }

    private void UpdateLayout()
    {
        if (IsExpanded)
        {
            UpdateDropDown();
        }
    }

    private void UpdateDropDown()
    {
        // Keeps the holder's current position and width and only resizes its height to fit the
        // items.
        var dropDownRectSize = EstimateDropDownSize(itemsGroupElement);
        var position = itemsGroupElement.Holder.positionAndSize.position;

        var dropDownRect = new Rect(position, dropDownRectSize);
        itemsGroupElement.Holder.setPositionAndSize(dropDownRect);
    }

    /// <summary>
    /// Height is the group's estimated item height plus the search panel and the bottom gap. For
    /// example, 120 + 52 + 8 gives 180.
    /// </summary>
    private Vector2 EstimateDropDownSize(NamedRadioGroup group)
    {
        var width = group.Holder.rect.width;
        var currentHeight = group.EstimateHeight();
        currentHeight += searchPanelHeight;
        currentHeight += bottomGap;
        return new Vector2(width, currentHeight);
    }

    public void FireRepaintRequest()
    {
        this._doesNeedRepaint = true;
        itemsGroupElement.FireRefreshRequest();
    }

    public void ResetView()
    {
        // Writes the backing field directly, so the setter's change check is skipped and the list
        // collapses immediately. A repaint is still queued.
        this._isExpanded = false;
        expandElement.CurrentState = 0;
        itemsGroupElement.Holder.setEnabled(false);
        FireRepaintRequest();
    }

    //Unity events
    private void Start()
    {
        Models.OnChanged += (value) =>
        {
            this.itemsGroupElement.SelectedItem = null;
            this.itemsGroupElement.Models = value;
            this.FireRepaintRequest();
        };

        expandElement.clickCallback += () => 
        {
            this.IsExpanded = !this.IsExpanded;
        };

        itemsGroupElement.OnItemWasClicked += (item) => 
        {
            this.itemsGroupElement.SelectedItem = item;
            this.IsExpanded = false;
        };

        itemsGroupElement.Holder.OnExternalClick += () =>
        {
            // Ignores clicks on the expand button, whose own click already toggles the list, and
            // middle-button presses.
            if (this.IsExternalClick)
            {
                this.IsExpanded = false;
            }
        };

        if (searchElement != null)
        {
            var searchRequest = new NamedRadioGroup.NodeSearchRequest(searchElement);
            listFilter.ConnectRequest(searchRequest);
            listFilter.OnFilterChanged += () =>
            {
                // A filter change resets the group's view and repaints, so the list shows only
                // matching items.
                itemsGroupElement.ResetView();
                FireRepaintRequest();
            };

			itemsGroupElement.IsNodeFilteredExternalChecher += (model) =>
            {
                // The checker returns true for items to hide, which is the inverse of PassFilter.
                return !listFilter.PassFilter(model);
            };
        }
    }

    private bool _isExpanded;
    
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value)
            {
                return;
            }

            _isExpanded = value;

            FireRepaintRequest();
        }
    }

    //private
    private bool IsExternalClick
    {
        get
        {
            // Returns false unless the left or right button went down this frame while the middle
            // button was not pressed.
            if (!(Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) || Input.GetMouseButtonDown(2))
            {
                return false;
            }

            if (UnityEngine.Event.current == null)
            {
                return false;
            }

            if (itemsGroupElement.Holder.rect.Contains(UnityEngine.Event.current.mousePosition))
            {
                return false;
            }

            if (expandElement.rect.Contains(UnityEngine.Event.current.mousePosition))
            {
                return false;
            }

            return true;
        }
    }

    private void Update()
    {
        if (!iGUIHelper.IsVisible(expandElement))
        {
            return;
        }

        // Requests made while hidden stay pending and are applied on the first visible frame.
        if (_doesNeedRepaint)
        {
            Repaint();
            _doesNeedRepaint = false;
        }
    }
}
