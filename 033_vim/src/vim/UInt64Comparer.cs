/*
 * Compares ulong keys by value through one shared instance, hashing each key by casting it to int.
 */
using System.Collections.Generic;

namespace vim {
  public class UInt64Comparer : IEqualityComparer<ulong> {
    static UInt64Comparer instance = new UInt64Comparer();
    public static UInt64Comparer Instance { get { return instance; } }
    public bool Equals(ulong x, ulong y) {
      return x == y;
    }

    public int GetHashCode( ulong obj) {
      // The cast keeps only the low 32 bits, so 1 and 4294967297 share hash 1; Equals still tells
      // them apart.
      return (int)obj;
    }

  }
}
