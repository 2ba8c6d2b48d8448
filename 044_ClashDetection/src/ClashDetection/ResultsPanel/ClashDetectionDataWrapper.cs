/*
 * Presents one clash record (ClashData) as a single row in the results panel. Location captions
 * and grids are read straight from that record. Approval is written both to the wrapper and to the
 * record, and each change is followed by a refresh of the affected columns. SetIsIgnored and
 * SetReviewStatus both go through StartIgnore or StopIgnore, and each of those recomputes the
 * clashing state as its last step. Instances are taken from and returned to a static pool that is
 * created on first use. AggregateClashStatus is a small value type that holds either a built-in
 * aggregate state or a custom status id.
 */
using System;
using System.Collections.Generic;
using static Evvirel.Clashes.ClashesAPI;
using static ralveto.Project.Props5;
using vim;

namespace ClashDetection.ResultsPanel
{
  public class ClashDetectionDataWrapper : ClashBase
  {
    /// <summary>
    /// Pool shared by every single-clash wrapper; Spawn and Recycle both create it on first use, so
    /// neither call depends on the other happening first.
    /// </summary>
    private static LObjectPool<ClashDetectionDataWrapper> elementsPool;

    public override string LevelCaption
    {
      get => ClashData.Level;
      // The setter is empty, so any assignment is dropped and the caption always reflects
      // ClashData; the same holds for the other four captions.
      protected set { }
    }

    public override string RoomCaption
    {
      get => ClashData.Room;
      protected set { }
    }

    public override string ZoneCaption
    {
      get => ClashData.Zone;
      protected set { }
    }

    public override string AreaCaption
    {
      get => ClashData.Area;
      protected set { }
    }

    public override string SpaceCaption
    {
      get => ClashData.Space;
      protected set { }
    }

    public override List<SGridPair> GridsInProximity => ClashData.GridsInProximity;

    public override SGrid ClosestGrid => ClashData.ClosestGrid;

    public override bool IsGroup => false;

    public override void Recycle()
    {
      base.Recycle();
      Recycle(this);
    }

    public override void RefreshClashingState()
    {
      var clashingState = eClashState.Resolved;

      // Approval only matters while the clash still collides: clashing and approved gives
      // Approved, clashing and not approved gives Clashing, and no longer clashing gives Resolved
      // whatever the approval.
      if (IsStillClashing)
        clashingState = IsApproved ? eClashState.Approved : eClashState.Clashing;
      else
        clashingState = eClashState.Resolved;

      // The Clashing column is redrawn only when the computed state differs from the stored one.
      if (ClashingState != clashingState)
      {
        ClashingState = clashingState;
        RefreshColumnContent(eHeaderType.Clashing);
      }
    }

    public override void SetIsIgnored(bool value)
    {
      // Only a real change calls StartIgnore or StopIgnore; both also return early if the approval
      // flag already matches.
      if (IsApproved != value)
        if (value)
          StartIgnore();
        else
          StopIgnore();
    }

    private void StartIgnore()
    {
      if (IsApproved)
        return;
      IsApproved = true;
      ClashData.IsApproved = true;

      // The wrapper keeps the display name while the record keeps the e-mail the name is derived
      // from.
      ApprovedBy = Stamps.GetUserNameFromEMail(UserInfo.CurrentUserEMail);
      ClashData.ApprovedByEmail = UserInfo.CurrentUserEMail;
      RefreshColumnContent(eHeaderType.ApprovedBy);

      ApprovedAt = DateTime.UtcNow;
      ClashData.ApprovedAt = ApprovedAt;
      RefreshColumnContent(eHeaderType.ApprovedAt);

      // This must come after IsApproved is set, because RefreshClashingState reads it to choose
      // between Approved and Clashing.
      RefreshClashingState();
      RefreshColumnContent(eHeaderType.Status);
    }

    private void StopIgnore()
    {
      if (!IsApproved)
        return;
      IsApproved = false;
      ClashData.IsApproved = false;
      // ApprovedAt keeps its previous value here; only its column is redrawn.
      ApprovedBy = null;
      ClashData.ApprovedByEmail = ApprovedBy;
      RefreshColumnContent(eHeaderType.ApprovedBy);
      RefreshColumnContent(eHeaderType.ApprovedAt);

      RefreshClashingState();
      RefreshColumnContent(eHeaderType.Status);
    }

