
/*
 * Builds each ProcoreRFIStatusFilter row from the simpleItem prefab as a localizable item and ties
 * pointer hover to passive selection of that row.
 */
#nullable enable
namespace issue.filter.procore
{
  public class ProcoreRFIStatusFilterFull : ProcoreRFIStatusFilter, IListFilterPresenterFull
  {
    private FilterElementPrefabs prefabs = null!;

    public void InitElementFactory(FilterElementPrefabs prefabs)
    {
      this.prefabs = prefabs;
    }

    protected override IListFilterItemPresenter<LocalizableData> CreatePresenterFor(ListFilterData<LocalizableData> data)
    {
      // Reads prefabs, which stays null! until InitElementFactory is called.
      var presenter = new SimpleLocalizableItemPresenterFull(prefabs.simpleItem, data);
      presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
      presenter.OnEndHover += () => DeselectPresenterPassive(presenter);
      return presenter;
    }
  }
}
