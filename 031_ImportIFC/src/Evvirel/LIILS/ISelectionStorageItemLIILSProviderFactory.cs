/*
 * Builds a SelectionStorageItemLIILS provider from scene data and object data; both type
 * parameters are contravariant.
 */
namespace Evvirel.LIILS;

public interface ISelectionStorageItemLIILSProviderFactory<in TSceneData, in TObjectData>
{
    ISelectionStorageItemLIILSProvider From(TSceneData sceneData, TObjectData objectData);
}
