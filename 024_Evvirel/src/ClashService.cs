/*
 * Wraps Navisworks clash tests, clash results and result groups in plain objects that copy their
 * names, status, assignment, comments, element data and geometry into fields, keeping both the
 * .NET API object and, where used, its COM counterpart. A ClashTest holds the lists of ClashIT and
 * ClashGroup objects made for it, and each ClashIT and ClashGroup copies that test's guid and
 * display name. ClashIT reads source file, element ID, category and discipline for each clashing
 * item, and on full initialization also the centre, an enlarged bounding box, creation time,
 * comments, the nearest grid intersection and the group name. ClashGroup collects clashes through
 * Add and grows a bounding box from them; CreateViewPoint and CreatePicture do nothing until that
 * box exists, and both aim a camera at the group through the COM state.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.Plugins;
using DorviLin;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;

namespace Evvirel
{
    /// <summary>
    /// A clash result group together with its member clashes, their items and the union of their
    /// bounding boxes, used to place a camera for the group.
    /// </summary>
    public class ClashGroup
    {
        public ClashResultGroup netResult;

        public int m_status = 0;
        public string m_guid = String.Empty;
        public string m_name;
        public string m_test_guid = String.Empty;
        public string m_testName;
        public string m_assigned = String.Empty;
        public string m_picture;
        public string m_thumb_picture;

        /// <summary>
        /// Counts calls to Add and so matches m_claches.Count; makeViewPoint uses it to choose
        /// between the single-clash and the multi-clash camera.
        /// </summary>
        private int n_clashes_in_group = 0;

        public Vector3D m_cam_axis;
        public Vector3D m_cam_pos;
        public double m_cam_angle;
        public double m_cam_HeightField;
        public int m_cam_projection;

        private List<ModelItem> m_pathes1 = null;
        private List<ModelItem> m_pathes2 = null;

        /// <summary>
        /// Midpoint of bb_min and bb_max, recomputed by each makeViewPoint call.
        /// </summary>
        private Vector3D m_center = Vector3D.Zero;
        public Vector3D bb_min;
        public Vector3D bb_max;

        public List<ClashComment> m_comments = null;
        public List<ClashIT> m_claches;

        /// <summary>
        /// The count and list append happen before the try block, so a clash stays in the group
        /// even if reading its items or bounds throws; that exception is swallowed and the box
        /// keeps whatever was already merged. Bounds are merged only when the clash has both
        /// corners, which ClashIT sets only on full initialization with a bounding box, so clashes
        /// built without them never create or grow the box.
        /// </summary>
        public void Add(ClashIT clash)
        {
            n_clashes_in_group++;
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

                if (clash.m_bound_min != null && clash.m_bound_max != null)
                {
                    // The first clash with bounds seeds both corners; later ones widen them per
                    // axis, e.g. minima (0,5,2) and (3,1,4) give (0,1,2).
                    if (bb_min == null)
                    {
                        bb_min = new Vector3D(clash.m_bound_min.X,
                                                                clash.m_bound_min.Y,
                                                                clash.m_bound_min.Z);
                    }
                    else
                    {
                        bb_min = new Vector3D(bb_min.X < clash.m_bound_min.X ? bb_min.X : clash.m_bound_min.X,
                                                                bb_min.Y < clash.m_bound_min.Y ? bb_min.Y : clash.m_bound_min.Y,
                                                                bb_min.Z < clash.m_bound_min.Z ? bb_min.Z : clash.m_bound_min.Z);
                    }

                    if (bb_max == null)
                    {
                        bb_max = new Vector3D(clash.m_bound_max.X,
                                                                clash.m_bound_max.Y,
                                                                clash.m_bound_max.Z);
                    }
                    else
                    {
                        bb_max = new Vector3D(bb_max.X > clash.m_bound_max.X ? bb_max.X : clash.m_bound_max.X,
                                                                bb_max.Y > clash.m_bound_max.Y ? bb_max.Y : clash.m_bound_max.Y,
                                                                bb_max.Z > clash.m_bound_max.Z ? bb_max.Z : clash.m_bound_max.Z);
                    }
                }
            }
            catch
            {
            }
        }





        /// <summary>
        /// Writes the camera position straight into vp and then points it at a target with +Z as
        /// up. For one clash the camera sits 3 units (scaled by _unitScale) above that clash's
        /// centre on every axis: with scale 1 and centre (10,20,5) it stands at (13,23,8) looking
        /// at (10,20,5). For more clashes it stands the same offset beyond the max corner of the
        /// box around all clash centres and looks at that box's centre.
        /// </summary>
        private void makeViewPoint(InwNvViewPoint vp)
        {
            InwOpState10 state_cur = ComApiBridge.State;
            m_center = (bb_min + bb_max) / 2;
            InwLPos3f pos3 = (InwLPos3f)state_cur.ObjectFactory(nwEObjectType.eObjectType_nwLPos3f);
            InwLVec3f up = (InwLVec3f)state_cur.ObjectFactory(nwEObjectType.eObjectType_nwLVec3f);
            up.data1 = 0.0;
            up.data2 = 0.0;
            up.data3 = 1.0;

            var groupCameraBB = CalculateGroupCameraPosition();

            // Indexing m_claches[0] relies on the callers' guard: the box is only set inside Add,
            // so at least one clash is present whenever this runs.
            if (n_clashes_in_group < 2)
            {
                vp.Camera.Position.data1 = m_claches[0].m_clash_center.X + 3.0 * _unitScale;
                vp.Camera.Position.data2 = m_claches[0].m_clash_center.Y + 3.0 * _unitScale;
                vp.Camera.Position.data3 = m_claches[0].m_clash_center.Z + 3.0 * _unitScale;

                pos3.data1 = m_claches[0].m_clash_center.X;
                pos3.data2 = m_claches[0].m_clash_center.Y;
                pos3.data3 = m_claches[0].m_clash_center.Z;
            }
            else
            {
                vp.Camera.Position.data1 = groupCameraBB.Max.X + 3.0 * _unitScale;
                vp.Camera.Position.data2 = groupCameraBB.Max.Y + 3.0 * _unitScale;
                vp.Camera.Position.data3 = groupCameraBB.Max.Z + 3.0 * _unitScale;

                pos3.data1 = groupCameraBB.Center.X;
                pos3.data2 = groupCameraBB.Center.Y;
                pos3.data3 = groupCameraBB.Center.Z;
            }

            vp.Camera.PointAt(pos3);
            vp.Camera.AlignUp(up);
        }

        /// <summary>
        /// Builds the box spanned by the clash centres rather than by their enlarged bounds, so the
        /// multi-clash camera frames where the clashes are. Returns null for an empty list, which
        /// the caller's guard prevents.
        /// </summary>
        private BoundingBox3D CalculateGroupCameraPosition()
        {
            BoundingBox3D bb = null;

            foreach (var clash in m_claches)
            {
                if (bb == null)
                {
                    bb = new BoundingBox3D(new Point3D(clash.m_clash_center.X, clash.m_clash_center.Y, m_center.Z), new Point3D(clash.m_clash_center.X, clash.m_clash_center.Y, m_center.Z));
                }
                var mnx = bb.Min.X < clash.m_clash_center.X ? bb.Min.X : clash.m_clash_center.X;
                var mny = bb.Min.Y < clash.m_clash_center.Y ? bb.Min.Y : clash.m_clash_center.Y;
                var mnz = bb.Min.Z < clash.m_clash_center.Z ? bb.Min.Z : clash.m_clash_center.Z;

                var mxx = bb.Max.X > clash.m_clash_center.X ? bb.Max.X : clash.m_clash_center.X;
                var mxy = bb.Max.Y > clash.m_clash_center.Y ? bb.Max.Y : clash.m_clash_center.Y;
                var mxz = bb.Max.Z > clash.m_clash_center.Z ? bb.Max.Z : clash.m_clash_center.Z;

                bb = new BoundingBox3D(new Point3D(mnx, mny, mnz), new Point3D(mxx, mxy, mxz));
            }

            return bb;
        }

        /// <summary>
        /// Copies identity, status, assignment and comments from the .NET group; the clash list
        /// starts empty and is filled only through Add.
        /// </summary>
        public ClashGroup(ClashTest test, ClashResultGroup group, double unitScale)
        {
            netResult = group;
            m_guid = group.Guid.ToString();
            m_test_guid = test.m_guid;
            // Status is stored as the integer value of the COM result status that ClashManager
            // maps the .NET status to.
            m_status = (int)ClashManager.ClashResultStatus2nwETestResultStatus(group.Status);
            m_name = group.DisplayName;
            m_testName = test.m_test.DisplayName;
            m_assigned = group.AssignedTo;
            m_pathes1 = new List<ModelItem>();
            m_pathes2 = new List<ModelItem>();

            m_comments = new List<ClashComment>();
            m_claches = new List<ClashIT>();

            foreach (var cm in group.Comments)
            {
                m_comments.Add(new ClashComment(cm));
            }

            _unitScale = unitScale;
        }

        /// <summary>
        /// Works on a copy of the current viewpoint, so the view on screen does not move, and keeps
        /// the resulting camera in the m_cam_ fields.
        /// </summary>
        public void CreateViewPoint()
        {
            if (bb_min == null || bb_max == null) return;
            InwNvViewPoint vp = (InwNvViewPoint)ComApiBridge.State.CurrentView.ViewPoint.Copy();
            makeViewPoint(vp);

            m_cam_axis = new Vector3D(vp.Camera.Rotation.GetAxis().data1, vp.Camera.Rotation.GetAxis().data2, vp.Camera.Rotation.GetAxis().data3);
            m_cam_pos = new Vector3D(vp.Camera.Position.data1, vp.Camera.Position.data2, vp.Camera.Position.data3);
            m_cam_angle = vp.Camera.Rotation.angle;
            m_cam_HeightField = vp.Camera.HeightField;
            // Projection is stored as 1 for orthographic and 0 otherwise, unlike
            // ClashIT.SetCamera, which stores the raw COM enum value.
            m_cam_projection = vp.Camera.Projection == nwEProjection.eProjection_ORTHOGRAPHIC ? 1 : 0;
        }

        /// <summary>
        /// Unlike CreateViewPoint, this changes the live viewpoint of the current view, so the
        /// exported images show the group's camera. One new guid names both files, so a picture and
        /// its thumbnail share a name in different folders; picture_path is joined by plain
        /// concatenation and so needs its trailing separator. A path is set to null and the failure
        /// logged when its file does not exist after export.
        /// </summary>
        public void CreatePicture(string picture_path, InwOaPropertyVec m_pic_options, InwOaPropertyVec m_tmb_options)
        {
            if (bb_min == null || bb_max == null) return;
            // Called with both item lists before the camera is moved and the images are exported.
            ClashView.Apply_CT_MaterialAttribute(m_pathes1, m_pathes2);

            InwOpState10 state_cur = ComApiBridge.State;
            InwNvViewPoint vp = (InwNvViewPoint)ComApiBridge.State.CurrentView.ViewPoint;
            makeViewPoint(vp);

            var guid = Guid.NewGuid().ToString();

            m_picture = picture_path + ClashManager.RemoveExtraSimbols(guid) + ".JPG";
            state_cur.DriveIOPlugin("lcodpimage", m_picture, m_pic_options);
            if (File.Exists(m_picture) == false)
            {
                m_picture = null;
                SLog.Write("Create picture group " + m_name + " error");
            }

            m_thumb_picture = picture_path + "thumbs\\" + ClashManager.RemoveExtraSimbols(guid) + ".JPG";
            state_cur.DriveIOPlugin("lcodpimage", m_thumb_picture, m_tmb_options);
            if (File.Exists(m_thumb_picture) == false)
            {
                m_thumb_picture = null;
                SLog.Write("Create thumb picture group " + m_name + " error");
            }
        }

        private double _unitScale;
    }

    /// <summary>
    /// One clash result with the data read from both of its items, plus its COM result for
    /// distance, assignment, comments, camera and grid lookup.
    /// </summary>
    public class ClashIT
    {
        public ClashResult netResult;
        public InwOclTestResult2 comResult;

        public int m_discipline1 = 0;
        public int m_discipline2 = 0;

        public string m_guid = String.Empty;
        public string m_test_guid = String.Empty;
        public string m_name = String.Empty;
        public string m_testName = String.Empty;
        public string m_group = String.Empty;
        public string m_assigned = String.Empty;
        public string m_clash_pic_path = String.Empty;
        public string m_thumb_pic_path = String.Empty;
        public string m_revitElementID1 = String.Empty;
        public string m_revitElementID2 = String.Empty;
        public string m_category1 = String.Empty;
        public string m_category2 = String.Empty;
        public string m_source_file1 = String.Empty;
        public string m_source_file2 = String.Empty;
        public string m_level = String.Empty;
        public string m_gridLine1 = String.Empty;
        public string m_gridLine2 = String.Empty;

        public List<ClashComment> m_comments = null;

        public int m_status = 0;

        public DateTime m_dateCreated;

        public double m_distance;

        public Vector3D m_cam_pos;
        public Vector3D m_cam_axis;
        public double m_cam_angle;
        public double m_cam_HeightField;
        public int m_cam_projection;

        public Vector3D m_clash_center;
        public Vector3D m_bound_min;
        public Vector3D m_bound_max;

        /// <summary>
        /// Stays true unless the constructor reaches its last line; any early return leaves it set.
        /// </summary>
        public bool m_conversion_failed = true;

        /// <summary>
        /// Copies the viewpoint's camera position, height field, projection and rotation axis and
        /// angle into the m_cam_ fields.
        /// </summary>
        public void SetCamera(InwNvViewPoint viewpoint)
        {
            m_cam_pos = new Vector3D(viewpoint.Camera.Position.data1, viewpoint.Camera.Position.data2, viewpoint.Camera.Position.data3);
            m_cam_HeightField = viewpoint.Camera.HeightField;
            m_cam_projection = (int)viewpoint.Camera.Projection;
            m_cam_axis = new Vector3D(viewpoint.Camera.Rotation.GetAxis().data1, viewpoint.Camera.Rotation.GetAxis().data2, viewpoint.Camera.Rotation.GetAxis().data3);
            m_cam_angle = viewpoint.Camera.Rotation.angle;
        }

        /// <summary>
        /// Writes through the ref parameters only when mi is not null, so for a missing item they
        /// keep their previous values. The category is looked up in a second property category when
        /// the first yields null, and the discipline is then derived from whichever category was
        /// found.
        /// </summary>
        private static void getClashInfo(ModelItem mi, ref string m_source_file, ref string m_revitElementID, ref string m_category1, ref int m_discipline1)
        {
            if (mi != null)
            {
                m_source_file = ClashUtils.GetRevitElementID(mi, "LcOaNode", "LcOaNodeSourceFile");

                var m_type = ClashUtils.GetModelType(Utils.getLinkModelItem(mi));

                m_revitElementID = ClashUtils.TryFindAT_ID(m_type, mi, true);

                m_category1 = ClashUtils.GetRevitElementID(mi, "LcRevitData", "LcRevitPropertyElementCategory");
                if (m_category1 == null) m_category1 = ClashUtils.GetRevitElementID(mi, "LcRevitData_Element", "LcRevitPropertyElementCategory");
                m_discipline1 = Disciplines.GetDicsipline(m_category1);
            }
        }

        /// <summary>
        /// Distance and assignment come only from the COM result, so with clResult null they stay
        /// at their defaults, and the constructor stops after the item data.
        /// </summary>
        public ClashIT(ClashTest test, ClashResult clash, InwOclTestResult2 clResult, bool b_full_init, bool box_height_as_level, float clash_box_scale)
        {
            netResult = clash;
            comResult = clResult;
            m_testName = test.m_test.DisplayName;
            m_guid = clash.Guid.ToString();
            m_test_guid = test.m_guid;
            m_conversion_failed = true;

            m_name = clash.DisplayName;

            m_status = (int)ClashManager.ClashResultStatus2nwETestResultStatus(clash.Status);


            if (clResult != null)
            {
                m_distance = clResult.distance;
                m_assigned = clResult.AssignedTo;
            }

            // path1
            getClashInfo(clash.Item1, ref m_source_file1, ref m_revitElementID1, ref m_category1, ref m_discipline1);

            // Item2 is checked here, while Item1 is passed as is because getClashInfo does its own
            // null check.
            if (clash.Item2 != null)
            {
                getClashInfo(clash.Item2, ref m_source_file2, ref m_revitElementID2, ref m_category2, ref m_discipline2);
            }

            if (clResult == null) return;
            // Without full initialization centre, bounds, date, comments, grid and group stay
            // unset, and ClashGroup.Add then skips this clash's bounds.
            if (b_full_init == false) return;



            if (clash.Center != null)
            {
                m_clash_center = new Vector3D(clash.Center.X,
                                                    clash.Center.Y,
                                                    clash.Center.Z);
            }

            if (clash.BoundingBox != null)
            {
                // The stored bounds are the enlarged box from ClashUtils, controlled by the
                // height-as-level flag and the scale, not the raw clash box.
                var bigBound = ClashUtils.MakeBoundingBigger(clash, box_height_as_level, clash_box_scale);

                m_bound_min = new Vector3D(bigBound.Min.X,
                                            bigBound.Min.Y,
                                            bigBound.Min.Z);
                m_bound_max = new Vector3D(bigBound.Max.X,
                                            bigBound.Max.Y,
                                            bigBound.Max.Z);

            }

            m_dateCreated = (DateTime)clResult.CreatedTime;



            m_comments = new List<ClashComment>();
            foreach (InwOpComment3 cm in clResult.Comments())
            {
                m_comments.Add(new ClashComment(cm));

                DateTime dt = (DateTime)cm.Date;
            }

            // Takes the first grid system that has a closest intersection to the COM clash centre
            // and stops there, so later systems are never consulted.
            foreach (GridSystem gs in Autodesk.Navisworks.Api.Application.MainDocument.Grids.Systems)
            {
                var gi = gs.ClosestIntersection(new Point3D(clResult.GetClashCenter().data1, clResult.GetClashCenter().data2, clResult.GetClashCenter().data3));
                if (gi != null)
                {
                    m_level = gi.Level.DisplayName;

                    m_gridLine1 = gi.Line1.DisplayName;
                    m_gridLine2 = gi.Line2.DisplayName;
                    break;
                }
            }

            // Keeps the text before the first newline of the group path, e.g. "Level 1
            // group\nClash 4" gives "Level 1 group"; with no newline, or one at index 0, m_group
            // stays empty.
            var pos = clResult.GroupPath.IndexOf('\n');
            if (pos > 0)
            {
                m_group = clResult.GroupPath.Substring(0, pos);
            }



            m_conversion_failed = false;

        }
    }


    /// <summary>
    /// Describes one clash test, holding both its .NET and COM forms and the lists of clashes and
    /// groups made for it.
    /// </summary>
    public class ClashTest
    {
        public string m_guid;
        public string m_testName;
        public string m_setA;
        public string m_setB;
        public int m_clashesCount;
        public double m_tolerance;
        public Autodesk.Navisworks.Api.Clash.ClashTest m_test;

        public InwOclClashTest m_clTest;
        public List<ClashIT> m_clashes;
        public List<ClashGroup> m_groups;

        public ClashTest(Autodesk.Navisworks.Api.Clash.ClashTest test, InwOclClashTest clTest)
        {
            m_guid = test.Guid.ToString();
            m_test = test;
            m_clTest = clTest;
            m_testName = clTest.name;
            // Splits a name of the form "A vs B" into its two sets: "Walls vs Ducts" gives pos 5,
            // m_setA "Walls" and m_setB "Ducts". When both sides match, as in "Walls vs Walls",
            // m_setB stays null, and a name starting with " vs " or lacking it leaves both sets
            // null.
            if (string.IsNullOrEmpty(m_testName) == false)
            {
                var pos = m_testName.IndexOf(" vs ");
                if (pos > 0)
                {
                    int l_pos = " vs ".Length;
                    string tA = m_testName.Substring(0, pos);
                    string tB = m_testName.Substring(pos + l_pos);
                    m_setA = tA;
                    if (!String.Equals(tA, tB))
                    {
                        m_setB = tB;
                    }
                }
            }
            // The count is taken from the COM results when the test is wrapped, while both lists
            // start empty.
            m_clashesCount = clTest.results().Count;
            m_clashes = new List<ClashIT>();
            m_groups = new List<ClashGroup>();
            m_tolerance = clTest.Tolerance;
        }
    }
}
