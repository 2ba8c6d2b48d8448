/// <summary>
/// Plain holder of five settings values, with no logic or validation.
/// </summary>
public class Switchback3dSettings
{
    public float BoxSide { get; set; }
    public bool UseNeighboringLevelsHeight { get; set; }
    public bool IncludeAllSelectedObjectsForIssues { get; set; }
    public float MarginAroundSelection { get; set; }
    public int SelectionLimit { get; set; }
}
