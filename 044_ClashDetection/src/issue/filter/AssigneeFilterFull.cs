/*
 * Creates assignee filter rows as UserItemPresenterFull views built from the detailedUserInfoItem
 * prefab, so a user row can show company, department and location lines.
 */
namespace issue.filter
{
    // UserData
    public class AssigneeFilterFull : AssigneeFilter, IListFilterPresenterFull
    {
        private FilterElementPrefabs prefabs;
        
        public void InitElementFactory(FilterElementPrefabs prefabs)
        {
            this.prefabs = prefabs;
        }
        
        protected override IListFilterItemPresenter<UserData> CreatePresenterFor(ListFilterData<UserData> data)
        {
            // This call depends on InitElementFactory having set prefabs beforehand.
            var presenter = new UserItemPresenterFull(prefabs.detailedUserInfoItem, data);
            presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
            presenter.OnEndHover += () => DeselectPresenterPassive(presenter);

            return presenter;
        }
    }
}
