/*
 * Collects the clash results that belong to one clash group, and derives a shared camera and
 * pictures for them. Add accumulates each clash, its two model items and a union of the clashes'
 * bounding boxes. The constructor only copies group metadata and starts with empty lists.
 * CreateViewPoint and CreatePicture both return early until that union exists. Both place the
 * camera through makeViewPoint, which aims either at the single clash center or at the box
 * spanning all clash centers. CreateViewPoint works on a copy of the current viewpoint, while
 * CreatePicture moves the live view before exporting two images.
 */
using System;
using System.Collections.Generic;
using System.IO;



using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Autodesk.Navisworks.Api.Clash;
using NW_API = Autodesk.Navisworks.Api;
using Services.Common.Services;
using DorviLin = Services.Common.Services.Plugin;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace Evvirel
{
    public class ClashGroup
    {
        /// <summary>
        /// The group object from the clash API that this wrapper was built from.
        /// </summary>
        public ClashResultGroup netResult;
        public string m_guid = string.Empty;
        public string m_test_guid = string.Empty;

        /// <summary>
        /// Group status converted by ClashManager.ClashResultStatus2nwETestResultStatus and kept as
        /// its integer value.
        /// </summary>
        public int m_status;

        public string m_name;
        public string m_testName;
        /// <summary>
        /// Full path of the exported picture. CreatePicture sets it, and resets it to null when no
        /// file exists at that path after the export.
        /// </summary>
        public string m_picture;
        public string m_thumb_picture;



        public string m_assigned = string.Empty;

        /// <summary>
        /// Incremented by every Add call, including calls whose item or bounds merge throws.
        /// makeViewPoint uses it to choose between the single-clash camera and the multi-clash
        /// camera.
        /// </summary>
        int n_clashes_in_group;

        public NW_API.Vector3D m_cam_axis;
        public NW_API.Vector3D m_cam_pos;
        public double m_cam_angle;
        public double m_cam_HeightField;
        /// <summary>
        /// 1 for an orthogonal camera and 0 for any other projection, as set by CreateViewPoint.
        /// </summary>
        public int m_cam_projection;
        /// <summary>
        /// Midpoint of bb_min and bb_max, recomputed at the start of each makeViewPoint call.
        /// CalculateGroupCameraPosition reads its Z.
        /// </summary>
        NW_API.Vector3D m_center = NW_API.Vector3D.Zero;

        /// <summary>
        /// Model items taken from Item1 and Item2 of each added clash. CreatePicture passes both
        /// lists to ClashView.Apply_CT_MaterialAttribute.
        /// </summary>
        List<ModelItem> m_pathes1;
        List<ModelItem> m_pathes2;

        /// <summary>
        /// Corners of the union of the added clashes' bounding boxes. They stay null until an Add
        /// call sees a clash with both bounds set.
        /// </summary>
        public NW_API.Vector3D bb_min;
        public NW_API.Vector3D bb_max;

        public List<ClashComment> m_comments;
        public List<ClashIT> m_claches;

        /// <summary>
        /// Scale used to size the fixed 3-unit camera offset in makeViewPoint.
        /// </summary>
        private double _unitScale;

        /// <summary>
        /// Sets the camera position, target and up direction on vp. Example: one clash centered at
        /// (10, 20, 5) with _unitScale 1 puts the camera at (13, 23, 8), looking at (10, 20, 5).
        /// </summary>
        private void makeViewPoint(NW_API.Interop.ComApi.InwNvViewPoint vp)
        {
            NW_API.Interop.ComApi.InwOpState10 m_state = NW_API.ComApi.ComApiBridge.State;
            // This has to be set before CalculateGroupCameraPosition runs, because that method
            // seeds its box with this Z.
            m_center = (bb_min + bb_max) / 2;
            double radius = (bb_min - bb_max).Length / 2.0f;
            NW_API.Interop.ComApi.InwLPos3f look_at = (NW_API.Interop.ComApi.InwLPos3f)m_state.ObjectFactory(
                NW_API.Interop.ComApi.nwEObjectType.eObjectType_nwLPos3f, Type.Missing, Type.Missing);
            NW_API.Interop.ComApi.InwLVec3f up_dir = (NW_API.Interop.ComApi.InwLVec3f)m_state.ObjectFactory(
                NW_API.Interop.ComApi.nwEObjectType.eObjectType_nwLVec3f, Type.Missing, Type.Missing);

            // The up direction is world +Z.
            up_dir.data1 = 0;
            up_dir.data2 = 0;
            up_dir.data3 = 1;

            NW_API.BoundingBox3D camPos = CalculateGroupCameraPosition();

            // Callers only reach here with bb_min set, and Add puts a clash into m_claches before
            // it sets the bounds, so index 0 exists. With one clash, the camera looks at that
            // clash from a diagonal offset.
            if (n_clashes_in_group < 2)
            {
                vp.Camera.Position.data1 = m_claches[0].m_clash_center.X + 3f * _unitScale;
                vp.Camera.Position.data2 = m_claches[0].m_clash_center.Y + 3f * _unitScale;
                vp.Camera.Position.data3 = m_claches[0].m_clash_center.Z + 3f * _unitScale;

                look_at.data1 = m_claches[0].m_clash_center.X;
                look_at.data2 = m_claches[0].m_clash_center.Y;
                look_at.data3 = m_claches[0].m_clash_center.Z;
            }
            else
            {
                // With several clashes, the camera sits 3 * _unitScale past the max corner of the
                // clash-center box on each axis, looking at the box center.
                vp.Camera.Position.data1 = camPos.Max.X + 3f * _unitScale;
                vp.Camera.Position.data2 = camPos.Max.Y + 3f * _unitScale;
                vp.Camera.Position.data3 = camPos.Max.Z + 3f * _unitScale;

                look_at.data1 = camPos.Center.X;
                look_at.data2 = camPos.Center.Y;
                look_at.data3 = camPos.Center.Z;
            }

            vp.Camera.PointAt(look_at);
            vp.Camera.AlignUp(up_dir);
        }

        /// <summary>
        /// Returns the axis-aligned box around all clash centers, or null when m_claches is empty.
        /// The box is seeded with the first center's X and Y but with m_center.Z, so the Z range
        /// always includes the group box midpoint. Example: centers at Z 2 and 4 with m_center.Z 10
        /// give a Z range from 2 to 10.
        /// </summary>
        private NW_API.BoundingBox3D CalculateGroupCameraPosition()
        {
            NW_API.BoundingBox3D resultboundingBox = null;

            foreach (var item in m_claches)
            {
                if (resultboundingBox == null)
                {
                    resultboundingBox = new NW_API.BoundingBox3D(
                        new Point3D(item.m_clash_center.X, item.m_clash_center.Y, m_center.Z), 
                        new Point3D(item.m_clash_center.X, item.m_clash_center.Y, m_center.Z));
                }

                // Component-wise min and max. The first item also passes through here, which
                // widens the seed box to include its own Z.
                double minX = resultboundingBox.Min.X < item.m_clash_center.X ? resultboundingBox.Min.X : item.m_clash_center.X;
                double minY = resultboundingBox.Min.Y < item.m_clash_center.Y ? resultboundingBox.Min.Y : item.m_clash_center.Y;
                double minZ = resultboundingBox.Min.Z < item.m_clash_center.Z ? resultboundingBox.Min.Z : item.m_clash_center.Z;

                double maxX = resultboundingBox.Max.X > item.m_clash_center.X ? resultboundingBox.Max.X : item.m_clash_center.X;
                double maxY = resultboundingBox.Max.Y > item.m_clash_center.Y ? resultboundingBox.Max.Y : item.m_clash_center.Y;
                double maxZ = resultboundingBox.Max.Z > item.m_clash_center.Z ? resultboundingBox.Max.Z : item.m_clash_center.Z;

                resultboundingBox = new NW_API.BoundingBox3D(new Point3D(minX, minY, minZ), new Point3D(maxX, maxY, maxZ));
            }

            return resultboundingBox;
        }

        /// <summary>
        /// Computes the group camera on a copy of the current viewpoint, so the visible view stays
        /// unchanged. It then stores the position, rotation axis and angle, height field and
        /// projection in the m_cam_ fields.
        /// </summary>
        public void CreateViewPoint()
        {
            if (bb_min == null || bb_max == null)
                return;

            NW_API.Interop.ComApi.InwNvViewPoint vp = (NW_API.Interop.ComApi.InwNvViewPoint)ComApiBridge.State.CurrentView.ViewPoint.Copy(); // create viewpoint

            makeViewPoint(vp);

            m_cam_axis = new NW_API.Vector3D(vp.Camera.Rotation.GetAxis().data1,
                vp.Camera.Rotation.GetAxis().data2,
                vp.Camera.Rotation.GetAxis().data3);

            m_cam_pos = new NW_API.Vector3D(vp.Camera.Position.data1,
                vp.Camera.Position.data2,
                vp.Camera.Position.data3);

            m_cam_angle = vp.Camera.Rotation.angle;
            m_cam_HeightField = vp.Camera.HeightField;
            // Stored as 1 for orthogonal and 0 otherwise, whereas ClashIT.SetCamera stores the raw
            // enum value.
            m_cam_projection = (vp.Camera.Projection == NW_API.Interop.ComApi.nwEProjection.eProjection_ORTHOGONAL) ?
                1 : 0;
        }

        /// <summary>
        /// Highlights the group's items, moves the current view to the group camera, and exports a
        /// full picture and a thumbnail with the given option sets. Both files share one GUID-based
        /// name, with the thumbnail placed in a "thumbs" subfolder, so picture_path has to end with
        /// a path separator.
        /// </summary>
        public void CreatePicture(string picture_path,
            NW_API.Interop.ComApi.InwOaPropertyVec m_pic_options, NW_API.Interop.ComApi.InwOaPropertyVec m_tmb_options)
        {
            if (bb_min == null || bb_max == null)
                return;
			
			ClashView.Apply_CT_MaterialAttribute(m_pathes1, m_pathes2);

            NW_API.Interop.ComApi.InwOpState10 m_state = NW_API.ComApi.ComApiBridge.State;

            // This is not a copy: makeViewPoint below changes the live view, which the image
            // export then renders.
            NW_API.Interop.ComApi.InwNvViewPoint vp = ComApiBridge.State.CurrentView.ViewPoint;

            makeViewPoint(vp);

            // save viewpoint to file
            String guid = Guid.NewGuid().ToString();
            m_picture = picture_path + ClashManager.RemoveExtraSimbols(guid) + ".JPG";
            m_state.DriveIOPlugin("lcodpimage", m_picture, m_pic_options);
            // Success is judged only by whether the file exists afterwards. On failure the path is
            // cleared and the error logged, and the thumbnail export still runs.
            if (!File.Exists(m_picture))
            {
                m_picture = null;
                DorviLin.SLog.Write("Create picture group " + m_name + " error");
            }
            m_thumb_picture = picture_path + "thumbs\\" + ClashManager.RemoveExtraSimbols(guid) + ".JPG";
            m_state.DriveIOPlugin("lcodpimage", m_thumb_picture, m_tmb_options);
            if (!File.Exists(m_thumb_picture))
            {
                m_thumb_picture = null;
                DorviLin.SLog.Write("Create thumb picture group " + m_name + " error");
            }
        }

        /// <summary>
        /// The count and m_claches are updated before the try block, so a clash stays counted even
        /// if reading its items or bounds throws. The empty catch discards such exceptions, and
        /// that clash's remaining items or bounds are then left out.
        /// </summary>
        public void Add(ClashIT clash)
        {
            n_clashes_in_group += 1;
            m_claches.Add(clash);

            try
            {
                if (clash.netResult.Item1 != null)
                {
                    m_pathes1.Add(clash.netResult.Item1);
                }
                if (clash.netResult.Item2 != null)
                {
                    m_pathes2.Add(clash.netResult.Item2);
                }

                // Clashes without both bounds are skipped. Example of the merge: bb_min (0, 0, 0)
                // with a clash min of (-1, 2, 0) gives bb_min (-1, 0, 0).
                if (clash.m_bound_min != null && clash.m_bound_max != null)
                {
                    if (bb_min == null)
                        bb_min = new NW_API.Vector3D(clash.m_bound_min.X,
                            clash.m_bound_min.Y, clash.m_bound_min.Z);
                    else
                        bb_min = new NW_API.Vector3D(
                                (bb_min.X < clash.m_bound_min.X) ? bb_min.X : clash.m_bound_min.X,
                                (bb_min.Y < clash.m_bound_min.Y) ? bb_min.Y : clash.m_bound_min.Y,
                                (bb_min.Z < clash.m_bound_min.Z) ? bb_min.Z : clash.m_bound_min.Z
                            );
                    if (bb_max == null)
                        bb_max = new NW_API.Vector3D(clash.m_bound_max.X,
                            clash.m_bound_max.Y, clash.m_bound_max.Z);
                    else
                        bb_max = new NW_API.Vector3D(
                            (bb_max.X > clash.m_bound_max.X) ? bb_max.X : clash.m_bound_max.X,
                            (bb_max.Y > clash.m_bound_max.Y) ? bb_max.Y : clash.m_bound_max.Y, 
                            (bb_max.Z > clash.m_bound_max.Z) ? bb_max.Z : clash.m_bound_max.Z
                            );
                }
            }
            catch {}
        }

        /// <summary>
        /// Copies identity, status, name, test name and assignee from the group, and converts its
        /// comments. The group starts with no clashes; members are added afterwards through Add.
        /// </summary>
        public ClashGroup(ClashTest test, ClashResultGroup group, double unitScale)
        {
            netResult = group;
            m_guid = group.Guid.ToString();
            m_test_guid = test.m_guid;
            m_status = (int)ClashManager.ClashResultStatus2nwETestResultStatus(group.Status);
            m_name = group.DisplayName;
            m_testName = test.m_test.DisplayName;
            m_assigned = group.AssignedTo.DisplayName;

            m_pathes1 = new List<ModelItem>();
            m_pathes2 = new List<ModelItem>();

            m_comments = new List<ClashComment>();
            m_claches = new List<ClashIT>();

            foreach (Comment cm in group.Comments)
            {
                m_comments.Add(new ClashComment(cm));
            }

            _unitScale = unitScale;
        }
    }
}
