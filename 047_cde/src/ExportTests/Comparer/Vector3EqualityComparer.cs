/*
 * Compares Vector3 values axis by axis within delta, so (0,0,0) and (0.1,0.1,0.1) match at delta
 * 0.1 although they are about 0.17 apart.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ExportTests.Comparer {
public class Vector3EqualityComparer : IEqualityComparer<Vector3> {
    readonly float delta;

    public Vector3EqualityComparer(float delta) {
        this.delta = delta;
    }

    public bool Equals(Vector3 a, Vector3 b) {
        return
            Mathf.Abs(a.x - b.x) <= delta
            && Mathf.Abs(a.y - b.y) <= delta
            && Mathf.Abs(a.z - b.z) <= delta;
    }

    public int GetHashCode(Vector3 obj) {
        return 0;
    }
}
}
