/*
 * Contracts for producing a selection storage item, plus a factory that makes such a producer from
 * scene data and object data.
 */
using vim.SearchProto;

namespace Evvirel.LIILS
{
    public interface ISelectionStorageItemLIILSProvider
    {
        SelectionStorageItemLIILS Get();
    }

    public interface ISelectionStorageItemLIILSProviderFactory<in TSceneData, in TObjectData>
    {
        ISelectionStorageItemLIILSProvider From(TSceneData sceneData, TObjectData objectData);
    }
}
