
/*
 * Builds SheetFilter rows as sheet item presenters over the simpleItem prefab, so that hovering a
 * row passively selects it until the hover ends.
 */
#nullable enable
namespace issue.filter.sheet
{
  public class SheetFilterFull : SheetFilter, IListFilterPresenterFull
  {
    private FilterElementPrefabs prefabs = null!;

    public void InitElementFactory(FilterElementPrefabs prefabs)
    {
      this.prefabs = prefabs;
    }

    protected override IListFilterItemPresenter<SheetData> CreatePresenterFor(ListFilterData<SheetData> data)
    {
      // Requires InitElementFactory to have set prefabs, which starts as null!.
      var presenter = new SheetItemPresenterFull(prefabs.simpleItem, data);
      presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
      presenter.OnEndHover += () => DeselectPresenterPassive(presenter);
      return presenter;
    }
  }
}
