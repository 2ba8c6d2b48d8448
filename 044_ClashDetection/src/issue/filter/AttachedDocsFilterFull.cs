/*
 * Creates rows for the attached-documents filter, where every entry is a plain string shown
 * through SimpleItemPresenterFull with no localization step.
 */
namespace issue.filter
{
    public class AttachedDocsFilterFull : AttachedDocsFilter, IListFilterPresenterFull
    {
        private FilterElementPrefabs prefabs;
        
        public void InitElementFactory(FilterElementPrefabs prefabs)
        {
            this.prefabs = prefabs;
        }
        
        protected override IListFilterItemPresenter<string> CreatePresenterFor(ListFilterData<string> data)
        {
            var presenter = new SimpleItemPresenterFull(prefabs.simpleItem, data);
            // Hovering a row passively selects it, and leaving it deselects it again.
            presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
            presenter.OnEndHover += () => DeselectPresenterPassive(presenter);

            return presenter;
        }
    }
}
