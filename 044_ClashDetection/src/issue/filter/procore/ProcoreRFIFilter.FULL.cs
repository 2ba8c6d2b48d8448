
/*
 * Builds each ProcoreRFIFilter list row from the shared simpleItem prefab and links hovering over
 * a row to its passive selection.
 */
#nullable enable
namespace issue.filter.procore
{
  public class ProcoreRFIFilterFull : ProcoreRFIFilter, IListFilterPresenterFull
  {
    private FilterElementPrefabs prefabs = null!;

    public void InitElementFactory(FilterElementPrefabs prefabs)
    {
      this.prefabs = prefabs;
    }

    protected override IListFilterItemPresenter<LocalizableData> CreatePresenterFor(ListFilterData<LocalizableData> data)
    {
      // InitElementFactory has to run first, because prefabs starts as null!.
      var presenter = new SimpleLocalizableItemPresenterFull(prefabs.simpleItem, data);
      presenter.OnBeginHover += () => SelectPresenterPassive(presenter);
      presenter.OnEndHover += () => DeselectPresenterPassive(presenter);
      return presenter;
    }
  }
}
