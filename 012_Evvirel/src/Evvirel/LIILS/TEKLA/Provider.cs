namespace Evvirel.LIILS.TEKLA
{
    /// <summary>
    /// Builds the selection-storage item of one Tekla model object: its authoring-tool id is the
    /// object's IFC GlobalId, as TeklaEvvirelIdGenerator stores it and the switchback reads it back.
    /// </summary>
    public class Provider : ISelectionStorageItemLIILSProvider
    {
        readonly SwitchbackLinkData sceneData;
        readonly Tekla.Structures.Identifier objectData;
        Provider(SwitchbackLinkData sceneData, Tekla.Structures.Identifier objectData) { this.sceneData = sceneData; this.objectData = objectData; }

        public vim.SearchProto.SelectionStorageItemLIILS Get()
        {
            string authoringToolId = IfcGuidConversion.ConvertToIfcGuid(objectData.GUID).value;
            var result = new vim.SearchProto.SelectionStorageItemLIILS { authoring_tool_id = authoringToolId };
            if (sceneData.Link.Type == vim.SwitchbackLink.LinkType.Cad)
            {
                result.sceneBindUniqueId = sceneData.Link.LIIL.sceneBindUniqueId;
                result.cad_id = sceneData.Link.LIIL.cad_id;
                result.instance_cad_part_id = sceneData.Link.LIIL.instance_cad_part_id;
                result.entity_id = (long)vim.EntityPath.CreateFromAuthoringToolId(authoringToolId).Hash;
            }
            return result;
        }

        internal static Provider Create(SwitchbackLinkData sceneData, Tekla.Structures.Identifier objectData) => new Provider(sceneData, objectData);
    }

    public class ProviderFactory : ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, Tekla.Structures.Identifier>
    {
        public ISelectionStorageItemLIILSProvider From(SwitchbackLinkData switchbackLinkData, Tekla.Structures.Identifier identifier) =>
            Provider.Create(switchbackLinkData, identifier);
    }

    /// <summary>The link of the issue being made and the model's name without extension (the CAD id).</summary>
    public readonly struct SwitchbackLinkData
    {
        public SwitchbackLinkData(vim.SwitchbackLink link, string cadFullId)
        {
            Link = link;
            CadFullId = cadFullId;
        }
        public vim.SwitchbackLink Link { get; }
        public string CadFullId { get; }
    }
}
