// Stand-in for Tekla.Structures.Solid (Tekla Open API): a solid as faces of loops of vertices.
using System.Collections;
using System.Collections.Generic;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Solid
{
    public class Loop
    {
        public readonly List<Point> Vertices = new List<Point>();
        public Loop(IEnumerable<Point> vertices) { Vertices.AddRange(vertices); }
        public VertexEnumerator GetVertexEnumerator() => new VertexEnumerator(Vertices);
    }

    public class Face
    {
        public readonly List<Loop> Loops = new List<Loop>();
        public Face(params Loop[] loops) { Loops.AddRange(loops); }
        public LoopEnumerator GetLoopEnumerator() => new LoopEnumerator(Loops);
    }

    public class Enumerator<T> : IEnumerator where T : class
    {
        readonly IList<T> items; int pos = -1;
        internal Enumerator(IList<T> items) { this.items = items; }
        public bool MoveNext() => ++pos < items.Count;
        public void Reset() => pos = -1;
        public T Current => pos >= 0 && pos < items.Count ? items[pos] : null;
        object IEnumerator.Current => Current;
    }
    public class VertexEnumerator : Enumerator<Point> { internal VertexEnumerator(IList<Point> i) : base(i) { } }
    public class LoopEnumerator : Enumerator<Loop> { internal LoopEnumerator(IList<Loop> i) : base(i) { } }
    public class FaceEnumerator : Enumerator<Face> { internal FaceEnumerator(IList<Face> i) : base(i) { } }

}

namespace Tekla.Structures.Model
{
    using Tekla.Structures.Solid;

    public class Solid
    {
        public enum SolidCreationTypeEnum { NORMAL, RAW, HIGH_ACCURACY, FITTED, PLANECUTTED }
        public readonly List<Face> Faces = new List<Face>();
        public Solid(params Face[] faces) { Faces.AddRange(faces); }
        public FaceEnumerator GetFaceEnumerator() => new FaceEnumerator(Faces);
        public bool IsValid() => Faces.Count > 0;

        /// <summary>A box solid between two corners (six quadrilateral faces).</summary>
        public static Solid Box(Point min, Point max)
        {
            Point P(double x, double y, double z) => new Point(x, y, z);
            double a = min.X, b = min.Y, c = min.Z, d = max.X, e = max.Y, f = max.Z;
            Face F(params Point[] p) => new Face(new Loop(p));
            return new Solid(
                F(P(a, b, c), P(d, b, c), P(d, e, c), P(a, e, c)), F(P(a, b, f), P(a, e, f), P(d, e, f), P(d, b, f)),
                F(P(a, b, c), P(a, b, f), P(d, b, f), P(d, b, c)), F(P(a, e, c), P(d, e, c), P(d, e, f), P(a, e, f)),
                F(P(a, b, c), P(a, e, c), P(a, e, f), P(a, b, f)), F(P(d, b, c), P(d, b, f), P(d, e, f), P(d, e, c)));
        }
    }
}
