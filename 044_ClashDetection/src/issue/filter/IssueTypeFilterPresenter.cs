/*
 * Supplies the issue-type filter rows over nullable CustomType values, building each one as an
 * IssueTypeItemPresenterFull from the issueTypeItem prefab.
 */
namespace issue.filter
{
    public sealed class IssueTypeFilterPresenter : IssueTypeFilterPresenterBase<vim.Marker.CustomType?>,
        IListFilterPresenterFull
    {
        private FilterElementPrefabs prefabs;

        public void InitElementFactory(FilterElementPrefabs prefabs)
        {
            this.prefabs = prefabs;
        }

        protected override IListFilterItemPresenter<vim.Marker.CustomType?> CreatePresenterFor(
            ListFilterData<vim.Marker.CustomType?> data)
        {
            // The nullable data is passed on unchanged, so an entry with no type also becomes a
            // row.
            var presenter = new IssueTypeItemPresenterFull(prefabs.issueTypeItem, data);
            // Hover start and end go to passive select and deselect for this same presenter.
            presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
            presenter.OnEndHover += () => DeselectPresenterPassive(presenter);

            return presenter;
        }
    }
}
