/*
 * Builds a "Home view" camera from the active document's current view, or from the drawing extents
 * when there is no view, and registers it as the home viewpoint of the given sheets. Any exception
 * is logged and swallowed, so no viewpoint is added if a step fails before the Add call.
 */
namespace Evvirel
{
    using System;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using vim;
    using Vector3d = Autodesk.AutoCAD.Geometry.Vector3d;

    internal class ViewPoints
    {
        public static void CreateViewPoint(VSHEETS sheets)
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                var cv = doc.Editor.GetCurrentView();

                double autocadToFeet = new AutodCadUnitInfo().Scale; // conver to feet

                var database = doc.Database;

                Vector3d pos, forward, up;

                if (cv != null)
                {
                    // The eye is placed at the target plus the view direction, which puts the
                    // camera on the viewer's side of the target.
                    var target = cv.Target.Add(cv.ViewDirection);
                    pos = new Vector3d(target.X, target.Y, target.Z);

                    // Forward is the unit vector from the eye back toward the target.
                    var negViewDir = cv.ViewDirection.Negate();
                    negViewDir = negViewDir.DivideBy(negViewDir.Length);
                    forward = negViewDir;

                    // Up is found by flattening forward to the XY plane, turning it a quarter turn
                    // and crossing it with forward. For forward (0,1,0) this gives (1,0,0) and
                    // then up (0,0,1). A straight-down view flattens to zero length, so +Y is used
                    // instead.
                    up = new Vector3d(forward.X, forward.Y, 0);
                    if (up.IsZeroLength())
                    {
                        up = new Vector3d(0, 1, 0);
                    }
                    else
                    {
                        up = up.DivideBy(up.Length);
                        up = new Vector3d(up.Y, -up.X, 0);
                        up = up.CrossProduct(negViewDir);
                    }

                    // For orthographic views, the eye position and up vector are recomputed from
                    // the view's centre point in its own plane, moved to the target and rotated by
                    // the negative twist.
                    if (!cv.PerspectiveEnabled)
                    {
                        var panDirection = cv.ViewDirection;
                        var point2D = cv.CenterPoint;
                        var target2 = cv.Target;
                        var viewTwist = cv.ViewTwist;

                        var worldToPlane = Matrix3d.PlaneToWorld(panDirection);
                        worldToPlane = worldToPlane.PreMultiplyBy(Matrix3d.Displacement(target2 - Point3d.Origin));
                        var planeToWorld = worldToPlane.PreMultiplyBy(Matrix3d.Rotation(-viewTwist, panDirection, target2));

                        // The height is set above the top of the extents by the height of the
                        // extents: for Z from 0 to 10 it is 20.
                        var pos2 = new Point3d(point2D.X, point2D.Y, 2 * database.Extmax.Z - database.Extmin.Z);
                        pos2 = planeToWorld * pos2;

                        pos = pos2.GetAsVector();
                        up = new Vector3d(0, 1, 0).TransformBy(planeToWorld);
                    }
                }
                else
                {
                    // With no current view, the camera sits at the (max X, min Y, max Z) corner of
                    // the extents and looks at their midpoint. For extents (0,0,0) to (10,10,10),
                    // pos is (10,0,10) and forward points toward (5,5,5).
                    var vmax = database.Extmax.GetAsVector();
                    var vmin = database.Extmin.GetAsVector();
                    var vmid = (vmax + vmin) / 2;

                    var xmaxymin = new Vector3d(vmax.X, vmin.Y, vmax.Z);
                    var d = (vmid - xmaxymin).GetNormal();
                    var distance = (xmaxymin - vmid).Length;
                    pos = vmid - d * distance;
                    forward = d;

                    up = new Vector3d(0, 1, 0);
                }

                var camera = new CameraTransform5();

                // Only the position is divided by the unit scale; forward and up are directions
                // and are passed through unscaled.
                camera.position = pos.FromNative() / autocadToFeet;
                camera.forward = forward.FromNativeToVector3();
                camera.up = up.FromNativeToVector3();

                camera.fov = 45.0f;
                var homeViewPoint = new SViewPoint5Import
                {
                    guid = @"Home view",
                    name = @"Home view"
                };
                homeViewPoint.camera = camera;
                homeViewPoint.sections = new System.Collections.Generic.List<SPlane5>();

                // The home guid is set to the same "Home view" string used as the viewpoint's
                // guid, which ties the two together.
                sheets.Viewpoints5.homeGuid = homeViewPoint.guid;
                sheets.Add(homeViewPoint);
            }
            catch (Exception ex)
            {
                amazon.lib.Log.WriteError("CreateViewPoint", ex);
            }
        }
    }
}
