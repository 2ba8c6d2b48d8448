/*
 * Point-cloud model that builds a CadPartPointCloud for its part and exports at most one object:
 * the first hierarchy row, carrying every fragment of the part's first object in a single mesh
 * with an identity transform.
 */
using System.Collections.Generic;
using System.Linq;
using ralveto.ProjectExtensions.CadParts.PointCloud;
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
	public sealed class PointCloudModel : BaseModel<PointCloudObject, PointCloudMesh, PointCloudFragment>
	{
		public PointCloudModel(int cadPartIndex
			, VimedTreeNode node
			, Cad cadDef
			, ArrayStates hiddenStates
			, CadPart cadPartDef
			, DBConnection cadDbc, DBConnection cadPartDbc, FolderStorage3 storage)
			: base(cadPartIndex, node, cadDef, hiddenStates, cadDbc, cadPartDbc, new CadPartPointCloud(cadDef, cadPartDef, storage))
		{
		}

		/// <summary>
		/// Yields nothing when the hierarchy table is empty, when the first row is hidden or when
		/// the part has no objects; the object gets no parent, and exportHierarchy and progress go
		/// unused.
		/// </summary>
		public override IEnumerable<IObject> ReadObjects(bool exportHierarchy, ProgressWrapper progress)
		{
			var hierarchyItem = CadPartDbc.sqlc.Table<Hierarhy>().FirstOrDefault();
			if (hierarchyItem == null) yield break;

			if (HiddenStates?.IsSet(hierarchyItem.id) ?? false) yield break;
			if (!CadPart.Objects.Any()) yield break;

			var objectDef = CadPart.Objects.First();
			var fragments = GetFragments(objectDef).ToList();

			// The mesh carries no per-object placement; the model's ModelScale is passed to the
			// object instead.
			var meshes = new List<PointCloudMesh>
			{
				GetMesh(Matrix4.CreateIdentity(), fragments)
			};

			var properties = CadPartDbc.GetAttribValues(hierarchyItem.id);

			yield return GetMeshObject(hierarchyItem, null, meshes, ModelScale, properties);
		}

		protected override PointCloudMesh GetMesh(Matrix4 transform, IReadOnlyList<PointCloudFragment> fragments)
			=> new PointCloudMesh(transform, fragments);

		protected override PointCloudObject GetMeshObject(Hierarhy item
			, IObject parent
			, IReadOnlyList<PointCloudMesh> meshes
			, ModelScale modelScale
			, IReadOnlyList<AttribValue> properties)
			=> new PointCloudObject(item, parent, properties, meshes, modelScale);
	}
}
