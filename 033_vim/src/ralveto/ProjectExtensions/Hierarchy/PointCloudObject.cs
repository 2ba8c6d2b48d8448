/*
 * A geometry node in the hierarchy whose meshes are point-cloud meshes; the base receives the
 * Geometry node type and model scale, and the mesh list is fixed at construction.
 */
using System.Collections.Generic;
using ralveto.db;
using ralveto.ProjectExtensions.Fragments.Description;
using ralveto.ProjectExtensions.Meshes;
using static ralveto.Project.Props5;

namespace ralveto.ProjectExtensions.Hierarchy
{
    public class PointCloudObject : BaseObject<PointCloudMesh>
    {
        public PointCloudObject(Hierarhy item, IObject parent, IReadOnlyList<AttribValue> properties, IReadOnlyList<PointCloudMesh> meshes, ModelScale modelScale)
            : base(HierarchyNodeType.Geometry, item, parent, properties, modelScale)
        {
            Meshes = meshes;
        }

        public override IReadOnlyList<PointCloudMesh> Meshes { get; }
    }
}
