/*
 * Holds an existing preset and the preset that conflicts with it; both are set only in the
 * constructor.
 */
using vim;

public sealed class StampPresetConflict
{
    public MarkerPreset ExistPreset { get; private set; }
    public MarkerPreset ConflictedPreset { get; private set; }

    public StampPresetConflict(MarkerPreset existPreset, MarkerPreset conflictedPreset)
    {
        this.ExistPreset = existPreset;
        this.ConflictedPreset = conflictedPreset;
    }
}
