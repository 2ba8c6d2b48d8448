
/*
 * Builds StampFilter rows for StampData from the stampItem prefab and maps hover start and end to
 * passive select and deselect.
 */
#nullable enable
namespace issue.filter.stamp
{
  public class StampFilterFull : StampFilter, IListFilterPresenterFull
  {
    private FilterElementPrefabs prefabs = null!;

    public void InitElementFactory(FilterElementPrefabs prefabs)
    {
      this.prefabs = prefabs;
    }

    protected override IListFilterItemPresenter<StampData> CreatePresenterFor(ListFilterData<StampData> data)
    {
      // Needs InitElementFactory to run first, because prefabs starts as null!.
      var presenter = new StampItemPresenterFull(prefabs.stampItem, data);
      presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
      presenter.OnEndHover += () => DeselectPresenterPassive(presenter);
      return presenter;
    }
  }
}
