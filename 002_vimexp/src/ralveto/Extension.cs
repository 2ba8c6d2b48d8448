/*
 * Grows a bounding box by one placed object and returns the world point it used, taking the mesh
 * bbox center as the local point when that box is valid.
 */
using System;
using vim;
using vim.Vimexp2;
using amazon.lib;

namespace ralveto {
    public static class Extension {
        public static Vector3d AddPoint(this BoundingBoxXYZ bb, vMesh mesh, Transform_d pos) {
            //default orig is 0:0:0
            Vector3d orig = (mesh == null || !mesh.bbox.IsValid) ? new Vector3d() : mesh.bbox.GetCenter();
            var localPos = new Vector3d(orig.x, orig.y, orig.z);
            // With no transform, the untransformed local point is added; that is the origin when
            // the mesh has no valid box.
            if(pos == null) {
                bb.AddPoint(orig.x, orig.y, orig.z);
                return orig;
            }

            if(mesh != null && mesh.bbox.IsValid) {
                var basemDbg = pos.TransformPoint(localPos);

                var extent = mesh.bbox.GetExtent(); // extent is abs(mesh center - mesh.bbox._max)
                // An extent of (3,4,0) gives 5, so the points center ±5·BasisX are added; only the
                // BasisX direction is covered.
                double lenExt = Math.Sqrt(extent.LenghtSq());
                Vector3d p1 = basemDbg + pos.BasisX * lenExt;
                Vector3d p2 = basemDbg - pos.BasisX * lenExt;
                bb.AddPoint(p1);
                bb.AddPoint(p2);


                return new Vector3d(basemDbg.x, basemDbg.y, basemDbg.z);
            }

            bb.AddPoint(pos.Orig);
            return new Vector3d(pos.Orig.x, pos.Orig.y, pos.Orig.z);
        }
    }
}
