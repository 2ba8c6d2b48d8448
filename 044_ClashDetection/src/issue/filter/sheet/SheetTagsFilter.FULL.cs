
/*
 * Builds SheetTagsFilter rows from the simpleItem prefab as localizable items and links hover
 * start and end to passive selection of the row.
 */
#nullable enable
namespace issue.filter.sheet
{
  public class SheetTagsFilterFull : SheetTagsFilter, IListFilterPresenterFull
  {
    private FilterElementPrefabs prefabs = null!;

    public void InitElementFactory(FilterElementPrefabs prefabs)
    {
      this.prefabs = prefabs;
    }

    protected override IListFilterItemPresenter<LocalizableData> CreatePresenterFor(ListFilterData<LocalizableData> data)
    {
      // prefabs stays null! until InitElementFactory runs, so call that first.
      var presenter = new SimpleLocalizableItemPresenterFull(prefabs.simpleItem, data);
      presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
      presenter.OnEndHover += () => DeselectPresenterPassive(presenter);
      return presenter;
    }
  }
}
