/*
 * Writes glTF data into entity storage. StartEntity opens one entity per scene node, names it and,
 * when an id generator exists, records the node in its path. The nested exporter adds the file's
 * asset block as model-level properties.
 */
using vim;
using vimexp;

namespace ImportGLTF
{
    public sealed class GLTFEntityExport : EntityExport
    {
        /// <summary>
        /// Built from the same storage in the constructor; calls go through ?., so a null generator
        /// just skips path tracking.
        /// </summary>
        private readonly EvvirelIdGenerator _evvirelIdGenerator;

        public GLTFEntityExport(EntityStorage storage) : base(storage)
        {
            _evvirelIdGenerator = EvvirelIdGenerator.Create(storage);
        }

        public static GLTFEntityExport Create(EntityStorage storage)
        {
            return new GLTFEntityExport(storage);
        }

        public static IModelAttributesExporter CreateModelAttributesExporter(string filePath, ExportParams exportParams, jAsset asset)
        {
            return new GltfModelAttributesExporter(filePath, exportParams, asset);
        }

        /// <summary>
        /// Each non-null asset field becomes one property in the "asset" group; null fields add
        /// nothing.
        /// </summary>
        public void ExportEntityAttributes(int item_id, jAsset asset)
        {
            if (asset.copyright != null) AddGroupProperty("Copyright", asset.copyright, "asset", item_id);
            if (asset.generator != null) AddGroupProperty("Generatort", asset.generator, "asset", item_id);
            if (asset.version != null) AddGroupProperty("Version", asset.version, "asset", item_id);
        }

        private void ExportEntityAttributes(int item_id, GNode gnode)
        {
            // A null or empty node name is stored as "No name".
            string nodeName = string.IsNullOrEmpty(gnode.name) ? "No name" : gnode.name;
            storage.AddAttribute(item_id, ralveto.db.EntityAttributes.NwNameAttrib, nodeName);
        }

        public int StartEntity(GNode gnode)
        {
            var item_id = StartEntity();
            ExportEntityAttributes(item_id, gnode);

            _evvirelIdGenerator?.PushPathItemFor(item_id, gnode);
            return item_id;
        }

        private sealed class GltfModelAttributesExporter : ImportedModelAttributesExporter
        {
            private jAsset Asset { get; }

            public GltfModelAttributesExporter(string filePath, ExportParams exportParams, jAsset asset)
                : base(filePath, exportParams)
            {
                Asset = asset;
            }

            /// <summary>
            /// The cast requires the exporter passed in to be a GLTFEntityExport; any other
            /// EntityExport throws InvalidCastException.
            /// </summary>
            protected override void ExportSpecificAttributes(EntityExport entityExport, int itemId)
            {
                ((GLTFEntityExport)entityExport).ExportEntityAttributes(itemId, Asset);
            }
        }
    }
}
