
/*
 * Makes RoomFilter rows from the simpleItem prefab and ties each row's hover begin and end to
 * passive select and deselect.
 */
#nullable enable
namespace issue.filter.property
{
  public class RoomFilterFull : RoomFilter, IListFilterPresenterFull
  {
    private FilterElementPrefabs prefabs = null!;

    public void InitElementFactory(FilterElementPrefabs prefabs)
    {
      this.prefabs = prefabs;
    }

    protected override IListFilterItemPresenter<LocalizableData> CreatePresenterFor(ListFilterData<LocalizableData> data)
    {
      // Fails on null unless InitElementFactory has already supplied prefabs.
      var presenter = new SimpleLocalizableItemPresenterFull(prefabs.simpleItem, data);
      presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
      presenter.OnEndHover += () => DeselectPresenterPassive(presenter);
      return presenter;
    }
  }
}
