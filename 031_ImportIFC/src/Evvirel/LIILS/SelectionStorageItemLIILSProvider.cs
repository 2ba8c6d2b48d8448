
/*
 * Holds scene and object data of the two generic types for derived selection-storage providers.
 */
namespace Evvirel.LIILS
{
    public class SelectionStorageItemLIILSProvider<TSceneData, TObjectData>
    {
        protected const long InstanceCadPartIdMask = 0xffffffff;
        protected TSceneData SceneData;
        protected TObjectData ObjectData;

        protected SelectionStorageItemLIILSProvider()
        {
        }
    }
}
