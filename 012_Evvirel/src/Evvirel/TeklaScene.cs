/*
 * Turns Tekla model objects into scene nodes measured in millimetres. Each Add method builds a
 * MeshComponent from a part, bolt array or reinforcement and passes valid meshes to StoreNode.
 * StoreNode opens an entity in TeklaEntityExport, stores a one-material skin and the mesh, records
 * node data positioned by the mesh offset, grows the scene bounding box, and closes the entity
 * again. Done finishes the entity export and clears it, so the Add methods, which use
 * _entityExport through StoreNode, must be called before Done.
 */
using System;
using System.Collections.Generic;

using vim;
using vimexp;
using vim.Vimexp2;
using Tekla.Structures.Model;

namespace Evvirel
{
    class TeklaUnitInfo : UnitInfo
    {
        public TeklaUnitInfo() : base(Units.Mm)
        {
        }
    }

    class TeklaScene : Scene
    {
        public TeklaEntityExport _entityExport { get; private set; }
        private String sceneName;

        public TeklaScene(vimexp.Project.SceneStorageDesc sc, ObneRen.ExternalPsParser psParser) : base(sc, new TeklaUnitInfo())
        {
            // Makes sure the node has a bounding box before bbox is bound to it and points are
            // added.
            if (sc.node.aabb == null)
                sc.node.aabb = new vim.BoundingBoxXYZ();
            bbox = sc.node.aabb;
            // Entity export shares the scene's EntityStorage and uses the unit scale from
            // TeklaUnitInfo.
            _entityExport = new TeklaEntityExport(sc.EntityStorage, UnitInfo.Scale, psParser);
            sceneName = sc.node.DisplayName;
        }

        public void Push()
        {
            PushEntity();
        }

        public void AddReinforcement(ModelObject mo)
        {
            Reinforcement reinforcement = mo as Reinforcement;
            MeshComponent newMesh = new MeshComponent(reinforcement);
            if (newMesh.isValid)
                StoreNode(newMesh, mo);
        }

        public void AddPart(ModelObject mo)
        {
            MeshComponent newMesh = null;
            Part part = mo as Part;
            // The RAW solid is used; if the part has no solid, nothing is stored.
            Solid solid = part.GetSolid(Solid.SolidCreationTypeEnum.RAW);
            if (solid != null)
            {
                newMesh = new MeshComponent(solid);
                // If the solid gives an invalid mesh and the object is a Beam, the mesh is rebuilt
                // from the beam, limited by MaxFarSceneDistScaledSquared.
                if (!newMesh.isValid && mo is Beam)
                    newMesh = new MeshComponent(mo as Beam, MaxFarSceneDistScaledSquared);

                if (newMesh.isValid)
                    StoreNode(newMesh, mo);
            }
        }

        public void AddBoltArray(ModelObject mo)
        {
            MeshComponent newMesh = null;
            BoltGroup ba = mo as BoltArray; Solid solid = ba.GetSolid();
            if (solid != null)
            {
                newMesh = new MeshComponent(solid);
                if (!newMesh.isValid && mo is Beam)
                    newMesh = new MeshComponent(mo as Beam, MaxFarSceneDistScaledSquared);

                if (newMesh.isValid)
                    StoreNode(newMesh, mo);
            }
        }

        private void StoreNode(MeshComponent mesh, ModelObject mo)
        {
            // The entity is opened before the node is added and closed by DoneEntity at the end,
            // so each stored node belongs to exactly one entity.
            int entity_id = _entityExport.StartEntity(mo);

            PushEntity();

            // The skin holds a single material derived from the model object itself.
            List<MaterialDesc> mats = new List<MaterialDesc>() { new MaterialDesc(mo) };

            int skinId = StoreMaterial(mats);

            int meshId = Add(mesh);

            NodeData nd = new NodeData
            {
                meshId = meshId,
                meshCount = 1,
                skinId = skinId,
                geometryTransform = Transform_d.CreateIdentity(),
                transform = Transform_d.CreateIdentity()
            };
            // Replaces the identity transform with one built from the mesh offset, so vertices are
            // stored relative to vOffset and placed back by the node transform.
            nd.transform = Utils.GetTransform(mesh.vOffset);

            // The node is keyed by the Tekla numeric object ID together with the entity id.
            int node_id = AddNodeData(mo.Identifier.ID, entity_id, nd);
            AddBBoxPoint(mesh, nd == null ? null : nd.transform);
            _entityExport.DoneEntity();
        }

        /// <summary>
        /// Each material is added to the scene first, then a linker that refers to them is added;
        /// the linker's id is returned as the skin id.
        /// </summary>
        public int StoreMaterial(List<MaterialDesc> skinMats)
        {
            vMaterialLinker skin = new vMaterialLinker();
            foreach (var m in skinMats)
                Add(m);
            skin.SetMaterials(skinMats);
            return Add(skin);
        }

        public void Done()
        {
            // Finishes any open export work once; later calls find _entityExport null and do
            // nothing.
            if (_entityExport != null)
                _entityExport.Done();
            _entityExport = null;
        }
    }
}
