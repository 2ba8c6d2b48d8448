/*
 * Builds the rows of the stamp CategoryFilter as plain string items from the simpleItem prefab and
 * ties row hover to passive select and deselect.
 */
using UnityEngine;

#nullable enable
namespace issue.filter.stamp
{
  public class CategoryFilterFull : CategoryFilter, IListFilterPresenterFull
  {
    private FilterElementPrefabs prefabs = null!;

    public void InitElementFactory(FilterElementPrefabs prefabs)
    {
      this.prefabs = prefabs;
    }

    protected override IListFilterItemPresenter<string> CreatePresenterFor(ListFilterData<string> data)
    {
      // InitElementFactory must have set prefabs first, since it starts as null!.
      var presenter = new SimpleItemPresenterFull(prefabs.simpleItem, data);
      presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
      presenter.OnEndHover += () => DeselectPresenterPassive(presenter);
      return presenter;
    }
  }
}
