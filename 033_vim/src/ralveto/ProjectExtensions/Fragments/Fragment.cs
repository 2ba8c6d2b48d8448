/*
 * Defines loaded geometry fragments. A base carries the id, material, vertices and colors, and a
 * point-cloud fragment adds nothing to it. A regular fragment adds a topology that defaults to
 * triangles, plus index, UV, normal and tangent arrays.
 */
using System.IO.MemoryMappedFiles;
using ralveto.ProjectExtensions.Fragments.Description;
using vim;

namespace ralveto.ProjectExtensions.Fragments
{
    public abstract class Fragment
    {
        protected Fragment(int id)
        {
            Id = id;
        }

        public int Id { get; }
        /// <summary>
        /// Material can be set only at construction or in an object initializer.
        /// </summary>
        public Material Material { get; init; }
        public Vector3d[] Vertices { get; set; }
        public Color32[] Colors { get; set; }
    }

    public class PointCloudFragment : Fragment
    {
        public PointCloudFragment(int id) : base(id)
        {
        }
    }

    public class RegularFragment : Fragment
    {
        public RegularFragment(int id, Material material, Scene3Fragment3Def.Topology topology = Scene3Fragment3Def.Topology.Triangles) : base(id)
        {
            Material = material;
            Topology = topology;
        }

        public Scene3Fragment3Def.Topology Topology { get; }

        public int[] Indices { get; set; }
        public Vector2[] Uvs1 { get; set; }
        public Vector2[] Uvs2 { get; set; }
        public Vector3[] Normals { get; set; }
        public Vector4[] Tangents { get; set; }
    }
}
