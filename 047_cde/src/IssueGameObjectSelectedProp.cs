/*
 * Holds a boolean that says whether an issue counts as selected: it must be selected in the main
 * list, and either issue-tracker mode is on, or Stamp3d mode is on and the issue is also selected
 * there. Inputs are only read inside Refresh, so callers must call it after any input changes.
 */
using System;
using UnityEngine;
using vim;

public class IssueGameObjectSelectedProp : IGetEventedProperty<bool>
{
    private bool _value;
    public bool Value
    {
        get => _value;
        private set => _value = value;
    }

    private readonly IHasValue<bool> isIssueTrackerMode;
    private readonly IHasValue<bool> isStamp3dMode;
    private readonly IHasValue<bool> IsSelectedInMainList;
    private readonly IHasValue<bool> IsSelectedInStamp3d;

    public IssueGameObjectSelectedProp(
        IHasValue<bool> isIssueTrackerMode,
        IHasValue<bool> isStamp3dMode,
        IHasValue<bool> IsSelectedInMainList,
        IHasValue<bool> IsSelectedInStamp3d)
    {
        this.isIssueTrackerMode = isIssueTrackerMode;
        this.isStamp3dMode = isStamp3dMode;
        this.IsSelectedInMainList = IsSelectedInMainList;
        this.IsSelectedInStamp3d = IsSelectedInStamp3d;
        // Runs before any handler can subscribe, so the starting value is set without raising
        // OnChanged.
        Refresh();
    }

    public event Action<bool> OnChanged;

    public void Refresh()
    {
        var oldValue = Value;
        Value =
        (isIssueTrackerMode.Value && IsSelectedInMainList.Value) ||
        (isStamp3dMode.Value && IsSelectedInMainList.Value && IsSelectedInStamp3d.Value);

        if (oldValue != Value)
        {
            OnChanged?.Invoke(Value);
        }
    }
}
