/*
 * Declares a factory, contravariant in both inputs, that builds a SelectionStorageItemLIILS
 * provider from scene and object data.
 */
namespace Evvirel.LIILS
{
    public interface ISelectionStorageItemLIILSProviderFactory<in TSceneData, in TObjectData>
    {
        ISelectionStorageItemLIILSProvider From(TSceneData sceneData, TObjectData objectData);
    }
}
