/*
 * Turns every Rhino view into a viewpoint record on a VSHEETS plans exporter that writes PDF
 * sheets. Each view's active viewport is converted to a camera in a Y-up frame. The viewport
 * matching the caller's name becomes the home view and sets the static display mode that
 * RhinoScene reads when it chooses materials.
 */
using amazon.lib;
using Rhino;
using Rhino.Display;
using System;
using System.Collections.Generic;
using vim;
using vimexp;
using SViewPoints = vim.SViewPoints;

using Floats = System.Collections.Generic.List<float>;
using Index = System.Int32;

namespace Evvirel
{
    public class VSHEETS : ralveto.PlansExporter
    {
        public SViewPoints viewpoints;
        public SSheets sheets;
        public string m_tempPath;
        public string thumbDir;
        public VSHEETS(Project prj) : base(prj)
        {
            PrepareSheetsFolders();
        }

        public override string SheetCategoryName { get { return "Sheet"; } }
        /// <summary>
        /// The setter ignores assignments, so the extension is always .pdf.
        /// </summary>
        public override string SheetExt { get { return ".pdf"; } protected set { } }
    }


    /// <summary>
    /// class for making viewponts conversion
    /// </summary>
    public class ViewPoints
    {
        /// <summary>
        /// Keeps its previous value, or null, when no viewport matches the requested view name.
        /// </summary>
        static public Rhino.Display.DisplayModeDescription m_display_mode;

        /// <summary>
        /// export all views
        /// </summary>
        static public VSHEETS Export(VSHEETS vsheets, ProgressBar pb, string viewName, double scale)
        {
            foreach (var v in RhinoDoc.ActiveDoc.Views)
            {
                vsheets = ExportViewPort(vsheets, v.ActiveViewport, viewName, scale);
            }

            return vsheets;
        }

        public static List<string> GetViewListOfPoints()
        {
            List<string> viewsList = new List<string>();
            foreach (var v in RhinoDoc.ActiveDoc.Views)
            {
                // Names come from each view's active viewport in view order, and duplicates are
                // kept.
                viewsList.Add(v.ActiveViewport.Name);
            }
            return viewsList;
        }

        /// <summary>
        /// export single viewport
        /// </summary>
        static VSHEETS ExportViewPort(VSHEETS vsheets, RhinoViewport vport, string viewName, double scale)
        {
            SViewPoint5Import vs = new SViewPoint5Import()
            {
                guid = vport.Id.ToString(),
                name = vport.Name,
                camera = toCamera(vport, scale)
            };
            vs.sections = new List<SPlane5>();

            if (vport.Name == viewName)
            {
                m_display_mode = vport.DisplayMode;
                Log.Write("View mode is : {0}", m_display_mode.EnglishName);
                vsheets.Viewpoints5.homeGuid = vs.guid;
            }

            vs.SetBindingData(Evvirel.Export.GetScene().BindData);

            vsheets.Add(vs);

            return vsheets;
        }

        static CameraTransform5 toCamera(RhinoViewport vport, double scale)
        {
            Vector3d vector3d;

            // Maps Rhino's Z-up axes to a Y-up frame as (-X, Z, -Y) divided by scale; for example,
            // a camera at (2, 3, 5) with scale 1 becomes (-2, 5, -3). A zero scale gives infinite
            // coordinates.
            vector3d = new Vector3d() { x = -vport.CameraLocation.X / scale, y = vport.CameraLocation.Z / scale, z = -vport.CameraLocation.Y / scale }; //in meters

            // Forward is CameraZ under the position mapping with its sign flipped, and up is
            // CameraY under the same mapping as the position; the field of view is fixed at 45
            // whatever the viewport lens.
            Vector3 forward = new Vector3() { x = (float)vport.CameraZ.X, y = -(float)vport.CameraZ.Z, z = (float)vport.CameraZ.Y };
            Vector3 up = new Vector3() { x = -(float)vport.CameraY.X, y = (float)vport.CameraY.Z, z = -(float)vport.CameraY.Y };

            return new CameraTransform5()
            {
                type = vport.IsPerspectiveProjection ? CameraTransform5.CameraType.Perspective : CameraTransform5.CameraType.Orthographic,

                position = vector3d,
                forward = forward,
                up = up,

                fov = 45f,
                viewToWorldScale = 1f
            };
        }
    }
}
