/*
 * Builds a single home viewpoint whose camera frames the scene's bounding box. It then installs a
 * new VSHEETS exporter that holds this viewpoint on the project.
 */
using System;
using vim;
using vimexp;

namespace MellaLor
{
  class ViewPoint
  {
    /// <summary>
    /// unitScale is passed to the camera helper together with scene.bbox, so the bounding box must
    /// already be complete when this is called.
    /// </summary>
    public static void CreateViewPoint(Project prj, Scene scene, string docId, UInt64 sceneId, double unitScale)
    {
      var plansSaver = new VSHEETS(prj);

      var vp = new SViewPoint5Import()
      {
        guid = "home view point",
        name = "current view",
      };
      ((SViewPoint5)vp).camera = Utils.CameraTransformFromSceneBox(scene.bbox, unitScale);
      vp.owningSourceId = docId;

      // Carries the scene's binding data onto the viewpoint.
      vp.SetBindingData(scene.BindData);
      // The home guid is set to this viewpoint's guid, which makes it the home view.
      plansSaver.Viewpoints5.homeGuid = vp.guid;

      plansSaver.Add(vp);
      // This replaces any plans exporter the project already held.
      prj.planesExp = plansSaver;
    }
  }
}
