/*
 * Finds incoming category presets whose title exactly equals, case-sensitively, the name of a
 * category already in the project. Each match is paired with the existing category's preset data
 * as a conflict. Unmatched categories go to the out list, and presets with other roles appear in
 * neither list.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;
using vim;
using System.Linq;
using Object = UnityEngine.Object;

[CreateAssetMenu(menuName = "Scriptable Objects/Stamps/CategoryConflictFinder")]
public sealed class CategoryConflictFinder : PresetConflictFinder {

    public override List<StampPresetConflict> GetConflicts(List<MarkerPreset> presetsList, out List<MarkerPreset> nonConflictedPreset) {
        var existsCategories = aux.LSingleton<Stamps>.Instance.GetCategories();
        nonConflictedPreset = new List<MarkerPreset>();
        var conflicts = new List<StampPresetConflict>();
        foreach (var preset in presetsList.Where(x => x.Role == MarkerPreset.NodeRole.Category)) {
            var alreadyExistCategory = existsCategories.Find(x => string.Equals(x.nameStr, preset.title));
            if (alreadyExistCategory != null) {
                conflicts.Add(new StampPresetConflict(alreadyExistCategory.TryGetVimData(), preset));
            } else {
                nonConflictedPreset.Add(preset);
            }

        }
        return conflicts;
    }
}
