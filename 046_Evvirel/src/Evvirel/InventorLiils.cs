// The Inventor switchback provider IssueTracker creates (Evvirel.LIILS.INVENTOR.ProviderFactory); written from its callers, as its source is missing.
using vim.SearchProto;

namespace Evvirel.LIILS.INVENTOR
{
    /// <summary>
    /// authoring_tool_id is the occurrence's reference key as a string (as EvvirelIdGenerator makes
    /// it at export); the LIIL fields are copied only for link type 0.
    /// </summary>
    public class Provider : ISelectionStorageItemLIILSProvider
    {
        SwitchbackLinkData sceneData;
        Inventor.ComponentOccurrence occurrence;

        internal static Provider Create(SwitchbackLinkData sceneData, Inventor.ComponentOccurrence occurrence)
            => new Provider { sceneData = sceneData, occurrence = occurrence };

        public SelectionStorageItemLIILS Get()
        {
            byte[] key = new byte[0];
            occurrence.GetReferenceKey(ref key, 0);
            var doc = (Inventor._Document)Export.m_appSite.Application.ActiveDocument;
            var item = new SelectionStorageItemLIILS { authoring_tool_id = doc.ReferenceKeyManager.KeyToString(ref key) };
            if (sceneData.Link != null && sceneData.Link.Type == 0)
            {
                item.sceneBindUniqueId = sceneData.Link.LIIL.sceneBindUniqueId;
                item.cad_id = sceneData.Link.LIIL.cad_id;
                item.instance_cad_part_id = sceneData.Link.LIIL.instance_cad_part_id;
                item.entity_id = 0;
            }
            return item;
        }
    }

    public class ProviderFactory : ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, Inventor.ComponentOccurrence>
    {
        public ISelectionStorageItemLIILSProvider From(SwitchbackLinkData sceneData, Inventor.ComponentOccurrence occurrence)
            => Provider.Create(sceneData, occurrence);
    }
}
