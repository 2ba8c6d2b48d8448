// Written from its callers (UIHelperShared, UnityHelpersShared, the clash extents, the map grid, the selection inspector's scroll).
using System;
using System.Collections.Generic;

/// <summary>
/// Mathf's helpers for doubles.
/// </summary>
public static class Mathd
{
    public static double Abs(double value) => Math.Abs(value);

    public static double Min(double a, double b) => Math.Min(a, b);

    public static double Max(double a, double b) => Math.Max(a, b);

    public static int FloorToInt(double value) => (int)Math.Floor(value);
}

namespace aux
{
    public static partial class TypeHelperShared
    {
        /// <summary> Unity vectors as the core's (vim) vectors: camera transforms, scene boxes, clash extents. </summary>
        public static vim.Vector3 ToVimVector3(this UnityEngine.Vector3 v) => v.ToMrkrV3();

        public static vim.Vector3d ToVimVector3d(this UnityEngine.Vector3 v) => new vim.Vector3d(v.x, v.y, v.z);
    }

    public static class ReadOnlyListExtensions
    {
        /// <summary>
        /// The index of the first item equal to item, -1 if there is none (List.IndexOf for read-only lists).
        /// </summary>
        public static int IndexOf<T>(this IReadOnlyList<T> list, T item)
        {
            var comparer = EqualityComparer<T>.Default;
            for (var i = 0; i < list.Count; i++)
            {
                if (comparer.Equals(list[i], item))
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
