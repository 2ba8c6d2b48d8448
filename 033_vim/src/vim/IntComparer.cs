/*
 * Compares int keys by value through one shared instance, using each value as its own hash code.
 */
using System.Collections.Generic;

namespace vim {
  public class IntComparer : IEqualityComparer<int>  {
    static IntComparer instance = new IntComparer();
    public static IntComparer Instance { get { return instance; } }
    public bool Equals(int x, int y) {
      return x == y;
    }

    public int GetHashCode(int obj) {
      return obj;
    }
  }
}
