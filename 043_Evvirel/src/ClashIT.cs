/*
 * Captures one clash result from both the .NET clash API and its COM counterpart into plain
 * fields. The constructor always records identity, status, and each item's file, element ID,
 * category and discipline. Only when it has a COM result and b_full_init is set does it go on to
 * read the center, enlarged bounds, creation date, comments, grid location and group name, and
 * only then does it clear m_conversion_failed. SetCamera is separate and copies a viewpoint's
 * camera into the m_cam_ fields.
 */
using System;
using System.Collections.Generic;

using Microsoft.Win32;

using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Clash;
using NW_API = Autodesk.Navisworks.Api;
using Services.Common.Services;
using DorviLin = Services.Common.Services.Plugin;

namespace Evvirel
{
  public class ClashIT
  {
    public ClashResult netResult;
    public InwOclTestResult2 comResult;

    public string m_guid = string.Empty;
    public string m_test_guid = string.Empty;
    public string m_name = string.Empty;
    public string m_testName = string.Empty;

    public int m_discipline1;
    public int m_discipline2;
    public string m_group = string.Empty;
    public string m_assigned = string.Empty;

    public string m_clash_pic_path = string.Empty;
    public string m_thumb_pic_path = string.Empty;
    public string m_revitElementID1 = string.Empty;
    public string m_revitElementID2 = string.Empty;
    public string m_category1 = string.Empty;
    public string m_category2 = string.Empty;
    public string m_source_file1 = string.Empty;
    public string m_source_file2 = string.Empty;

    public string m_level = string.Empty;
    public string m_gridLine1 = string.Empty;
    public string m_gridLine2 = string.Empty;

    public List<ClashComment> m_comments;
    public int m_status;
    public DateTime m_dateCreated;
    public double m_distance;

    public Vector3D m_cam_pos;
    public Vector3D m_cam_axis;
    public double m_cam_angle;
    public double m_cam_HeightField;
    public int m_cam_projection;

    /// <summary>
    /// Set only on full init. ClashGroup uses this center for its camera and the two bounds for its
    /// union box.
    /// </summary>
    public Vector3D m_clash_center;
    public Vector3D m_bound_min;
    public Vector3D m_bound_max;

    /// <summary>
    /// True unless the constructor ran to its end, which needs a COM result and full init.
    /// </summary>
    public bool m_conversion_failed;

    /// <summary>
    /// Copies the camera position, height field, projection, and rotation axis and angle from
    /// viewpoint. The projection is stored as its raw enum value.
    /// </summary>
    public void SetCamera(InwNvViewPoint viewpoint)
    {
      this.m_cam_pos = new NW_API.Vector3D(viewpoint.Camera.Position.data1,
        viewpoint.Camera.Position.data2,
        viewpoint.Camera.Position.data3);

      this.m_cam_HeightField = viewpoint.Camera.HeightField;

      this.m_cam_projection = (int) viewpoint.Camera.Projection;

      this.m_cam_axis = new NW_API.Vector3D(viewpoint.Camera.Rotation.GetAxis().data1,
        viewpoint.Camera.Rotation.GetAxis().data2, viewpoint.Camera.Rotation.GetAxis().data3);

      this.m_cam_angle = viewpoint.Camera.Rotation.angle;
    }

