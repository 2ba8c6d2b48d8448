/*
 * Converts a JSON list of viewpoints into perspective SViewPoint5Import records, each bound to the
 * current scene part and added to the VSHEETS collection. AddViewPoints deserializes the list and
 * passes each entry to AddViewpoints. AddViewpoints remaps axes, scales the position, marks the
 * home view and can build six section planes from the clip data.
 */
using System.Collections.Generic;
using vimexp;
using vim;

using amazon.lib;
using System.Windows;


using DorviLin;
using System.IO;
using System.Text.Json;

namespace Evvirel
{
    class ViewPoints
    {
        public static void AddViewPoints(string jString, VSHEETS vsheets, ulong sceneId)
        {
            var viewPointObj = JsonSerializer.Deserialize<JViewPointsSerial>(jString);

            foreach (var json_viewPoint in viewPointObj.VIEWPOINTS)
            {
                AddViewpoints(json_viewPoint, vsheets, sceneId);
            }
        }

        /// <summary>
        /// Coordinates are remapped as (-X, Z, -Y). The position is also divided by 304.8, so a
        /// FROM_PT of (3048, 6096, 0) becomes (-10, 0, -20), while direction and up keep their
        /// length. The guid equals the name, so two viewpoints with the same name share a guid, and
        /// a later home viewpoint replaces an earlier homeGuid.
        /// </summary>
        public static void AddViewpoints(JViewPointSerial jVP, VSHEETS vsheets, ulong sceneId)
        {
            const double offset = 304.8;

            BindingData eb = Export.CurrentScenePart.BindData;
            Vector3d position = new Vector3d() { x = (-jVP.FROM_PT.X / offset), y = (jVP.FROM_PT.Z / offset), z = (-jVP.FROM_PT.Y / offset) };
            vim.Vector3 forward = new Vector3() { x = (-(float)jVP.DIR.X), y = ((float)jVP.DIR.Z), z = (-(float)jVP.DIR.Y) };
            vim.Vector3 up = new Vector3() { x = (-(float)jVP.UP.X), y = ((float)jVP.UP.Z), z = (-(float)jVP.UP.Y) };

            var cameraTransform = new CameraTransform5()
            {
                position = position,
                forward = forward,
                up = up,
                type = vim.CameraTransform5.CameraType.Perspective,
                fov = 45,
                viewToWorldScale = 1.0f
            };

            var viewPoint = new vim.SViewPoint5Import() 
            { 
                name = jVP.NAME, 
                guid = jVP.NAME, 
                camera = cameraTransform, 
                owningSourceId = Path.GetFileNameWithoutExtension(Export.m_scene_name )
            };

            viewPoint.sections = new List<SPlane5>();

            if (jVP.IS_HOME == true)
            {
                vsheets.Viewpoints5.homeGuid = viewPoint.guid;
            }

            // Clipping needs CLIP[0] above 0 and at least eight values. The planes come from the
            // point in CLIP[1], CLIP[3], CLIP[2] and the extents in CLIP[5] to CLIP[7], and all
            // six are added together only when CLIP[7] is positive.
            if (jVP.CLIP[0] > 0)
            {
                Vector3d tmp = new Vector3d() { x = jVP.CLIP[1] / offset, y = jVP.CLIP[3] / offset, z = jVP.CLIP[2] / offset };

                double xCMin = jVP.CLIP[7] / offset;
                double xCMax = jVP.CLIP[5] / offset;
                double yCMax = jVP.CLIP[6] / offset;

                SPlane5 xCMaxP = new SPlane5() { dist = -tmp.y, normal = new Vector3 { x = 0, y = 1, z = 0 } };
                SPlane5 xCMinP = new SPlane5() { dist = xCMaxP.dist + xCMin, normal = new Vector3() { x = 0, y = -1, z = 0 } };
                SPlane5 yCMaxP = new SPlane5() { dist = tmp.x + xCMax, normal = new Vector3() { x = 1, y = 0, z = 0 } };
                SPlane5 yCMinP = new SPlane5() { dist = -(tmp.x - xCMax), normal = new Vector3() { x = -1, y = 0, z = 0 } };
                SPlane5 zCMinP = new SPlane5() { dist = -(tmp.z - yCMax), normal = new Vector3() { x = 0, y = 0, z = -1 } };
                SPlane5 zCMaxP = new SPlane5() { dist = tmp.z + yCMax, normal = new Vector3() { x = 0, y = 0, z = 1 } };

                if (xCMin > 0)
                {
                    viewPoint.sections.Add(xCMaxP);
                    viewPoint.sections.Add(xCMinP);
                    viewPoint.sections.Add(yCMaxP);
                    viewPoint.sections.Add(yCMinP);
                    viewPoint.sections.Add(zCMinP);
                    viewPoint.sections.Add(zCMaxP);
                }
            }

            Log.Write("View-Point added: {0}, position: {1},{2},{3}", viewPoint.name, cameraTransform.position.x, cameraTransform.position.y, cameraTransform.position.z);
            // Binding data is attached after the sections, right before the record is added.
            viewPoint.SetBindingData(eb);
            vsheets.Add(viewPoint);
        }
    }
}
