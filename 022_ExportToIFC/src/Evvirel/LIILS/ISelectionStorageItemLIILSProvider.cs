/*
 * Declares a factory that turns scene and object data into a provider yielding one
 * SelectionStorageItemLIILS.
 */
using vim.SearchProto;

namespace Evvirel.LIILS
{
    public interface ISelectionStorageItemLIILSProviderFactory<in TSceneData, in TObjectData>
    {
        ISelectionStorageItemLIILSProvider From(TSceneData sceneData, TObjectData objectData);
    }

    public interface ISelectionStorageItemLIILSProvider
    {
        SelectionStorageItemLIILS Get();
    }
}
