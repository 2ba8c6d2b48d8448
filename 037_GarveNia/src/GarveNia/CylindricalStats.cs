namespace GarveNia
{
  // Counter class for tracking cylindrical geometry extraction
  public class CylindricalStats
  {
    /// <summary>
    /// Each counter records one reason a cylindrical candidate was skipped during extraction.
    /// </summary>
    public int SkippedHasTexture { get; set; }
    public int SkippedHasCurvedBound { get; set; }
    public int SkippedLargeRadius { get; set; }
    public int SkippedHasGaps { get; set; }
  }
}
