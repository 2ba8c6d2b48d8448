/*
 * Enumerates three orientation values, CW, CCW and Collinear, numbered 0 to 2.
 */
namespace Poly2Tri
{
    public enum Orientation
    {
        CW,
        CCW,
        Collinear
    }
}
