/*
 * Persists the recent-stamps list as GUID strings in the loaded project's preferences and restores
 * it. LoadRecent walks the saved list from last to first and drops GUIDs that no longer match a
 * stamp. It passes the remaining stamps to AddToRecent, which raises OnRecentChanged once if
 * recentStamps reported any addition.
 */
using System.Collections.Generic;

public partial class Stamps : IStampExistsChecker {
    private const string recentStampTemplatesSaveKey = "RecentStampTemplatesSaveKey";

    public void SaveRecent() {
        var proj = LoadedProject.Instance;
        // Without a loaded project the save is skipped silently, whereas LoadRecent logs an error
        // in the same case.
        if (proj != null) {
            var list = this.recentStamps.GetGuids();
            proj.SetPrefsListStrings(recentStampTemplatesSaveKey, list);
        }
    }

    public void LoadRecent() {
        var proj = LoadedProject.Instance;
        if (proj != null) {
            var list = proj.GetPrefsListStrings(recentStampTemplatesSaveKey);
            // A missing saved list leaves the recent stamps unchanged.
            if (list != null) {
                var loaded = new List<StampType>();
                // Stamps are re-added in reverse of their saved order.
                for (int i = list.Count - 1; i >= 0; i--) {
                    var stamp = GetStampByGuid(list[i]);
                    if (stamp != null) {
                        loaded.Add(stamp);
                    }
                }
                AddToRecent(loaded);
                return;
            }
        } else {
            UnityEngine.Debug.LogError("could not LoadRecent, proj = null");
        }
    }

    public void AddToRecent(StampType stamp) {
        AddToRecent(new List<StampType>{stamp});
    }

    public void AddToRecent(List<StampType> stamps) {
        bool sthChanged = false;
        foreach (var stamp in stamps) {
            sthChanged |= recentStamps.AddStamp(stamp);
        }
        if (sthChanged) {
            OnRecentChanged?.Invoke();
        }
    }
}
