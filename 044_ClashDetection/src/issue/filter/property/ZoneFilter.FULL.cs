
/*
 * Gives ZoneFilter rows made from the simpleItem prefab and maps hover start and end to passive
 * select and deselect of the hovered row.
 */
#nullable enable
namespace issue.filter.property
{
  public class ZoneFilterFull : ZoneFilter, IListFilterPresenterFull
  {
    private FilterElementPrefabs prefabs = null!;

    public void InitElementFactory(FilterElementPrefabs prefabs)
    {
      this.prefabs = prefabs;
    }

    protected override IListFilterItemPresenter<LocalizableData> CreatePresenterFor(ListFilterData<LocalizableData> data)
    {
      // prefabs is null! until InitElementFactory is called, so that call must come first.
      var presenter = new SimpleLocalizableItemPresenterFull(prefabs.simpleItem, data);
      presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
      presenter.OnEndHover += () => DeselectPresenterPassive(presenter);
      return presenter;
    }
  }
}
