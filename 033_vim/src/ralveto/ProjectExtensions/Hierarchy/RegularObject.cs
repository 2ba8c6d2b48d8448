/*
 * A geometry node in the hierarchy holding regular meshes; it passes the Geometry node type and
 * model scale to the base and keeps the mesh list given at construction.
 */
using System.Collections.Generic;
using ralveto.db;
using ralveto.ProjectExtensions.Fragments.Description;
using ralveto.ProjectExtensions.Meshes;
using static ralveto.Project.Props5;

namespace ralveto.ProjectExtensions.Hierarchy
{
    public class RegularObject : BaseObject<RegularMesh>
    {
        public RegularObject(Hierarhy item, IObject parent, IReadOnlyList<AttribValue> properties, IReadOnlyList<RegularMesh> meshes, ModelScale modelScale)
            : base(HierarchyNodeType.Geometry, item, parent, properties, modelScale)
        {
            Meshes = meshes;
        }

        public override IReadOnlyList<RegularMesh> Meshes { get; }
    }
}
