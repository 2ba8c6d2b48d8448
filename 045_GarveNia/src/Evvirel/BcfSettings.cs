/*
 * Holds two BCF options: a size multiplier for the section box and a switch for using the BCF
 * camera position.
 */
namespace Evvirel;

public class BcfSettings
{
    public double BcfSectionBoxSizeMultiplicator { get; set; }
    public bool UseCameraPositionFromBcfEnabled { get; set; }
}
