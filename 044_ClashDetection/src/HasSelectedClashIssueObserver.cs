/*
 * Publishes true while GUIMarkersList6 has a selected issue whose selected data
 * MarkersHelperShared counts as a clash, recomputed on each list state change.
 */
using aux;

public class HasSelectedClashIssueObserver : EventedPropertyGet<bool> {
    public void Awake() {
        Singleton<GUIMarkersList6>.Instance.OnStateChanged += (data) => { Refresh(); };
        Refresh();
    }

    private void Refresh() {
        var issue = Singleton<GUIMarkersList6>.Instance.selectedIssue;
        base.Value = issue != null && MarkersHelperShared.IsClash(issue.selectedData);
    }
}
