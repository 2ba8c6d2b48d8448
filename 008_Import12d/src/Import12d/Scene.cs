/*
 * Turns the nested XML of a 12d model into scene entities and geometry. Each Export method opens
 * an entity with StartEntity followed by PushEntity and closes it with DoneEntity, so nested calls
 * build a hierarchy: model, then string or primitive, then a geometry node for each mesh that
 * CloseLocal accepts. Every accepted mesh goes through the same sequence: add the mesh, store its
 * materials to get a skin id, record node data whose geometry origin is the mesh's vOffset, extend
 * the scene bounds, and close the geometry entity. Done finishes the entity export and drops it.
 */
using System.Xml;
using vimexp;
using vim;

using vm = vim;									// shortcut
using cx  = vimexp;								// shortcut

namespace Import12d
{
	using SceneStorageDesc = cx.Project.SceneStorageDesc;
	using HierarchyNodeType = ralveto.db.HierarchyNodeType;

	class Scene : cx.Scene
	{
		// Help to track hierarchy changes
		public Import12dEntityExport entityExport;


		public Scene(SceneStorageDesc sc, Imp12dUnitInfo unitInfo) : base(sc, unitInfo)
		{
			entityExport = new Import12dEntityExport(sc.EntityStorage);
		}



		public void Export12DModel(XmlNode itemModel) {
			// The model entity is opened first, so everything exported below nests under it.
			entityExport.StartEntity(itemModel, XML12d_ElementType.Model);
			PushEntity();

			foreach (XmlNode item in itemModel.ChildNodes) {
				if (item.Name == "name") {
					string category_name = item.InnerText;
					break;
				}
			}
			// Create Elements with Geometry if XmlNode is "primitive_3d"
			foreach (XmlNode item2 in itemModel.ChildNodes) {
				if (item2.Name == "children") {
					foreach (XmlNode item3 in item2.ChildNodes) {
						// Only primitive_3d, string_super and string_drainage children are
						// exported; other children and their contents are ignored.
						switch (item3.Name) {
							case "primitive_3d":
								ExportPrimitive3d(item3);
								break;
							case "string_super":
								ExportStringSuper(item3);
								break;
                            case "string_drainage":
                                ExportStringDrainage(item3);
                                break;
                        }
					}
				}
			}
			entityExport.DoneEntity();
		}



        void ExportStringDrainage(XmlNode string_drainage)
        {
            // Built before the drainage entity is opened. It is then asked for the underlying
            // string, the pits and the pipes, in that order, and each yields geometry nested under
            // the drainage entity.
            StringDrainage stringDrainage = new StringDrainage(string_drainage, this);
            entityExport.StartEntity(string_drainage, XML12d_ElementType.StringDrainage);
            PushEntity();

            // The underlying string becomes a geometry child only when its mesh is non-empty after
            // CloseLocal.
            if (stringDrainage.ProcessUnderlyingString(out Mesh mesh))
            {
                if (mesh.CloseLocal(MaxFarSceneDistScaledSquared))
                {
                    // Add Geometry to the Element
                    int stage = entityExport.StartEntity(string_drainage, XML12d_ElementType.Geometry);
                    PushEntity();

                    // The node data needs both this mesh id and the skin id from StoreMaterials.
                    int meshId = Add(mesh);

                    // Create and Add Materials
                    int skinId = mesh.StoreMaterials();

                    NodeData nodedata = new NodeData()
                    {
                        meshId = meshId,
                        meshCount = 1,
                        skinId = skinId,
                        geometryTransform = Transform_d.CreateIdentity(),
                        transform = Transform_d.CreateIdentity()
                    };
                    // The geometry transform is the identity moved to the mesh's vOffset, while
                    // the node transform stays the identity.
                    nodedata.geometryTransform.Orig = new Vector3d(mesh.vOffset.x, mesh.vOffset.y, mesh.vOffset.z);
                    // The node data is keyed by the hash of the mesh id, under the geometry
                    // entity's stage.
                    AddNodeData(mesh.Id.GetHashCode(), stage, nodedata, -1);

                    AddBBoxPoint(mesh, nodedata?.transform);

                    // Close Element
                    entityExport.DoneEntity();
                }

                
            }

            // Each pit gets its own geometry child, opened with the pit's key, and is skipped when
            // its mesh is empty.
            if (stringDrainage.ProcessPits(out var pits))
            {
                foreach (var pit in pits)
                {
                    if (pit.Value.CloseLocal(MaxFarSceneDistScaledSquared))
                    {
                        // Add Geometry to the Element
                        var stage = entityExport.StartEntity(pit.Key, XML12d_ElementType.Geometry);
                        PushEntity();

                        var meshId = Add(pit.Value);

                        // Create and Add Materials
                        var skinId = pit.Value.StoreMaterials();

                        var nodedata = new NodeData()
                        {
                            meshId = meshId,
                            meshCount = 1,
                            skinId = skinId,
                            geometryTransform = Transform_d.CreateIdentity(),
                            transform = Transform_d.CreateIdentity()
                        };
                        nodedata.geometryTransform.Orig = new Vector3d(pit.Value.vOffset.x, pit.Value.vOffset.y, pit.Value.vOffset.z);
                        AddNodeData(pit.Value.Id.GetHashCode(), stage, nodedata, -1);

                        AddBBoxPoint(pit.Value, nodedata?.transform);

                        // Close Element
                        entityExport.DoneEntity();
                    }
                }
            }

            // Pipes follow the same pattern as pits.
            if (stringDrainage.ProcessPipes(out var pipes))
            {
                foreach (var pipe in pipes)
                {
                    if (pipe.Value.CloseLocal(MaxFarSceneDistScaledSquared))
                    {
                        // Add Geometry to the Element
                        var stage = entityExport.StartEntity(pipe.Key, XML12d_ElementType.Geometry);
                        PushEntity();

                        var meshId = Add(pipe.Value);

                        // Create and Add Materials
                        var skinId = pipe.Value.StoreMaterials();

                        var nodedata = new NodeData()
                        {
                            meshId = meshId,
                            meshCount = 1,
                            skinId = skinId,
                            geometryTransform = Transform_d.CreateIdentity(),
                            transform = Transform_d.CreateIdentity()
                        };
                        nodedata.geometryTransform.Orig = new Vector3d(pipe.Value.vOffset.x, pipe.Value.vOffset.y, pipe.Value.vOffset.z);
                        AddNodeData(pipe.Value.Id.GetHashCode(), stage, nodedata, -1);

                        AddBBoxPoint(pipe.Value, nodedata?.transform);

                        // Close Element
                        entityExport.DoneEntity();
                    }
                }
            }

            // Closes the drainage entity opened at the start, after all of its geometry children.
            entityExport.DoneEntity();
        }


