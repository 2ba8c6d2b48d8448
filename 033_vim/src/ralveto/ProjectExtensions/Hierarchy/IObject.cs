/*
 * Declares a hierarchy node with its kind, item, parent and properties, and a generic variant that
 * adds meshes and scale; because TMesh is covariant, a node of a derived mesh type can serve where
 * a node of a base mesh type is expected.
 */
using System.Runtime.CompilerServices;

using System.Collections.Generic;

using ralveto;
using ralveto.db;

using ralveto.ProjectExtensions.Meshes;

using ralveto.ProjectExtensions.Fragments;
using ralveto.ProjectExtensions.Fragments.Description;

using static ralveto.Project.Props5;

namespace ralveto.ProjectExtensions.Hierarchy;

public interface IObject
{
	HierarchyNodeType NodeType { get; }
	Hierarhy          Item { get; }
	IObject           Parent { get; }
	IReadOnlyList<AttribValue> Properties{ get; }
}

public interface IObject<out TMesh> : IObject
	where TMesh : IMesh
{
	IReadOnlyList<TMesh> Meshes { get; }
	ModelScale ModelScale { get; }
}
