/*
 * Mesh of regular fragments that stores the transform and fragment list given to its constructor
 * unchanged.
 */
using System.Collections.Generic;
using ralveto.ProjectExtensions.Fragments;

namespace ralveto.ProjectExtensions.Meshes
{
	public class RegularMesh : BaseMesh<RegularFragment>
	{
		public RegularMesh(Matrix4 transform, IReadOnlyList<RegularFragment> fragments) : base(transform)
		{
			Fragments = fragments;
		}

		public override IReadOnlyList<RegularFragment> Fragments { get; }
	}
}
