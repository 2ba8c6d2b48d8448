/*
 * Builds a search selection item from a switchback link and an element id string, and hands it out
 * through a factory. The factory's From goes through Provider.Create, which reuses one shared
 * Provider instance, so each call overwrites the link and id that earlier returned providers will
 * read; Get has to run before the next From.
 */
namespace GarveNia.LIILS
{
    using Autodesk.Revit.DB;
    using Evvirel.LIILS;

    public class Provider : SelectionStorageItemLIILSProvider<SwitchbackLinkData, string>, ISelectionStorageItemLIILSProvider {
        public vim.SearchProto.SelectionStorageItemLIILS Get() {
            // The entity path comes from the element id string, and its hash becomes entity_id for
            // CAD links.
            var entityPath = vim.EntityPath.CreateFromAuthoringToolId(ObjectData);
            var result = new vim.SearchProto.SelectionStorageItemLIILS { authoring_tool_id = ObjectData };
            // Only CAD links get the scene, CAD and part ids and an entity id; any other link type
            // returns just authoring_tool_id.
            if (SceneData.Link.Type == vim.SwitchbackLink.LinkType.Cad) {
                result.sceneBindUniqueId = SceneData.Link.LIIL.sceneBindUniqueId;
                result.cad_id = SceneData.Link.LIIL.cad_id;
                result.instance_cad_part_id = SceneData.Link.LIIL.instance_cad_part_id;
                result.entity_id = (long)entityPath.Hash;
            }
            
            return result;
        }
        /// <summary>
        /// The one instance that every Create call fills and returns.
        /// </summary>
        static readonly Provider ProviderCached = new Provider();

        internal static Provider Create(
            SwitchbackLinkData sceneData,
            string objectData)
        {
            ProviderCached.SceneData = sceneData;
            ProviderCached.ObjectData = objectData;
            return ProviderCached;
        }
        
        
    }
    public class ProviderFactory : ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, string> {
        public ISelectionStorageItemLIILSProvider From(
            SwitchbackLinkData switchbackLinkData, string elementId) =>
            Provider.Create(switchbackLinkData, elementId);
    }

    public readonly struct SwitchbackLinkData
    {
        public SwitchbackLinkData(vim.SwitchbackLink link)
        {
            Link = link;
        }
        public vim.SwitchbackLink Link { get; }
    }
}
