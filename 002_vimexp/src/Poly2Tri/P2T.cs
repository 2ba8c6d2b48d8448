/*
 * Triangulates polygon sets, single polygons, constrained point sets and point sets. Each input is
 * prepared in a DTSweepContext, and the context is then handed to DTSweep. The overloads without
 * an algorithm argument pass the static _defaultAlgorithm. The context overload chooses the run by
 * the context's own Algorithm value.
 */
namespace Poly2Tri
{
    public static class P2T
    {
        private static TriangulationAlgorithm _defaultAlgorithm;

        public static void Triangulate(PolygonSet ps)
        {
            TriangulationContext tcx = CreateContext(_defaultAlgorithm);
            // One context serves every polygon in the set; Clear after each run resets it before
            // the next PrepareTriangulation.
            foreach (Polygon p in ps.Polygons)
            {
                tcx.PrepareTriangulation(p);
                Triangulate(tcx);
                tcx.Clear();
            }
        }

        public static void Triangulate(Polygon p)
        {
            Triangulate(_defaultAlgorithm, p);
        }

        public static void Triangulate(ConstrainedPointSet cps)
        {
            Triangulate(_defaultAlgorithm, cps);
        }

        public static void Triangulate(PointSet ps)
        {
            Triangulate(_defaultAlgorithm, ps);
        }


        public static TriangulationContext CreateContext(TriangulationAlgorithm algorithm)
        {
            // The algorithm argument is not read; each call returns a fresh DTSweepContext.
            return new DTSweepContext();
        }

        public static void Triangulate(TriangulationAlgorithm algorithm, Triangulatable t)
        {
            TriangulationContext tcx = CreateContext(algorithm);
            tcx.PrepareTriangulation(t);
            Triangulate(tcx);
        }

        public static void Triangulate(TriangulationContext tcx)
        {
            // Every Algorithm value reaches DTSweep, and the cast needs the context to be a
            // DTSweepContext.
            switch (tcx.Algorithm)
            {
                case TriangulationAlgorithm.DTSweep:
                //falls through
                default:
                    DTSweep.Triangulate((DTSweepContext)tcx);
                    break;
            }
        }

        public static void Warmup()
        {
        }
    }
}
