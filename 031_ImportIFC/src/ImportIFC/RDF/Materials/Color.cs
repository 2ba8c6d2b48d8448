/*
 * Holds one color as four float channels, which Material fills in the range 0 to 1.
 */
namespace ImportIFC.RDF.Materials;

public class Color
{
    public float R { get; set; }
    public float G { get; set; }
    public float B { get; set; }
    public float A { get; set; }
}
