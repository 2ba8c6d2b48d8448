/*
 * Picks the node type of Navisworks items for sources whose folders may hold more than geometry.
 * One lazily created instance is shared through Instance.
 */
using Autodesk.Navisworks.Api;
using System.Linq;
using ralveto.db;

namespace Evvirel
{
	public sealed class LayerBeneathGroupNodeTypeResolver
	{
		private static LayerBeneathGroupNodeTypeResolver _instance;

		private readonly SearchCondition _geometryNodeSearchCondition =
			new SearchCondition(
				new NamedConstant(PropertyCategoryNames.Item),
				new NamedConstant(DataPropertyNames.ItemIcon),
				SearchConditionOptions.Tokens, SearchConditionComparison.Equal,
				VariantData.FromNamedConstant(new NamedConstant(
					DataPropertyNames.ItemIcon + ":8",
					"Geometry")));

		public LayerBeneathGroupNodeTypeResolver()
		{
		}

		public HierarchyNodeType ResolveNodeType(ModelItem modelItem)
		{
			var nodeType = EvvirelIdGenerator.GetNavisworksNodeType(modelItem);

			// Folders holding anything besides geometry are treated as groups
			if (nodeType == HierarchyNodeType.Folder)
			{
				// A folder stays a Folder only when every child matches the geometry icon
				// condition. A single other child makes it a Group, and a folder with no children
				// stays a Folder.
				var children = modelItem.Children;
				if (children.Where(_geometryNodeSearchCondition).Count() != children.Count())
				{
					nodeType = HierarchyNodeType.Group;
				}
			}

			return nodeType;
		}

		public static LayerBeneathGroupNodeTypeResolver Instance
		{
			get { return _instance ?? (_instance = new LayerBeneathGroupNodeTypeResolver()); }
		}
	}
}
