/*
 * A line segment between two points, with helpers for interpolation, midpoint and squared length.
 */
using UnityEngine;

namespace markup.create
{
    public struct Edge
    {
        public Vector2 p1;
        public Vector2 p2;
        public Edge(Vector2 a, Vector2 b)
        {
            p1 = a;
            p2 = b;
        }

        /// <summary>
        /// Linear interpolation: k of 0 gives p1, 1 gives p2 and 0.5 gives the midpoint; values
        /// outside 0 to 1 extrapolate along the line.
        /// </summary>
        public Vector2 GetPointOnEdge(float k)
        {
            return p1 * (1 - k) + p2 * k;
        }

        public Vector2 GetMiddle()
        {
            return (p2 + p1) / 2;
        }

        public float getSqrLength()
        {
            return (p2 - p1).sqrMagnitude;
        }
    }
}
