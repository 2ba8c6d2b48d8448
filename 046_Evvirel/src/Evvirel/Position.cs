/*
 * Gives the default transform between Inventor's coordinate system and the exporter's, in two
 * forms: an Inventor matrix and a Transform_d.
 */
using Inventor;
using System;
using vim;

namespace Evvirel
{
    static class Position
    {
        public static Inventor.Matrix GetDefaultInventorCoordinateSystemInventor(ApplicationAddInSite appSite, InventorUnitAndCsInfo unitInfo)
        {
            Camera camera = (appSite.Application.ActiveView != null) ? appSite.Application.ActiveView.Camera : null;
            TransientGeometry transientGeometry = appSite.Application.TransientGeometry;

            Inventor.Matrix matrix = appSite.Application.TransientGeometry.CreateMatrix();
            Inventor.Vector vector = appSite.Application.TransientGeometry.CreateVector(1, 0, 0);
            Inventor.Point point = appSite.Application.TransientGeometry.CreatePoint(0, 0, 0);


            // With no active camera or with Z-up units, the result is a rotation of π/2 about the
            // X axis through the origin; otherwise it is the new, unchanged matrix.
            if (camera == null || unitInfo.InvCoordinateSystem == InventorCoordinateSystem.Z_Up)
            {
                matrix.SetToRotation(System.Math.PI / 2, vector, point);
            }

            return matrix;
        }

        public static Transform_d GetDefaultInventorCoordinateSystem(ApplicationAddInSite appSite, InventorUnitAndCsInfo unitInfo)
        {
            View view = appSite.Application.ActiveView;
            Camera camera = (view != null && view.Camera != null) ? appSite.Application.ActiveView.Camera : null;
            TransientGeometry transientGeometry = appSite.Application.TransientGeometry;

            // The same rule as above: X stays the same, Y takes the Z axis, and Z takes negative
            // Y. Otherwise the identity is returned.
            if (camera == null || unitInfo.InvCoordinateSystem == InventorCoordinateSystem.Z_Up)
            {
                return new Transform_d
                {
                    BasisX = new Vector3d { x = 1, y = 0, z = 0 },
                    BasisY = new Vector3d { x = 0, y = 0, z = 1 },
                    BasisZ = new Vector3d { x = 0, y = -1, z = 0 },
                };
            }
            else
            {
                return Transform_d.CreateIdentity();
            }
        }
    }
}
