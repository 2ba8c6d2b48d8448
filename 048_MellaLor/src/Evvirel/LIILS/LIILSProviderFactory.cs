/*
 * Contracts for turning scene data and object data into a provider that yields one selection
 * storage item.
 */
using vim.SearchProto;

namespace Evvirel.LIILS
{
  public interface ISelectionStorageItemLIILSProvider
  {
    SelectionStorageItemLIILS Get();
  }

  /// <summary>
  /// Both type parameters are contravariant, so a factory for base data types also serves derived
  /// ones.
  /// </summary>
  public interface ISelectionStorageItemLIILSProviderFactory<in TSceneData, in TObjectData>
  {
    ISelectionStorageItemLIILSProvider From(TSceneData sceneData, TObjectData objectData);
  }
}
