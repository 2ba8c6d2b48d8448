/*
 * Binds a lock button and an issue button to the shared IssueAppearanceLockedState. Clicking
 * either one toggles the state, and each state change sets the lock button to the locked value and
 * the issue button to its opposite.
 */
using aux;
using UnityEngine;
using UnityEngine.Events;
using ui6;

public class IssueAppearanceLockedToggle {
    private ui6.ToggleButton6 btnLock;
    private ui6.ToggleButton6 btnIssue;

    private IssueAppearanceLockedState prop { get { return LSingleton<IssueAppearanceLockedState>.Instance; } }

    public void Connect(ToggleButton6 btnLock, ToggleButton6 btnIssue) {
        // Removes the click listeners from any previously connected buttons before wiring the new
        // pair.
        Disconnect();

        this.btnLock = btnLock;
        this.btnIssue = btnIssue;

        btnLock.OnClick.AddListener(ClickCallback);
        btnIssue.OnClick.AddListener(ClickCallback);

        prop.OnChanged += (v) => RefreshState();

        RefreshState();
    }

    public void Disconnect() {
        if (btnLock != null)
            btnLock.OnClick.RemoveListener(ClickCallback);
        if (btnIssue != null)
            btnIssue.OnClick.RemoveListener(ClickCallback);
    }

    private void ClickCallback() {
        prop.Toggle();
    }

    private void RefreshState() {
        var isLocked = prop.Value;
        btnLock.SetState(isLocked);
        btnIssue.SetState(!isLocked);
    }
}
