/*
 * Supplies the status-category filter rows, each built as a SimpleLocalizableItemPresenterFull
 * from the simpleItem prefab.
 */
using ui6;

namespace issue.filter
{
    public sealed class StatusCategoryFilterPresenter : StatusCategoryFilterPresenterBase<LocalizableData>,
        IListFilterPresenterFull
    {
        private FilterElementPrefabs prefabs;

        public void InitElementFactory(FilterElementPrefabs prefabs)
        {
            this.prefabs = prefabs;
        }

        protected override IListFilterItemPresenter<LocalizableData> CreatePresenterFor(
            ListFilterData<LocalizableData> data)
        {
            // InitElementFactory must be called before any row is created, since prefabs is read
            // here.
            var presenter = new SimpleLocalizableItemPresenterFull(prefabs.simpleItem, data);
            // Hover start and end map to passive select and deselect for this presenter.
            presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
            presenter.OnEndHover += () => DeselectPresenterPassive(presenter);

            return presenter;
        }
    }
}
