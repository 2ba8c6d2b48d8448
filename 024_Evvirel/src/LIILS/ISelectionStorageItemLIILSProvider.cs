using vim.SearchProto;

namespace Evvirel.LIILS
{
    // Written for the build (the plug-ins each hold their own copy of Evvirel.LIILS): supplies the
    // selection storage item (cad id, instance, entity id, authoring-tool id) of one object.
    public interface ISelectionStorageItemLIILSProvider
    {
        SelectionStorageItemLIILS Get();
    }

    // Makes the provider for an object of a scene (SelectionProviderFactory picks it by the
    // model's source format).
    public interface ISelectionStorageItemLIILSProviderFactory<in TSceneData, in TObjectData>
    {
        ISelectionStorageItemLIILSProvider From(TSceneData sceneData, TObjectData objectData);
    }
}