    public override void SetName(string value)
    {
      ((IClashBase) ClashData).Name = value;
      RefreshClashName(value);
    }

    public override void SetParent(ClashDetectionGroupDataWrapper parent)
    {
      Parent = parent;
      // With no parent, the record stores Guid.Empty as its group id.
      ClashData.GroupGUID = parent?.GUID ?? Guid.Empty;
    }

    public override void SetReviewStatus(eReviewStatus value)
    {
      
      // Review status drives approval: leaving Approved clears it and entering Approved sets it,
      // while moves between other statuses leave approval alone.
      if (IsApproved && value != eReviewStatus.Approved)
        StopIgnore();
      else if (!IsApproved && value == eReviewStatus.Approved)
        StartIgnore();
      
      ReviewStatus = value;
      
      // Status is redrawn again here because StartIgnore and StopIgnore redraw it before
      // ReviewStatus has been assigned.
      RefreshColumnContent(eHeaderType.Status);
      ((IClashBase) ClashData).ReviewStatus = ClashDetectionDataHelper.GetClashReviewStatus(value);
    }

    public override void RefreshItemsLocations()
    {
      // A single clash has exactly one location entry, built from its record's fields.
      ItemsLocations = new List<RAutomatedClashItemLocation>
      {
        new()
        {
          Level = ClashData.Level,
          Room = ClashData.Room,
          Area = ClashData.Area,
          Space = ClashData.Space,
          Zone = ClashData.Zone
        }
      };
    }

    public override void GetClashingItems(bool second, List<EntityID> auxList)
    {
      // For a single clash, "all items" is the same as its one item.
      GetClashingItem(second, auxList);
    }

    public override void GetClashingItem(bool second, List<EntityID> auxList)
    {
      // IsCollideAsFirstObject decides whether FirstObject or Geometry fills auxList; the other
      // overload below follows the same rule.
      if (ClashData.IsCollideAsFirstObject)
        ClashData.FirstObject(second, auxList);
      else
        ClashData.Geometry(second, auxList);
    }

    public override void GetClashingItem(bool second, List<SceneBuilder.ClashV70Item> auxList)
    {
      if (ClashData.IsCollideAsFirstObject)
        ClashData.FirstObject(second, auxList);
      else
        ClashData.Geometry(second, auxList);
    }

    public static ClashDetectionDataWrapper Spawn()
    {
      SpawnPool();
      return elementsPool.Spawn();
    }

    public static void Recycle(ClashDetectionDataWrapper element)
    {
      SpawnPool();
      elementsPool.Recycle(element);
    }

    private static void SpawnPool()
    {
      elementsPool ??= new LObjectPool<ClashDetectionDataWrapper>();
    }
  }

  public readonly struct AggregateClashStatus : IEquatable<AggregateClashStatus>
  {
    public readonly eAggregateStatus? IssueState;
    public readonly string CustomStatusId;
    public readonly bool? IsAuto;
    public readonly string Order;

    public AggregateClashStatus(eAggregateStatus issueState, string order = "") : this(issueState, null, null, order)
    {
    }

    public AggregateClashStatus(string issueStatusId, bool? isAuto, string order = "") : this(null, issueStatusId, isAuto, order)
    {
    }

    private AggregateClashStatus(eAggregateStatus? issueState, string customStatusId, bool? isAuto, string order)
    {
      this.IssueState = issueState;
      this.CustomStatusId = customStatusId;
      this.IsAuto = isAuto;
      this.Order = order;
    }

    /// <summary>
    /// Order plays no part in equality, and null is kept apart from a set value, so an unset
    /// IssueState is not equal to the enum's default member.
    /// </summary>
    public bool Equals(AggregateClashStatus other) => this.IssueState.GetValueOrDefault() == other.IssueState.GetValueOrDefault() && this.IssueState.HasValue == other.IssueState.HasValue && string.Equals(this.CustomStatusId, other.CustomStatusId) && this.IsAuto.GetValueOrDefault() == other.IsAuto.GetValueOrDefault() && this.IsAuto.HasValue == other.IsAuto.HasValue;
    public override bool Equals(object obj) => obj is AggregateClashStatus other && this.Equals(other);
    /// <summary>
    /// Order is left out of the hash as well, so two values that are equal also produce the same
    /// hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(this.IssueState, this.CustomStatusId, this.IsAuto);
  }
}
