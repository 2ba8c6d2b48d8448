/*
 * Turns the host's flat viewpoint arrays into perspective viewpoints on the sheet exporter, each
 * with an optional section plane.
 */
using System;
using DorviLin;
using vim;
using vimexp;

namespace Evvirel
{
    class ViewPoints
    {
        /// <summary>
        /// Each viewpoint takes 14 boxed doubles: 0-2 position, 3-5 forward, 6-8 up, 9 clip flag,
        /// 10 section distance and 11-13 section normal. names holds pairs of name and guid.
        /// Example: 6 names give 3 viewpoints, which read indices 0 to 41. Each value is unboxed as
        /// double, so an element of another boxed type throws.
        /// </summary>
        public static void AddViewpoints(Object obj_viewpoints, Object obj_names, VSHEETS vsheets)
        {
            var binding = Export.CurrentScenePart.BindData;
            var viewpoints5 = obj_viewpoints as System.Array;
            var names = obj_names as System.Array;
            // The count comes from names, so viewpoints5 must hold at least 14 values per name
            // pair.
            for (int i = 0; i < names.Length / 2; i++)
            {
                var pos = new Vector3d
                {
                    x = (double)viewpoints5.GetValue(i * 14),
                    y = (double)viewpoints5.GetValue(i * 14 + 1),
                    z = (double)viewpoints5.GetValue(i * 14 + 2)
                };

                var fwd = new Vector3()
                {
                    x = (float)(double)viewpoints5.GetValue(i * 14 + 3),
                    y = (float)(double)viewpoints5.GetValue(i * 14 + 4),
                    z = (float)(double)viewpoints5.GetValue(i * 14 + 5)
                };

                var up = new Vector3()
                {
                    x = (float)(double)viewpoints5.GetValue(i * 14 + 6),
                    y = (float)(double)viewpoints5.GetValue(i * 14 + 7),
                    z = (float)(double)viewpoints5.GetValue(i * 14 + 8)
                };

                // The clip flag counts only when it is exactly 1.
                bool hasClip = (double)viewpoints5.GetValue(i * 14 + 9) == 1;

                // Field of view and scale are fixed; only position and orientation come from the
                // host.
                var perspective =
                new CameraTransform5
                {
                    position = pos,
                    forward = fwd,
                    up = up,
                    type = CameraTransform5.CameraType.Perspective,
                    fov = 45.0f,
                    viewToWorldScale = 1.0f
                };

                var cur_Viewpoint5 = new SViewPoint5Import
                {
                    name = names.GetValue(i*2) as String,
                    guid = names.GetValue(i * 2 + 1) as String,
                    camera = perspective,                    
                    owningSourceId = System.IO.Path.GetFileNameWithoutExtension(BridgeVIM5.m_scene_name)
                };

                cur_Viewpoint5.SetBindingData(binding);
                // The first viewpoint becomes the home view.
                if (i == 0)
                    vsheets.Viewpoints5.homeGuid = cur_Viewpoint5.guid;
                if (hasClip)
                {
                    // With clipping on, the viewpoint gets a single section plane.
                    cur_Viewpoint5.sections = new System.Collections.Generic.List<SPlane5>();
                    var section = new SPlane5
                    {
                        dist = ((double)viewpoints5.GetValue(i * 14 + 10)),
                        normal = new Vector3()
                        {
                            x = (float)(double)viewpoints5.GetValue(i * 14 + 11),
                            y = (float)(double)viewpoints5.GetValue(i * 14 + 12),
                            z = (float)(double)viewpoints5.GetValue(i * 14 + 13)
                        }
                    };
                    cur_Viewpoint5.sections.Add(section);
                }

                vsheets.Add(cur_Viewpoint5);

            }
        }
    }
}
