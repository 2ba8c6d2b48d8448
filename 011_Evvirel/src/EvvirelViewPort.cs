/*
 * Describes a fixed, view-independent viewport to geometry that queries its view. Every eye, model
 * and world transform is identity and the perspective mappings return points unchanged, so
 * view-dependent geometry comes out in world coordinates. The camera sits at the origin looking
 * toward (1,1,1) with Z up, there is one pixel per unit, and clipping is off. No member holds
 * state.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices.Core;
namespace Evvirel
{
    public class EvvirelViewPort : Autodesk.AutoCAD.GraphicsInterface.Viewport
    {
        public override Matrix3d EyeToModelTransform
        {
            get
            {
                return Matrix3d.Identity;
            }
        }
        public override Matrix3d EyeToWorldTransform
        {
            get
            {
                return Matrix3d.Identity;
            }
        }
        public override Matrix3d WorldToEyeTransform
        {
            get
            {
                return Matrix3d.Identity;
            }
        }
        public override Matrix3d ModelToEyeTransform
        {
            get
            {
                return Matrix3d.Identity;
            }
        }
        public override FrontAndBackClipping FrontAndBackClipping
        {
            get
            {
                // Both front and back clipping flags are false, so the 1000 and -1000 distances
                // are not applied.
                var retVal = new FrontAndBackClipping(false, false, 1000, -1000);
                return retVal;
            }
        }

        public override Point2d GetNumPixelsInUnitSquare(Point3d givenWorldPoint)
        {
            // One pixel per drawing unit in X and Y, for any point.
            return new Autodesk.AutoCAD.Geometry.Point2d(1, 1);
        }

        public override bool IsPerspective
        {
            get
            {
                // Reported as perspective even though DoPerspective and DoInversePerspective below
                // are identity mappings.
                return true;
            }
        }

        public override int AcadWindowId
        {
            get
            {
                return 0;
            }
        }

        public override Point3d CameraLocation
        {
            get
            {
                // The default Point3d is the origin, so the camera looks from the origin along
                // (1,1,1) toward the target.
                return new Point3d();
            }
        }

        public override Point3d CameraTarget
        {
            get
            {
                return new Point3d(1, 1, 1);
            }
        }

        public override Vector3d CameraUpVector
        {
            get
            {
                return new Vector3d(0, 0, 1);
            }
        }

        public override IntPtr ViewportId
        {
            get
            {
                return IntPtr.Zero;
            }
        }

        public override double LinetypeGenerationCriteria
        {
            get
            {
                // Both linetype values are a fixed factor of 1.
                return 1f;
            }
        }

        public override double LinetypeScaleMultiplier
        {
            get
            {
                return 1f;
            }
        }

        public override Extents2d DeviceContextViewportCorners
        {
            get
            {
                return new Autodesk.AutoCAD.DatabaseServices.Extents2d();
            }
        }

        public override Point3d DoPerspective(Point3d value)
        {
            return value;
        }

        public override Point3d DoInversePerspective(Point3d value)
        {
            return value;
        }

        public override Vector3d ViewDirection
        {
            get
            {
                // The value comes from the base Viewport implementation.
                return base.ViewDirection;
            }
        }

    }
}
