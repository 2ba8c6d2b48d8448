/*
 * Creates the priority filter rows, building each IssuePriorityData entry as a
 * PriorityItemPresenterFull from the priorityItem prefab.
 */
namespace issue.filter
{
    public class PriorityFilterFull : PriorityFilter, IListFilterPresenterFull
    {
        private FilterElementPrefabs prefabs;

        public void InitElementFactory(FilterElementPrefabs prefabs)
        {
            this.prefabs = prefabs;
        }

        protected override IListFilterItemPresenter<IssuePriorityData> CreatePresenterFor(
            ListFilterData<IssuePriorityData> data)
        {
            // Depends on InitElementFactory having set prefabs, otherwise this line throws.
            var presenter = new PriorityItemPresenterFull(prefabs.priorityItem, data);
            presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
            presenter.OnEndHover += () => DeselectPresenterPassive(presenter);

            return presenter;
        }
    }
}
