/*
 * Caches whether the loaded project allows 3D import, and recomputes it only when the current
 * revision number changes. Awake hooks the project and scene change events that reset the cache;
 * since the class is not a MonoBehaviour, Awake has to be called explicitly.
 */
using amazon.lib;
using UnityEngine;

public class IsEnableImport3d {
    private int lastRevNumber;
    private bool lastValue;

    public IsEnableImport3d() {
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
        if (project != null && project.IsEnableCreate3d()) {
            var rev_num = project.currentProjectRev.number;
            if (lastRevNumber != rev_num) {
                lastValue = project.IsEnableImport3d();
                lastRevNumber = rev_num;
            }
            return lastValue;
        }
        return false;
    }
}
