/*
 * Declares a factory that builds a provider from scene data and object data, with both type
 * parameters contravariant.
 */
namespace Evvirel.LIILS
{
    public interface ISelectionStorageItemLIILSProviderFactory<in TSceneData, in TObjectData>
    {
        ISelectionStorageItemLIILSProvider From(TSceneData sceneData, TObjectData objectData);
    }
}
