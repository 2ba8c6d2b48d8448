/*
 * Compares Vector4 values component by component within delta, so x, y, z and w must all match.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ExportTests.Comparer
{
    public class Vector4EqualityComparer : IEqualityComparer<Vector4>
    {
        private readonly float delta;

        public Vector4EqualityComparer(float delta)
        {
            this.delta = delta;
        }

        public bool Equals(Vector4 a, Vector4 b)
        {
            return
                Mathf.Abs(a.x - b.x) <= delta
                && Mathf.Abs(a.y - b.y) <= delta
                && Mathf.Abs(a.z - b.z) <= delta
                && Mathf.Abs(a.w - b.w) <= delta;
        }

        public int GetHashCode(Vector4 obj)
        {
            // A constant hash keeps vectors that are equal within delta in the same bucket, since
            // nearby values could otherwise hash differently.
            return 0;
        }
    }
}
