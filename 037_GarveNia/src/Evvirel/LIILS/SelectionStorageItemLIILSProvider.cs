/*
 * Declares a factory that builds a provider from scene and object data, the provider contract that
 * returns a SelectionStorageItemLIILS, and a generic base that stores that data for subclasses.
 */
using vim;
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

    public class SelectionStorageItemLIILSProvider<TSceneData, TObjectData>
    {
        /// <summary>
        /// Keeps the low 32 bits of a 64-bit value.
        /// </summary>
        protected const long InstanceCadPartIdMask = 0xFFFFFFFF;

        protected TSceneData SceneData;
        protected TObjectData ObjectData;

        protected SelectionStorageItemLIILSProvider()
        {
        }
    }
}
