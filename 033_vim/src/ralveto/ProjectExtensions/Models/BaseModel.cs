/*
 * Wraps one CAD part as an exportable model. The constructor stores the databases and the part,
 * then splits the part's scene transform into Rotation, Translation and ModelScale, setting
 * CoordinatesSystem and SceneCenter along the way; with a null part these stay at their defaults.
 * Subclasses turn hierarchy rows into objects through ReadObjects, GetMeshObject and GetMesh,
 * pulling fragment ranges through GetFragments. Other helpers read attributes, levels and grids
 * from the databases and pick an export file name that is unique within a set the caller owns.
 */
using amazon.lib;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ralveto.ProjectExtensions.CadParts;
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
using CadPart = ralveto.ProjectExtensions.CadParts.CadPart;

namespace ralveto.ProjectExtensions.Models
{
	public abstract class BaseModel<TObject, TMesh, TFragment> : IModel
		where TObject : IObject<TMesh>
		where TMesh : IMesh<TFragment>
		where TFragment : Fragment
	{
		protected ArrayStates HiddenStates { get; }

		protected CadPart CadPart { get; }
		protected DBConnection CadPartDbc { get; }

		public VimedTreeNode Node { get; }

		public CoordinatesSystem CoordinatesSystem { get; private set; }

		public string FileName { get; private set; }

		public Vector3d SceneCenter { get; private set; }

		public Matrix4 Rotation { get; }

		public Vector3d Translation { get; }

		public ModelScale ModelScale { get; }

		private readonly int _cadPartIndex;
		private readonly Cad _cadDef;
		private readonly DBConnection _cadDbc;

		protected BaseModel(int cadPartIndex
			, VimedTreeNode node
			, Cad cadDef
			, ArrayStates hiddenStates
			, DBConnection cadDbc
			, DBConnection cadPartDbc
			, CadPart cadPart)
		{
			_cadPartIndex = cadPartIndex;
			_cadDbc = cadDbc;
			CadPartDbc = cadPartDbc;
			_cadDef = cadDef;
			HiddenStates = hiddenStates;
			CadPart = cadPart;
			Node = node;

			// This needs CadPart, Node and the cad database assigned first, because the transform
			// is built from them; the call also sets CoordinatesSystem and SceneCenter.
			var transformation = GetTransformation();

			Rotation = transformation.rotation;
			Translation = transformation.translation;
			ModelScale = transformation.scale;
		}

		public List<AttribValue> GetModelProperties()
		{
			return _cadDbc.GetAttribValues(_cadPartIndex);
		}

		public string GetPropsPath()
		{
			return CadPart?.FullLocalPathByIndex(0);
		}

		public vim.HostApp.Id GetHostAppId()
		{
			return _cadDef.GetHostAppId();
		}

		public int GetHierarchyObjectsCount()
		{
			return CadPartDbc.sqlc.Table<Hierarhy>().Count();
		}

		/// <summary>
		/// Levels are keyed by name: the first level seen for a name is kept and any later one is
		/// logged and skipped. Each row's grid list is appended as a separate list. An exception
		/// stops the reading and is logged, and the method returns whatever it gathered up to that
		/// point.
		/// </summary>
		public Dictionary<string, LevelDef> GetLevelsWithGrids(out List <List<GridDef>> grids)
		{
			var levels = new Dictionary<string, LevelDef>();
			grids = new List<List<GridDef>>();

			try
			{
				int i = 0;
				var l = CadPartDbc.sqlc.Table<LevelGridData>().ToList();
				foreach (LevelGridData levgrids in l)
				{
					if (levgrids?.levels?.levels != null)
					{
						foreach (var lvl in levgrids.levels.levels)
						{
							if (levels.ContainsKey(lvl.name))
							{
								Log.Warning($"Already have level with id: {lvl.id} name: {lvl.name} elevation: {lvl.elevation}");
								continue;
							}
							
							// Elevation is converted from feet to meters and written back into the
							// level object, so 10 becomes 3.048.
							var in_m = lvl.elevation * 0.3048;
							Log.Write($"level {i++}: id: {lvl.id} name: {lvl.name} elevation: {lvl.elevation} elevationInM: {in_m}");
							lvl.elevation = (float)in_m;
							levels.Add(lvl.name, lvl);
						}
					}

					if (levgrids?.grids?.grids != null)
					{
						grids.Add(levgrids.grids.grids);
					}
				}
			}
			catch (System.Exception e)
			{
				Log.Write($"exception in LoadLevels: {e}");
			}

			return levels;
		}

		public void LoadFromCadPart(ProgressWrapper progress)
		{
			CadPart.Load(CoordinatesSystem, Rotation, ModelScale, progress);
		}

		public void GenerateUniqueFilename(Project project, HashSet<string> uniqueNamesSet)
		{
			var nameAttr = project.UserProps.GetAttribByHash(EntityAttributes.EvvirelNameAttrib);
			var entityId = new EntityID(0, _cadPartIndex, 0);
			var modelName = nameAttr != null ? _cadDbc.GetValue(entityId, nameAttr)?.ToString() : null;

			if (!string.IsNullOrWhiteSpace(modelName)) Log.Write($"Model has user defined name: {modelName}");

			// GenerateFilenames never ends, so a free name is always found; for example, with
			// "Wall.ifc" already taken, base "Wall" gives "Wall (1).ifc", which is then reserved
			// in the set.
			var fileName = GenerateFilenames(Node.DisplayName, modelName, "ifc").FirstOrDefault(n => !uniqueNamesSet.Contains(n));

			uniqueNamesSet.Add(fileName);
			FileName = fileName;
		}

		public static IEnumerable<string> GenerateFilenames(string nodeDisplayName, string customModelName, string extension)
		{
			var userNameDefined = !string.IsNullOrEmpty(customModelName);

			// Removes one or more trailing .extension suffixes and any whitespace before them,
			// matching case-sensitively; "Model .ifc.ifc" becomes "Model", while "Model.IFC" is
			// left unchanged.
			if (userNameDefined) customModelName = Regex.Replace(customModelName, @"(\s){0,}((\s){0,}\." + extension + @")+$", string.Empty);

			string displayName = Regex.Replace(nodeDisplayName, @"(\s){0,}((\s){0,}\." + extension + @")+$", string.Empty);
			string baseName = userNameDefined ? customModelName : displayName;

			yield return baseName + "." + extension;

			for (int i = 1; ; i++)
				yield return $"{baseName} ({i}).{extension}";
		}

		public abstract IEnumerable<IObject> ReadObjects(bool exportHierarchy, ProgressWrapper progress);

		protected abstract TObject GetMeshObject(Hierarhy item, IObject parent, IReadOnlyList<TMesh> meshes,
			ModelScale modelScale, IReadOnlyList<AttribValue> properties);

		protected abstract TMesh GetMesh(Matrix4 transform, IReadOnlyList<TFragment> fragments);

		/// <summary>
		/// Lazily walks fragment_index up to fragment_index + fragment_count - 1 and skips any
		/// index the part cannot resolve; the cast to TFragment throws if a fragment is of another
		/// kind.
		/// </summary>
		protected IEnumerable<TFragment> GetFragments(Object3Def objectDef)
		{
			for (var i = 0; i < objectDef.fragment_count; i++)
			{
				if (CadPart.TryGetFragment(objectDef.fragment_index + i, out var fragment)) yield return (TFragment)fragment;
			}
		}

		/// <summary>
		/// Translation is the matrix position. Each scale component is the length of a basis
		/// vector, so a basis X of length 2 gives X = 2. Rotation is the normalized matrix with its
		/// position cleared.
		/// </summary>
		private (Matrix4 rotation, Vector3d translation, ModelScale scale) GetTransformation()
		{
			// cadPart may be null when CadParts != AreSeparate
			if (CadPart == null) return (null, default, default);

			var transform = CreateSceneTransformMatrix(CadPart);
			var translation = transform.GetPosition();

			var modelScale = new ModelScale
			{
				X = transform.BasisX.Lengh(),
				Y = transform.BasisY.Lengh(),
				Z = transform.BasisZ.Lengh()
			};

			var rotationMatrix = transform.Normalize();
			rotationMatrix.SetPosition(default);

			return (rotationMatrix, translation, modelScale);
		}

		/// <summary>
		/// Updates the part's matrices from the scene unit transform before reading its combined
		/// matrix, then multiplies that by the transform RelToAbs builds from Node.worldTransform
		/// and Node.transform. Only _14, _24 and _34 are scaled by 0.3048, so 100 becomes 30.48
		/// while the basis is left untouched.
		/// </summary>
		private Matrix4 CreateSceneTransformMatrix(CadPart cadPart)
		{
			var sceneTransform = GetSceneTransformForCad(_cadDbc);

			cadPart.UpdateMatrices(sceneTransform);
			var cadPartTransform = cadPart.CombinedMatrix.ToMatrix4();

			var coordinateSystemTransform =
				CoordinateSystem.BuildTransform(cadPart.LinkCoordinateSystem, out var inverseCoordinateSystemTransform, out var coordinateSystemFlag).ToMatrix4();
			CoordinatesSystem = new CoordinatesSystem(coordinateSystemTransform, coordinateSystemFlag);

			var objectTransform = Transform_d.RelToAbs(Node.worldTransform, Node.transform).ToMatrix4();

			var sceneCenter = cadPart.SceneDef.scene_box;
			SceneCenter = new Vector3d(sceneCenter[0], sceneCenter[1], sceneCenter[2]);

			var transform = cadPartTransform * objectTransform;
			transform._14 *= 0.3048;
			transform._24 *= 0.3048;
			transform._34 *= 0.3048;

			return transform;
		}

		/// <summary>
		/// A missing or non-binary units attribute falls back to UnitTransform.DefaultValue, and
		/// positionings are replaced only when that attribute is binary.
		/// </summary>
		private static UnitTransform GetSceneTransformForCad(DBConnection dbc)
		{
			var SceneEntityId = new EntityID(0, 1, 0);
			var scUnits = dbc.GetValue(SceneEntityId, EntityAttributes.EvvirelUnitsAndTrasformAttrib);
			var scPositions = dbc.GetValue(SceneEntityId, EntityAttributes.EvvirelPositioningAttrib);
			var sceneTransform = scUnits?.Type == AttribBase.ValueType.Binary ? UnitTransform.Deserialize(scUnits.Blob) : UnitTransform.DefaultValue;

			if (scPositions?.Type == AttribBase.ValueType.Binary) sceneTransform.positionings = Positionings.Deserialize(scPositions.Blob).list;

			return sceneTransform;
		}

		public CadPart GetCadPart()
		{
			return CadPart;
		}
	}
}
