/*
 * Generic base that holds scene and object data for subclasses, plus a mask that keeps the low 32
 * bits of a long.
 */
namespace Evvirel.LIILS
{
    public class SelectionStorageItemLIILSProvider<TSceneData, TObjectData>
    {
        protected const long InstanceCadPartIdMask = (1L << 32) - 1L;
        protected TSceneData SceneData;
        protected TObjectData ObjectData;

        protected SelectionStorageItemLIILSProvider()
        {
        }
    }
}
