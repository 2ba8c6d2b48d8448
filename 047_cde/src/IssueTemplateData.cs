/*
 * Collects the fields for a new issue (title, pin, assignee, priority, deadline, visibility,
 * watchers, tags, custom type) from one of several sources. Callers construct it with a title and
 * then call one filler: FillStampIssueData for a stamp preset and its optional parent,
 * FillFromStampIssue to copy an existing marker, or one of the two clash automation fillers. Both
 * automation fillers use TryApplyStampByRef to build pin data from a stamp reference. Each filler
 * overwrites only the fields it assigns, so a later call replaces values from an earlier one. None
 * of them changes title, and only FillFromStampIssue sets Reporter.
 */
using System.Collections.Generic;
using aux;
using vim;
using Date;
using ClashDetection.IssueAutomation;
using Evvirel.Clashes;


public class IssueTemplateData 
{
    public string title { get; protected set; }
    public MarkupHelper.IIssuePinUpdateData pinData { get; protected set; }
    public string Assignee { get; protected set; }
    public string Reporter { get; protected set; }
    public RefNullable<Marker.PriorityEnum> Priority { get; protected set; }
    public List<string> Watchers { get; protected set; }
    public List<string> Tags { get; protected set; }
    public IDateData Deadline { get; protected set; }
    public RefNullable<bool> IsPublic { get; protected set; }
    public string CustomTypeName;

    public IssueTemplateData(string title)
    {
        this.title = title;
    }

    public void SetTitle(string title)
    {
        this.title = title;
    }

    public void SetPinData(MarkupHelper.IIssuePinUpdateData pinData)
    {
        this.pinData = pinData;
    }

    public void FillStampIssueData(MarkerPreset mainData, MarkerPreset parentData, float? stampSize)
    {
        // A size passed by the caller wins; null falls back to the stamp size in the current
        // settings.
        float finalStampSize = stampSize ?? SettingsServiceBase.Instance.CurrentSettings.StampSize;
        // Colour is resolved from the preset and its parent, and Blue is used when neither yields
        // one. mainData must be non-null because its StampAbbr is read here, while parentData may
        // be null.
        SetPinData(new MarkupHelper.StampIssueApplyData
            (finalStampSize, StampsHelperShared.GetColor(mainData, parentData)?.Value ?? ColorTypeEnum.Blue, mainData.StampAbbr, true, 0));

        // Each single-valued field is resolved by the shared helper from the main and parent
        // presets, with the Marker.Field value naming the setting being combined.
        Assignee = StampsHelperShared.GetTotalClassSingleValue(Marker.Field.Assigned, p => p.Assigned, mainData, parentData);
        Priority = StampsHelperShared.GetTotalStructSingleValue(Marker.Field.Priority, p => p.Priority, mainData, parentData);
        // Presets hold a deadline offset rather than a date, so a null offset stays null and any
        // other offset is converted to date data.
        Deadline = StampsHelperShared.GetTotalClassSingleValue(
                Marker.Field.Deadline,
                p => p.DeadlineOffset == null ? null : DateDataHelper.GetDateData(p.DeadlineOffset),
                mainData,
                parentData);

        // Visibility is reduced to a flag that is true only for VisibilityEnum.All and false for
        // every other value.
        IsPublic = StampsHelperShared.GetTotalStructSingleValue(Marker.Field.Visibility, p => p.Visibility == Marker.VisibilityEnum.All, mainData, parentData);
        // Watchers from both presets are merged using the account email comparer, while tags are
        // merged with the helper's default comparison.
        Watchers = StampsHelperShared.GetTotalListMergeValue(Marker.Field.Watchers, p => p.Watchers, mainData, parentData, services.AccountController.EmailEqualityComparer);
        Tags = StampsHelperShared.GetTotalListMergeValue(Marker.Field.Tags, p => p.Tags, mainData, parentData);

        // Returns the name only while issue types are enabled and the named type is neither null
        // nor invisible; otherwise it returns null.
        string getTypeIfVisible(string customTypeName)
        {
            if (!CustomStatusHelper.IssueTypeEnabled.Value)
                return null;

            if (!CustomStatusHelper.CustomTypeIsNullOrInvisible(customTypeName))
                return customTypeName;
            else
                return null;
        }

        // The main preset's visible type wins, and the parent's type is consulted only when that
        // yields null and a parent exists.
        CustomTypeName = getTypeIfVisible(mainData.CustomType) ?? (parentData != null ? getTypeIfVisible(parentData.CustomType) : null);
    }

