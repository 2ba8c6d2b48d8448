/*
 * An immutable pair of a sort key and a direction flag. SetReverse returns a new value with the
 * direction flipped and leaves the original unchanged.
 */
namespace clashes
{
  public struct SortingWay
  {
    public ProjectMemberCollectionPresenter.WayOfSortingEnum SortingEnum { get; }
    public bool                                              IsInverse { get; }

    public SortingWay(ProjectMemberCollectionPresenter.WayOfSortingEnum sortingEnum, bool isInverse = false)
    {
      SortingEnum = sortingEnum;
      IsInverse   = isInverse;
    }

    public SortingWay SetReverse() => new SortingWay(SortingEnum, false == IsInverse);
  }
}
