/*
 * Unity view for a user row whose fields are assigned in the inspector. It forwards click
 * subscriptions, the height override and the displayed values to its dropdown item. It also
 * exposes the two row heights that UserPresenter chooses between.
 */
using System;
using UnityEngine;
using ui6;

namespace DynamicDropdown
{
    public class UserView : BaseView5, IClickable
    {
        [field: SerializeField]
        public UserInfoWithDetailDropdownItem Item { get; private set; }

        [field: SerializeField]
        public GameObject ToggleContainer { get; private set; }

        [field: SerializeField]
        public int HeightWithCompanyInfo { get; private set; }

        [field: SerializeField]
        public int BaseHeight { get; private set; }
        
        public event Action OnClick
        {
            add => Item.OnClick += value;
            remove => Item.OnClick -= value;
        }

        public void RefreshHeight(float height)
        {
            Item.overrideHeight = height;
        }

        public void Refresh(string userName, string company, string department, string location, bool isSelected, bool isToggled)
        {
            Item.Refresh(userName, company, department, location, isSelected, isToggled);
        }
    }
}
