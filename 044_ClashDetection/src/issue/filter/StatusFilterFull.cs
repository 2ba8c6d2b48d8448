/*
 * Creates status filter rows over nullable CustomStatus values, each built as a
 * StatusItemPresenterFull from the statusItem prefab.
 */
namespace issue.filter
{
    public sealed class StatusFilterFull : StatusFilter, IListFilterPresenterFull
    {
        private FilterElementPrefabs prefabs;

        public void InitElementFactory(FilterElementPrefabs prefabs)
        {
            this.prefabs = prefabs;
        }

        protected override IListFilterItemPresenter<vim.Marker.CustomStatus?> CreatePresenterFor(
            ListFilterData<vim.Marker.CustomStatus?> data)
        {
            // This line reads prefabs, so InitElementFactory must have been called first.
            var presenter = new StatusItemPresenterFull(prefabs.statusItem, data);
            presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
            presenter.OnEndHover += () => DeselectPresenterPassive(presenter);

            return presenter;
        }
    }
}
