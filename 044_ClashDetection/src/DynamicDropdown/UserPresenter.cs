/*
 * Dropdown row for a user that can be clicked to toggle, hovered and selected. Its height comes
 * from the view prefab and is larger when company info is shown. Its search caption joins the full
 * name and the full info, while its initial sort key is the full name alone. Toggling on redraws
 * and then calls the supplied callback with the user data; toggling off only redraws. The view
 * item's hover events are forwarded to this presenter's own hover events, which
 * GenericListPresenter uses for passive selection.
 */
using System;
using ui.groups_list;
using info;
using ui6;
using UnityEngine;
using aux;

namespace DynamicDropdown
{
    public class UserPresenter :
        SelectableToggleablePresenter<UserView, UserSelectableData>,
        ICommonPresenterInGroup, IToggleablePresenterInGroup, IOrderInGroupSetter,
        IHasCaption,
        IHoverable
    {
        public event Action OnBeginHover;
        public event Action OnEndHover;

        public string orderInGroup { get; set; }
        public bool IsToggled { get; set; }
        public bool IsSelected { get; set; }
        public string groupId { get; set; }

        public string Caption { get; }

        private readonly bool isActiveToggle;
        private readonly Action<UserSelectableData> callBack;

        public UserPresenter(UserView prefab, UserSelectableData data, bool isActiveToggle, bool hasCompanyInfo, Action<UserSelectableData> callBack) 
            : base(data, prefab, hasCompanyInfo ? prefab.HeightWithCompanyInfo : prefab.BaseHeight)
        {
            this.callBack = callBack;
            this.isActiveToggle = isActiveToggle;
            Caption = data.FullName + " " + data.FullInfo;
            orderInGroup = data.FullName;
            TypeHelperShared.LogTask("REV-23223");
        }

        public void Toggle(bool state)
        {
            IsToggled = state;
            RefreshView();
            // The callback fires after the redraw, and only when the new state is on.
            if (IsToggled) callBack(data);
        }

        public void Select(bool state)
        {
            IsSelected = state;
            RefreshView();
        }
        
        public void SetOrderInGroup(string order)
        {
            orderInGroup = order;
        }
        
        protected override void RefreshView()
        {
            // While there is no data or no view, drawing is skipped. State changes remain in the
            // properties and are drawn by a later RefreshView.
            if (data is null || !IsViewExist)
            {
                return;
            }
            View.Refresh(data.FullName, data.Company, data.Department, data.Location, IsSelected, IsToggled);
        }

        protected override void SubscribeForView()
        {
            base.SubscribeForView();
            View.Item.OnClick += ClickHandler;
            // Adds the delegates these events hold at this moment, so handlers added to them
            // afterwards are not reached through the view until the next subscription.
            View.Item.OnBeginHover += OnBeginHover;
            View.Item.OnEndHover += OnEndHover;
            View.ToggleContainer.SetActive(isActiveToggle);
            // Pushes the height chosen at construction into the view's item.
            View.RefreshHeight(height);
        }

        protected override void UnsubscribeFromView()
        {
            View.Item.OnClick -= ClickHandler;
            View.Item.OnBeginHover -= OnBeginHover;
            View.Item.OnEndHover -= OnEndHover;
        }

        private void ClickHandler()
        {
            Toggle(!IsToggled);
        }
    }
}
