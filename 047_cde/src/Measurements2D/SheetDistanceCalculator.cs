/*
 * Abstract source of sheet lengths for edges and areas, each reporting success separately.
 */
using UnityEngine;
using markup.create;

namespace Measurements2D
{
    public abstract class SheetDistanceCalculator
    {
        public abstract bool TryCalculate(Edge[] edges, out float[] distances);
        public abstract bool TryGetArea(Vector2[] verts, out float area);
    }
}
