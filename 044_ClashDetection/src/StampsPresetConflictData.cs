/*
 * Plain holder of the texts and flags for a preset import conflict prompt, including the
 * apply-to-all choice and its visibility.
 */
using vim;

public sealed class StampsPresetConflictData
{
    public string ConflictTitle { get; set; }
    public string SecondConflictText { get; set; }
    public string SkipText { get; set; }
    public string ImportText { get; set; }
    public string ApplyToAllText { get; set; }
    
    public string ConflictText { get; set; }
    public bool ApplyToAllSelected { get; set; }
    public bool ShowApplyToAllToggle { get; set; }
}
