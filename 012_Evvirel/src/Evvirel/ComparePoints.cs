/*
 * Treats two Tekla points as equal when Point.AreEqual says so; the constant hash sends every
 * lookup through that check.
 */
using System.Collections.Generic;
using Tekla.Structures.Geometry3d;

namespace Evvirel
{
    class ComparePoints : IEqualityComparer<Point>
    {
        public bool Equals(Point p1, Point p2)
        {
            if (Point.AreEqual(p1, p2))
                return true;
            return false;
        }

        public int GetHashCode(Point p)
        {
            return 0;
        }
    }
}
