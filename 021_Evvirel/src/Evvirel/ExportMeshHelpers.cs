/*
 * Turns arrays and files from the host into scene textures, materials, meshes and point clouds,
 * and adds them to Export.CurrentScenePart, so a scene part must be current before any of these
 * calls. Textures and materials are added under host indices. Material arrays and mesh surfaces
 * look those indices up in the current part, so textures must come before materials and materials
 * before meshes. MeshContainer pairs a mesh with its transform and can split the mesh into one
 * mesh per material name. PointCloudExporter opens a child scene part, reads binary point files
 * into point meshes, then restores the previous part. Texture and material ids are GUIDs made from
 * string hash codes.
 */
using amazon.lib;
using vim;
using static ralveto.Utils;
using vimexp;
using vim.Vimexp2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.IO;
using System.Text;

namespace Evvirel
{
	internal class TextureDesc : SceneTexture
	{
		public bool hasAlpha = false;

		/// <summary>
		/// Id stays the empty GUID and path stays unset when the file does not exist. Otherwise the
		/// id is a hash of the file name only, so same-named files in different folders get the
		/// same id.
		/// </summary>
		public TextureDesc(string texture_path, int _hasAplha)
		{
			Id = (vimexp.Guid)System.Guid.Empty;
			hasAlpha = _hasAplha > 0 ? true : false;
			if (File.Exists(texture_path))
			{
				path = texture_path;
				Id = vimexp.Utils.IntToGUID((uint)System.IO.Path.GetFileName(path).GetHashCode());
			}
		}
	}

	public class MaterialDesc : SceneMaterial
	{
		/// <summary>
		/// Builds a white material with the given transparency; SetUpAsPointCloud passes 1.0.
		/// </summary>
		public MaterialDesc(float transperency)
		{
			data.name = "Room's space material";
			data.transparency = transperency;
			data.diffuse_color = new vim.Vector3() { x = 1.0f, y = 1.0f, z = 1.0f };
			SetId();
		}
		/// <summary>
		/// array holds 13 doubles: diffuse RGB at 0-2, specular RGB at 3-5, then transparency,
		/// glossiness, roughness, texture index, UV scale x and y, and material type. A texture
		/// index above zero that exists in the current part's textures sets the diffuse map and
		/// forces the diffuse color to white. If that texture has alpha, alpha testing is also
		/// turned on.
		/// </summary>
		public MaterialDesc(string name, Array array)
		{
			data.name = name;
			data.diffuse_color = new vim.Vector3() { x = (float)(Double)array.GetValue(0), y = (float)(Double)array.GetValue(1), z = (float)(Double)array.GetValue(2) };
			data.specular_color = new vim.Vector3 { x = (float)(Double)array.GetValue(3), y = (float)(Double)array.GetValue(4), z = (float)(Double)array.GetValue(5) };
			data.transparency = (float)(Double)array.GetValue(6);
			data.glossness = (float)(Double)array.GetValue(7);
			data.roughness = (float)(Double)array.GetValue(8);
			int index = (int)(Double)array.GetValue(9); //texture index
			TextureData texture_data;
			if (index > 0 && Export.CurrentScenePart.m_textures.TryGetValue(index, out texture_data))
			{
				data.diffuse_map_id = texture_data.Id;
				if (texture_data.hasAlpha)
				{
					data.alpha_test = true;
					data.alpha_test_value = 0.2f;
				}
				data.diffuse_color = new vim.Vector3() { x = 1.0f, y = 1.0f, z = 1.0f };
			}
			data.scale = new vim.Vector2() { x = (float)(Double)array.GetValue(10), y = (float)(Double)array.GetValue(11) };
			data.material_type = (int)(Double)array.GetValue(12);
			// Any transparency above 0.01 replaces the array's material type with 4; for example
			// 0.5 gives type 4, while 0.005 keeps the given type.
			if (data.transparency > 0.01f)
			{
				data.material_type = 4;
			}
			SetId();
		}

