/*
 * Creates reporter filter rows as UserItemPresenterFull views built from the detailedUserInfoItem
 * prefab, the same row type the assignee and watcher filters use.
 */
namespace issue.filter
{
    // UserData
    public class ReporterFilterFull : ReporterFilter, IListFilterPresenterFull
    {
        private FilterElementPrefabs prefabs;

        public void InitElementFactory(FilterElementPrefabs prefabs)
        {
            this.prefabs = prefabs;
        }

        protected override IListFilterItemPresenter<UserData> CreatePresenterFor(ListFilterData<UserData> data)
        {
            // InitElementFactory must have run, or prefabs is null here.
            var presenter = new UserItemPresenterFull(prefabs.detailedUserInfoItem, data);
            presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
            presenter.OnEndHover += () => DeselectPresenterPassive(presenter);

            return presenter;
        }
    }
}
