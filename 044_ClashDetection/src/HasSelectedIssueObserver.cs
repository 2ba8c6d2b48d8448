/*
 * Publishes whether GUIMarkersList6 has any selected issue, recomputed in Awake and on each list
 * state change.
 */
using aux;

public class HasSelectedIssueObserver : EventedPropertyGet<bool> {
    public void Awake() {
        Singleton<GUIMarkersList6>.Instance.OnStateChanged += (data) => { Refresh(); };
        Refresh();
    }

    private void Refresh() {
        base.Value = Singleton<GUIMarkersList6>.Instance.selectedIssue != null;
    }
}
