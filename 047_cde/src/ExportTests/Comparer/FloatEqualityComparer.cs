/*
 * Treats two floats as equal when they differ by at most delta; hashing returns a constant so that
 * near values never hash apart.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ExportTests.Comparer {
public class FloatEqualityComparer : IEqualityComparer<float> {
    readonly float delta;

    public FloatEqualityComparer(float delta) {
        this.delta = delta;
    }

    public bool Equals(float x, float y) {
        return Mathf.Abs(x - y) <= delta;
    }

    public int GetHashCode(float obj) {
        return 0;
    }
}
}
