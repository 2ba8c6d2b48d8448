// Written from its callers (Export.CreateVisualOperations), in the shape the other bridges' LIILS
// providers have (041 AutoCAD): turns a Vectorworks object address into a selection storage item.
namespace Evvirel.LIILS
{
    public interface ISelectionStorageItemLIILSProvider
    {
        vim.SearchProto.SelectionStorageItemLIILS Get();
    }

    public interface ISelectionStorageItemLIILSProviderFactory<in TSceneData, in TObjectData>
    {
        ISelectionStorageItemLIILSProvider From(TSceneData sceneData, TObjectData objectData);
    }
}

namespace Evvirel.LIILS.VECTORWORKS
{
    using vim.SearchProto;

    /// <summary>
    /// Pairs a switchback link with the id of the document it belongs to.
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

    /// <summary>
    /// authoring_tool_id is the object's address in the document; the LIIL fields are copied only for link type 0.
    /// </summary>
    public class Provider : SelectionStorageItemLIILSProvider<SwitchbackLinkData, string>, ISelectionStorageItemLIILSProvider
    {
        public Provider(SwitchbackLinkData sceneData, string entityAddress)
        {
            SceneData = sceneData;
            ObjectData = entityAddress;
        }

        public SelectionStorageItemLIILS Get()
        {
            var item = new SelectionStorageItemLIILS { authoring_tool_id = ObjectData };
            if (SceneData.Link != null && SceneData.Link.Type == 0)
            {
                item.sceneBindUniqueId = SceneData.Link.LIIL.sceneBindUniqueId;
                item.cad_id = SceneData.Link.LIIL.cad_id;
                item.instance_cad_part_id = SceneData.Link.LIIL.instance_cad_part_id;
                item.entity_id = 0;
            }
            return item;
        }
    }

    public class ProviderFactory : ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, string>
    {
        public ISelectionStorageItemLIILSProvider From(SwitchbackLinkData sceneData, string entityAddress)
        {
            return new Provider(sceneData, entityAddress);
        }
    }
}
