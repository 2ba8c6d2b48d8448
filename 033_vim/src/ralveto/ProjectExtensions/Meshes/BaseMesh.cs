/*
 * Base mesh with a fixed transform and a subclass-supplied typed fragment list, which IMesh also
 * exposes as a plain Fragment list.
 */
using System.Collections.Generic;
using ralveto.ProjectExtensions.Fragments;

namespace ralveto.ProjectExtensions.Meshes
{
	public abstract class BaseMesh<TFragment> : IMesh<TFragment>
		where TFragment : Fragment
	{
		protected BaseMesh(Matrix4 transform)
		{
			Transform = transform;
		}

		public Matrix4 Transform { get; }

		public abstract IReadOnlyList<TFragment> Fragments { get; }

		IReadOnlyList<Fragment> IMesh.Fragments => Fragments;
	}
}