		void ExportStringSuper(XmlNode string_superNode) {
			entityExport.StartEntity(string_superNode, XML12d_ElementType.StringSuper);
			PushEntity ();
			Mesh mesh = new Mesh(string_superNode, XML12d_ElementType.StringSuper);
			// The element stays open even when its string yields no geometry; the inner geometry
			// entity is opened and closed only for a non-empty mesh.
			if (mesh.CloseLocal (MaxFarSceneDistScaledSquared)) {
				// Add Geometry to the Element
				int stage = entityExport.StartEntity(string_superNode, XML12d_ElementType.Geometry);
				PushEntity ();

				int meshId = Add(mesh);

				// Create and Add Materials
				int skinId = mesh.StoreMaterials();

				NodeData nodedata = new NodeData ( ) {
					meshId = meshId,
					meshCount = 1,
					skinId = skinId,
					geometryTransform = Transform_d.CreateIdentity(),
					transform = Transform_d.CreateIdentity()
				};
				nodedata.geometryTransform.Orig = new Vector3d(mesh.vOffset.x, mesh.vOffset.y, mesh.vOffset.z);
				AddNodeData(mesh.Id.GetHashCode(), stage, nodedata, -1);

				AddBBoxPoint(mesh, nodedata?.transform);
				
				// Close Element
				entityExport.DoneEntity();
			}
			entityExport.DoneEntity();
		}

		void ExportPrimitive3d(XmlNode itemPrimitive){
			entityExport.StartEntity(itemPrimitive, XML12d_ElementType.Primitive);
			PushEntity();

			// One material read from the primitive node is shared by all of its trimesh_3d meshes.
			Material mainMaterial = new Material(itemPrimitive);

			foreach (XmlNode itemPrim3d in itemPrimitive) {
				// Run through trimesh_3d Nodes
				if (itemPrim3d.Name == "trimesh_3d") {
					// Each trimesh_3d child becomes its own mesh and, if non-empty, its own
					// geometry entity.
					Mesh mesh = new Mesh (itemPrim3d, mainMaterial);
					if (mesh.CloseLocal (MaxFarSceneDistScaledSquared)) {
						// Add Geometry to the Element
						int stage = entityExport.StartEntity(itemPrim3d, XML12d_ElementType.Geometry);
						PushEntity ();

						int meshId = Add(mesh);

						// Create and Add Materials
						int skinId = mesh.StoreMaterials();

						NodeData nodedata = new NodeData ( ) {
							meshId = meshId,
							meshCount = 1,
							skinId = skinId,
							geometryTransform = Transform_d.CreateIdentity(),
							transform = Transform_d.CreateIdentity()
						};
						nodedata.geometryTransform.Orig = new Vector3d(mesh.vOffset.x, mesh.vOffset.y, mesh.vOffset.z);
						AddNodeData(mesh.Id.GetHashCode(), stage, nodedata, -1);

						AddBBoxPoint(mesh, nodedata?.transform);

						// Close Element
						entityExport.DoneEntity();
					}
				}
			}
			entityExport.DoneEntity();
		}

		// Export All element geometry into BULK DATA
		public void Done() {
			entityExport.Done();
			// entityExport is null from here on, so Done must be the last call on the scene.
			entityExport = null;
		}
	}
}
