/*
 * A snapshot of display values for one issue, computed once from a Marker in the constructor
 * through the helper classes. A field stays at its default when a lookup returns null or the
 * matching case doesn't apply.
 */
using System;
using JetBrains.Annotations;
using UnityEngine;
using vim;
using Color = UnityEngine.Color;

namespace issueTracker
{
  public class IssueViewRefreshData
  {
    public string IDCaption;
    public string IdNumCaption;
    public string Assignee;
    public string BodyCaption;
    public Marker.CustomType CustomType;
    public bool IsStamp;
    public string StampAbr;
    public Color StampColor;
    public bool IsClash;

    public bool IsRFI;
    public bool IsBCF;
    public bool IsBCFOrRFI => IsRFI || IsBCF;
    public Marker.CustomStatus CustomStatus;
    public bool IsStatusAuto;
    public Marker.PriorityEnum Priority;
    public bool IsNew;
    public bool IsOffline;

    public bool HasCommentNorifications;
    public int UnreadedCommentsCount;

    public DateTime? Deadline;

    public int SelectedCount;
    public bool HasItemsToShow;

    public IssueTypeIcon.Type TypeIcon;

    public IssueViewRefreshData(Marker marker)
    {
      // Both ID captions are filled through out parameters in a single call.
      MarkersHelperShared.GetIssueIdAndNumber(marker, out IDCaption, out IdNumCaption);
      Assignee = MarkersHelperShared.GetUserName(marker.Assigned);
      BodyCaption = MarkersHelperShared.notNullTitle(marker);
      IsClash = MarkersHelperShared.IsClash(marker);
      IsStamp = StampsHelperShared.IsStamp(marker);
      // The stamp abbreviation and colour are set only for stamps; for other issues they stay null
      // and the default colour.
      if (IsStamp)
      {
        StampAbr = StampsHelperShared.GetABR(marker);
        StampColor = StampsHelperShared.GetStampColor(marker);
      }

      IsRFI = ProcoreHelper.IsProcoreRFI(marker);
      IsBCF = marker.IsBCF;

      var status = CustomStatusHelper.GetStatusByName(CustomStatusHelper.GetCustomStatusName(marker));
      // If the status name resolves to no status, CustomStatus keeps its default struct value.
      if (status != null) CustomStatus = status.Value;
      // The status counts as automatic only when it is in the Completed category and the marker
      // flags it as automatic.
      IsStatusAuto = CustomStatus.Category == Marker.CustomStatus.CategoryEnum.Completed &&
                     marker.CustomStatusIsAuto;
      Priority = marker.Priority;
      IsNew = MarkersHelperShared.IsNew(marker);
      IsOffline = MarkersHelperShared.IsOffline(marker);

      HasCommentNorifications = MarkersHelperShared.HasCommentNotifications(marker);
      UnreadedCommentsCount = marker.UnreadComments;

      // A deadline is kept only for issues that are not completed and have one set; otherwise
      // Deadline stays null.
      if (CustomStatus.Category != Marker.CustomStatus.CategoryEnum.Completed &&
          MarkersHelperShared.IsDeadlineNone(marker.Deadline) == false)
      {
        Deadline = marker.Deadline;
      }

      if (IsClash)
      {
        // For clashes, an issue with 5 clashes and none active gives SelectedCount 0 but
        // HasItemsToShow true.
        SelectedCount = MarkersHelperShared.GetActiveClashesCount(marker);
        HasItemsToShow = MarkersHelperShared.GetClashesCount(marker) > 0;
      }
      else
      {
        // If selectionNames or its Items is null, nameCount is null, SelectedCount stays 0 and
        // HasItemsToShow is false.
        var nameCount =marker.selectionNames?.Items?.Count;
        if (nameCount != null) SelectedCount = nameCount.Value; 
        HasItemsToShow = SelectedCount > 0;
      }

      TypeIcon = GetIssueIconType(marker);

      var customType = CustomStatusHelper.GetCustomTypeByName(CustomStatusHelper.GetCustomTypeName(marker));
      if (customType != null) CustomType = customType.Value;
    }

    public string GetRFIOrBCFCaption()
    {
      // BCF is checked first, so a marker that is both BCF and RFI shows BCF.
      if (IsBCF) return "BCF";
      if (IsRFI) return "RFI";
      return string.Empty;
    }

    public static IssueTypeIcon.Type GetIssueIconType(Marker issue)
    {
      var type = IssueTypeIcon.Type.None;

      var issueType = MarkersHelperShared.GetIdentificationType(issue);

      // BCF and UNKNOWN both map to None, which hides the icon; any other unlisted value logs an
      // error and also returns None.
      if (issueType == IssueTypeIdentification.CLASH)
        type = IssueTypeIcon.Type.Type_Clash;
      else if (issueType == IssueTypeIdentification.TWO_D)
        type = IssueTypeIcon.Type.Type_2D;
      else if (issueType == IssueTypeIdentification.THREE_D)
        type = IssueTypeIcon.Type.Type_3D;
      else if (issueType == IssueTypeIdentification.BCF)
        type = IssueTypeIcon.Type.None;
      else if (issueType == IssueTypeIdentification.UNKNOWN)
        type = IssueTypeIcon.Type.None;
      else
        Debug.LogError("Unhandled type " + issueType.ToString());
      return type;
    }
  }
}
