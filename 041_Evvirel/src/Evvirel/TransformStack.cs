/*
 * Keeps one static stack of matrices for the whole process and composes them on demand. Pushing A
 * then B makes CalculateActualTransform return A * B, and an empty stack gives identity.
 * PopTransform on an empty stack does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Evvirel
{
    using vim;
    internal class TransformStack
    {
        private static Stack<Matrix3d> m_transforms = new Stack<Matrix3d>();

        public static void Clear() => m_transforms.Clear();

        public static void PushTransform(Matrix3d m) => m_transforms.Push(m);

        public static void PopTransform()
        {
            if (m_transforms.Count > 0)
                m_transforms.Pop();
        }

        public static void PushPositionIdentity() => m_transforms.Push(Matrix3d.Identity);

        public static Matrix3d CalculateActualTransform()
        {
            var transform = Matrix3d.Identity;
            // A Stack enumerates newest first, so Reverse is needed to multiply from the oldest
            // matrix to the newest.
            foreach (var matrix in m_transforms.Reverse())
                transform = transform * matrix;
            return transform;
        }

    }
}
