/*
 * Mesh of point-cloud fragments that stores the transform and fragment list given to its
 * constructor unchanged.
 */
using System.Collections.Generic;
using ralveto.ProjectExtensions.Fragments;

namespace ralveto.ProjectExtensions.Meshes
{
	public class PointCloudMesh : BaseMesh<PointCloudFragment>
	{
		public PointCloudMesh(Matrix4 transform, IReadOnlyList<PointCloudFragment> fragments) : base(transform)
		{
			Fragments = fragments;
		}

		public override IReadOnlyList<PointCloudFragment> Fragments { get; }
	}
}
