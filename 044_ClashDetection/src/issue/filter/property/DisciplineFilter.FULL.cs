
/*
 * Builds the rows of DisciplineFilter from the simpleItem prefab and wires each row's hover events
 * to passive selection of that row.
 */
#nullable enable
namespace issue.filter.property
{
  public class DisciplineFilterFull : DisciplineFilter, IListFilterPresenterFull
  {
    private FilterElementPrefabs prefabs = null!;

    public void InitElementFactory(FilterElementPrefabs prefabs)
    {
      this.prefabs = prefabs;
    }

    protected override IListFilterItemPresenter<LocalizableData> CreatePresenterFor(ListFilterData<LocalizableData> data)
    {
      // Assumes InitElementFactory has already stored prefabs, which starts as null!.
      var presenter = new SimpleLocalizableItemPresenterFull(prefabs.simpleItem, data);
      presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
      presenter.OnEndHover += () => DeselectPresenterPassive(presenter);
      return presenter;
    }
  }
}