		/// <summary>
		/// The id is a hash of the name and the listed fields joined as text, so materials that
		/// match in those fields get the same id. Specular color, glossiness, scale and material
		/// type are not part of it. Call it again after changing any listed field.
		/// </summary>
		public void SetId()
		{
			StringBuilder sb_id = new StringBuilder();
			if (!String.IsNullOrEmpty(data.name))
				sb_id.Append(data.name);
			sb_id.Append(data.diffuse_color.x);
			sb_id.Append(data.diffuse_color.y);
			sb_id.Append(data.diffuse_color.z);
			sb_id.Append(data.diffuse_map_id);
			sb_id.Append(data.bump_map_id);
			sb_id.Append(data.roughness);
			sb_id.Append(data.transparency);
			sb_id.Append(data.offset.x);
			sb_id.Append(data.offset.y);
			sb_id.Append(data.alpha_test);
			sb_id.Append(data.alpha_test_value);
			this.Id = vimexp.Utils.IntToGUID((uint)sb_id.ToString().GetHashCode());
		}
	}

	internal static class Materials
	{
		/// <summary>
		/// The texture is added under index, the same kind of number that a material array carries
		/// at element 9.
		/// </summary>
		public static void ExportTexture(string texture_path, int index, int hasAplha)
		{
			TextureDesc textureDesc = new TextureDesc(texture_path, hasAplha);
			Export.CurrentScenePart.Add(textureDesc, index);
		}

		public static void ExportMaterial(string name, object obj_array, int index)
		{
			Array array = obj_array as Array;
			// Input that is not an array is ignored without any message.
			if (array == null) { return; }
			MaterialDesc solidMaterialDesc = new MaterialDesc(name, array);
			Export.CurrentScenePart.Add(solidMaterialDesc, index);
		}
	}

