/*
 * Defines input that holds points, is prepared with a context, collects DelaunayTriangle results
 * and reports its TriangulationMode.
 */
using System.Collections.Generic;

namespace Poly2Tri
{
    public interface Triangulatable
    {
        void Prepare(TriangulationContext tcx);
    
        IList<TriangulationPoint> Points { get; }
        IList<DelaunayTriangle> Triangles { get; }
        void AddTriangle(DelaunayTriangle t);
        void AddTriangles(IEnumerable<DelaunayTriangle> list);
        void ClearTriangles();

        TriangulationMode TriangulationMode { get; }
    }
}
