/*
 * Caches whether the loaded project has a scene, keyed by the current revision number, so
 * IsExistScene runs again only after the revision changes. ClearCache sets the key to int.MinValue
 * to force a recompute, and Awake hooks it to the project and scene change events.
 */
using amazon.lib;
using UnityEngine;

public class IsExistCads {
    private int lastRevNumber;
    private bool lastValue;

    public IsExistCads() {
        ClearCache();
    }

    public void Awake() {
        LoadedProject.OnBeforeMainChangeEvent += ClearCache;
        ralveto.Project.OnViewerSceneChanged += ClearCache;
    }

    private void ClearCache() {
        lastRevNumber = int.MinValue;
        lastValue = default;
    }

    public bool GetValue() {
        var project = LoadedProject.Instance;
        if (project != null) {
            var rev_num = project.currentProjectRev.number;
            if (lastRevNumber != rev_num) {
                lastValue = project.IsExistScene();
                lastRevNumber = rev_num;
            }
            return lastValue;
        }
        return false;
    }
}
