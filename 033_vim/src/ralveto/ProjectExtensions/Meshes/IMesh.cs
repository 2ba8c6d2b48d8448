/*
 * Declares a mesh with a transform and fragments; in the generic variant, the new Fragments hides
 * the base list with a typed one.
 */
using System.Collections.Generic;

using ralveto.ProjectExtensions.Fragments;

namespace ralveto.ProjectExtensions.Meshes;

public interface IMesh
{
	Matrix4 Transform { get; }
	IReadOnlyList<Fragment> Fragments { get; }
}

public interface IMesh<out TFragment> : IMesh
	where TFragment : Fragment
{
	new IReadOnlyList<TFragment> Fragments { get; }
}
