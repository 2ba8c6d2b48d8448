/*
 * Regular-geometry model that builds a CadPartRegular and turns the part's hierarchy table into
 * objects. Rows mapped to an entity-object record become mesh objects with one mesh per part
 * object. Other rows become HierarchyObjects, which are yielded only for composites or when
 * hierarchy export is on, and which then act as parents for later rows. Mesh transforms combine
 * the object matrix, the coordinate-system change, a 0.3048 scale and the model rotation.
 */
using System.Collections.Generic;
using System.Linq;
using ralveto.ProjectExtensions.CadParts.Regular;
using ralveto.ProjectExtensions.Fragments;
using ralveto.ProjectExtensions.Fragments.Description;
using ralveto.ProjectExtensions.Hierarchy;
using ralveto.ProjectExtensions.Meshes;
using ralveto.Utility;
using vim;
using ralveto.db;
using static ralveto.Project;
using static ralveto.Project.Props5;
using ArrayStates = ralveto.Project.Props5.ArrayStates;

namespace ralveto.ProjectExtensions.Models
{
	public sealed class RegularModel : BaseModel<RegularObject, RegularMesh, RegularFragment>
	{
		public RegularModel(int cadPartIndex
			, VimedTreeNode node
			, Cad cadDef
			, ArrayStates hiddenStates
			, CadPart cadPartDef
			, DBConnection cadDbc
			, DBConnection cadPartDbc
			, FolderStorage3 storage)
			: base(cadPartIndex, node, cadDef, hiddenStates, cadDbc, cadPartDbc,
				new CadPartRegular(cadDef, cadPartDef, storage))
		{
		}

		public override IEnumerable<IObject> ReadObjects(bool exportHierarchy, ProgressWrapper progress)
		{
			var entityToObjectMapping = CadPartDbc.sqlc.Table<EntityObject>().ToDictionary(row => row.entity_id);

			// Rows are handled in table order, and a parent is looked up when its child is
			// reached. A child is linked only if its parent came earlier and was yielded as a
			// hierarchy object; hidden, skipped or mesh-object parents leave currentParent null.
			var hierarchyItems = CadPartDbc.sqlc.Table<Hierarhy>().ToArray();
			var hierarchyParents = new Dictionary<int, IObject>();

			foreach (var item in hierarchyItems)
			{
				hierarchyParents.TryGetValue(item.parent, out var currentParent);

				if (HiddenStates?.IsSet(item.id) ?? false) continue;

				var properties = CadPartDbc.GetAttribValues(item.id);
				var nodeTypeIndex = properties.FindIndex(av => av.Attrib.category_display_name == EntityAttributes.EvvirelNodeTypeAttrib.category_display_name && av.Attrib.display_name == EntityAttributes.EvvirelNodeTypeAttrib.display_name);
				// The node type comes from the attribute whose category and display name match the
				// node-type attribute; when there is none, it is cast from 0.
				var nodeType = (HierarchyNodeType)(nodeTypeIndex > -1 ? properties[nodeTypeIndex].Value.Long : 0);

				if (entityToObjectMapping.TryGetValue(item.id, out var entityObject))
				{
					var meshes = GetEntityObjectMeshes(entityObject).ToList();
					var meshObject = GetMeshObject(item, currentParent, meshes, ModelScale, properties);

					// Progress is reported only for mesh objects, never for hierarchy nodes.
					progress.OnObject();

					yield return meshObject;
				}
				else
				{
					// Names are usually IfcProject, but may be something else if ProjectInformation is deactivated in ibex
					// IfcEntitytype is unreliable as well, and sometimes missing
					// CategoryName is also unreliable, and sometimes erroneously says IfcBuilding or IfcBuildingStorey

					// Skip <Project> and its partition child hierarchy node
					if (properties.Any(p => (p.Attrib.display_name == "Name"
							|| p.Attrib.display_name == "IfcEntityType")
						&& p.Value.AsObject.ToString() == "IfcProject") && nodeType == HierarchyNodeType.Partition)
						continue;

					// Skip <Building> and its collection child hierarchy node
					if (properties.Any(p => (p.Attrib.display_name == "Name"
							|| p.Attrib.display_name == "IfcEntityType")
						&& p.Value.AsObject.ToString() == "IfcBuilding") && nodeType == HierarchyNodeType.Collection)
						continue;

					// Skip <BuildingStorey> and its collection child hierarchy node
					if (properties.Any(p => (p.Attrib.display_name == "Name"
							|| p.Attrib.display_name == "IfcEntityType")
						&& p.Value.AsObject.ToString() == "IfcBuildingStorey") && nodeType == HierarchyNodeType.Collection)
						continue;


					var hierarchyObject = new HierarchyObject(nodeType, item, currentParent, properties);
					// The object is built before this check but dropped when skipped, and a
					// skipped node is never registered as a parent.
					if (!exportHierarchy && nodeType != HierarchyNodeType.Composite)
						continue;

					yield return hierarchyObject;

					// This runs only after the caller resumes enumeration past the yield, so
					// children enumerated later find this node as their parent.
					hierarchyParents[item.id] = hierarchyObject;
				}
			}
		}

		/// <summary>
		/// For object_count consecutive part objects starting at object_idx, this recentres each
		/// object matrix on the scene center, conjugates it by the coordinate-system matrix (C * M
		/// * C inverse), scales it by 0.3048 and left-multiplies the model rotation.
		/// </summary>
		private IEnumerable<RegularMesh> GetEntityObjectMeshes(EntityObject entityObject)
		{
			var centerOrigin = SceneCenter.FromBCF();
			var coordinatesSystemInv = new Matrix4(CoordinatesSystem.Matrix).inverse();

			for (var i = 0; i < entityObject.object_count; i++)
			{
				var objectId = entityObject.object_idx + i;
				var objectDef = CadPart.Objects[objectId];
				var objectDefMatrix = GeometryHelper.Transform(objectDef.matrix, centerOrigin);
				var objectTransform = CoordinatesSystem.Matrix * objectDefMatrix * coordinatesSystemInv;

				// Scale from meters to feet
				var transform = Rotation * objectTransform.ScaleAll(0.3048);

				var fragments = GetFragments(objectDef).ToList();

				yield return GetMesh(transform, fragments);
			}
		}

		protected override RegularObject GetMeshObject(Hierarhy item
			, IObject parent
			, IReadOnlyList<RegularMesh> meshes
			, ModelScale modelScale
			, IReadOnlyList<AttribValue> properties)
		{
			return new RegularObject(item, parent, properties, meshes, modelScale);
		}

		protected override RegularMesh GetMesh(Matrix4 transform, IReadOnlyList<RegularFragment> fragments) => new RegularMesh(transform, fragments);
	}
}
