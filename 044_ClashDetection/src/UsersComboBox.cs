/*
 * Drop-down for choosing a team user as the new owner. Assigning AvailableUsers rebuilds the
 * picker list and re-applies the current selection. Picking a user closes the list and sets
 * SelectedUser, which raises OnSelectedUserWasChanged. Both header buttons toggle the list, and
 * LateUpdate closes it on a click outside the click area. The caption shows a loading text, a
 * prompt, or the chosen user's name, falling back to the e-mail.
 */
using System;
using System.Collections.Generic;
using aux;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static ralveto.Project;
using ui5;

public sealed class UsersComboBox : UIBehaviour
{
    [SerializeField] TextButton5 expandElement;
    [SerializeField] TextButton5 collapseElement;

    /// <summary>
    /// Row cap for the list height; fewer users shrink the list.
    /// </summary>
    [SerializeField] int maxVisibleElements = 6;

    [SerializeField] Canvas dropDownCanvas;
    [SerializeField] RectTransform clickArea;
    [SerializeField] FilteredScrollUserPicker picker;

    [Header("layout")]
    [SerializeField] LayoutElement scrollContentLayout;

    private TeamUser _selectedUser;
    public Action<TeamUser> OnSelectedUserWasChanged;
    private List<TeamUser> _availableUsers;

    public void Refresh()
    {
        if (!UIHelper.IsVisible(this)) return;

        RefreshDropDown();
        RefreshText();
    }

    private void RefreshDropDown()
    {
        picker.FireRequestToRefresh();
    }

    private void RefreshText()
    {
        var text_loading = UserText.Loading;
        var title_select = UserText.GetLocalizedString("Select a new owner...");
        // A missing or empty user list is treated as still loading.
        var noOwner_default = (AvailableUsers == null || AvailableUsers.Count == 0) ? text_loading : title_select;
        var str = (SelectedUser == null) ? noOwner_default : !string.IsNullOrEmpty(SelectedUser.FullName) ?
                                                                SelectedUser.FullName :
                                                                SelectedUser.EMail;

        expandElement.text = str;
        collapseElement.text = str;
    }
    
	#region visibility

	bool AreItemsVisible
    {
	    get => dropDownCanvas.enabled;
	    set
	    {
            // Setting an unchanged visibility does nothing, so closing an already closed list does
            // not release the picker again.
            if(dropDownCanvas.enabled == value) return;
			dropDownCanvas.enabled = value;
			picker.IsActive = value;
            
            if(!picker.IsActive)
                picker.Release();
        }
    }

	#endregion visibility

    public TeamUser SelectedUser
    {
        get => _selectedUser;
        private set => Set(ref _selectedUser, value);
    }

    public List<TeamUser> AvailableUsers
    {
        get => _availableUsers;
        set
        {
            if (Set(ref _availableUsers, value))
            {
                UpdateItems(AvailableUsers);
            }
        }
    }

    /// <summary>
    /// Comparison is by reference, so assigning the same list instance again, even after changing
    /// its contents, does not rebuild the items.
    /// </summary>
    bool Set(ref List<TeamUser> field, List<TeamUser> val)
    {
        if (field == val) return false;
        field = val;
        return true;
    }

    bool Set(ref TeamUser field, TeamUser val)
    {
        if (field == val) return false;
        field = val;
        // Raised only on an actual change, with the new user, which may be null.
        OnSelectedUserWasChanged?.Invoke(field);
        return true;
    }

    #region UI events

    protected override void Awake()
    {
        base.Awake();
        
        this.expandElement.onClick.AddListener(this.HandleToggleList);
        this.collapseElement.onClick.AddListener(this.HandleToggleList);

        picker.Init();
        picker.OnUserWasPicked += HandleUserPicked;
    }

    protected override void Start()
    {
        base.Start();
        UpdateContentHeight(maxVisibleElements);
    }

    #endregion

    public void ResetModel()
    {
		// The fields are cleared directly, so no change event fires and the items are not rebuilt.
		_availableUsers = null;
        _selectedUser = null;

	    AreItemsVisible = false;

	    picker.ResetModel();
    }

    private void UpdateItems(List<TeamUser> items)
    {
        if (items != null && items.Count > 0)
        {
            // For example, three users size the list for three rows, and twenty users size it for
            // maxVisibleElements rows.
            UpdateContentHeight(Mathf.Min(this.maxVisibleElements, items.Count));
            picker.RefreshModel(items);
            // Applied after the rebuild, so the new item models show the current selection.
            picker.Select(this.SelectedUser);
        }
        else
        {
            this.AreItemsVisible = false;
        }
    }

    void UpdateContentHeight(int elements)
    {
        scrollContentLayout.minHeight = picker.listBuilder.GetHeightForXElements(elements);
    }

    private void HandleUserPicked(TeamUser user)
    {
        // The list is closed before the selection changes, so listeners of
        // OnSelectedUserWasChanged see it already hidden.
        AreItemsVisible = false;
        SelectedUser = user;
    }
    
    void LateUpdate()
    {
        // Outside clicks are checked only while the combo box is visible.
        if (!UIHelper.IsVisible(this)) return;

        if (this.IsExternalClick)
            OnExternalClick();
    }

    void OnExternalClick()
    {
        AreItemsVisible = false;
    }

	

    bool IsExternalClick => AreItemsVisible && UnityHelpersShared.CheckExternalClick(clickArea);

    void HandleToggleList() { this.AreItemsVisible = !this.AreItemsVisible; }
}
