/*
 * Starts a storage entity for an FBX scene node. It writes the node's name and a fixed type label
 * as attributes, then registers the node's path through the id generator built in the constructor.
 * StartEntity(SceneNode) does these steps in that order and returns the new item id.
 */
using FbxWrapper;
using ralveto.db;
using vimexp;

namespace ImportFBX
{
    public sealed class FBXEntityExport : EntityExport
    {
        public FBXEntityExport(EntityStorage storage) : base(storage)
        {
            _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
        }

        public void ExportEntityAttributes(int item_id, SceneNode node)
        {
            // Every node gets the same type text, so its name is the only attribute that tells
            // nodes apart here.
            this.storage.AddAttribute(item_id, (AttribBase)EntityAttributes.NwNameAttrib, node.Name);
            this.storage.AddAttribute(item_id, (AttribBase)EntityAttributes.NwTypeAttrib, "FBX Element");
        }

        private readonly EvvirelIdGenerator _evvirelIdGenerator;

        public int StartEntity(SceneNode modelItem)
        {
            var item_id = StartEntity();
            ExportEntityAttributes(item_id, modelItem);
            // The item id must exist before the path is pushed, because the generator stores its
            // parameters under that id.
            _evvirelIdGenerator?.PushPathItemFor(item_id, modelItem);
            return item_id;
        }
    }
}