	public class Mesh : vMesh
	{
		public vimexp.Guid m_linker_guid;
		public long m_hash;
		/// <summary>
		/// Holds one material per surface in surface order; CreateMeshWithMaterial and
		/// SplitMeshToComponents depend on that pairing.
		/// </summary>
		public List<MaterialDesc> _skinMaterials = new List<MaterialDesc>();
		public Mesh() { }
		/// <summary>
		/// obj_pos holds x, y, z for each vertex, and obj_surf holds triples of (material index,
		/// first face, face count). UV values are copied as given. Each surface's material is read
		/// from the current part by its index.
		/// </summary>
		public Mesh(object obj_pos, object obj_uv, object obj_surf, long hash, double maxFarSceneDistSq)
		{
			m_hash = hash;
			Array positions = obj_pos as Array;
			Array uvs = obj_uv as Array;
			Array surfaces = obj_surf as Array;
			int surfaceCount = surfaces.Length / 3;
			for (int i = 0; i < positions.Length / 3; i++)
			{
				AddPoint((double)positions.GetValue(i * 3), (double)positions.GetValue(i * 3 + 1), (double)positions.GetValue(i * 3 + 2), true);
			}
			foreach (double uv in uvs)
			{
				UV0.Add(uv);
			}
			for (int i = 0; i < surfaceCount; i++)
			{
				vimexp.SurfaceDef surface = new vimexp.SurfaceDef();
				int materialIndex = (int)surfaces.GetValue(i * 3);
				_skinMaterials.Add(Export.CurrentScenePart.m_materials[materialIndex]);
				surface.first_face = (int)surfaces.GetValue(i * 3 + 1);
				surface.face_count = (int)surfaces.GetValue(i * 3 + 2);
				data.surfaces.Add(surface);
			}
			// When no indices exist, each position gets its own running index, so every three
			// consecutive positions form one triangle.
			if (Indexes.Count == 0)
			{
				foreach (var position in Positions)
				{
					Indexes.Add((uint)Indexes.Count);
				}
			}
			// Runs last, after all points, UVs and surfaces are in place.
			CheckFarMesh(maxFarSceneDistSq);
			CalculateGuid(0);
		}
		/// <summary>
		/// Builds a fixed mesh from the inline coordinate table. Material 0 of the current part
		/// covers it as one surface, with one face for every three points.
		/// </summary>
		public void CreateMeshRoom()
		{
			float[] meshdata = new float[] { 1.6f, 1.0f, 1.6f, 1.0f, 1.0f, 1.6f, 1.6f, 1.6f, 1.6f, 1.0f, 1.0f, 1.6f, 1.0f, 1.6f, 1.6f, 1.6f, 1.6f, 1.6f, 1.6f, 1.0f, 1.0f, 1.6f, 1.6f, 1.0f, 1.0f, 1.0f, 1.0f, 1.0f, 1.6f, 1.0f, 1.0f, 1.0f, 1.0f, 1.6f, 1.6f, 1.0f, 1.0f, 1.0f, 1.6f, 1.0f, 1.0f, 1.0f, 1.0f, 1.6f, 1.0f, 1.0f, 1.0f, 1.6f, 1.0f, 1.6f, 1.0f, 1.0f, 1.6f, 1.6f, 1.6f, 1.0f, 1.6f, 1.6f, 1.6f, 1.0f, 1.6f, 1.0f, 1.0f, 1.6f, 1.0f, 1.6f, 1.6f, 1.6f, 1.6f, 1.6f, 1.6f, 1.0f, 1.6f, 1.6f, 1.0f, 1.6f, 1.6f, 1.6f, 1.0f, 1.6f, 1.0f, 1.0f, 1.6f, 1.0f, 1.6f, 1.6f, 1.6f, 1.0f, 1.6f, 1.6f, 1.6f, 1.0f, 1.0f, 1.0f, 1.0f, 1.0f, 1.6f, 1.0f, 1.6f, 1.0f, 1.0f, 1.0f, 1.0f, 1.0f, 1.6f, 1.6f, 1.0f, 1.0f };
			int iterator = 0;
			for (int i = 0; i < meshdata.Length; i += 3)
			{
				AddPoint(meshdata[i], meshdata[i + 1], meshdata[i + 2], true);
				iterator++;
				if (iterator == 3)
				{
					iterator = 0;
				}
			}
			_skinMaterials.Add(Export.CurrentScenePart.m_materials[0]);
			vimexp.SurfaceDef surface = new vimexp.SurfaceDef();
			surface.first_face = 0;
			surface.face_count = this.NumPoints / 3;
			data.surfaces.Add(surface);

			if (Indexes.Count == 0)
			{
				foreach (var poin in Positions)
				{
					Indexes.Add((uint)Indexes.Count);
				}
			}

			CalculateGuid(0);

		}
		/// <summary>
		/// Returns null when the material and surface lists differ in length. Otherwise it copies
		/// every face of each surface whose material has the given name into a new sequentially
		/// indexed mesh, with three points and six UV values per face. It relies on positions being
		/// laid out three per face in order. Example: matching surfaces (first 0, count 2) and
		/// (first 5, count 1) give 3 faces, 9 points and 18 UV values.
		/// </summary>
		public Mesh CreateMeshWithMaterial(string materialName)
		{
			if (_skinMaterials.Count != data.surfaces.Count)
			{
				return null;
			}
			Mesh componentMesh = new Mesh();
			MaterialDesc componentMaterial = null;
			for (int i = 0; i < _skinMaterials.Count; i++)
			{
				if (_skinMaterials[i].data.name == materialName)
				{
					componentMaterial = _skinMaterials[i];
					int firstFace = data.surfaces[i].first_face;
					int faceCount = data.surfaces[i].face_count;
					for (int face = firstFace; face < firstFace + faceCount; face++)
					{
						componentMesh.AddPoint(Positions[face * 3], true);
						componentMesh.AddPoint(Positions[face * 3 + 1], true);
						componentMesh.AddPoint(Positions[face * 3 + 2], true);
						componentMesh.Indexes.Add((uint)componentMesh.Indexes.Count);
						componentMesh.Indexes.Add((uint)componentMesh.Indexes.Count);
						componentMesh.Indexes.Add((uint)componentMesh.Indexes.Count);
					}
					for (int face = firstFace; face < firstFace + faceCount; face++)
					{
						for (int uv = 0; uv < 6; uv++)
						{
							componentMesh.UV0.Add(UV0[face * 6 + uv]);
						}
					}
				}
			}
			// Only the last matching material is added, as one surface spanning every copied face.
			componentMesh._skinMaterials.Add(componentMaterial);
			vimexp.SurfaceDef surface = new vimexp.SurfaceDef();
			surface.first_face = 0;
			surface.face_count = componentMesh.Positions.Count / 3;
			componentMesh.data.surfaces.Add(surface);
			componentMesh.CheckFarMesh(Export.CurrentScenePart.MaxFarSceneDistScaledSquared);
			componentMesh.CalculateGuid(0);
			return componentMesh;
		}
		#region ============================================= POINT CLOUD =============================================
		/// <summary>
		/// Marks the mesh as points topology and adds its point count to the part's stats. It then
		/// gives the mesh a single points surface with a white material of transparency 1.0.
		/// </summary>
		public void SetUpAsPointCloud()
		{
			Indexes.Add(0);
			Indexes.Add(1);
			Indexes.Add(2);

			data.topology = vimexp.MeshDesc.TopologyType.Points;
			Export.CurrentScenePart.stats.geom.points += (ulong)NumPoints;

			MaterialDesc material_hater = new MaterialDesc(1.0f);
			_skinMaterials.Add(material_hater);

			var surface = new vimexp.SurfaceDef()
			{
				first_face = 0,
				face_count = 1,
				topology = vimexp.MeshDesc.TopologyType.Points
			};
			data.surfaces.Add(surface);
		}
		#endregion
		/// <summary>
		/// Adds each material to the current part, then adds a linker listing them in surface order
		/// and returns what Add gives for that linker.
		/// </summary>
		public int StoreMaterials()
		{
			vMaterialLinker sceneMaterialLinker = new vMaterialLinker();
			foreach (var material in _skinMaterials)
			{
				Export.CurrentScenePart.Add((SceneMaterial)material);
			}
			sceneMaterialLinker.SetMaterials(_skinMaterials);
			return Export.CurrentScenePart.Add(sceneMaterialLinker);
		}
		/// <summary>
		/// Runs the same final steps as the array constructor, for meshes filled point by point, as
		/// in point cloud export.
		/// </summary>
		public void End(double maxFarSceneDistSq)
		{
			CheckFarMesh(maxFarSceneDistSq);
			CalculateGuid(0);
		}
	}

