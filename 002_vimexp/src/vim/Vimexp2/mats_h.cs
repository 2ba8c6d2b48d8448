/*
 * Scene objects for materials and for the component that links an object to its materials. Neither
 * writes bytes to the stream: Save appends the material description or the component to the
 * SceneDef, which the saver serializes when the file is closed. Ids can be derived from content,
 * so equal content gives equal ids.
 */
using System;
using System.IO;
using vim.Vimexp2;
using vimexp;
using SceneMaterialDesc = vimexp.MaterialDesc;
using SComp = vimexp.Component;

namespace vim.Vimexp2 {
    using ComponentType = vimexp.ComponentType;

    public class SceneMaterial : IVIMEXP_Object {

        public readonly SceneMaterialDesc data = new SceneMaterialDesc() { id = default };

        public VIMEXP_TYPE VIMEXP_object_type => VIMEXP_TYPE.MATERIAL;
        public ushort VIMEXP_object_version => 1;
        public vimexp.Guid Id { get => data.id; set => data.id = value; }

        /// <summary>
        /// Keeps an id that is already set; otherwise derives one from the properties below, so
        /// identical materials share an id.
        /// </summary>
        public void CalculateId() {
            if(Id.IsEmpty())
                Id = vimexp.Utils.LongToGUID(GetHash(), 0);
        }

        ulong GetHash() {
            // Values are appended as text, without separators and in this fixed order; changing
            // the order or the set of values changes every derived id.
            var hashable = new System.Text.StringBuilder();
            if(!string.IsNullOrEmpty(data.name))
                hashable.Append(data.name);

            hashable.Append(data.diffuse_color.x);
            hashable.Append(data.diffuse_color.y);
            hashable.Append(data.diffuse_color.z);

            hashable.Append(data.tint_color.x);
            hashable.Append(data.tint_color.y);
            hashable.Append(data.tint_color.z);

            hashable.Append(data.diffuse_map_id);
            hashable.Append(data.bump_map_id);

            hashable.Append(data.roughness);
            hashable.Append(data.transparency);

            hashable.Append(data.offset.x);
            hashable.Append(data.offset.y);
            hashable.Append(data.cullMode);
            return Hash.Long(hashable.ToString());
        }

        public bool Save(BinaryWriter writer, vimexp.SceneDef sceneDef) {
            if(sceneDef.materials == null)
                sceneDef.materials = new System.Collections.Generic.List<vimexp.MaterialDesc>();
            sceneDef.materials.Add(data);
            return true;
        }
    }

    public class vMaterialLinker : IVIMEXP_Object, IComponent {

        public readonly SComp data = new SComp() { 
            type = ComponentType.MATERIALS,
            materials = new System.Collections.Generic.List<vimexp.Guid>()
        }; 

        static readonly vimexp.Guid matLinkGuid 
            = vimexp.Utils.LongToGUID(0, Hash.Long("MaterialLinkerComp"));

        public VIMEXP_TYPE VIMEXP_object_type => VIMEXP_TYPE.MATERIAL_LINKER;

        public ushort VIMEXP_object_version => 1;

        public vimexp.Guid Id { get => data.id; set => data.id = value; }

        public IComponent Parent { get; set; }

        /// <summary>
        /// An empty list returns Empty and leaves Id unchanged. Otherwise the ids' text, in list
        /// order, is hashed and combined with a fixed linker GUID, so the same materials in a
        /// different order give a different id.
        /// </summary>
        public vimexp.Guid CalculateGuid() {
            if(data.materials.Count == 0)
                return vimexp.Guid.Empty;          
            var hashable = new System.Text.StringBuilder();
            foreach(vimexp.Guid matId in data.materials) {
                hashable.Append(matId.ToString());
            }
            ulong materialsHash = Hash.Long(hashable.ToString());
            Id = vimexp.Utils.Combine(matLinkGuid, vimexp.Utils.LongToGUID(materialsHash, 0));
            return Id;
        }
        /// <summary>
        /// Copies the ids into a new list and recomputes Id, so later changes to the passed list
        /// are not seen.
        /// </summary>
        public void SetMaterials<T>(System.Collections.Generic.List<T> materials) where T : SceneMaterial{
            data.materials = materials.ConvertAll(item => item.Id);
            this.CalculateGuid();
        }

        public void SetMaterials(System.Collections.Generic.List<vimexp.Guid> materials) {
            data.materials = new System.Collections.Generic.List<vimexp.Guid>(materials);
            this.CalculateGuid();
        }

        /// <summary>
        /// Any exception is logged and reported as false, which the saver records as ERROR.
        /// </summary>
        public bool Save(BinaryWriter writer, vimexp.SceneDef sceneDef) {
            try {
                if(sceneDef.components == null)
                    sceneDef.components = new System.Collections.Generic.List<vimexp.Component>();
                sceneDef.components.Add(data);

            } catch(Exception ex) {
                amazon.lib.Log.WriteError("matlinkerSave", ex);
                return false;
            }
            return true;
        }
    }
}
