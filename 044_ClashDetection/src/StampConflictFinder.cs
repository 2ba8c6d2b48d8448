/*
 * Finds incoming stamp presets whose abbreviation exactly equals, case-sensitively, the
 * abbreviation of an existing stamp. Each match is paired with that stamp's preset data. Only
 * Node-role presets are checked, so category presets end up in neither the conflicts nor the out
 * list.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;
using vim;
using System.Linq;
using Object = UnityEngine.Object;

[CreateAssetMenu(menuName = "Stamps/Scriptable Objects/StampPresetsConflictFinder")]
public sealed class StampConflictFinder : PresetConflictFinder {

    public override List<StampPresetConflict> GetConflicts
            (List<MarkerPreset> presets, out List<MarkerPreset> nonConflictedPreset) {
        var stamps = aux.LSingleton<Stamps>.Instance.GetStamps();
        nonConflictedPreset = new List<MarkerPreset>();
        var conflicts = new List<StampPresetConflict>();
        foreach (var stampPreset in presets.Where(x => x.Role == MarkerPreset.NodeRole.Node)) {
            var alreadyExistStamp = stamps.Find(x => string.Equals(stampPreset.stamp_abbr, x.ABR));
            if (alreadyExistStamp != null) {
                var conflict = new StampPresetConflict(alreadyExistStamp.vimStampData, stampPreset);
                conflicts.Add(conflict);
            } else {
                nonConflictedPreset.Add(stampPreset);
            }
        }
        return conflicts;
    }
}
