/*
 * Binds a toggle button to the smooth camera teleportation setting. A click inverts the setting.
 * Any change to the setting, including the initial sync in Start, marks the button for repaint.
 * The repaint happens in Update, and only while the button is visible. A change made while the
 * button is hidden is therefore shown once it becomes visible again.
 */
using ui.common;
using UnityEngine;

[RequireComponent(typeof(ToggleButton))]
internal sealed class SmoothCameraTeleportationController : MonoBehaviour {

    private ToggleButton owner;
    private bool doesNeedRepaint;

    private void Start() {
        owner = GetComponent<ToggleButton>();
        // The click writes the inverted setting. The button's own state is updated later through
        // the OnChanged repaint path.
        owner.clickCallback += () => {
            SettingsService.Instance.CurrentSettings.IsSmoothCameraTeleportationEnabled.Value =
                !SettingsService.Instance.CurrentSettings.IsSmoothCameraTeleportationEnabled;
        };
        SettingsService.Instance.CurrentSettings.IsSmoothCameraTeleportationEnabled.OnChanged += val => { FireRepaintRequest(); };
        FireRepaintRequest();
    }

    private void FireRepaintRequest() {
        doesNeedRepaint = true;
    }

    private void Update() {
        // While the button is hidden the repaint flag stays set, so the update is deferred rather
        // than lost.
        if (!iGUIHelper.IsVisible(owner)) return;
        if (doesNeedRepaint) {
            Repaint();
            doesNeedRepaint = false;
        }
    }

    private void Repaint() {
        // The boolean setting maps to the button state, with 1 for enabled and 0 for disabled.
        owner.CurrentState = SettingsService.Instance.CurrentSettings.IsSmoothCameraTeleportationEnabled ? 1 : 0;
    }
}
