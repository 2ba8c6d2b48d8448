/*
 * Enumerates three triangulation modes: Unconstrained, Constrained and Polygon, numbered 0 to 2.
 */
namespace Poly2Tri
{
    public enum TriangulationMode
    {
        Unconstrained,
        Constrained,
        Polygon
    }
}
