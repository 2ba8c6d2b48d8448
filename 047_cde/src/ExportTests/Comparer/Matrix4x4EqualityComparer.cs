/*
 * Compares 4x4 matrices element by element, using one float tolerance for all of them, so that
 * small rounding differences still count as equal.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ExportTests.Comparer {
    public class
        Matrix4x4EqualityComparer : IEqualityComparer<Matrix4x4> {
        readonly FloatEqualityComparer _floatEqualityComparer;

        public Matrix4x4EqualityComparer(float delta) {
            _floatEqualityComparer = new FloatEqualityComparer(delta);
        }

        public bool Equals(Matrix4x4 x, Matrix4x4 y) {
            // Stops at the first of the 16 entries outside delta; for example, with delta 0.001,
            // 1.0 against 1.002 fails.
            for (var row = 0; row < 4; row++)
                for (var column = 0; column < 4; column++)
                    if (!_floatEqualityComparer.Equals(x[row, column], y[row, column]))
                        return false;
            return true;
        }

        public int GetHashCode(Matrix4x4 obj) {
            return 0;
        }
    }
    }
