/*
 * Picks the selection provider for a model item from the type of the model that holds it, then
 * loads that provider with the scene data and the item.
 */
using Autodesk.Navisworks.Api;

namespace Evvirel.LIILS.Navisworks
{
    public class SelectionProviderFactory : ISelectionStorageItemLIILSProviderFactory<ralveto.Project.PermanentInstanceCadPartId, ModelItem>
    {
        private delegate ISelectionStorageItemLIILSProvider ProviderDelegate(ralveto.Project.PermanentInstanceCadPartId sceneData, ModelItem objectData);

        public ISelectionStorageItemLIILSProvider From(ralveto.Project.PermanentInstanceCadPartId sceneData, ModelItem modelItem)
        {
            ModelItem getLinkModelItem(ModelItem mi)
            {
                // Walks up to the nearest item, itself included, that has a model attached; that
                // item's model decides the scene type.
                while (!mi.HasModel)
                {
                    mi = mi.Parent;
                }
                return mi;
            }

            var type = ClashUtils.GetModelType(getLinkModelItem(modelItem));
            // DGN and NWC share one provider, and any other type falls back to the default. The
            // explicit delegate on the last branch gives the conditional chain a type, which lets
            // the method groups convert.
            var providerCreator =
                type == SceneType.REVIT ? RevitSelectionProvider.Create :
                type == SceneType.AUTOCAD ? AutocadSelectionProvider.Create :
                type == SceneType.IFC ? IfcSelectionProvider.Create :
                type == SceneType.DWF ? DwfSelectionProvider.Create :
                type == SceneType.DGN ? DgnNwcSelectionProvider.Create :
                type == SceneType.NWC ? DgnNwcSelectionProvider.Create :
                new ProviderDelegate(DefaultSelectionProvider.Create);
            return providerCreator.Invoke(sceneData, modelItem);
        }
    }
}
