/*
 * Base for hierarchy objects that carry geometry: it keeps the node type, hierarchy row, parent,
 * attribute values and model scale given at construction, all read-only afterwards, while each
 * subclass supplies its own typed mesh list.
 */
using System.Collections.Generic;
using static ralveto.Project.Props5;
using ralveto.db;
using ralveto.ProjectExtensions.Fragments.Description;
using ralveto.ProjectExtensions.Meshes;

namespace ralveto.ProjectExtensions.Hierarchy
{
	public abstract class BaseObject<TMesh> : IObject<TMesh>
		where TMesh : IMesh
	{
		protected BaseObject(HierarchyNodeType nodeType
			, ralveto.db.Hierarhy item
			, IObject parent
			, IReadOnlyList<AttribValue> properties
			, ModelScale modelScale)
		{
			NodeType = nodeType;
			Item = item;
			Parent = parent;
			Properties = properties;
			ModelScale = modelScale;
		}

		public HierarchyNodeType NodeType { get; }
		public Hierarhy Item { get; }
		public IObject Parent { get; }
		public IReadOnlyList<AttribValue> Properties { get; }
		public ModelScale ModelScale { get; }

		public abstract IReadOnlyList<TMesh> Meshes { get; }
	}
}
