/*
 * Loads CAD scene parts from folder storage and wraps each in a per-placement instance.
 * CadPartRegular builds textures, materials and fragments, plus an index of object records that
 * are read on demand through file maps, plus a quantized BVH. CadPartPointCloud builds one
 * point-cloud material, its fragments and a PointCloudTree whose node array is filled from every
 * tree entry. InstanceCadPartRegular loads its shared part if needed, builds parallel per-object
 * arrays and opens the property database, pairing the part's Use with UnUse in UnLoad.
 * InstanceCadPart computes draw and collision matrices, and ClashesDataReg packs per-object clash
 * counts and per-BVH-node selection flags for clash searches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;
using amazon.lib;
using aux;
using messagesqueue;
using static ralveto.Project.Props5;
using vim;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using static ralveto.Utils.GlobalConfig;
using Plane = UnityEngine.Plane;
using Vector3 = vim.Vector3;
using Debug = UnityEngine.Debug;
using ralveto.ProjectExtensions.CadParts;
using ArrayStates = ralveto.Project.Props5.ArrayStates;

public sealed partial class SceneBuilder
{
	public class CadPartRegular : CadPart
	{
		/// <summary>
		/// One run of consecutive object records in a single storage blob: how many records it has,
		/// the resolved file path, and the byte offset of its first record.
		/// </summary>
		struct ObjectsItem
		{
			public int count;
			public String path;
			public long offset;
		}

		/// <summary>
		/// One entry per sceneDef.objs item, in order; getObject walks them to map a flat object
		/// index to a file position.
		/// </summary>
		ObjectsItem[] objectsItems;
		public QuantizedBvh tree;

		/// <summary>
		/// Byte size of one Object3Def record; it is the stride used to step from the run's offset
		/// to a record, and the length of each read.
		/// </summary>
		static readonly int marshalObjectSize=Marshal.SizeOf(typeof(vim.Object3Def));

		/// <summary>
		/// Sums the run counts, so valid indices for getObject are 0 to this value minus one; for
		/// runs of 3 and 5 it returns 8.
		/// </summary>
		public int countObjects() // for current LOD
		{
			int count = 0;
			foreach (var item in objectsItems)
				count += item.count;
			return count;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public unsafe ObjectMem getObject(int index) // from current LOD
		{
			for (int k = 0, kEnd=objectsItems.Length; k < kEnd; ++k)
			{
				var item = objectsItems[k];
				if (index < item.count)
				{
					// The file map is taken for the read and released right after, so it is held
					// only for this single record.
					var fileMap = SceneBuilder.THIS.fileMapManager.Use(item.path);
					Object3Def obj3def;
					fileMap.Read(item.offset+index*marshalObjectSize, (IntPtr)(&obj3def), marshalObjectSize);
					fileMap.UnUse();
					return new ObjectMem(obj3def);
				}
				index-=item.count;
			}
			return default;
		}

		/// <summary>
		/// Resolves each entry's file name once here, so getObject only needs the cached path.
		/// </summary>
		void createObjectsItems()
		{
			var arr = sceneDef.objs;
			objectsItems = new ObjectsItem[arr.Count];
			for (int k = 0; k < arr.Count; ++k)
			{
				var entry = arr[k];
				var item = new ObjectsItem
				{
					count = entry.items_count,
					path = getEntryFullFileName(entry.blob_index),
					offset = entry.offset,
				};
				objectsItems[k] = item;
			}
		}

		/// <summary>
		/// Only the first tree entry is read, and fillMemUsage likewise counts only that entry's
		/// length.
		/// </summary>
		void createTree()
		{
			var treeEntry = sceneDef.trees[0];
			using (var stream = storage.OpenEntry(getBlobPath(treeEntry.blob_index)))
			{
				stream.Position = treeEntry.offset;
				var br = new BinaryReader(stream);
				tree = new QuantizedBvh();
				// The stream is positioned at the entry's offset; DeSerialize reads the length
				// stored in the entry.
				tree.DeSerialize(br, (int)treeEntry.lenght);
			}
		}

		/// <summary>
		/// Builds the resources in the order textures, materials, fragments, object index, tree;
		/// `mirrored` is passed only to the materials.
		/// </summary>
		public override void Load(bool mirrored)
		{
			// ErrorLoad makes a failed part return immediately on every later call, so a load is
			// tried only once after a failure.
			if (Loaded || ErrorLoad)
				return;
			try
			{
				textures = TextureMem.CreateAll(this);
				materials = MaterialMem.CreateAll(this, mirrored);
				fragments = FragmentMem.CreateAll(this);
				createObjectsItems();
				createTree();
				Loaded=true;
			}
			catch (Exception exc)
			{
				Log.Write(exc.ToString());
				ErrorLoad=true;
				// UnLoad nulls everything that was built before the failing step, leaving the part
				// in its unloaded state.
				UnLoad();
			}
		}

		/// <summary>
		/// Logs any texture, material or fragment that is still counted as used, has a created
		/// instance or mesh, or still holds a buffer or loaded state.
		/// </summary>
		void check()
		{
			for (int i = 0; i < this.textures.Length; i++)
			{
				var texture = this.textures[i];
				if (texture.useCounter != 0 || texture.InstanceCreated || texture.buffer != null)
				{
					Log.Write($"TEXTURE {i} useCounter={texture.useCounter}, InstanceCreated={texture.InstanceCreated}, buffer={texture.buffer!=null}");
				}
			}
			for (int i = 0; i < this.materials.Length; i++)
			{
				var material = this.materials[i];
				if (material.useCounter != 0 || material.texturesAssigned)
				{
					Log.Write($"MATERIAL {material.mainTextureIndx},{material.bumpTextureIndx} useCounter={material.useCounter}, texturesAssigned={material.texturesAssigned}");
				}
			}
			for (int i = 0; i < this.fragments.Length; i++)
			{
				var fragment = this.fragments[i];
				if (fragment.useCounter != 0 || fragment.meshCreated || !fragment.IsNotLoaded)
				{
					Log.Write($"FRAGMENT useCounter={fragment.useCounter}, meshCreated={fragment.meshCreated}, state={fragment.loadState}");
				}
			}
		}

		/// <summary>
		/// Materials are updated first and textures are then swept with RemoveUnUsed; each array is
		/// skipped if it was never built or has been nulled by UnLoad.
		/// </summary>
		public override void CleanLeaksMaterialsAndTextures()
		{
			if (materials!=null)
			{
				foreach (var material in materials)
					material.Update(this, false);
			}
			if (textures!=null)
			{
				foreach (var texture in textures)
					texture.RemoveUnUsed();
			}
		}

		/// <summary>
		/// Drops references and clears Loaded but does not reset ErrorLoad.
		/// </summary>
		protected override void UnLoad()
		{
			textures = null;
			materials = null;
			fragments = null;
			objectsItems = null;
			tree = null;
			Loaded=false;
		}

		public override void Clear()
		{
			base.Clear();
			objectsItems = null;
			tree = null;
		}

		/// <summary>
		/// Estimates memory as item count times the per-item size plus 8 bytes for each item; the
		/// tree estimate is the byte length of the first tree entry.
		/// </summary>
		protected override void fillMemUsage()
		{
			memUsage.textures = getStorageItemsCount(sceneDef.textures) * (TextureMem.SIZEOF + 8);
			memUsage.materials = getStorageItemsCount(sceneDef.materials) * (MaterialMem.SIZEOF + 8);
			memUsage.fragments = getStorageItemsCount(sceneDef.fragments) * (FragmentMem.SIZEOF + 8);
			memUsage.tree = sceneDef.trees[0].lenght;
		}

		public CadPartRegular(Cad cad, ralveto.Project.CadPart prj_cad_part, FolderStorage3 storage) : base(cad, prj_cad_part, storage) {}
	}

	public class CadPartPointCloud : CadPart
	{
		public PointCloudTree tree;

		protected override void setStorage(FolderStorage3 storage)
		{
			base.setStorage(storage);
		}

		/// <summary>
		/// A point cloud part always has exactly one material, created in the point-cloud mode.
		/// </summary>
		void createMaterials()
		{
			var mat = new MaterialMem();
			mat.CreatePointCloid();
			materials = new MaterialMem[1];
			materials[0] = mat;
		}

		/// <summary>
		/// Validates the point-cloud descriptor and returns with tree left null on any mismatch,
		/// which Load then treats as a failed load. A missing version selects MAX_NODE_LEVEL 7 and
		/// a version of "1.7" selects 8; any other version is rejected. MAX_NODE_LEVEL is static,
		/// so the last part to load sets it for every tree.
		/// </summary>
		void createTree()
		{
			if (sceneDef.point_cloud_js == null)
			{
				Log.Write("create pointCloudTree : no sceneDef.point_cloud_js");
				return;
			}
			var mq = aux.LSingleton<MessagesQueue>.Instance;
			if (sceneDef.point_cloud_js.version == null)
			{
				PointCloudTree.MAX_NODE_LEVEL = 7;
				Log.Write("Using old scene (PointCloudTree.MAX_NODE_LEVEL = 7)");
				mq.AddPointCloudOldFormatMessage();
			}
			else
			{
				string AVAILABLE_POINTCLOUD_VERSION = "1.7";
				if (sceneDef.point_cloud_js.version != AVAILABLE_POINTCLOUD_VERSION)
				{
					Log.Write("Unexpected pointcloud version: " + sceneDef.point_cloud_js.version + ". expected: " + AVAILABLE_POINTCLOUD_VERSION);
					mq.AddPointCloudUnknownVersionMessage(sceneDef.point_cloud_js.version);
					return;
				}
				else
				{
					PointCloudTree.MAX_NODE_LEVEL = 8;
					Log.Write("PointCloudTree.MAX_NODE_LEVEL = 8");
				}
			}
			// hierarchyStepSize must equal MAX_NODE_LEVEL + 1, so it must be 8 when the version is
			// missing and 9 for version 1.7.
			if (sceneDef.point_cloud_js.hierarchyStepSize != PointCloudTree.MAX_NODE_LEVEL + 1)
			{
				Log.Write("create pointCloudTree : unsupported hierarchyStepSize={0}. must be {1}", sceneDef.point_cloud_js.hierarchyStepSize, PointCloudTree.MAX_NODE_LEVEL+1);
				return;
			}
			tree = new PointCloudTree(sceneDef.point_cloud_js);
			// Each tree entry holds whole fixed-size nodes; all entries are counted first so the
			// node array can be allocated once.
			long total = 0;
			var sizeof_node = Marshal.SizeOf(typeof(PointCloudTree.Node));
			foreach (var te in sceneDef.trees)
				total += te.lenght / sizeof_node;
			tree.nodes = new PointCloudTree.Node[total];
			PointCloudTree.Node node = new PointCloudTree.Node();
			long mm = 0;
			// Nodes from each entry are appended in entry order, with mm as the running write
			// position in the shared array.
			foreach (var te in sceneDef.trees)
			{
				using (var stream = storage.OpenEntry(getBlobPath(te.blob_index)))
				{
					stream.Position = te.offset;
					var br = new BinaryReader(stream);
					var aa = te.lenght / sizeof_node;
					for (int a = 0; a < aa; a++)
					{
						node.Read(br);
						tree.nodes[mm + a] = node;
					}
					mm += aa;
				}
			}
		}

		/// <summary>
		/// Unlike the regular part, a run of createTree that throws nothing can still fail, by
		/// leaving tree null; both paths set ErrorLoad and unload.
		/// </summary>
		public override void Load(bool mirrored)
		{
			if (Loaded || ErrorLoad)
				return;
			try
			{
				createMaterials();
				fragments = FragmentPointCloud.CreateAll(this);
				createTree();
				if (tree == null)
				{
					ErrorLoad=true;
					UnLoad();
				}
				else
				{
					Loaded=true;
				}
			}
			catch (Exception exc)
			{
				Log.Write(exc.ToString());
				ErrorLoad=true;
				UnLoad();
			}
		}

		protected override void UnLoad()
		{
			materials = null;
			fragments = null;
			tree = null;
			Loaded=false;
		}

		public override void Clear()
		{
			base.Clear();
			tree = null;
		}

		/// <summary>
		/// The tree estimate rounds each entry down to whole nodes; an entry of 100 bytes with
		/// 24-byte nodes counts 4 nodes, that is 96 bytes.
		/// </summary>
		protected override void fillMemUsage()
		{
			memUsage.fragments = getStorageItemsCount(sceneDef.fragments) * (8 + FragmentPointCloud.SIZEOF);
			long total = 0;
			var sizeof_node = Marshal.SizeOf(typeof(PointCloudTree.Node));
			foreach (var te in sceneDef.trees)
				total += te.lenght / sizeof_node;
			memUsage.tree = total * sizeof_node;
		}

		public CadPartPointCloud(Cad cad, ralveto.Project.CadPart prj_cad_part, FolderStorage3 storage) : base(cad, prj_cad_part, storage) {}
	}

	/// <summary>
	/// Per-placement state for a CAD part: its matrices, culling planes, visibility colors,
	/// database connection and unload status.
	/// </summary>
	public class InstanceCadPart
	{
		public bool Loaded { get; protected set; }
		/// <summary>
		/// Drawing is allowed only while the instance is loaded and no unload is in progress.
		/// </summary>
		public bool AccessibleDraw => Loaded && this.unloadState==UnloadState.None;
		public bool AccessibleProps => this.dbc!=null;
		public bool HasGeometry => CadPartBase?.sceneDef!=null;

		public virtual CadPart CadPartBase => null;

		public Plane[] plane6 = new Plane[6];
		public Plane[] plane7 = new Plane[7];
		public Plane[] plane12 = new Plane[12];
		public Plane[] shadow = new Plane[6];

		public bool Invisible;
		public string Name;
		public Transform_d transform;
		public Vector3d sceneCenterD;
		public Transform_d transform_collision;
		public Matrix4x4 matrix;
		public Matrix4x4 matrix_inverse;
		public MemUsage memUsage;
		/// <summary>
		/// Declared volatile so that writes made on one thread are seen by reads made on another.
		/// </summary>
		public volatile UnloadState unloadState;
		public DBConnection dbc;
		public EntityID entityID;
		public int index;
		public int visible_color;
		public int thread_visible_color;
		
		public struct MemUsage
		{
			public long ofragments;
			public long objects;
			public long prop_states;
			public long prop_map;
			public long db;

			public long all { get { return ofragments+objects+prop_states+prop_map+db; } }
		}

		public enum UnloadState
		{
			None,
			Request,
			Wait,
			Done
		}

		/// <summary>
		/// Builds the basis matrix from the transform, premultiplies by the CAD matrix, conjugates
		/// with the model matrix as transpose × m × model, then subtracts the viewer offset from
		/// the translation column. The inverse is cached for later use.
		/// </summary>
		public void setMatrices(Matrix4x4 modelMatrix, Matrix4x4 cad_matrix, Transform_d tr, Vector3d offsetViewerCS)
		{
			Matrix4x4 m1=SheetsHelper.BuildMatrix((tr.BasisX, tr.BasisY, tr.BasisZ, tr.Orig));
			m1=cad_matrix*m1;
			m1=modelMatrix.transpose*m1*modelMatrix;
			var v=m1.GetColumn(3);
			v.x-=(float)offsetViewerCS.x;
			v.y-=(float)offsetViewerCS.y;
			v.z-=(float)offsetViewerCS.z;
			m1.SetColumn(3, v);
			matrix=m1;
			matrix_inverse=matrix.inverse;
		}

		/// <summary>
		/// Composes the CAD matrix with the node matrix and conjugates the result by the model
		/// matrix. It also builds the same matrix with the translation removed and the origin
		/// mapped through TransformVectorInv, and logs when the two differ; the first result is
		/// returned.
		/// </summary>
		public static ralveto.Matrix4 makeMatrix(Transform_d modelMatrix, Transform_d cad_matrix, Transform_d node_tr, ralveto.Matrix4 north_rotation)
		{
			var node_matrix = node_tr.ToMatrix4();
			var cad_matrix_bin = cad_matrix.ToMatrix4();
			var modelMatrix_bin = modelMatrix.ToMatrix4();
			var cad_node = cad_matrix_bin*node_matrix;
			var orig = cad_node.GetPosition();
			
			var res = modelMatrix_bin.transpose() * cad_node * modelMatrix_bin;
			
			cad_node.SetPosition(new vim.Vector3d());
			var dbg_res = modelMatrix_bin.transpose() * cad_node * modelMatrix_bin;
			var dbg_orig = modelMatrix.TransformVectorInv(orig);
			dbg_res.SetPosition(dbg_orig);
			if (res != dbg_res)
				Debug.Log("makeMatrix: res!=dbg_res");

			return res;
		}

		/// <summary>
		/// Places the node at sceneCenter, with the composition order chosen by cad_3d_optimize,
		/// and builds the collision matrix. With no viewer offset, it stores both double-precision
		/// transforms. With an offset, it only shifts the collision translation by that offset. The
		/// Unity draw matrix and its inverse come from that collision matrix, and its translation
		/// is returned.
		/// </summary>
		public Vector3d setMatrices_d(Transform_d modelMatrix, Transform_d cad_matrix, ralveto.Matrix4 north_rotation, Transform_d node_tr, 
			Vector3d sceneCenter, Vector3d? offsetViewerCS, bool invisible)
		{
			sceneCenterD=Vector3.ConvertToViewerD(sceneCenter);
			var object_translate = Transform_d.CreateTranslation(sceneCenter.x, sceneCenter.y, sceneCenter.z);
			var node_cad_transform = cad_3d_optimize ? Transform_d.RelToAbs(node_tr, object_translate) : Transform_d.RelToAbs(object_translate, node_tr);
			var transform_collision_bin = makeMatrix(modelMatrix, cad_matrix, node_cad_transform, north_rotation);
			if (offsetViewerCS==null)
			{
				transform = new Transform_d(makeMatrix(modelMatrix, cad_matrix, node_tr, north_rotation), true);
				transform_collision = new Transform_d(transform_collision_bin, true);
			}
			else
			{
				var vec = transform_collision_bin.GetPosition();
				vec -= offsetViewerCS.Value;
				transform_collision_bin.SetPosition(vec);
			}
			// Create matrix to draw
			var position = transform_collision_bin.GetPosition();
			int matrixMethod0123 = 0;
			if (matrixMethod0123 == 0)
				matrix = transform_collision_bin.toUnity2();
			else if (matrixMethod0123 == 1)
				matrix = transform_collision_bin.toUnity2Tr();
			else if (matrixMethod0123 == 2)
				matrix = transform_collision_bin.toUnity2Pos2();
			// The translation is logged only on the path without a viewer offset.
			if (offsetViewerCS==null)
				Log.Write(LogFlag.OneTimeMessages, $"matrix: {position}");
			matrix_inverse=matrix.inverse;
			return position;
		}

		public virtual void Load() { Loaded=true; }
		/// <summary>
		/// Resetting unloadState returns the instance to the state in which AccessibleDraw depends
		/// on Loaded alone.
		/// </summary>
		public virtual void UnLoad() { Loaded=false; unloadState=UnloadState.None; }
		public virtual void Clear() {}

		public override string ToString()
		{
			return Name;
		}
	}

	/// <summary>
	/// A read-write view of one object's entries in the instance's per-object arrays; it holds no
	/// data of its own.
	/// </summary>
	public readonly struct ObjRegularVisualProps
	{
		readonly InstanceCadPartRegular _cadPartRegular;
		readonly int _indxObj;
		
		public ObjRegularVisualProps(InstanceCadPartRegular cadPartRegular, int indxObj)
		{
			this._cadPartRegular = cadPartRegular;
			this._indxObj = indxObj;
		}

		public int StrategyTick
		{
			get => _cadPartRegular.strategy_ticks[_indxObj];
			set => _cadPartRegular.strategy_ticks[_indxObj] = value;
		}
		
		public int VisibleColor
		{
			get => _cadPartRegular.visible_colors[_indxObj];
			set => _cadPartRegular.visible_colors[_indxObj] = value;
		}

		public int ThreadVisibleColor
		{
			get => _cadPartRegular.thread_visible_colors[_indxObj];
			set => _cadPartRegular.thread_visible_colors[_indxObj] = value;
		}
	}

	/// <summary>
	/// Like ObjRegularVisualProps, but it also exposes the object's constants; the `as` cast leaves
	/// instanceCadPart null for instances that are not regular, so IsValid is false.
	/// </summary>
	public struct ObjRegularAccess
	{
		public InstanceCadPartRegular instanceCadPart;
		public int indxObj;
		
		/// <summary>
		/// The object arrays are null before Load and after UnLoad, so IsValid must be checked
		/// before using Const or the color properties.
		/// </summary>
		public bool IsValid => instanceCadPart?.objConsts!=null;
		public ObjRegularConst Const => instanceCadPart.objConsts[indxObj];
		
		public int strategy_tick { get => instanceCadPart.strategy_ticks[indxObj]; set => instanceCadPart.strategy_ticks[indxObj]=value; }
		public int visible_color { get => instanceCadPart.visible_colors[indxObj]; set => instanceCadPart.visible_colors[indxObj]=value; }
		public int thread_visible_color  { get=>instanceCadPart.thread_visible_colors[indxObj]; set=>instanceCadPart.thread_visible_colors[indxObj]=value;}
			
		public ObjRegularAccess(InstanceCadPart instanceCadPart, int indxObj)
		{
			this.instanceCadPart = instanceCadPart as InstanceCadPartRegular;
			this.indxObj = indxObj;
		}
	}

	public partial class InstanceCadPartRegular : InstanceCadPart
	{
		public CadPartRegular cadPart;
		/// <summary>
		/// Sized to the total fragment count over all objects; each object's slice starts at its
		/// ofragment_index.
		/// </summary>
		public Fragment[] ofragments;
		public ObjRegularConst[] objConsts;
		public int[] thread_visible_colors;
		public int[] strategy_ticks;
		public int[] visible_colors;
		public byte[] saveR_colors, saveG_colors, saveB_colors;
		public ClashesDataReg clashesData;
		public QuantizedBvh.WalkerFrontToBackPlanes walkerFrontToBackPlanes = new QuantizedBvh.WalkerFrontToBackPlanes();
		public QuantizedBvh.WalkerFrontToBackPlanes walkerFrontToBackPlanesShadow = new QuantizedBvh.WalkerFrontToBackPlanes();
		
		public QuantizedBvh BvhTree { get => cadPart.tree; }
		public override CadPart CadPartBase => cadPart;

		/// <summary>
		/// Allocates one slot per object in each parallel array. It then reads every object record
		/// to compute a hash of its fragments' topology and its slice in ofragments.
		/// ofragment_index is the running sum of fragment counts; objects with 2 and 3 fragments
		/// get indices 0 and 2, and 5 slots in total.
		/// </summary>
		void createObjects()
		{
			var count = cadPart.countObjects();
			objConsts = new ObjRegularConst[count];
			thread_visible_colors = new int[count];
			strategy_ticks = new int[count];
			visible_colors = new int[count];
			saveR_colors = new byte[count];
			saveG_colors = new byte[count];
			saveB_colors = new byte[count];
			
			int tot_fragments_count = 0;
			for (var a = 0; a < count; ++a)
			{
				var Object3Def = cadPart.getObject(a);
				var mesh_hash = 0;
				// get mesh_hash based on topology params
				unchecked
				{
					// Each fragment's topology, exist, vertex count and index count are mixed in
					// by multiply then xor, in fragment order; unchecked lets overflow wrap.
					mesh_hash = (int)2166136261;
					int ifr=Object3Def.fragment_index;
					for (int k = 0; k < Object3Def.fragment_count; ++k)
					{
						var frag3def = ((cadPart.fragments[ifr++] as FragmentMem).def);
						mesh_hash = mesh_hash * 16777619 ^ (int)(frag3def.topology);
						mesh_hash = mesh_hash * 16777619 ^ (int)(frag3def.exist);
						mesh_hash = mesh_hash * 16777619 ^ (int)(frag3def.verticesCount);
						mesh_hash = mesh_hash * 16777619 ^ (int)(frag3def.indicesCount);
					}
				}
				objConsts[a] = new ObjRegularConst
				{
					fragment_index=Object3Def.fragment_index,
					fragment_count=Object3Def.fragment_count,
					ofragment_index=tot_fragments_count,
					mesh_hash=mesh_hash,
				};
				// Bit 0 of the object's bits sets the initial visible color to 32; otherwise it is
				// 0.
				visible_colors[a]=(Object3Def.bits & 1) != 0 ? 32 : 0;
				tot_fragments_count+=Object3Def.fragment_count;
			}
			ofragments = new Fragment[tot_fragments_count];
		}

		/// <summary>
		/// Loads the shared part if needed, builds object data, then opens the property database,
		/// whose object-to-entity map must have one entry per object. `flag` records that this call
		/// loaded the part, so that each failure path calls UnUse on it. On a database error, the
		/// load either stops silently with Loaded false or throws, depending on the ignore-errors
		/// setting.
		/// </summary>
		public override void Load()
		{
			if (Loaded)
				return;
			bool flag=false;
			if (!cadPart.Loaded)
			{
				flag=true;
				// Mirrored materials are requested when this instance's matrix has the wrong
				// winding; a part already loaded by another instance keeps whatever it was loaded
				// with.
				cadPart.Load(this.matrix.HasWrongWinding());
				if (!cadPart.Loaded)
					return;
			}
			try
			{
				createObjects();
			}
			catch (Exception exc)
			{
				Log.Write(exc.ToString());
				UnLoad();
				if (flag)
					cadPart.UnUse();
				return;
			}
			var err = ralveto.Project.Props5.DBConnection.Open(cadPart.prj_cad_part, SQLiteIcu.ActionInit, false, out dbc);
			if (err.IsOk && dbc!=null)
			{
				dbc.ownerObject = this;
				// objectToEntityMap is indexed by object index in the clash code, so its length
				// must match the object count exactly.
				if (dbc.objectToEntityMap.Length != objConsts.Length)
				{
					Log.Write("OOPS !!! InstanceCadPartRegular: dbc.objectToEntityMap.Length ({0}) != objects.Length ({1})", dbc.objectToEntityMap.Length, objConsts.Length);
					Log.Write("  cad : '"+cadPart.cad.Name+"', prj_cad_part.UUID: '"+cadPart.prj_cad_part.UUID+"'");
					UnLoad();
					if (flag)
						cadPart.UnUse();
					if (ralveto.Utils.GlobalConfig.IgnoreSceneError(ConfigFile.IgnoreErrors.InvalidSceneDbc))
					{
						Log.Write("  skip loading");
						return;
					}
					throw new SceneCorruptedException(string.Format(UserText.SceneCorruptedError, cadPart.cad.Name));
				}
			}
			else
			{
				Log.Write("InstanceCadPartRegular.OpenDB error: {0}", err.ToString());
				Log.Write("  cad : '"+cadPart.cad.Name+"', prj_cad_part.UUID: '"+cadPart.prj_cad_part.UUID+"'");
				UnLoad();
				if (flag)
					cadPart.UnUse();
				if (ralveto.Utils.GlobalConfig.IgnoreSceneError(ConfigFile.IgnoreErrors.InvalidSceneDbc))
				{
					Log.Write("  skip loading");
					return;
				}
				throw new SceneCorruptedException(string.Format(UserText.SceneCorruptedError, cadPart.cad.Name));
			}
			// Use is called only on full success, and it is balanced by the UnUse in UnLoad, which
			// runs only when Loaded is true.
			cadPart.Use();
			Loaded=true;
		}

		/// <summary>
		/// clear runs unconditionally, disposing the database and dropping the arrays even when the
		/// instance never finished loading. The part is released only if it was loaded.
		/// </summary>
		public override void UnLoad()
		{
			clear();
			if (Loaded)
			{
				Loaded=false;
				if (unloadState == UnloadState.Done)
					// only do cleanup leak detection if unload was requested
					cadPart.CleanLeaksMaterialsAndTextures();
				unloadState=UnloadState.None;
				cadPart.UnUse();
			}
		}

		void clear()
		{
			objConsts = null;
			thread_visible_colors = null;
			strategy_ticks = null;
			visible_colors = null;
			saveR_colors = null;
			saveG_colors = null;
			saveB_colors = null;
			ofragments = null;
			if (dbc!=null)
			{
				dbc.Dispose();
				dbc = null;
			}
		}

		public override void Clear()
		{
			clear();
			cadPart = null;
		}

		/// <summary>
		/// Rough per-object byte estimates taken from the scene definition; they can be computed
		/// before any load, which is why the constructor calls this.
		/// </summary>
		void fillMemUsage()
		{
			var objs_count = cadPart.getStorageItemsCount(cadPart.sceneDef.objs);
			memUsage.ofragments = objs_count * 8;
			memUsage.objects = objs_count * (4 * 6);
			memUsage.prop_map = objs_count * 4;
			memUsage.prop_states = objs_count / 8 * 7;
			memUsage.db = 201852;
		}

		public InstanceCadPartRegular(CadPartRegular cadPart, int index)
		{
			this.cadPart=cadPart;
			this.index=index;
			fillMemUsage();
		}

		/// <summary>
		/// An existing clash data object keeps its arrays and only drops its ignore lists. A new
		/// one is created only when a database connection exists.
		/// </summary>
		public bool TryInitClashesData() // returns false if there are no properties for this cad part
		{
			if (clashesData != null)
			{
				clashesData.bothIgnore = null;
				clashesData.bothAttribIgnore = null;
			}
			else if (AccessibleProps)
			{
				clashesData = new ClashesDataReg(this);
				clashesData.Init(this);
			}
			return clashesData != null;
		}

		public sealed partial class ClashesDataReg : ClashesData
		{
			private InstanceCadPartRegular instanceCadPartRegular;
			private ArrayStates clashedObjsStates;
			private int clashedObjStatesWidth;

			public List<ArrayStates> bothIgnore;
			public List<DBConnection.CachedAttrib> bothAttribIgnore;

			/// <summary>
			/// The count saturates: with a width of 2, the maximum is 3, and an increment from 3
			/// leaves the bits unchanged.
			/// </summary>
			public void IncNumObjClashes(int objIdx)
			{
				var numObjClashes = GetNumObjClashes(objIdx);
				var maxCount = (1 << clashedObjStatesWidth) - 1;
				if (numObjClashes + 1 <= maxCount)
				{
					for (var i = clashedObjStatesWidth; --i >= 0;)
					{
						var b = ((numObjClashes + 1) & (1 << i)) != 0;
						clashedObjsStates.Set(objIdx * clashedObjStatesWidth + i, b);
					}
				}
			}

			/// <summary>
			/// Walks objects in index order, grouping consecutive objects that map to the same
			/// entity and summing their clash counts. It yields a group's first object index when
			/// the sum is below requiredObj and the entity is selected in the given set. With map
			/// [7,7,9] and counts [0,1,0], requiredObj 2 yields 0 (if 7 is selected) and 2 (if 9 is
			/// selected).
			/// </summary>
			public IEnumerable<int> GetSelectedClashedObjsEnumerator(int searchSetIndex, int requiredObj)
			{
				var numObjs = clashedObjsStates.Count / clashedObjStatesWidth;
				var objIdx = 0; // index of first object from a container
				var baseIdx = 0; // base object index for accumulating numObjClashes
				var dbc = instanceCadPartRegular.dbc;
				var refedEntityId = dbc.objectToEntityMap[objIdx];
			    var accumObjClashes = GetNumObjClashes(objIdx);
			    for (objIdx = 1; objIdx < numObjs; objIdx++)
				{
					var entityId = dbc.objectToEntityMap[objIdx];
					if (entityId != refedEntityId)
					{
						if (accumObjClashes < requiredObj && selectedItemsForTest[searchSetIndex].IsSet(refedEntityId))
							yield return baseIdx;
						baseIdx = objIdx;
						refedEntityId = entityId;
						accumObjClashes = 0;
					}
					accumObjClashes += GetNumObjClashes(objIdx);
				}
				// The last group never meets an entity change inside the loop, so it is checked
				// here.
				if (accumObjClashes < requiredObj && selectedItemsForTest[searchSetIndex].IsSet(refedEntityId))
					yield return baseIdx;
			}

			/// <summary>
			/// Rebuilds the count from its bits; with width 3 and bits 0 and 2 set, it returns 5.
			/// </summary>
			public int GetNumObjClashes(int objIdx)
			{
				var result = 0;
				for (var i = clashedObjStatesWidth; --i >= 0;)
				{
					if (clashedObjsStates.IsSet(objIdx * clashedObjStatesWidth + i))
						result |= 1 << i;
				}
				return result;
			}

			/// <summary>
			/// Returns the total of all objects' clash counts; with a width of 1, each set bit is
			/// one clash, so counting set bits is enough.
			/// </summary>
			public int NumObjClashes()
			{
				if (clashedObjStatesWidth == 0 || clashedObjsStates == null)
				{
					if (IsExistSelected())
						Debug.LogWarning("No clashedObjsStates for IsExistSelected() == true. Strange...");
					return 0;
				}
				if (clashedObjStatesWidth == 1)
					return clashedObjsStates.CountSetted; // fast path
				var count = 0;
				for (var i = clashedObjsStates.Count / clashedObjStatesWidth; --i >= 0;)
					count += GetNumObjClashes(i);
				return count;
			}

			/// <summary>
			/// The width is the number of bits needed to hold requiredNumObj; 5 gives 5, 2, 1, 0,
			/// so width 3. The array is reallocated only when the width changes and is cleared in
			/// every case. A required count of 0 gives width 0, which keeps any old array.
			/// </summary>
			public void ResetClashedObjStates(int requiredNumObj)
			{
				var requiredWidth = 0;
				while (requiredNumObj != 0)
				{
					requiredWidth++;
					requiredNumObj /= 2;
				}
				if (requiredWidth != clashedObjStatesWidth)
				{
					clashedObjStatesWidth = requiredWidth;
					if (clashedObjStatesWidth > 0)
						clashedObjsStates = new ArrayStates(instanceCadPartRegular.objConsts.Length * clashedObjStatesWidth);
				}
				if (clashedObjsStates != null)
					clashedObjsStates.Reset();
			}

			public override InstanceCadPart InstanceCadPart => instanceCadPartRegular;

			/// <summary>
			/// With no argument, it tests both selection sets; false tests set 0 and true tests set
			/// 1.
			/// </summary>
			public bool IsExistSelected(bool? B = default(bool?))
			{
				if (!B.HasValue)
					return selectedItemsForTest[0].CachedCountSetted > 0 || selectedItemsForTest[1].CachedCountSetted > 0;
				return selectedItemsForTest[B == false ? 0 : 1].CachedCountSetted > 0;
			}

			/// <summary>
			/// Both node-flag arrays are cleared and their revision bumped even when nothing is
			/// selected, so readers can see that the flags changed.
			/// </summary>
			public void FillTreeStates()
			{
				treeStates[0].Reset();
				treeStates[0].IncRevision();
				treeStates[1].Reset();
				treeStates[1].IncRevision();
				if (selectedItemsForTest[0].CachedCountSetted == 0 && selectedItemsForTest[1].CachedCountSetted == 0)
					return;
				fillTreeStates(0);
			}

			/// <summary>
			/// Post-order walk: leaves flag themselves from their object's entity, and inner nodes
			/// take the OR of their children's bits.
			/// </summary>
			int fillTreeStates(int nodeIndex) // returns bit 1 - item of the first set is in node, 2 - item of the second set is in node
			{
				var tree = instanceCadPartRegular.cadPart.tree;
				if (tree.isLeafNode(nodeIndex))
				{
					tree.getNodeInfo(nodeIndex, out var partId, out var triangleIndex, out var _);
					// The object index is rebuilt from the leaf's part id and triangle index; part
					// 1, triangle 2 gives 65538. Indices outside the object range count as neither
					// set.
					var indxObj = (partId << 16) | triangleIndex;
					if (indxObj < 0 || indxObj >= instanceCadPartRegular.objConsts.Length)
						return 0;
					var entityID = instanceCadPartRegular.dbc.objectToEntityMap[indxObj];
					var result = 0;
					if (selectedItemsForTest[0].IsSet(entityID))
					{
						result |= 1;
						treeStates[0].Set(nodeIndex, true);
					}
					if (selectedItemsForTest[1].IsSet(entityID))
					{
						result |= 2;
						treeStates[1].Set(nodeIndex, true);
					}
					return result;
				}
				else
				{
					var left = fillTreeStates(tree.getLeftNode(nodeIndex));
					var right = fillTreeStates(tree.getRightNode(nodeIndex));
					var both = left | right;
					if ((both & 1) != 0)
						treeStates[0].Set(nodeIndex, true);
					if ((both & 2) != 0)
						treeStates[1].Set(nodeIndex, true);
					return both;
				}
			}

			/// <summary>
			/// Must run before FillTreeStates, because it sizes the selection sets by the
			/// database's hierarchy count and the node flags by the BVH node count.
			/// </summary>
			public void Init(InstanceCadPartRegular instanceCadPartRegular)
			{
				var objCount = instanceCadPartRegular.dbc.IsSelectedStatesInHierarchy.Count;
				selectedItemsForTest[0] = new ArrayStates(objCount);
				selectedItemsForTest[1] = new ArrayStates(objCount);
				treeStates[0] = new ArrayStates(instanceCadPartRegular.cadPart.tree.m_quantizedContiguousNodes.Length);
				treeStates[1] = new ArrayStates(instanceCadPartRegular.cadPart.tree.m_quantizedContiguousNodes.Length);
			}

			internal override FindPairsProcess CreateFindPairsProcess(InstanceCadPart instA, InstanceCadPartRegular instB, ClashesPairRules rules, ProgressData progress, Func<ClashesPair, bool> accum)
			{
				return new FindPairsProcessReg(instA as InstanceCadPartRegular,  instB,  rules,  progress,  accum);
			}
		}
	}
}
