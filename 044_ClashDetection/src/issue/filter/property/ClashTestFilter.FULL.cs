
/*
 * Gives ClashTestFilter localizable rows built from the simpleItem prefab and maps hover start and
 * end to passive select and deselect.
 */
#nullable enable
namespace issue.filter.property
{
  public class ClashTestFilterFull : ClashTestFilter, IListFilterPresenterFull
  {
    private FilterElementPrefabs prefabs = null!;

    public void InitElementFactory(FilterElementPrefabs prefabs)
    {
      this.prefabs = prefabs;
    }

    protected override IListFilterItemPresenter<LocalizableData> CreatePresenterFor(ListFilterData<LocalizableData> data)
    {
      // prefabs is null! until InitElementFactory runs, so that call has to come first.
      var presenter = new SimpleLocalizableItemPresenterFull(prefabs.simpleItem, data);
      presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
      presenter.OnEndHover += () => DeselectPresenterPassive(presenter);
      return presenter;
    }
  }
}