    /// <summary>
    /// Fills the ref values for one clash item; a null item leaves them as passed, which for the
    /// constructor's fields means empty strings and 0. The category is read from "LcRevitData"
    /// first, and from "LcRevitData_Element" when that yields null. The discipline is then derived
    /// from whichever category was found.
    /// </summary>
    static void getClashInfo(ModelItem mi, ref string m_source_file, ref string m_revitElementID, ref string m_category1, ref int m_discipline1)
    {
      if (mi != null)
      {
        m_source_file = ClashUtils.GetRevitElementID(mi, "LcOaNode", "LcOaNodeSourceFile");

        // The scene type is read from the item returned by Utils.getLinkModelItem, and is passed
        // to TryFindAT_ID for the element ID lookup.
        SceneType m_type = ClashUtils.GetModelType(Utils.getLinkModelItem(mi));

        m_revitElementID = ClashUtils.TryFindAT_ID(m_type, mi, true);

        m_category1 = ClashUtils.GetRevitElementID(mi, "LcRevitData", "LcRevitPropertyElementCategory");
        if (m_category1 == null)
          m_category1 = ClashUtils.GetRevitElementID(mi, "LcRevitData_Element", "LcRevitPropertyElementCategory");

        m_discipline1 = Disciplines.GetDicsipline(m_category1);
      }
    }

    public ClashIT(ClashTest test, ClashResult clash, InwOclTestResult2 clResult, 
      bool b_full_init, bool box_height_as_level, float clash_box_scale)
    {
      netResult = clash;
      comResult = clResult;
      m_testName = test.m_test.DisplayName;
      m_guid = clash.Guid.ToString();
      m_test_guid = test.m_guid;

      // Starts as failed and is cleared only at the last step, so an early return or an exception
      // leaves it true.
      m_conversion_failed = true;

      m_name = clash.DisplayName;
      m_status = (int)ClashManager.ClashResultStatus2nwETestResultStatus(clash.Status);

      if (clResult != null)
      {
        m_distance = clResult.distance;
        m_assigned = clResult.AssignedTo;
      }

      getClashInfo(clash.Item1, ref m_source_file1, ref m_revitElementID1, ref m_category1, ref m_discipline1);
      getClashInfo(clash.Item2, ref m_source_file2, ref m_revitElementID2, ref m_category2, ref m_discipline2);
      
      // This early return leaves m_comments null and the center and bounds unset.
      if (clResult == null || !b_full_init)
      {
        return;
      }
      
      if (clash.Center != null)
        m_clash_center = new NW_API.Vector3D(clash.Center.X, clash.Center.Y, clash.Center.Z);

      if (clash.BoundingBox != null)
      {
        // The bounds come from ClashUtils.MakeBoundingBigger, using the height-as-level flag and
        // the scale, rather than directly from clash.BoundingBox.
        var vec = ClashUtils.MakeBoundingBigger(clash, box_height_as_level, clash_box_scale);
        m_bound_min = new NW_API.Vector3D(vec.Min.X, vec.Min.Y, vec.Min.Z);
        m_bound_max = new NW_API.Vector3D(vec.Max.X, vec.Max.Y, vec.Max.Z);
      }

      m_dateCreated = clResult.CreatedTime;

      m_comments = new List<ClashComment>();

      foreach (InwOpComment3 cm in clResult.Comments())
      {
        m_comments.Add(new ClashComment(cm));
        DateTime date = cm.Date; // Date of current comment property
      }


      // The first grid system that returns an intersection near the COM clash center supplies the
      // level and the two grid lines. Later systems are not consulted.
      foreach (GridSystem lvl in Autodesk.Navisworks.Api.Application.MainDocument.Grids.Systems)
      {
        GridIntersection ret = lvl.ClosestIntersection(new Point3D(
             clResult.GetClashCenter().data1,
             clResult.GetClashCenter().data2,
             clResult.GetClashCenter().data3
        ));

        if (ret != null)
        {
          m_level = ret.Level.DisplayName;
          m_gridLine1 = ret.Line1.DisplayName;
          m_gridLine2 = ret.Line2.DisplayName;
          break;
        }
      }

      // Keeps the text before the first newline, so "Group A\nTest" gives "Group A". With no
      // newline, or with one at index 0, m_group stays empty.
      int ind = clResult.GroupPath.IndexOf('\n');
      if (ind > 0)
      {
        m_group = clResult.GroupPath.Substring(0, ind);
      }
        

      m_conversion_failed = false;
    }
  }
}
