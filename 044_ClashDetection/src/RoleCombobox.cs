/*
 * Provides a drop-down for picking a replacement role. Setting AvailableRoles wraps each
 * descriptor for the FilteredScrollPicker and appends a "Has no access" entry; a pick closes the
 * list and raises OnSelectedRoleWasChanged through SelectedRole. The list is toggled by the expand
 * and collapse buttons and closed by a click outside clickArea, which is checked on each
 * LateUpdate. The "Has no access" descriptor is created in Start, and its name is relocalized when
 * the language changes.
 */
using static amazon.lib.RevisionControl;
using aux;
using project.settings;
using System;
using System.Collections.Generic;
using Localization;
using ui5;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class RoleCombobox : UIBehaviour
{
    [SerializeField] TextButton5 expandElement = null;
    [SerializeField] TextButton5 collapseElement = null;
    [SerializeField] Canvas dropDownCanvas = null;
    [SerializeField] RectTransform clickArea = null;
    [SerializeField] FilteredScrollPicker picker = null;

    [Header("layout")]
    [SerializeField] LayoutElement scrollContentLayout = null;
    /// <summary>
    /// Caps how many rows the scroll content is sized for.
    /// </summary>
    [SerializeField] int maxVisibleElements = 6;

    IRightLevelDescriptor _selectedRole;
    public Action<IRightLevelDescriptor> OnSelectedRoleWasChanged;
    List<IRightLevelDescriptor> _availableRoles;

    public void Refresh()
    {
        if (!UIHelper.IsVisible(this))
            return;

        RefreshDropDown();
        RefreshText();
    }

    private void RefreshDropDown()
    {
        picker.listBuilder.SetDirty();
    }

    private void RefreshText()
    {
        // With a null or empty role list the buttons show the loading text instead of the prompt.
        var defaultText = AvailableRoles == null || AvailableRoles.Count==0 ? UserText.Loading : UserText.GetLocalizedString("Select a replacement role...");
        var text = SelectedRole == null ? defaultText : SelectedRole.Name;
        expandElement.text = text;
        collapseElement.text = text;
    }

    /// <summary>
    /// Closing also deactivates the picker and releases its list.
    /// </summary>
    bool AreItemsVisible
    {
        get { return dropDownCanvas.enabled; }

        set
        {
            if (dropDownCanvas.enabled == value)
                return;
            dropDownCanvas.enabled = value;
            picker.IsActive = value;
            if (!picker.IsActive)
                picker.listBuilder.Release();
        }
    }

    public IRightLevelDescriptor SelectedRole
    {
        get => _selectedRole;

        // Private, so selection changes only through a pick; repeated values raise no event.
        private set
        {
            if (_selectedRole == value)
                return;
            _selectedRole = value;
            OnSelectedRoleWasChanged?.Invoke(_selectedRole);
        }
    }
    public List<IRightLevelDescriptor> AvailableRoles
    {
        get => _availableRoles;

        set
        {
            // Compared by reference, so assigning the same list object again does not rebuild the
            // items.
            if (_availableRoles == value)
                return;
            _availableRoles = value;
            UpdateItems(AvailableRoles);
        }
    }

    class RoleWrapper : IUniqueData, IGotName
    {
        public IRightLevelDescriptor Descriptor { get; private set; }

        public string Id => Descriptor.Id.ToString();
        public string nameStr => Descriptor.Name;

        public RoleWrapper(IRightLevelDescriptor role)
        {
            Descriptor = role;
        }
    }

    protected override void Awake()
    {
        base.Awake();
        expandElement.onClick.AddListener(HandleToggleList);
        collapseElement.onClick.AddListener(HandleToggleList);

        picker.Init();
        picker.OnElementPicked += HandleItemPicked;
    }

    protected override void Start()
    {
        base.Start();
        // Built with id -1 and appended to every non-empty role list by UpdateItems.
        HasNoAccessDescriptor = new RightLevelDescriptor(new EdAccessRoleHeader(-1, UserText.GetLocalizedString("Has no access")));
        LocalizationImpl.Instance.OnLanguageWasChanged += () =>
        {
            HasNoAccessDescriptor.ed.Name = UserText.GetLocalizedString("Has no access");
            Refresh();
        };

        UpdateContentHeight(maxVisibleElements);
    }

    /// <summary>
    /// Writes the fields directly, so no OnSelectedRoleWasChanged is raised during the reset.
    /// </summary>
    public void ResetModel()
    {
        _availableRoles = null;
        _selectedRole = null;
        AreItemsVisible = false;
        picker.ResetModel();
    }
    public RightLevelDescriptor HasNoAccessDescriptor { get; private set; }

    void UpdateItems(List<IRightLevelDescriptor> items)
    {
        if (items != null && items.Count > 0)
        {
            // The row count includes the appended no-access row and is capped at
            // maxVisibleElements. For example, with a cap of 6, three roles give 4 rows and eight
            // roles give 6.
            var height = Mathf.Min(maxVisibleElements, items.Count + 1);
            UpdateContentHeight(height);

            var uniques = new List<IUniqueData>();
            IUniqueData current = null;

            foreach (var descriptor in items)
            {
                var wrapper = new RoleWrapper(descriptor);
                // Matching by Id keeps the current selection highlighted even when the new list
                // holds different descriptor objects.
                if (SelectedRole != null && descriptor.Id == SelectedRole.Id)
                    current = wrapper;
                uniques.Add(wrapper);
            }

            uniques.Add(new RoleWrapper(HasNoAccessDescriptor));

            picker.Refresh(uniques, current,true);
        }
        else
        {
            // A null or empty list only closes the drop-down; the picker is not refreshed.
            AreItemsVisible =false;
        }
    }

    void UpdateContentHeight(int elements)
    {
        scrollContentLayout.minHeight = picker.listBuilder.GetHeightForXElements(elements);
    }

    void HandleItemPicked(IUniqueData data)
    {
        AreItemsVisible = false;
        // Items come only from UpdateItems, so each picked entry is a RoleWrapper.
        SelectedRole = (data as RoleWrapper).Descriptor;
    }

    void LateUpdate()
    {
        // Skipped while hidden; otherwise an open list is closed by a click outside clickArea.
        if (!UIHelper.IsVisible(this))
            return;

        if (IsExternalClick)
            OnExternalClick();
    }

    void OnExternalClick()
    {
        AreItemsVisible = false;
    }

    bool IsExternalClick
    {
        get { return AreItemsVisible && aux.UnityHelpersShared.CheckExternalClick(clickArea); }
    }

    void HandleToggleList()
    {
        AreItemsVisible = !AreItemsVisible;
    }
}
