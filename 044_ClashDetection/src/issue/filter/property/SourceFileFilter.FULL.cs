
/*
 * Builds SourceFileFilter rows from the simpleItem prefab as localizable items, so that hovering a
 * row passively selects it until the hover ends.
 */
#nullable enable
namespace issue.filter.property
{
  public class SourceFileFilterFull : SourceFileFilter, IListFilterPresenterFull
  {
    private FilterElementPrefabs prefabs = null!;

    public void InitElementFactory(FilterElementPrefabs prefabs)
    {
      this.prefabs = prefabs;
    }

    protected override IListFilterItemPresenter<LocalizableData> CreatePresenterFor(ListFilterData<LocalizableData> data)
    {
      // InitElementFactory must run before this, since prefabs starts as null!.
      var presenter = new SimpleLocalizableItemPresenterFull(prefabs.simpleItem, data);
      presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
      presenter.OnEndHover += () => DeselectPresenterPassive(presenter);
      return presenter;
    }
  }
}
