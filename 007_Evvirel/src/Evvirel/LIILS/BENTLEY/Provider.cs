namespace Evvirel.LIILS.BENTLEY
{
    /// <summary>
    /// Builds the selection-storage item of one MicroStation element (its id as text); the CAD
    /// link fields are filled only for CAD links, as the Revit provider does.
    /// </summary>
    public class Provider : SelectionStorageItemLIILSProvider<SwitchbackLinkData, string>, ISelectionStorageItemLIILSProvider
    {
        public vim.SearchProto.SelectionStorageItemLIILS Get()
        {
            var entityPath = vim.EntityPath.CreateFromAuthoringToolId(ObjectData);
            var result = new vim.SearchProto.SelectionStorageItemLIILS { authoring_tool_id = ObjectData };
            if (SceneData.Link.Type == vim.SwitchbackLink.LinkType.Cad)
            {
                result.sceneBindUniqueId = SceneData.Link.LIIL.sceneBindUniqueId;
                result.cad_id = SceneData.Link.LIIL.cad_id;
                result.instance_cad_part_id = SceneData.Link.LIIL.instance_cad_part_id;
                result.entity_id = (long)entityPath.Hash;
            }
            return result;
        }

        internal static Provider Create(SwitchbackLinkData sceneData, string objectData)
            => new Provider { SceneData = sceneData, ObjectData = objectData };
    }

    public class ProviderFactory : ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, string>
    {
        public ISelectionStorageItemLIILSProvider From(SwitchbackLinkData switchbackLinkData, string elementId) =>
            Provider.Create(switchbackLinkData, elementId);
    }

    /// <summary>The link of the issue being made and the name of the design file its elements come from.</summary>
    public readonly struct SwitchbackLinkData
    {
        public SwitchbackLinkData(vim.SwitchbackLink link, string cadFileName)
        {
            Link = link;
            CadFileName = cadFileName;
        }
        public vim.SwitchbackLink Link { get; }
        public string CadFileName { get; }
    }
}
