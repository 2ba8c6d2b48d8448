/*
 * A provider yields one selection storage item; a factory builds a provider from scene data and
 * object data.
 */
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
