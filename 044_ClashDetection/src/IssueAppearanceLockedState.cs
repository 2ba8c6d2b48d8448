using aux;
using System;

/// <summary>
/// If user is watching the issue and the issue is changed by another user, the issue gets refreshed.
/// This lock allows to keep the viewpoint/snapshot/markups while the user is seeing the pinned issue, and refresh it after.
/// </summary>
public class IssueAppearanceLockedState : IGetEventedProperty<bool> {
    public static IssueAppearanceLockedState Instance => LSingleton<IssueAppearanceLockedState>.Instance;
    public bool Value { get; private set; }
    public event Action<bool> OnChanged;

    public IssueAppearanceLockedState() {
        Value = false;
    }

    /// <summary>
    /// OnChanged must have a subscriber, because it is invoked without a null check. Locking
    /// applies the locked view, and unlocking re-applies the live issue view.
    /// </summary>
    public void Toggle() {
        Value = !Value;
        OnChanged.Invoke(Value);
        if (Value)
            ApplyLockedState();
        else
            ApplyIssueState();
    }

    /// <summary>
    /// Locks if needed, and re-applies the locked view even when it was already locked.
    /// </summary>
    public void GoToLockedStateWithAppearanceChange() {
        if (!Value) {
            Value = true;
            OnChanged.Invoke(Value);
        }
        ApplyLockedState();
    }

    /// <summary>
    /// Only flips the flag, so the current view is left as it is.
    /// </summary>
    public void GoToLockedStateWithNoAppearanceChange() {
        if (!Value) {
            Value = true;
            OnChanged.Invoke(Value);
        }
    }

    private void ApplyIssueState() {
        var view = new issue.ApplyIssueView(issue.IssueCameraOptions.DONT_MOVE, issue.IssueViewOptions.APPLY_ALL);
        MarkersHelper.SetCurrentMarkerView_WithBlockerUI(view);
    }

    private void ApplyLockedState() {
        var view = new issue.ApplyIssueView(issue.IssueCameraOptions.DONT_MOVE, issue.IssueViewOptions.APPLY_LAST_APPEARANCE_AND_SELECTION);
        MarkersHelper.SetCurrentMarkerView_WithBlockerUI(view);
    }
}
