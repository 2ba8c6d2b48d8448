// Written from its caller (IssueTracker.CreateVisualOperations), in the shape the other plug-ins' LIILS
// providers have (041 AutoCAD, 009 Vectorworks): turns a selected Rhino object into a selection storage item.
namespace Evvirel.LIILS.RHINO
{
    using Rhino.DocObjects;
    using vim.SearchProto;

    /// <summary>
    /// Pairs a switchback link with the name of the document it belongs to.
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
    /// authoring_tool_id is the object's id, as the export stores it (RhinoEvvirelIdGenerator) and the
    /// switchback reads it back (IssueTracker.SetSelection); the LIIL fields are copied only for link type 0.
    /// </summary>
    public class Provider : SelectionStorageItemLIILSProvider<SwitchbackLinkData, RhinoObject>, ISelectionStorageItemLIILSProvider
    {
        public Provider(SwitchbackLinkData sceneData, RhinoObject rhinoObject)
        {
            SceneData = sceneData;
            ObjectData = rhinoObject;
        }

        public SelectionStorageItemLIILS Get()
        {
            var item = new SelectionStorageItemLIILS { authoring_tool_id = ObjectData.Id.ToString() };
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

    public class ProviderFactory : ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, RhinoObject>
    {
        public ISelectionStorageItemLIILSProvider From(SwitchbackLinkData sceneData, RhinoObject rhinoObject)
        {
            return new Provider(sceneData, rhinoObject);
        }
    }
}
