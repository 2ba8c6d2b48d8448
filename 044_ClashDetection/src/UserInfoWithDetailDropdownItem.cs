/*
 * Dropdown row with the user name on the first line and an optional second line for company,
 * department and location. The second line is hidden when the info view reports it empty.
 */
using ui6.common.userInfo;
using UnityEngine;

public class UserInfoWithDetailDropdownItem : DropdownItemBase
{
    [SerializeField] private RectTransform firstLineContainer;
    [SerializeField] private GameObject secondLineContainer;

    [SerializeField] private CompanyDepartmentLocationView infoView;

    public const int DefaultHeight = 44;

    public void Refresh(string userName, string company, string department, string location, bool isSelected, bool isToggled)
    {
        Refresh(userName, isSelected, isToggled, false);
        infoView.Refresh(company, department, location);
        secondLineContainer.SetActive(!infoView.IsEmpty);
        RefreshLayout();
    }

    private void RefreshLayout()
    {
        // Raises the first line's bottom edge by 16 when the second line is shown, otherwise by 0,
        // so the name fills the row when it is alone.
        float secondLineHeight = infoView.IsEmpty ? 0 : 16;
        Vector2 offsetMin = firstLineContainer.offsetMin;
        offsetMin.y = secondLineHeight;
        firstLineContainer.offsetMin = offsetMin;
    }
}
