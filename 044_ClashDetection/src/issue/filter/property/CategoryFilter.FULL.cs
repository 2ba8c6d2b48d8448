
/*
 * Creates the rows of the property CategoryFilter from the simpleItem prefab, so that hovering a
 * row passively selects it until the hover ends.
 */
#nullable enable
namespace issue.filter.property
{
  public class CategoryFilterFull : CategoryFilter, IListFilterPresenterFull
  {
    private FilterElementPrefabs prefabs = null!;

    public void InitElementFactory(FilterElementPrefabs prefabs)
    {
      this.prefabs = prefabs;
    }

    protected override IListFilterItemPresenter<LocalizableData> CreatePresenterFor(ListFilterData<LocalizableData> data)
    {
      // InitElementFactory must set prefabs first, or this dereferences null.
      var presenter = new SimpleLocalizableItemPresenterFull(prefabs.simpleItem, data);
      presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
      presenter.OnEndHover += () => DeselectPresenterPassive(presenter);
      return presenter;
    }
  }
}
