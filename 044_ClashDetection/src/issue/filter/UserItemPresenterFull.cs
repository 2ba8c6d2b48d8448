/*
 * Shows one user row that is taller than the other rows, with a first line and optional company,
 * department and location. Entries flagged ShouldLocalize show only a localized first line.
 */
namespace issue.filter
{
    // UserData
    public class UserItemPresenterFull : ui6.ListItemPresenter6<UserInfoWithDetailDropdownItem, ListFilterData<UserData>>, IListFilterItemPresenter<UserData>
    {
        /// <summary>
        /// These rows are 44 high, against the 32 passed by the other item presenters in this
        /// namespace.
        /// </summary>
        private const int elementHeight = 44;
        public bool isExist { get; set; }
        public UserItemPresenterFull(UserInfoWithDetailDropdownItem prefab, ListFilterData<UserData> data) : base(prefab, data, data.orderString, elementHeight)
        {
        }

        protected override void RefreshView()
        {
            if (IsViewExist == false)
            {
                return;
            }
            
            View.overrideHeight = height;
 
            var user = this.data.specificData;
            string firstLine = null;
            string company = null, department = null, location = null;
            
            // For a localized entry, FirstLine is treated as a key, and company, department and
            // location stay null, so the view shows just that one line.
            if (user.ShouldLocalize)
            {
                firstLine = user.FirstLine.LocalizeString();
            }
            else
            {
                // A regular user passes all four fields to the view exactly as stored.
                firstLine = user.FirstLine;
                company = user.Company;
                department = user.Department;
                location = user.Location;
            }
                
            View.Refresh(firstLine, company, department, location, IsSelected, IsToggled);
        }

        protected override string GetCaption()
        {
            var userData = this.data.specificData;
            // Uses the same ShouldLocalize split as RefreshView.
            if (userData.ShouldLocalize)
            {
                return userData.FirstLine.LocalizeString();
            }
            // The caption joins the two fields with a space; FirstLine "A" and FullInfo "B" give
            // "A B".
            return userData.FirstLine + " " + userData.FullInfo;
        }

        public void RefreshFromData(ListFilterData<UserData> data)
        {
            // data and orderInGroup are set before RefreshLocale so the refresh uses the new user.
            this.data = data;
            this.orderInGroup = data.orderString;
            RefreshLocale();
        }
    }
}
