
/*
 * Creates the rows of AreaFilter from the simpleItem prefab, so that starting and ending a hover
 * passively selects and deselects the hovered row.
 */
#nullable enable
namespace issue.filter.property
{
  public class AreaFilterFull : AreaFilter, IListFilterPresenterFull
  {
    private FilterElementPrefabs prefabs = null!;

    public void InitElementFactory(FilterElementPrefabs prefabs)
    {
      this.prefabs = prefabs;
    }

    protected override IListFilterItemPresenter<LocalizableData> CreatePresenterFor(ListFilterData<LocalizableData> data)
    {
      // Depends on InitElementFactory running beforehand, since prefabs starts as null!.
      var presenter = new SimpleLocalizableItemPresenterFull(prefabs.simpleItem, data);
      presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
      presenter.OnEndHover += () => DeselectPresenterPassive(presenter);
      return presenter;
    }
  }
}
