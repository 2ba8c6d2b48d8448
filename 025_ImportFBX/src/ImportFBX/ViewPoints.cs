/*
 * Turns an FBX camera node into a viewpoint on the project's sheet exporter. Position, forward and
 * up come from the node's world matrix with axes remapped. The camera is always a free-orbit
 * camera with a 45-degree field of view.
 */
using FbxWrapper;
using vim;
using vim.Vimexp2;
using vimexp;
using Project = vimexp.Project;
using ralveto;
using ralveto.db;

namespace ImportFBX
{
    static class ViewPoints
    {
        public static void AddViewPoint(Project project,SceneNode node, float scale, BindingData bindData, string sceneName)
        {
            var nw = node.World3D;
            // The project's exporter must be a VSHEETS; otherwise sht is null and the Add call at
            // the end throws.
            VSHEETS sht = project.planesExp as VSHEETS;
            var cam = new CameraTransform5
            {
                position = new Vector3d { x = nw.m30, y = nw.m31, z = nw.m32 }.FromNative<Vector3d>() / scale,
                forward = new vim.Vector3 { x = -(float)nw.m00, y = +(float)nw.m02, z = -(float)nw.m01 },
                up = new vim.Vector3 { x = -(float)nw.m10, y = +(float)nw.m12, z = -(float)nw.m11 },
                fov = 45.0f,
                type = CameraTransform5.CameraType.FreeOrbit,
                viewToWorldScale = 1.0f
            };

            // The node name serves as both guid and name, so two camera nodes with the same name
            // produce viewpoints with the same guid.
            var vp = new SViewPoint5Import()
            {
                guid = node.Name,
                name = node.Name
            };
            ((SViewPoint5)vp).camera = cam;
            vp.owningSourceId = sceneName;
                      
            vp.SetBindingData(bindData);
            sht.Add(vp);
        }
    }
}
