/*
 * Shows a UserCoreFilterData entry as a simple dropdown item, passing its order to the base
 * presenter and displaying its caption either as given or localized.
 */
using ui6;
using UnityEngine;

namespace ClashDetection
{
    public class UserFilterItemPresenter : ListItemPresenter6<DropdownItemSimple, UserCoreFilterData>
    {
        public UserFilterItemPresenter(DropdownItemSimple prefab, UserCoreFilterData data) : base(prefab, data, data.order, -1f)
        {

        }

        protected override string GetCaption()
        {
            return data.localizable == false ? data.caption
                : aux.UserText.GetLocalizedString(data.caption);
        }

        protected override void RefreshView()
        {
            // Skips the refresh while no view is bound.
            if (View != null)
                View.Refresh(Caption, IsSelected, IsToggled);
        }
    }
}
