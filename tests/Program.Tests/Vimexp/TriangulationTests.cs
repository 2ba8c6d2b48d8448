using System;
using System.Linq;
using Poly2Tri;
using Xunit;

namespace Program.Tests.Vimexp
{
    public class TriangulationTests
    {
        static double Area(DelaunayTriangle t)
        {
            var p = t.Points;
            return Math.Abs((p[1].X - p[0].X) * (p[2].Y - p[0].Y) - (p[1].Y - p[0].Y) * (p[2].X - p[0].X)) / 2;
        }

        [Fact]
        public void SquareFaceWithSquareHoleIsTriangulatedAroundTheHole()
        {
            // A 10x10 face with a 4x4 hole in the middle, as the exporters' MeshExport passes it.
            var polygon = new Polygon(new[] { new PolygonPoint(0, 0), new PolygonPoint(10, 0), new PolygonPoint(10, 10), new PolygonPoint(0, 10) });
            polygon.AddHole(new Polygon(new[] { new PolygonPoint(3, 3), new PolygonPoint(7, 3), new PolygonPoint(7, 7), new PolygonPoint(3, 7) }));

            P2T.Triangulate(polygon);

            Assert.Equal(8, polygon.Triangles.Count); // 8 corners + 2 bridge repeats -> n-2 triangles
            Assert.Equal(100 - 16, polygon.Triangles.Sum(Area), 6);
            // No triangle covers the hole's centre.
            foreach (var t in polygon.Triangles)
            {
                var c = new { X = t.Points.Average(p => p.X), Y = t.Points.Average(p => p.Y) };
                Assert.False(c.X > 3 && c.X < 7 && c.Y > 3 && c.Y < 7);
            }
        }

        [Fact]
        public void PolygonSetTriangulatesEveryPolygon()
        {
            var a = new Polygon(new[] { new PolygonPoint(0, 0), new PolygonPoint(2, 0), new PolygonPoint(2, 2), new PolygonPoint(1, 1), new PolygonPoint(0, 2) });
            var b = new Polygon(new[] { new PolygonPoint(5, 0), new PolygonPoint(5, 3), new PolygonPoint(8, 0) }); // clockwise input
            var set = new PolygonSet(a);
            set.Add(b);

            P2T.Triangulate(set);

            Assert.Equal(3, a.Triangles.Count);
            Assert.Equal(3.0, a.Triangles.Sum(Area), 6);
            Assert.Single(b.Triangles);
        }
    }
}
