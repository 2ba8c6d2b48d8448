// Written from its callers (BridgeVIM5.CreateVisualOperations), in the shape the other bridges' LIILS
// providers have (041 AutoCAD): turns an Archicad element guid into a selection storage item.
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

namespace Evvirel.LIILS.ARCHICAD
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
    /// authoring_tool_id is the Archicad element guid; the LIIL fields are copied only for link type 0.
    /// </summary>
    public class Provider : ISelectionStorageItemLIILSProvider
    {
        private readonly SwitchbackLinkData _sceneData;
        private readonly string _elementId;

        public Provider(SwitchbackLinkData sceneData, string elementId)
        {
            _sceneData = sceneData;
            _elementId = elementId;
        }

        public SelectionStorageItemLIILS Get()
        {
            var item = new SelectionStorageItemLIILS { authoring_tool_id = _elementId };
            if (_sceneData.Link != null && _sceneData.Link.Type == 0)
            {
                item.sceneBindUniqueId = _sceneData.Link.LIIL.sceneBindUniqueId;
                item.cad_id = _sceneData.Link.LIIL.cad_id;
                item.instance_cad_part_id = _sceneData.Link.LIIL.instance_cad_part_id;
                item.entity_id = 0;
            }
            return item;
        }
    }

    public class ProviderFactory : ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, string>
    {
        public ISelectionStorageItemLIILSProvider From(SwitchbackLinkData sceneData, string elementId)
        {
            return new Provider(sceneData, elementId);
        }
    }
}
