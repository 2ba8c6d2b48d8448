/*
 * Splits imported presets into conflicts with existing project data and presets that can be
 * imported as they are.
 */
using System.Collections.Generic;
using UnityEngine;
using vim;

public abstract class PresetConflictFinder : ScriptableObject {
    public abstract List<StampPresetConflict> GetConflicts(
            List<MarkerPreset> presets, out List<MarkerPreset> nonConflictedPreset);
}
