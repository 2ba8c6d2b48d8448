/*
 * Collects a mesh's triangles or points into surfaces, each bound to one material. Callers bracket
 * each run of geometry with InitSurface and CloseAndAddSurface. InitSurface records where the run
 * starts, as a triangle index for triangles and a point count otherwise. CloseAndAddSurface
 * computes the length and commits the surface, reusing the previous triangle surface when the
 * material Id matches. Materials for new surfaces gather in _skinMaterials in surface order.
 * StoreMaterials then adds them and a linker to the scene and empties the list. SetUpAsPointCloud
 * instead makes one point-cloud surface with the default material.
 */
using System.Collections.Generic;
using System.Linq;
using vim;
using vimexp;
using static vimexp.MeshDesc;

namespace Evvirel
{
    public class Mesh : vim.Vimexp2.vMesh
    {
        public Mesh(): base() {
        }

        /// <summary>
        /// Three indexes make one nominal face, which the single surface covers. The scene's point
        /// statistic grows by NumPoints.
        /// </summary>
        public void SetUpAsPointCloud() {
            Indexes.Add(0);
            Indexes.Add(1);
            Indexes.Add(2);

            data.topology = TopologyType.PointCloud;

            Export.GetScene().stats.geom.points += (ulong)NumPoints;

            var material = new MaterialDesc();
            _skinMaterials.Add(material);

            SurfaceDef logicalSurface = new SurfaceDef() {
                first_face = 0,
                face_count = 1,
                topology = TopologyType.PointCloud
            };
            data.surfaces.Add(logicalSurface);
        }

        /// <summary>
        /// This is the surface opened by InitSurface. isNewSurface tells CloseAndAddSurface whether
        /// to append it or overwrite the last entry.
        /// </summary>
        private VSurface m_current_surface;
        private bool isNewSurface;
        private readonly List<MaterialDesc> _skinMaterials = new List<MaterialDesc>();

        /// <summary>
        /// Returns the id that the scene gives the linker. Clearing the list lets the next batch
        /// start empty.
        /// </summary>
        public int StoreMaterials()
        {
            var ml = new vim.Vimexp2.vMaterialLinker();
            // add materials to the scene and link them to the mesh
            foreach (var mat in _skinMaterials)
            {
                Export.GetScene().Add(mat);
            }

            ml.SetMaterials(_skinMaterials);
            var materialId = Export.GetScene().Add(ml);
            _skinMaterials.Clear();
            return materialId;
        }

        /// <summary>
        /// For triangles, the last surface must be a VSurface, because it is cast to read its
        /// material. If its material Id matches, that surface is reopened and keeps its first_face,
        /// and no material is added. Otherwise a new surface starts at the current triangle count,
        /// so 12 indexes give first_face 4.
        /// </summary>
        public void InitSurface(MaterialDesc mat, TopologyType topology = TopologyType.Triangles)
        {
            if (topology == TopologyType.Triangles)
            {
                isNewSurface = true;
                if (data.surfaces.Count > 0)
                {
                    // merge surfaces with the same material
                    if (((VSurface)data.surfaces.Last()).m_mat.Id == mat.Id)
                    {
                        m_current_surface = (VSurface)data.surfaces.Last();
                        isNewSurface = false;
                    }
                    else
                    {
                        m_current_surface = new VSurface(mat);
                        m_current_surface.first_face = m_current_surface.first_face = Indexes.Count / 3;
                        _skinMaterials.Add(mat);
                    }
                }
                else
                {
                    m_current_surface = new VSurface(mat);
                    m_current_surface.first_face = 0;
                    _skinMaterials.Add(mat);
                }
            }
            else
            {
                // Non-triangle surfaces never merge and start at the current point count.
                m_current_surface = new VSurface(mat);
                m_current_surface.topology = topology;
                m_current_surface.first_face = NumPoints;
                _skinMaterials.Add(mat);
            }
        }

        public void CloseAndAddSurface()
        {
            if (m_current_surface.topology == TopologyType.Triangles)
            {
                // For example, first_face 4 with 30 indexes gives 10 - 4 = 6 faces.
                m_current_surface.face_count = Indexes.Count / 3 - m_current_surface.first_face;
                // An empty triangle surface is dropped, along with the material added for it in
                // InitSurface.
                if (m_current_surface.face_count == 0)
                {
                    if (isNewSurface)
                        _skinMaterials.RemoveAt(_skinMaterials.Count - 1);
                    return;
                }

                if (isNewSurface)
                    data.surfaces.Add(m_current_surface);
                else
                {
                    // The reopened surface replaces the last entry, keeping its start and its new
                    // face count.
                    data.surfaces[data.surfaces.Count - 1] = m_current_surface;
                }
            }
            else
            {
                // Point-based surfaces are added even when they are empty.
                m_current_surface.face_count = NumPoints - m_current_surface.first_face;
                data.surfaces.Add(m_current_surface);
            }
        }

        /// <summary>
        /// The far-mesh check runs before the GUID is calculated.
        /// </summary>
        public void End(double maxFarSceneDistSq)
        {
            CheckFarMesh(maxFarSceneDistSq, true);
            CalculateGuid(0);
        }
    }
}