    /// <summary>
    /// Copies field values from an existing marker; pin data and title are left as they are.
    /// </summary>
    public void FillFromStampIssue(Marker stampMarker)
    {
        Assignee = stampMarker.Assigned;
        Reporter = stampMarker.Reporter;
        Priority = stampMarker.Priority;
        // Tags and watchers are copied into new lists, so editing this object's lists leaves the
        // marker's collections unchanged.
        Tags = new List<string>(MarkersHelperShared.notNullTags(stampMarker));
        Watchers = new List<string>(MarkersHelperShared.notNullWatchers(stampMarker));
        // A deadline flagged as none becomes null, and any other value is wrapped as an absolute
        // date.
        Deadline = MarkersHelperShared.IsDeadlineNone(stampMarker.Deadline) ? null : new AbsoluteDateData(stampMarker.Deadline);
        IsPublic = stampMarker.Visibility == Marker.VisibilityEnum.All;
        CustomTypeName = CustomStatusHelper.GetCustomTypeName(stampMarker);
    }

    /// <summary>
    /// Builds stamp pin data from a reference. A null reference or a stamp that cannot be found
    /// leaves pinData unchanged. Size always comes from the current settings, and colour defaults
    /// to Blue.
    /// </summary>
    protected void TryApplyStampByRef(IssueAutomationHelperShared.StampRef stampRef)
    {
        if (stampRef == null)
            return;

        var stamp = IssueAutomationHelperShared.FindStamp(stampRef);
        if (stamp == null)
            return;

        ColorTypeEnum color = StampsHelperShared.GetColor(stamp.vimStampData, stamp.vimCategoryData)?.Value ?? ColorTypeEnum.Blue;
        float stampSize = SettingsServiceBase.Instance.CurrentSettings.StampSize;
        SetPinData(new MarkupHelper.StampIssueApplyData(stampSize, color, stamp.ABR, true, 0));
    }

    /// <summary>
    /// Apply simple automation settings to this object.
    /// </summary>
    public void FillClashIssueDataFromSimpleAutomation(SClashesTestIssueAutomation automation)
    {

        // Pin data is set only when the automation's stamp reference resolves, and IsPublic is
        // forced to true whatever the automation holds.
        SetStampPinDataFromSimpleClashAutomation(automation);
        Assignee = IssueAutomationHelperShared.GetSimpleAutomationAssigneeEmail(automation);
        Priority = IssueAutomationHelperShared.GetSimpleAutomationPriority(automation);
        Deadline = IssueAutomationHelperShared.GetSimpleAutomationDeadline(automation);
        CustomTypeName = IssueAutomationHelperShared.GetSimpleAutomationCustomType(automation);
        IsPublic = true;
        Watchers = IssueAutomationHelperShared.GetSimpleAutomationWatchersEmailsMerged(automation);
        Tags = IssueAutomationHelperShared.GetSimpleAutomationTagsMerged(automation);
    }

    /// <summary>
    /// Apply advanced automation rule settings to this object.
    /// </summary>
    public void FillClashIssueFromAdvancedAutomationRule(SClashesTestIssueAutomation automation, SAdvancedAutomationActionCreateIssue rule)
    {
        // Follows the same order as the simple automation filler, with each value taken from the
        // rule.
        var stampRef = IssueAutomationHelperShared.GetStampRef(rule);
        TryApplyStampByRef(stampRef);
        Assignee = IssueAutomationHelperShared.GetAssigneeEmail(rule);
        Priority = IssueAutomationHelperShared.GetPriority(rule);
        Deadline = IssueAutomationHelperShared.GetDeadline(rule);
        CustomTypeName = IssueAutomationHelperShared.GetIssueCustomType(rule);
        IsPublic = true;
        Watchers = IssueAutomationHelperShared.GetWatchersEmailsMerged(rule);
        Tags = IssueAutomationHelperShared.GetTagsMerged(rule);
    }

    private void SetStampPinDataFromSimpleClashAutomation(SClashesTestIssueAutomation automation)
    {
        var stampRef = IssueAutomationHelperShared.GetSimpleAutomationStampRef(automation);
        TryApplyStampByRef(stampRef);
    }
}
