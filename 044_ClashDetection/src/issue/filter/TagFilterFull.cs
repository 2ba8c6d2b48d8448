/*
 * Creates tag filter rows, each a SimpleLocalizableItemPresenterFull built from the simpleItem
 * prefab.
 */
namespace issue.filter
{
    public class TagFilterFull : TagFilter, IListFilterPresenterFull
    {
        private FilterElementPrefabs prefabs;
        
        public void InitElementFactory(FilterElementPrefabs prefabs)
        {
            this.prefabs = prefabs;
        }

        protected override IListFilterItemPresenter<LocalizableData> CreatePresenterFor(ListFilterData<LocalizableData> data)
        {
            // If InitElementFactory was never called, prefabs is null and this line throws.
            var presenter = new SimpleLocalizableItemPresenterFull(prefabs.simpleItem, data);
            presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
            presenter.OnEndHover += () => DeselectPresenterPassive(presenter);

            return presenter;
        }
    }
}
