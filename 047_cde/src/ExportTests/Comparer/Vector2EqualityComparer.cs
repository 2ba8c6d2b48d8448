/*
 * Treats two Vector2 values as equal when x and y each differ by at most delta, rather than by
 * their Euclidean distance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ExportTests.Comparer {
public class Vector2EqualityComparer : IEqualityComparer<Vector2> {
    readonly float delta;

    public Vector2EqualityComparer(float delta) {
        this.delta = delta;
    }

    public bool Equals(Vector2 a, Vector2 b) {
        return
            Mathf.Abs(a.x - b.x) <= delta
            && Mathf.Abs(a.y - b.y) <= delta;
    }

    public int GetHashCode(Vector2 obj) {
        return 0;
    }
}
}
