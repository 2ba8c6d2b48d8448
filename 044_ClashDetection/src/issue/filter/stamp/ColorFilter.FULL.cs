/*
 * Builds ColorFilter rows from the colorItem prefab, one per ColorTypeEnum value in the data, and
 * passively selects a row while it is hovered.
 */
using vim;

#nullable enable
namespace issue.filter.stamp
{
  public class ColorFilterFull : ColorFilter, IListFilterPresenterFull
  {
    private FilterElementPrefabs prefabs = null!;

    public void InitElementFactory(FilterElementPrefabs prefabs)
    {
      this.prefabs = prefabs;
    }

    protected override IListFilterItemPresenter<ColorTypeEnum> CreatePresenterFor(ListFilterData<ColorTypeEnum> data)
    {
      // Reads prefabs, which is null! until InitElementFactory is called.
      var presenter = new ColorItemPresenterFull(prefabs.colorItem, data);
      presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
      presenter.OnEndHover += () => DeselectPresenterPassive(presenter);
      return presenter;
    }
  }
}
