/*
 * Decides whether an incoming list of section planes differs from the scene's current clipping
 * state, returning true when there is something new to apply. It reads the clipping flags, box
 * planes and single clipping plane from SceneBuilder.Instance and never changes them.
 * Clipping-cube mode expects exactly six planes, and each one must match a box plane facing
 * roughly the same way. Single-section mode expects exactly one plane. Planes are compared by
 * normal and distance, with a 0.1 tolerance.
 */
using System.Collections.Generic;
using vim;
using static ralveto.Project;
using UnityEngine;
using Plane = UnityEngine.Plane;
using Vector3 = UnityEngine.Vector3;

namespace documents
{
    internal static class TestSection
    {
        /// <summary>
        /// A null list counts as zero planes; any mismatch in count, direction, normal or distance
        /// returns true.
        /// </summary>
        public static bool Test(List<SPlane5> vimPlanes)
        {
            bool isSomethingNew = false;

            int count = vimPlanes != null ? vimPlanes.Count : 0;
            // Clipping counts as on only when both Clipping and IsSectionClipping are set.
            var clipping = SceneBuilder.Instance.Clipping && SceneBuilder.Instance.IsSectionClipping;
            var isClippingCube = SceneBuilder.Instance.IsClippingCube;
            // On/off mismatch: clipping on with no planes, or planes supplied while clipping is
            // off; e.g. clipping off with 2 planes gives true.
            isSomethingNew |= clipping && count == 0;
            isSomethingNew |= !clipping && count > 0;

            if (!isSomethingNew && clipping)
            {
                if (isClippingCube)
                {
                    // Any count other than six in cube mode is treated as new, without comparing
                    // planes.
                    if (count != 6)
                    {
                        isSomethingNew = true;
                    }
                    else
                    {
                        var clippingBoxPlanes = SceneBuilder.Instance.clippingBoxPlanes;
                        for (int i = 0; i < 6; i++)
                        {
                            // Set when the previous plane found no box plane facing its way; for
                            // the last plane the flag is returned after the loop instead.
                            if (isSomethingNew)
                            {
                                return true;
                            }
                            bool existed = false;
                            var vimPlane = vimPlanes[i];
                            for (int j = 0; j < 6; j++)
                            {
                                Plane plane = clippingBoxPlanes[j];
                                // The incoming normal is negated first, so both normals use the
                                // scene's orientation; a dot above 0.97 means about 14 degrees
                                // apart or less.
                                if (Vector3.Dot(-vimPlane.normal.toUnity2(), plane.normal) > 0.97f)
                                {
                                    existed = true;
                                    // Matched by direction but off in normal or distance, so the
                                    // planes differ at once.
                                    if (!IsTheSame(vimPlane, plane))
                                    {
                                        return true;
                                    }
                                }
                            }
                            if (!existed)
                            {
                                isSomethingNew = true;
                            }
                        }
                    }

                }
                else
                {
                    // Section mode needs exactly one plane.
                    if (count != 1)
                    {
                        isSomethingNew = true;
                    }
                    else
                    {
                        isSomethingNew |= !IsTheSame(vimPlanes[0], SceneBuilder.Instance.ClippingPlane);
                    }

                }
            }
            return isSomethingNew;
        }
        /// <summary>
        /// Flips the incoming plane into the scene's sign convention by negating both its normal
        /// and distance, then compares each component.
        /// </summary>
        static bool IsTheSame(SPlane5 vimPlane, Plane plane)
        {
            bool isTheSame = true;
            var vecNormal = -vimPlane.normal.toUnity2();
            // Example: dist 2.5 with normal (0,0,1) matches a Plane with normal (0,0,-1) and
            // distance -2.5.
            float floatDistance = (float)-vimPlane.dist;
            isTheSame &= Approximately(plane.normal.x, vecNormal.x);
            isTheSame &= Approximately(plane.normal.y, vecNormal.y);
            isTheSame &= Approximately(plane.normal.z, vecNormal.z);
            isTheSame &= Approximately(plane.distance, floatDistance);
            return isTheSame;
        }
        static bool Approximately(float a, float b)
        {
            // One absolute tolerance for both normal components and distance: 0.95 against 1.0
            // matches, but 1.0 against 1.2 does not.
            return Mathf.Abs(a - b) < 0.1;
        }
    }
}
