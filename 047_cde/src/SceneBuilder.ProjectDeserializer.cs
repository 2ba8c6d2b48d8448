/*
 * Compares two Fragment.Buf instances field by field and lazily yields one readable message per
 * mismatch, each giving the value from side 1 and side 2. The buffer-level method checks topology
 * and then hands each array to a generic helper with a comparer suited to its element type. Both
 * methods stop early through CheckNullReferences, which turns a null on one or both sides into at
 * most one message. Nothing is compared until the caller enumerates the result.
 */
using System;
using System.Collections.Generic;
using static ralveto.Utils;
using System.Linq;
using vim;
using ExportTests.Comparer;

public sealed partial class SceneBuilder
{
    public partial class ProjectDeserializer : IDisposable
    {
        /// <summary>
        /// Shared comparers for float vectors and matrices, each built with a tolerance argument of
        /// 0.0001f; how that tolerance is applied is decided inside the comparer types.
        /// </summary>
        private static readonly Vector2EqualityComparer vector2EqualityComparer = new Vector2EqualityComparer(0.0001f);
        private static readonly Vector3EqualityComparer vector3EqualityComparer = new Vector3EqualityComparer(0.0001f);
        private static readonly Vector4EqualityComparer vector4EqualityComparer = new Vector4EqualityComparer(0.0001f);
        private static readonly Matrix4x4EqualityComparer matrixEqualityComparer = new Matrix4x4EqualityComparer(0.0001f);
        /// <summary>
        /// Color32 values are compared with a comparer that takes no tolerance argument.
        /// </summary>
        private static readonly Color32EqualityComparer color32EqualityComparer = new Color32EqualityComparer();

        /// <summary>
        /// Reports topology first, then vertices, normals, tangents, uvs1, uvs2, colors and surface
        /// in that fixed order; surface indices use default int equality, so they must match
        /// exactly.
        /// </summary>
        private static IEnumerable<string> GetDifferences(Fragment.Buf b1, Fragment.Buf b2, string prefix)
        {
            // If either buffer is null its fields cannot be read: two nulls yield nothing, one
            // null yields a single message.
            if (CheckNullReferences(b1, b2, prefix, out var crmResult))
            {
                if (crmResult is not null)
                    yield return crmResult;

                yield break;
            }

            if (b1.topology != b2.topology)
            {
                yield return $"1. {prefix}.topology == {b1.topology}; " +
                             $"2. {prefix}.topology == {b2.topology}";
            }

            foreach (var difference in GetDifferences(b1.vertices, b2.vertices, vector3EqualityComparer, prefix, "vertices"))
                yield return difference;
            foreach (var difference in GetDifferences(b1.normals, b2.normals, vector3EqualityComparer, prefix, "normals"))
                yield return difference;
            foreach (var difference in GetDifferences(b1.tangents, b2.tangents, vector4EqualityComparer, prefix, "tangents"))
                yield return difference;
            foreach (var difference in GetDifferences(b1.uvs1, b2.uvs1, vector2EqualityComparer, prefix, "uvs1"))
                yield return difference;
            foreach (var difference in GetDifferences(b1.uvs2, b2.uvs2, vector2EqualityComparer, prefix, "uvs2"))
                yield return difference;
            foreach (var difference in GetDifferences(b1.colors, b2.colors, color32EqualityComparer, prefix, "colors"))
                yield return difference;
            foreach (var difference in GetDifferences(b1.surface, b2.surface, EqualityComparer<int>.Default, prefix, "surface"))
                yield return difference;
        }
        
        /// <summary>
        /// Reports either one null message, one count message, or one message per differing index;
        /// prefix and postfix join as "prefix.postfix" in every message.
        /// </summary>
        private static IEnumerable<string> GetDifferences<T>(IReadOnlyList<T> a1, IReadOnlyList<T> a2, IEqualityComparer<T> ec, string prefix, string postfix)
        {
            if (CheckNullReferences(a1, a2, prefix + "." + postfix, out var crmResult))
            {
                if (crmResult is not null)
                    yield return crmResult;

                yield break;
            }

            // A count mismatch ends the comparison so indices are never read past the shorter
            // list; counts 3 and 4 for vertices yield only "1. p.vertices count == 3; 2.
            // p.vertices count == 4".
            if (a1.Count != a2.Count)
            {
                yield return $"1. {prefix}.{postfix} count == {a1.Count}; " +
                             $"2. {prefix}.{postfix} count == {a2.Count}";

                yield break;
            }

            var elementsCount = a1.Count;
            for (var i = 0; i < elementsCount; i++)
            {
                // Matching elements are skipped, so only differing indices appear, each printed
                // with the elements' ToString.
                if (ec.Equals(a1[i], a2[i])) continue;

                yield return $"1. {prefix}.{postfix}[{i}] == {a1[i].ToString()}; " +
                             $"2. {prefix}.{postfix}[{i}] == {a2[i].ToString()}";
            }
        }

        /// <summary>
        /// Returns true when the caller must stop comparing: result is null when both are null, and
        /// names the null side when only one is.
        /// </summary>
        private static bool CheckNullReferences(object o1, object o2, string prefix, out string result)
        {
            if (o1 is null && o2 is null)
            {
                result = null;
                return true;
            }
                    
            if (o1 is null)
            {
                result = "1. " + prefix + " == null\n" +
                         "2. " + prefix + " != null";
                return true;
            }
            
            if (o2 is null)
            {
                result = "1. " + prefix + " != null\n" +
                         "2. " + prefix + " == null";
                return true;
            }

            result = null;
            return false;
        }
    }
}
