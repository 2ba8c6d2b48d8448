using System;
using System.Collections.Generic;
using System.IO;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using vim;
using vimexp;

namespace Evvirel
{
    /// <summary>
    /// The model views as viewpoints: cameras and clip planes of Tekla views in the service's axes
    /// ((x, y, z) of Tekla is (-x, z, -y) here, lengths divided by the unit scale), the inverse of
    /// EvvirelPluginExport.OnShowMarker.
    /// </summary>
    internal static class ViewPoints
    {
        static double Scale => new TeklaUnitInfo().Scale;

        /// <summary>Names of the model views, for the service's view list.</summary>
        public static List<string> GetViewListOfViewPoints()
        {
            var list = new List<string>();
            var views = ViewHandler.GetAllViews();
            while (views.MoveNext())
                if (!string.IsNullOrEmpty(views.Current.Name))
                    list.Add(views.Current.Name);
            return list;
        }

        /// <summary>The view of that name, else the first visible view.</summary>
        public static View GetView(string name)
        {
            var views = ViewHandler.GetAllViews();
            while (views.MoveNext())
                if (views.Current.Name == name)
                    return views.Current;
            return GetOpened_3DView();
        }

        /// <summary>The first visible view, else null.</summary>
        public static View GetOpened_3DView()
        {
            var views = ViewHandler.GetVisibleViews();
            return views.MoveNext() ? views.Current : null;
        }

        /// <summary>Shows the named view, so objects are read as that view represents them.</summary>
        public static void SetRepresentation(string name)
        {
            var views = ViewHandler.GetAllViews();
            while (views.MoveNext())
                if (views.Current.Name == name)
                    ViewHandler.ShowView(views.Current);
        }

        public static CameraTransform5 toCamera(View view)
        {
            var camera = new ViewCamera { View = view };
            camera.Select();
            double unit = Scale;
            var d = camera.DirectionVector.GetNormal();
            var u = camera.UpVector.GetNormal();
            return new CameraTransform5
            {
                position = new Vector3d { x = -camera.Location.X / unit, y = camera.Location.Z / unit, z = -camera.Location.Y / unit },
                forward = new Vector3 { x = (float)-d.X, y = (float)d.Z, z = (float)-d.Y },
                up = new Vector3 { x = (float)-u.X, y = (float)u.Z, z = (float)-u.Y },
                type = view.ViewProjection == View.ViewProjectionType.ORTHOGONAL_PROJECTION ? CameraTransform5.CameraType.Orthogonal : CameraTransform5.CameraType.Perspective,
                fov = 45f,
                viewToWorldScale = (float)camera.ZoomFactor,
            };
        }

        /// <summary>The view's clip planes as section planes (normal and distance from the origin).</summary>
        public static List<SPlane5> ExportSections(View view)
        {
            var result = new List<SPlane5>();
            double unit = Scale;
            foreach (ClipPlane plane in view.GetClipPlanes())
            {
                var n = plane.UpVector.GetNormal();
                double dist = new Vector(plane.Location).Dot(n) / unit;
                result.Add(new SPlane5 { normal = new Vector3 { x = (float)n.X, y = (float)-n.Z, z = (float)n.Y }, dist = (float)dist });
            }
            return result;
        }

        /// <summary>
        /// The sheets exporter with the viewpoints: the current view (the home view) or, with
        /// allViews, every model view.
        /// </summary>
        public static VSHEETS ExportViewPoints(string viewName, ulong sceneId, vimexp.Project project, bool allViews, View current)
        {
            var vsheets = new VSHEETS(project);
            var views = new List<View>();
            if (allViews)
            {
                var all = ViewHandler.GetAllViews();
                while (all.MoveNext()) views.Add(all.Current);
            }
            else if (current != null)
                views.Add(current);
            string modelName = Path.GetFileNameWithoutExtension(new Model().GetInfo().ModelName);
            foreach (var view in views)
            {
                var vp = new SViewPoint5Import
                {
                    name = view.Name,
                    guid = view.Name,
                    camera = toCamera(view),
                    path = new List<string>(),
                    owningSourceId = modelName,
                    sections = ExportSections(view),
                };
                vp.SetBindingData(Export.GetScene().BindData);
                vsheets.Add(vp);
                if (view == current)
                    vsheets.Viewpoints5.homeGuid = vp.guid;
            }
            return vsheets;
        }
    }
}
