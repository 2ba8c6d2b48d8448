
/*
 * Builds the rows of GridXFilter from the simpleItem prefab, so that starting and ending a hover
 * passively selects and deselects the row.
 */
#nullable enable
namespace issue.filter.property
{
  public class GridXFilterFull : GridXFilter, IListFilterPresenterFull
  {
    private FilterElementPrefabs prefabs = null!;

    public void InitElementFactory(FilterElementPrefabs prefabs)
    {
      this.prefabs = prefabs;
    }

    protected override IListFilterItemPresenter<LocalizableData> CreatePresenterFor(ListFilterData<LocalizableData> data)
    {
      // prefabs starts as null!, so InitElementFactory has to be called before any row is made.
      var presenter = new SimpleLocalizableItemPresenterFull(prefabs.simpleItem, data);
      presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
      presenter.OnEndHover += () => DeselectPresenterPassive(presenter);
      return presenter;
    }
  }
}
