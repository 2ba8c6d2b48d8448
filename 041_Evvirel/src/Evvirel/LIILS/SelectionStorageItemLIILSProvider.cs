/*
 * Builds selection storage items for AutoCAD objects. ProviderFactory.From hands its arguments to
 * Provider.Create, which stores them on one shared cached Provider and returns that same instance.
 * Get then reads the stored link and object id to fill the item. Every provider handed out is that
 * one object, so each Create overwrites the previous arguments, and Get must run before the next
 * Create.
 */
using vim.SearchProto;

namespace Evvirel.LIILS
{
    public class SelectionStorageItemLIILSProvider<TSceneData, TObjectData>
    {
        /// <summary>
        /// Mask selecting the low 32 bits of a 64-bit value.
        /// </summary>
        protected const long InstanceCadPartIdMask = 0xffffffffL;

        protected TSceneData SceneData;
        protected TObjectData ObjectData;

        /// <summary>
        /// The constructor is protected, so only derived providers such as Provider create
        /// instances.
        /// </summary>
        protected SelectionStorageItemLIILSProvider() { }
    }
}
namespace Evvirel.LIILS.AUTOCAD
{
    public class Provider : SelectionStorageItemLIILSProvider<SwitchbackLinkData, Autodesk.AutoCAD.DatabaseServices.ObjectId>, ISelectionStorageItemLIILSProvider
    {
        public SelectionStorageItemLIILS Get()
        {
            // The object's handle, as a string, is used as the authoring tool id.
            var handle = ObjectData.Handle;
            string authoringToolId = handle.ToString();
            vim.EntityPath.CreateFromAuthoringToolId(authoringToolId);

            SelectionStorageItemLIILS selectionStorageItemLIILS = new SelectionStorageItemLIILS
            {
                authoring_tool_id = authoringToolId

            };

            // Only a link of Type 0 copies the scene bind id, CAD id and part id, and sets
            // entity_id to 0. Any other type yields an item carrying just authoring_tool_id.
            if (SceneData.Link.Type == 0)
            {
                selectionStorageItemLIILS.sceneBindUniqueId = SceneData.Link.LIIL.sceneBindUniqueId;
                selectionStorageItemLIILS.cad_id = SceneData.Link.LIIL.cad_id;
                selectionStorageItemLIILS.instance_cad_part_id = SceneData.Link.LIIL.instance_cad_part_id;
                selectionStorageItemLIILS.entity_id = 0;
            }
            return selectionStorageItemLIILS;
        }

        /// <summary>
        /// A single instance is shared by every Create call.
        /// </summary>
        private static readonly Provider ProviderCached = new Provider();

        /// <summary>
        /// Overwrites the cached provider's data and returns it instead of allocating a new
        /// provider.
        /// </summary>
        internal static Provider Create(SwitchbackLinkData sceneData, Autodesk.AutoCAD.DatabaseServices.ObjectId id)
        {
            ProviderCached.SceneData = sceneData;
            ProviderCached.ObjectData = id;
            return ProviderCached;
        }
    }

    /// <summary>
    /// Immutable pairing of a switchback link with a document id, used as the scene data for
    /// Provider.
    /// </summary>
    public readonly struct SwitchbackLinkData
    {
        public readonly vim.SwitchbackLink Link;

        public readonly string DocumentId;

        public SwitchbackLinkData(vim.SwitchbackLink link, string documentId)
        {
            Link = link;
            DocumentId = documentId;
        }
    }

    public class ProviderFactory : ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, Autodesk.AutoCAD.DatabaseServices.ObjectId>
    {
        /// <summary>
        /// Each returned provider is the same cached instance, so an earlier result changes when
        /// From is called again.
        /// </summary>
        public ISelectionStorageItemLIILSProvider From(SwitchbackLinkData switchbackLinkData, Autodesk.AutoCAD.DatabaseServices.ObjectId id)
        {
            return Provider.Create(switchbackLinkData, id);
        }
    }
}
