/*
 * Decides whether an issue's in-scene display is visible, and raises OnChanged only when that
 * answer flips; callers must call Refresh after any input changes. Hiding all issues overrides
 * everything else. Otherwise, selection in the current mode is combined with the filter result and
 * the show-all setting through IsIssueBubbleVisible.
 */
using System;
using UnityEngine;
using vim;

/// <summary>
///     Responsible for displaying the issue in space: label, arrow, etc.
/// </summary>
public class IssueGameObjectVisibilityProp : IGetEventedProperty<bool>
{
    private bool _value;
    public bool Value
    {
        get => _value;
        private set => _value = value;
    }

    private readonly IHasValue<bool> hideAllIssues;
    private readonly IHasValue<bool> isShowAllSettingsOn;
    private readonly IHasValue<bool> isIssueTrackerMode;
    private readonly IHasValue<bool> isStamp3dMode;
    private readonly IHasValue<bool> IsPassedFilter;
    private readonly IHasValue<bool> IsSelectedInMainList;
    private readonly IHasValue<bool> IsSelectedInStamp3d;

    public IssueGameObjectVisibilityProp(
        IHasValue<bool> hideAllIssues, IHasValue<bool> isShowAllSettingsOn,
        IHasValue<bool> isIssueTrackerMode, IHasValue<bool> isStamp3dMode,
        IHasValue<bool> IsPassedFilter,
        IHasValue<bool> IsSelectedInMainList, IHasValue<bool> IsSelectedInStamp3d)
    {
        this.hideAllIssues = hideAllIssues;
        this.isShowAllSettingsOn = isShowAllSettingsOn;
        this.isIssueTrackerMode = isIssueTrackerMode;
        this.isStamp3dMode = isStamp3dMode;
        this.IsPassedFilter = IsPassedFilter;
        this.IsSelectedInMainList = IsSelectedInMainList;
        this.IsSelectedInStamp3d = IsSelectedInStamp3d;
        Refresh();
    }

    public void Refresh()
    {
        bool old = Value;

        // hideAllIssues takes priority over selection, so even a selected issue is hidden.
        if(hideAllIssues.Value == true)
        {
            Value = false;
        }
        else
        {
            // Uses the same selection rule as IssueGameObjectSelectedProp: the issue is selected
            // in the main list, and in Stamp3d mode it must also be selected in the Stamp3d list.
            var selectedInMode =
                (isIssueTrackerMode.Value && IsSelectedInMainList.Value) ||
                (isStamp3dMode.Value && IsSelectedInMainList.Value && IsSelectedInStamp3d.Value);

            Value = IsIssueBubbleVisible(IsPassedFilter.Value, isShowAllSettingsOn.Value, selectedInMode);
        }

        if(old != Value)
        {
            OnChanged?.Invoke(Value);
        }
    }

    /// <summary>
    /// With the show-all setting on, an issue shows if it passed the filter or is selected; with
    /// the setting off, only selected issues show. For example, passedFilter true, setting off and
    /// not selected gives false.
    /// </summary>
    public static bool IsIssueBubbleVisible(bool passedFilter, bool showBubbleSettingIsOn, bool selectedInMode)
    {
        if (showBubbleSettingIsOn)
        {
            return passedFilter || selectedInMode;
        }
        else
        {
            return selectedInMode;
        }
    }

    public event Action<bool> OnChanged;
}