	internal class PointCloudExporter
	{
		private readonly string _pointCloudName;
		private readonly string _pointCloudId;
		private readonly Export _export;
		private readonly Array _objProps;
		private readonly vim.Transform_d pcTransform;
		public PointCloudExporter(Array objProps, Export export)
		{
			_objProps = objProps;
			_export = export;
			// Taken from the part that is current when the exporter is built, before the child
			// part is pushed.
			pcTransform = Export.CurrentScenePart.m_cont.m_transform;
			// Uses the IFC name and falls back to ElementInfoStringID when no IFC name exists.
			_pointCloudName = ArchiCADEntityExport.getPropertyValue(objProps, "<IFC Attributes>Name")
												  ?? ArchiCADEntityExport.getPropertyValue(objProps, "ElementInfoStringID");
			_pointCloudId = ArchiCADEntityExport.getPropertyValue(objProps, "Id");
		}
		public void ExportPointClouds(string jString)
		{
			// The child part's id is a hash of name plus id, so the same element gives the same id
			// each time.
			string lod_guig = vim.Hash.Long(_pointCloudName + _pointCloudId, 0).ToString();
			vim.CadModelMergeData modelMergeData = null;
			vim.Transform_d identityTransofmrs = vim.Transform_d.CreateIdentity();
			Scene pc_scene = new Scene(_export.project.CreateScenePart(lod_guig, _pointCloudName, Export.CurrentScenePart?.Node, identityTransofmrs,
					 _pointCloudName, modelMergeData, new DefaultModelAttributesExporter((nodeId) => _export.nodesEntities.ExportEntityAttributesPointCloud(nodeId, BridgeVIM5.m_scene_name, _objProps))));

			_export.PushScene(pc_scene, lod_guig);
			PointCloudToMesh(jString);
			// PopScene closes the point cloud part and returns the previous part, which becomes
			// current again.
			Export.CurrentScenePart = _export.PopScene();

		}
		/// <summary>
		/// The JSON holds a "files" array of paths. Each existing file is read as 16-byte records:
		/// three floats for the position, then four colour bytes in blue, green, red order plus one
		/// unused byte. Each file is deleted once read. Colours are stored as 0-1 values in RGB
		/// order; for example bytes (255, 128, 0, x) give red 0, green about 0.502 and blue 1.0.
		/// Any exception stops the remaining files and is only logged.
		/// </summary>
		private void PointCloudToMesh (string jString)
		{
			try
			{
				JsonElement jfiles = JsonDocument.Parse(jString).RootElement.GetProperty("files");
				foreach (JsonElement point_file in jfiles.EnumerateArray())
				{
					string pc_path = point_file.GetString();
					if (File.Exists(pc_path))
					{
						Mesh mesh = new Mesh();
						using (BinaryReader reader = new BinaryReader(File.Open(pc_path, FileMode.Open)))
						{
							while (reader.BaseStream.Position != reader.BaseStream.Length)
							{
								vim.Vector3d vector = new vim.Vector3d((double)reader.ReadSingle(), (double)reader.ReadSingle(), (double)reader.ReadSingle());
								mesh.AddPoint(vector, true);
								var bgr = reader.ReadBytes(4);
								mesh.Colors.Add((double)(bgr[2]) / 255.0);
								mesh.Colors.Add((double)(bgr[1]) / 255.0);
								mesh.Colors.Add((double)(bgr[0]) / 255.0);
							}
						}
						File.Delete(pc_path);
						mesh.SetUpAsPointCloud();
						mesh.End(Export.CurrentScenePart.MaxFarSceneDistScaledSquared);
						Export.CurrentScenePart.AddPointCloudAsNode(_objProps, mesh, pcTransform);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Write("Exception occured during in method PointCloudToMesh: {0}", ex.ToString());
			}
		}
	}
	public class MeshContainer
	{
		#region Fields, properties and Constructor
		public Mesh m_mesh;
		public vim.Transform_d m_transform;
		public Dictionary<string, Mesh> m_SplitedMeshes = new Dictionary<string, Mesh>();
		public object m_props;

		/// <summary>
		/// o holds 12 doubles: the X, Y and Z basis vectors, then the origin, each as x, y, z.
		/// </summary>
		public MeshContainer(object o)
		{
			Array array = o as Array;
			m_transform = new vim.Transform_d()
			{
				BasisX = new vim.Vector3d { x = (Double)array.GetValue(0), y = (Double)array.GetValue(1), z = (Double)array.GetValue(2) },
				BasisY = new vim.Vector3d { x = (Double)array.GetValue(3), y = (Double)array.GetValue(4), z = (Double)array.GetValue(5) },
				BasisZ = new vim.Vector3d { x = (Double)array.GetValue(6), y = (Double)array.GetValue(7), z = (Double)array.GetValue(8) },
				Orig = new vim.Vector3d { x = (Double)array.GetValue(9), y = (Double)array.GetValue(10), z = (Double)array.GetValue(11) }
			};
		}
		#endregion
		#region Methods
		/// <summary>
		/// Builds at most one split mesh per distinct material name, and m_mesh must be set first.
		/// When material and surface counts differ, a warning is logged once and nothing is added
		/// for that name.
		/// </summary>
		public void SplitMeshToComponents()
		{
			foreach (MaterialDesc material in m_mesh._skinMaterials)
			{
				if (!m_SplitedMeshes.ContainsKey(material.data.name))
				{
					Mesh mesh_c = m_mesh.CreateMeshWithMaterial(material.data.name);
					if (mesh_c != null)
					{
						m_SplitedMeshes.Add(material.data.name, mesh_c);
					}
					else
					{
						Log.WarningOnce(1, "Warning! The number of surfaces and materials does not match");
					}
				}
			}
		}
		#endregion
	}
	/// <summary>
	/// Keeps only a texture's id and alpha flag, which MaterialDesc reads from the current part's
	/// textures.
	/// </summary>
	internal class TextureData
	{
		public vimexp.Guid Id;
		public bool hasAlpha = false;
		public TextureData(TextureDesc tex)
		{
			Id = tex.Id;
			hasAlpha = tex.hasAlpha;
		}
	}
	internal sealed class ArchiCadUnitInfo : UnitInfo
	{
		/// <summary>
		/// Fixes meters as the unit for this export.
		/// </summary>
		public ArchiCadUnitInfo() : base(vim.Units.Meters)
		{
		}
	}
}
