/*
 * Presents a group row whose displayed values are all derived from its child clashes. The child's
 * found-at time, review and approval state, clashing state, new-count, location captions and grids
 * are recomputed from the child wrappers and pushed to their columns. ChildrenChangedHandler is
 * the point that recomputes everything. AddChild, InsertChild, RemoveChild and SortChildren only
 * change the list, so they do not update these values themselves. The group keeps its name, review
 * status and manual flag on its own record (ClashGroupData). Instances come from a static pool
 * that is created on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Evvirel.Clashes.ClashesAPI;
using static ralveto.Project.Props5;
using vim;

namespace ClashDetection.ResultsPanel
{
  public partial class ClashDetectionGroupDataWrapper : ClashBase, IClashGroupData
  {
    private static LObjectPool<ClashDetectionGroupDataWrapper> elementsPool;
    public override bool IsGroup => true;

    /// <summary>
    /// Collects items by calling each child's GetClashingItem; a child that is itself a group adds
    /// nothing, because the group versions of GetClashingItem are empty.
    /// </summary>
    public override void GetClashingItems(bool second, List<EntityID> auxList)
    {
      if (Children != null && Children.Count > 0)
        foreach (var clash in Children)
          clash.GetClashingItem(second, auxList);
    }

    public override void GetClashingItem(bool second, List<EntityID> auxList)
    {
    }

    public override void GetClashingItem(bool second, List<SceneBuilder.ClashV70Item> auxList)
    {
    }

    /// <summary>
    /// The manual flag is stored on both the wrapper and the group record before the Group column
    /// is redrawn.
    /// </summary>
    public void SetGroupAsManual()
    {
      IsManual = true;
      ClashGroupData.IsManual = true;
      RefreshColumnContent(eHeaderType.Group);
    }

    /// <summary>
    /// If every child is approved and the status is NotReviewed, OnHold or Reviewed, the group
    /// becomes Approved. If any child is not approved and the status is Approved, it drops to
    /// NotReviewed. Any other status is kept. An empty group is set to NotReviewed.
    /// </summary>
    public void RecalculateReviewState()
    {
      if (Children?.Count > 0)
      {
        var allChildrenApproved = true;
        foreach (var child in Children)
          if (!child.IsApproved)
          {
            allChildrenApproved = false;
            break;
          }

        if (allChildrenApproved && (ReviewStatus == eReviewStatus.NotReviewed ||
                                    ReviewStatus == eReviewStatus.OnHold ||
                                    ReviewStatus == eReviewStatus.Reviewed))
          SetReviewStatus(eReviewStatus.Approved);
        else if (!allChildrenApproved && ReviewStatus == eReviewStatus.Approved)
          SetReviewStatus(eReviewStatus.NotReviewed);
        else
          RefreshColumnContent(eHeaderType.Status);
      }
      else
      {
        SetReviewStatus(eReviewStatus.NotReviewed);
        RefreshColumnContent(eHeaderType.Status);
      }

      // This runs after the review status is settled because RefreshClashingState checks
      // ReviewStatus == Approved first.
      RefreshClashingState();
      RefreshApprovedState();
    }

    public override void RefreshItemsLocations()
    {
      // Each child contributes one entry; Select is deferred, so the entries reflect Children at
      // the time ItemsLocations is enumerated.
      ItemsLocations = Children.Select(c => new RAutomatedClashItemLocation
      {
        Area = c.AreaCaption,
        Level = c.LevelCaption,
        Room = c.RoomCaption,
        Space = c.SpaceCaption,
        Zone = c.ZoneCaption
      });
    }


    public override void SetName(string value)
    {
      ((IClashBase) ClashGroupData).Name = value;
      RefreshClashName(value);
    }

    /// <summary>
    /// The group ignores any parent, so group records are never nested.
    /// </summary>
    public override void SetParent(ClashDetectionGroupDataWrapper parent)
    {
    }

    public override void Recycle()
    {
      base.Recycle();
      Recycle(this);
    }

    /// <summary>
    /// An Approved group is Approved outright and ClashesCount stays 0. Otherwise Clashing beats
    /// Approved, which beats Resolved. Example: children [Resolved, Approved, Clashing, Clashing]
    /// give Clashing with ClashesCount 2.
    /// </summary>
    public override void RefreshClashingState()
    {
      var clashingState = eClashState.Resolved;
      var clashesCount = 0;

      if (ReviewStatus == eReviewStatus.Approved)
        clashingState = eClashState.Approved;
      else if (Children?.Count > 0)
        foreach (var clash in Children)
          switch (clash.ClashingState)
          {
            case eClashState.Clashing:
              clashingState = eClashState.Clashing;
              clashesCount++;
              break;
            case eClashState.Approved:
            {
              if (clashingState == eClashState.Resolved)
                clashingState = eClashState.Approved;
              break;
            }
            default:
              // Any other child state leaves the result as it is.
              continue;
          }

      ClashingState = clashingState;
      ClashesCount = clashesCount;
      RefreshColumnContent(eHeaderType.Clashing);
    }

    /// <summary>
    /// Unlike a single clash, a group changes no approval here; its approval is derived from the
    /// children in RefreshApprovedState.
    /// </summary>
    public override void SetReviewStatus(eReviewStatus value)
    {
      ReviewStatus = value;
      ((IClashBase) ClashGroupData).ReviewStatus = ClashDetectionDataHelper.GetClashReviewStatus(value);

      RefreshColumnContent(eHeaderType.Status);
    }

    /// <summary>
    /// The new-count, review state and found-at value are recomputed first, then the location
    /// metadata, then expandability and item locations; the FoundAt column is also redrawn inside
    /// RefreshFoundAtValue.
    /// </summary>
    public void ChildrenChangedHandler()
    {
      RefreshIsNewCount();
      RecalculateReviewState();
      RefreshFoundAtValue();
      RefreshMetadata();
      RefreshColumnContent(eHeaderType.Clashes);
      RefreshColumnContent(eHeaderType.FoundAt);
      RefreshIsExpandable();
      RefreshItemsLocations();
    }

    private void RefreshMetadata()
    {
      RefreshLevel();
      RefreshRoom();
      RefreshZone();
      RefreshArea();
      RefreshSpace();
      RefreshGrids();
    }

    public override void RefreshLevelsList()
    {
      RefreshLevel();
    }

    private void RefreshLevel()
    {
      // Collect unique levels from all children
      OrderedLevels = ClashDetectionDataHelper.GetSortedListOfLevels(GetEnumOfChildsField(c => c.LevelCaption), LevelComparer);
      // Levels are joined in the order LevelComparer gave them, not the order in which the
      // children list them.
      LevelCaption = ClashDetectionDataHelper.JoinListOfStrings(OrderedLevels);
      RefreshColumnContent(eHeaderType.Level);
    }

    // The children's rooms, zones, areas and spaces, each named once in the order first met.
    private void RefreshRoom()
    {
      RoomCaption = ClashDetectionDataHelper.GetSumOfStringsWithoutDuplicates(GetEnumOfChildsField(c => c.RoomCaption));
      RefreshColumnContent(eHeaderType.Room);
    }

    private void RefreshZone()
    {
      ZoneCaption = ClashDetectionDataHelper.GetSumOfStringsWithoutDuplicates(GetEnumOfChildsField(c => c.ZoneCaption));
      RefreshColumnContent(eHeaderType.Zone);
    }

    private void RefreshArea()
    {
      AreaCaption = ClashDetectionDataHelper.GetSumOfStringsWithoutDuplicates(GetEnumOfChildsField(c => c.AreaCaption));
      RefreshColumnContent(eHeaderType.Area);
    }

    private void RefreshSpace()
    {
      SpaceCaption = ClashDetectionDataHelper.GetSumOfStringsWithoutDuplicates(GetEnumOfChildsField(c => c.SpaceCaption));
      RefreshColumnContent(eHeaderType.Space);
    }

    /// <summary>
    /// Null sorts last. Levels found in Level2Index sort by their index, and levels not found sort
    /// after every found one. Example: indexes 2 and 5 give a negative result. Two levels that are
    /// both missing fall back to natural string order.
    /// </summary>
    private int LevelComparer(string a, string b)
    {
      if (a == null && b == null) return 0;
      if (a == null) return 1;
      if (b == null) return -1;

      int idxA = int.MaxValue;
      int idxB = int.MaxValue;

      if (!context.Level2Index.TryGetValue(a, out idxA))
        idxA = int.MaxValue;

      if (!context.Level2Index.TryGetValue(b, out idxB))
        idxB = int.MaxValue;

      int cmp = idxA.CompareTo(idxB);
      if (cmp == 0 && idxA == int.MaxValue)
      {
        // Fallback: if neither level is found in the lookup, use natural alphabetical ordering
        cmp = aux.NaturalOrderComparer.Instance.Compare(a, b);
      }
      return cmp;
    }

    public override void RefreshGrids()
    {
      // Collect unique grid pairs from all children using a HashSet for O(1) duplicate detection.
      var gridLookup = new HashSet<SGridPair>();

      if (Children != null)
      {
        foreach (var clash in Children)
        {
          if (clash.OrderedGrids != null)
          {
            foreach (var grid in clash.OrderedGrids)
            {
              gridLookup.Add(grid);
            }
          }
        }
      }

      // Build the ordered grids list from the deduplicated set
      if (OrderedGrids == null)
      {
        OrderedGrids = new List<SGridPair>();
      }
      else
      {
        // The existing list is reused and cleared, so anything holding a reference to it sees the
        // new contents.
        OrderedGrids.Clear();
      }
      OrderedGrids.AddRange(gridLookup);
      OrderedGrids.Sort(ColumnSortComparer.GridComparer);

      GridsCaption = ClashDetectionDataHelper.ConvertGridsListToString(OrderedGrids);
      RefreshColumnContent(eHeaderType.Grid);
    }

    private IEnumerable<T> GetEnumOfChildsField<T>(Func<ClashBase, T> getter)
    {
      // Values are produced lazily as they are enumerated; a null Children yields an empty
      // sequence.
      if (Children != null)
        foreach (var clash in Children)
          yield return getter.Invoke(clash);
    }

    private void RefreshIsNewCount()
    {
      var count = 0;
      for (var i = 0; i < Children?.Count; i++)
        if (Children[i].IsNew)
          count++;

      // The New column is redrawn only when the count changes, and IsNew is true as soon as one
      // child is new.
      if (IsNewCount != count)
      {
        IsNewCount = count;
        IsNew = count > 0;
        RefreshColumnContent(eHeaderType.New);
      }
    }

    private void RefreshApprovedState()
    {
      var approveStats = GetApproveStats();
      // An empty group reports AllChildrenApproved as false, so its approval fields are cleared.
      if (approveStats.AllChildrenApproved)
      {
        // The group shows the approver and time of the most recently approved child.
        ApprovedBy = Stamps.GetUserNameFromEMail(approveStats.LastApprovedBy);
        ApprovedAt = approveStats.LastApprovedAt;
        IsApproved = true;
      }
      else
      {
        ApprovedAt = default;
        ApprovedBy = null;
        IsApproved = false;
      }

      RefreshColumnContent(eHeaderType.ApprovedAt);
      RefreshColumnContent(eHeaderType.ApprovedBy);
      RefreshColumnContent(eHeaderType.Status);
    }

    private ApproveStats GetApproveStats()
    {
      var result = new ApproveStats();
      // The loop stops at the first unapproved child. LastApprovedAt starts at DateTime.MinValue
      // and only a strictly later time replaces it, so on a tie the earlier child in the list
      // wins.
      if (Children != null && Children.Count > 0)
      {
        result.AllChildrenApproved = true;
        foreach (var clash in Children)
          if (clash.IsApproved)
          {
            if (clash.ApprovedAt > result.LastApprovedAt)
            {
              result.LastApprovedAt = clash.ApprovedAt;
              result.LastApprovedBy = clash.ApprovedBy;
            }
          }
          else
          {
            result.AllChildrenApproved = false;
            break;
          }
      }

      return result;
    }

    private void RefreshFoundAtValue()
    {
      GetFoundAtValue(out var value, out var valueState);
      FoundAt = value;
      FoundAtValueState = valueState;
      RefreshColumnContent(eHeaderType.FoundAt);
    }

    private string GetIgnoreByCaption(string value, eHasValue hasValueState)
    {
      if (hasValueState == eHasValue.HasValue)
        return MarkersHelperShared.GetUserName(value);
      else
        return GetHasValueStateCapiton(hasValueState);
    }

    private string GetIgnoreAtCaption(DateTime value, eHasValue hasValueState)
    {
      if (hasValueState == eHasValue.HasValue)
        return ClashDetectionDataHelper.DateTimeToString(value);
      else
        return GetHasValueStateCapiton(hasValueState);
    }

    private string GetHasValueStateCapiton(eHasValue hasValueState)
    {
      // Multiple shows the shared "multiple" text; NoValue and any other state show an empty
      // caption.
      switch (hasValueState)
      {
        case eHasValue.Multiple:
          return aux.UserText.multiple;
        case eHasValue.NoValue:
          return string.Empty;
        default:
          return string.Empty;
      }
    }

    private void GetIgnoredByValue(out string value, out eHasValue hasValue)
    {
      hasValue = GetGeneralValueOrDefault(e => e.ApprovedBy, e => e.IsApproved, (prevValue, currentValue) => prevValue.Equals(currentValue),
        string.Empty, out value);
    }

    private void GetIgnoredAtValue(out DateTime value, out eHasValue hasValue)
    {
      // Approval times count as equal when their formatted strings match; see DateTimeComparer.
      hasValue = GetGeneralValueOrDefault(e => e.ApprovedAt, e => e.IsApproved, DateTimeComparer, DateTime.MaxValue, out value);
    }

    private void GetFoundAtValue(out DateTime value, out eHasValue hasValue)
    {
      // Every child counts as having a found-at time, so the group shows it only if all children
      // format to the same time.
      hasValue = GetGeneralValueOrDefault(e => e.FoundAt, e => true, DateTimeComparer, DateTime.MaxValue, out value);
    }

    private bool DateTimeComparer(DateTime dt1, DateTime dt2)
    {
      // Comparing formatted strings makes times that differ below the format's resolution count as
      // equal.
      var first = ClashDetectionDataHelper.DateTimeToString(dt1);
      var second = ClashDetectionDataHelper.DateTimeToString(dt2);
      return first.Equals(second);
    }

    /// <summary>
    /// The first child sets the value, or NoValue if it has none. Every later child must agree: a
    /// mismatching value, or a missing value after a present one, gives Multiple with defaultValue.
    /// Example: found-at times [10:00, 10:00, 11:00] give Multiple and MaxValue. Children must not
    /// be null.
    /// </summary>
    private eHasValue GetGeneralValueOrDefault<T>(Func<ClashBase, T> valueGetter,
      Func<ClashBase, bool> hasValueGetter, Func<T, T, bool> isEqualFunc, T defaultValue, out T value)
    {
      var hasValue = eHasValue.NoValue;
      value = defaultValue;

      if (Children.Count > 0)
      {
        var first = true;
        foreach (var child in Children)
        {
          if (first)
          {
            first = false;

            if (hasValueGetter.Invoke(child))
            {
              value = valueGetter.Invoke(child);
              hasValue = eHasValue.HasValue;
            }
            else
            {
              hasValue = eHasValue.NoValue;
            }

            continue;
          }

          if (hasValueGetter.Invoke(child))
          {
            //ходим второй раз и видим, что есть значение
            var clashValue = valueGetter.Invoke(child);
            // A later child is compared with the current value, which is still the default if the
            // first child had none; a null on either side counts as a mismatch.
            if (clashValue != null && value != null && isEqualFunc.Invoke(value, clashValue))
              continue;

            value = defaultValue;
            hasValue = eHasValue.Multiple;
            break;
          }

          // A child without a value after the first child had one also makes the result Multiple.
          if (hasValue != eHasValue.NoValue)
          {
            value = defaultValue;
            hasValue = eHasValue.Multiple;
            break;
          }
        }
      }

      return hasValue;
    }

    /// <summary>
    /// Groups do nothing here; their approval follows the children.
    /// </summary>
    public override void SetIsIgnored(bool value)
    {
    }

    public void AddChild(ClashBase clash, bool changeParent = true)
    {
      // By default the child's parent is set, so a single clash's record gets this group's GUID;
      // aggregates are not recomputed here.
      Children ??= new List<ClashBase>();
      if (changeParent)
        clash.SetParent(this);
      Children.Add(clash);
      RefreshIsExpandable();
    }

    public void InsertChild(int index, ClashBase clash, bool changeParent = true)
    {
      Children ??= new List<ClashBase>();
      if (changeParent)
        clash.SetParent(this);
      Children.Insert(index, clash);
      RefreshIsExpandable();
    }

    public void RemoveChild(ClashBase clash)
    {
      // The removed child keeps its parent link, and no aggregates are recomputed.
      Children.Remove(clash);
    }

    public void SortChildren(IComparer<ClashBase> comparer)
    {
      // OrderBy is a stable sort, so children that compare equal keep their order; the sorted copy
      // is written back into the same list instance.
      var sorted = Children.OrderBy(c => c, comparer).ToList();
      Children.Clear();
      Children.AddRange(sorted);
    }

    public static ClashDetectionGroupDataWrapper Spawn()
    {
      SpawnPool();
      return elementsPool.Spawn();
    }

    public static void Recycle(ClashDetectionGroupDataWrapper element)
    {
      SpawnPool();
      elementsPool.Recycle(element);
    }

    private static void SpawnPool()
    {
      elementsPool ??= new LObjectPool<ClashDetectionGroupDataWrapper>();
    }

    /// <summary>
    /// Result of one pass over the children in GetApproveStats; the default leaves
    /// AllChildrenApproved false.
    /// </summary>
    private struct ApproveStats
    {
      public bool AllChildrenApproved;
      public string LastApprovedBy;
      public DateTime LastApprovedAt;
    }
  }
}
