/*
 * Compares Color32 values channel by channel and hashes them by packing r, g, b and a into the
 * four bytes of one int.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ExportTests.Comparer {
    public class
        Color32EqualityComparer : IEqualityComparer<Color32> {
        public bool Equals(Color32 a, Color32 b) {
            return a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        }

        public int GetHashCode(Color32 obj) {
            return obj.r | (obj.g << 8) | (obj.b << 16) | (obj.a << 24);
        }
    }
    }
